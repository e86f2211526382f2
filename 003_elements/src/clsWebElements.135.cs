/*
 * Builds the data tables and HTML fragments for several web views: a filtered list of public
 * solution versions, a list of LDAP searches, the registry configuration rows, and the shortcuts
 * and file extensions from a deploy XML. solutionGetDataHistory2 returns a history table with
 * added shelper_/bhelper_ helper columns, and solutionGetHTMLHistory2 reads those columns to
 * render the grid, so the HTML method needs a table shaped by the data method. Each data method
 * opens its own clsDB connection, switches the session to READ UNCOMMITTED, runs its queries,
 * switches back to READ COMMITTED and then disconnects. Every value placed inside an onclick JSON
 * payload goes through jsonAttributeValue.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;


namespace elements
{
    public partial class clsWebElements
    {

        // SOLUTIONS

        public static DataTable solutionGetDataHistory2(String lsClientId, String lsLanguage, String lsConnectionString, String lsApplicationPath, String lsMapPath)
        {

            // Each data method builds its own clsDB, so no connection is shared between calls; the
            // connection string and timeout must be set before Connected is switched on.
            clsDB loDB = new clsDB("");

            loDB.ConnectionString = lsConnectionString;
            // The timeout is set before connecting so that it also covers the long history and
            // version queries below.
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            clsString loString = new clsString();

            // Logs only the entry into the method; the full SQL text is logged after the history
            // query runs.
            writeToLogFile("solutiongetdatahistory", WelraNex.ClueLogLevel._2_INFO);

            // This is a performance hog...
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Loads the whole public version status table once; it is filtered in memory for every
            // history row in the version check further down.
            DataTable loPublicVersionDataTable = loDB.GetDataTable("select * from sol_PublicVersionStatus", true);
            // Collects internal releases with the family each one belongs to, limited by fixed
            // type, collection and status identifiers to releases that have a matching deploy
            // entry. The inner TOP(1) picks one family per software, and FamilyId is null when
            // none matches.
            DataTable loFamilyVersion = loDB.GetDataTable("select ReleaseName, pe_Software.SoftwareId, (select top(1) Id from sol_Family where LocalSoftwareId=pe_Software.SoftwareID) FamilyId from pe_Software join pe_Package on pe_Package.SoftwareID = pe_Software.SoftwareID join pe_Release on pe_Release.PackageID=pe_Package.PackageID join pe_deployxml on pe_deployxml.releaseid=pe_release.releaseid where (select top(1) [tableid] from pe_deployxmlrelease join pe_Collection on pe_Collection.CollectionID=pe_DeployXMLRelease.CollectionID where pe_deployxmlrelease.deployid=pe_deployxml.deployid and CollectionTypeID='AF62C891-F5B4-46A4-A6C7-B8D73458CBC0'  and StatusID<>'588FD280-9D54-4708-8354-30E4F7F9ECB5') is not null and ([packagetypeid]='97054A19-A3B6-4213-9A30-AD50D7270344' or [packagetypeid]='551C4C56-805A-47DF-9D8F-50F7DFBCD513') order by ReleaseName desc", true);

            // The history query is built up piece by piece; only the client id comes from the
            // caller.
            String lsSQLQuery = "";

            lsSQLQuery += "SELECT *, ";
            // The correlated TOP(1) subquery adds at most one macOS download URL per row from the
            // family meta table, and null when the family has none. It later enables the macOS
            // build flag.
            lsSQLQuery += "(SELECT TOP(1) [value] from sol_family_meta where [sol_family_meta].[familyid]=[sol_Family].[id] and [sol_family_meta].[name]='macosdirectdownloadurl') [macosdirectdownloadurl] ";
            lsSQLQuery += "FROM sol_PublicVersionHistory ";
            lsSQLQuery += "join sol_Family on sol_family.id=sol_publicversionhistory.familyid ";
            // Single quotes are doubled so the client id stays inside the literal, e.g. a'b
            // becomes a''b; a null id becomes an empty literal and matches no client.
            lsSQLQuery += "where clientid='" + (lsClientId ?? "").Replace("'", "''") + "' ";
            // Newest entries come first. Because only the first valid row per family is kept at
            // the end, this order decides which entry of a family survives.
            lsSQLQuery += "order by [newdate] desc ";

            // The helper columns are added to this same table below, so the returned table holds
            // the database columns plus the helpers.
            DataTable loHistoryTable = loDB.GetDataTable(lsSQLQuery, true);

            // Logs the complete query text after it has run.
            writeToLogFile("solutiongetdatahistory: " + lsSQLQuery, WelraNex.ClueLogLevel._2_INFO);

            // Families that appear in this table get per-language builds; the test on solutionid
            // is done in memory for each history row.
            DataTable loFamilyDownload = loDB.GetDataTable("SELECT * FROM sol_FamilyDownload", true);

            // Pending createpackagefromsolution server actions; a match marks a row as busy in the
            // HTML grid.
            DataTable loAutomationTable = loDB.GetDataTable("select * from pe_serveraction where sAction='createpackagefromsolution'", true);

            // Text helper columns hold ready-made HTML or display strings for
            // solutionGetHTMLHistory2.
            loHistoryTable.Columns.Add("shelper_product");
            loHistoryTable.Columns.Add("shelper_link");
            loHistoryTable.Columns.Add("shelper_linkraw");
            loHistoryTable.Columns.Add("shelper_flexera");
            loHistoryTable.Columns.Add("shelper_tooltip");
            loHistoryTable.Columns.Add("shelper_flexeralink");
            loHistoryTable.Columns.Add("shelper_image");
            loHistoryTable.Columns.Add("shelper_source");
            loHistoryTable.Columns.Add("shelper_date");
            loHistoryTable.Columns.Add("shelper_download");

            // valid starts at 1 for every row and is set to 0 by any exclusion rule; only rows
            // still at 1 reach the output.
            loHistoryTable.Columns.Add("valid", typeof(Int32));

            // local receives the calculated form of the first matching internal release name; it
            // stays empty when the family has no internal release.
            loHistoryTable.Columns.Add("local", typeof(String));
            loHistoryTable.Columns.Add("shelper_realbuild", typeof(String));
            loHistoryTable.Columns.Add("shelper_reallocal", typeof(String));
            loHistoryTable.Columns.Add("shelper_calcbuild", typeof(String));
            loHistoryTable.Columns.Add("shelper_calclocal", typeof(String));
            loHistoryTable.Columns.Add("shelper_compare", typeof(String));

            // The build flags are String columns, so the Boolean values assigned below are stored
            // as their text ("True" or "False"). The HTML method compares them with ToLower() ==
            // "true".
            loHistoryTable.Columns.Add("bhelper_buildx86", typeof(String));
            loHistoryTable.Columns.Add("bhelper_buildx64", typeof(String));
            loHistoryTable.Columns.Add("bhelper_buildarm64", typeof(String));
            loHistoryTable.Columns.Add("bhelper_buildmacos", typeof(String));

            // Set when the family has entries in sol_FamilyDownload; the grid then shows a
            // language picker.
            loHistoryTable.Columns.Add("bhelper_multibuild", typeof(String));

            // Filled from pending server actions. A non-empty value makes the grid show "busy"
            // instead of build buttons.
            loHistoryTable.Columns.Add("shelper_serveractionx86", typeof(String));
            loHistoryTable.Columns.Add("shelper_serveractionx64", typeof(String));
            loHistoryTable.Columns.Add("shelper_serveractionarm64", typeof(String));
            loHistoryTable.Columns.Add("shelper_serveractionmacos", typeof(String));

            // Do the busy thingy.
            foreach (DataRow loHistoryRow in loHistoryTable.Rows)
            {
                // Matches any action whose sParameter begins with the history row's id text. Every
                // match writes the same action name, so several matches give the same result as
                // one.
                foreach (DataRow loAutomationRow in loAutomationTable.Select("sParameter like '" + loHistoryRow["id"].ToString() + "%'"))
                {
                    // The x86, x64 and arm64 columns are filled together; the macOS column is not
                    // set by this loop.
                    loHistoryRow["shelper_serveractionx86"] = loAutomationRow["sAction"].ToString();
                    loHistoryRow["shelper_serveractionx64"] = loAutomationRow["sAction"].ToString();
                    loHistoryRow["shelper_serveractionarm64"] = loAutomationRow["sAction"].ToString();
                }
            }

            // Evaluates each history row in turn: its build flags, display fields, and whether it
            // should be offered at all.
            foreach (DataRow loPublicHistoryRow in loHistoryTable.Rows)
            {

                // Reset so the value never stays null when the version loop below does not run.
                loPublicHistoryRow["shelper_compare"] = "";

                // Every flag starts as false; the checks below only turn flags on or off from that
                // base.
                loPublicHistoryRow["bhelper_buildx86"] = false;
                loPublicHistoryRow["bhelper_buildx64"] = false;
                loPublicHistoryRow["bhelper_buildarm64"] = false;
                loPublicHistoryRow["bhelper_buildmacos"] = false;

                // An indexer on a column the query did not return throws, and the empty catch then
                // leaves the flag false.
                try
                {
                    if (loPublicHistoryRow["macosdirectdownloadurl"].ToString() != "")
                    {
                        loPublicHistoryRow["bhelper_buildmacos"] = true;
                    }
                }
                catch
                {
                }

                // All x86/x64 checks share one try, so a missing column stops every check after
                // it; for example, a missing directdownloadurlx64 skips the source check.
                try
                {
                    // A download regex or URL enables that architecture. Trace: regex set, url
                    // empty, urlx64 set, source empty gives x86 true, then false at the x64 step,
                    // and x64 true.
                    if (loPublicHistoryRow["directdownloadregex"].ToString() != "")
                    {
                        loPublicHistoryRow["bhelper_buildx86"] = true;
                    }
                    if (loPublicHistoryRow["directdownloadregex64"].ToString() != "")
                    {
                        loPublicHistoryRow["bhelper_buildx64"] = true;
                    }
                    if (loPublicHistoryRow["directdownloadurl"].ToString() != "")
                    {
                        loPublicHistoryRow["bhelper_buildx86"] = true;
                    }
                    if (loPublicHistoryRow["directdownloadurlx64"].ToString() != "")
                    {
                        // An x64-only direct URL turns x86 off again, even when the x86 regex
                        // turned it on; a non-empty source below can turn x86 back on.
                        if (loPublicHistoryRow["directdownloadurl"].ToString() == "")
                        {
                            loPublicHistoryRow["bhelper_buildx86"] = false;
                        }
                        loPublicHistoryRow["bhelper_buildx64"] = true;
                    }
                    // Any download source (for example chocolatey) counts as enough to build x86.
                    if (loPublicHistoryRow["source"].ToString() != "")
                    {
                        loPublicHistoryRow["bhelper_buildx86"] = true;
                    }
                }
                catch
                {
                }

                // Each arm64 column has its own try, so a table without one of them still gets the
                // other checked.
                try
                {
                    if (loPublicHistoryRow["directdownloadregexarm64"].ToString() != "")
                    {
                        loPublicHistoryRow["bhelper_buildarm64"] = true;
                    }
                }
                catch
                {
                }

                try
                {
                    if (loPublicHistoryRow["directdownloadurlarm64"].ToString() != "")
                    {
                        loPublicHistoryRow["bhelper_buildarm64"] = true;
                    }
                }
                catch
                {
                }

                // Partial automation removes the x86 and x64 buttons; arm64 and macOS keep
                // whatever was set above.
                if (loPublicHistoryRow["automationlevel"].ToString() == "partially")
                {
                    loPublicHistoryRow["bhelper_buildx86"] = false;
                    loPublicHistoryRow["bhelper_buildx64"] = false;
                }

                // Reset before the download lookup so the flag never stays null.
                loPublicHistoryRow["bhelper_multibuild"] = false;

                // A family listed in sol_FamilyDownload switches to language-based builds. This
                // clears the single x86/x64/arm64 buttons and leaves macOS untouched.
                if (loFamilyDownload.Select("solutionid='" + loPublicHistoryRow["familyid"].ToString() + "'").Length > 0)
                {
                    loPublicHistoryRow["bhelper_multibuild"] = true;
                    loPublicHistoryRow["bhelper_buildx86"] = false;
                    loPublicHistoryRow["bhelper_buildx64"] = false;
                    loPublicHistoryRow["bhelper_buildarm64"] = false;
                }

                if (loPublicHistoryRow["bhelper_buildx86"].ToString() == "true")
                {
                    // Looks for an internal release of the same family with a fixed architecture
                    // identifier; a match turns on x64.
                    if (loFamilyVersion.Select("FamilyId='" + loPublicHistoryRow["familyid"].ToString() + "' AND architectureid='303678C9-C5F9-4221-9077-34F5C1F7DF86'").Length > 0)
                    {
                        loPublicHistoryRow["bhelper_buildx64"] = true;
                    }

                    // The arm64 lookup has its own try, so a failing filter leaves the arm64 flag
                    // as it was.
                    try
                    {
                        if (loFamilyVersion.Select("FamilyId='" + loPublicHistoryRow["familyid"].ToString() + "' AND architectureid='75A8C98B-0661-4FE8-8B71-E59D55900DA9'").Length > 0)
                        {
                            loPublicHistoryRow["bhelper_buildarm64"] = true;
                        }
                    }
                    catch
                    {
                    }
                }

                // Marks the row as a candidate; the version and status checks below may clear it.
                loPublicHistoryRow["valid"] = 1;

                // Manufacturer and product are HTML-encoded here, so the grid writes this value
                // without encoding it again.
                loPublicHistoryRow["shelper_product"] = WebUtility.HtmlEncode(loPublicHistoryRow["Manufacturer"].ToString() + " " + loPublicHistoryRow["Product"].ToString());
                // A transparent 32px placeholder is used until a family icon file is found below.
                loPublicHistoryRow["shelper_image"] = "<img src=\"" + lsApplicationPath + "/content/images/transparent.png\" width=\"32\" height=\"32\" />";
                loPublicHistoryRow["shelper_source"] = "<img src=\"" + lsApplicationPath + "/content/images/transparent.png\" width=\"32\" height=\"32\" />";
                // Default download text is the encoded source name; the switch below replaces it
                // with a link for the known sources.
                loPublicHistoryRow["shelper_download"] = WebUtility.HtmlEncode(loPublicHistoryRow["source"].ToString());
                loPublicHistoryRow["shelper_link"] = "<a href=\"" + lsApplicationPath + "/Fragments/SolutionDetail?family_id=" + loPublicHistoryRow["familyid"].ToString() + "\" /><img src=\"" + lsApplicationPath + "/Content/images/icon_edit_16px.png\" /></a>";
                // Plain URL of the solution detail page; the grid encodes it and uses it as the
                // report link target.
                loPublicHistoryRow["shelper_linkraw"] = lsApplicationPath + "/Fragments/SolutionDetail?family_id=" + loPublicHistoryRow["familyid"].ToString();

                // Only chocolatey, filehippo and custom produce links; any other source keeps the
                // encoded text from above.
                switch (loPublicHistoryRow["source"].ToString())
                {
                    case "chocolatey":
                        // The chocolatey link is the package page address followed by the encoded
                        // chocolateyurl value.
                        loPublicHistoryRow["shelper_download"] = "<a href=\"https://chocolatey.org/packages/" + WebUtility.HtmlEncode(loPublicHistoryRow["chocolateyurl"].ToString()) + "\" target=\"_new\">" + WebUtility.HtmlEncode(loPublicHistoryRow["source"].ToString()) + "</a>";
                        break;

                    case "filehippo":
                        loPublicHistoryRow["shelper_download"] = "<a href=\"" + WebUtility.HtmlEncode(loPublicHistoryRow["filehippourl"].ToString()) + "\" target=\"_new\">" + WebUtility.HtmlEncode(loPublicHistoryRow["source"].ToString()) + "</a>";
                        break;

                    case "custom":
                        loPublicHistoryRow["shelper_download"] = "<a href=\"" + WebUtility.HtmlEncode(loPublicHistoryRow["customurl"].ToString()) + "\" target=\"_new\">" + WebUtility.HtmlEncode(loPublicHistoryRow["source"].ToString()) + "</a>";
                        break;
                }

                try
                {
                    // A null or non-date NewDate fails the cast and leaves shelper_date empty.
                    // Valid dates use a 24-hour year-month-day hour:minute format.
                    loPublicHistoryRow["shelper_date"] = ((DateTime)loPublicHistoryRow["NewDate"]).ToString("yyyy-MM-dd HH:mm");
                }
                catch
                {
                }

                // icon!
                if (System.IO.File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\solution\\" + loPublicHistoryRow["familyid"].ToString() + "_256.png"))
                {
                    // Uses the 256px PNG named after the family id, shown at 32x32, only when that
                    // file exists under the client's folder below the map path.
                    loPublicHistoryRow["shelper_image"] = "<img src=\"" + lsApplicationPath + "/FentatiaData/clients/" + lsClientId + "/solution/" + loPublicHistoryRow["familyid"].ToString() + "_256.png\" width=\"32\" height=\"32\" />";
                }

                // find existing shelper_compare on internal versions
                DataRow[] loFamilyVersionRows = loFamilyVersion.Select("FamilyId='" + loPublicHistoryRow["familyid"].ToString() + "'", "ReleaseName ASC");

                // Rows are re-sorted by ReleaseName ascending as text, so "10.0" sorts before
                // "9.0". The body ends with break, so only the first row is ever examined.
                for(Int32 liLooper = 0; liLooper < loFamilyVersionRows.Length; liLooper++)
                {

                    DataRow loFamilyVersionRow = loFamilyVersionRows[liLooper];

                    // Only fills local when it is still empty, from the calculated form of the
                    // first internal release name.
                    if (loPublicHistoryRow["local"].ToString() == "")
                    {
                        loPublicHistoryRow["local"] = clsString.GetCalculatedVersion(loFamilyVersionRow["ReleaseName"].ToString());
                    }

                    try
                    {
                        // Commas become dots before parsing, e.g. "1,2,3" gives "1.2.3". A build
                        // that Version cannot parse, such as "2.0 beta", leaves shelper_realbuild
                        // empty.
                        loPublicHistoryRow["shelper_realbuild"] = new Version(loPublicHistoryRow["build"].ToString().Replace(",", ".")).ToString();
                    }
                    catch
                    {
                    }

                    try
                    {
                        // Normalises local the same way; an empty local fails to parse and leaves
                        // shelper_reallocal empty.
                        loPublicHistoryRow["shelper_reallocal"] = new Version(loPublicHistoryRow["local"].ToString().Replace(",", ".")).ToString();
                    }
                    catch
                    {
                    }

                    try
                    {
                        // The calculated forms of both versions are what the equality and ordering
                        // checks below compare.
                        loPublicHistoryRow["shelper_calcbuild"] = clsString.GetCalculatedVersion(loPublicHistoryRow["shelper_realbuild"].ToString());
                    }
                    catch
                    {
                    }

                    try
                    {
                        loPublicHistoryRow["shelper_calclocal"] = clsString.GetCalculatedVersion(loPublicHistoryRow["shelper_reallocal"].ToString());
                    }
                    catch
                    {
                    }

                    // A public build that equals the internal release name is already available
                    // internally, so the row is dropped.
                    if (loPublicHistoryRow["Build"].ToString() == loFamilyVersionRow["ReleaseName"].ToString())
                    {
                        loPublicHistoryRow["valid"] = 0;
                    }

                    // Compares the two with all dots removed, so "1.2.3" and "123" count as equal;
                    // "12.3" and "1.23" also match.
                    if (loFamilyVersionRow["ReleaseName"].ToString().Replace(".", "") == loPublicHistoryRow["Build"].ToString().Replace(".", ""))
                    {
                        loPublicHistoryRow["valid"] = 0;
                    }

                    loPublicHistoryRow["shelper_compare"] = loPublicHistoryRow["shelper_calclocal"].ToString() + "|" + loPublicHistoryRow["shelper_calcbuild"].ToString();
                    // Equal calculated versions mean nothing newer is offered.
                    if (loPublicHistoryRow["shelper_calclocal"].ToString() == loPublicHistoryRow["shelper_calcbuild"].ToString())
                    {
                        loPublicHistoryRow["valid"] = 0;
                    }

                    if (loPublicHistoryRow["shelper_calcbuild"].ToString() != "0.0.0.0")
                    {
                        try
                        {
                            if (new Version(loPublicHistoryRow["shelper_calclocal"].ToString()) > new Version(loPublicHistoryRow["shelper_calcbuild"].ToString()))
                            {
                                loPublicHistoryRow["valid"] = 0;
                            }
                        }
                        catch
                        {
                        }
                    }

                    // A family/build pair that appears in the status table with status 1 is
                    // removed from the list.
                    if (loPublicVersionDataTable.Rows.Count > 0)
                    {
                        try
                        {
                            // familyid and build are put into the filter text as they are; a
                            // failing filter goes to the catch.
                            if (loPublicVersionDataTable.Select("familyid='" + loPublicHistoryRow["familyid"].ToString() + "' and [build]='" + loPublicHistoryRow["build"].ToString() + "' and [status]=1").Length > 0)
                            {
                                loPublicHistoryRow["valid"] = 0;
                            }
                        }
                        catch
                        {
                            // Leaves the loop on a filter error; the break below ends it after the
                            // first row in any case.
                            break;
                        }

                    }

                    break;

                }

                // A family with no internal release never fills local, so it is always excluded
                // from the output.
                if (loPublicHistoryRow["local"].ToString() == "")
                {
                    loPublicHistoryRow["valid"] = 0;
                }

                loPublicHistoryRow["shelper_tooltip"] = "";
                loPublicHistoryRow["shelper_flexeralink"] = "";

                // The column was just added and nothing above fills it, so it receives the
                // transparent image path; the grid swaps "~" for its site prefix.
                if (loPublicHistoryRow["shelper_flexera"].ToString() == "")
                {
                    loPublicHistoryRow["shelper_flexera"] = "~/content/images/transparent.png";
                }

            }

            // Clone copies only the schema and not the rows, so the output has the same column set
            // including the helpers.
            DataTable loOutputDataTable = loHistoryTable.Clone();

            // Rows that survived every exclusion rule are passed to the build-name filter and the
            // one-per-family step.
            foreach (DataRow loPublicHistoryRow in loHistoryTable.Select("valid=1"))
            {
                Boolean lbAdd = true;
                // Case-insensitive substring tests: a build of "2.0 Beta 1" lowers to "2.0 beta 1"
                // and is skipped, as are snapshot builds and "in this repository" placeholders.
                if (loPublicHistoryRow["build"].ToString().ToLower().Contains("beta") == true)
                {
                    lbAdd = false;
                }
                if (loPublicHistoryRow["build"].ToString().ToLower().Contains("snapshot") == true)
                {
                    lbAdd = false;
                }
                if (loPublicHistoryRow["build"].ToString().ToLower().Contains("in this repository") == true)
                {
                    lbAdd = false;
                }

                if (lbAdd == true)
                {
                    // Keeps only the first qualifying row met for each family; later rows of the
                    // same family are skipped.
                    if (loOutputDataTable.Select("familyid='" + loPublicHistoryRow["familyid"].ToString() + "'").Length == 0)
                    {
                        DataRow loNewRow = loOutputDataTable.NewRow();
                        // Copies values by column name; this works because the output was cloned
                        // from the same table.
                        foreach (DataColumn loPublicHistoryColumn in loHistoryTable.Columns)
                        {
                            loNewRow[loPublicHistoryColumn.ColumnName] = loPublicHistoryRow[loPublicHistoryColumn.ColumnName];
                        }
                        loOutputDataTable.Rows.Add(loNewRow);
                    }
                }
            }

            // Restores the default isolation level on the connection before it is closed.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");

            loDB.Connected = false;
            loDB = null;

            return loOutputDataTable;

        }

        /// <summary>
        /// Renders the table built by solutionGetDataHistory2 as a scrollable HTML grid, one row
        /// per solution, with build buttons for each architecture and buttons to hide, delete or
        /// open it. loFamilyDownload and loLanguageTable supply the language choices for
        /// multi-build families.
        /// </summary>
        public static String solutionGetHTMLHistory2(DataTable loHistoryTable, DataTable loFamilyDownload, DataTable loLanguageTable, String lsClientId, String lsLanguage)
        {

            writeToLogFile("refresh history", WelraNex.ClueLogLevel._2_INFO);

            // Logs the download row count, which decides whether any language options can appear.
            writeToLogFile("lofamilydownload has: " + loFamilyDownload.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);

            // This start value differs from "#eeeeee", so the first data row gets #eeeeee and
            // later rows alternate with #ffffff.
            String lsBackground = "@eeeeee";

            StringBuilder loStringBuilder = new StringBuilder();
            // The scroll container and the gridsearchtable class hold the whole table; the header
            // row sets the fixed widths of the icon and button columns.
            loStringBuilder.AppendLine("<div style=\"height: 300px; max-height: 200px; width: 100%; min-width: 100%; overflow-y: scroll;\">");
            loStringBuilder.AppendLine("<table style=\"width: 100%\" class=\"gridsearchtable\" >");

            loStringBuilder.AppendLine("<tr>");
            loStringBuilder.AppendLine("<td style=\"width: 48px;\"></td>");
            loStringBuilder.AppendLine("<td style=\"width: 36px;\"></td>");
            loStringBuilder.AppendLine("<td>Product</td>");
            loStringBuilder.AppendLine("<td class=\"mobilehide\">local</td>");
            loStringBuilder.AppendLine("<td class=\"mobilehide\">available</td>");
            loStringBuilder.AppendLine("<td class=\"mobilehide\">Date</td>");
            loStringBuilder.AppendLine("<td class=\"mobilehide\">Automation</td>");
            loStringBuilder.AppendLine("<td style=\"width: 72px;\"></div></td>");
            loStringBuilder.AppendLine("<td style=\"width: 72px;\"></div></td>");
            loStringBuilder.AppendLine("<td style=\"width: 72px;\"></div></td>");
            loStringBuilder.AppendLine("<td style=\"width: 72px;\"></div></td>");
            loStringBuilder.AppendLine("<td style=\"width: 36px;\"></div></td>");
            loStringBuilder.AppendLine("<td style=\"width: 36px;\"></div></td>");
            loStringBuilder.AppendLine("<td style=\"width: 36px;\"></div></td>");
            loStringBuilder.AppendLine("</tr>");

            foreach (DataRow loPublicHistoryRow in loHistoryTable.Rows)
            {

                // Toggles the row background before each row, giving alternating stripes.
                if (lsBackground == "#eeeeee")
                {
                    lsBackground = "#ffffff";
                }
                else
                {
                    lsBackground = "#eeeeee";
                }

                loStringBuilder.AppendLine("<tr style=\"background-color: " + lsBackground + "\">");

                // shelper_image and shelper_product already hold HTML built by the data method, so
                // they are written without encoding.
                loStringBuilder.AppendLine("<td style=\"width: 48px;\">" + loPublicHistoryRow["shelper_image"].ToString() + "</td>");
                // Replaces "~" with the site prefix, so "~/content/images/transparent.png" becomes
                // "/fragments2/content/images/transparent.png".
                loStringBuilder.AppendLine("<td style=\"width: 36px;\"><img src=\"" + loPublicHistoryRow["shelper_flexera"].ToString().Replace("~", "/fragments2") + "\" /></td>");
                loStringBuilder.AppendLine("<td>" + loPublicHistoryRow["shelper_product"].ToString() + "</td>");
                // The value is encoded twice here, once for the title tooltip and once as the
                // visible text; the div clips it to 72px.
                loStringBuilder.AppendLine("<td class=\"mobilehide\"><div style='max-height: 22px; width: 72px; max-width: 72px; overflow: hidden;' title='" + WebUtility.HtmlEncode(loPublicHistoryRow["local"].ToString()) + "'>" + WebUtility.HtmlEncode(loPublicHistoryRow["local"].ToString()) + "</div></td>");
                loStringBuilder.AppendLine("<td class=\"mobilehide\"><div style='max-height: 22px; width: 72px; max-width: 72px; overflow: hidden;' title='" + WebUtility.HtmlEncode(loPublicHistoryRow["build"].ToString()) + "'>" + WebUtility.HtmlEncode(loPublicHistoryRow["build"].ToString()) + "</div></td>");
                loStringBuilder.AppendLine("<td class=\"mobilehide\" style=\"width: 120px;\">" + WebUtility.HtmlEncode(loPublicHistoryRow["shelper_date"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td class=\"mobilehide\">" + WebUtility.HtmlEncode(loPublicHistoryRow["automationlevel"].ToString()) + "</td>");

                loStringBuilder.AppendLine("<td style=\"width: 72px;\">");
                // A pending server action replaces the buttons with the text "busy".
                if (loPublicHistoryRow["shelper_serveractionx86"].ToString() != "")
                {
                    loStringBuilder.AppendLine("busy");
                }
                else
                {
                    // lbVisible is set when a button or picker is written but is not read later in
                    // this method.
                    Boolean lbVisible = false;
                    if (loPublicHistoryRow["bhelper_buildx86"].ToString().ToLower() == "true")
                    {
                        lbVisible = true;
                        // Each JSON field goes through jsonAttributeValue, so a value cannot end
                        // the JSON, the JavaScript string or the single-quoted attribute early.
                        loStringBuilder.AppendLine("<div onclick='create(event,\"{\\\"clientid\\\":\\\"" + jsonAttributeValue(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + jsonAttributeValue(loPublicHistoryRow["familyid"].ToString()) + "\\\",\\\"version\\\":\\\"" + jsonAttributeValue(loPublicHistoryRow["build"].ToString()) + "\\\",\\\"architecture\\\":\\\"x86\\\",\\\"language\\\":\\\"" + jsonAttributeValue(lsLanguage) + "\\\"}\")' class=\"divButton\" style=\"width: 68px\">x86</div>");
                    }
                    if (loPublicHistoryRow["bhelper_multibuild"].ToString().ToLower() == "true")
                    {
                        lbVisible = true;
                        // For multi-build families a dropdown calls createlanguage when the choice
                        // changes; the first option is empty so that a real choice always fires
                        // onchange.
                        loStringBuilder.AppendLine("<select onchange='createlanguage(event,\"{\\\"clientid\\\":\\\"" + jsonAttributeValue(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + jsonAttributeValue(loPublicHistoryRow["familyid"].ToString()) + "\\\",\\\"version\\\":\\\"" + jsonAttributeValue(loPublicHistoryRow["build"].ToString()) + "\\\",\\\"architecture\\\":\\\"x86\\\",\\\"language\\\":\\\"" + jsonAttributeValue(lsLanguage) + "\\\"}\")' class=\"divButton\" style=\"width: 68px\">");
                        loStringBuilder.AppendLine("<option value=''></option>");
                        // Download rows for this family and architecture give the languages; a
                        // language with no matching row in loLanguageTable adds no option.
                        foreach (DataRow loFamilyDownloadRow in loFamilyDownload.Select("solutionid='" + loPublicHistoryRow["familyid"].ToString() + "' and architecture='x86'"))
                        {
                        foreach (DataRow loLanguageRow in loLanguageTable.Select("language_id='" + loFamilyDownloadRow["language"].ToString() + "'"))
                        {
                            // The option value is the language id, and the text is its
                            // abbreviation from the language table.
                            loStringBuilder.AppendLine("<option value='" + WebUtility.HtmlEncode(loFamilyDownloadRow["language"].ToString()) + "'>" + WebUtility.HtmlEncode(loLanguageRow["abbreviation"].ToString()) + "</option>");
                        }
                        }
                        loStringBuilder.AppendLine("</select></div>");
                    }
                }
                loStringBuilder.AppendLine("</td>");

                loStringBuilder.AppendLine("<td style=\"width: 72px;\">");
                // The x86 and x64 action columns are filled from the same automation row, so
                // testing the x86 one gives the same busy state.
                if (loPublicHistoryRow["shelper_serveractionx86"].ToString() != "")
                {
                    loStringBuilder.AppendLine("busy");
                }
                else
                {
                    if (loPublicHistoryRow["bhelper_buildx64"].ToString().ToLower() == "true")
                    {
                        loStringBuilder.AppendLine("<div onclick='create(event,\"{\\\"clientid\\\":\\\"" + jsonAttributeValue(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + jsonAttributeValue(loPublicHistoryRow["familyid"].ToString()) + "\\\",\\\"version\\\":\\\"" + jsonAttributeValue(loPublicHistoryRow["build"].ToString()) + "\\\",\\\"architecture\\\":\\\"x64\\\",\\\"language\\\":\\\"" + jsonAttributeValue(lsLanguage) + "\\\"}\")' class=\"divButton\" style=\"width: 68px\">x64</div>");
                    }
                    if (loPublicHistoryRow["bhelper_multibuild"].ToString().ToLower() == "true")
                    {
                        // The x64 and arm64 pickers send extra empty languageid fields beside the
                        // same fields as the x86 picker.
                        loStringBuilder.AppendLine("<select onchange='createlanguage(event,\"{\\\"clientid\\\":\\\"" + jsonAttributeValue(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + jsonAttributeValue(loPublicHistoryRow["familyid"].ToString()) + "\\\",\\\"version\\\":\\\"" + jsonAttributeValue(loPublicHistoryRow["build"].ToString()) + "\\\",\\\"architecture\\\":\\\"x64\\\",\\\"languageid\\\":\\\"\\\",\\\"languageid\\\":\\\"\\\",\\\"language\\\":\\\"" + jsonAttributeValue(lsLanguage) + "\\\"}\")' class=\"divButton\" style=\"width: 68px\">");
                        loStringBuilder.AppendLine("<option value=''></option>");
                        foreach (DataRow loFamilyDownloadRow in loFamilyDownload.Select("solutionid='" + loPublicHistoryRow["familyid"].ToString() + "' and architecture='x64'"))
                        {
                        foreach (DataRow loLanguageRow in loLanguageTable.Select("language_id='" + loFamilyDownloadRow["language"].ToString() + "'"))
                        {
                            loStringBuilder.AppendLine("<option value='" + WebUtility.HtmlEncode(loFamilyDownloadRow["language"].ToString()) + "'>" + WebUtility.HtmlEncode(loLanguageRow["abbreviation"].ToString()) + "</option>");
                        }
                        }
                        loStringBuilder.AppendLine("</select></div>");
                    }
                }
                loStringBuilder.AppendLine("</td>");

                loStringBuilder.AppendLine("<td style=\"width: 72px;\">");
                // An exception here ends the arm64 cell early, but the closing td below is still
                // written.
                try
                {
                    if (loPublicHistoryRow["shelper_serveractionarm64"].ToString() != "")
                    {
                        loStringBuilder.AppendLine("busy");
                    }
                    else
                    {
                        if (loPublicHistoryRow["bhelper_buildarm64"].ToString().ToLower() == "true")
                        {
                            loStringBuilder.AppendLine("<div onclick='create(event,\"{\\\"clientid\\\":\\\"" + jsonAttributeValue(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + jsonAttributeValue(loPublicHistoryRow["familyid"].ToString()) + "\\\",\\\"version\\\":\\\"" + jsonAttributeValue(loPublicHistoryRow["build"].ToString()) + "\\\",\\\"architecture\\\":\\\"arm64\\\",\\\"language\\\":\\\"" + jsonAttributeValue(lsLanguage) + "\\\"}\")' class=\"divButton\" style=\"width: 68px\">arm64</div>");
                        }
                        if (loPublicHistoryRow["bhelper_multibuild"].ToString().ToLower() == "true")
                        {
                            loStringBuilder.AppendLine("<select onchange='createlanguage(event,\"{\\\"clientid\\\":\\\"" + jsonAttributeValue(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + jsonAttributeValue(loPublicHistoryRow["familyid"].ToString()) + "\\\",\\\"version\\\":\\\"" + jsonAttributeValue(loPublicHistoryRow["build"].ToString()) + "\\\",\\\"architecture\\\":\\\"arm64\\\",\\\"languageid\\\":\\\"\\\",\\\"languageid\\\":\\\"\\\",\\\"language\\\":\\\"" + jsonAttributeValue(lsLanguage) + "\\\"}\")' class=\"divButton\" style=\"width: 68px\">");
                            loStringBuilder.AppendLine("<option value=''></option>");
                            foreach (DataRow loFamilyDownloadRow in loFamilyDownload.Select("solutionid='" + loPublicHistoryRow["familyid"].ToString() + "' and architecture='arm64'"))
                            {
                            foreach (DataRow loLanguageRow in loLanguageTable.Select("language_id='" + loFamilyDownloadRow["language"].ToString() + "'"))
                            {
                                loStringBuilder.AppendLine("<option value='" + WebUtility.HtmlEncode(loFamilyDownloadRow["language"].ToString()) + "'>" + WebUtility.HtmlEncode(loLanguageRow["abbreviation"].ToString()) + "</option>");
                            }
                            }
                            loStringBuilder.AppendLine("</select></div>");
                        }
                    }
                }
                catch
                {
                }
                loStringBuilder.AppendLine("</td>");

                loStringBuilder.AppendLine("<td style=\"width: 72px;\">");
                // The macOS cell has no busy check; it shows a single button when the macOS flag
                // is set, and has no language picker.
                if (loPublicHistoryRow["bhelper_buildmacos"].ToString().ToLower() == "true")
                {
                    loStringBuilder.AppendLine("<div onclick='create(event,\"{\\\"clientid\\\":\\\"" + jsonAttributeValue(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + jsonAttributeValue(loPublicHistoryRow["familyid"].ToString()) + "\\\",\\\"version\\\":\\\"" + jsonAttributeValue(loPublicHistoryRow["build"].ToString()) + "\\\",\\\"architecture\\\":\\\"macos\\\",\\\"language\\\":\\\"" + jsonAttributeValue(lsLanguage) + "\\\"}\")' class=\"divButton\" style=\"width: 68px\">macOS</div>");
                }
                loStringBuilder.AppendLine("</td>");

                loStringBuilder.AppendLine("<td style=\"width: 36px;\">");
                // Links to the fastwrapper settings page for this family; the family id is
                // HTML-encoded because it sits inside an attribute.
                loStringBuilder.AppendLine("<div class=\"divButton\"><a href='/fragments2/deliveries/settings/fastwrapper?familyid=" + WebUtility.HtmlEncode(loPublicHistoryRow["familyid"].ToString()) + "' ><img src='/fragments2/Content/images/robot.svg' style='width: 22px; height: 22px;'></a></div>");
                loStringBuilder.AppendLine("</td>");

                // The hide action sends source and build as well, while the delete action below
                // sends only client, family and language.
                loStringBuilder.AppendLine("<td style=\"width: 36px;\"><div onclick='solutionhideclick(event,\"{\\\"clientid\\\":\\\"" + jsonAttributeValue(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + jsonAttributeValue(loPublicHistoryRow["familyid"].ToString()) + "\\\",\\\"source\\\":\\\"" + jsonAttributeValue(loPublicHistoryRow["source"].ToString()) + "\\\",\\\"build\\\":\\\"" + jsonAttributeValue(loPublicHistoryRow["build"].ToString()) + "\\\",\\\"language\\\":\\\"" + jsonAttributeValue(lsLanguage) + "\\\"}\")' class=\"divButton\"><img src='/fragments2/Content/images/hide.svg' style='width: 22px; height: 22px;'></div></td>");
                loStringBuilder.AppendLine("<td style=\"width: 36px;\"><div onclick='solutioneleteclick(event,\"{\\\"clientid\\\":\\\"" + jsonAttributeValue(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + jsonAttributeValue(loPublicHistoryRow["familyid"].ToString()) + "\\\",\\\"language\\\":\\\"" + jsonAttributeValue(lsLanguage) + "\\\"}\")' class=\"divButton\"><img src='/fragments2/Content/images/trash.svg' style='width: 22px; height: 22px;'></div></td>");

                // shelper_linkraw is encoded here because it is used as an href attribute value.
                loStringBuilder.AppendLine("<td style=\"width: 36px;\"><a href='" + WebUtility.HtmlEncode(loPublicHistoryRow["shelper_linkraw"].ToString()) + "'><div class=\"divButton\"><img src='/fragments2/Content/images/report_yellow_success.svg' style='width: 22px; height: 22px;'></div></td>");
                loStringBuilder.AppendLine("</tr>");


            }

            loStringBuilder.AppendLine("</table>");
            loStringBuilder.AppendLine("</div>");


            return loStringBuilder.ToString();

        }

        /// <summary>
        /// Returns the client's raw LDAP searches with any linked broker computer. The left outer
        /// joins keep searches that have no linked computer, and their computer columns are null.
        /// </summary>
        public static DataTable grabberGetDataLDAP(String lsClientId, String lsLanguage, String lsConnectionString, String lsApplicationPath, String lsMapPath)
        {

            clsDB loDB = new clsDB("");

            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            // This is a performance hog...
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // The client id is quote-doubled as in the history query; a null id matches no row.
            DataTable loDataTable = loDB.GetDataTable("SELECT * FROM [trc_rawLDAPSearch] LEFT OUTER JOIN [pe_BrokerComputerLDAP] ON [pe_BrokerComputerLDAP].[LDAPSearchId]=[trc_rawLDAPSearch].[Id] LEFT OUTER JOIN [pe_BrokerComputer] ON [pe_BrokerComputerLDAP].[BrokerComputer_id]=[pe_BrokerComputer].[Id] WHERE trc_rawLDAPSearch.[clientid]='" + (lsClientId ?? "").Replace("'", "''") + "'", true);

            // Switches the session back to READ COMMITTED before disconnecting.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");

            loDB.Connected = false;

            return loDataTable;

        }

        /// <summary>
        /// Renders LDAP search rows as a striped table with the search, user and computer name, an
        /// auto-import marker, and remove and properties buttons.
        /// </summary>
        public static String grabberGetHTMLLDAP(DataTable loDataTable, String lsClientId, String lsLanguage, String lsApplicationPath, String lsMapPath)
        {

            DataSet loMenuDataSet = new DataSet();
            DataTable loMenuDataTable = new DataTable();

            // Reads the menu XML when it exists; Tables[1] is the second table ReadXml builds from
            // it, and any failure leaves loMenuDataTable empty.
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    loMenuDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");

                    loMenuDataTable = loMenuDataSet.Tables[1].Copy();

                }
                catch
                {
                }
            }

            StringBuilder loStringBuilder = new StringBuilder();

            loStringBuilder.AppendLine("<table style='width: 100%'>");

            // Starts at #fff so the first row is drawn #eee and the rows alternate after that.
            String lsBackground = "#fff";
            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                if (lsBackground == "#fff")
                {
                    lsBackground = "#eee";
                }
                else
                {
                    lsBackground = "#fff";
                }

                loStringBuilder.AppendLine("<tr style='background: " + lsBackground + "; height: 36px;'>");
                // The search text, user and computer name are HTML-encoded; null values from the
                // outer join render as empty cells.
                loStringBuilder.AppendLine("<td>" + WebUtility.HtmlEncode(loDataRow["LDAPSearch"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td>" + WebUtility.HtmlEncode(loDataRow["LDAPUser"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td>" + WebUtility.HtmlEncode(loDataRow["sComputerName"].ToString()) + "</td>");
                // A userautoimport value whose text is exactly "1" shows "au"; anything else, null
                // included, leaves the cell empty.
                if (loDataRow["userautoimport"].ToString() == "1")
                {
                    loStringBuilder.AppendLine("<td style='width: 36px;'>au</td>");
                }
                else
                {
                    loStringBuilder.AppendLine("<td style='width: 36px;'></td>");
                }
                // Both buttons open jsoncommondialog with the row id; the dialog name (delete or
                // edit) is the second argument, followed by true.
                loStringBuilder.AppendLine("<td style='width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + jsonAttributeValue(lsClientId) + "\\\",\\\"id\\\":\\\"" + jsonAttributeValue(loDataRow["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + jsonAttributeValue(lsLanguage) + "\\\"}\",\"grabberDeleteLDAPDialog\",true)' class='divButton'><img src='/fragments2/content/images/trash.svg' title='Remove' style='width: 22px; height: 22px;'></div>");
                loStringBuilder.AppendLine("<td style='width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + jsonAttributeValue(lsClientId) + "\\\",\\\"id\\\":\\\"" + jsonAttributeValue(loDataRow["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + jsonAttributeValue(lsLanguage) + "\\\"}\",\"grabberEditLDAPDialog\",true)' class='divButton'><img src='/fragments2/content/images/edit.svg' title='Properties' style='width: 22px; height: 22px;'></div>");
                loStringBuilder.AppendLine("</tr>");

            }

            loStringBuilder.AppendLine("</table>");

            return loStringBuilder.ToString();
        }

        /// <summary>
        /// Returns registry configuration rows that are shared (clientid null) together with the
        /// client's own rows. In SQL Server nulls sort first in ascending order, so shared rows
        /// come first, each group sorted by key path. liRole is not used in the query.
        /// </summary>
        public static DataTable grabberGetDataRegistry(String lsClientId, Int32 liRole, String lsLanguage, String lsConnectionString, String lsApplicationPath, String lsMapPath)
        {

            clsDB loDB = new clsDB("");

            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            // This is a performance hog...
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // A null lsClientId becomes an empty literal, which then returns only the shared rows.
            DataTable loDataTable = loDB.GetDataTable("SELECT * FROM [cus_trc_RegistryConfig] WHERE ([clientid] IS NULL OR [clientid]='" + (lsClientId ?? "").Replace("'", "''") + "') ORDER BY [clientid] ASC, [keypath] ASC", true);

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");

            loDB.Connected = false;

            return loDataTable;

        }

        /// <summary>
        /// Renders the shortcuts listed in a deploy XML as a two-column table: the shortcut file
        /// name and the name of its destination, each with its full path as a tooltip.
        /// </summary>
        public static String shopGetHTMLShortcut(String lsDeployXML, String lsLanguage, String lsMapPath)
        {
            DataSet loMenuDataSet = new DataSet();
            DataTable loMenuDataTable = new DataTable();

            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    loMenuDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");

                    loMenuDataTable = loMenuDataSet.Tables[1].Copy();

                }
                catch
                {
                }
            }

            // Intermediate table holding ready-encoded HTML for each cell, so the rendering loop
            // writes it without encoding again.
            DataTable loTable = new DataTable();
            loTable.Columns.Add("name", typeof(String));
            loTable.Columns.Add("value", typeof(String));

            clsNextFastPackage loNextFastPackage = new clsNextFastPackage();
            // The XML must be loaded before the shortcuts are read from the configuration.
            loNextFastPackage.LoadXML(lsDeployXML);

            foreach (DataRow loRow in loNextFastPackage.GetShortcutsFromConfiguration().Rows)
            {
                DataRow loNewRow = loTable.NewRow();
                // Shows only the file name without extension, e.g. a path ending in "\\tool.exe"
                // shows "tool", while the encoded full path goes into the title tooltip.
                loNewRow["name"] = "<div title='" + WebUtility.HtmlEncode(loRow["path"].ToString()) + "'>" + WebUtility.HtmlEncode(Path.GetFileNameWithoutExtension(loRow["path"].ToString())) + "</div>";
                // The destination keeps its extension, e.g. "Tool.lnk", again with the full path
                // as the tooltip.
                loNewRow["value"] = "<div title='" + WebUtility.HtmlEncode(loRow["destination"].ToString()) + "'>" + WebUtility.HtmlEncode(Path.GetFileName(loRow["destination"].ToString())) + "</div>";
                loTable.Rows.Add(loNewRow);
            }

            StringBuilder loStringBuilder = new StringBuilder();

            loStringBuilder.AppendLine("<table style='width: 100%' class='gridsearchtable'>");

            String lsBackground = "#fff";
            foreach (DataRow loRow in loTable.Rows)
            {
                if (lsBackground == "#fff")
                {
                    lsBackground = "#eee";
                }
                else
                {
                    lsBackground = "#fff";
                }

                loStringBuilder.AppendLine("<tr style='background: " + lsBackground + "; height: 36px;'>");
                // Cells were encoded while the intermediate table was built, so they are written
                // here as they are.
                loStringBuilder.AppendLine("<td>" + loRow["name"].ToString() + "</td><td>" + loRow["value"].ToString() + "</td>");
                loStringBuilder.AppendLine("</tr>");
            }

            loStringBuilder.AppendLine("</table>");

            return loStringBuilder.ToString();
        }

        /// <summary>
        /// Renders the file extensions and their ProgIDs from a deploy XML as a striped two-column
        /// table, built the same way as the shortcut table.
        /// </summary>
        public static String shopGetHTMLExtensions(String lsDeployXML, String lsLanguage, String lsMapPath)
        {
            DataSet loMenuDataSet = new DataSet();
            DataTable loMenuDataTable = new DataTable();

            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    loMenuDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");

                    loMenuDataTable = loMenuDataSet.Tables[1].Copy();

                }
                catch
                {
                }
            }

            DataTable loTable = new DataTable();
            loTable.Columns.Add("name", typeof(String));
            loTable.Columns.Add("value", typeof(String));

            clsNextFastPackage loNextFastPackage = new clsNextFastPackage();
            loNextFastPackage.LoadXML(lsDeployXML);

            foreach (DataRow loRow in loNextFastPackage.GetExtensionsFromConfiguration().Rows)
            {
                DataRow loNewRow = loTable.NewRow();
                // Extension and ProgID are encoded once while the table is filled and written raw
                // in the loop below.
                loNewRow["name"] = WebUtility.HtmlEncode(loRow["extension"].ToString());
                loNewRow["value"] = WebUtility.HtmlEncode(loRow["progid"].ToString());
                loTable.Rows.Add(loNewRow);
            }

            StringBuilder loStringBuilder = new StringBuilder();

            loStringBuilder.AppendLine("<table style='width: 100%' class='gridsearchtable'>");

            String lsBackground = "#fff";
            foreach (DataRow loRow in loTable.Rows)
            {
                if (lsBackground == "#fff")
                {
                    lsBackground = "#eee";
                }
                else
                {
                    lsBackground = "#fff";
                }

                loStringBuilder.AppendLine("<tr style='background: " + lsBackground + "; height: 36px;'>");
                loStringBuilder.AppendLine("<td>" + loRow["name"].ToString() + "</td><td>" + loRow["value"].ToString() + "</td>");
                loStringBuilder.AppendLine("</tr>");
            }

            loStringBuilder.AppendLine("</table>");

            return loStringBuilder.ToString();
        }

        // Writes a value for a JSON string that sits inside a JavaScript string inside an HTML attribute.
        private static String jsonAttributeValue(String lsValue)
        {
            // Builds an output that is safe in three layers at once: JSON string, JavaScript
            // string literal and single-quoted HTML attribute. A null value gives an empty string.
            StringBuilder loBuilder = new StringBuilder();
            foreach (Char lcChar in lsValue ?? "")
            {
                // Whitelist: any Unicode letter or digit (accented letters included), space, dot,
                // hyphen and underscore pass through unchanged; quotes, backslashes, ampersands
                // and angle brackets never do.
                if (Char.IsLetterOrDigit(lcChar) || lcChar == ' ' || lcChar == '.' || lcChar == '-' || lcChar == '_')
                {
                    loBuilder.Append(lcChar);
                }
                else
                {
                    loBuilder.Append("\\\\u").Append(((Int32)lcChar).ToString("x4"));
                }
            }
            return loBuilder.ToString();
        }

    }
}
