/*
 * Builds the option lists for a ticket form's chained dropdowns, each returned as a DataTable with
 * string columns text, value and image. ticketGetDataTargetTypes produces the first level. It
 * lists the built-in targets that the client's flags in cus_General leave enabled, a shop entry
 * when the client has orders, the package library, the client's own tic_Target rows and two
 * closing entries. The values it emits are the keys that ticketGetDataTargetItems and
 * GetTicketTargetSubTypes switch on: the first turns a target into concrete records (computers,
 * accounts, orders, packages or tic_TargetSub rows), the second into a category list. Each method
 * opens its own clsDB connection from the passed connection string, and every client or target id
 * this file concatenates into SQL text passes through ticketSqlValue first.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;

using System.IO;
using TracesAndDeliveries;
using Newtonsoft.Json;
namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Prepares a value for embedding between single quotes in SQL text: each apostrophe is
        /// doubled, so "it's" becomes "it''s" and the surrounding literal still ends at the quote
        /// the caller appends.
        /// </summary>
        private static string ticketSqlValue(string lsValue)
        {
            // The null-coalescing step turns a null input into an empty string, so Replace is
            // never called on null and the query ends up comparing against ''.
            return (lsValue ?? "").Replace("'", "''");
        }

        // ticket - dropdowns
        public static DataTable ticketGetDataTargetItems(string lsClientId, string lsTargetId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // Returns the second-level dropdown for one target. The connection is opened by
            // setting Connected to true and is closed again after the switch, so each call uses
            // its own short-lived connection.
            clsDB lcDB = new clsDB("");
            lcDB.ConnectionString = lsConnectionString;
            lcDB.Connected = true;
            
            DataTable ltbLocal = new DataTable();

            // Table 1 of content\menu.xml is copied out as the translation table handed to
            // TranslateItem by reference. If the file is absent or cannot be read as a DataSet
            // with at least two tables, the exception is swallowed and the empty table created
            // above is passed instead.
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet ltDataSetXML = new DataSet();
                    ltDataSetXML.ReadXml(lsMapPath + "\\content\\menu.xml");
                    ltbLocal = ltDataSetXML.Tables[1].Copy();
                }
                catch (Exception)
                {
                }
            }
            clsString lcString = new clsString();
            // The report helper is only used by the library case, which takes its rows from
            // GetTracesProductiveSoftware instead of from a query written here.
            clsReport lcReport = new clsReport("");
            // All three dropdown builders in this file return this same three-column schema, so a
            // caller can bind any of them the same way.
            DataTable ltbNew = new DataTable();
            ltbNew.Columns.Add("text", typeof(string));
            ltbNew.Columns.Add("value", typeof(string));
            ltbNew.Columns.Add("image", typeof(string));
            // The computer, login, mobile and shop cases put a translated "(other)" entry first
            // and then add database rows. The library case adds database rows only. Any id not
            // listed as a case is treated as a client-defined target.
            switch (lsTargetId)
            {
                case "computer":
                    DataRow r00 = ltbNew.NewRow();
                    // The label comes from the "other" key in the "global" section of the
                    // translation table loaded above. The value is the fixed string "(other)"
                    // whatever the language.
                    r00["text"] = clsString.TranslateItem("other", "global", lsLanguage, ref ltbLocal);
                    r00["value"] = "(other)";
                    r00["image"] = "/fragments2/content/images/other_16.png";
                    ltbNew.Rows.Add(r00);
                    // FILL WITH COMPUTER
                    string lsSQLComputer = "select * from trc_computer where (deleted=0 or deleted is null) and clientid='" + ticketSqlValue(lsClientId) + "' order by name asc";
                    DataTable ltbComputer = lcDB.GetDataTable(lsSQLComputer, true);
                    foreach (DataRow r in ltbComputer.Rows)
                    {
                        DataRow r1 = ltbNew.NewRow();
                        r1["text"] = r["name"].ToString();
                        r1["value"] = r["id"].ToString();
                        // The icon file name is picked by GetImageForPC from the row's battery,
                        // manufacturer, model and operating-system columns, then prefixed with the
                        // image folder.
                        r1["image"] = "/fragments2/content/images/" + lcString.GetImageForPC(r["HasBattery"].ToString(), r["PCManufacturer"].ToString(), r["PCModel"].ToString(),
                            r["OperatingSystem"].ToString(),
                            "hastouchtodo", "");
                        ltbNew.Rows.Add(r1);
                    }
                    break;
                case "login":
                    DataRow r02 = ltbNew.NewRow();
                    r02["text"] = clsString.TranslateItem("other", "global", lsLanguage, ref ltbLocal);
                    r02["value"] = "(other)";
                    r02["image"] = "/fragments2/content/images/other_16.png";
                    ltbNew.Rows.Add(r02);
                    // FILL WITH LOGIN
                    string lsSQLLogin = "select * from pe_login where client_id='" + ticketSqlValue(lsClientId) + "' order by sLogin asc";
                    DataTable ltbLogin = lcDB.GetDataTable(lsSQLLogin, true);
                    foreach (DataRow r in ltbLogin.Rows)
                    {
                        DataRow r1 = ltbNew.NewRow();
                        r1["text"] = r["slogin"].ToString();
                        r1["value"] = r["login_id"].ToString();
                        r1["image"] = "/fragments2/content/images/person_green_16.png";
                        ltbNew.Rows.Add(r1);
                    }
                    break;
                case "mobile":
                    DataRow r03 = ltbNew.NewRow();
                    r03["text"] = clsString.TranslateItem("other", "global", lsLanguage, ref ltbLocal);
                    r03["value"] = "(other)";
                    r03["image"] = "/fragments2/content/images/other_16.png";
                    ltbNew.Rows.Add(r03);
                    // FILL WITH COMPUTER
                    string lsSQLMobile = "select * from trc_computer where (deleted=0 or deleted is null) and clientid='" + ticketSqlValue(lsClientId) + "' order by name asc";
                    DataTable ltbMobile = lcDB.GetDataTable(lsSQLMobile, true);
                    foreach (DataRow r in ltbMobile.Rows)
                    {
                        DataRow r1 = ltbNew.NewRow();
                        r1["text"] = r["slogin"].ToString();
                        r1["value"] = r["login_id"].ToString();
                        r1["image"] = "/fragments2/content/images/person_green_16.png";
                        ltbNew.Rows.Add(r1);
                    }
                    break;
                case "shop":
                    DataRow r04 = ltbNew.NewRow();
                    r04["text"] = clsString.TranslateItem("other", "global", lsLanguage, ref ltbLocal);
                    r04["value"] = "(other)";
                    r04["image"] = "/fragments2/content/images/other_16.png";
                    ltbNew.Rows.Add(r04);
                    // FILL WITH SHOP
                    string lsSQLShop = "SELECT * FROM obk_SyncOrders where client_id='" + ticketSqlValue(lsClientId) + "' order by sManufacturer asc, sProductName asc, sVersion";
                    DataTable ltbShop = lcDB.GetDataTable(lsSQLShop, true);
                    foreach (DataRow r2 in ltbShop.Rows)
                    {
                        DataRow r3 = ltbNew.NewRow();
                        r3["text"] = r2["sManufacturer"].ToString() + " " + r2["sProductName"].ToString() + " " + r2["sVersion"].ToString();
                        r3["value"] = r2["order_id"].ToString();
                        r3["image"] = "/fragments2/content/images/packagetype97054a19-a3b6-4213-9a30-ad50d7270344.svg";
                        ltbNew.Rows.Add(r3);
                    }
                    break;
                case "library":
                    // FILL WITH LIBRARY
                    DataTable ltbLibrary = lcReport.GetTracesProductiveSoftware(lcDB.ConnectionString, lsClientId, "library", true);
                    foreach (DataRow r2 in ltbLibrary.Rows)
                    {
                        DataRow r3 = ltbNew.NewRow();
                        r3["text"] = r2["shelper_software"].ToString();
                        r3["value"] = r2["deployid"].ToString();
                        r3["image"] = "/fragments2/content/images/packagetype97054a19-a3b6-4213-9a30-ad50d7270344.svg";
                        ltbNew.Rows.Add(r3);
                    }
                    break;
                // These built-in targets have no concrete items, so the caller receives the empty
                // three-column table.
                case "other":
                case "backup":
                case "network":
                case "printer":
                    break;
                default:
                    // Any unrecognised id is looked up as a TargetId in tic_TargetSub, which
                    // matches the TargetId values that ticketGetDataTargetTypes emits for
                    // client-defined targets. Rows are matched on TargetId alone.
                    string lsSQLSubTypes = "SELECT * FROM [tic_TargetSub] WHERE [TargetId]='" + ticketSqlValue(lsTargetId) + "'";
                    DataTable ltbTargetSub = lcDB.GetDataTable(lsSQLSubTypes, true);
                    foreach (DataRow r in ltbTargetSub.Rows)
                    {
                        DataRow r1 = ltbNew.NewRow();
                        r1["text"] = r["TargetSubName"].ToString();
                        r1["value"] = r["TargetSubId"].ToString();
                        // Sub-targets have no icon of their own, so a transparent image keeps the
                        // image column filled for every row.
                        r1["image"] = "/fragments2/content/images/transparent.png";
                        ltbNew.Rows.Add(r1);
                    }
                    break;
            }
            // Closing before the return is fine because the DataTable being returned holds its own
            // rows and does not depend on the connection.
            lcDB.Connected = false;
            lcDB = null;
            return ltbNew;
        }

        //ticket - dropdowns
        public static DataTable ticketGetDataTargetTypes(string lsClientId, bool lbPublicTypes, string lsConnectionString, string lsLanguage)
        {
            // Returns the first-level target list in a fixed order. First come computer, login,
            // mobile, network, backup and printer, each unless disabled. Then shop if the client
            // has orders, library always, the client's own targets by name, other unless disabled,
            // and deployment last. German labels are used only when lsLanguage is exactly
            // "german"; any other value, including "German", gets the English label.
            clsDB lcDB = new clsDB("");
            lcDB.ConnectionString = lsConnectionString;
            lcDB.Connected = true;

            DataTable ltbNew = new DataTable();
            ltbNew.Columns.Add("text", typeof(string));
            ltbNew.Columns.Add("value", typeof(string));
            ltbNew.Columns.Add("image", typeof(string));

            // Loads every disable flag for the client in one query by using the LIKE prefix. The
            // checks below then filter this in-memory table by exact sName. Only the presence of a
            // flag row counts and its sValue is never read, so a row named
            // tickettargetdisabledprinter hides the printer entry whatever value it holds.
            DataTable ltbSetting = lcDB.GetDataTable("SELECT * FROM [cus_General] WHERE [sName] LIKE 'tickettargetdisabled%' AND [client_id]='" + ticketSqlValue(lsClientId) + "'", true);

            // COMPUTER
            if (ltbSetting.Select("sName='tickettargetdisabledcomputer'").Length == 0)
            {
                // The value "computer" is the key that ticketGetDataTargetItems and
                // GetTicketTargetSubTypes switch on. The other built-in values below work the same
                // way.
                DataRow r = ltbNew.NewRow();
                r["text"] = "Computer";
                r["value"] = "computer";
                if (lsLanguage == "german")
                {
                    r["text"] = "Computer";
                }
                r["image"] = "~/Content/images/host_d.svg";
                ltbNew.Rows.Add(r);
            }

            // ACCOUNT
            if (ltbSetting.Select("sName='tickettargetdisabledlogin'").Length == 0)
            {
                DataRow r1 = ltbNew.NewRow();
                r1["text"] = "Account";
                r1["value"] = "login";
                if (lsLanguage == "german")
                {
                    r1["text"] = "Benutzerkonto";
                }
                r1["image"] = "~/Content/images/person_green.svg";
                ltbNew.Rows.Add(r1);
            }

            // MOBILE
            if (ltbSetting.Select("sName='tickettargetdisabledmobile'").Length == 0)
            {
                DataRow r2 = ltbNew.NewRow();
                r2["text"] = "Mobile";
                r2["value"] = "mobile";
                if (lsLanguage == "german")
                {
                    r2["text"] = "Mobile";
                }
                r2["image"] = "~/Content/images/host_iphone_16.png";
                ltbNew.Rows.Add(r2);
            }

            // NETWORK
            if (ltbSetting.Select("sName='tickettargetdisablednetwork'").Length == 0)
            {
                DataRow r3 = ltbNew.NewRow();
                r3["text"] = "Network";
                r3["value"] = "network";
                if (lsLanguage == "german")
                {
                    r3["text"] = "Netzwerk";
                }
                r3["image"] = "~/Content/images/network_16.png";
                ltbNew.Rows.Add(r3);
            }

            // DATA BACKUP
            if (ltbSetting.Select("sName='tickettargetdisabledbackup'").Length == 0)
            {
                DataRow r4 = ltbNew.NewRow();
                r4["text"] = "Backup/Restore";
                r4["value"] = "backup";
                if (lsLanguage == "german")
                {
                    r4["text"] = "Datensicherung";
                }
                r4["image"] = "~/Content/images/backup_16.png";
                ltbNew.Rows.Add(r4);
            }

            // PRINTER
            if (ltbSetting.Select("sName='tickettargetdisabledprinter'").Length == 0)
            {
                DataRow r5 = ltbNew.NewRow();
                r5["text"] = "Printer";
                r5["value"] = "printer";
                if (lsLanguage == "german")
                {
                    r5["text"] = "Drucker";
                }
                r5["image"] = "~/Content/images/printer.svg";
                ltbNew.Rows.Add(r5);
            }

            // SHOP/LIBRARY
            DataTable ltbShop = lcDB.GetDataTable("SELECT * FROM obk_SyncOrders where client_id='" + ticketSqlValue(lsClientId) + "'", true);
            if (ltbShop.Rows.Count > 0)
            {
                DataRow r6 = ltbNew.NewRow();
                r6["text"] = "Shop";
                r6["value"] = "shop";
                if (lsLanguage == "german")
                {
                    r6["text"] = "Shop";
                }
                r6["image"] = "~/Content/images/packagetype97054a19-a3b6-4213-9a30-ad50d7270344_16.png";
                ltbNew.Rows.Add(r6);
            }

            // The package library entry is added unconditionally, with no matching disable flag.
            DataRow r8 = ltbNew.NewRow();
            r8["text"] = "Softwarepackage";
            r8["value"] = "library";
            if (lsLanguage == "german")
            {
                r8["text"] = "Softwarepaket";
            }
            r8["image"] = "~/Content/images/packagetype97054a19-a3b6-4213-9a30-ad50d7270344_16.png";
            ltbNew.Rows.Add(r8);


            //// FILL SYSTEMS
            string lsSQLSystems = "SELECT * FROM [tic_Target] WHERE [clientid]='" + ticketSqlValue(lsClientId) + "' AND [Deleted]<>'1' ORDER BY [TargetName] ASC";
            DataTable ltbSystems = lcDB.GetDataTable(lsSQLSystems, true);
            foreach (DataRow r in ltbSystems.Rows)
            {
                DataRow r1 = ltbNew.NewRow();
                r1["text"] = r["TargetName"].ToString();
                // The TargetId becomes the dropdown value. When the user picks it,
                // ticketGetDataTargetItems falls into its default case and looks this id up in
                // tic_TargetSub.
                r1["value"] = r["TargetId"].ToString();
                r1["image"] = "~/Content/images/transparent.png";
                ltbNew.Rows.Add(r1);
            }

            // The "other" entry is added after the client's own targets, so it follows them in the
            // list whenever the flag does not hide it.
            if (ltbSetting.Select("sName='tickettargetdisabledother'").Length == 0)
            {
                DataRow r7 = ltbNew.NewRow();
                r7["text"] = "Other";
                r7["value"] = "other";
                if (lsLanguage == "german")
                {
                    r7["text"] = "Anderes";
                }
                r7["image"] = "~/Content/images/other_16.png";
                ltbNew.Rows.Add(r7);
            }

            // DEPLOYMENT
            DataRow r9 = ltbNew.NewRow();
            r9["text"] = "Deployment";
            r9["value"] = "deployment";
            if (lsLanguage == "german")
            {
                r9["text"] = "Deployment";
            }
            r9["image"] = "~/Content/images/other_16.png";
            ltbNew.Rows.Add(r9);

            // This method does not set Connected back to false before returning the table.
            return ltbNew;
        }

        // ticket
        public static DataTable GetTicketTargetSubTypes(string lsTargetId, string lsClientId, string lsConnectionString, string lsLanguage, string lsMapPath)
        {
            // Returns the category list for a chosen target. The computer, login, mobile, network,
            // printer and backup lists are hard-coded in German and English. Shop yields a single
            // entry. Library builds its labels from translations that per-client settings can
            // override. Client-defined targets, deployment and any unknown id fall to the default
            // case and return the empty three-column table.
            clsDB lcDB = new clsDB("");
            lcDB.ConnectionString = lsConnectionString;
            lcDB.Connected = true;

            DataTable ltbLocal = new DataTable();

            // Loads the translation table the same way as ticketGetDataTargetItems: any failure
            // silently leaves it empty. Only the library case reads it.
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet ltDataSetXML = new DataSet();
                    ltDataSetXML.ReadXml(lsMapPath + "\\content\\menu.xml");
                    ltbLocal = ltDataSetXML.Tables[1].Copy();
                }
                catch (Exception)
                {
                }
            }

            DataTable ltbNew = new DataTable();
            ltbNew.Columns.Add("text", typeof(string));
            ltbNew.Columns.Add("value", typeof(string));
            ltbNew.Columns.Add("image", typeof(string));

            // Both setting tables are loaded before the switch even though only the library case
            // reads them. ltbSetting supplies the pilot disable flag, and ltbAppSetting supplies
            // client-specific label overrides keyed by sName.
            DataTable ltbSetting = lcDB.GetDataTable("SELECT * FROM [cus_General] WHERE [sName] LIKE 'tickettargetdisabled%' AND [client_id]='" + ticketSqlValue(lsClientId) + "'", true);

            DataTable ltbAppSetting = lcDB.GetDataTable("select * from obk_Clients_Meta where client_id='" + ticketSqlValue(lsClientId) + "'", true);

            // The German branches fill lrwRow and the English branches fill rNew. Apart from that
            // the two variables are used the same way.
            DataRow lrwRow;
            DataRow rNew;

            switch (lsTargetId)
            {
                case "computer":
                    // In every built-in case the German and English branches emit the same values
                    // in the same order and differ only in text. Code that stores or compares the
                    // value therefore does not depend on the language.
                    if (lsLanguage == "german")
                    {
                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "Neue Software bestellen";
                        lrwRow["value"] = "software";
                        lrwRow["image"] = "~/content/images/install_16.png";
                        ltbNew.Rows.Add(lrwRow);

                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "Probleme mit installierter Software";
                        lrwRow["value"] = "softwarerepair";
                        lrwRow["image"] = "~/content/images/packagetype97054a19-a3b6-4213-9a30-ad50d7270344_16.png";
                        ltbNew.Rows.Add(lrwRow);

                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "Software entfernen";
                        lrwRow["value"] = "softwareuninstall";
                        lrwRow["image"] = "~/content/images/uninstall_16.png";
                        ltbNew.Rows.Add(lrwRow);

                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "Probleme mit der Hardware";
                        lrwRow["value"] = "hardware";
                        lrwRow["image"] = "~/content/images/host_16.png";
                        ltbNew.Rows.Add(lrwRow);

                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "Neue Hardware bestellen";
                        lrwRow["value"] = "upgrade";
                        lrwRow["image"] = "~/content/images/host_16.png";
                        ltbNew.Rows.Add(lrwRow);

                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "Probleme während dem Betrieb";
                        lrwRow["value"] = "operation";
                        lrwRow["image"] = "~/content/images/repair_16.png";
                        ltbNew.Rows.Add(lrwRow);

                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "Anderes";
                        lrwRow["value"] = "other";
                        lrwRow["image"] = "~/content/images/other_16.png";
                        ltbNew.Rows.Add(lrwRow);
                    }
                    else
                    {
                        rNew = ltbNew.NewRow();
                        rNew["text"] = "Order new Software";
                        rNew["value"] = "software";
                        rNew["image"] = "~/content/images/install_16.png";
                        ltbNew.Rows.Add(rNew);

                        rNew = ltbNew.NewRow();
                        rNew["text"] = "Problem with existing Software";
                        rNew["value"] = "softwarerepair";
                        rNew["image"] = "~/content/images/packagetype97054a19-a3b6-4213-9a30-ad50d7270344_16.png";
                        ltbNew.Rows.Add(rNew);

                        rNew = ltbNew.NewRow();
                        rNew["text"] = "Software not used any more";
                        rNew["value"] = "softwareuninstall";
                        rNew["image"] = "~/content/images/uninstall_16.png";
                        ltbNew.Rows.Add(rNew);

                        rNew = ltbNew.NewRow();
                        rNew["text"] = "Problem with existing Hardware";
                        rNew["value"] = "hardware";
                        rNew["image"] = "~/content/images/host_16.png";
                        ltbNew.Rows.Add(rNew);

                        rNew = ltbNew.NewRow();
                        rNew["text"] = "Order new Hardware";
                        rNew["value"] = "upgrade";
                        rNew["image"] = "~/content/images/host_16.png";
                        ltbNew.Rows.Add(rNew);

                        rNew = ltbNew.NewRow();
                        rNew["text"] = "Problem during Operation";
                        rNew["value"] = "operation";
                        rNew["image"] = "~/content/images/repair_16.png";
                        ltbNew.Rows.Add(rNew);

                        rNew = ltbNew.NewRow();
                        rNew["text"] = "Other issue";
                        rNew["value"] = "other";
                        rNew["image"] = "~/content/images/other_16.png";
                        ltbNew.Rows.Add(rNew);
                    }
                    break;
                // Account categories cover access rights, password, a new account and other. Each
                // one's value is a plain lowercase key.
                case "login":
                    if (lsLanguage == "german")
                    {
                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "Zugriffsrechte";
                        lrwRow["value"] = "access";
                        lrwRow["image"] = "~/content/images/private_16.png";
                        ltbNew.Rows.Add(lrwRow);

                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "Passwort";
                        lrwRow["value"] = "password";
                        lrwRow["image"] = "~/content/images/key_16.png";
                        ltbNew.Rows.Add(lrwRow);

                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "Neues Benutzerkonto bestellen";
                        lrwRow["value"] = "newaccount";
                        lrwRow["image"] = "~/content/images/person_green.svg";
                        ltbNew.Rows.Add(lrwRow);

                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "Anderes";
                        lrwRow["value"] = "other";
                        lrwRow["image"] = "~/content/images/other_16.png";
                        ltbNew.Rows.Add(lrwRow);
                    }
                    else
                    {
                        rNew = ltbNew.NewRow();
                        rNew["text"] = "Access";
                        rNew["value"] = "access";
                        rNew["image"] = "~/content/images/private_16.png";
                        ltbNew.Rows.Add(rNew);

                        rNew = ltbNew.NewRow();
                        rNew["text"] = "Password";
                        rNew["value"] = "password";
                        rNew["image"] = "~/content/images/key_16.png";
                        ltbNew.Rows.Add(rNew);

                        rNew = ltbNew.NewRow();
                        rNew["text"] = "Order new Account";
                        rNew["value"] = "newaccount";
                        rNew["image"] = "~/content/images/person_green.svg";
                        ltbNew.Rows.Add(rNew);

                        rNew = ltbNew.NewRow();
                        rNew["text"] = "Other issue";
                        rNew["value"] = "other";
                        rNew["image"] = "~/content/images/other_16.png";
                        ltbNew.Rows.Add(rNew);
                    }
                    break;
                // Mobile values carry a "mobile" suffix, for example softwaremobile instead of
                // software, so they stay distinct from the computer categories. Only "other" is
                // shared between the two lists.
                case "mobile":
                    if (lsLanguage == "german")
                    {
                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "Neue Software bestellen";
                        lrwRow["value"] = "softwaremobile";
                        lrwRow["image"] = "~/content/images/install_16.png";
                        ltbNew.Rows.Add(lrwRow);

                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "Probleme mit installierter Software";
                        lrwRow["value"] = "softwaremobilerepair";
                        lrwRow["image"] = "~/content/images/packagetype97054a19-a3b6-4213-9a30-ad50d7270344_16.png";
                        ltbNew.Rows.Add(lrwRow);

                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "Software entfernen";
                        lrwRow["value"] = "softwaremobileuninstall";
                        lrwRow["image"] = "~/content/images/uninstall_16.png";
                        ltbNew.Rows.Add(lrwRow);

                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "Problem mit existierendem Mobile";
                        lrwRow["value"] = "hardwaremobile";
                        lrwRow["image"] = "~/content/images/host_iphone_16.png";
                        ltbNew.Rows.Add(lrwRow);

                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "Neues Mobile bestellen";
                        lrwRow["value"] = "upgrademobile";
                        lrwRow["image"] = "~/content/images/host_iphone_16.png";
                        ltbNew.Rows.Add(lrwRow);

                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "Probleme während dem Betrieb";
                        lrwRow["value"] = "operationmobile";
                        lrwRow["image"] = "~/content/images/repair_16.png";
                        ltbNew.Rows.Add(lrwRow);

                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "Anderes";
                        lrwRow["value"] = "other";
                        lrwRow["image"] = "~/content/images/other_16.png";
                        ltbNew.Rows.Add(lrwRow);
                    }
                    else
                    {
                        rNew = ltbNew.NewRow();
                        rNew["text"] = "Order new Application";
                        rNew["value"] = "softwaremobile";
                        rNew["image"] = "~/content/images/install_16.png";
                        ltbNew.Rows.Add(rNew);

                        rNew = ltbNew.NewRow();
                        rNew["text"] = "Problem with existing Application";
                        rNew["value"] = "softwaremobilerepair";
                        rNew["image"] = "~/content/images/packagetype97054a19-a3b6-4213-9a30-ad50d7270344_16.png";
                        ltbNew.Rows.Add(rNew);

                        rNew = ltbNew.NewRow();
                        rNew["text"] = "Application not used any more";
                        rNew["value"] = "softwaremobileuninstall";
                        rNew["image"] = "~/content/images/uninstall_16.png";
                        ltbNew.Rows.Add(rNew);

                        rNew = ltbNew.NewRow();
                        rNew["text"] = "Problem with existing Device";
                        rNew["value"] = "hardwaremobile";
                        rNew["image"] = "~/content/images/host_iphone_16.png";
                        ltbNew.Rows.Add(rNew);

                        rNew = ltbNew.NewRow();
                        rNew["text"] = "Order new Device";
                        rNew["value"] = "upgrademobile";
                        rNew["image"] = "~/content/images/host_iphone_16.png";
                        ltbNew.Rows.Add(rNew);

                        rNew = ltbNew.NewRow();
                        rNew["text"] = "Problem during Operation";
                        rNew["value"] = "operationmobile";
                        rNew["image"] = "~/content/images/repair_16.png";
                        ltbNew.Rows.Add(rNew);

                        rNew = ltbNew.NewRow();
                        rNew["text"] = "Other issue";
                        rNew["value"] = "other";
                        rNew["image"] = "~/content/images/other_16.png";
                        ltbNew.Rows.Add(rNew);
                    }
                    break;
                // The "website not reachable" category uses the value "firewall", so the stored
                // value differs from the visible text.
                case "network":
                    if (lsLanguage == "german")
                    {
                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "Webseite nicht erreichbar";
                        lrwRow["value"] = "firewall";
                        lrwRow["image"] = "~/content/images/monitorcommand_8132ad7b-2c90-4a28-8a99-91afa9b1530e_16.png";
                        ltbNew.Rows.Add(lrwRow);

                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "EMail Problem";
                        lrwRow["value"] = "email";
                        lrwRow["image"] = "~/content/images/monitorcommand_8132ad7b-2c90-4a28-8a99-91afa9b1530e_16.png";
                        ltbNew.Rows.Add(lrwRow);

                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "VPN/Home Office";
                        lrwRow["value"] = "vpn";
                        lrwRow["image"] = "~/content/images/monitorcommand_8132ad7b-2c90-4a28-8a99-91afa9b1530e_16.png";
                        ltbNew.Rows.Add(lrwRow);

                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "Anderes";
                        lrwRow["value"] = "other";
                        lrwRow["image"] = "~/content/images/other_16.png";
                        ltbNew.Rows.Add(lrwRow);
                    }
                    else
                    {
                        rNew = ltbNew.NewRow();
                        rNew["text"] = "Unable to access website";
                        rNew["value"] = "firewall";
                        rNew["image"] = "~/content/images/monitorcommand_8132ad7b-2c90-4a28-8a99-91afa9b1530e_16.png";
                        ltbNew.Rows.Add(rNew);

                        rNew = ltbNew.NewRow();
                        rNew["text"] = "EMail Problem";
                        rNew["value"] = "email";
                        rNew["image"] = "~/content/images/monitorcommand_8132ad7b-2c90-4a28-8a99-91afa9b1530e_16.png";
                        ltbNew.Rows.Add(rNew);

                        rNew = ltbNew.NewRow();
                        rNew["text"] = "VPN/Home Office";
                        rNew["value"] = "vpn";
                        rNew["image"] = "~/content/images/monitorcommand_8132ad7b-2c90-4a28-8a99-91afa9b1530e_16.png";
                        ltbNew.Rows.Add(rNew);

                        rNew = ltbNew.NewRow();
                        rNew["text"] = "Other issue";
                        rNew["value"] = "other";
                        rNew["image"] = "~/content/images/other_16.png";
                        ltbNew.Rows.Add(rNew);
                    }
                    break;
                // Printer values are prefixed with "printer" to keep them distinct from the
                // computer hardware, upgrade and operation values.
                case "printer":
                    if (lsLanguage == "german")
                    {
                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "Problem mit existierendem Drucker";
                        lrwRow["value"] = "printerhardware";
                        lrwRow["image"] = "~/content/images/printer.svg";
                        ltbNew.Rows.Add(lrwRow);

                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "Neuer Drucker bestellen";
                        lrwRow["value"] = "printerupgrade";
                        lrwRow["image"] = "~/content/images/printer.svg";
                        ltbNew.Rows.Add(lrwRow);

                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "Problem während dem Betrieb";
                        lrwRow["value"] = "printeroperation";
                        lrwRow["image"] = "~/content/images/repair_16.png";
                        ltbNew.Rows.Add(lrwRow);

                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "Anderes";
                        lrwRow["value"] = "other";
                        lrwRow["image"] = "~/content/images/other_16.png";
                        ltbNew.Rows.Add(lrwRow);
                    }
                    else
                    {
                        rNew = ltbNew.NewRow();
                        rNew["text"] = "Problem with existing Printer";
                        rNew["value"] = "printerhardware";
                        rNew["image"] = "~/content/images/printer.svg";
                        ltbNew.Rows.Add(rNew);

                        rNew = ltbNew.NewRow();
                        rNew["text"] = "Order new printer";
                        rNew["value"] = "printerupgrade";
                        rNew["image"] = "~/content/images/printer.svg";
                        ltbNew.Rows.Add(rNew);

                        rNew = ltbNew.NewRow();
                        rNew["text"] = "Problem during Operation";
                        rNew["value"] = "printeroperation";
                        rNew["image"] = "~/content/images/repair.svg";
                        ltbNew.Rows.Add(rNew);

                        rNew = ltbNew.NewRow();
                        rNew["text"] = "Other issue";
                        rNew["value"] = "other";
                        rNew["image"] = "~/content/images/other_16.png";
                        ltbNew.Rows.Add(rNew);
                    }
                    break;
                // Backup offers only restore, backup and other.
                case "backup":
                    if (lsLanguage == "german")
                    {
                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "Datei wiederherstellen";
                        lrwRow["value"] = "restore";
                        lrwRow["image"] = "~/content/images/backup_16.png";
                        ltbNew.Rows.Add(lrwRow);

                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "Backup ausführen";
                        lrwRow["value"] = "backup";
                        lrwRow["image"] = "~/content/images/backup_16.png";
                        ltbNew.Rows.Add(lrwRow);

                        lrwRow = ltbNew.NewRow();
                        lrwRow["text"] = "Anderes";
                        lrwRow["value"] = "other";
                        lrwRow["image"] = "~/content/images/other_16.png";
                        ltbNew.Rows.Add(lrwRow);
                    }
                    else
                    {
                        rNew = ltbNew.NewRow();
                        rNew["text"] = "Restore a file";
                        rNew["value"] = "restore";
                        rNew["image"] = "~/content/images/backup_16.png";
                        ltbNew.Rows.Add(rNew);

                        rNew = ltbNew.NewRow();
                        rNew["text"] = "Request a backup";
                        rNew["value"] = "backup";
                        rNew["image"] = "~/content/images/backup_16.png";
                        ltbNew.Rows.Add(rNew);

                        rNew = ltbNew.NewRow();
                        rNew["text"] = "Other issue";
                        rNew["value"] = "other";
                        rNew["image"] = "~/content/images/other_16.png";
                        ltbNew.Rows.Add(rNew);
                    }
                    break;
                // The shop list has a single "Other issue" entry with English text whatever the
                // language.
                case "shop":
                    rNew = ltbNew.NewRow();

                    rNew = ltbNew.NewRow();
                    rNew["text"] = "Other issue";
                    rNew["value"] = "other";
                    rNew["image"] = "~/content/images/other_16.png";
                    ltbNew.Rows.Add(rNew);
                    break;
                // Each library category starts from a label translated from menu.xml and is then
                // replaced by the sValue of any obk_Clients_Meta row named ticketcategory plus the
                // key. With several matching rows the loop leaves the last one. For example, if
                // the translation gives X and two rows hold "A" then "B", the label is "B". With
                // no rows it stays X.
                case "library":
                    rNew = ltbNew.NewRow();

                    rNew = ltbNew.NewRow();

                    // lsValue is shared by all six categories. Each one reassigns it from
                    // TranslateItem before applying its overrides, so a label from an earlier
                    // category cannot carry over into the next.
                    string lsValue = "";
                    lsValue = clsString.TranslateItem("categorysat", "global", lsLanguage, ref ltbLocal);
                    DataRow[] ltbSAT = ltbAppSetting.Select("sName='ticketcategorysat'");
                    for (int i = 0; i < ltbSAT.Length; i++)
                    {
                        lsValue = ltbSAT[i]["sValue"].ToString();
                    }

                    rNew["text"] = lsValue;
                    // The value stays "sat" whatever label the client configured, so renaming the
                    // category does not change what is stored.
                    rNew["value"] = "sat";
                    rNew["image"] = "~/content/images/other_16.png";
                    ltbNew.Rows.Add(rNew);

                    rNew = ltbNew.NewRow();
                    lsValue = clsString.TranslateItem("categoryuat", "global", lsLanguage, ref ltbLocal);
                    DataRow[] ltbUAT = ltbAppSetting.Select("sName='ticketcategoryuat'");
                    for (int i = 0; i < ltbUAT.Length; i++)
                    {
                        lsValue = ltbUAT[i]["sValue"].ToString();
                    }

                    rNew["text"] = lsValue;
                    rNew["value"] = "uat";
                    rNew["image"] = "~/content/images/other_16.png";
                    ltbNew.Rows.Add(rNew);

                    // Pilot is the only library category with a disable flag, read from the same
                    // cus_General table as the target flags. The resulting order is sat, uat,
                    // pilot when enabled, integration, deployment and other.
                    if (ltbSetting.Select("sName='tickettargetdisabledpilot'").Length == 0)
                    {
                        rNew = ltbNew.NewRow();
                        lsValue = clsString.TranslateItem("categorypilot", "global", lsLanguage, ref ltbLocal);
                        DataRow[] ltbPilot = ltbAppSetting.Select("sName='ticketcategorypilot'");
                        for (int i = 0; i < ltbPilot.Length; i++)
                        {
                            lsValue = ltbPilot[i]["sValue"].ToString();
                        }

                        rNew["text"] = lsValue;
                        rNew["value"] = "pilot";
                        rNew["image"] = "~/content/images/other_16.png";
                        ltbNew.Rows.Add(rNew);
                    }

                    rNew = ltbNew.NewRow();
                    lsValue = clsString.TranslateItem("categoryintegration", "global", lsLanguage, ref ltbLocal);
                    DataRow[] ltbIntegration = ltbAppSetting.Select("sName='ticketcategoryintegration'");
                    for (int i = 0; i < ltbIntegration.Length; i++)
                    {
                        lsValue = ltbIntegration[i]["sValue"].ToString();
                    }

                    rNew["text"] = lsValue;
                    rNew["value"] = "integration";
                    rNew["image"] = "~/content/images/other_16.png";
                    ltbNew.Rows.Add(rNew);

                    rNew = ltbNew.NewRow();
                    lsValue = clsString.TranslateItem("categorydeployment", "global", lsLanguage, ref ltbLocal);
                    DataRow[] ltbDeployment = ltbAppSetting.Select("sName='ticketcategorydeployment'");
                    for (int i = 0; i < ltbDeployment.Length; i++)
                    {
                        lsValue = ltbDeployment[i]["sValue"].ToString();
                    }

                    rNew["text"] = lsValue;
                    rNew["value"] = "deployment";
                    rNew["image"] = "~/content/images/other_16.png";
                    ltbNew.Rows.Add(rNew);

                    rNew = ltbNew.NewRow();
                    lsValue = clsString.TranslateItem("categoryother", "global", lsLanguage, ref ltbLocal);
                    DataRow[] ltbOther = ltbAppSetting.Select("sName='ticketcategoryother'");
                    for (int i = 0; i < ltbOther.Length; i++)
                    {
                        lsValue = ltbOther[i]["sValue"].ToString();
                    }

                    rNew["text"] = lsValue;
                    rNew["value"] = "other";
                    rNew["image"] = "~/content/images/other_16.png";
                    ltbNew.Rows.Add(rNew);

                    break;
                // Client-defined targets and "deployment" both reach this case, so the caller
                // receives no categories for them.
                default:
                    break;
            }
            // Closes the connection opened at the start. The returned table does not need it
            // afterwards.
            lcDB.Connected = false;
            lcDB = null;
            return ltbNew;
        }
    }
}
