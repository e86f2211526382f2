/*
 * Builds a per-license report table for one client, with counts of licensed, installed and unused
 * seats, price totals and HTML icon snippets. The method opens one database connection at
 * read-uncommitted isolation and loads packages, license content, computers and license keys. It
 * fills a license table with one row per license, then scans each license's packages for image
 * markup and computer matches, and counts installations through GetInstalledTableByLicense. When
 * ARP data is used, GetTracesARPTableFromRegistry is handed a uniquely named table that later
 * queries read and that is dropped before the connection closes. The rows are then sorted,
 * optionally merged by software title, recalculated and returned.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Web.Script.Serialization;

namespace elements
{
    public partial class clsReport
    {
        /// <summary>
        /// Returns a table with one row per license of the client, sorted by softwaretitle. With
        /// lbPackagesOnly set, the temp table is never filled, queried or dropped, so computer
        /// matching through ARP entries is skipped. With lbCompressSoftware set, licenses with
        /// equal titles are merged into one row. lsServerApplicationPath prefixes every image URL
        /// and lsServerMapPath is used only to test for a release image on disk.
        /// </summary>
        public DataTable GetTracesLicenses(string lsConnectionString
            , string lsServerMapPath
            , string lsServerApplicationPath
            , string lsClientId
            , bool lbCompressSoftware
            , bool lbPackagesOnly
            )
        {
            writeToLogFile("gettraceslicenses start", WelraNex.ClueLogLevel._2_INFO);

            // Quotes are doubled so the id can sit inside the SQL string literals below, and a
            // null id becomes an empty string. File paths further down use the raw lsClientId.
            string lsClientIdSql = (lsClientId ?? "").Replace("'", "''");

            // The name has the form tmp_ followed by 32 hex digits, an underscore and the current
            // date as yyyyMMdd, so calls running at the same time get different tables.
            string lsTemptable = "tmp_" + Guid.NewGuid().ToString().Replace("-", "") + "_" + System.DateTime.Now.ToString("yyyyMMdd");

            // The same flag guards every later read of the temp table and the final DROP, so both
            // stay consistent with this call.
            if (lbPackagesOnly == false)
            {
                GetTracesARPTableFromRegistry(lsConnectionString, lsClientId, "", "", lsTemptable);
            }

            writeToLogFile("gettraceslicenses init", WelraNex.ClueLogLevel._2_INFO);

            clsDB cdDB = new clsDB("");
            cdDB.ConnectionString = lsConnectionString;
            // A timeout of 1800 seconds, that is 30 minutes, gives room for the many queries
            // issued per license below.
            cdDB.TimeOut = 1800;
            cdDB.Connected = true;
            // Dirty reads are allowed for the whole run; the level is set back to READ COMMITTED
            // just before the connection is closed.
            cdDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // One row per deploy XML of each package, skipping deleted releases and deploy XML.
            // The loop below looks packages up by softwareid in this table instead of querying
            // again.
            DataTable dtPackages = cdDB.GetDataTable("SELECT * " +
            "FROM [pe_package] " +
            "JOIN [pe_Software] ON [pe_Software].[SoftwareId]=[pe_Package].[softwareid] " +
            "JOIN [pe_release] ON [pe_release].[packageid]=[pe_package].[packageid] " +
            "JOIN [pe_deployxml] on [pe_deployxml].[releaseid]=[pe_release].[releaseid] " +
            "where (pe_DeployXML.Deleted<>1 or pe_deployxml.deleted is null) and (pe_Release.Deleted<>1 or pe_Release.Deleted is null) and pe_Software.client_id='" + lsClientIdSql + "'"
            , true);

            // Number of days a computer may go without a ping and still count. With no
            // hostdeaddays setting, or one that does not convert, 90 is kept; a stored "30" gives
            // 30. If several rows match, the last convertible value wins.
            int liMinDaysComputerAlive = 90;
            foreach (DataRow drr in cdDB.GetDataTable("SELECT * FROM [cus_General] WHERE [sName]='hostdeaddays' AND [client_id]='" + lsClientIdSql + "'", true).Rows)
            {
                try
                {
                    liMinDaysComputerAlive = Convert.ToInt32(drr["sValue"].ToString());
                }
                catch { }
            }

            // The joins produce one row per license, content, package and related row, so a
            // license usually appears several times here.
            string lsSQL = "";
            lsSQL += "SELECT * ";
            lsSQL += "FROM [pe_license] ";
            lsSQL += "JOIN [pe_license_content] ON [pe_license].[license_id]=[pe_license_content].[license_id] ";
            lsSQL += "JOIN [pe_software] ON [pe_software].[softwareid]=[pe_license_content].[software_id] ";
            lsSQL += "JOIN [pe_package] on [pe_package].[softwareid]=[pe_software].[softwareid] ";
            lsSQL += "JOIN [pe_Manufacturer] on [pe_Manufacturer].[manufacturerid]=[pe_software].[manufacturerid] ";
            lsSQL += "JOIN pe_licensetype on pe_licensetype.licensetype_id = pe_license.licensetype_id ";
            lsSQL += "WHERE [client_id]='" + lsClientIdSql + "'";
            DataTable dtLicenseContent = cdDB.GetDataTable(lsSQL, true);

            //combine links into licenses
            DataTable dtLicense = new DataTable();
            // Only these columns are copied from the joined rows, so every name added here must
            // exist in dtLicenseContent or the copy below throws.
            dtLicense.Columns.Add("ManufacturerTitle", typeof(string));
            dtLicense.Columns.Add("Product", typeof(string));
            dtLicense.Columns.Add("Version", typeof(string));

            dtLicense.Columns.Add("sLicenseTitle", typeof(string));
            dtLicense.Columns.Add("iAmount", typeof(int));
            dtLicense.Columns.Add("iPrice", typeof(int));
            dtLicense.Columns.Add("iPriceYearly", typeof(int));
            dtLicense.Columns.Add("softwareid", typeof(Guid));
            dtLicense.Columns.Add("license_id", typeof(Guid));
            dtLicense.Columns.Add("licensetype_id", typeof(Guid));
            dtLicense.Columns.Add("packagetypeid", typeof(Guid));
            dtLicense.Columns.Add("packagecomment", typeof(string));
            dtLicense.Columns.Add("dLicenseStart", typeof(System.DateTime));
            dtLicense.Columns.Add("dLicenseEnd", typeof(System.DateTime));

            // Keeps the first joined row for each license_id and drops the repeats, so fields that
            // differ between repeats come from whichever row arrives first.
            foreach (DataRow dr in dtLicenseContent.Rows)
            {
                if (dtLicense.Select("license_id='" + dr["license_id"].ToString() + "'").Length == 0)
                {
                    DataRow drn = dtLicense.NewRow();
                    foreach (DataColumn drc in dtLicense.Columns)
                    {
                        drn[drc.ColumnName] = dr[drc.ColumnName];
                    }
                    dtLicense.Rows.Add(drn);
                }
            }

            // Added after the copy so the copy loop does not look for it in the source rows. The
            // value is manufacturer, product and version joined by spaces, for example "Acme
            // Office 2019", and is the key for sorting and merging later.
            dtLicense.Columns.Add("softwaretitle", typeof(string));
            foreach (DataRow dr in dtLicense.Rows)
            {
                dr["softwaretitle"] = dr["Manufacturertitle"].ToString() + " " + dr["Product"].ToString() + " " + dr["Version"].ToString();
            }

            //license keys
            DataTable dtLicenseKey = cdDB.GetDataTable("SELECT * FROM [pe_license_key]", true);
            // The relation query is loaded alongside the key table, which the amount step below
            // counts by license_id.
            DataTable dtLicenseKeyRelation = cdDB.GetDataTable("SELECT * FROM [pe_license_key_relation] JOIN [pe_license_key] ON [pe_license_key].[table_id]=[pe_license_key_relation].[license_key]", true);

            // Result columns filled per license below; integer columns stay DBNull where their
            // step is skipped or throws.
            dtLicense.Columns.Add("iTotalPrice", typeof(int));
            dtLicense.Columns.Add("iTotalPriceYearly", typeof(int));
            dtLicense.Columns.Add("iDiffPrice", typeof(int));
            dtLicense.Columns.Add("iDiffPriceYearly", typeof(int));
            dtLicense.Columns.Add("iInstalled", typeof(int));
            dtLicense.Columns.Add("iUnused", typeof(int));
            dtLicense.Columns.Add("iResult", typeof(int));
            dtLicense.Columns.Add("shelper_image", typeof(string));
            dtLicense.Columns.Add("simage_license", typeof(string));
            dtLicense.Columns.Add("simage_packagetype", typeof(string));
            dtLicense.Columns.Add("shelper_backcolor", typeof(string));
            dtLicense.Columns.Add("shelper_amount", typeof(string));

            // Collects the distinct computer ids matched for the license being processed; it is
            // cleared at the start of each license.
            DataTable dtObject = new DataTable();
            dtObject.Columns.Add("computerid", typeof(string));
            dtObject.Columns.Add("object", typeof(string));

            /* ComputerTable */
            
            writeToLogFile("get traces license: computertable", WelraNex.ClueLogLevel._2_INFO);
            // Only computers of this client that are not deleted and have pinged within the last
            // liMinDaysComputerAlive days. It serves as the lookup for matching computer ids and
            // for the last ping date when counting unused seats.
            DataTable dtComputers = cdDB.GetDataTable("SELECT [Id], [LastPingDate] FROM [trc_computer] WHERE [clientid]='" + lsClientIdSql + "' AND ([deleted] IS NULL OR [deleted]=0) AND LastPingDate>dateadd(day,-" + liMinDaysComputerAlive.ToString() + ",getdate())", true);
            writeToLogFile("done traces license: computertable", WelraNex.ClueLogLevel._2_INFO);

            // Each license gets its icons, amount, installed count and price figures in this loop,
            // issuing several queries per license and per package.
            foreach (DataRow dr in dtLicense.Rows)
            {
                // Reset so the icon list is built fresh for each license.
                dr["simage_packagetype"] = "";
                dtObject.Rows.Clear();

                // Every package of the license's software is visited; fields set inside this loop
                // are overwritten per package, so the last package decides shelper_image.
                foreach (DataRow drPackage in dtPackages.Select("softwareid='" + dr["softwareid"].ToString() + "'"))
                {
                    try
                    {
                        // This block adds every computer in the temp table that is also in
                        // dtComputers, without filtering by package.
                        if (lbPackagesOnly == false)
                        {
                            foreach (DataRow drARP in cdDB.GetDataTable("select [computerid] from [" + lsTemptable + "] join trc_Computer on [" + lsTemptable + "].ComputerId=trc_Computer.Id where ClientId='" + lsClientIdSql + "' and trc_Computer.Deleted<>1 " +
                                "AND LastPingDate>dateadd(day,-" + liMinDaysComputerAlive.ToString() + ",getdate())", true).Rows)
                            {
                                // A computer is added only if it is in dtComputers and not yet in
                                // dtObject, so each id appears once per license.
                                if (dtComputers.Select("id='" + drARP["computerid"].ToString() + "'").Length > 0)
                                {
                                    if (dtObject.Select("computerid='" + drARP["computerid"].ToString() + "'").Length == 0)
                                    {
                                        DataRow drd = dtObject.NewRow();
                                        drd["computerid"] = drARP["computerid"].ToString();
                                        drd["object"] = "computer";
                                        dtObject.Rows.Add(drd);
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                    try
                    {
                        // Each ARP reference of the package is used as a LIKE pattern against the
                        // temp table values, so % and _ inside ARPText act as wildcards; quotes
                        // are doubled first.
                        foreach (DataRow drARPRef in cdDB.GetDataTable("select * from pe_arp WHERE packageid='" + drPackage["packageid"].ToString() + "'", true).Rows)
                        {
                            if (lbPackagesOnly == false)
                            {
                                foreach (DataRow drARP in cdDB.GetDataTable("select [computerid] from [" + lsTemptable + "] join trc_Computer on [" + lsTemptable + "].ComputerId=trc_Computer.Id where [" + lsTemptable + "].[Value] LIKE '" + drARPRef["ARPText"].ToString().Replace("'", "''") + "' and ClientId='" + lsClientIdSql + "' and trc_Computer.Deleted<>1 " +
                                    "AND LastPingDate>dateadd(day,-" + liMinDaysComputerAlive.ToString() + ",getdate())", true).Rows)
                                {
                                    if (dtComputers.Select("id='" + drARP["computerid"].ToString() + "'").Length > 0)
                                    {
                                        if (dtObject.Select("computerid='" + drARP["computerid"].ToString() + "'").Length == 0)
                                        {
                                            DataRow drd = dtObject.NewRow();
                                            drd["computerid"] = drARP["computerid"].ToString();
                                            drd["object"] = "computer";
                                            dtObject.Rows.Add(drd);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch { }

                    try
                    {
                        // The package type SVG is the default icon and is replaced if a release
                        // PNG exists on disk under the client's package folder.
                        dr["shelper_image"] = "<img src=\"" + lsServerApplicationPath + "/Content/images/packagetype" + drPackage["packagetypeid"].ToString() + ".svg\"  style=\"width: 22px; height: 22px;\" border=\"0\" />";
                        if (File.Exists(lsServerMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\pesetup\\packages\\" + drPackage["releaseid"].ToString() + "_256.png"))
                        {                                                 
                            dr["shelper_image"] = "<img src=\"" + lsServerApplicationPath + "/FentatiaData/clients/" + lsClientId + "/pesetup/packages/" + drPackage["releaseid"].ToString() + "_256.png\"  style=\"width: 22px; height: 22px;\" border=\"0\" />";
                        }
                        // This check reads the license row's packagetypeid, not the package's, and
                        // wins over both icons above.
                        if (dr["packagetypeid"].ToString().ToUpper() == "9EC362A5-E60C-44B0-A9CC-BF70EA84BA30")
                        {
                            dr["shelper_image"] = "<img src=\"" + lsServerApplicationPath + "/Content/images/windows.svg\"  style=\"width: 22px; height: 22px;\" border=\"0\" />";
                        }
                    }
                    catch { }

                    try
                    {
                        // Appends one icon per distinct package type found in the license content,
                        // with a tooltip of manufacturer, product, version and package type
                        // description.
                        foreach (DataRow drLS in cdDB.GetDataTable("SELECT * FROM [pe_license_content] JOIN [pe_software] on [pe_software].[softwareid]=[pe_license_content].[software_id] JOIN [pe_Manufacturer] ON [pe_Manufacturer].[manufacturerid]=[pe_Software].[manufacturerid] JOIN [pe_Package] on pe_package.softwareid=pe_software.softwareid " +
                            "JOIN [pe_PackageType] ON [pe_PackageType].[packagetypeid]=[pe_Package].[packagetypeid] " +
                            "WHERE pe_license_content.license_id='" + dr["license_id"].ToString() + "'", true).Rows)
                        {
                            // The check searches the markup built so far for the type id, which is
                            // part of each icon's file name, so a type is added only once even
                            // though this runs again for every package.
                            if (dr["simage_packagetype"].ToString().Contains(drLS["packagetypeid"].ToString()) == false)
                            {
                                dr["simage_packagetype"] = dr["simage_packagetype"] + "<img src=\"" + lsServerApplicationPath + "/Content/images/packagetype" + drLS["packagetypeid"].ToString() + ".svg\" border=\"0\" title=\"" + drLS["ManufacturerTitle"].ToString() + " " + drLS["Product"].ToString() + " " + drLS["Version"].ToString() + " (" + drLS["Description"].ToString() + ")\"  style=\"width: 22px; height: 22px;\" />";
                            }
                        }
                    }
                    catch { }

                    try
                    {
                        // Maps the license type to an icon URL; pairs of types share the same
                        // image, and unknown types get transparent.png.
                        switch (dr["licensetype_id"].ToString())
                        {
                            case "6243f2b1-2e7e-4a9a-b29f-1223ab26f629":
                                dr["simage_license"] = lsServerApplicationPath + "/content/images/host_d.svg";
                                break;
                            case "d0bc63c8-7415-4eac-a110-a58a830c852e":
                                dr["simage_license"] = lsServerApplicationPath + "/content/images/host_d.svg";
                                break;
                            case "614417d5-f296-470c-b90a-b70ee485d310":
                                dr["simage_license"] = lsServerApplicationPath + "/content/images/person_green.svg";
                                break;
                            case "e41ea8c0-a152-4bb6-b8e7-911c08564827":
                                dr["simage_license"] = lsServerApplicationPath + "/content/images/person_green.svg";
                                break;
                            case "ac603bda-c313-42b1-a80d-3085dafed192":
                                dr["simage_license"] = lsServerApplicationPath + "/content/images/free.svg";
                                break;
                            case "202da96d-b935-4dc6-8e0d-e226c63db322":
                                dr["simage_license"] = lsServerApplicationPath + "/content/images/connection_16.png";
                                break;
                            case "a66d11a4-a332-4fb6-b08f-874f5f27b370":
                                dr["simage_license"] = lsServerApplicationPath + "/content/images/other_16.png";
                                break;
                            case "abd3f60b-7bc9-4322-a018-a9984c1188ab":
                                dr["simage_license"] = lsServerApplicationPath + "/content/images/other_16.png";
                                break;
                            default:
                                dr["simage_license"] = lsServerApplicationPath + "/content/images/transparent.png";
                                break;
                        }
                    }
                    catch { }
                }
                
                // Starts iInstalled at 0; the real count is set further down.
                try
                {
                    dr["iInstalled"] = 0;
                    // For two license types the number of keys stored for the license is added to
                    // iAmount once for every row this join returns. With 3 joined rows and 2 keys,
                    // iAmount grows by 6. Other types leave iAmount unchanged.
                    foreach (DataRow i in cdDB.GetDataTable("SELECT * FROM [pe_license_content] JOIN pe_license on pe_license.license_id=pe_license_content.license_id JOIN pe_software on pe_software.softwareid=pe_license_content.software_id join pe_package on pe_package.softwareid=pe_software.softwareid WHERE pe_license.[license_id]='" + dr["license_id"].ToString() + "'", true).Rows)
                    {
                        switch (dr["licensetype_id"].ToString())
                        {
                            case "d0bc63c8-7415-4eac-a110-a58a830c852e":
                                dr["iAmount"] = Convert.ToInt32(dr["iAmount"]) + dtLicenseKey.Select("license_id='" + dr["license_id"].ToString() + "'").Length;
                                break;
                            case "e41ea8c0-a152-4bb6-b8e7-911c08564827":
                                dr["iAmount"] = Convert.ToInt32(dr["iAmount"]) + dtLicenseKey.Select("license_id='" + dr["license_id"].ToString() + "'").Length;
                                break;
                        }
                    }
                }
                catch { }

                /* GET COUNT OBJECTS */
                {
                    // iInstalled is the number of rows GetInstalledTableByLicense returns for this
                    // license.
                    DataTable dtInstalled = GetInstalledTableByLicense(dr["license_id"].ToString(), lsConnectionString, lsClientId);
                    dr["iInstalled"] = dtInstalled.Rows.Count;
                    // iUnused starts at the licensed amount and is lowered once per installation
                    // whose computer pinged recently.
                    dr["iUnused"] = dr["iAmount"];

                    foreach (DataRow ds in dtInstalled.Rows)
                    {
                        // The fallback date lies far in the past, so a computer missing from
                        // dtComputers fails the age test and does not lower iUnused.
                        DateTime ldtLastPing = Convert.ToDateTime("01-01-2000");
                        try
                        {
                            ldtLastPing = Convert.ToDateTime(dtComputers.Select("id='" + ds["ComputerId"].ToString() + "'")[0]["LastPingDate"].ToString());
                        }
                        catch (Exception ex)
                        {
                            WelraNex.ClueLog.log("exc: " + ex.Message, WelraNex.ClueLogLevel._2_INFO, "", "", false);
                        }
                        // With the default 90 days, a computer last seen 10 days ago lowers
                        // iUnused by one, and one seen 120 days ago does not.
                        if (ldtLastPing.AddDays((double)liMinDaysComputerAlive) > System.DateTime.Now)
                        {
                            dr["iUnused"] = (Int32)dr["iUnused"] - 1;
                        }
                    }

                    // Rows with the license type that the icon switch maps to free.svg skip all
                    // result and price figures and get an empty amount label.
                    if (dr["licensetype_id"].ToString() != "ac603bda-c313-42b1-a80d-3085dafed192")
                    {
                        try
                        {
                            // Positive iResult means spare licenses and negative means more
                            // installations than licenses; a null iAmount or iInstalled throws and
                            // leaves the rest of this block unset.
                            dr["iResult"] = (Int32)dr["iAmount"] - (Int32)dr["iInstalled"];

                            try
                            {
                                dr["iDiffPrice"] = (Int32)dr["iResult"] * (Int32)dr["iPrice"];
                            }
                            catch { }

                            try
                            {
                                dr["iDiffPriceYearly"] = (Int32)dr["iResult"] * (Int32)dr["iPriceYearly"];
                            }
                            catch { }

                            try
                            {
                                // If installed times price is positive, the total is recomputed as
                                // (iInstalled + iUnused) times price. Example: amount 10, 6
                                // installs all recently pinged, iUnused 4, price 50 gives 300
                                // first, then (6 + 4) × 50 = 500. A zero or failed total stays as
                                // it is.
                                dr["iTotalPrice"] = (Int32)dr["iInstalled"] * (Int32)dr["iPrice"];
                            }
                            catch { }

                            int liTestIfTotalPriceIsZero = -1;
                            try
                            {
                                liTestIfTotalPriceIsZero = Convert.ToInt32(dr["iTotalPrice"]);
                            }
                            catch { }
                            // liTestIfTotalPriceIsZero stays -1 when iTotalPrice is DBNull, so the
                            // recalculation is skipped in that case too.
                            if (Convert.ToInt32(liTestIfTotalPriceIsZero) > 0)
                            {
                                dr["iTotalPrice"] = ((Int32)dr["iInstalled"] + (Int32)dr["iUnused"]) * (Int32)dr["iPrice"];
                            }

                            try
                            {
                                dr["iTotalPriceYearly"] = (Int32)dr["iInstalled"] * (Int32)dr["iPriceYearly"];
                            }
                            catch { }

                            int liTestIfTotalPriceYearlyIsZero = -1;
                            try
                            {
                                liTestIfTotalPriceYearlyIsZero = Convert.ToInt32(dr["iTotalPriceYearly"]);
                            }
                            catch { }
                            if (Convert.ToInt32(liTestIfTotalPriceYearlyIsZero) > 0)
                            {
                                dr["iTotalPriceYearly"] = ((Int32)dr["iInstalled"] + (Int32)dr["iUnused"]) * (Int32)dr["iPriceYearly"];
                            }

                            // Rows with more installations than licenses, for example amount 5 and
                            // 7 installs giving iResult -2, are marked pink.
                            dr["shelper_backcolor"] = "transparent";
                            try
                            {
                                if ((Int32)dr["iResult"] < 0)
                                {
                                    dr["shelper_backcolor"] = "pink";
                                }
                            }
                            catch { }

                            // The amount label is copied here, after the key adjustment above.
                            dr["shelper_amount"] = dr["iAmount"];
                        }
                        catch { }


                    }
                    else
                    {
                        // An empty label keeps the amount column blank for this license type.
                        dr["shelper_amount"] = "";
                    }
                }
            }

            writeToLogFile("get traces license: ok", WelraNex.ClueLogLevel._2_INFO);

            // The temp table exists only when ARP data was requested, so it is dropped under the
            // same condition.
            if (lbPackagesOnly == false)
            {
                cdDB.ExecuteCommand("DROP TABLE [" + lsTemptable + "]");
            }
            
            // Restores the default isolation level on the connection before it is closed.
            cdDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            cdDB.Connected = false;
            cdDB = null;

            // Clone copies the columns but no rows, so the sorted and possibly merged rows are
            // added fresh.
            DataTable dtLicenseNew = dtLicense.Clone();
            // Sorting by title puts equal titles next to each other and makes the returned rows
            // come out in title order.
            foreach (DataRow dr in dtLicense.Select("", "softwaretitle asc"))
            {
                bool lbAccepted = true;
                if (lbCompressSoftware == true)
                {
                    // Quotes in the title are doubled for the filter expression. When a row with
                    // the same title is already present, only iAmount is summed into it; two
                    // licenses of 5 and 3 become one row with 8, and the later row's other values
                    // are dropped.
                    DataRow[] drSelectCompress = dtLicenseNew.Select("softwaretitle='" + dr["softwaretitle"].ToString().Replace("'", "''") + "'");
                    if (drSelectCompress.Length > 0)
                    {
                        drSelectCompress[0]["iAmount"] = Convert.ToInt32(drSelectCompress[0]["iAmount"]) + Convert.ToInt32(dr["iAmount"]);
                        drSelectCompress[0]["shelper_amount"] = drSelectCompress[0]["iAmount"].ToString();
                        // Commits the edit to the merged row so it stays in the Unchanged state
                        // like the rows around it.
                        dtLicenseNew.AcceptChanges();
                        lbAccepted = false;
                    }
                    else
                    {
                        lbAccepted = true;
                    }
                }
                else
                {
                    lbAccepted = true;
                }

                if (lbAccepted == true)
                {
                    DataRow drNew = dtLicenseNew.NewRow();
                    foreach (DataColumn drColumn in dtLicense.Columns)
                    {
                        drNew[drColumn.ColumnName] = dr[drColumn.ColumnName];
                    }
                    // These three values are cleared for this license type on copy and cleared
                    // again in the recalculation below.
                    if (drNew["licensetype_id"].ToString() == "202da96d-b935-4dc6-8e0d-e226c63db322") //connection type
                    {
                        drNew["iResult"] = DBNull.Value;
                        drNew["iDiffPriceYearly"] = DBNull.Value;
                        drNew["iDiffPrice"] = DBNull.Value;
                    }
                    dtLicenseNew.Rows.Add(drNew);
                }
            }

            /* CALC COUNT OBJECTS */
            foreach (DataRow dr in dtLicenseNew.Rows)
            {
                // Merged rows have new amounts, so result, difference, price and colour are worked
                // out again from the summed iAmount and the first row's iInstalled and iUnused.
                if (lbCompressSoftware == true)
                {
                    try
                    {
                        dr["iResult"] = Convert.ToInt32(dr["iAmount"]) - Convert.ToInt32(dr["iInstalled"]);
                    }
                    catch { }

                    try
                    {
                        dr["iDiffPrice"] = (Int32)dr["iResult"] * (Int32)dr["iPrice"];
                    }
                    catch { }

                    try
                    {
                        dr["iDiffPriceYearly"] = (Int32)dr["iResult"] * (Int32)dr["iPriceYearly"];
                    }
                    catch { }

                    try
                    {
                        dr["iTotalPrice"] = (Int32)dr["iUsed"] * (Int32)dr["iPrice"];
                    }
                    catch { }

                    int liTestIfTotalPriceIsZero = -1;
                    try
                    {
                        liTestIfTotalPriceIsZero = Convert.ToInt32(dr["iTotalPrice"]);
                    }
                    catch { }
                    if (Convert.ToInt32(liTestIfTotalPriceIsZero) > 0)
                    {
                        dr["iTotalPrice"] = ((Int32)dr["iInstalled"] + (Int32)dr["iUnused"]) * (Int32)dr["iPrice"];
                    }

                    try
                    {
                        dr["iTotalPriceYearly"] = (Int32)dr["iUsed"] * (Int32)dr["iPriceYearly"];
                    }
                    catch { }

                    int liTestIfTotalPriceYearlyIsZero = -1;
                    try
                    {
                        liTestIfTotalPriceYearlyIsZero = Convert.ToInt32(dr["iTotalPriceYearly"]);
                    }
                    catch { }
                    if (Convert.ToInt32(liTestIfTotalPriceYearlyIsZero) > 0)
                    {
                        dr["iTotalPriceYearly"] = ((Int32)dr["iInstalled"] + (Int32)dr["iUnused"]) * (Int32)dr["iPriceYearly"];
                    }

                    // The recalculation above would otherwise refill the values cleared when the
                    // row was copied.
                    if (dr["licensetype_id"].ToString() == "202da96d-b935-4dc6-8e0d-e226c63db322") //connection type
                    {
                        dr["iResult"] = DBNull.Value;
                        dr["iDiffPriceYearly"] = DBNull.Value;
                        dr["iDiffPrice"] = DBNull.Value;
                    }

                    dr["shelper_backcolor"] = "transparent";
                    try
                    {
                        if ((Int32)dr["iResult"] < 0)
                        {
                            dr["shelper_backcolor"] = "pink";
                        }
                    }
                    catch { }
                }
            }

            // Zero differences are stored as DBNull so they show as empty cells instead of 0.
            foreach (DataRow dr in dtLicenseNew.Rows)
            {
                if (dr["iDiffPriceYearly"].ToString() == "0")
                {
                    dr["iDiffPriceYearly"] = DBNull.Value;
                }

                if (dr["iDiffPrice"].ToString() == "0")
                {
                    dr["iDiffPrice"] = DBNull.Value;
                }

                // Rows with the license type mapped to free.svg never show a result.
                if (dr["licensetype_id"].ToString() == "ac603bda-c313-42b1-a80d-3085dafed192")
                {
                    dr["iResult"] = DBNull.Value;
                }
            }

            writeToLogFile("get traces license: all done", WelraNex.ClueLogLevel._2_INFO);
            // The caller receives the sorted, possibly merged copy; the working table is left
            // behind.
            return dtLicenseNew;
        }
    }
}
