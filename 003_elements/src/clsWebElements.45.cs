/*
 * Builds the data and HTML fragments for several settings lists of one solution family: CVEs, UEV
 * file or registry items, context-menu entries, ProgIds and snapshot capture folders. Each
 * solutionGetData method opens its own clsDB connection with a 1800 timeout, queries it, shapes a
 * DataTable and closes the connection before returning. The matching solutionGetHTML method takes
 * that table and renders a striped gridsearchtable, translating labels through the second table of
 * content\menu.xml. Most lists put delete and edit buttons on each row; these call
 * jsoncommondialog with a JSON object written inside a JavaScript string. Values that end up in
 * those handlers go through the two private encoders at the end of the class.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Text;

using System.IO;
using System.Web;
using System.Security.Principal;

using System.Security.Cryptography;

using System.Data.OleDb;
using System.Xml.Serialization;

using Deliveries;
using WelraNex;

namespace elements
{
    public partial class clsWebElements  
    {

        /// <summary>
        /// Returns the CVE entries from content\cve.xml for the family's local software id, with
        /// every column retyped as String plus three helper columns: status, fix and link. The
        /// steps run in order: resolve the software id and shop collection, read and filter the
        /// XML, find the highest deployed release, then fill the helper columns. If the family has
        /// no software id, the XML is never read and the result has only the three helper columns
        /// and no rows.
        /// </summary>
        public static DataTable solutionGetDataCVE(string lsClientId, string lsFamilyId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // The connection must be opened before the first query; it stays open for the whole
            // method and is closed near the end.
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            writeToLogFileX("solutiongetdatacve fam " + lsFamilyId, ClueLogLevel._2_INFO);

            DataTable loDataTable = new DataTable();
            String lsSolutionSoftwareid = "";

            // Single quotes are doubled so the id stays inside the SQL literal. If several family
            // rows match, the last one's localsoftwareid wins; if none match, the id stays empty,
            // which skips the CVE file further down. The family table is also passed to
            // IsAffectedByCVE later.
            DataTable loDataTableLatest = loDB.GetDataTable("select * from sol_family where id='" + (lsFamilyId ?? "").Replace("'", "''") + "'", true);
            foreach (DataRow loDataRowLoop in loDataTableLatest.Rows)
            {
                lsSolutionSoftwareid = loDataRowLoop["localsoftwareid"].ToString();
            }

            writeToLogFileX("select * from pe_collection join cus_trc_Groups on convert(nvarchar(36), cus_trc_Groups.group_id) = pe_Collection.CollectionTitle where sgrouptitle = 'shop' and client_id = '" + lsClientId + "'", ClueLogLevel._2_INFO);
            String lsCollectionId = "";
            // Finds the client's collection by matching the group id, converted to 36-character
            // text, against the collection title for groups titled 'shop'. The last matching row
            // wins, and with no match the collection id stays empty, so the release query below
            // returns nothing.
            foreach (DataRow loDataRowLoop in loDB.GetDataTable("select * from pe_collection join cus_trc_Groups on convert(nvarchar(36), cus_trc_Groups.group_id) = pe_Collection.CollectionTitle where sgrouptitle = 'shop' and client_id = '" + (lsClientId ?? "").Replace("'", "''") + "'", true).Rows)
            {
                lsCollectionId = loDataRowLoop["collectionid"].ToString();
                writeToLogFile("collection is: " + lsCollectionId, ClueLogLevel._2_INFO);
            }


            // Lists every release deployed to that collection, with its software id. The GROUP BY
            // collapses the duplicates that the deploy joins produce, so each software and release
            // pair appears once. This table is only used to work out the highest local version.
            string lsSql = "select pe_Release.ReleaseID, pe_Release.ReleaseName, pe_Software.SoftwareID from pe_software join pe_package on pe_package.softwareid=pe_software.softwareid join pe_release on pe_release.packageid=pe_package.packageid join pe_deployxml on pe_deployxml.releaseid=pe_release.releaseid join pe_DeployXMLRelease on pe_DeployXML.deployid=pe_deployxml.deployid and pe_DeployXMLRelease.CollectionID='" + lsCollectionId + "' group by pe_Software.SoftwareID, pe_Release.ReleaseID, pe_Release.ReleaseName";
            writeToLogFileX(lsSql, ClueLogLevel._2_INFO);
            DataTable loDataTableSoftwareLocalversion = loDB.GetDataTable(lsSql, true);

            writeToLogFileX("solutiongetdatacve sof " + lsSolutionSoftwareid, ClueLogLevel._2_INFO);

            DataTable loDataTableAll = new DataTable();

            // Only the first table of the XML file is used. Copy detaches it from the DataSet so
            // the later Clone and row loop work on their own table.
            if(lsSolutionSoftwareid != "")
            {
                DataSet loDataSet = new DataSet();
                loDataSet.ReadXml(lsMapPath + "\\content\\cve.xml");
                loDataTableAll = loDataSet.Tables[0].Copy();
            }

            // The meta rows serve two later steps: the cvefix entries that fill shelper_fix, and
            // the IsAffectedByCVE call.
            DataTable loDataTableMeta = loDB.GetDataTable("select * from sol_family_meta where familyid='" + (lsFamilyId ?? "").Replace("'", "''") + "'", true);

            writeToLogFileX("solutiongetdatacve count " + loDataTableAll.Rows.Count.ToString() + " softwareid    [" + lsSolutionSoftwareid + "]", ClueLogLevel._2_INFO);

            if (loDataTableAll.Rows.Count > 0)
            {
                // Clone copies the schema only. Rows are then copied one at a time, keeping only
                // those whose softwareid text equals the family's software id.
                loDataTable = loDataTableAll.Clone();
                foreach (DataRow loDataRowLoop in loDataTableAll.Rows)
                {
                    if (loDataRowLoop["softwareid"].ToString() == lsSolutionSoftwareid)
                    {
                        DataRow loDataRow = loDataTable.NewRow();

                        foreach (DataColumn loDataColumn in loDataTable.Columns)
                        {
                            // Each column is copied inside its own try. A value that cannot be
                            // assigned leaves that cell unset instead of dropping the whole row.
                            try
                            {
                                loDataRow[loDataColumn.ColumnName] = loDataRowLoop[loDataColumn.ColumnName];
                            }
                            catch
                            {
                            }
                        }
                        loDataTable.Rows.Add(loDataRow);
                    }
                }
            }

            writeToLogFileX("solutiongetdatacve count filter " + loDataTable.Rows.Count.ToString() + " softwareid    [" + lsSolutionSoftwareid + "]", ClueLogLevel._2_INFO);

            // bepaal localversion
            writeToLogFileX("solutiongetdatacve localversion", ClueLogLevel._2_INFO);
            System.Version localVersion = new Version("0.0.0.0");
            if (lsSolutionSoftwareid != "")
            {
                // This is an in-memory DataTable filter on the release table read above; no
                // further database query is run.
                foreach (DataRow loDataRow in loDataTableSoftwareLocalversion.Select("softwareid='" + lsSolutionSoftwareid + "'"))
                {
                    System.Version localVersionInfile = new Version("0.0.0.0");
                    try
                    {
                        localVersionInfile = new Version(loDataRow["releasename"].ToString());
                    }
                    catch
                    {
                    }
                    if (localVersionInfile > localVersion)
                    {
                        localVersion = localVersionInfile;
                    }
                }
            }
            writeToLogFileX("solutiongetdatacve localversion 1", ClueLogLevel._2_INFO);

            // Picks which site the CVE links point to. The client's cus_general 'cvewebsite' value
            // overrides the default key; the last matching row wins, and an empty stored value
            // falls back to the default.
            String lsCVEWebsite = "nvdnistgov";
            foreach (DataRow loDataRow in loDB.GetDataTable("select * from cus_general where sname='cvewebsite' and client_id='" + (lsClientId ?? "").Replace("'", "''") + "'", true).Rows)
            {
                lsCVEWebsite = loDataRow["svalue"].ToString();
            }
            if(lsCVEWebsite == "")
            {
                lsCVEWebsite = "nvdnistgov";
            }

            writeToLogFileX("localversion is " + localVersion.ToString(), ClueLogLevel._2_INFO);


            // Rebuilds the filtered rows into a table whose columns are all String. Every value in
            // the returned table is therefore text, whatever type the XML schema gave it. The
            // three helper columns are added after the copy, so they start out empty in each row.
            DataTable loDataTableReat = new DataTable();

            foreach (DataColumn loDataColumn in loDataTable.Columns)
            {
                loDataTableReat.Columns.Add(loDataColumn.ColumnName, typeof(String));
            }
            foreach (DataRow loDataRowOld in loDataTable.Rows)
            {
                DataRow loDataRowNew = loDataTableReat.NewRow();
                foreach (DataColumn loDataColumn in loDataTable.Columns)
                {
                    loDataRowNew[loDataColumn.ColumnName] = loDataRowOld[loDataColumn.ColumnName];
                }
                loDataTableReat.Rows.Add(loDataRowNew);
            }
            loDataTableReat.Columns.Add("shelper_status", typeof(String));
            loDataTableReat.Columns.Add("shelper_fix", typeof(String));
            loDataTableReat.Columns.Add("shelper_cveurl", typeof(String));

            // Fills the helper columns for every row. Status starts as empty text and becomes
            // "affected" only on a match. A row with no cvefix meta entry keeps shelper_fix unset,
            // which the HTML method reads as empty text.
            foreach (DataRow loDataRowLoop in loDataTableReat.Rows)
            {
                loDataRowLoop["shelper_status"] = "";

                // The row is marked affected when the result of IsAffectedByCVE contains this
                // row's cve value. All rows share the same software id after the filter, so the
                // call is made with the same arguments for each row.
                if (IsAffectedByCVE(localVersion.ToString(), loDataRowLoop["softwareid"].ToString(), true, loDataTable, loDataTableLatest, loDataTableMeta).Contains(loDataRowLoop["cve"].ToString()))
                {
                    loDataRowLoop["shelper_status"] = "affected";
                }
                // The fix value comes from the meta row named "cvefix" followed by the CVE id. For
                // example, CVE-2021-1234 is looked up under "cvefix" + "CVE-2021-1234". If several
                // rows match, the last one wins.
                foreach (DataRow loDataRow in loDataTableMeta.Select("name='cvefix" + loDataRowLoop["cve"].ToString() + "'"))
                {
                    loDataRowLoop["shelper_fix"] = loDataRow["value"].ToString();
                }
                // The link is built from the chosen site key and the CVE id; the HTML method
                // attribute-encodes it before writing it out.
                loDataRowLoop["shelper_cveurl"] = clsString.GetCVEUrl(lsCVEWebsite, loDataRowLoop["cve"].ToString());
            }

            writeToLogFileX("returning cvegetdata", ClueLogLevel._2_INFO);

            // The connection is closed only on this normal path; an exception in any earlier step
            // leaves this line unreached.
            loDB.Connected = false;
            loDB = null;
            writeToLogFileX("returning " + loDataTableReat.Rows.Count.ToString(), ClueLogLevel._2_INFO);
            return loDataTableReat;
        }

        /// <summary>
        /// Returns the UEV items of a family joined to their application rows, using one of four
        /// queries. lsType "registry" reads sol_UEVRegistry, and any other value reads sol_UEVFile.
        /// lbIsSnapshot picks rows whose process is 'snapshot', or rows whose process differs from
        /// it. Under SQL comparison rules, a row with a NULL process matches neither filter,
        /// because NULL &lt;&gt; 'snapshot' is not true.
        /// </summary>
        public static DataTable solutionGetDataUEVItems(string lsClientId, bool lbIsSnapshot, string lsType, string lsFamilyId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            DataTable loDataTable = new DataTable();

            if (lsType == "registry")
            {
                if (lbIsSnapshot == true)
                {
                    // The familyid filter value has its quotes doubled, the same as in every query
                    // in this class that takes a caller-supplied id.
                    loDataTable = loDB.GetDataTable("SELECT * FROM sol_UEVRegistry join sol_uevapplication on sol_uevapplication.id=sol_UEVRegistry.applicationid WHERE [familyid]='" + (lsFamilyId ?? "").Replace("'", "''") + "' and process='snapshot' ", true);
                }
                else
                {
                    loDataTable = loDB.GetDataTable("SELECT * FROM sol_UEVRegistry join sol_uevapplication on sol_uevapplication.id=sol_UEVRegistry.applicationid WHERE [familyid]='" + (lsFamilyId ?? "").Replace("'", "''") + "' and process<>'snapshot' ", true);
                }
            }
            else
            {
                if (lbIsSnapshot == true)
                {
                    loDataTable = loDB.GetDataTable("SELECT * FROM sol_UEVFile join sol_uevapplication on sol_uevapplication.id=sol_uevfile.applicationid WHERE [familyid]='" + (lsFamilyId ?? "").Replace("'", "''") + "' and process='snapshot'", true);
                }
                else
                {
                    loDataTable = loDB.GetDataTable("SELECT * FROM sol_UEVFile join sol_uevapplication on sol_uevapplication.id=sol_uevfile.applicationid WHERE [familyid]='" + (lsFamilyId ?? "").Replace("'", "''") + "' and process<>'snapshot'", true);
                }
            }
            
            loDB.Connected = false;
            loDB = null;
            return loDataTable;
        }

        /// <summary>
        /// Renders UEV items as a striped table. Each row shows the root variable (only when lsType
        /// is exactly "file"), the path, the options, a delete button and an edit button. The
        /// delete dialog gets the client, type, item id and language. The edit dialog also gets the
        /// snapshot flag, the family id and the application id, so it can reopen the same item.
        /// </summary>
        public static String solutionGetHTMLUEVItems(DataTable loDataTable, bool lbIsSnapshot, String lsType, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loDataTranslation = new DataTable();
            DataTable loDataTableMessages = new DataTable();
            // The translation file is optional. If it is missing or cannot be read, an empty
            // message table is passed to TranslateItem. The second table of the file holds the
            // messages used for the button titles.
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loDataTranslation = loDataSet.Tables[0].Copy();
                    loDataTableMessages = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }

            StringBuilder loStringBuilder = new StringBuilder();
            String lsBackColor = "#ffffff";

            loStringBuilder.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");
            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                // lsBackColor starts as white, so the first row gets #eeeeee and each row after
                // that switches colour.
                if (lsBackColor == "#eeeeee")
                {
                    lsBackColor = "#ffffff";
                }
                else
                {
                    lsBackColor = "#eeeeee";
                }

                loStringBuilder.AppendLine("<tr style='background-color: " + lsBackColor + "; height: 36px;'>");
                if (lsType == "file")
                {
                    // The file-only column comes first, so file and registry tables have different
                    // column counts.
                    loStringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(loDataRow["rootenvironmentvariable"].ToString()) + "</td>");
                }
                loStringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(loDataRow["path"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(loDataRow["options"].ToString()) + "</td>");
                // The C# text \\\" becomes \" in the page, so the handler receives
                // jsoncommondialog(event,"{\"clientid\":\"...\",...}","solutionUEVItemsDeleteDialog",true).
                // Its second argument parses to a JSON object, which is why every inserted value
                // goes through encodeJsonArgument and not plain HTML encoding.
                loStringBuilder.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + encodeJsonArgument(lsClientId) + "\\\",\\\"type\\\":\\\"" + encodeJsonArgument(lsType) + "\\\",\\\"itemid\\\":\\\"" + encodeJsonArgument(loDataRow["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + encodeJsonArgument(lsLanguage) + "\\\"}\",\"solutionUEVItemsDeleteDialog\",true)' ><img src='" + HttpUtility.HtmlAttributeEncode(lsApplicationPath) + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref loDataTableMessages) + "' style='width: 22px; height: 22px;' /></div></td>");
                // The two edit buttons differ only in the issnapshot value, "true" or "false",
                // sent to solutionUEVItemsDialog.
                if (lbIsSnapshot == true)
                {
                    loStringBuilder.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + encodeJsonArgument(lsClientId) + "\\\",\\\"type\\\":\\\"" + encodeJsonArgument(lsType) + "\\\",\\\"issnapshot\\\":\\\"true\\\",\\\"itemid\\\":\\\"" + encodeJsonArgument(loDataRow["id"].ToString()) + "\\\",\\\"solutionid\\\":\\\"" + encodeJsonArgument(loDataRow["familyid"].ToString()) + "\\\",\\\"applicationid\\\":\\\"" + encodeJsonArgument(loDataRow["applicationid"].ToString()) + "\\\",\\\"language\\\":\\\"" + encodeJsonArgument(lsLanguage) + "\\\"}\",\"solutionUEVItemsDialog\",true)' ><img src='" + HttpUtility.HtmlAttributeEncode(lsApplicationPath) + "/Content/images/edit.svg' title='" + clsString.TranslateItem("edit", "global", lsLanguage, ref loDataTableMessages) + "' style='width: 22px; height: 22px;' /></div></td>");
                }
                else
                {
                    loStringBuilder.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + encodeJsonArgument(lsClientId) + "\\\",\\\"type\\\":\\\"" + encodeJsonArgument(lsType) + "\\\",\\\"issnapshot\\\":\\\"false\\\",\\\"itemid\\\":\\\"" + encodeJsonArgument(loDataRow["id"].ToString()) + "\\\",\\\"solutionid\\\":\\\"" + encodeJsonArgument(loDataRow["familyid"].ToString()) + "\\\",\\\"applicationid\\\":\\\"" + encodeJsonArgument(loDataRow["applicationid"].ToString()) + "\\\",\\\"language\\\":\\\"" + encodeJsonArgument(lsLanguage) + "\\\"}\",\"solutionUEVItemsDialog\",true)' ><img src='" + HttpUtility.HtmlAttributeEncode(lsApplicationPath) + "/Content/images/edit.svg' title='" + clsString.TranslateItem("edit", "global", lsLanguage, ref loDataTableMessages) + "' style='width: 22px; height: 22px;' /></div></td>");
                }
                loStringBuilder.AppendLine("</tr>");

            }
            loStringBuilder.AppendLine("</table>");

            return loStringBuilder.ToString();
        }

        /// <summary>
        /// Renders the CVE table from solutionGetDataCVE. It shows a warning icon, impact, a linked
        /// CVE id, maxversioncalc, the published date and a status dropdown. An empty table returns
        /// an empty string, with no wrapper or table tags. The list sits in a box that scrolls
        /// after 500px.
        /// </summary>
        public static String solutionGetHTMLCVE(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loDataTranslation = new DataTable();
            DataTable loDataTableMessages = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loDataTranslation = loDataSet.Tables[0].Copy();
                    loDataTableMessages = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }

            StringBuilder loStringBuilder = new StringBuilder();
            if (loDataTable.Rows.Count > 0)
            {
                String lsBackColor = "#ffffff";
                loStringBuilder.AppendLine("<div style='width: 100%; max-height: 500px; overflow-y: scroll;'>");
                loStringBuilder.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");
                // Sorting is by the cve text in descending order, not by number. For example,
                // "CVE-2023-9" comes before "CVE-2023-10" because the character '9' is greater
                // than '1'.
                foreach (DataRow loDataRow in loDataTable.Select("", "cve desc"))
                {
                    if (lsBackColor == "#eeeeee")
                    {
                        lsBackColor = "#ffffff";
                    }
                    else
                    {
                        lsBackColor = "#eeeeee";
                    }

                    loStringBuilder.AppendLine("<tr style='background-color: " + lsBackColor + "; height: 36px;'>");
                    String lsPlaceHolder = ".";
                    String lsImage = "<img src='/fragments2/content/images/transparent.png' style='width: 22px; height: 22px;' />";
                    // Only rows marked "affected" get the warning icon and a translated
                    // placeholder for the dropdown. Other rows get a transparent image of the same
                    // size, so the columns stay aligned, and "." as the placeholder.
                    if (loDataRow["shelper_status"].ToString() == "affected")
                    {
                        lsPlaceHolder = clsString.TranslateItem("patchingstatuswarning", "patching", lsLanguage, ref loDataTableMessages);
                        lsImage = "<img src='/fragments2/content/images/warningsign.svg' style='width: 22px; height: 22px;' />";
                    }

                    loStringBuilder.AppendLine("<td style='width: 36px;'>" + lsImage + "</td>");
                    loStringBuilder.AppendLine("<td style='width: 36px; text-align: right;'>" + HttpUtility.HtmlEncode(loDataRow["impact"].ToString()) + "&nbsp;</td>");
                    loStringBuilder.AppendLine("<td><a href='" + HttpUtility.HtmlAttributeEncode(loDataRow["shelper_cveurl"].ToString()) + "' target='_new'>" + HttpUtility.HtmlEncode(loDataRow["cve"].ToString()) + "</a></td>");
                    loStringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(loDataRow["maxversioncalc"].ToString()) + "</td>");
                    loStringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(loDataRow["publisheddate"].ToString()) + "</td>");
                    // On change, the dropdown calls changecvestatus with the CVE id and software
                    // id as two JavaScript string literals. Each value is JavaScript-encoded and
                    // then attribute-encoded by encodeJsArgument.
                    loStringBuilder.AppendLine("<td><select id='cvestatus' onchange='changecvestatus(event,\"" + encodeJsArgument(loDataRow["cve"].ToString()) + "\",\"" + encodeJsArgument(loDataRow["softwareid"].ToString()) + "\")' style='width: 100%' class='chosen' data-placeholder='" + HttpUtility.HtmlAttributeEncode(lsPlaceHolder) + "'>");
                    loStringBuilder.AppendLine("<option value=''></option>");
                    String Sel = "";
                    // The saved fix value preselects "ignore" or "warning". Any other value,
                    // including empty, leaves the blank first option showing. The dropdown's img
                    // attributes point at the same icons used in the first column.
                    if (loDataRow["shelper_fix"].ToString() == "ignore")
                    {
                        Sel = " selected ";
                    }
                    loStringBuilder.AppendLine("<option value='ignore' " + Sel + " img='/fragments2/content/images/transparent.png'>" + clsString.TranslateItem("ignore", "global", lsLanguage, ref loDataTableMessages) + "</option>");
                    Sel = "";
                    if (loDataRow["shelper_fix"].ToString() == "warning")
                    {
                        Sel = " selected ";
                    }
                    loStringBuilder.AppendLine("<option value='warning' " + Sel + " img='/fragments2/content/images/warningsign.svg'>" + clsString.TranslateItem("patchingstatuswarning", "patching", lsLanguage, ref loDataTableMessages) + "</option>");
                    loStringBuilder.AppendLine("</select></td>");

                    loStringBuilder.AppendLine("</tr>");

                }
                loStringBuilder.AppendLine("</table>");
                loStringBuilder.AppendLine("</div>");
            }

            return loStringBuilder.ToString();
        }

        /// <summary>
        /// Builds one context-menu entry for each sol_family_meta row whose name starts with
        /// "contextmenudisplayname". Related values are found by swapping that prefix. For example,
        /// "contextmenudisplayname001" finds its class id, path and item type under
        /// "contextmenuclassid001", "contextmenupath001" and "contextmenuitemtype001", and gets the
        /// number "001".
        /// </summary>
        public static DataTable solutionGetDataContextMenu(string lsClientId, string lsSolutionId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            DataTable loDataTable = new DataTable();
            loDataTable.Columns.Add("familyid", typeof(Guid));
            loDataTable.Columns.Add("number", typeof(String));
            loDataTable.Columns.Add("displayname", typeof(String));
            loDataTable.Columns.Add("classid", typeof(String));
            loDataTable.Columns.Add("path", typeof(String));
            loDataTable.Columns.Add("itemtype", typeof(String));

            // The isolation level is lowered for this session before the read and set back to READ
            // COMMITTED before disconnecting. An exception in between skips the reset.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            DataTable loDataTableMeta = loDB.GetDataTable("SELECT * FROM sol_family_meta WHERE [familyid]='" + (lsSolutionId ?? "").Replace("'", "''") + "' order by [name] asc ", true);

            // The meta rows arrive sorted by name, so entries come out in order of their name
            // suffix, compared as text.
            foreach (DataRow loDataRow in loDataTableMeta.Select("name like 'contextmenudisplayname%'"))
            {
                DataRow loDataRowItem = loDataTable.NewRow();
                // The solution id text is stored into the Guid-typed familyid column.
                loDataRowItem["familyid"] = lsSolutionId;
                loDataRowItem["displayname"] = loDataRow["value"].ToString();

                try
                {
                    // Each lookup is wrapped in try, so a name that breaks the filter expression
                    // (for example one containing a quote) only leaves that field empty. The
                    // pattern has no wildcard, so it matches the single derived name; if several
                    // rows match, the last one wins.
                    foreach (DataRow loDataRowClassId in loDataTableMeta.Select("name like '" + loDataRow["name"].ToString().Replace("contextmenudisplayname", "contextmenuclassid") + "'"))
                    {
                        loDataRowItem["classid"] = loDataRowClassId["value"].ToString();
                    }
                }
                catch
                {
                }

                try
                {
                    foreach (DataRow loDataRowPath in loDataTableMeta.Select("name like '" + loDataRow["name"].ToString().Replace("contextmenudisplayname", "contextmenupath") + "'"))
                    {
                        loDataRowItem["path"] = loDataRowPath["value"].ToString();
                    }
                }
                catch
                {
                }

                try
                {
                    foreach (DataRow loDataRowItemtype in loDataTableMeta.Select("name like '" + loDataRow["name"].ToString().Replace("contextmenudisplayname", "contextmenuitemtype") + "'"))
                    {
                        loDataRowItem["itemtype"] = loDataRowItemtype["value"].ToString();
                    }
                }
                catch
                {
                }

                try
                {
                    // The number is the last three characters of the name. The edit and delete
                    // buttons send it back to say which entry they mean. A name shorter than three
                    // characters would throw here, and the catch would leave the number empty.
                    loDataRowItem["number"] = loDataRow["name"].ToString().Substring(loDataRow["name"].ToString().Length - 3);
                }
                catch
                {
                }

                loDataTable.Rows.Add(loDataRowItem);
            }

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;
            return loDataTable;
        }

        /// <summary>
        /// Renders context-menu entries as a striped table with display name, class id, path and
        /// item type. Under the table is an add button. Deleting uses solutionProgIdDeleteDialog
        /// with type "contextmenu", so that dialog tells the two kinds of entry apart by type. The
        /// edit dialog gets the entry number, and the add button opens the same dialog with an
        /// empty number.
        /// </summary>
        public static String solutionGetHTMLContextMenu(DataTable loDataTable, string lsClientId, string lsSolutionId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loDataTranslation = new DataTable();
            DataTable loDataTableMessages = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loDataTranslation = loDataSet.Tables[0].Copy();
                    loDataTableMessages = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }

            StringBuilder loStringBuilder = new StringBuilder();
            String lsBackColor = "#ffffff";
            loStringBuilder.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");
            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                if (lsBackColor == "#eeeeee")
                {
                    lsBackColor = "#ffffff";
                }
                else
                {
                    lsBackColor = "#eeeeee";
                }

                loStringBuilder.AppendLine("<tr style='background-color: " + lsBackColor + "; height: 36px;'>");
                loStringBuilder.AppendLine("<td style='width: 30%'>" + HttpUtility.HtmlEncode(loDataRow["displayname"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td style='width: 30%'>" + HttpUtility.HtmlEncode(loDataRow["classid"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td style='width: 35%'>" + HttpUtility.HtmlEncode(loDataRow["path"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td style='width: 5%'>" + HttpUtility.HtmlEncode(loDataRow["itemtype"].ToString()) + "</td>");

                // The delete and edit handlers identify the entry by family id plus the
                // three-character number, not by a database id.
                loStringBuilder.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + encodeJsonArgument(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + encodeJsonArgument(lsSolutionId) + "\\\",\\\"number\\\":\\\"" + encodeJsonArgument(loDataRow["number"].ToString()) + "\\\",\\\"type\\\":\\\"contextmenu\\\",\\\"language\\\":\\\"" + encodeJsonArgument(lsLanguage) + "\\\"}\",\"solutionProgIdDeleteDialog\",true)' ><img src='" + HttpUtility.HtmlAttributeEncode(lsApplicationPath) + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref loDataTableMessages) + "' style='width: 22px; height: 22px;' /></div></td>");
                loStringBuilder.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + encodeJsonArgument(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + encodeJsonArgument(lsSolutionId) + "\\\",\\\"number\\\":\\\"" + encodeJsonArgument(loDataRow["number"].ToString()) + "\\\",\\\"language\\\":\\\"" + encodeJsonArgument(lsLanguage) + "\\\"}\",\"solutionContextMenuDialog\",true)' ><img src='" + HttpUtility.HtmlAttributeEncode(lsApplicationPath) + "/Content/images/edit.svg' title='" + clsString.TranslateItem("edit", "global", lsLanguage, ref loDataTableMessages) + "' style='width: 22px; height: 22px;' /></div></td>");

                loStringBuilder.AppendLine("</tr>");
            }
            loStringBuilder.AppendLine("</table>");
            loStringBuilder.AppendLine("<br />");
            // An empty number tells solutionContextMenuDialog to create an entry instead of
            // editing one.
            loStringBuilder.AppendLine("<div class='divButtonLong' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + encodeJsonArgument(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + encodeJsonArgument(lsSolutionId) + "\\\",\\\"number\\\":\\\"\\\",\\\"language\\\":\\\"" + encodeJsonArgument(lsLanguage) + "\\\"}\",\"solutionContextMenuDialog\",true)' >" + clsString.TranslateItem("ButtonAdd", "global", lsLanguage, ref loDataTableMessages) + "</div>");

            return loStringBuilder.ToString();
        }



        /// <summary>
        /// Builds one ProgId entry for each meta row whose name starts with "progidname", taking
        /// the description and icon from the names with the same suffix. For example,
        /// "progidname007" reads "progiddesc007" and "progidicon007" and gets the number "007".
        /// Isolation handling and error handling follow solutionGetDataContextMenu.
        /// </summary>
        public static DataTable solutionGetDataProgId(string lsClientId, string lsSolutionId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            DataTable loDataTable = new DataTable();
            loDataTable.Columns.Add("familyid", typeof(Guid));
            loDataTable.Columns.Add("number", typeof(String));
            loDataTable.Columns.Add("progid", typeof(String));
            loDataTable.Columns.Add("description", typeof(String));
            loDataTable.Columns.Add("icon", typeof(String));

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            DataTable loDataTableMeta = loDB.GetDataTable("SELECT * FROM sol_family_meta WHERE [familyid]='" + (lsSolutionId ?? "").Replace("'", "''") + "' order by [name] asc ", true);
            
            foreach (DataRow loDataRow in loDataTableMeta.Select("name like 'progidname%'"))
            {
                DataRow loDataRowItem = loDataTable.NewRow();
                loDataRowItem["familyid"] = lsSolutionId;
                loDataRowItem["progid"] = loDataRow["value"].ToString();

                try
                {
                    // A failed or empty lookup leaves the description unset; the HTML method reads
                    // it as empty text.
                    foreach (DataRow loDataRowDescription in loDataTableMeta.Select("name like '" + loDataRow["name"].ToString().Replace("progidname", "progiddesc") + "'"))
                    {
                        loDataRowItem["description"] = loDataRowDescription["value"].ToString();
                    }
                }
                catch
                {
                }

                try
                {
                    foreach (DataRow loDataRowIcon in loDataTableMeta.Select("name like '" + loDataRow["name"].ToString().Replace("progidname", "progidicon") + "'"))
                    {
                        loDataRowItem["icon"] = loDataRowIcon["value"].ToString();
                    }
                }
                catch
                {
                }

                try
                {
                    loDataRowItem["number"] = loDataRow["name"].ToString().Substring(loDataRow["name"].ToString().Length - 3);
                }
                catch
                {
                }

                loDataTable.Rows.Add(loDataRowItem);
            }

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;
            return loDataTable;
        }


        /// <summary>
        /// Renders ProgId entries with edit, delete and add buttons, in the same way as the
        /// context-menu list. The delete dialog gets type "progid".
        /// </summary>
        public static String solutionGetHTMLProgId(DataTable loDataTable, string lsClientId, string lsSolutionId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loDataTranslation = new DataTable();
            DataTable loDataTableMessages = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loDataTranslation = loDataSet.Tables[0].Copy();
                    loDataTableMessages = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }

            StringBuilder loStringBuilder = new StringBuilder();
            String lsBackColor = "#ffffff";

            // From 13 rows up, the table is wrapped in a box 200px high that scrolls. The closing
            // div below uses the same test, so the tags always match.
            if (loDataTable.Rows.Count > 12)
            {
                loStringBuilder.AppendLine("<div style='width: 100%; height: 200px; overflow-y: scroll;'>");
            }
            loStringBuilder.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");
            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                if (lsBackColor == "#eeeeee")
                {
                    lsBackColor = "#ffffff";
                }
                else
                {
                    lsBackColor = "#eeeeee";
                }

                loStringBuilder.AppendLine("<tr style='background-color: " + lsBackColor + "; height: 36px;'>");
                loStringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(loDataRow["progid"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(loDataRow["description"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(loDataRow["icon"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + encodeJsonArgument(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + encodeJsonArgument(lsSolutionId) + "\\\",\\\"number\\\":\\\"" + encodeJsonArgument(loDataRow["number"].ToString()) + "\\\",\\\"type\\\":\\\"progid\\\",\\\"language\\\":\\\"" + encodeJsonArgument(lsLanguage) + "\\\"}\",\"solutionProgIdDeleteDialog\",true)' ><img src='" + HttpUtility.HtmlAttributeEncode(lsApplicationPath) + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref loDataTableMessages) + "' style='width: 22px; height: 22px;' /></div></td>");
                loStringBuilder.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + encodeJsonArgument(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + encodeJsonArgument(lsSolutionId) + "\\\",\\\"number\\\":\\\"" + encodeJsonArgument(loDataRow["number"].ToString()) + "\\\",\\\"language\\\":\\\"" + encodeJsonArgument(lsLanguage) + "\\\"}\",\"solutionProgIdDialog\",true)' ><img src='" + HttpUtility.HtmlAttributeEncode(lsApplicationPath) + "/Content/images/edit.svg' title='" + clsString.TranslateItem("edit", "global", lsLanguage, ref loDataTableMessages) + "' style='width: 22px; height: 22px;' /></div></td>");

                loStringBuilder.AppendLine("</tr>");
            }
            loStringBuilder.AppendLine("</table>");
            if (loDataTable.Rows.Count > 12)
            {
                loStringBuilder.AppendLine("</div>");
            }
            loStringBuilder.AppendLine("<br />");
            // The add button sends an empty number to solutionProgIdDialog, the same dialog the
            // edit buttons open with a number.
            loStringBuilder.AppendLine("<div class='divButtonLong' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + encodeJsonArgument(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + encodeJsonArgument(lsSolutionId) + "\\\",\\\"number\\\":\\\"\\\",\\\"language\\\":\\\"" + encodeJsonArgument(lsLanguage) + "\\\"}\",\"solutionProgIdDialog\",true)' >" + clsString.TranslateItem("ButtonAdd", "global", lsLanguage, ref loDataTableMessages) + "</div>");

            return loStringBuilder.ToString();
        }

        /// <summary>
        /// Returns the family's capture-folder rows from pe_SnapshotExclusion, mapped to id, path
        /// and root environment variable so that solutionGetHTMLSnapshotFolders can read them by
        /// those names. ExclusionValue becomes path and ExclusionRoot becomes
        /// rootenvironmentvariable.
        /// </summary>
        public static DataTable solutionGetDataSnapshotFolders(string lsClientId, string lsSolutionId, string lsConnectionString)
        {
            DataTable loDataTable = new DataTable();
            loDataTable.Columns.Add("id", typeof(Guid));
            loDataTable.Columns.Add("path", typeof(String));
            loDataTable.Columns.Add("rootenvironmentvariable", typeof(String));


            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
                loDB.Connected = true;
    

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Only rows with exclusiontype 'capturefolder' are read; other exclusion types in the
            // same table are left out.
            DataTable loDataTableData = loDB.GetDataTable("SELECT * FROM [pe_SnapshotExclusion] WHERE [FamilyId]='" + (lsSolutionId ?? "").Replace("'", "''") +"' and [exclusiontype]='capturefolder'", true);

            foreach (DataRow loDataRow in loDataTableData.Rows)
            {
                DataRow loDataRowItem = loDataTable.NewRow();
                // The id is written as text into a Guid-typed column.
                loDataRowItem["id"] = loDataRow["id"].ToString();
                loDataRowItem["rootenvironmentvariable"] = loDataRow["ExclusionRoot"].ToString();
                loDataRowItem["path"] = loDataRow["ExclusionValue"].ToString();
                loDataTable.Rows.Add(loDataRowItem);
            }

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;
            return loDataTable;
        }

        /// <summary>
        /// Renders capture folders as path and root columns with delete and edit buttons, then an
        /// add button. The delete and edit dialogs get the folder's row id. The add button sends an
        /// empty id to the same edit dialog.
        /// </summary>
        public static String solutionGetHTMLSnapshotFolders(DataTable loDataTable, string lsClientId, string lsSolutionId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loDataTranslation = new DataTable();
            DataTable loDataTableMessages = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loDataTranslation = loDataSet.Tables[0].Copy();
                    loDataTableMessages = loDataSet.Tables[1].Copy();
                }
                catch
                {
                }
            }

            StringBuilder loStringBuilder = new StringBuilder();
            String lsBackColor = "#ffffff";
            loStringBuilder.AppendLine("<table style='width: 100%; table-layout: fixed;' class='gridsearchtable'>");
            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                if (lsBackColor == "#eeeeee")
                {
                    lsBackColor = "#ffffff";
                }
                else
                {
                    lsBackColor = "#eeeeee";
                }

                loStringBuilder.AppendLine("<tr style='background-color: " + lsBackColor + "; height: 36px;'>");
                loStringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(loDataRow["path"].ToString()) + "</td>");
                loStringBuilder.AppendLine("<td>" + HttpUtility.HtmlEncode(loDataRow["rootenvironmentvariable"].ToString()) + "</td>");

                loStringBuilder.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + encodeJsonArgument(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + encodeJsonArgument(lsSolutionId) + "\\\",\\\"id\\\":\\\"" + encodeJsonArgument(loDataRow["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + encodeJsonArgument(lsLanguage) + "\\\"}\",\"solutionSnapshotFolderDeleteDialog\",true)' ><img src='" + HttpUtility.HtmlAttributeEncode(lsApplicationPath) + "/Content/images/trash.svg' title='" + clsString.TranslateItem("delete", "library", lsLanguage, ref loDataTableMessages) + "' style='width: 22px; height: 22px;' /></div></td>");
                loStringBuilder.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + encodeJsonArgument(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + encodeJsonArgument(lsSolutionId) + "\\\",\\\"id\\\":\\\"" + encodeJsonArgument(loDataRow["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + encodeJsonArgument(lsLanguage) + "\\\"}\",\"solutionSnapshotFolderDialog\",true)' ><img src='" + HttpUtility.HtmlAttributeEncode(lsApplicationPath) + "/Content/images/edit.svg' title='" + clsString.TranslateItem("edit", "global", lsLanguage, ref loDataTableMessages) + "' style='width: 22px; height: 22px;' /></div></td>");

                loStringBuilder.AppendLine("</tr>");
            }
            loStringBuilder.AppendLine("</table>");
            loStringBuilder.AppendLine("<br />");
            loStringBuilder.AppendLine("<div class='divButtonLong' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + encodeJsonArgument(lsClientId) + "\\\",\\\"familyid\\\":\\\"" + encodeJsonArgument(lsSolutionId) + "\\\",\\\"id\\\":\\\"\\\",\\\"language\\\":\\\"" + encodeJsonArgument(lsLanguage) + "\\\"}\",\"solutionSnapshotFolderDialog\",true)' >" + clsString.TranslateItem("ButtonAdd", "global", lsLanguage, ref loDataTableMessages) + "</div>");

            return loStringBuilder.ToString();
        }

        // value inside a JSON string that is itself a JavaScript string in a single-quoted attribute
        private static String encodeJsonArgument(String lsValue)
        {
            // The value is encoded twice for JavaScript because it is read twice: first as a
            // JavaScript string literal, then as the JSON inside that string. For example, a"b
            // becomes a\"b, then a\\\"b, and attribute encoding writes it as a\\\&quot;b. The
            // browser turns that back into a\\\"b, JavaScript reads it as a\"b, and JSON parsing
            // gives a"b.
            return HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(HttpUtility.JavaScriptStringEncode(lsValue)));
        }

        // value inside a JavaScript string in a single-quoted attribute
        private static String encodeJsArgument(String lsValue)
        {
            // One JavaScript pass is enough here, because the value is used directly as a
            // JavaScript string literal. For example, a"b becomes a\"b, and is written into the
            // attribute as a\&quot;b.
            return HttpUtility.HtmlAttributeEncode(HttpUtility.JavaScriptStringEncode(lsValue));
        }

    }

}
