/*
 * Builds report tables for one client from the database, plus a working-day counter. The deadline
 * method opens a clsDB connection that allows dirty reads and loads the lookup tables once. It
 * then walks each order and works out its start, last change, due date, done date and a hidden
 * search tag. It splits the order's working time into internal and customer-led hours and keeps
 * only orders whose done date falls in the requested range. The second report method returns
 * computer meta rows enriched with package details matched through a deploy id taken from the meta
 * name, and the HTML method renders such a table newest first. Weekdays2 counts days between two
 * dates, optionally skipping weekends and a fixed holiday table.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using WelraNex;

namespace elements {
public partial class clsWebElements
{
    /// <summary>
    /// Returns one row per order of the client whose earliest log entry is later than three months
    /// before ldFrom. Orders with a done date outside ldFrom..ldTo are dropped, while orders
    /// without a done date are always kept. ldTo also limits which timeline rows decide the order's
    /// final status. The isolation level is reset and the connection closed only when the method
    /// returns normally.
    /// </summary>
    public static DataTable requestGetDataDeadLine(string lsClientId, DateTime ldFrom, DateTime ldTo, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
    {
        // Doubling single quotes lets the client id sit inside the SQL string literals below; file
        // paths and helper calls still receive the raw lsClientId.
        string lsClientIdSql = (lsClientId ?? "").Replace("'", "''");
        clsString loclsString = new clsString();
        clsDB loclsDB = new clsDB("");
        loclsDB.ConnectionString = lsConnectionString;
        loclsDB.TimeOut = 1800;
        loclsDB.Connected = true;
        // Every query in this method runs with dirty reads allowed on this connection, until the
        // level is set back to read committed just before returning.
        loclsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
        writeToLogFile("needdatasource", ClueLogLevel._2_INFO);
        DataTable loMenu = new DataTable("menu");
        DataTable loMenuClientSpecific = new DataTable("menu");
        // Only the second table of the XML file is copied. A missing file, a read error or a file
        // with fewer than two tables leaves the empty "menu" table in place.
        if (File.Exists(lsMapPath + "\\content\\menu.xml"))
        {
            try
            {
                DataSet loDataSet = new DataSet();
                loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                loMenu = loDataSet.Tables[1].Copy();
            }
            catch
            {

            }
        }

        // The client menu path is built from the raw client id, so it is read only when
        // isPathInsideFolder accepts it as lying under the clients folder and the file exists.
        if (isPathInsideFolder(lsMapPath + "\\FentatiaData\\clients\\", lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\menu.xml") && File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\menu.xml"))
        {
            try
            {
                DataSet loDataSet = new DataSet();
                loDataSet.ReadXml(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\menu.xml");
                loMenuClientSpecific = loDataSet.Tables[1].Copy();
            }
            catch
            {

            }
        }

        string lsQuery = "SELECT * FROM [obk_SyncOrders] ";
        // The subquery picks each order's earliest log date. Orders with no log give NULL, and the
        // SQL comparison then excludes them. The cutoff is ldFrom minus three months, so a later
        // ldFrom also drops older orders.
        lsQuery += "WHERE [client_id]='" + lsClientIdSql + "' AND (select top(1) obk_Log.dDate from obk_Log where obk_Log.order_id=obk_SyncOrders.order_id order by obk_Log.dDate)>'" + ldFrom.AddMonths(-3).ToString("yyyy-MM-ddTHH:mm:ss") + "' ";
        // Result rows are added in loop order, so this sort fixes the final order of the returned
        // table.
        lsQuery += "ORDER BY [sManufacturer], [sProductName], [sVersion] ";
        DataTable loQueryTable = loclsDB.GetDataTable(lsQuery, true);

        writeToLogFile(lsQuery, ClueLogLevel._2_INFO);

        // Status texts keyed by iOrder; the order's final numeric status is looked up here to fill
        // Stand.
        DataTable loDataTableStatusText = documentationGetDataStatus(lsClientId, false, lsLanguage, lsConnectionString, lsMapPath);
        DataTable loDataTableProcessSteps = loclsDB.GetDataTable("select * from obk_CodeOrderStatus", true);
        DataTable loDataTableDeployId = loclsDB.GetDataTable("select *, (select top(1) order_id from obk_SyncOrders where convert(nvarchar(36),deploy_id)=Convert(nvarchar(36),tic_ticket.TargetValue)) [order_id] from tic_ticket where (CategoryType='integration' or CategoryType='uat' or CategoryType='sat') and clientid='" + lsClientIdSql + "' ", true);
        DataTable loSwdbq = loclsDB.GetDataTable("SELECT *, [sManufacturer] [shelper_manufacturer], [sProductName] [shelper_product] FROM obk_SyncOrders where obk_SyncOrders.sProductName NOT LIKE '% Driver' AND client_id='" + lsClientIdSql + "'", true);
        DataTable loDataTableLog = loclsDB.GetDataTable("SELECT * FROM [obk_PackageDescription] WHERE [sname]='public'", true);
        // Ticket logs for these categories across all clients; they are matched by targetvalue
        // only when a deploy id is already set for the order.
        DataTable loDataTablePackageLog = loclsDB.GetDataTable("select * from tic_Log join tic_ticket on tic_ticket.id=tic_log.ticketid where CategoryType='integration' or CategoryType='uat' or CategoryType='sat' or CategoryType='other' ", true);
        // Custom field values for all orders; the due date is read from the field named
        // Fälligkeitsdatum.
        DataTable loDataTableCustomFields = loclsDB.GetDataTable("select * from obk_customfieldcontent join cus_customfield on cus_customfield.customfield_id=obk_customfieldcontent.customfield_id ", true);
        DataTable loDataTableDeployXml = loclsDB.GetDataTable("select * from pe_software join pe_package on pe_package.softwareid=pe_software.softwareid join pe_Release on pe_Release.packageid=pe_package.packageid join pe_Deployxml on pe_Deployxml.releaseid=pe_Release.releaseid  where client_id='" + lsClientIdSql + "'", true);
        string lsCustomFilterId = "";
        // If several customfilter rows exist, the last one read wins; none leaves the id empty.
        foreach (DataRow loDataRow in loclsDB.GetDataTable("SELECT * FROM [obk_Clients_Meta] WHERE [client_id]='" + lsClientIdSql + "' and [sname]='customfilter'", true).Rows)
        {
            lsCustomFilterId = loDataRow["sValue"].ToString();
        }
        DataTable loDataTableCustomFilterId = new DataTable();
        // With no custom filter id, the filter table stays empty, and the per-order filter loop
        // below adds nothing.
        if (lsCustomFilterId != "")
        {
            loDataTableCustomFilterId = loclsDB.GetDataTable("select * from obk_CustomFieldContent where customfield_id='" + lsCustomFilterId.Replace("'", "''") + "'", true);
        }

        string lsDefaultState = "";
        // The hardslacut value is filtered in memory, and the last match wins. It names the order
        // status that marks an order as done and stops the hour counting below. With no match it
        // stays empty.
        foreach (DataRow loDataRow in loclsDB.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientIdSql + "'", true).Select("sname='hardslacut'"))
        {
            lsDefaultState = loDataRow["sValue"].ToString();
        }

        writeToLogFile("adding stuff", ClueLogLevel._2_INFO);

        // The column lookup by name falls back to a case-insensitive match, so the lowercase
        // "erledigt" used below addresses the Erledigt column.
        DataTable loResultTable = new DataTable();
        loResultTable.Columns.Add("order_id", typeof(string));
        loResultTable.Columns.Add("deploy_id", typeof(string));
        loResultTable.Columns.Add("Paketname", typeof(string));
        loResultTable.Columns.Add("Prozess-Schritt", typeof(string));
        loResultTable.Columns.Add("Stand", typeof(string));
        loResultTable.Columns.Add("Rollout-Phase", typeof(string));
        loResultTable.Columns.Add("Kostenstelle", typeof(string));
        loResultTable.Columns.Add("Start-Datum", typeof(DateTime));
        loResultTable.Columns.Add("Letzte Änderung", typeof(DateTime));
        loResultTable.Columns.Add("Erledigt", typeof(DateTime));
        loResultTable.Columns.Add("Fälligkeit", typeof(DateTime));
        loResultTable.Columns.Add("Anzahl Stunden", typeof(string));
        loResultTable.Columns.Add("Arbeitstage", typeof(string));
        loResultTable.Columns.Add("Anzahl Stunden Kunde", typeof(string));
        loResultTable.Columns.Add("Arbeitstage Kunde", typeof(string));
        loResultTable.Columns.Add("Priorität", typeof(string));
        loResultTable.Columns.Add("Zielformat", typeof(string));
        loResultTable.Columns.Add("sAppOwnerMail", typeof(string));
        loResultTable.Columns.Add("shelper_searchtag", typeof(string));
        loResultTable.Columns.Add("packagetypeid", typeof(string));

        // All order logs, newest first, filtered per order in memory for the start and last-change
        // times.
        DataTable loDataTableOrderLog = loclsDB.GetDataTable("select * from obk_Log order by ddate desc", true);

        // Maps every deploy id to its software and package type; only the first match per order is
        // used, for packagetypeid.
        DataTable loTableDeployids = loclsDB.GetDataTable("SELECT pe_Software.SoftwareId, pe_Manufacturer.ManufacturerTitle, pe_Software.Product, pe_Software.Version, pe_Release.ReleaseName, pe_DeployXML.DeployId, pe_Package.PackageTypeId FROM [pe_Software] join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID join pe_Package on pe_Package.SoftwareID=pe_Software.SoftwareID join pe_Release on pe_Release.PackageID=pe_Package.PackageID join pe_DeployXML on pe_DeployXML.ReleaseID=pe_Release.ReleaseID", true);

        DataTable loDataTableMay2023Packages = loclsDB.GetDataTable("select * from pe_robottest where stemplate<>'sat' and sTemplate<>'createvirtual' and sverdict<>'failed' order by dStartDate desc", true);
        DataTable loDataTableClientMeta = loclsDB.GetDataTable("select * from obk_Clients_Meta where client_id='" + lsClientIdSql + "'", true);
        string lsCurrentDeployid = "";
        foreach (DataRow loDataRow in loQueryTable.Rows)
        {
            writeToLogFile("parsing orderid " + loDataRow["order_id"].ToString(), ClueLogLevel._2_INFO);
            // The timeline supplies rows with DateStart, orderstatus, lead, minutes and
            // workingminutes, which all later status and hour calculations read.
            DataTable loTable2 = documentationGetDataTimeline(loDataRow["order_id"].ToString(), lsClientId, lsDefaultState, ldTo, lsLanguage, loclsDB.ConnectionString, lsApplicationPath, lsMapPath);

            bool lbWarn = false;
            DataRow loResultDataRow = loResultTable.NewRow();

            loResultDataRow["Paketname"] = loDataRow["sManufacturer"].ToString() + " " + loDataRow["sProductName"].ToString() + " " + loDataRow["sVersion"].ToString();
            documentationGetDataSLADates(loDataRow["order_id"].ToString(), lsConnectionString);
            loResultDataRow["sAppOwnerMail"] = loDataRow["sAppOwnerMail"].ToString();
            lsCurrentDeployid = "";
            try
            {
                // The earliest log date becomes Start-Datum. With no log, Select returns an empty
                // array, the index throws, the exception is swallowed, and the cell stays DBNull.
                loResultDataRow["Start-Datum"] = loDataTableOrderLog.Select("order_id='" + loDataRow["order_id"].ToString() + "'", "dDate ASC")[0]["dDate"];
            }
            catch
            {

            }

            // 2000-01-01 serves as "not found": only a different value is written to Letzte
            // Änderung, so a log exactly at that instant would count as missing.
            DateTime ldLastLogTime = Convert.ToDateTime("2000-01-01");
            try
            {
                ldLastLogTime = Convert.ToDateTime(loDataTableOrderLog.Select("order_id='" + loDataRow["order_id"].ToString() + "'", "dDate DESC")[0]["dDate"]);
            }
            catch
            {

            }

            try
            {
                // When a deploy id is set, a newer ticket log time for it replaces the last change
                // time.
                if (lsCurrentDeployid != "")
                {
                    DateTime ldCurrentPackageLogTime = Convert.ToDateTime(loDataTablePackageLog.Select("targetvalue='" + lsCurrentDeployid + "'", "dDateTime DESC")[0]["dDateTime"]);
                    if (ldCurrentPackageLogTime > ldLastLogTime)
                    {
                        ldLastLogTime = ldCurrentPackageLogTime;
                    }
                }


            }
            catch
            {

            }

            if (ldLastLogTime != Convert.ToDateTime("2000-01-01"))
            {
                loResultDataRow["Letzte Änderung"] = ldLastLogTime;
            }

            // A missing or unparsable due-date field keeps the 2000-01-01 value, and Fälligkeit
            // then stays empty.
            DateTime ldDueDate = Convert.ToDateTime("2000-01-01");
            try
            {
                ldDueDate = Convert.ToDateTime(loDataTableCustomFields.Select("sName='Fälligkeitsdatum' and order_id='" + loDataRow["order_id"].ToString() + "'")[0]["sValue"]);
            }
            catch
            {

            }

            if (ldDueDate != Convert.ToDateTime("2000-01-01"))
            {
                loResultDataRow["Fälligkeit"] = ldDueDate;
            }

            string packagetypeid = "";
            // An order with a deploy id takes packagetypeid from the first matching package row;
            // with no match it stays empty.
            if (loDataRow["deploy_id"].ToString() != "")
            {
                lsCurrentDeployid = loDataRow["deploy_id"].ToString();
                writeToLogFile("deploy_id is " + loDataRow["deploy_id"].ToString(), ClueLogLevel._2_INFO);
                writeToLogFile("SELECT pe_Software.SoftwareId, pe_Manufacturer.ManufacturerTitle, pe_Software.Product, pe_Software.Version, pe_Release.ReleaseName, pe_DeployXML.DeployId, pe_Package.PackageTypeId FROM [pe_Software] join pe_Manufacturer on pe_Manufacturer.ManufacturerID = pe_Software.ManufacturerID join pe_Package on pe_Package.SoftwareID = pe_Software.SoftwareID join pe_Release on pe_Release.PackageID = pe_Package.PackageID join pe_DeployXML on pe_DeployXML.ReleaseID = pe_Release.ReleaseID WHERE pe_DeployXML.deployid = '" + loDataRow["deploy_id"].ToString() + "'", ClueLogLevel._2_INFO);

                foreach (DataRow loDataRow2 in loTableDeployids.Select("deployid='" + loDataRow["deploy_id"].ToString() + "'"))
                {
                    lsCurrentDeployid = loDataRow2["deployid"].ToString();
                    packagetypeid = loDataRow2["PackageTypeId"].ToString();
                    break;
                }

            }

            loResultDataRow["order_id"] = loDataRow["order_id"].ToString();
            loResultDataRow["deploy_id"] = loDataRow["deploy_id"].ToString();
            loResultDataRow["packagetypeid"] = packagetypeid;

            string lsFilter = "(all) asp" + loDataRow["responsible_id"].ToString();
            lsFilter = "(all) " + loDataRow["sAppOwnerMail"].ToString();

            // Each custom filter value for this order is appended directly after "(all) ", with no
            // separator.
            lsFilter = "(all) ";
            if (loDataTableCustomFilterId.Rows.Count > 0)
            {
                foreach (DataRow loResultDataRow2 in loDataTableCustomFilterId.Select("order_id='" + loDataRow["order_id"].ToString() + "'"))
                {
                    lsFilter += loResultDataRow2["sValue"].ToString();
                }
            }

            DataTable loTableClient = loclsDB.GetDataTable("SELECT * FROM obk_Clients_Meta where [client_id]='" + lsClientIdSql + "'", true);
            int liStatus = 0;
            bool lbAlreadyHardcut = false;
            // Timeline rows starting up to one day after ldTo are walked in start order. liStatus
            // ends as the status of the latest such row, and the first row whose status equals the
            // hard-cut state sets erledigt. Example: statuses 10, 40, hard-cut, 50 give liStatus
            // 50 and erledigt at the hard-cut row's start.
            foreach (DataRow loDataRow2 in loTable2.Select("DateStart<='" + ldTo.AddDays(1).ToString("yyyy-MM-ddTHH:mm:ss") + "'", "DateStart ASC"))
            {
                liStatus = (int)loDataRow2["orderstatus"];
                if (loDataRow2["orderstatus"].ToString() == lsDefaultState && !lbAlreadyHardcut)
                {
                    loResultDataRow["erledigt"] = Convert.ToDateTime(loDataRow2["datestart"]);
                    lbAlreadyHardcut = true;
                }
            }
            loResultDataRow["Stand"] = "";

            // The last status text with a matching iOrder wins; with none, Stand stays empty.
            foreach (DataRow loDataRow2 in loDataTableStatusText.Select("iOrder='" + liStatus + "'"))
            {
                loResultDataRow["Stand"] = loDataRow2["shelper_status"].ToString();
            }

            // The check uses the final status in liStatus, not each row's status. When it is one
            // of the listed codes, erledigt becomes the DateStart of the earliest row up to ldTo.
            if (!lbAlreadyHardcut)
            {
                foreach (DataRow loDataRow2 in loTable2.Select("DateStart<='" + ldTo.ToString("yyyy-MM-ddTHH:mm:ss") + "'", "DateStart ASC"))
                {
                    string ls1 = liStatus.ToString();
                    if (ls1 == "68" || ls1 == "70" || ls1 == "100" || ls1 == "120" || ls1 == "150")
                    {
                        if (loResultDataRow["erledigt"].ToString() == "")
                        {
                            loResultDataRow["erledigt"] = Convert.ToDateTime(loDataRow2["datestart"]);
                        }
                        lbAlreadyHardcut = true;
                    }
                }
            }

            // ----------------------------
            // ---- SLA START -------------
            // ----------------------------

            string lsSLAStatus = "transparent";

            if (loResultDataRow["Stand"].ToString() == "Unterbrochen")
            {
                lsSLAStatus = "transparent";
            }

            if (lsSLAStatus == "#ffcc00")
            {
                lbWarn = true;
            }



            // The colour turns amber (#ffcc00) when the last change is more than seven days old.
            // An empty Letzte Änderung makes Convert.ToDateTime throw on DBNull, and the colour
            // stays transparent.
            lsSLAStatus = "transparent";
            try
            {
                DateTime ldChange = Convert.ToDateTime(loResultDataRow["Letzte Änderung"]);
                if (ldChange.AddDays(7) < DateTime.Now)
                {
                    lsSLAStatus = "#ffcc00";
                }
            }
            catch
            {

            }

            // An interrupted order (Stand "Unterbrochen") never turns amber, and so never sets
            // lbWarn.
            if (loResultDataRow["Stand"].ToString() == "Unterbrochen")
            {
                lsSLAStatus = "transparent";
            }

            try
            {
                DateTime ldChange = Convert.ToDateTime(loResultDataRow["Letzte Änderung"]);
                ldChange.ToString("dd.MM.yy");

            }
            catch
            {

            }


            if (lsSLAStatus == "#ffcc00")
            {
                lbWarn = true;
            }
            lsSLAStatus = "transparent";

            // The same amber rule applies to a due date that has already passed; an empty
            // Fälligkeit throws and keeps transparent.
            try
            {
                if (Convert.ToDateTime(loResultDataRow["Fälligkeit"]) < DateTime.Now)
                {
                    lsSLAStatus = "#ffcc00";
                }
            }
            catch
            {

            }

            if (loResultDataRow["Stand"].ToString() == "Unterbrochen")
            {
                lsSLAStatus = "transparent";
            }

            try
            {
                DateTime ldChange = Convert.ToDateTime(loResultDataRow["Fälligkeit"]);
                ldChange.ToString("dd.MM.yy");

            }
            catch
            {

            }

            if (lsSLAStatus == "#ffcc00")
            {
                lbWarn = true;
            }

            // ----------------------------
            // ---- SLA END ---------------
            // ----------------------------

            bool lbInRange = true;
            // These two values go into the search tag. A done order loses "current", and one done
            // before ldFrom also loses "sla".
            string lsFilterStatus = "sla";
            string lsCurrentState = "current";
            if (loResultDataRow["Erledigt"].ToString() != "")
            {
                lsCurrentState = "";
            }

            DateTime ldDoneDate = Convert.ToDateTime("2000-01-01");
            if (loResultDataRow["Erledigt"].ToString() != "")
            {
                ldDoneDate = Convert.ToDateTime(loResultDataRow["Erledigt"]);
            }

            double ldHours = -1;
            double ldHoursCustomer = -1;

            // Only a real done date can take the order out of range. Example: with ldFrom on the
            // 1st and ldTo on the 31st, a done date on the 5th of the next month sets lbInRange
            // false.
            if (ldDoneDate != Convert.ToDateTime("2000-01-01"))
            {
                if (ldDoneDate < ldFrom)
                {
                    lsFilterStatus = "";
                    lbInRange = false;
                }
                if (ldDoneDate > ldTo || ldDoneDate < ldFrom)
                {
                    lbInRange = false;
                }
            }

            if (lbInRange)
            {
                long llMinutes = 0;
                long llWorkingMinutes = 0;
                bool lbCount = true;
                // Rows are summed in start order until the first hard-cut-state row; that row
                // itself is not counted, because lbCount turns false before its check. Rows led by
                // application or customer are left out. A row whose minutes cannot be cast to long
                // is skipped by the catch.
                foreach (DataRow loDataRow2 in loTable2.Select("", "datestart asc"))
                {
                    writeToLogFile(loDataRow["order_id"].ToString() + " requestgetdatadealine hardcut " + loDataRow2["orderstatus"].ToString() + "=" + lsDefaultState, ClueLogLevel._2_INFO);
                    if (loDataRow2["orderstatus"].ToString() == lsDefaultState)
                    {
                        writeToLogFile("requestgetdatadealine hardcut - hardcut is ok", ClueLogLevel._2_INFO);
                        lbCount = false;
                    }
                    try
                    {
                        if (lbCount && loDataRow2["lead"].ToString() != "application" && loDataRow2["lead"].ToString() != "customer")
                        {
                            llMinutes += (long)loDataRow2["minutes"];
                            llWorkingMinutes += (long)loDataRow2["workingminutes"];
                        }
                    }
                    catch
                    {

                    }
                }
                // Convert.ToInt64 rounds to the nearest whole hour, with ties to even. Example:
                // 150 working minutes give 2.5, which becomes 2, and 210 give 3.5, which becomes
                // 4.
                ldHours = Convert.ToInt64(Convert.ToDouble(llWorkingMinutes) / 60.0);

                long llMinutesCustomer = 0;
                long llWorkingMinutesCustomer = 0;
                bool lbCountCustomer = true;
                // Same walk and hard-cut stop as above, but counting only the rows led by
                // application or customer.
                foreach (DataRow loDataRow2 in loTable2.Select("", "datestart asc"))
                {
                    writeToLogFile(loDataRow["order_id"].ToString() + " requestgetdatadealine hardcut " + loDataRow2["orderstatus"].ToString() + "=" + lsDefaultState, ClueLogLevel._2_INFO);
                    if (loDataRow2["orderstatus"].ToString() == lsDefaultState)
                    {
                        writeToLogFile("requestgetdatadealine hardcut - hardcut is ok", ClueLogLevel._2_INFO);
                        lbCountCustomer = false;
                    }
                    try
                    {
                        if (lbCountCustomer && (loDataRow2["lead"].ToString() == "application" || loDataRow2["lead"].ToString() == "customer"))
                        {
                            llMinutesCustomer += (long)loDataRow2["minutes"];
                            llWorkingMinutesCustomer += (long)loDataRow2["workingminutes"];
                        }
                    }
                    catch
                    {

                    }
                }
                ldHoursCustomer = Convert.ToInt64(Convert.ToDouble(llWorkingMinutesCustomer) / 60.0);
            }
            else
            {
                // Out-of-range orders get 0 internal hours and keep -1 customer hours, but such
                // rows are never added to the result.
                ldHours = 0;
            }

            loResultDataRow["Anzahl Stunden"] = ldHours;
            // Working days assume nine hours per day, so 18 hours become "2". The value is stored
            // as text and formatted with the current culture.
            loResultDataRow["Arbeitstage"] = (ldHours / 9.0).ToString();
            loResultDataRow["Anzahl Stunden Kunde"] = ldHoursCustomer;
            loResultDataRow["Arbeitstage Kunde"] = (ldHoursCustomer / 9.0).ToString();

            // Open orders get "all true" and done orders "all false". A withdrawn order (Stand
            // "Zurückgezogen") gets "all" either way.
            string lsShowState = "all true";
            if (loResultDataRow["erledigt"].ToString() != "")
            {
                lsShowState = "all false";
            }
            if (loResultDataRow["Stand"].ToString() == "Zurückgezogen")
            {
                lsShowState = "all";
            }

            // A hidden div carries JSON-like values named after the page's filter dropdowns. The
            // owner mail is inserted without encoding, and the next line turns every backslash
            // into a space.
            loResultDataRow["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag\">{ \"MainContent_ddlFilterStatus\":\"" + lsFilterStatus + " " + lsCurrentState + "\",\"MainContent_ddlOwner\":\"" + loDataRow["sAppOwnerMail"].ToString() + "\",\"MainContent_ddlErledigt\":\"" + lsShowState + "\" }</div>";
            loResultDataRow["shelper_searchtag"] = loResultDataRow["shelper_searchtag"].ToString().Replace("\\", " ");
            // Only in-range orders reach the result, even though every order was fully computed
            // above.
            if (lbInRange)
            {
                loResultTable.Rows.Add(loResultDataRow);
            }
        }

        writeToLogFile("end adding stuff", ClueLogLevel._2_INFO);

        // The isolation level is reset on the same connection before it is closed, so later users
        // of that connection see read committed again.
        loclsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
        loclsDB.Connected = false;
        loclsDB = null;

        return loResultTable;
    }


    /// <summary>
    /// Counts dates from `from` up to `to` in whole-day steps, both ends included, and then
    /// subtracts one. Weekends are skipped only when skipWeekends is set. Holidays are excluded
    /// only for the region "germany"; any other region leaves the table null and excludes none.
    /// </summary>
    public static int Weekdays2(DateTime from, DateTime to, bool skipWeekends, string lsRegion)
    {
        writeToLogFile("inside weekdays", ClueLogLevel._2_INFO);
        DateTime[] holidays = null;


        try
        {
            if (lsRegion == "germany")
            {
                // The table has exactly 45 slots, and indices 0 to 44 are all filled below.
                holidays = new DateTime[45];
                writeToLogFile("now holidays 2022...", ClueLogLevel._2_INFO);
                holidays[0] = new DateTime(2022, 1, 1);
                holidays[1] = new DateTime(2022, 4, 15);
                holidays[2] = new DateTime(2022, 4, 18);
                holidays[3] = new DateTime(2022, 5, 1);
                holidays[4] = new DateTime(2022, 5, 26);
                holidays[5] = new DateTime(2022, 6, 6);
                holidays[6] = new DateTime(2022, 10, 3);
                holidays[7] = new DateTime(2022, 12, 25);
                holidays[8] = new DateTime(2022, 12, 26);

                writeToLogFile("now holidays 2023...", ClueLogLevel._2_INFO);
                holidays[9] = new DateTime(2023, 1, 1);
                holidays[10] = new DateTime(2023, 4, 7);
                holidays[11] = new DateTime(2023, 4, 10);
                holidays[12] = new DateTime(2023, 5, 1);
                holidays[13] = new DateTime(2023, 5, 18);
                holidays[14] = new DateTime(2023, 5, 29);
                holidays[15] = new DateTime(2023, 10, 3);
                holidays[16] = new DateTime(2023, 12, 25);
                holidays[17] = new DateTime(2023, 12, 26);

                writeToLogFile("now holidays 2024...", ClueLogLevel._2_INFO);
                holidays[18] = new DateTime(2024, 1, 1);
                holidays[19] = new DateTime(2024, 3, 29);
                holidays[20] = new DateTime(2024, 4, 1);
                holidays[21] = new DateTime(2024, 5, 1);
                holidays[22] = new DateTime(2024, 5, 9);
                holidays[23] = new DateTime(2024, 5, 20);
                holidays[24] = new DateTime(2024, 10, 3);
                holidays[25] = new DateTime(2024, 12, 25);
                holidays[26] = new DateTime(2024, 12, 26);

                try
                {
                    holidays[27] = new DateTime(2025, 1, 1);
                    holidays[28] = new DateTime(2025, 4, 18);
                    holidays[29] = new DateTime(2025, 4, 21);
                    holidays[30] = new DateTime(2025, 5, 1);
                    holidays[31] = new DateTime(2025, 5, 29);
                    holidays[32] = new DateTime(2025, 5, 9);
                    holidays[33] = new DateTime(2025, 10, 3);
                    holidays[34] = new DateTime(2025, 12, 25);
                    holidays[35] = new DateTime(2025, 12, 26);

                    holidays[36] = new DateTime(2026, 1, 1);
                    holidays[37] = new DateTime(2026, 4, 3);
                    holidays[38] = new DateTime(2026, 4, 6);
                    holidays[39] = new DateTime(2026, 5, 1);
                    holidays[40] = new DateTime(2026, 5, 14);
                    holidays[41] = new DateTime(2026, 5, 25);
                    holidays[42] = new DateTime(2026, 10, 3);
                    holidays[43] = new DateTime(2026, 12, 25);
                    holidays[44] = new DateTime(2026, 12, 26);

                }
                catch
                {

                }
            }
        }
        catch (Exception e2)
        {
            writeToLogFile("ex " + e2.Message, ClueLogLevel._2_INFO);
        }

        // The day difference is truncated, so a remainder of under a day is ignored.
        int totalDays = (int)to.Subtract(from).TotalDays;
        writeToLogFile("totaldays:" + totalDays.ToString(), ClueLogLevel._2_INFO);
        // Holidays match by exact DateTime equality, so they are excluded only when `from` has no
        // time of day, because AddDays keeps that time.
        Func<DateTime, bool> isHoliday = date => holidays != null && holidays.Contains(date);
        Func<DateTime, bool> isWeekend = date => date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday;
        // Example: from a Monday to the following Monday, both at midnight, with skipWeekends and
        // no holidays. That gives 8 dates and 6 weekdays, so the result is 5. With `to` one day
        // before `from` the result is -1. With `to` two or more days earlier, Enumerable.Range
        // throws on the negative count.
        return Enumerable.Range(0, totalDays + 1)
                         .Select(days => from.AddDays(days))
                         .Count(date => (!skipWeekends || !isWeekend(date)) && !isHoliday(date)) - 1;
    }


    /// <summary>
    /// Returns the client's computer meta rows whose name starts with jobinst, each extended with
    /// release, software, manufacturer, product, version and release name. These are looked up
    /// through the deploy id taken from the meta name. Rows with no matching deploy id keep these
    /// columns empty.
    /// </summary>
    public static DataTable dattoGetDataReport(string lsClientId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
    {
        DataTable loMenu = new DataTable("menu");
        if (File.Exists(lsMapPath + "\\content\\menu.xml"))
        {
            try
            {
                DataSet loDataSet = new DataSet();
                loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                loMenu = loDataSet.Tables[1].Copy();
            }
            catch
            {

            }
        }

        string lsClientIdSql = (lsClientId ?? "").Replace("'", "''");
        clsDB loclsDB = new clsDB("");
        loclsDB.ConnectionString = lsConnectionString;
        loclsDB.TimeOut = 1800;
        loclsDB.Connected = true;
        // Dirty reads apply to both queries; the level is reset after enrichment, on the normal
        // path only.
        loclsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");


        DataTable pe_deployxmls = loclsDB.GetDataTable("select * from pe_DeployXML join pe_Release on pe_Release.ReleaseID=pe_deployxml.ReleaseID join pe_Package on pe_Package.PackageID=pe_Release.PackageID join pe_Software on pe_Software.SoftwareID=pe_Package.SoftwareID join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID where client_id='" + lsClientIdSql + "'", true);
        // The aliases metaname and computername keep the two Name columns of the joined tables
        // apart for the code below and the HTML method.
        DataTable pe_logtables = loclsDB.GetDataTable("select *, trc_ComputerMeta.Name [metaname], trc_computer.Name [computername] from trc_ComputerMeta join trc_Computer on trc_Computer.Id=trc_ComputerMeta.ComputerId where trc_computermeta.name like 'jobinst%' and ClientId='" + lsClientIdSql + "'", true);

        pe_logtables.Columns.Add("deployid", typeof(string));
        pe_logtables.Columns.Add("releaseid", typeof(string));
        pe_logtables.Columns.Add("softwareid", typeof(string));
        pe_logtables.Columns.Add("ManufacturerTitle", typeof(string));
        pe_logtables.Columns.Add("Product", typeof(string));
        pe_logtables.Columns.Add("Version", typeof(string));
        pe_logtables.Columns.Add("ReleaseName", typeof(string));

        foreach (DataRow ldr1 in pe_logtables.Rows)
        {
            // Removing every "jobinst" occurrence leaves the deploy id. If several deploy rows
            // match it, the last one's values win.
            ldr1["deployid"] = ldr1["metaname"].ToString().Replace("jobinst", "");
            foreach (DataRow ldr22 in pe_deployxmls.Select("deployid='" + ldr1["deployid"].ToString() + "'"))
            {
                ldr1["releaseid"] = ldr22["releaseid"].ToString();
                ldr1["softwareid"] = ldr22["softwareid"].ToString();
                ldr1["ManufacturerTitle"] = ldr22["ManufacturerTitle"].ToString();
                ldr1["Product"] = ldr22["Product"].ToString();
                ldr1["Version"] = ldr22["Version"].ToString();
                ldr1["ReleaseName"] = ldr22["ReleaseName"].ToString();
            }
        }


        loclsDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");

        loclsDB.Connected = false;

        return pe_logtables;

    }

    /// <summary>
    /// Renders rows sorted by timewritten, newest first. Each row gets three cells: the time as
    /// dd.MM.yyyy HH:mm:ss, the computer name, and manufacturer, product, version and release name
    /// joined by spaces. The table needs the timewritten, computername and package columns produced
    /// by the report query method.
    /// </summary>
    public static string dattoGetHTMLReport(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
    {
        DataTable loMenu = new DataTable("menu");
        if (File.Exists(lsMapPath + "\\content\\menu.xml"))
        {
            try
            {
                DataSet loDataSet = new DataSet();
                loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                loMenu = loDataSet.Tables[1].Copy();
            }
            catch
            {

            }
        }

        var loOutput = new System.Text.StringBuilder();
        loOutput.AppendLine("<table style='width: 100%' class='gridsearchtable'>");

        string lsBackground = "transparent";

        // Text cells are HTML-encoded. An exception while writing a row is swallowed so the
        // remaining rows are still written.
        foreach (DataRow oDataRow in loDataTable.Select("", "timewritten desc"))
        {
            try
            {
                loOutput.AppendLine("<tr style='background-color: " + lsBackground + "; height: 36px;'>");
                loOutput.AppendLine("<td>" + Convert.ToDateTime(oDataRow["timewritten"].ToString()).ToString("dd.MM.yyyy HH:mm:ss") + "</td>");
                loOutput.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(oDataRow["computername"].ToString()) + "</td>");
                loOutput.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(oDataRow["manufacturertitle"].ToString() + " " + oDataRow["product"].ToString() + " " + oDataRow["version"].ToString() + " " + oDataRow["releasename"].ToString()) + "</td>");
                loOutput.AppendLine("</tr>");
            }
            catch
            {

            }
        }
        // The closing tag is always written, so an empty input table still yields a complete,
        // empty table element.
        loOutput.AppendLine("</table>");

        return loOutput.ToString();
    }
}
}
