/*
 * Builds the data for a hardware overview chart. For each client id in a semicolon-separated list,
 * it fetches trace rows through clsReport, groups them by a category chosen from the object type
 * and object name, and accumulates one count per category in a name/value/tag/image table. One
 * clsDB connection is opened before the client loop, serves the per-client settings query, and is
 * closed after the last client. An optional menu.xml under the mapped path supplies translations,
 * which only the printer type grouping uses. After all clients are processed, the rows are copied
 * into a table sorted by name that adds a drill-down link per row. They are then copied into the
 * returned table, sorted by value descending, with an extra colour column left empty. Counting
 * differs per branch: some count trace rows, some sum a Count column, and some leave out hosts
 * whose online image string contains "dead".
 */
using System;
using System.Data;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using WelraNex;


namespace elements
{
    public partial class clsWebElements
    {
        #region Traces

        #region reports

        #region hardware

        #region overview

        /// <summary>
        /// Returns the chart rows for lsObjectType (computer, monitor, display or printer) grouped
        /// by lsObjectName. lsObjectValue is read only by the monitor, display and printer model
        /// branches, as a case-insensitive filter. lsLanguage is read only for printer type names.
        /// lsMapPath is the folder holding content\menu.xml and is also passed to the report calls.
        /// A type or name that matches no case adds no rows, so the result is an empty table that
        /// still has all columns, including shelper_link and shelper_color.
        /// </summary>
        public static DataTable reportHardwareGetDataOverviewChart(string lsMultiClientId, string lsObjectType, string lsObjectName, string lsObjectValue, Boolean lbIncludeDead, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // Starts as an empty table so the later translation call always has a table to
            // receive, even when no menu file exists or it cannot be read.
            DataTable loMenuTable = new DataTable();

            // The path is built by appending \content\menu.xml directly to lsMapPath, so lsMapPath
            // must not already end with that separator for the join to give one backslash.
            if (File.Exists(lsMapPath + @"\content\menu.xml") == true)
            {
                // The empty catch swallows any read failure, including a file that yields fewer
                // than two tables, where Tables[1] throws. In each such case loMenuTable stays the
                // empty table created above.
                try
                {
                    DataSet loMenuSet = new DataSet();

                    loMenuSet.ReadXml(lsMapPath + @"\content\menu.xml");

                    // Only the second table of the parsed XML is kept, and Copy gives a table with
                    // its own rows, separate from loMenuSet.
                    loMenuTable = loMenuSet.Tables[1].Copy();

                }
                catch
                {
                }
            }

            // The connection string and timeout are assigned before Connected is set to true, so
            // the connection opens with both already in place.
            clsDB oData = new clsDB("");
            oData.ConnectionString = lsConnectionString;
            // The unit of TimeOut is defined by clsDB and is not visible here; the value is set
            // once and shared by every query on oData.
            oData.TimeOut = 1800;
            oData.Connected = true;
            // Sent right after connecting so the later cus_General reads on this same oData
            // session run at this isolation level. The clsReport calls receive only the connection
            // string, not this session.
            oData.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Reused by every branch. Each case assigns it from its own clsReport call before
            // reading it, so no rows carry over between clients or branches.
            DataTable loTraces = null;

            clsString oString = new clsString();

            // Working table that accumulates across all clients. Several branches look rows up by
            // tag and add to their value, so one category seen for two clients ends up as one row
            // with a combined value. The image column is never assigned in this method and is
            // filled with a default later.
            DataTable loChartTable = new DataTable();
            loChartTable.Columns.Add("name", typeof(string));
            loChartTable.Columns.Add("value", typeof(int));
            loChartTable.Columns.Add("tag", typeof(string));
            loChartTable.Columns.Add("image", typeof(string));

            // Shared counter reused by most branches. Each branch resets it to zero before
            // counting a category, except in the client branch, where it is reset once per client.
            int li;
            li = 0;
            // Used only to report progress in the log line below.
            int liClient = 0;

            clsReport oReport = new clsReport("");

            // Each piece of the split string is handled as one client. "7;9" gives two passes,
            // logged as 1/2 and 2/2. An empty lsMultiClientId still gives one pass with an empty
            // client id, and a trailing ";" adds a pass with an empty id.
            foreach (string lsClientId in lsMultiClientId.Split(Convert.ToChar(";")))
            {
                liClient = liClient + 1;
                // The string is split again here only to get the total count for the log text; the
                // loop itself uses the split taken in the foreach header.
                writeToLogFile("reporthardwaregetdataoverviewchart " + liClient.ToString() + "/" + lsMultiClientId.Split(Convert.ToChar(";")).Length.ToString(), ClueLogLevel.INFO);

                // Defaults to "90" when the client has no matching cus_General row. If several
                // rows match, the last one read wins. The value is converted to an integer only
                // inside the try blocks below, so a non-numeric setting does not stop the method.
                String lsLastPingDays = "90";
                // Single quotes in the client id are doubled before being embedded in the SQL
                // literal, so an id containing an apostrophe still forms a valid string in the
                // query.
                foreach (DataRow loRow in oData.GetDataTable("SELECT * FROM [cus_General] WHERE [client_id]='" + lsClientId.Replace("'", "''") + "' AND [sName]='hostdeaddays'", true).Rows)
                {
                    lsLastPingDays = loRow["sValue"].ToString();
                }

                // Branches on the hardware family, then on the grouping inside it. A family or
                // grouping with no matching case simply adds nothing for this client.
                switch (lsObjectType)
                {
                    case "computer":
                        {
                            switch (lsObjectName)
                            {
                                // Groups the client's PC traces by their sName column.
                                case "client":
                                    {
                                        writeToLogFile("client " + lsClientId, ClueLogLevel.INFO);

                                        // Unlike most branches, this fetch passes no hardware kind
                                        // and gets the client id as its last argument.
                                        loTraces = oReport.GetTracesPCByClient(oData.ConnectionString, lsApplicationPath, lsMapPath, lsClientId);
                                        writeToLogFile("client " + loTraces.Rows.Count, ClueLogLevel.INFO);

                                        if (loTraces.Rows.Count > 0)
                                        {
                                            // Reset once per client, before the loop, so li is a
                                            // running total over all counted rows of this client
                                            // rather than a per-sName count.
                                            li = 0;
                                            foreach (DataRow loDataRow in loTraces.Rows)
                                            {
                                                String sImageSource = "";
                                                try
                                                {
                                                    // If LastPingDate is DBNull or not a DateTime, or
                                                    // lsLastPingDays is not numeric, the cast or
                                                    // conversion throws. The empty catch then leaves
                                                    // sImageSource as "", which contains no "dead", so
                                                    // such a row is always counted.
                                                    sImageSource = oString.GetImageForOnline((DateTime)loDataRow["LastPingDate"], 10, Convert.ToInt32(lsLastPingDays), false, "", "", null, null, null);
                                                }
                                                catch
                                                {

                                                }
                                                // A row is counted when lbIncludeDead is true, or
                                                // when its online image string does not contain
                                                // "dead". Dead rows still reach the tag lookup below
                                                // and get a chart row, but do not raise li.
                                                if (lbIncludeDead == true || (sImageSource.Contains("dead") == false))
                                                {
                                                    li++;
                                                }
                                                // The sName value is inserted into the filter
                                                // between single quotes without passing through
                                                // RemoveHighComma, unlike the lookups in the other
                                                // branches.
                                                DataRow[] loDataRows = loChartTable.Select("tag='" + loDataRow["sName"].ToString() + "'");
                                                if (loDataRows.Length == 0)
                                                {
                                                    DataRow loNewDataRow = loChartTable.NewRow();
                                                    loNewDataRow["name"] = loDataRow["sName"].ToString();
                                                    // The value is the running total li at this point in
                                                    // the loop, not a per-name count. With three alive
                                                    // rows named A, B, A, the A row gets 1, then B gets
                                                    // 2, then A is overwritten with 3.
                                                    loNewDataRow["value"] = li;
                                                    loNewDataRow["tag"] = loDataRow["sName"].ToString();
                                                    loChartTable.Rows.Add(loNewDataRow);
                                                }
                                                else
                                                {
                                                    loDataRows[0]["name"] = loDataRow["sName"].ToString();
                                                    loDataRows[0]["tag"] = loDataRow["sName"].ToString();
                                                    // Assignment replaces the stored value instead of
                                                    // adding to it. So for this grouping, a later
                                                    // client's running total overwrites what an earlier
                                                    // client left for the same name.
                                                    loDataRows[0]["value"] = li;
                                                }
                                            }
                                        }
                                        break;
                                    }

                                case "type":
                                    {
                                        // Makes one GetTracesHardware call per computer type
                                        // listed by reportHardwareGetDataTableComputerType,
                                        // passing the type name in lower case as the hardware
                                        // kind.
                                        foreach (DataRow loModel in reportHardwareGetDataTableComputerType().Rows)
                                        {
                                            loTraces = oReport.GetTracesHardware(loModel["name"].ToString().ToLower(), "", lsClientId, true, "", oData.ConnectionString, lsApplicationPath, lsMapPath);
                                            if (loTraces.Rows.Count > 0)
                                            {
                                                // li ends as the plain row count for this type. No
                                                // online or dead check is applied in this branch.
                                                li = 0;
                                                foreach (DataRow loDataRow in loTraces.Rows)
                                                {
                                                    li++;
                                                }
                                                DataRow[] loDataRows = loChartTable.Select("tag='" + loModel["name"].ToString() + "'");
                                                if (loDataRows.Length == 0)
                                                {
                                                    DataRow loDataRow = loChartTable.NewRow();
                                                    loDataRow["name"] = loModel["name"].ToString();
                                                    loDataRow["tag"] = loModel["name"].ToString();
                                                    loDataRow["value"] = li;
                                                    loChartTable.Rows.Add(loDataRow);
                                                }
                                                else
                                                {
                                                    loDataRows[0]["name"] = loModel["name"].ToString();
                                                    loDataRows[0]["tag"] = loModel["name"].ToString();
                                                    // Adds to the existing value, so a type counted for
                                                    // two clients sums both, for example 4 plus 6 giving
                                                    // 10.
                                                    loDataRows[0]["value"] = (int)loDataRows[0]["value"] + li;
                                                }
                                            }
                                        }

                                        break;
                                    } 

                                case "memory":
                                    {
                                        // Memory traces, grouped by their model column, with the
                                        // dead filter applied per row.
                                        loTraces = oReport.GetTracesHardware("memory", "", lsClientId, true, "", oData.ConnectionString, lsApplicationPath, lsMapPath);
                                        writeToLogFile("gettracesmemorybycomputer for " + lsClientId + ":" + loTraces.Rows.Count, ClueLogLevel.INFO);

                                        // Rows are visited in model order, and a model already
                                        // present as a tag in loChartTable is skipped. Each model
                                        // is therefore counted the first time it appears in the
                                        // working table.
                                        foreach (DataRow loFilter in loTraces.Select("", "model asc"))
                                        {
                                            if (loChartTable.Select("tag='" + loFilter["model"].ToString() + "'").Length == 0)
                                            {
                                                if (loTraces.Rows.Count > 0)
                                                {
                                                    li = 0;

                                                    // Counts every memory row of the current model that
                                                    // passes the dead filter. Ten rows of one model with
                                                    // two dead hosts give li = 8 when lbIncludeDead is
                                                    // false.
                                                    foreach (DataRow loDataRow in loTraces.Select("model='" + loFilter["model"].ToString() + "'", ""))
                                                    {
                                                        String sImageSource = "";
                                                        try
                                                        {
                                                            sImageSource = oString.GetImageForOnline((DateTime)loDataRow["LastPingDate"], 10, Convert.ToInt32(lsLastPingDays), false, "", "", null, null, null);
                                                        }
                                                        catch
                                                        {

                                                        }
                                                        if (lbIncludeDead == true || (sImageSource.Contains("dead") == false))
                                                        {
                                                            li++;
                                                        }
                                                    }

                                                    writeToLogFile("gettracesmemorybycomputer (" + lsClientId + "), looking if " + loFilter["model"].ToString() + " already exists in charttable (name)", ClueLogLevel.INFO);
                                                    DataRow[] loDataRows = loChartTable.Select("tag='" + loFilter["model"].ToString() + "'");

                                                    if (loDataRows.Length == 0)
                                                    {
                                                        // Logging only; the "not found" and "found" messages
                                                        // record which path the lookup took.
                                                        writeToLogFile("not found", ClueLogLevel.INFO);
                                                        DataRow loDataRow = loChartTable.NewRow();
                                                        loDataRow["name"] = loFilter["model"].ToString();
                                                        loDataRow["tag"] = loFilter["model"].ToString();
                                                        loDataRow["value"] = li;
                                                        loChartTable.Rows.Add(loDataRow);
                                                    }
                                                    else
                                                    {
                                                        writeToLogFile("found", ClueLogLevel.INFO);
                                                        loDataRows[0]["name"] = loFilter["model"].ToString();
                                                        loDataRows[0]["tag"] = loFilter["model"].ToString();
                                                        // Adds this client's count to the stored value for
                                                        // the model.
                                                        loDataRows[0]["value"] = (int)loDataRows[0]["value"] + li;
                                                    }
                                                }
                                            }
                                        }

                                        break;
                                    } 

                                case "year":
                                    {

                                        // Groups by the year column of the "physical" traces. This
                                        // branch has no dead filter, so every row of a year
                                        // counts.
                                        loTraces = oReport.GetTracesHardware("physical", "", lsClientId, true, "", oData.ConnectionString, lsApplicationPath, lsMapPath);
                                        writeToLogFile("gettracesyearbycomputer for " + lsClientId + ":" + loTraces.Rows.Count, ClueLogLevel.INFO);
                                        DataRow[] loData = loTraces.Select("", "year asc");
                                        if (loData.Length > 0)
                                        {
                                            foreach (DataRow loFilter in loData)
                                            {
                                                // This check looks at the name column. Because name
                                                // and tag are both set to the year string here, this
                                                // matches the tag lookup below.
                                                if (loChartTable.Select("name='" + loFilter["year"].ToString() + "'").Length == 0)
                                                {
                                                    li = 0;

                                                    // li becomes the number of physical rows with this
                                                    // year. Three rows for one year give 3.
                                                    foreach (DataRow loDataRow in loTraces.Select("year='" + loFilter["year"].ToString() + "'", ""))
                                                    {
                                                        li++;
                                                    }

                                                    DataRow[] loDataRows = loChartTable.Select("tag='" + loFilter["year"].ToString() + "'");

                                                    if (loDataRows.Length == 0)
                                                    {
                                                        writeToLogFile("not found", ClueLogLevel.INFO);
                                                        DataRow loDataRow = loChartTable.NewRow();
                                                        loDataRow["name"] = loFilter["year"].ToString();
                                                        loDataRow["tag"] = loFilter["year"].ToString();
                                                        loDataRow["value"] = li;
                                                        loChartTable.Rows.Add(loDataRow);
                                                    }
                                                    else
                                                    {
                                                        writeToLogFile("found", ClueLogLevel.INFO);
                                                        loDataRows[0]["name"] = loFilter["year"].ToString();
                                                        loDataRows[0]["tag"] = loFilter["year"].ToString();
                                                        // Adds the count to an existing row for the same
                                                        // year, so years seen for several clients are
                                                        // summed.
                                                        loDataRows[0]["value"] = (int)loDataRows[0]["value"] + li;
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    }

                                case "cpu":
                                    {
                                        // CPU traces grouped by model, with virtual CPUs left out
                                        // of the outer check and the dead filter applied per row.
                                        loTraces = oReport.GetTracesHardware("cpu", "", lsClientId, true, "", oData.ConnectionString, lsApplicationPath, lsMapPath);

                                        if (loTraces.Rows.Count > 0)
                                        {
                                            foreach (DataRow loDataRow in loTraces.Rows)
                                            {
                                                // A DBNull type becomes "" here, which is not
                                                // "virtual", so rows without a type are treated as
                                                // non-virtual.
                                                String loType = "" + loDataRow["type"].ToString();

                                                // The model is passed through RemoveHighComma for
                                                // this lookup, while chart rows store the unchanged
                                                // model. A row is processed only if its model has no
                                                // chart row yet and its type is not "virtual",
                                                // compared case-insensitively.
                                                if (loChartTable.Select("tag='" + oString.RemoveHighComma(loDataRow["model"].ToString(), true) + "'").Length == 0 && loType.ToLower() != "virtual")
                                                {
                                                    li = 0;

                                                    // The count selects by model only, so it includes
                                                    // every row with that model and does not apply the
                                                    // type check from the outer condition.
                                                    foreach (DataRow loFilter in loTraces.Select("model='" + oString.RemoveHighComma(loDataRow["model"].ToString(), true) + "'", ""))
                                                    {
                                                        String sImageSource = "";
                                                        try
                                                        {
                                                            sImageSource = oString.GetImageForOnline((DateTime)loFilter["LastPingDate"], 10, Convert.ToInt32(lsLastPingDays), false, "", "", null, null, null);
                                                        }
                                                        catch
                                                        {

                                                        }
                                                        if (lbIncludeDead == true || (sImageSource.Contains("dead") == false))
                                                        {
                                                            li++;
                                                        }
                                                    }

                                                    // This lookup uses the unchanged model, matching how
                                                    // name and tag are stored below.
                                                    DataRow[] loDataRows = loChartTable.Select("tag='" + loDataRow["model"].ToString() + "'");

                                                    if (loDataRows.Length == 0)
                                                    {
                                                        DataRow loFilter = loChartTable.NewRow();
                                                        loFilter["name"] = loDataRow["model"].ToString();
                                                        loFilter["tag"] = loDataRow["model"].ToString();
                                                        loFilter["value"] = li;
                                                        loChartTable.Rows.Add(loFilter);
                                                    }
                                                    else
                                                    {
                                                        loDataRows[0]["name"] = loDataRow["model"].ToString();
                                                        loDataRows[0]["tag"] = loDataRow["model"].ToString();
                                                        // Adds this client's count for the model to the
                                                        // existing value.
                                                        loDataRows[0]["value"] = (int)loDataRows[0]["value"] + li;
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    }

                                case "os": 
                                {
                                    // Operating system traces, taken from GetTracesOSByComputer
                                    // instead of GetTracesHardware. Each row adds one to a row
                                    // keyed by product and version.
                                    loTraces = oReport.GetTracesOSByComputer(oData.ConnectionString, lsApplicationPath, lsClientId);
                                    if (loTraces.Rows.Count > 0)
                                    {
                                        foreach (DataRow loDataRow in loTraces.Rows)
                                        {
                                            // The outer check compares only the product against
                                            // the tags. The row actually updated below is keyed by
                                            // product plus a space plus version, so this check
                                            // passes unless some tag equals the product by itself.
                                            if (loChartTable.Select("tag='" + oString.RemoveHighComma(loDataRow["shelper_product"].ToString(), true) + "'").Length == 0)
                                            {

                                                // Two trace rows with the same product and version
                                                // land on one chart row. For example, product P and
                                                // version 10 produce the tag "P 10" with value 2.
                                                DataRow[] loDataRows = loChartTable.Select("tag='" + loDataRow["shelper_product"].ToString() + " " + loDataRow["shelper_version"].ToString() + "'");

                                                if (loDataRows.Length == 0)
                                                {
                                                    DataRow loFilter = loChartTable.NewRow();
                                                    loFilter["name"] = loDataRow["shelper_product"].ToString() + " " + loDataRow["shelper_version"].ToString();
                                                    loFilter["tag"] = loDataRow["shelper_product"].ToString() + " " + loDataRow["shelper_version"].ToString();
                                                    // There is no dead filter in this branch; every
                                                    // trace row counts one.
                                                    loFilter["value"] = 1;
                                                    loChartTable.Rows.Add(loFilter);
                                                }
                                                else
                                                {
                                                    loDataRows[0]["name"] = loDataRow["shelper_product"].ToString() + " " + loDataRow["shelper_version"].ToString();
                                                    loDataRows[0]["tag"] = loDataRow["shelper_product"].ToString() + " " + loDataRow["shelper_version"].ToString();
                                                    loDataRows[0]["value"] = (int)loDataRows[0]["value"] + 1;
                                                }

                                            }
                                        }
                                    }

                                    break;
                                }

                                case "osedition":
                                    {
                                        // Same traces as the "os" case, grouped by product only
                                        // and with the dead filter applied.
                                        loTraces = oReport.GetTracesOSByComputer(oData.ConnectionString, lsApplicationPath, lsClientId);
                                        if (loTraces.Rows.Count > 0)
                                        {
                                            foreach (DataRow loDataRow in loTraces.Rows)
                                            {
                                                // A product already present as a tag is skipped, so
                                                // each product is counted once, from all its rows,
                                                // the first time it appears.
                                                if (loChartTable.Select("tag='" + oString.RemoveHighComma(loDataRow["shelper_product"].ToString(), true) + "'").Length == 0)
                                                {
                                                    li = 0;

                                                    // This filter uses the unchanged product value
                                                    // rather than the RemoveHighComma form used in the
                                                    // check above.
                                                    foreach (DataRow loFilter in loTraces.Select("shelper_product='" + loDataRow["shelper_product"].ToString() + "'", ""))
                                                    {
                                                        String sImageSource = "";
                                                        try
                                                        {
                                                            sImageSource = oString.GetImageForOnline((DateTime)loFilter["LastPingDate"], 10, Convert.ToInt32(lsLastPingDays), false, "", "", null, null, null);
                                                        }
                                                        catch
                                                        {

                                                        }
                                                        // Rows pass when dead hosts are included or their
                                                        // online image string lacks "dead". Five rows of a
                                                        // product with one dead host give li = 4 when
                                                        // lbIncludeDead is false.
                                                        if (lbIncludeDead == true || (sImageSource.Contains("dead") == false))
                                                        {
                                                            li++;
                                                        }
                                                    }


                                                    DataRow[] loDataRows = loChartTable.Select("tag='" + loDataRow["shelper_product"].ToString() + "'");

                                                    if (loDataRows.Length == 0)
                                                    {
                                                        DataRow loFilter = loChartTable.NewRow();
                                                        loFilter["name"] = loDataRow["shelper_product"].ToString();
                                                        loFilter["tag"] = loDataRow["shelper_product"].ToString();
                                                        loFilter["value"] = li;
                                                        loChartTable.Rows.Add(loFilter);
                                                    }
                                                    else
                                                    {
                                                        loDataRows[0]["name"] = loDataRow["shelper_product"].ToString();
                                                        loDataRows[0]["tag"] = loDataRow["shelper_product"].ToString();
                                                        // Adds this client's count to an existing product
                                                        // row.
                                                        loDataRows[0]["value"] = (int)loDataRows[0]["value"] + li;
                                                    }
                                                }
                                            }
                                        }

                                        break;
                                    }

                                case "profile":
                                    {
                                        // Uses "computer" traces and groups by their profile
                                        // column, adding one per row with no dead filter.
                                        loTraces = oReport.GetTracesHardware("computer", "", lsClientId, true, "", oData.ConnectionString, lsApplicationPath, lsMapPath);
                                        if (loTraces.Rows.Count > 0)
                                        {
                                            foreach (DataRow loDataRow in loTraces.Rows)
                                            {
                                                // The lookup uses the RemoveHighComma form of the
                                                // profile, while the row is stored with the
                                                // unchanged profile.
                                                DataRow[] loDataRows = loChartTable.Select("tag='" + oString.RemoveHighComma(loDataRow["profile"].ToString(), true) + "'");

                                                if (loDataRows.Length == 0)
                                                {
                                                    DataRow loFilter = loChartTable.NewRow();
                                                    loFilter["name"] = loDataRow["profile"].ToString();
                                                    loFilter["tag"] = loDataRow["profile"].ToString();
                                                    loFilter["value"] = 1;
                                                    loChartTable.Rows.Add(loFilter);
                                                }
                                                else
                                                {
                                                    loDataRows[0]["name"] = loDataRow["profile"].ToString();
                                                    loDataRows[0]["tag"] = loDataRow["profile"].ToString();
                                                    // Each further trace row with the same profile
                                                    // raises the value by one, across all clients.
                                                    loDataRows[0]["value"] = (int)loDataRows[0]["value"] + 1;
                                                }
                                            }
                                        }

                                        break;
                                    }

                                case "manufacturer":
                                    {
                                        // Physical traces grouped by manufacturer, one per row,
                                        // with no dead filter.
                                        loTraces = oReport.GetTracesHardware("physical", "", lsClientId, true, "", oData.ConnectionString, lsApplicationPath, lsMapPath);
                                        if (loTraces.Rows.Count > 0)
                                        {
                                            foreach (DataRow loDataRow in loTraces.Rows)
                                            {
                                                DataRow[] loDataRows = loChartTable.Select("tag='" + oString.RemoveHighComma(loDataRow["manufacturer"].ToString(), true) + "'");

                                                if (loDataRows.Length == 0)
                                                {
                                                    DataRow loFilter = loChartTable.NewRow();
                                                    loFilter["name"] = loDataRow["manufacturer"].ToString();
                                                    loFilter["tag"] = loDataRow["manufacturer"].ToString();
                                                    loFilter["value"] = 1;
                                                    loChartTable.Rows.Add(loFilter);
                                                }
                                                else
                                                {
                                                    loDataRows[0]["name"] = loDataRow["manufacturer"].ToString();
                                                    loDataRows[0]["tag"] = loDataRow["manufacturer"].ToString();
                                                    // Three physical rows from one manufacturer, whether
                                                    // for one client or several, end with a value of 3.
                                                    loDataRows[0]["value"] = (int)loDataRows[0]["value"] + 1;
                                                }
                                            }
                                        }

                                        break;
                                    }

                                case "model":
                                    {
                                        // Physical traces grouped by manufacturer and model
                                        // together, one per row.
                                        loTraces = oReport.GetTracesHardware("physical", "", lsClientId, true, "", oData.ConnectionString, lsApplicationPath, lsMapPath);
                                        if (loTraces.Rows.Count > 0)
                                        {
                                            foreach (DataRow loDataRow in loTraces.Rows)
                                            {
                                                // The key joins manufacturer and model with a single
                                                // space. Manufacturer M and model X1 give "M X1",
                                                // which serves as both display name and tag.
                                                String lsName = loDataRow["manufacturer"].ToString() + " " + loDataRow["model"].ToString();
                                                DataRow[] loDataRows = loChartTable.Select("tag='" + oString.RemoveHighComma(lsName, true) + "'");

                                                if (loDataRows.Length == 0)
                                                {
                                                    DataRow loFilter = loChartTable.NewRow();
                                                    loFilter["name"] = lsName;
                                                    loFilter["tag"] = lsName;
                                                    loFilter["value"] = 1;
                                                    loChartTable.Rows.Add(loFilter);
                                                }
                                                else
                                                {
                                                    loDataRows[0]["name"] = lsName;
                                                    loDataRows[0]["tag"] = lsName;
                                                    // Each additional row with the same manufacturer and
                                                    // model adds one.
                                                    loDataRows[0]["value"] = (int)loDataRows[0]["value"] + 1;
                                                }
                                            }
                                        }

                                        break;
                                    }

                            }
                            break;
                        }
                    
                    case "monitor":
                        {

                            switch (lsObjectName)
                            {
                                case "manufacturer":
                                    {
                                        // Monitor traces are fetched with lsObjectName as the
                                        // fifth argument, here "manufacturer".
                                        loTraces = oReport.GetTracesHardware("monitor", "", lsClientId, true, lsObjectName, oData.ConnectionString, lsApplicationPath, lsMapPath);
                                        // Only rows whose internal and virtual columns are false
                                        // are used to choose the manufacturers, sorted by
                                        // manufacturer and then model.
                                        DataRow[] loFilterRows = loTraces.Select("internal=false and virtual=false", "manufacturer asc, model asc");
                                        if (loFilterRows.Length > 0)
                                        {
                                            foreach (DataRow loFilter in loFilterRows)
                                            {
                                                // A manufacturer already present as a name in the
                                                // working table, checked in its RemoveHighComma
                                                // form, is skipped, so each one is summed once.
                                                if (loChartTable.Select("name='" + oString.RemoveHighComma(loFilter["manufacturer"].ToString(), true) + "'").Length == 0)
                                                {
                                                    li = 0;

                                                    // The sum selects on manufacturer only, so it runs
                                                    // over every monitor trace row of that manufacturer,
                                                    // not just the filtered ones.
                                                    foreach (DataRow loDataRow in loTraces.Select("manufacturer='" + oString.RemoveHighComma(loFilter["manufacturer"].ToString(), true) + "'", ""))
                                                    {
                                                        // The Count column is summed rather than rows
                                                        // counted. Rows with Count 2 and 3 give li = 5. No
                                                        // try surrounds the conversion, so a Count that does
                                                        // not convert to an integer ends the method with an
                                                        // exception.
                                                        li = li + Convert.ToInt32(loDataRow["Count"].ToString());
                                                    }

                                                    DataRow[] loDataRows = loChartTable.Select("tag='" + loFilter["manufacturer"].ToString() + "'");

                                                    if (loDataRows.Length == 0)
                                                    {
                                                        DataRow loDataRow = loChartTable.NewRow();
                                                        loDataRow["name"] = loFilter["manufacturer"].ToString();
                                                        loDataRow["tag"] = loFilter["manufacturer"].ToString();
                                                        loDataRow["value"] = li;
                                                        loChartTable.Rows.Add(loDataRow);
                                                    }
                                                    else
                                                    {
                                                        loDataRows[0]["name"] = loFilter["manufacturer"].ToString();
                                                        loDataRows[0]["tag"] = loFilter["manufacturer"].ToString();
                                                        // Adds this client's sum to an existing manufacturer
                                                        // row.
                                                        loDataRows[0]["value"] = (int)loDataRows[0]["value"] + li;
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    }

                                case "model":
                                    {
                                        // Monitor traces grouped by manufacturer and model, with
                                        // the model optionally filtered through lsObjectValue.
                                        loTraces = oReport.GetTracesHardware("monitor", "", lsClientId, true, lsObjectName, oData.ConnectionString, lsApplicationPath, lsMapPath);
                                        DataRow[] loFilterRows = loTraces.Select("internal=false and virtual=false", "manufacturer asc, model asc");
                                        if (loFilterRows.Length > 0)
                                        {
                                            String lsModel = "";
                                            foreach (DataRow loFilter in loFilterRows)
                                            {
                                                Boolean lbUse = true;
                                                // When lsObjectValue is non-empty, only rows whose
                                                // model equals it, ignoring case, are used. When it
                                                // is empty, every filtered row is used.
                                                if (lsObjectValue != "")
                                                {
                                                    lbUse = false;
                                                    if (loFilter["model"].ToString().ToLower() == lsObjectValue.ToLower())
                                                    {
                                                        lbUse = true;
                                                    }
                                                }
                                                if (lbUse == true)
                                                {
                                                    // lsModel holds the last model processed. Because
                                                    // rows are sorted by manufacturer and then model,
                                                    // consecutive rows of the same model are handled
                                                    // once.
                                                    if (loFilter["model"].ToString() != lsModel)
                                                    {
                                                        li = 0;

                                                        // The sum keeps the internal and virtual filter but
                                                        // selects by model only, so identical model names
                                                        // from different manufacturers are summed together.
                                                        foreach (DataRow loDataRow in loTraces.Select("internal=false and virtual=false and model='" + oString.RemoveHighComma(loFilter["model"].ToString(), true) + "'", ""))
                                                        {
                                                            li = li + Convert.ToInt32(loDataRow["Count"].ToString());
                                                        }

                                                        // Parentheses are stripped from the model in the
                                                        // key. Manufacturer M with model "Q (2)" gives the
                                                        // tag "M Q 2".
                                                        DataRow[] loDataRows = loChartTable.Select("tag='" + loFilter["manufacturer"].ToString() + " " + loFilter["model"].ToString().Replace("(", "").Replace(")", "") + "'");

                                                        if (loDataRows.Length == 0)
                                                        {
                                                            DataRow loDataRow = loChartTable.NewRow();
                                                            loDataRow["name"] = loFilter["manufacturer"].ToString() + " " + loFilter["model"].ToString().Replace("(", "").Replace(")", "");
                                                            loDataRow["tag"] = loFilter["manufacturer"].ToString() + " " + loFilter["model"].ToString().Replace("(", "").Replace(")", "");
                                                            loDataRow["value"] = li;
                                                            loChartTable.Rows.Add(loDataRow);
                                                        }
                                                        else
                                                        {
                                                            loDataRows[0]["name"] = loFilter["manufacturer"].ToString() + " " + loFilter["model"].ToString().Replace("(", "").Replace(")", "");
                                                            loDataRows[0]["tag"] = loFilter["manufacturer"].ToString() + " " + loFilter["model"].ToString().Replace("(", "").Replace(")", "");
                                                            loDataRows[0]["value"] = (int)loDataRows[0]["value"] + li;
                                                        }

                                                        // Recorded only after a row is processed, so rows
                                                        // skipped by the lsObjectValue filter never change
                                                        // which model counts as the last one.
                                                        lsModel = loFilter["model"].ToString();
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    }

                                case "resolution":
                                    {
                                        // Monitor traces fetched for the resolution grouping, with
                                        // the same internal and virtual filter, sorted by
                                        // resolution.
                                        loTraces = oReport.GetTracesHardware("monitor", "", lsClientId, true, lsObjectName, oData.ConnectionString, lsApplicationPath, lsMapPath);
                                        DataRow[] loFilterRows = loTraces.Select("internal=false and virtual=false", "resolution asc");
                                        if (loFilterRows.Length > 0)
                                        {
                                            String lsResolution = "";
                                            foreach (DataRow loFilter in loFilterRows)
                                            {
                                                // Each change of resolution in the sorted rows adds
                                                // a new chart row. The working table is not searched
                                                // first, so the same resolution from two clients
                                                // yields two chart rows.
                                                if (loFilter["resolution"].ToString() != lsResolution)
                                                {

                                                    DataRow loDataRow = loChartTable.NewRow();
                                                    loDataRow["name"] = loFilter["resolution"].ToString();
                                                    loDataRow["tag"] = loFilter["resolution"].ToString();
                                                    // The value is copied from the count column of the
                                                    // first row of each resolution run. Later rows with
                                                    // the same resolution are skipped by the comparison
                                                    // above and add nothing.
                                                    loDataRow["value"] = loFilter["count"];
                                                    loChartTable.Rows.Add(loDataRow);
                                                }
                                                // Updated on every row, so the comparison always
                                                // looks at the immediately preceding row.
                                                lsResolution = loFilter["resolution"].ToString();
                                            }
                                        }
                                        break;
                                    }

                                case "size":
                                    {
                                        // Size uses "zoll" both as the fifth argument to
                                        // GetTracesHardware and as the column grouped on.
                                        loTraces = oReport.GetTracesHardware("monitor", "", lsClientId, true, "zoll", oData.ConnectionString, lsApplicationPath, lsMapPath);
                                        DataRow[] loFilterRows = loTraces.Select("internal=false and virtual=false", "zoll asc");
                                        // The guard tests all fetched rows rather than the
                                        // filtered ones, but the loop runs over loFilterRows, so
                                        // an empty filtered set still adds nothing.
                                        if (loTraces.Rows.Count > 0)
                                        {
                                            String lsSize = "";
                                            foreach (DataRow loFilter in loFilterRows)
                                            {
                                                if (loFilter["zoll"].ToString() != lsSize)
                                                {

                                                    DataRow loDataRow = loChartTable.NewRow();
                                                    loDataRow["name"] = loFilter["zoll"].ToString();
                                                    loDataRow["tag"] = loFilter["zoll"].ToString();
                                                    // As with resolution, the value comes from the count
                                                    // column of the first row for each size, and each
                                                    // client adds its own rows.
                                                    loDataRow["value"] = loFilter["count"];
                                                    loChartTable.Rows.Add(loDataRow);
                                                }
                                                lsSize = loFilter["zoll"].ToString();
                                            }
                                        }
                                        break;
                                    }

                                case "year":
                                    {
                                        // Monitor traces grouped by year, following the same
                                        // first-row-per-value rule as resolution and size.
                                        loTraces = oReport.GetTracesHardware("monitor", "", lsClientId, true, lsObjectName, oData.ConnectionString, lsApplicationPath, lsMapPath);
                                        DataRow[] loFilterRows = loTraces.Select("internal=false and virtual=false", "year asc");
                                        if (loTraces.Rows.Count > 0)
                                        {
                                            String lsYear = "";
                                            foreach (DataRow loFilter in loFilterRows)
                                            {
                                                if (loFilter["year"].ToString() != lsYear)
                                                {

                                                    DataRow loDataRow = loChartTable.NewRow();
                                                    loDataRow["name"] = loFilter["year"].ToString();
                                                    loDataRow["tag"] = loFilter["year"].ToString();
                                                    // The count of the first row in each run of equal
                                                    // years becomes the chart value.
                                                    loDataRow["value"] = loFilter["count"];
                                                    loChartTable.Rows.Add(loDataRow);

                                                }
                                                lsYear = loFilter["year"].ToString();
                                            }
                                        }
                                        break;
                                    }

                            }
                            break;
                        }
                    
                    case "display":
                        {
                            switch (lsObjectName)
                            {
                                case "manufacturer":
                                    {
                                        // Display traces, grouped by manufacturer. Unlike the
                                        // monitor branch, no internal or virtual filter is
                                        // applied.
                                        loTraces = oReport.GetTracesHardware("display", "", lsClientId, true, "", oData.ConnectionString, lsApplicationPath, lsMapPath);
                                        
                                        if (loTraces.Rows.Count > 0)
                                        {
                                            foreach (DataRow loAdapter in loTraces.Rows)
                                            {
                                                // Manufacturers already present by name are skipped,
                                                // so each one is summed once from all its rows.
                                                if (loChartTable.Select("name='" + oString.RemoveHighComma(loAdapter["manufacturer"].ToString(), true) + "'").Length == 0)
                                                {
                                                    li = 0;

                                                    foreach (DataRow loDataRow in loTraces.Select("manufacturer='" + oString.RemoveHighComma(loAdapter["manufacturer"].ToString(), true) + "'", ""))
                                                    {
                                                        // Sums the Count column of all display rows of this
                                                        // manufacturer. Rows with Count 1, 1 and 4 give 6.
                                                        li = li + Convert.ToInt32(loDataRow["Count"].ToString());
                                                    }

                                                    DataRow[] loDataRows = loChartTable.Select("tag='" + loAdapter["manufacturer"].ToString() + "'");

                                                    if (loDataRows.Length == 0)
                                                    {
                                                        DataRow loDataRow = loChartTable.NewRow();
                                                        loDataRow["name"] = loAdapter["manufacturer"].ToString();
                                                        loDataRow["tag"] = loAdapter["manufacturer"].ToString();
                                                        loDataRow["value"] = li;
                                                        loChartTable.Rows.Add(loDataRow);
                                                    }
                                                    else
                                                    {
                                                        loDataRows[0]["name"] = loAdapter["manufacturer"].ToString();
                                                        loDataRows[0]["tag"] = loAdapter["manufacturer"].ToString();
                                                        // Adds to an existing manufacturer row.
                                                        loDataRows[0]["value"] = (int)loDataRows[0]["value"] + li;
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    }

                                case "model":
                                    {
                                        // Display traces grouped by manufacturer and model, sorted
                                        // by model only.
                                        loTraces = oReport.GetTracesHardware("display", "", lsClientId, true, "", oData.ConnectionString, lsApplicationPath, lsMapPath);
                                        if (loTraces.Rows.Count > 0)
                                        {
                                            String lsModel = "";
                                            foreach (DataRow loAdapter in loTraces.Select("", "model asc"))
                                            {
                                                Boolean lbUse = true;
                                                // Here lsObjectValue is matched against the
                                                // manufacturer, not the model as in the monitor
                                                // model branch, so a non-empty value keeps only that
                                                // manufacturer's adapters.
                                                if (lsObjectValue != "")
                                                {
                                                    lbUse = false;
                                                    if (loAdapter["manufacturer"].ToString().ToLower() == lsObjectValue.ToLower())
                                                    {
                                                        lbUse = true;
                                                    }
                                                }

                                                if (lbUse == true)
                                                {
                                                    // Because rows are sorted by model only, rows of the
                                                    // same model are consecutive and each model is
                                                    // summed once per client.
                                                    if (loAdapter["model"].ToString() != lsModel)
                                                    {
                                                        li = 0;

                                                        // The sum selects by model alone and ignores
                                                        // lsObjectValue, so it can include rows from other
                                                        // manufacturers with the same model name.
                                                        foreach (DataRow loDataRow in loTraces.Select("model='" + oString.RemoveHighComma(loAdapter["model"].ToString(), true) + "'", ""))
                                                        {
                                                            li = li + Convert.ToInt32(loDataRow["Count"].ToString());
                                                        }

                                                        // Parentheses are stripped from the model and the
                                                        // manufacturer is prefixed with a space, matching
                                                        // the monitor model keys.
                                                        DataRow[] loDataRows = loChartTable.Select("tag='" + loAdapter["manufacturer"].ToString() + " " + loAdapter["model"].ToString().Replace("(", "").Replace(")", "") + "'");

                                                        if (loDataRows.Length == 0)
                                                        {
                                                            DataRow loDataRow = loChartTable.NewRow();
                                                            loDataRow["name"] = loAdapter["manufacturer"].ToString() + " " + loAdapter["model"].ToString().Replace("(", "").Replace(")", "");
                                                            loDataRow["tag"] = loAdapter["manufacturer"].ToString() + " " + loAdapter["model"].ToString().Replace("(", "").Replace(")", "");
                                                            loDataRow["value"] = li;
                                                            loChartTable.Rows.Add(loDataRow);
                                                        }
                                                        else
                                                        {
                                                            loDataRows[0]["name"] = loAdapter["manufacturer"].ToString() + " " + loAdapter["model"].ToString().Replace("(", "").Replace(")", "");
                                                            loDataRows[0]["tag"] = loAdapter["manufacturer"].ToString() + " " + loAdapter["model"].ToString().Replace("(", "").Replace(")", "");
                                                            loDataRows[0]["value"] = (int)loDataRows[0]["value"] + li;
                                                        }

                                                        // Set only for used rows, so filtered-out rows do
                                                        // not reset the run detection.
                                                        lsModel = loAdapter["model"].ToString();
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    }
                            

                            }
                            break;
                        }
                    case "printer":
                        {
                            switch (lsObjectName)
                            {

                                case "type":
                                    {
                                        // Printer traces grouped by type, with names translated
                                        // through the menu table.
                                        loTraces = oReport.GetTracesHardware("printer", "", lsClientId, true, "", oData.ConnectionString, lsApplicationPath, lsMapPath);
                                        if (loTraces.Rows.Count > 0)
                                        {
                                            String lsType = "";
                                            // lsType remembers the last type handled. In the
                                            // type-sorted rows, each distinct type is summed once
                                            // per client.
                                            foreach (DataRow loPrinter in loTraces.Select("", "type asc"))
                                            {
                                                if (loPrinter["type"].ToString() != lsType)
                                                {
                                                    int liCount = 0;
                                                    // Sums the Count column over every printer row of
                                                    // this type. Rows with Count 3 and 2 give 5.
                                                    foreach (DataRow loDataRow in loTraces.Select("type='" + oString.RemoveHighComma(loPrinter["type"].ToString(), true) + "'", ""))
                                                    {
                                                        liCount = liCount + Convert.ToInt32(loDataRow["Count"].ToString());
                                                    }
                                                    {

                                                        // The lookup is on the untranslated type kept in
                                                        // tag, so translation does not affect merging across
                                                        // clients.
                                                        DataRow[] loFilters = loChartTable.Select("tag='" + loPrinter["type"].ToString() + "'");

                                                        if (loFilters.Length == 0)
                                                        {
                                                            DataRow loFilter = loChartTable.NewRow();
                                                            // The display name is translated with the "global"
                                                            // section, lsLanguage and the menu table passed by
                                                            // reference. The tag keeps the raw type, and that
                                                            // raw type is what goes into the drill-down link
                                                            // later.
                                                            loFilter["name"] = clsString.TranslateItem(loPrinter["type"].ToString(), "global", lsLanguage, ref loMenuTable);
                                                            loFilter["tag"] = loPrinter["type"].ToString();
                                                            loFilter["value"] = liCount;
                                                            loChartTable.Rows.Add(loFilter);
                                                        }
                                                        else
                                                        {
                                                            loFilters[0]["name"] = clsString.TranslateItem(loPrinter["type"].ToString(), "global", lsLanguage, ref loMenuTable);
                                                            // Adds this client's sum to the existing row for the
                                                            // type.
                                                            loFilters[0]["value"] = (int)loFilters[0]["value"] + liCount;
                                                            loFilters[0]["tag"] = loPrinter["type"].ToString();
                                                        }
                                                        lsType = loPrinter["type"].ToString();
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    }

                                case "model":
                                    {
                                        // Printer traces for the model grouping, fetched with
                                        // lsObjectName as the fifth argument and then filtered to
                                        // non-internal, non-virtual rows.
                                        loTraces = oReport.GetTracesHardware("printer", "", lsClientId, true, lsObjectName, oData.ConnectionString, lsApplicationPath, lsMapPath);
                                        DataRow[] loFiltered = loTraces.Select("internal=false and virtual=false", "manufacturer asc, model asc");
                                        writeToLogFile("printermodel: " + loTraces.Rows.Count, ClueLogLevel.INFO);
                                        if (loFiltered.Length > 0)
                                        {
                                            String lsModel = "";
                                            foreach (DataRow loPrinter in loFiltered)
                                            {
                                                Boolean lbUse = true;
                                                // A non-empty lsObjectValue keeps only printers
                                                // whose manufacturer equals it, ignoring case.
                                                if (lsObjectValue != "")
                                                {
                                                    lbUse = false;
                                                    if (loPrinter["manufacturer"].ToString().ToLower() == lsObjectValue.ToLower())
                                                    {
                                                        lbUse = true;
                                                    }
                                                }

                                                if (lbUse == true)
                                                {
                                                    if (loPrinter["model"].ToString() != lsModel)
                                                    {
                                                        int liCount = 0;
                                                        // The sum runs over every fetched printer row with
                                                        // this model, selected by model alone. That includes
                                                        // rows left out by the internal and virtual filter.
                                                        foreach (DataRow loDataRow in loTraces.Select("model='" + oString.RemoveHighComma(loPrinter["model"].ToString(), true) + "'", ""))
                                                        {
                                                            liCount = liCount + Convert.ToInt32(loDataRow["Count"].ToString());
                                                        }
                                                        {

                                                            // The key is the model alone with parentheses
                                                            // removed, without a manufacturer prefix. Model "L
                                                            // (5)" becomes "L 5".
                                                            DataRow[] loFilters = loChartTable.Select("tag='" + loPrinter["model"].ToString().Replace("(", "").Replace(")", "") + "'");

                                                            if (loFilters.Length == 0)
                                                            {
                                                                DataRow loFilter = loChartTable.NewRow();
                                                                loFilter["name"] = loPrinter["model"].ToString().Replace("(", "").Replace(")", "");
                                                                loFilter["tag"] = loPrinter["model"].ToString().Replace("(", "").Replace(")", "");
                                                                loFilter["value"] = liCount;
                                                                loChartTable.Rows.Add(loFilter);
                                                            }
                                                            else
                                                            {
                                                                loFilters[0]["name"] = loPrinter["model"].ToString().Replace("(", "").Replace(")", "");
                                                                loFilters[0]["tag"] = loPrinter["model"].ToString().Replace("(", "").Replace(")", "");
                                                                // Adds this client's sum to an existing model row.
                                                                loFilters[0]["value"] = (int)loFilters[0]["value"] + liCount;
                                                            }
                                                            lsModel = loPrinter["model"].ToString();
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        break;
                                    }
                            }
                            break;
                        }
                        

                        
                }


            }

            // The report and string helpers are released after the last client. oString is not
            // used beyond this point.
            oReport = null;

            oString = null;

            // The connection is closed only after every client has been processed, since the
            // cus_General query runs once per client.
            oData.Connected = false;
            oData = null;

            DataTable loNewChartTable;
            // Clone copies only the columns, so the new table starts empty and gets one extra
            // column for the link.
            loNewChartTable = loChartTable.Clone();
            loNewChartTable.Columns.Add(new DataColumn("shelper_link", typeof(string)));
            // Rows are copied in ascending name order.
            foreach (DataRow loRow in loChartTable.Select("", "name asc"))
            {
                DataRow loNewList = loNewChartTable.NewRow();
                // A missing value is replaced by -1 on the source row before copying. In this
                // method every added row gets an integer value, so this applies only to a row
                // added without one.
                if (loRow["value"] == DBNull.Value)
                {
                    loRow["value"] = -1;
                }
                foreach (DataColumn loColumn in loChartTable.Columns)
                {
                    loNewList[loColumn.ColumnName] = loRow[loColumn.ColumnName];
                }
 
                // The image column is never set above, so every row gets "transparent.png" here.
                if (loNewList["image"].ToString() == "")
                {
                    loNewList["image"] = "transparent.png";
                }
                // Every link points at the same models overview page under lsApplicationPath,
                // which is joined with a forward slash.
                String lsPath = lsApplicationPath + @"/traces/reportshardware/modelsoverview";
               
                String lsTag = loRow["tag"].ToString();
                // An empty tag falls back to the row's name, trimmed of surrounding whitespace.
                if (lsTag == "")
                {
                    lsTag = loNewList["name"].ToString();
                    lsTag = lsTag.Trim();
                }
                String lsType = "pie";
                // With application path "/app", type "printer", name "type" and tag "laser", the
                // link is
                // "/app/traces/reportshardware/modelsoverview?objecttype=printer&objectname=type&objectvalue=laser&char=pie".
                // The values are appended as they are, without encoding.
                loNewList["shelper_link"] = lsPath + "?objecttype=" + lsObjectType + "&objectname=" + lsObjectName + "&objectvalue=" + lsTag + "&char=" + lsType;
                loNewChartTable.Rows.Add(loNewList);
            }

            DataTable loNewChartTable2;
            // A second clone takes the link column along and gets one more column for colour.
            loNewChartTable2 = loNewChartTable.Clone();
            // Columns.Add throws if a column with that name already exists, and the empty catch
            // would then keep the clone as it is.
            try
            {
                loNewChartTable2.Columns.Add(new DataColumn("shelper_color", typeof(string)));
            }
            catch
            {
                
            }
            // The final order is by value descending, so the largest category comes first.
            // shelper_color is never assigned and stays empty on every row.
            foreach (DataRow loRow in loNewChartTable.Select("", "value DESC"))
            {
                DataRow loNewList = loNewChartTable2.NewRow();
                foreach (DataColumn loColumn in loNewChartTable.Columns)
                {
                    loNewList[loColumn.ColumnName] = loRow[loColumn.ColumnName];
                }
                loNewChartTable2.Rows.Add(loNewList);
            }

            // The returned table has the columns name, value, tag, image, shelper_link and
            // shelper_color.
            return loNewChartTable2;
        }
        
        #endregion


        #endregion

        #endregion

        #endregion
    }
}
