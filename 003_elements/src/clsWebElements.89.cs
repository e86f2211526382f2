/*
 * Builds the list of editable form fields for one section of a guideline and returns it as a
 * DataTable with one row per field. Before the section switch it does the shared work: it opens
 * one database connection, loads optional translations from menu.xml, finds the guideline's
 * parent, checks whether the client has any child guidelines, and fetches directory groups and
 * categories through the Graph wrapper when an Intune tenant is configured. A single grouped
 * metadata query then pairs each field's own stored value with its parent's value. A switch on the
 * section name appends field rows, each with an option pattern, a default, a width and a tooltip.
 * Afterwards the isolation level is reset, the connection is closed, and every row is stamped with
 * base, parent id, a normalised lock flag and an inherit-check value.
 */
using WelraNex;
using Newtonsoft.Json.Linq;
using System;
using System.Data;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns an 18-column table describing the fields of the section named by lsGuidelineName
        /// for guideline lsGuidelineId. A section name that matches no case adds no rows, so the
        /// caller gets the columns but an empty row set. lsMapPath is the root for menu.xml, the
        /// Graph cache folder and the package template folder, all joined with backslashes.
        /// lsLanguage only selects translations and is never placed into SQL. lsApplicationPath is
        /// not read in this method. Null client or guideline ids become empty strings before they
        /// reach any query.
        /// </summary>
        public static DataTable guidelinesGetData(string lsClientId, string lsGuidelineId, string lsGuidelineName, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            // The connection string and the TimeOut value of 1800 are assigned before Connected is
            // set to true. Every query, command and lookup below goes through this single loDB
            // object until it is disconnected after the switch.
            clsDB loDB = new("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            // Switches this session to READ UNCOMMITTED, so the reads below do not wait on locks
            // held by writers and can see rows that are not yet committed. The matching reset to
            // READ COMMITTED comes after the switch. It is reached only when none of the code in
            // between throws past its own try blocks.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Each single quote is doubled so the id stays inside the quoted SQL string literal it
            // is joined into. For example ab'c becomes ab''c, and a null id becomes an empty
            // string. The raw, undoubled lsGuidelineId and lsClientId are still used where the
            // value goes into log text or a file path instead of SQL.
            string lsClientIdSql = (lsClientId ?? "").Replace("'", "''");
            string lsGuidelineIdSql = (lsGuidelineId ?? "").Replace("'", "''");

            // ltblTrans starts as an empty table and is passed by ref to every
            // clsString.TranslateItem call in the switch. It is replaced only when
            // content\menu.xml exists under lsMapPath and can be read. In that case the second
            // table of the loaded DataSet is copied in. Any read error is swallowed and the empty
            // table stays in place, including a file with fewer than two tables, where Tables[1]
            // throws.
            DataTable ltblTrans = new();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet ldstrans = new();
                    ldstrans.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // Copy() gives a standalone table that is detached from the temporary DataSet,
                    // and that table is what is handed on to the translation calls.
                    ltblTrans = ldstrans.Tables[1].Copy();
                }
                catch { }
            }


            // lbOnline is set again inside several cases. In the intune, appdeploy, dattormm,
            // matrix42, msixweb and sccm cases it becomes false when the client has child
            // guidelines but this guideline has no parent, and the case then adds nothing.
            bool lbOnline = true;

            // dtNewContent is the result table. Every field row has a type, a display name, its
            // own stored value, its parent's value, an option pattern, a default, a tooltip and a
            // width. Columns added without a type are strings. iRealVisibility, iInherit,
            // iRequired and iLockable are ints and stay DBNull in any row that does not set them.
            DataTable dtNewContent = new();
            // sType values used in this method are listview, checklist, string, checkbox and
            // guidelinecustomfield. A rollout wave field switches between string and listview
            // depending on whether Graph groups were found.
            dtNewContent.Columns.Add("sType");
            dtNewContent.Columns.Add("sName");
            // sValue receives this guideline's own stored value for the field, and sParentValue
            // receives the parent guideline's value. Both come from the grouped metadata table
            // ldtMeta built further down.
            dtNewContent.Columns.Add("sValue");
            dtNewContent.Columns.Add("customfield_id");
            dtNewContent.Columns.Add("base");
            // id holds the metadata name under which the field is stored, for example
            // shopdeployment. The sValue and sParentValue lookups match on this same name.
            dtNewContent.Columns.Add("id");
            // sPattern lists a listview's options, separated by |. Each option is normally
            // value:label: the part before the colon is what gets stored and the part after it is
            // the shown text. The general deployment fields add a third :image part. A few fields
            // list bare entries without a colon.
            dtNewContent.Columns.Add("sPattern");
            dtNewContent.Columns.Add("sDefaultValue");
            dtNewContent.Columns.Add("sFieldDescription");
            // width is kept as text. This method uses only 25, 50 and 100, and it leaves width
            // unset on checkbox rows.
            dtNewContent.Columns.Add("width");
            dtNewContent.Columns.Add("iRealVisibility", typeof(int));
            dtNewContent.Columns.Add("iInherit", typeof(int));
            dtNewContent.Columns.Add("iRequired", typeof(int));
            // parentid is not set inside the cases. The final loop writes the same lsParentId into
            // it for every row.
            dtNewContent.Columns.Add("parentid");
            dtNewContent.Columns.Add("iLockable", typeof(int));
            dtNewContent.Columns.Add("sParentValue");
            dtNewContent.Columns.Add("sChecked");
            // sPlaceholder is set only by some rows in the intune and fslogixmask cases and stays
            // DBNull elsewhere.
            dtNewContent.Columns.Add("sPlaceholder");

            // lbChild becomes true when any guideline of this client has a non-empty parentid,
            // meaning the client uses parent/child guidelines at all. A DBNull parentid converts
            // to an empty string and counts as no parent. Together with lsParentId, this flag
            // drives the gate in several cases.
            bool lbChild = false;
            foreach (DataRow guidelineRow in loDB.GetDataTable("select * from obk_Guideline where clientid='" + lsClientIdSql + "'", true).Rows)
            {
                if (guidelineRow["parentid"].ToString() != "")
                {
                    lbChild = true;
                }
            }
            string lsParentId = "";

            // Reads the parent of the requested guideline. If the id matches no row, lsParentId
            // stays empty and the guideline is treated as top-level. If several rows matched, the
            // last one read would win.
            foreach (DataRow guidelineRow in loDB.GetDataTable("select * from obk_Guideline where id='" + lsGuidelineIdSql + "'", true).Rows)
            {
                lsParentId = guidelineRow["parentid"].ToString();
            }
            // The parent id came from the database but is joined into the metadata query below, so
            // its quotes are doubled the same way as the incoming ids.
            string lsParentIdSql = lsParentId.Replace("'", "''");

            // One clsReport instance supplies the option lists for deployment formats, package
            // file formats and download names, which are used in the general, naming, intune and
            // matrix42 cases.
            clsReport loReport = new("");

            string lsIntuneTenant = "";
            // Loads the client's general settings and keeps the svalue of the row whose sname is
            // IntuneTenant; with several matches the last one wins. An empty result leaves
            // lsIntuneTenant empty, and then every Graph call further down is skipped.
            foreach (DataRow discoveryRow in loDB.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + lsClientIdSql + "'", true).Select("sname='IntuneTenant'"))
            {
                lsIntuneTenant = discoveryRow["svalue"].ToString();
            }


            string lsIntuneAdminUnit = "";
            // Scans the metadata of every guideline that belongs to this client, not only the
            // requested one, for the shopintuneadminunit entry, and the last matching row wins.
            // The name is lowercased before the comparison, so stored names in any case match. The
            // admin unit found here scopes the Graph group lookup below.
            foreach (DataRow metaRow in loDB.GetDataTable("select * from obk_GuidelineMeta join obk_Guideline on obk_Guideline.Id=obk_GuidelineMeta.GuidelineId where ClientId='" + lsClientIdSql + "'", true).Rows)
            {
                switch (metaRow["name"].ToString().ToLower())
                {
                    case "shopintuneadminunit":
                        lsIntuneAdminUnit = metaRow["value"].ToString();
                        break;
                    case "shopintuneadminunitalt":
                        metaRow["value"].ToString();
                        break;
                }
            }



            // Both tables start empty, so the rollout and intune cases can test Rows.Count and
            // build empty option lists when no tenant is configured or the Graph calls fail.
            DataTable dtCategories = new();
            DataTable dtAzureADGroups = new();

            // The Graph work runs whenever a tenant is configured, whatever section was requested.
            // Only the rollout case reads the groups and only the two intune section names read
            // the categories.
            if (lsIntuneTenant != "")
            {
                clsMSGraphAPI loGraph = new();
                // Two separate wrapper instances are created. The cache instance calls
                // getAccessTokens with false, and the working instance later calls it with true.
                // Both point at the per-client graphcache folder under FentatiaData\clients.
                clsMSGraphAPI loGraphCache = new();
                writeToLogFile("getting access token for " + lsIntuneTenant, ClueLogLevel._2_INFO);
                try
                {
                    // This first token call sits in its own try, so a failure here is swallowed
                    // and the second token attempt below still runs.
                    loGraphCache.getAccessTokens(lsIntuneTenant, lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache", false);
                }
                catch { }
                try
                {
                    // A new instance replaces the one created above before the token call with
                    // true. All group and category calls use this fresh instance.
                    loGraph = new();
                    writeToLogFile("getting access token for " + lsIntuneTenant, ClueLogLevel._2_INFO);
                    loGraph.getAccessTokens(lsIntuneTenant, lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache", true);
                    writeToLogFile("token is " + lsIntuneTenant, ClueLogLevel._2_INFO);
                    // The group lookup passes the admin unit found in the client-wide metadata
                    // scan. If the first call returns no rows, the identical call is made once
                    // more, and an exception from that retry is swallowed so the table stays
                    // empty.
                    dtAzureADGroups = loGraph.getGroup("", true, lsIntuneAdminUnit, false);
                    if (dtAzureADGroups.Rows.Count == 0)
                    {
                        try
                        {
                            dtAzureADGroups = loGraph.getGroup("", true, lsIntuneAdminUnit, false);
                        }
                        catch { }
                    }
                    // Categories are fetched in their own try, so a failure here keeps any groups
                    // already loaded. A failure earlier in the outer try, for example in
                    // getAccessTokens, skips both calls and leaves both tables empty.
                    try
                    {
                        dtCategories = loGraph.getCategories(false);
                    }
                    catch { }
                }
                catch { }
                // The working Graph instance is released once groups and categories have been
                // read. Nothing after this point calls Graph.
                loGraph = null;
            }
            string lsSelect = "";
            // Builds the one metadata query that all the cases read from. It returns one row per
            // distinct meta name with four columns: name; value, the requested guideline's value;
            // parentvalue, the parent's value; and sChecked, the value stored under the name
            // prefixed with inh. The two branches differ only in the parent parts.
            if (lsParentId != "")
            {
                lsSelect += "select [name], ";
                // Correlated subquery: for each grouped name it takes one value of that name from
                // the requested guideline. top(1) has no ORDER BY, so the row chosen is not
                // defined when a name is stored twice. A name that exists only on the parent
                // yields NULL here.
                lsSelect += "(select top(1) [value] from obk_GuidelineMeta parentmeta where parentmeta.guidelineid='" + lsGuidelineIdSql + "' and obk_GuidelineMeta.Name=parentmeta.Name) [value], ";
                // The same lookup against the parent guideline gives the value a field would
                // inherit. A name that exists only on the child yields NULL, and the cases turn
                // that into an empty string through ToString().
                lsSelect += "(select top(1) [value] from obk_GuidelineMeta parentmeta where parentmeta.guidelineid='" + lsParentIdSql + "' and obk_GuidelineMeta.Name=parentmeta.Name) [parentvalue], ";
                // sChecked holds the companion meta row whose name is inh plus the field name, for
                // example inhshopwave0 for shopwave0. It is taken from the requested guideline
                // only.
                lsSelect += "(select top(1) [value] from obk_GuidelineMeta checkedmeta where checkedmeta.guidelineid='" + lsGuidelineIdSql + "' and checkedmeta.Name= 'inh' + obk_GuidelineMeta.name) [sChecked] ";
                // Names from both the child and the parent are collected. A field set only on the
                // parent therefore still gets a row in ldtMeta, with an empty own value but a
                // filled parentvalue.
                lsSelect += "from obk_GuidelineMeta where guidelineid='" + lsGuidelineIdSql + "' or GuidelineId='" + lsParentIdSql + "' ";
                // Grouping by name makes each name appear once, so every Select lookup in the
                // cases finds at most one row for a field id.
                lsSelect += "group by [name]";
            }
            else
            {
                lsSelect += "select [name], ";
                lsSelect += "(select top(1) [value] from obk_GuidelineMeta parentmeta where parentmeta.guidelineid='" + lsGuidelineIdSql + "' and obk_GuidelineMeta.Name=parentmeta.Name) [value], ";
                // Without a parent, parentvalue is the constant empty string. The column still
                // exists, so every sParentValue lookup yields an empty string instead of throwing.
                lsSelect += "'' [parentvalue], ";
                lsSelect += "(select top(1) [value] from obk_GuidelineMeta checkedmeta where checkedmeta.guidelineid='" + lsGuidelineIdSql + "' and checkedmeta.Name= 'inh' + obk_GuidelineMeta.name) [sChecked] ";
                // Only the requested guideline's names are collected here.
                lsSelect += "from obk_GuidelineMeta where guidelineid='" + lsGuidelineIdSql + "' ";
                lsSelect += "group by [name]";
            }

            // The full SQL text, including the guideline ids, is written to the log at info level.
            writeToLogFile(lsSelect, ClueLogLevel._2_INFO);

            // ldtMeta is the in-memory lookup that every case queries with Select("name='...'")
            // and then element [0]. When the name is missing the result array is empty, the
            // indexing throws, and the surrounding empty catch leaves sValue or sParentValue as
            // DBNull.
            DataTable ldtMeta = loDB.GetDataTable(lsSelect, true);



            // lsDeployment takes the shopdeployment value of the requested guideline, with the
            // last row winning, and is only written to the log. The general case reads its value
            // again from ldtMeta.
            string lsDeployment = "";
            foreach (DataRow metaRow in loDB.GetDataTable("select * from obk_GuidelineMeta where guidelineid='" + lsGuidelineIdSql + "' AND Name='shopdeployment'", true).Rows)
            {
                lsDeployment = metaRow["Value"].ToString();
            }

            writeToLogFile("deployment is " + lsDeployment, ClueLogLevel._2_INFO);

            // drNewRow and lsPattern are reused by every case. Each field starts from a fresh
            // NewRow(), and only Rows.Add puts it into the result. A row that is created but never
            // added leaves no trace in the returned table.
            DataRow drNewRow = dtNewContent.NewRow();
            string lsPattern = "";
            // The section name is matched exactly and case-sensitively and decides which fields
            // are emitted. A name that is not listed falls through with no rows added.
            switch (lsGuidelineName)
            {
                case "general":
                    lbOnline = true;
                    if (!lbOnline)
                        break;

                    // The deployment choice is the first general field. Its label and tooltip are
                    // translation keys from the publicshop group, and its default stored value is
                    // sccm.
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = clsString.TranslateItem("lblTitleDeployment", "publicshop", lsLanguage, ref ltblTrans); drNewRow["id"] = "shopdeployment";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopdeployment'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopdeployment'")[0]["parentvalue"].ToString(); } catch { }
                    lsPattern = "";
                    // Builds the options from the client's deployment formats, with the last
                    // argument false; the AddOn field below passes true. Each row becomes
                    // value:name, or value:name:image when an image is set, followed by |. For
                    // example (sccm, SCCM, img/sccm.png) and (intune, Intune, no image) give
                    // sccm:SCCM:sccm.png|intune:Intune| before the trailing pipe is removed.
                    foreach (DataRow row in loReport.GetShopDeploymentFormats(lsClientId, ref ltblTrans, lsLanguage, false).Rows)
                    {
                        string lsImage = "";
                        // An empty or DBNull image leaves lsImage empty, and the option then gets
                        // only the two value:name parts.
                        if (row["image"].ToString() != "")
                        {
                            lsImage = row["image"].ToString();
                            if (lsImage.Contains("/"))
                            {
                                // Keeps only the text after the last slash. img/formats/sccm.png
                                // becomes sccm.png, and a value without a slash is kept whole.
                                lsImage = lsImage.Split(Convert.ToChar("/"))[lsImage.Split(Convert.ToChar("/")).Length - 1];
                            }
                        }
                        if (lsImage != "")
                        {
                            lsPattern += row["value"].ToString() + ":" + row["name"].ToString() + ":" + lsImage + "|";
                        }
                        else
                        {
                            lsPattern += row["value"].ToString() + ":" + row["name"].ToString() + "|";
                        }
                    }
                    // Removes the single separator left after the last option. An empty list stays
                    // empty because EndsWith is false.
                    if (lsPattern.EndsWith("|")) { lsPattern = lsPattern.Substring(0, lsPattern.Length - 1); }
                    // iInherit 0 and iLockable 0 are set explicitly. Because iLockable is 0, the
                    // final loop keeps it at 0 instead of raising it to 1.
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "sccm"; drNewRow["sFieldDescription"] = clsString.TranslateItem("tooltipDeployment", "publicshop", lsLanguage, ref ltblTrans); drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    // The AddOn checklist is stored under shopdeploymentalternate. It reuses the
                    // deployment label key with an AddOn suffix and the same tooltip key, and its
                    // default is empty.
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "checklist"; drNewRow["sName"] = clsString.TranslateItem("lblTitleDeployment", "publicshop", lsLanguage, ref ltblTrans) + " AddOn"; drNewRow["id"] = "shopdeploymentalternate";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopdeploymentalternate'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopdeploymentalternate'")[0]["parentvalue"].ToString(); } catch { }
                    lsPattern = "";
                    // Same pattern building as for the main deployment field, but the formats are
                    // fetched with true, so this list can hold different entries.
                    foreach (DataRow row in loReport.GetShopDeploymentFormats(lsClientId, ref ltblTrans, lsLanguage, true).Rows)
                    {
                        string lsImage = "";
                        if (row["image"].ToString() != "")
                        {
                            lsImage = row["image"].ToString();
                            if (lsImage.Contains("/"))
                            {
                                lsImage = lsImage.Split(Convert.ToChar("/"))[lsImage.Split(Convert.ToChar("/")).Length - 1];
                            }
                        }
                        if (lsImage != "")
                        {
                            lsPattern += row["value"].ToString() + ":" + row["name"].ToString() + ":" + lsImage + "|";
                        }
                        else
                        {
                            lsPattern += row["value"].ToString() + ":" + row["name"].ToString() + "|";
                        }
                    }
                    if (lsPattern.EndsWith("|")) { lsPattern = lsPattern.Substring(0, lsPattern.Length - 1); }
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = clsString.TranslateItem("tooltipDeployment", "publicshop", lsLanguage, ref ltblTrans); drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = clsString.TranslateItem("lblTitlePackageFormat", "publicshop", lsLanguage, ref ltblTrans) + " AddOn"; drNewRow["id"] = "shoppackageformat";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoppackageformat'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoppackageformat'")[0]["parentvalue"].ToString(); } catch { }
                    lsPattern = "";
                    // Package file formats become plain value:name pairs with no image part; an
                    // empty client id is passed to the report call.
                    foreach (DataRow row in loReport.GetShopPackageFileFormats("", ref ltblTrans, lsLanguage).Rows)
                    {
                        lsPattern += row["value"].ToString() + ":" + row["name"].ToString() + "|";
                    }
                    if (lsPattern.EndsWith("|")) { lsPattern = lsPattern.Substring(0, lsPattern.Length - 1); }
                    // The package format field defaults to empty and takes its tooltip from the
                    // tooltipPackageFormat translation.
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = clsString.TranslateItem("tooltipPackageFormat", "publicshop", lsLanguage, ref ltblTrans); drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "checklist"; drNewRow["sName"] = "Paketformat"; drNewRow["id"] = "shoppackagerawformat";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoppackagerawformat'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoppackagerawformat'")[0]["parentvalue"].ToString(); } catch { }
                    // A fixed list of five package kinds. Only the labels are translated, so the
                    // stored values shoplegacy, shopappv, shopmsix, shopmacos and shopother are
                    // the same in every language.
                    lsPattern = "shoplegacy:" + clsString.TranslateItem("packagetypelegacy", "global", lsLanguage, ref ltblTrans) + "|shopappv:" + clsString.TranslateItem("packagetypeappv", "global", lsLanguage, ref ltblTrans) + "|shopmsix:" + clsString.TranslateItem("packagetypemsix", "global", lsLanguage, ref ltblTrans) + "|shopmacos:" + clsString.TranslateItem("packagetypemacos", "global", lsLanguage, ref ltblTrans) + "|shopother:" + clsString.TranslateItem("packagetypeother", "global", lsLanguage, ref ltblTrans);
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = clsString.TranslateItem("tooltipDeployment", "publicshop", lsLanguage, ref ltblTrans); drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    break;

                // Settings fields use literal English labels and tooltips. Only the enabled and
                // disabled option labels go through translation.
                case "settings":
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Offene Prozesse"; drNewRow["id"] = "shopprocess";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopprocess'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopprocess'")[0]["parentvalue"].ToString(); } catch { }
                    // Diagnostic dump: every metadata row except the one named
                    // shopdownloadpassword has each column logged as [column]:value, so a row with
                    // four columns produces four log lines. Only that exact name is skipped; other
                    // rows are logged with their values.
                    foreach (DataRow row in ldtMeta.Rows)
                    {
                        if (row["name"].ToString() == "shopdownloadpassword") continue;
                        foreach (DataColumn col in ldtMeta.Columns)
                        {
                            writeToLogFile("[" + col.ColumnName + "]:" + row[col.ColumnName]?.ToString(), ClueLogLevel._2_INFO);
                        }
                    }
                    // The resolved own and parent process values are logged. A missing value logs
                    // as an empty string because DBNull.ToString() is empty.
                    writeToLogFile("guidelinesgetdata shopprocess child  " + drNewRow["sValue"].ToString(), ClueLogLevel._2_INFO);
                    writeToLogFile("guidelinesgetdata shopprocess parent " + drNewRow["sParentValue"].ToString(), ClueLogLevel._2_INFO);


                    // These three entries have no value:label colon, so each entry serves as both
                    // stored value and label.
                    lsPattern = "Kill Processes|Ask User|Abort";
                    // shopprocess is flagged iInherit 1, unlike the other settings fields here,
                    // which use 0.
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "Kill processes"; drNewRow["sFieldDescription"] = "Kill processes (Default): Kill open processes without asking the user, Ask User: Ask user to kill the process, Abort: Exit the installation."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Silent Processes"; drNewRow["id"] = "shopsilentprocess";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsilentprocess'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopsilentprocess'")[0]["parentvalue"].ToString(); } catch { }
                    // This is the enabled/disabled pattern used throughout the method. The stored
                    // values are always the words enabled and disabled, and only the labels after
                    // the colons are translated from the global group. Silent processes default to
                    // enabled.
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans); drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = "True: All processes are started completely silent, False: Some Dialogs may appear to show the progress of the installation."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Force Reinstall"; drNewRow["id"] = "shopreinstall";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopreinstall'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopreinstall'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans); drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = "Enabled: Before installating the software, the uninstall is executed to force the program to be removed before installation, Disabled (Default) No uninstall is forced during installation."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Break if process has failed"; drNewRow["id"] = "breakifprocessfail";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='breakifprocessfail'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='breakifprocessfail'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans); drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = "Enabled: Break if Exitcode of process is not 0, Disabled (Default): Continue on errors."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Repair"; drNewRow["id"] = "shoprepair";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoprepair'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoprepair'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans); drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = "Enabled (Default): Repair section is available, Disabled: Repair section is removed from the package."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Enable Checksums"; drNewRow["id"] = "shopchecksum";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopchecksum'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopchecksum'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans); drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = "Enabled (Default): Prevent installation if checksum is not valid, Disabled: Ignore checksums."; dtNewContent.Rows.Add(drNewRow);


                    break;

                // Rollout adds six wave fields, shopwave0 to shopwave4 and shopwaveall. All six
                // share one option list built from the Graph groups loaded before the switch.
                case "rollout":
                    string lsWaves = "";
                    if (dtAzureADGroups.Rows.Count > 0)
                    {
                        // Groups are sorted by displayName ascending, and each becomes
                        // id:displayname followed by |. For example (g2, Beta) and (g1, Alpha)
                        // give g1:Alpha|g2:Beta once the trailing pipe is cut. With no tenant or
                        // no groups, the list stays empty.
                        foreach (DataRow groupRow in dtAzureADGroups.Select("", "displayName asc"))
                        {
                            lsWaves += groupRow["id"]?.ToString() + ":" + groupRow["displayname"].ToString() + "|";
                        }
                    }

                    if (lsWaves.EndsWith("|"))
                    {
                        lsWaves = lsWaves.Substring(0, lsWaves.Length - 1);
                    }
                    drNewRow = dtNewContent.NewRow();
                    // With no group list the field becomes a free-text string, so a group id can
                    // still be typed in. With groups it becomes a listview over lsWaves. Each wave
                    // row repeats this same test.
                    if (lsWaves == "")
                    {
                        drNewRow["sType"] = "string";
                    }
                    else
                    {
                        drNewRow["sType"] = "listview";
                    }
                    // Wave 0 is labelled Available, while waves 1 to 4 are labelled Required. Each
                    // field id is shopwave followed by its number.
                    drNewRow["sName"] = "Available Wave 0";
                    drNewRow["id"] = "shopwave0";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopwave0'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopwave0'")[0]["parentvalue"].ToString(); } catch { }
                    // All six wave rows receive the identical lsWaves string as their pattern.
                    drNewRow["sPattern"] = lsWaves;
                    drNewRow["width"] = "100";
                    drNewRow["iRealVisibility"] = 1;
                    // Every wave field is flagged iInherit 1 and carries the literal default text
                    // Azure Group Id.
                    drNewRow["iInherit"] = 1;
                    drNewRow["sDefaultValue"] = "Azure Group Id";
                    drNewRow["sFieldDescription"] = "Azure Group for Wave 0.";
                    dtNewContent.Rows.Add(drNewRow);
                    drNewRow = dtNewContent.NewRow();
                    if (lsWaves == "")
                    {
                        drNewRow["sType"] = "string";
                    }
                    else
                    {
                        drNewRow["sType"] = "listview";
                    }
                    drNewRow["sName"] = "Required Wave 1";
                    drNewRow["id"] = "shopwave1";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopwave1'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopwave1'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = lsWaves;
                    drNewRow["width"] = "100";
                    drNewRow["iRealVisibility"] = 1;
                    drNewRow["iInherit"] = 1;
                    drNewRow["sDefaultValue"] = "Azure Group Id";
                    drNewRow["sFieldDescription"] = "Azure Group for Wave 1.";
                    dtNewContent.Rows.Add(drNewRow);
                    drNewRow = dtNewContent.NewRow();
                    if (lsWaves == "")
                    {
                        drNewRow["sType"] = "string";
                    }
                    else
                    {
                        drNewRow["sType"] = "listview";
                    }
                    drNewRow["sName"] = "Required Wave 2";
                    drNewRow["id"] = "shopwave2";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopwave2'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopwave2'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = lsWaves;
                    drNewRow["width"] = "100";
                    drNewRow["iRealVisibility"] = 1;
                    drNewRow["iInherit"] = 1;
                    drNewRow["sDefaultValue"] = "Azure Group Id";
                    drNewRow["sFieldDescription"] = "Azure Group for Wave 2.";
                    dtNewContent.Rows.Add(drNewRow);
                    drNewRow = dtNewContent.NewRow();
                    if (lsWaves == "")
                    {
                        drNewRow["sType"] = "string";
                    }
                    else
                    {
                        drNewRow["sType"] = "listview";
                    }
                    drNewRow["sName"] = "Required Wave 3";
                    drNewRow["id"] = "shopwave3";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopwave3'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopwave3'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = lsWaves; drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "Azure Group Id"; drNewRow["sFieldDescription"] = "Azure Group for Wave 3."; dtNewContent.Rows.Add(drNewRow);
                    // Same construction as the earlier wave rows, written on fewer lines.
                    drNewRow = dtNewContent.NewRow(); if (lsWaves == "") { drNewRow["sType"] = "string"; } else { drNewRow["sType"] = "listview"; }
                    drNewRow["sName"] = "Required Wave 4";
                    drNewRow["id"] = "shopwave4";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopwave4'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopwave4'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = lsWaves; drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "Azure Group Id"; drNewRow["sFieldDescription"] = "Azure Group for Wave 4."; dtNewContent.Rows.Add(drNewRow);
                    drNewRow = dtNewContent.NewRow(); if (lsWaves == "") { drNewRow["sType"] = "string"; } else { drNewRow["sType"] = "listview"; }
                    // The sixth rollout field, shopwaveall, uses the same group list as the
                    // numbered waves.
                    drNewRow["sName"] = "All required devices";
                    drNewRow["id"] = "shopwaveall";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopwaveall'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopwaveall'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = lsWaves; drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "Azure Group Id"; drNewRow["sFieldDescription"] = "Azure Group for all devices."; dtNewContent.Rows.Add(drNewRow);
                    break;

                // User-part fields: Active Setup mode and type, several force toggles, and server
                // user mode. The Active Setup and server user mode fields are flagged iInherit 1,
                // the force toggles 0.
                case "userpart":
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Active Setup";
                    drNewRow["id"] = "shopactivesetup";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopactivesetup'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopactivesetup'")[0]["parentvalue"].ToString(); } catch { }
                    // Stored values are script kinds (VBScript, Powershell and their Shortcut
                    // variants) plus disabled. Only the disabled label is translated.
                    drNewRow["sPattern"] = "VBScript:VBScript|Powershell:Powershell|VBScriptShortcut:VBScript as Shortcut (Experimental)||PowershellShortcut:Powershell as Shortcut (Experimental)|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "VBScript"; drNewRow["sFieldDescription"] = "VBScript (Default): User settings require a relogin and are executed with ActiveSetup.vbs during the next logon. Powershell: User settings require a relogin and are executed with ActiveSetup.ps1 during the next logon. Disabled: User Settings are removed from the package."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Active Setup Type";
                    drNewRow["id"] = "shopactivesetuptype";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopactivesetuptype'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopactivesetuptype'")[0]["parentvalue"].ToString(); } catch { }
                    // Two fixed choices, classic and advanced, each with a literal English label.
                    drNewRow["sPattern"] = "classic:Active Setup Classic|advanced:Active Setup Advanced";
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "VBScript"; drNewRow["sFieldDescription"] = "Activ Setup Classic: Use the Microsoft Active Setup, Active Setup Advanced: Use the Active Setup Advanced."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Force User Repair during Startup";
                    drNewRow["id"] = "shopforceuserrepair";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopforceuserrepair'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopforceuserrepair'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = "Force a user repair during startup for MSI-Packages that contain user settings."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Force User Data Removal during Uninstall";
                    drNewRow["id"] = "shopforceuseruninstall";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopforceuseruninstall'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopforceuseruninstall'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "disable"; drNewRow["sFieldDescription"] = "Force all user data to be removed during uninstall. Not recommended, use at own risk."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Force User Data Removal during Repair";
                    drNewRow["id"] = "shopforceuserrepair";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopforceuserrepair'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopforceuserrepair'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "disable"; drNewRow["sFieldDescription"] = "Force all user data to be repaired during repair. Not recommended, use at own risk."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Server Usermode";
                    drNewRow["id"] = "shopserverusermode";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopserverusermode'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopserverusermode'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = "Required for server installation only: Enabled: During the installation, he server mode that captures user settings is enabled. Disabled (Default): No user mode is activted on the server."; dtNewContent.Rows.Add(drNewRow);
                    break;

                // Dialog fields for process-close timeout, timeout outcome, close on uninstall and
                // success message. All four are flagged iInherit 1.
                case "dialog":
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Process Close Timeout";
                    drNewRow["id"] = "shopprocessclosetimeout";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopprocessclosetimeout'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopprocessclosetimeout'")[0]["parentvalue"].ToString(); } catch { }
                    // Stored values are minute counts written as text (5, 10, 20, 30), plus 0 for
                    // the translated disabled label. The default 30 is one of these values.
                    drNewRow["sPattern"] = "5:5 Minutes|10:10 Minutes|20:20 Minutes|30:30 Minutes|0:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "30"; drNewRow["sFieldDescription"] = "How long should the dialog wait for the user?"; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Process Close Timeout Exit";
                    drNewRow["id"] = "shopprocessclosetimeoutexit";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopprocessclosetimeoutexit'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopprocessclosetimeoutexit'")[0]["parentvalue"].ToString(); } catch { }
                    // Stored values 10 and 20 are labelled with the translated OK and Cancel
                    // button texts, so the default 10 corresponds to OK.
                    drNewRow["sPattern"] = "10:" + clsString.TranslateItem("ButtonOK", "global", lsLanguage, ref ltblTrans) + "|20:" + clsString.TranslateItem("ButtonCancel", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "10"; drNewRow["sFieldDescription"] = "Should we cancel or confirm after timeout?"; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Process Close on Uninstall";
                    drNewRow["id"] = "shopprocesscloseuninstall";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopprocesscloseuninstall'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopprocesscloseuninstall'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = "Should a process message be shown during uninstall?"; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Success Message";
                    drNewRow["id"] = "shopsuccessinfo";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsuccessinfo'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopsuccessinfo'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = "Should a success message be added at the end?"; dtNewContent.Rows.Add(drNewRow);
                    break;

                // Naming fields: download name, app description language, custom name, internal id
                // mask, blank-space handling, internal path, extra folders and encryption
                // password.
                case "naming":
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Download Name";
                    drNewRow["id"] = "shopdownloadname";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopdownloadname'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopdownloadname'")[0]["parentvalue"].ToString(); } catch { }
                    lsPattern = "";
                    // Options come from clsReport.GetShopDownloadNames as value:name pairs. The
                    // same source feeds the intune naming and matrix42 software title fields.
                    foreach (DataRow row in loReport.GetShopDownloadNames().Rows)
                    {
                        lsPattern += row["value"].ToString() + ":" + row["name"].ToString() + "|";
                    }
                    if (lsPattern.EndsWith("|")) { lsPattern = lsPattern.Substring(0, lsPattern.Length - 1); }
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Description of App";
                    drNewRow["id"] = "shopappdescription";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopappdescription'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopappdescription'")[0]["parentvalue"].ToString(); } catch { }
                    lsPattern = "nodescription:No description|english:English|german:German|french:French|italian:Italian|spanish:Spanish";
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "english"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    // The custom download name is free text. Only its own value is looked up and
                    // no parent value is read, so sParentValue stays DBNull for this row.
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Custom Download Name";
                    drNewRow["id"] = "shopdownloadnamecustom";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopdownloadnamecustom'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "Choose your own download name, like %Manufacturer%_%Product%_%Version%_%ReleaseName%_v%Internal%"; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Internal Id";
                    drNewRow["id"] = "shopinternalidpattern";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopinternalidpattern'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopinternalidpattern'")[0]["parentvalue"].ToString(); } catch { }
                    // The stored value is the zero mask itself, from 0 up to eight zeros, or free.
                    // Each label repeats its value.
                    drNewRow["sPattern"] = "free:Free|0:0|00:00|000:000|0000:0000|00000:00000|000000:000000|0000000:0000000|00000000:00000000";
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "If you use an internal id for your naming, please chose how many digits there are"; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Blank spaces within fields";
                    drNewRow["id"] = "shopblankspaces";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopblankspaces'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopblankspaces'")[0]["parentvalue"].ToString(); } catch { }
                    // Six stored choices: space, underscore and remove, each also in a
                    // folders-only variant. The labels show the resulting character in brackets.
                    drNewRow["sPattern"] = "space:Space ( )|underscore:Underscore (_)|remove:Remove ()|spacefonly:Space ( ) Folders only|underscorefonly:Underscore (_) Folders only|removefonly:Remove () Folders only";
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "What happens if there is an blank space in the Manufacturer or Product."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Internal Path";
                    drNewRow["id"] = "shopinternalpath";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopinternalpath'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopinternalpath'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "";
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "Should the package files be added in a internal folder."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Additional Folders";
                    drNewRow["id"] = "shopadditionalfolders";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopadditionalfolders'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopadditionalfolders'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "";
                    // The additional-folders value is a single free string. Its tooltip tells the
                    // user to separate several folders with |.
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "Those folders get created if not exists, add multiple values splitted with pipe (|)."; dtNewContent.Rows.Add(drNewRow);


                    // The encryption password comes back in sValue and sParentValue like any other
                    // field. The logging loops in the settings, dattormm and matrix42 cases skip
                    // the row named shopdownloadpassword.
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Encryption Password";
                    drNewRow["id"] = "shopdownloadpassword";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopdownloadpassword'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopdownloadpassword'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);
                    break;

                // Logging fields. The first label and tooltip are translated from the guideline
                // group; the others are literal English.
                case "logging":
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = clsString.TranslateItem("categorylogfoldertitle", "guideline", lsLanguage, ref ltblTrans);
                    drNewRow["id"] = "shoplog";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoplog'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoplog'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = clsString.TranslateItem("categorylogfoldertooltip", "guideline", lsLanguage, ref ltblTrans); dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Deploy Install Log Folder";
                    drNewRow["id"] = "shopdeploylog";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopdeploylog'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopdeploylog'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "General Log Files Folder";
                    drNewRow["id"] = "shoploggeneral";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoploggeneral'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoploggeneral'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Script Install Log Name";
                    drNewRow["id"] = "shoplogscriptname";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoplogscriptname'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoplogscriptname'")[0]["parentvalue"].ToString(); } catch { }
                    // The four log-name fields use two bare entries, default and custom*, without
                    // value:label pairs, and all four default to default.
                    drNewRow["sPattern"] = "default|custom*"; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "default"; drNewRow["sFieldDescription"] = "Embed (Default): Add necessary C Runtimes to the package, Separate Download: Dont add the C runtimes to the package."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Script Uninstall Log Name";
                    drNewRow["id"] = "shoplogscriptnameuninstall";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoplogscriptnameuninstall'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoplogscriptnameuninstall'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "default|custom*"; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "default"; drNewRow["sFieldDescription"] = "Embed (Default): Add necessary C Runtimes to the package, Separate Download: Dont add the C runtimes to the package."; dtNewContent.Rows.Add(drNewRow);
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Application Log Name";
                    drNewRow["id"] = "shoplogexename";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoplogexename'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoplogexename'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "default|custom*"; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "default"; drNewRow["sFieldDescription"] = "Embed (Default): Add necessary C Runtimes to the package, Separate Download: Dont add the C runtimes to the package."; dtNewContent.Rows.Add(drNewRow);
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Application Uninstall Log Name";
                    drNewRow["id"] = "shoplogexenameuninstall";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoplogexenameuninstall'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoplogexenameuninstall'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "default|custom*"; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "default"; drNewRow["sFieldDescription"] = "Embed (Default): Add necessary C Runtimes to the package, Separate Download: Dont add the C runtimes to the package."; dtNewContent.Rows.Add(drNewRow);
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Split Install/Uninstall";
                    drNewRow["id"] = "shoplogexesplit";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoplogexesplit'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoplogexesplit'")[0]["parentvalue"].ToString(); } catch { }
                    // The split fields store true or false instead of enabled or disabled. Only
                    // their labels are translated.
                    drNewRow["sPattern"] = "true:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|false:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans); drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = "VBScript (Default): User settings require a relogin and are executed with ActiveSetup.vbs during the next logon. Powershell: User settings require a relogin and are executed with ActiveSetup.ps1 during the next logon. Disabled: User Settings are removed from the package."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Split Script Install/Uninstall";
                    drNewRow["id"] = "shoplogscriptsplit";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoplogscriptsplit'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoplogscriptsplit'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "true:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|false:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans); drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = "VBScript (Default): User settings require a relogin and are executed with ActiveSetup.vbs during the next logon. Powershell: User settings require a relogin and are executed with ActiveSetup.ps1 during the next logon. Disabled: User Settings are removed from the package."; dtNewContent.Rows.Add(drNewRow);

                    break;
                // The prerequisites field is enabled by default and flagged iInherit 1.
                case "dependencies":
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Embed Prerequisites";
                    drNewRow["id"] = "shopprereq";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopprereq'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopprereq'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50";
                    drNewRow["iRealVisibility"] = 1;
                    drNewRow["iInherit"] = 1;
                    drNewRow["sDefaultValue"] = "enabled";
                    drNewRow["sFieldDescription"] = "Embed (Default): Add necessary C Runtimes to the package, Separate Download: Dont add the C runtimes to the package.";
                    dtNewContent.Rows.Add(drNewRow);

                    break;
                // The ClickOnce download permission is disabled by default and flagged iInherit 0.
                case "clickonce":
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Allow Clickonce Download";
                    drNewRow["id"] = "shopclickonce";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopclickonce'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopclickonce'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50";
                    drNewRow["iRealVisibility"] = 1;
                    drNewRow["iInherit"] = 0;
                    drNewRow["sDefaultValue"] = "disabled";
                    drNewRow["sFieldDescription"] = "Allow ClickOnce download.";
                    dtNewContent.Rows.Add(drNewRow);

                    break;
                // Branding fields: a use-branding switch, a root key, internal-number and
                // always-write switches, then thirteen free-text key slots.
                case "branding":
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Use Branding Key";
                    drNewRow["id"] = "shopusebranding";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopusebranding'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopusebranding'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans); drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Branding Root Key";
                    drNewRow["id"] = "shopbrandingrootkey";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopbrandingrootkey'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopbrandingrootkey'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Use Internal Number";
                    drNewRow["id"] = "shopuseinternalnumber";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopuseinternalnumber'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopuseinternalnumber'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Always write branding Key";
                    drNewRow["id"] = "shopalwayswritebranding";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopalwayswritebranding'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopalwayswritebranding'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Branding Key 0";
                    drNewRow["id"] = "shopbrandingkey0";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopbrandingkey0'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopbrandingkey0'")[0]["parentvalue"].ToString(); } catch { }
                    // Each key slot is a string whose tooltip gives the expected keyname|keyvalue
                    // form. No sDefaultValue is set, so it stays DBNull for these slots.
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sFieldDescription"] = "keyname|keyvalue"; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Branding Key 1";
                    drNewRow["id"] = "shopbrandingkey1";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopbrandingkey1'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopbrandingkey1'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sFieldDescription"] = "keyname|keyvalue"; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Branding Key 2";
                    drNewRow["id"] = "shopbrandingkey2";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopbrandingkey2'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopbrandingkey2'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sFieldDescription"] = "keyname|keyvalue"; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Branding Key 3";
                    drNewRow["id"] = "shopbrandingkey3";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopbrandingkey3'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopbrandingkey3'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sFieldDescription"] = "keyname|keyvalue"; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Branding Key 4";
                    drNewRow["id"] = "shopbrandingkey4";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopbrandingkey4'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopbrandingkey4'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sFieldDescription"] = "keyname|keyvalue"; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Branding Key 5";
                    drNewRow["id"] = "shopbrandingkey5";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopbrandingkey5'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopbrandingkey5'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sFieldDescription"] = "keyname|keyvalue"; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Branding Key 6";
                    drNewRow["id"] = "shopbrandingkey6";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopbrandingkey6'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopbrandingkey6'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sFieldDescription"] = "keyname|keyvalue"; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Branding Key 7";
                    drNewRow["id"] = "shopbrandingkey7";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopbrandingkey7'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopbrandingkey7'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sFieldDescription"] = "keyname|keyvalue"; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Branding Key 8";
                    drNewRow["id"] = "shopbrandingkey8";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopbrandingkey8'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopbrandingkey8'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sFieldDescription"] = "keyname|keyvalue"; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Branding Key 9";
                    drNewRow["id"] = "shopbrandingkey9";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopbrandingkey9'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopbrandingkey9'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sFieldDescription"] = "keyname|keyvalue"; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Branding Key 10";
                    // From here the slot ids use letter suffixes. Branding Key 10 to 12 are stored
                    // as shopbrandingkeya, shopbrandingkeyb and shopbrandingkeyc, so the label
                    // number and the id suffix differ.
                    drNewRow["id"] = "shopbrandingkeya";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopbrandingkeya'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopbrandingkeya'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sFieldDescription"] = "keyname|keyvalue"; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Branding Key 11";
                    drNewRow["id"] = "shopbrandingkeyb";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopbrandingkeyb'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopbrandingkeyb'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sFieldDescription"] = "keyname|keyvalue"; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Branding Key 12";
                    drNewRow["id"] = "shopbrandingkeyc";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopbrandingkeyc'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopbrandingkeyc'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sFieldDescription"] = "keyname|keyvalue"; dtNewContent.Rows.Add(drNewRow);

                    break;
                // Detection fields: an install review toggle, branding-based detection settings,
                // main-exe and version detection, allowed exit codes and a failure error code. All
                // fields after the first are flagged iInherit 1.
                case "detection":
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Review Installation";
                    drNewRow["id"] = "shopinstallreview";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopinstallreview'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopinstallreview'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = "Enabled: After installing the software, the product key is tested separately and the installer will send an error code if it is not available, Disabled (Default) No additional checks after installing the software."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Use Branding Key as Detection";
                    drNewRow["id"] = "shopusebrandingasdetection";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopusebrandingasdetection'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopusebrandingasdetection'")[0]["parentvalue"].ToString(); } catch { }
                    // Three stored options: enabled, both and disabled. The both label is literal
                    // English, the other two are translated.
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|both:Both|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Use this Branding Key as Root";
                    drNewRow["id"] = "shopusebrandingdetectionroot";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopusebrandingdetectionroot'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopusebrandingdetectionroot'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Use this Branding Name";
                    drNewRow["id"] = "shopusebrandingdetectionvalue";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopusebrandingdetectionvalue'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopusebrandingdetectionvalue'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Use this Branding Value";
                    drNewRow["id"] = "shopusebrandingdetectionequals";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopusebrandingdetectionequals'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopusebrandingdetectionequals'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    // This field is a free-text string whose default is the text disabled; it
                    // offers no option list.
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Remove Branding while update";
                    drNewRow["id"] = "shopremovebrandingwhilupdate";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopremovebrandingwhilupdate'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopremovebrandingwhilupdate'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Also use main executable as detection";
                    drNewRow["id"] = "shopdetectionmainexe";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopdetectionmainexe'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopdetectionmainexe'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Also use version as detection";
                    drNewRow["id"] = "shopdetectionversion";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopdetectionversion'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopdetectionversion'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    // Allowed exit codes and the failure error code are free text with empty
                    // defaults.
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Allowed exit codes";
                    drNewRow["id"] = "shopallowedexitcode";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopallowedexitcode'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopallowedexitcode'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Error code if failed";
                    drNewRow["id"] = "shopdetectionerrorcode";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopdetectionerrorcode'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopdetectionerrorcode'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);
                    break;

                // These download toggles store yes and no instead of enabled and disabled, and
                // each defaults to yes.
                case "additionaldownloads":
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Embed app logos";
                    drNewRow["id"] = "shopdownloadimages";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopdownloadimages'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopdownloadimages'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "yes:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|no:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "yes"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Include XML";
                    drNewRow["id"] = "shopdownloadxml";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopdownloadxml'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopdownloadxml'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "yes:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|no:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "yes"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Include instructions";
                    drNewRow["id"] = "shopdownloadinstructions";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopdownloadinstructions'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopdownloadinstructions'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "yes:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|no:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "yes"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    break;

                // The App Path fields are disabled by default and flagged iInherit 1.
                case "apppublishing":
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Add main executable to the AppPath";
                    drNewRow["id"] = "shopaddtoapppath";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopaddtoapppath'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopaddtoapppath'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Remove any App Path registration";
                    drNewRow["id"] = "shopremoveapppath";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopremoveapppath'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopremoveapppath'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    break;

                // One field picks the container format, stored as vhd, vhdx or cim, with vhdx as
                // the default.
                case "msixappattach":
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "App Attach Format";
                    drNewRow["id"] = "shopmsixappattachformat";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopmsixappattachformat'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopmsixappattachformat'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "vhd:VHD|vhdx:VHDX|cim:CIM (Experimental)";
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "vhdx"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    break;
                case "msix":
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "MSIX";
                    drNewRow["id"] = "shopmsix";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopmsix'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopmsix'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    // This row sets no iInherit, so that int column stays DBNull. The final loop
                    // does not fill it.
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Temporarly enable developer mode";
                    drNewRow["id"] = "shopmsixdevmode";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopmsixdevmode'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopmsixdevmode'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = "Enable developer mode with package."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Add Certificate Scripts";
                    drNewRow["id"] = "shopmsixcertificate";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopmsixcertificate'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopmsixcertificate'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = "Add certificate scripts to the msix package."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Certificate Owner";
                    drNewRow["id"] = "shopmsixcertowner";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopmsixcertowner'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopmsixcertowner'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "";
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "Add the owner of the certificate to the msix package."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Background Color";
                    drNewRow["id"] = "shopmsixbackground";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopmsixbackground'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopmsixbackground'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "";
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);


                    break;

                // Single UEV toggle. Like the MSIX switch, it sets no iInherit, which stays
                // DBNull.
                case "uev":
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "UEV";
                    drNewRow["id"] = "shopuev";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopuev'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopuev'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    break;
                // Legacy ARP fields are free text stored under shoparplegacy names. They are
                // separate from the shoparpmsi names that the msi case uses for fields with the
                // same labels.
                case "legacy":
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "ARP Contact";
                    drNewRow["id"] = "shoparplegacycontact";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoparplegacycontact'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoparplegacycontact'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "Type in the Contact information that appears in ARP."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "ARP Comments";
                    drNewRow["id"] = "shoparplegacycomments";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoparplegacycomments'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoparplegacycomments'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "Type in the Comment information that appears in ARP."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "ARP Help Link";
                    drNewRow["id"] = "shoparplegacyhelplink";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoparplegacyhelplink'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoparplegacyhelplink'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "Type in the Link that appears in ARP."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "ARP Help Telephone";
                    drNewRow["id"] = "shoparplegacyhelptelephone";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoparplegacyhelptelephone'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoparplegacyhelptelephone'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "Type in the Phone number that appears in ARP."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "ARP URL Info About";
                    drNewRow["id"] = "shoparplegacyurlinfoabout";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoparplegacyurlinfoabout'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoparplegacyurlinfoabout'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "Type in the URL Info About that appears in ARP."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "ARP URL Update Info";
                    drNewRow["id"] = "shoparplegacyurlupdateinfo";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoparplegacyurlupdateinfo'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoparplegacyurlupdateinfo'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "Type in the URL Update info that appears in ARP.";
                    dtNewContent.Rows.Add(drNewRow);
                    break;

                // MSI fields: root drive, ALLUSERS, silent parameter, error handling, ARP
                // visibility toggles, ARP and summary texts, forced removal and two MST toggles.
                case "msi":
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "ROOTDRIVE";
                    drNewRow["id"] = "shoprootdrive";
                    // A stored colon may be saved as the entity &#58;. It is turned back into ":"
                    // so that "C:" matches the default.
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoprootdrive'")[0]["value"].ToString().Replace("&#58;", ":"); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoprootdrive'")[0]["parentvalue"].ToString().Replace("&#58;", ":"); } catch { }
                    // The colon in C: is written as &#58; so the ":" between value and label still
                    // splits correctly. The stored value is C:.
                    drNewRow["sPattern"] = "C&#58;:Always to C&#58;|custom:Custom|ignore:Ignore";
                    drNewRow["width"] = "50";
                    drNewRow["iRealVisibility"] = 1;
                    drNewRow["iInherit"] = 1;
                    drNewRow["sDefaultValue"] = "C:";
                    drNewRow["sFieldDescription"] = "";
                    dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "ALLUSERS";
                    drNewRow["id"] = "shopallusers";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopallusers'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopallusers'")[0]["parentvalue"].ToString(); } catch { }
                    // ALLUSERS stores 1, 2 or ignore, with 2 as the default.
                    drNewRow["sPattern"] = "1:1|2:2|ignore:Ignore";
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "2"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = clsString.TranslateItem("lblTitleSilentParam", "publicshop", lsLanguage, ref ltblTrans); drNewRow["id"] = "shopsilentparam";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsilentparam'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopsilentparam'")[0]["parentvalue"].ToString(); } catch { }
                    // Silent-parameter choices each store and show the same text, with qb!- as the
                    // default. The label and the tooltip use the same translation key.
                    drNewRow["sPattern"] = "qb!-:qb!-|qb!:qb!|qb:qb|qn:qn";
                    drNewRow["width"] = "50";
                    drNewRow["iRealVisibility"] = 1;
                    drNewRow["iInherit"] = 1;
                    drNewRow["sDefaultValue"] = "qb!-";
                    drNewRow["sFieldDescription"] = clsString.TranslateItem("lblTitleSilentParam", "publicshop", lsLanguage, ref ltblTrans);
                    dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Error Handling";
                    drNewRow["id"] = "shopmsihandling";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopmsihandling'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopmsihandling'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "default:Default|enhanced:Enhanced";
                    drNewRow["width"] = "50";
                    drNewRow["iRealVisibility"] = 1;
                    drNewRow["iInherit"] = 1;
                    drNewRow["sDefaultValue"] = "default";
                    drNewRow["sFieldDescription"] = "";
                    dtNewContent.Rows.Add(drNewRow);

                    // The ARP show, repair, remove and modify toggles default to enabled and are
                    // flagged iInherit 1.
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "ARP Show";
                    drNewRow["id"] = "shopdisablearp";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopdisablearp'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopdisablearp'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans); drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = "Show the software in Add Remove Programs"; dtNewContent.Rows.Add(drNewRow);
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "ARP Repair";
                    drNewRow["id"] = "shoparprepair";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoparprepair'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoparprepair'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans); drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = "Show the repair button in Add Remove Programs"; dtNewContent.Rows.Add(drNewRow);
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "ARP Remove";
                    drNewRow["id"] = "shoparpremove";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoparpremove'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoparpremove'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans); drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = "Show the remove button in Add Remove Programs"; dtNewContent.Rows.Add(drNewRow);
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "ARP Modify";
                    drNewRow["id"] = "shoparpmodify";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoparpmodify'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoparpmodify'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans); drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = "Show the modify button in Add Remove Programs"; dtNewContent.Rows.Add(drNewRow);
                    // The ARP contact, comment, link, phone, readme and URL fields are free text
                    // with empty defaults, flagged iInherit 0.
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "ARP Contact";
                    drNewRow["id"] = "shoparpmsicontact";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoparpmsicontact'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoparpmsicontact'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "Type in the Contact information that appears in ARP."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "ARP Comments";
                    drNewRow["id"] = "shoparpmsicomments";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoparpmsicomments'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoparpmsicomments'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "Type in the Comments that appear in ARP."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "ARP Help Link";
                    drNewRow["id"] = "shoparpmsihelplink";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoparpmsihelplink'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoparpmsihelplink'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "Type in the Link that appears in ARP."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "ARP Help Telephone";
                    drNewRow["id"] = "shoparpmsihelptelephone";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoparpmsihelptelephone'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoparpmsihelptelephone'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "Type in the Phone number that appears in ARP."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "ARP ReadMe";
                    drNewRow["id"] = "shoparpmsireadme";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoparpmsireadme'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoparpmsireadme'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "Type in the ReadMe that appears in ARP."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "ARP URL Info About";
                    drNewRow["id"] = "shoparpmsiurlinfoabout";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoparpmsiurlinfoabout'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoparpmsiurlinfoabout'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "Type in the URL Info About that appears in ARP."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "ARP URL Update Info";
                    drNewRow["id"] = "shoparpmsiurlupdateinfo";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoparpmsiurlupdateinfo'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoparpmsiurlupdateinfo'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "Type in the URL Update info that appears in ARP.";
                    dtNewContent.Rows.Add(drNewRow);
                    // Summary comments, author, title and keywords are free text with empty
                    // defaults and iInherit 0.
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Summary Comments";
                    drNewRow["id"] = "shopsummarycomments";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsummarycomments'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopsummarycomments'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "Type in the Comments that appear in the Summary Table."; dtNewContent.Rows.Add(drNewRow);
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Summary Author";
                    drNewRow["id"] = "shopsummaryauthor";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsummaryauthor'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopsummaryauthor'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "Type in the Author that appear in the Summary Table."; dtNewContent.Rows.Add(drNewRow);
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Summary Title";
                    drNewRow["id"] = "shopsummarytitle";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsummarytitle'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopsummarytitle'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "Type in the Title that appear in the Summary Table."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Summary Keywords";
                    drNewRow["id"] = "shopsummarykeywords";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsummarykeywords'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopsummarykeywords'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "Type in the Keywords that appear in the Summary Table (i.e. Installer, MSI, Database)."; dtNewContent.Rows.Add(drNewRow);
                    // The last three msi toggles (forced removal, merge to MST, include in
                    // snapshot) default to disabled and are flagged iInherit 1.
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Force Removal of UninstallString";
                    drNewRow["id"] = "shopforceremoval";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopforceremoval'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopforceremoval'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Merge Properties to MST";
                    drNewRow["id"] = "shopmstsystem";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopmstsystem'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopmstsystem'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Include directly to snapshot";
                    drNewRow["id"] = "shopmstinclude";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopmstinclude'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopmstinclude'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);
                    break;

                // AppLocker and Defender antivirus-rule toggles, both disabled by default and
                // flagged iInherit 1.
                case "applocker":
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "App Locker";
                    drNewRow["id"] = "shopapplocker";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopapplocker'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopapplocker'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Add Defender Antivirus-Rule inside package";
                    drNewRow["id"] = "shopdefenderpathinternal";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopdefenderpathinternal'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopdefenderpathinternal'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = "Enable this feature to automatically add an exclusion path for Windows Defender during installation."; dtNewContent.Rows.Add(drNewRow);


                    break;
                // One toggle for exporting the extension group policy, disabled by default.
                case "extensions":
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Export Extension Group Policy";
                    drNewRow["id"] = "shopextensions";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopextensions'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopextensions'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    break;

                // App-V fields: mostly enabled/disabled toggles that default to enabled, two
                // free-text fields, an operating system mode choice and three checkboxes.
                case "appv":
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "App-V";
                    drNewRow["id"] = "shopappv";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopappv'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopappv'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Package Share";
                    drNewRow["id"] = "shopappvshare";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopappvshare'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopappvshare'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Domain";
                    // This row uses the id shopsccmdomain, the same id as the Domain field in the
                    // sccm case. Both sections therefore read and show the same stored value.
                    drNewRow["id"] = "shopsccmdomain";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmdomain'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopsccmdomain'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Enable App-V on Win10";
                    drNewRow["id"] = "shopappvenablewin10";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopappvenablewin10'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopappvenablewin10'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Fix Version";
                    drNewRow["id"] = "shopappvversion";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopappvversion'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopappvversion'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Keep PackageId";
                    drNewRow["id"] = "shopappvpackageid";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopappvpackageid'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopappvpackageid'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = "Enabled: Keep the packageid within the same productfamily, Disabled: Change the packageid for new versions."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Enable Bubbles";
                    drNewRow["id"] = "shopappvenablebubbles";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopappvenablebubbles'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopappvenablebubbles'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = "Enabled: Choose from existing App-V Bubbles to connect multiple App-V packages."; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Include Shortcuts";
                    drNewRow["id"] = "shopappvinclshort";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopappvinclshort'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopappvinclshort'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Include Extensions";
                    drNewRow["id"] = "shopappvinclext";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopappvinclext'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopappvinclext'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Include Java Runtime";
                    drNewRow["id"] = "shopappvincljava";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopappvincljava'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopappvincljava'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Operating Systems";
                    drNewRow["id"] = "shopappvos";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopappvos'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopappvos'")[0]["parentvalue"].ToString(); } catch { }
                    // Operating system mode stores dynamic or fixed, with dynamic as the default.
                    drNewRow["sPattern"] = "dynamic:dynamic|fixed:fixed";
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "dynamic"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    // The checkbox rows set no width and no pattern. Their default is the string
                    // 1.
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "checkbox"; drNewRow["sName"] = "Allow all named objects to interact with the local system";
                    drNewRow["id"] = "shopappvnamedobj";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopappvnamedobj'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopappvnamedobj'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "1"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "checkbox"; drNewRow["sName"] = "Allow all COM objects to interact with the local system";
                    drNewRow["id"] = "shopappvcomobj";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopappvcomobj'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopappvcomobj'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "1"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "checkbox"; drNewRow["sName"] = "Allow virtual applications full write permissions to the virtual file system";
                    drNewRow["id"] = "shopappvfullwrite";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopappvfullwrite'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopappvfullwrite'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "1"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Prevent override of folders";
                    drNewRow["id"] = "shopappvoverridefolder";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopappvoverridefolder'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopappvoverridefolder'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Prevent override of registry";
                    drNewRow["id"] = "shopappvoverrideregistry";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopappvoverrideregistry'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopappvoverrideregistry'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    break;

                // Shortcut fields. The last one lists this guideline's own listview custom fields.
                case "shortcuts":
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Do not create any shorcuts at all";
                    drNewRow["id"] = "shoppreventshortcuts";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoppreventshortcuts'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoppreventshortcuts'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Remove autostart shortcuts";
                    drNewRow["id"] = "shoppreventautostart";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shoppreventautostart'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shoppreventautostart'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Advertised Shortcuts";
                    drNewRow["id"] = "shopdisableadvtshortcuts";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopdisableadvtshortcuts'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopdisableadvtshortcuts'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Custom Startmenu Structure";
                    drNewRow["id"] = "shopcustomstartmenu";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopcustomstartmenu'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopcustomstartmenu'")[0]["parentvalue"].ToString(); } catch { }
                    // lsSelect, which held the metadata SQL, is reused here as a pattern buffer.
                    // The query has already run, so ldtMeta is not affected.
                    lsSelect = "";
                    // Lists custom fields whose sSource is guideline, whose sParameterType equals
                    // this guideline's id and whose sType is listview, sorted by name.
                    foreach (DataRow row in loDB.GetDataTable("select * from cus_CustomField where sSource='guideline' and sParameterType='" + lsGuidelineIdSql + "' and sType='listview' order by [sName] ASC", true).Rows)
                    {
                        // Each option value is customfield_id and sName joined with no separator,
                        // and sName is the label. For example id 12 with name Tools gives
                        // 12Tools:Tools.
                        lsSelect += row["customfield_id"].ToString() + row["sName"].ToString() + ":" + row["sName"].ToString() + "|";
                    }
                    if (lsSelect.EndsWith("|")) { lsSelect = lsSelect.Substring(0, lsSelect.Length - 1); }
                    drNewRow["sPattern"] = lsSelect; drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    break;

                // A single Add/Remove display field with three stored values, enabled, disabled
                // and hidden; all three labels are translated.
                case "addremove":
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = clsString.TranslateItem("shopdisplayaddremovetitle", "guideline", lsLanguage, ref ltblTrans);
                    drNewRow["id"] = "shopdisplayaddremove";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopdisplayaddremove'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopdisplayaddremove'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans) + "|hidden:" + clsString.TranslateItem("hidden", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = clsString.TranslateItem("shopdisplayaddremovetooltip", "guideline", lsLanguage, ref ltblTrans); dtNewContent.Rows.Add(drNewRow);

                    break;

                // The firewall exclusion and Defender firewall-rule toggles are disabled by
                // default and flagged iInherit 1.
                case "firewall":
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Add main executable to the Firewall exclusion";
                    drNewRow["id"] = "shopaddtofirewall";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopaddtofirewall'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopaddtofirewall'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Add Defender Firewall-Rule inside package";
                    drNewRow["id"] = "shopfirewallinternal";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopfirewallinternal'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopfirewallinternal'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 1; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = "Enable this feature to automatically add firewall rules for Windows Defender during installation."; dtNewContent.Rows.Add(drNewRow);
                    break;

                // Documentation fields: the language, stored as english or german, and two toggles
                // with empty defaults.
                case "doc":
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Language";
                    drNewRow["id"] = "shopdocumentationlanguage";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopdocumentationlanguage'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopdocumentationlanguage'")[0]["parentvalue"].ToString(); } catch { }
                    drNewRow["sPattern"] = "english:English|german:German";
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "english"; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Include script description";
                    drNewRow["id"] = "shopdocumentationscript";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopdocumentationscript'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopdocumentationscript'")[0]["parentvalue"].ToString(); } catch { }
                    lsPattern = "";
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Include creation log";
                    drNewRow["id"] = "shopdocumentationlog";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopdocumentationlog'")[0]["value"].ToString(); } catch { }
                    try { drNewRow["sParentValue"] = ldtMeta.Select("name='shopdocumentationlog'")[0]["parentvalue"].ToString(); } catch { }
                    lsPattern = "";
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; dtNewContent.Rows.Add(drNewRow);

                    break;

                // App-V server fields read only the guideline's own value and set iLockable 0, so
                // the final loop keeps them unlocked.
                case "appvserver":
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Domain AppV";
                    drNewRow["id"] = "shopappvserverdomain";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopappvserverdomain'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100";
                    drNewRow["iRealVisibility"] = 1;
                    drNewRow["iInherit"] = 0;
                    drNewRow["sDefaultValue"] = "";
                    drNewRow["sFieldDescription"] = "";
                    drNewRow["iLockable"] = 0;
                    dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "AD Group Pattern";
                    drNewRow["id"] = "shopappvserveradgrouppattern";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopappvserveradgrouppattern'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Generate cmd file";
                    drNewRow["id"] = "shopappvserverenablecmd";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopappvserverenablecmd'")[0]["value"].ToString(); } catch { }
                    lsPattern = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);
                    break;
                // Both section names give the same Intune field set.
                case "intune":
                case "intunewinoffline":
                    lbOnline = true;
                    // Gate shared by several cases: when the client has any child guideline and
                    // the requested guideline has no parent, the case adds nothing. Example: one
                    // client has guideline A with no parent and guideline B with parent A.
                    // Requesting A returns no rows for this section, while requesting B returns
                    // the fields. A client with no parent links has lbChild false and always gets
                    // the fields.
                    if (lbChild && lsParentId == "")
                    {
                        lbOnline = false;
                    }
                    if (!lbOnline)
                        break;

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview";
                    drNewRow["sName"] = clsString.TranslateItem("shopintunenaming", "guideline", lsLanguage, ref ltblTrans);
                    drNewRow["id"] = "shopintunenaming";
                    try
                    {
                        // Intune fields read only the guideline's own value, so sParentValue stays
                        // DBNull for every row of this case.
                        drNewRow["sValue"] = ldtMeta.Select("name='shopintunenaming'")[0]["value"].ToString();
                    }
                    catch { }
                    lsPattern = "";
                    // The naming options come from the same download-name list used by the naming
                    // section.
                    foreach (DataRow row in loReport.GetShopDownloadNames().Rows)
                    {
                        lsPattern += row["value"].ToString() + ":" + row["name"].ToString() + "|";
                    }
                    if (lsPattern.EndsWith("|"))
                    {
                        lsPattern = lsPattern.Substring(0, lsPattern.Length - 1);
                    }
                    drNewRow["sPattern"] = lsPattern;
                    drNewRow["width"] = "100";
                    drNewRow["iRealVisibility"] = 1;
                    drNewRow["iInherit"] = 0;
                    drNewRow["sDefaultValue"] = "";
                    drNewRow["sFieldDescription"] = clsString.TranslateItem("shopintunenamingtooltip", "guideline", lsLanguage, ref ltblTrans);
                    drNewRow["iLockable"] = 0;
                    dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string";
                    drNewRow["sName"] = clsString.TranslateItem("shopintunenamingcustom", "guideline", lsLanguage, ref ltblTrans);
                    drNewRow["id"] = "shopintunenamingcustom";
                    try
                    {
                        drNewRow["sValue"] = ldtMeta.Select("name='shopintunenamingcustom'")[0]["value"].ToString();
                    }
                    catch { }
                    drNewRow["width"] = "100";
                    drNewRow["iRealVisibility"] = 1;
                    drNewRow["iInherit"] = 0;
                    drNewRow["sDefaultValue"] = "";
                    drNewRow["sFieldDescription"] = clsString.TranslateItem("shopintunenamingcustomtooltip", "guideline", lsLanguage, ref ltblTrans);
                    drNewRow["iLockable"] = 0;
                    dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview";
                    drNewRow["sName"] = clsString.TranslateItem("shopintuneaddrequired", "guideline", lsLanguage, ref ltblTrans);
                    drNewRow["id"] = "shopintuneaddrequired";
                    try
                    {
                        drNewRow["sValue"] = ldtMeta.Select("name='shopintuneaddrequired'")[0]["value"].ToString();
                    }
                    catch { }
                    lsPattern = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["sPattern"] = lsPattern;
                    drNewRow["width"] = "50";
                    drNewRow["iRealVisibility"] = 1;
                    drNewRow["iInherit"] = 1;
                    drNewRow["sDefaultValue"] = "";
                    drNewRow["sFieldDescription"] = clsString.TranslateItem("shopintuneaddrequiredtooltip", "guideline", lsLanguage, ref ltblTrans);
                    drNewRow["iLockable"] = 0;
                    dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string";
                    drNewRow["sName"] = clsString.TranslateItem("shopintunenamingcustomau", "guideline", lsLanguage, ref ltblTrans);
                    drNewRow["id"] = "shopintunenamingcustomau";
                    try
                    {
                        drNewRow["sValue"] = ldtMeta.Select("name='shopintunenamingcustomau'")[0]["value"].ToString();
                    }
                    catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = clsString.TranslateItem("shopintunenamingcustomautooltip", "guideline", lsLanguage, ref ltblTrans); drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = clsString.TranslateItem("shopintunenamingcustomrp", "guideline", lsLanguage, ref ltblTrans);
                    drNewRow["id"] = "shopintunenamingcustomrp";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopintunenamingcustomrp'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = clsString.TranslateItem("shopintunenamingcustomrptooltip", "guideline", lsLanguage, ref ltblTrans); drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string";
                    drNewRow["sName"] = clsString.TranslateItem("shopintunenamingfile", "guideline", lsLanguage, ref ltblTrans);
                    drNewRow["id"] = "shopintunenamingfile";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopintunenamingfile'")[0]["value"].ToString(); } catch { }
                    // This row's sPlaceholder holds a sample intunewin file name, while its
                    // default stays empty.
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sPlaceholder"] = "IntunePackge.intunewin"; drNewRow["sFieldDescription"] = clsString.TranslateItem("shopintunenamingfiletooltip", "guideline", lsLanguage, ref ltblTrans); drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = clsString.TranslateItem("shopintunedetection", "guideline", lsLanguage, ref ltblTrans);
                    drNewRow["id"] = "shopintunedetection";
                    try
                    {
                        drNewRow["sValue"] = ldtMeta.Select("name='shopintunedetection'")[0]["value"].ToString();
                    }
                    catch { }
                    // Two bare entries, Registry and File, without value:label pairs. Registry is
                    // the default.
                    lsPattern = "Registry|File";
                    drNewRow["sPattern"] = lsPattern;
                    drNewRow["width"] = "50";
                    drNewRow["iRealVisibility"] = 1;
                    drNewRow["iInherit"] = 0;
                    drNewRow["sDefaultValue"] = "Registry";
                    drNewRow["sFieldDescription"] = clsString.TranslateItem("shopintunedetectiontooltip", "guideline", lsLanguage, ref ltblTrans);
                    drNewRow["iLockable"] = 0;
                    dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string";
                    drNewRow["sName"] = clsString.TranslateItem("shopintunecreategroup0", "guideline", lsLanguage, ref ltblTrans);
                    drNewRow["id"] = "shopintunecreategroup0";
                    try
                    {
                        drNewRow["sValue"] = ldtMeta.Select("name='shopintunecreategroup0'")[0]["value"].ToString();
                    }
                    catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sPlaceholder"] = ""; drNewRow["sFieldDescription"] = clsString.TranslateItem("shopintunecreategroup0tooltip", "guideline", lsLanguage, ref ltblTrans); drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string";
                    // This row reads shopintuneadminunit for the requested guideline only. The
                    // early client-wide scan of the same name is what scoped the Graph group
                    // lookup.
                    drNewRow["sName"] = clsString.TranslateItem("shopintuneadminunit", "guideline", lsLanguage, ref ltblTrans);
                    drNewRow["id"] = "shopintuneadminunit";
                    try
                    {
                        drNewRow["sValue"] = ldtMeta.Select("name='shopintuneadminunit'")[0]["value"].ToString();
                    }
                    catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sPlaceholder"] = ""; drNewRow["sFieldDescription"] = clsString.TranslateItem("shopintuneadminunittooltip", "guideline", lsLanguage, ref ltblTrans); drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string";
                    drNewRow["sName"] = clsString.TranslateItem("shopintuneadminunitalt", "guideline", lsLanguage, ref ltblTrans);
                    drNewRow["id"] = "shopintuneadminunitalt";
                    try
                    {
                        drNewRow["sValue"] = ldtMeta.Select("name='shopintuneadminunitalt'")[0]["value"].ToString();
                    }
                    catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sPlaceholder"] = ""; drNewRow["sFieldDescription"] = clsString.TranslateItem("shopintuneadminunitalttooltip", "guideline", lsLanguage, ref ltblTrans); drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    string lsCategories = "";
                    if (dtCategories.Rows.Count > 0)
                    {
                        // Categories are sorted by displayName, each becomes id:displayname
                        // followed by |, and the trailing pipe is then removed. With no tenant or
                        // a failed fetch the list is empty, and the Default Category row is still
                        // a listview, now with an empty pattern.
                        foreach (DataRow category in dtCategories.Select("", "displayName asc"))
                        {
                            lsCategories += category["id"]?.ToString() + ":" + category["displayname"].ToString() + "|";
                        }
                    }

                    if (lsCategories.EndsWith("|"))
                    {
                        lsCategories = lsCategories.Substring(0, lsCategories.Length - 1);
                    }
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Default Category";
                    drNewRow["id"] = "shopintunedefaultcategory";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopintunedefaultcategory'")[0]["value"].ToString(); } catch { }
                    // Default Category has a literal label, unlike the translated labels around
                    // it, and it stores the chosen category id.
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sPattern"] = lsCategories; drNewRow["sDefaultValue"] = ""; drNewRow["sPlaceholder"] = ""; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string";
                    drNewRow["sName"] = clsString.TranslateItem("shopintunedefaultavagroup", "guideline", lsLanguage, ref ltblTrans);
                    drNewRow["id"] = "shopintunedefaultavagroup";
                    try
                    {
                        drNewRow["sValue"] = ldtMeta.Select("name='shopintunedefaultavagroup'")[0]["value"].ToString();
                    }
                    catch { }
                    // The placeholder text says that allusers targets everyone, while the stored
                    // default stays empty.
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sPlaceholder"] = "allusers for everyone"; drNewRow["sFieldDescription"] = clsString.TranslateItem("shopintunedefaultavagrouptooltip", "guideline", lsLanguage, ref ltblTrans); drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);
                    break;

                case "customfields":
                    // Adds one row per custom field attached to this guideline, meaning sSource
                    // guideline and sParameterType equal to the guideline id, ordered by iorder
                    // and then by name. Each row takes the custom field id as its id and the type
                    // guidelinecustomfield. No sValue is looked up, so it stays DBNull.
                    foreach (DataRow customFieldRow in loDB.GetDataTable("select * from cus_Customfield where sSource='guideline' and sParameterType='" + lsGuidelineIdSql + "' order by [iorder] asc, [sName] asc", true).Rows)
                    {
                        // Each custom field name found is written to the log.
                        writeToLogFile("found guidelinecustomfield " + customFieldRow["sname"].ToString(), ClueLogLevel._2_INFO);
                        drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "guidelinecustomfield"; drNewRow["sName"] = customFieldRow["sname"].ToString();
                        drNewRow["id"] = customFieldRow["customfield_id"].ToString();
                        drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = customFieldRow["sFieldDescription"].ToString(); drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);
                    }
                    break;

                // AppDeploy is gated like intune. When the gate passes, a single version field
                // lists the toolkit templates found on disk.
                case "appdeploy":
                    lbOnline = true;
                    if (lbChild && lsParentId == "")
                    {
                        lbOnline = false;
                    }
                    if (!lbOnline)
                        break;

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "Appdeploy Version";
                    drNewRow["id"] = "shopappdeployversion";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopappdeployversion'")[0]["value"].ToString(); } catch { }
                    lsPattern = "";
                    // The template folder path is logged before the search, whether or not the
                    // folder exists.
                    writeToLogFile("appdeploy: " + lsMapPath + "\\Content\\packagetemplate", ClueLogLevel._2_INFO);
                    try
                    {
                        // Only the top level of Content\packagetemplate is searched for .zip
                        // files. A missing folder is logged and leaves the pattern empty. Any
                        // exception during the search is logged with its message and does not
                        // propagate.
                        if (System.IO.Directory.Exists(lsMapPath + "\\Content\\packagetemplate"))
                        {
                            writeToLogFile("folder exists", ClueLogLevel._2_INFO);
                            // Directory.GetFiles gives no guaranteed order, so the option order
                            // follows what the file system returns.
                            foreach (string lsTemplateFile in System.IO.Directory.GetFiles(lsMapPath + "\\Content\\packagetemplate", "*.zip", System.IO.SearchOption.TopDirectoryOnly))
                            {
                                string lsTemplateName = System.IO.Path.GetFileNameWithoutExtension(lsTemplateFile);
                                writeToLogFile("appdeploy: " + lsTemplateName, ClueLogLevel._2_INFO);
                                // Only file names that start with psappdeploytoolkit, in any case,
                                // are used. The version is everything after the first 20
                                // characters, the length of PSAppDeployToolkit_v. For
                                // PSAppDeployToolkit_v3.10.zip the name without extension is
                                // PSAppDeployToolkit_v3.10, and the version is 3.10. A name
                                // shorter than 20 characters throws in Substring and is skipped by
                                // the inner catch.
                                if (lsTemplateName.ToLower().StartsWith("psappdeploytoolkit"))
                                {
                                    try
                                    {
                                        string lsVersion = lsTemplateName.Substring("PSAppDeployToolkit_v".Length);
                                        // The stored value and the label are both the version
                                        // text, for example 3.10:3.10|.
                                        lsPattern += lsVersion + ":" + lsVersion + "|";
                                    }
                                    catch { }
                                }
                            }
                        }
                        else
                        {
                            writeToLogFile("folder not exists", ClueLogLevel._2_INFO);
                        }
                    }
                    catch (Exception ex)
                    {
                        writeToLogFile("error: ex " + ex.Message, ClueLogLevel._2_INFO);
                    }
                    if (lsPattern.EndsWith("|")) { lsPattern = lsPattern.Substring(0, lsPattern.Length - 1); }
                    // An empty first option is always added. Versions 3.10 and 4.0 give
                    // :|3.10:3.10|4.0:4.0, and with no templates the pattern is just :|.
                    lsPattern = ":|" + lsPattern;
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);
                    break;

                // DattoRMM repeats the same gate before each of its three fields. lbChild and
                // lsParentId do not change inside the case, so the three tests always agree:
                // either all three fields are added or none are.
                case "dattormm":
                    lbOnline = true;
                    if (lbChild && lsParentId == "")
                    {
                        lbOnline = false;
                    }
                    if (lbOnline)
                    {
                        drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = clsString.TranslateItem("shopdattormmproddelay", "guideline", lsLanguage, ref ltblTrans);
                        drNewRow["id"] = "shopdattormmproddelay";
                        // Stored values are hour counts paired with day labels: 0 for not waiting,
                        // 24 for 1 day, 48 for 2 days and 96 for 4 days. Only the words day and
                        // days are translated.
                        lsPattern = "0:Do not wait|24:1 " + clsString.TranslateItem("day", "global", lsLanguage, ref ltblTrans) + "|48:2 " + clsString.TranslateItem("days", "global", lsLanguage, ref ltblTrans) + "|96:4 " + clsString.TranslateItem("days", "global", lsLanguage, ref ltblTrans);
                        drNewRow["sPattern"] = lsPattern;
                        // The found metavalue log line sits in the same try as the lookup. It is
                        // written only when the name exists in ldtMeta.
                        try { drNewRow["sValue"] = ldtMeta.Select("name='shopdattormmproddelay'")[0]["value"].ToString(); writeToLogFile("found metavalue", ClueLogLevel._2_INFO); } catch { }
                        // Logs each metadata row as name=value, skipping shopdownloadpassword. The
                        // same loop runs for each of the three DattoRMM fields and for the first
                        // matrix42 field, so one call can log the metadata several times.
                        foreach (DataRow metaRow in ldtMeta.Rows)
                        {
                            if (metaRow["name"].ToString() == "shopdownloadpassword") continue;
                            writeToLogFile("metarow " + metaRow["name"].ToString() + "=" + metaRow["value"].ToString(), ClueLogLevel._2_INFO);
                        }
                        drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "600"; drNewRow["sFieldDescription"] = clsString.TranslateItem("shopdattormmproddelaytooltip", "guideline", lsLanguage, ref ltblTrans); drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);
                    }
                    // The gate is evaluated again with unchanged inputs and gives the same answer
                    // as before the first field.
                    lbOnline = true;
                    if (lbChild && lsParentId == "")
                    {
                        lbOnline = false;
                    }
                    if (lbOnline)
                    {
                        drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = clsString.TranslateItem("shopdattormmupdatetime", "guideline", lsLanguage, ref ltblTrans);
                        drNewRow["id"] = "shopdattormmupdatetime";
                        // Times are stored as four digits, for example 0700. The label writes the
                        // colon as &#58; so the ":" separator is not split inside the label.
                        drNewRow["sPattern"] = "auto:auto|0500:05&#58;00|0600:06&#58;00|0700:07&#58;00|0800:08&#58;00|0900:09&#58;00|1000:10&#58;00|1100:11&#58;00|1200:12&#58;00|1300:13&#58;00|1400:14&#58;00|1500:15&#58;00|1600:16&#58;00|1700:17&#58;00|1800:18&#58;00|1900:19&#58;00|2000:20&#58;00|2100:21&#58;00|2200:22&#58;00";
                        try { drNewRow["sValue"] = ldtMeta.Select("name='shopdattormmupdatetime'")[0]["value"].ToString(); writeToLogFile("found metavalue", ClueLogLevel._2_INFO); } catch { }
                        foreach (DataRow metaRow in ldtMeta.Rows)
                        {
                            if (metaRow["name"].ToString() == "shopdownloadpassword") continue;
                            writeToLogFile("metarow " + metaRow["name"].ToString() + "=" + metaRow["value"].ToString(), ClueLogLevel._2_INFO);
                        }
                        drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "auto"; drNewRow["sFieldDescription"] = clsString.TranslateItem("shopdattormmupdatetimetooltip", "guideline", lsLanguage, ref ltblTrans); drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);
                    }
                    lbOnline = true;
                    if (lbChild && lsParentId == "")
                    {
                        lbOnline = false;
                    }
                    if (!lbOnline)
                        break;

                    // The allow-update toggle defaults to enabled and has a translated label and
                    // tooltip.
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = clsString.TranslateItem("shopdattormmallowupdate", "guideline", lsLanguage, ref ltblTrans);
                    drNewRow["id"] = "shopdattormmallowupdate";
                    drNewRow["sPattern"] = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopdattormmallowupdate'")[0]["value"].ToString(); writeToLogFile("found metavalue", ClueLogLevel._2_INFO); } catch { }
                    foreach (DataRow metaRow in ldtMeta.Rows)
                    {
                        if (metaRow["name"].ToString() == "shopdownloadpassword") continue;
                        writeToLogFile("metarow " + metaRow["name"].ToString() + "=" + metaRow["value"].ToString(), ClueLogLevel._2_INFO);
                    }
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = clsString.TranslateItem("shopdattormmallowupdatetooltip", "guideline", lsLanguage, ref ltblTrans); drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);
                    break;

                // One free-text naming field. Its label and tooltip use the same translation key,
                // shopfslogixnaming.
                case "fslogixmask":
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = clsString.TranslateItem("shopfslogixnaming", "guideline", lsLanguage, ref ltblTrans);
                    drNewRow["id"] = "shopfslogixnaming";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopfslogixnaming'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sPlaceholder"] = "IntunePackge.intunewin"; drNewRow["sFieldDescription"] = clsString.TranslateItem("shopfslogixnaming", "guideline", lsLanguage, ref ltblTrans); drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);
                    break;

                // Matrix42 uses the same repeated gate as DattoRMM, so its five fields are added
                // together or not at all.
                case "matrix42":
                    lbOnline = true;
                    if (lbChild && lsParentId == "")
                    {
                        lbOnline = false;
                    }
                    if (lbOnline)
                    {
                        drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = clsString.TranslateItem("shopmatrix42usertimeouttitle", "guideline", lsLanguage, ref ltblTrans);
                        // The id is spelled shopmatrixuser42timeout, and the metadata lookup for
                        // this row uses that same spelling.
                        drNewRow["id"] = "shopmatrixuser42timeout";
                        // Stored values are seconds paired with minute labels: 0 for not waiting,
                        // 300 for 5, 600 for 10 and 1200 for 20. The default 600 matches the
                        // 10-minute option.
                        lsPattern = "0:Do not wait|300:5 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref ltblTrans) + "|600:10 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref ltblTrans) + "|1200:20 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref ltblTrans);
                        drNewRow["sPattern"] = lsPattern;
                        try { drNewRow["sValue"] = ldtMeta.Select("name='shopmatrixuser42timeout'")[0]["value"].ToString(); writeToLogFile("found metavalue", ClueLogLevel._2_INFO); } catch { }
                        foreach (DataRow metaRow in ldtMeta.Rows)
                        {
                            if (metaRow["name"].ToString() == "shopdownloadpassword") continue;
                            writeToLogFile("metarow " + metaRow["name"].ToString() + "=" + metaRow["value"].ToString(), ClueLogLevel._2_INFO);
                        }
                        drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "600"; drNewRow["sFieldDescription"] = clsString.TranslateItem("shopmatrix42usertimeouttooltip", "guideline", lsLanguage, ref ltblTrans); drNewRow["iLockable"] = 0;
                        // The resolved user-timeout value is logged just before the row is added.
                        writeToLogFile("this is matrixuser42timeout!!! value is " + drNewRow["sValue"].ToString(), ClueLogLevel._2_INFO);
                        dtNewContent.Rows.Add(drNewRow);
                    }
                    lbOnline = true;
                    if (lbChild && lsParentId == "")
                    {
                        lbOnline = false;
                    }
                    if (lbOnline)
                    {
                        drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = clsString.TranslateItem("shopmatrix42timeouttitle", "guideline", lsLanguage, ref ltblTrans);
                        drNewRow["id"] = "shopmatrix42timeout";
                        // Values here are seconds as well: 1800 for 30 minutes, 3600 for 1 hour
                        // and 7200 for 2 hours. The default is 3600.
                        lsPattern = "1800:30 " + clsString.TranslateItem("minutes", "global", lsLanguage, ref ltblTrans) + "|3600:1 " + clsString.TranslateItem("hour", "global", lsLanguage, ref ltblTrans) + "|7200:2 " + clsString.TranslateItem("hours", "global", lsLanguage, ref ltblTrans);
                        drNewRow["sPattern"] = lsPattern;
                        try { drNewRow["sValue"] = ldtMeta.Select("name='shopmatrix42timeout'")[0]["value"].ToString(); } catch { }
                        drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "3600"; drNewRow["sFieldDescription"] = clsString.TranslateItem("shopmatrix42timeouttooltip", "guideline", lsLanguage, ref ltblTrans); drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);
                    }
                    lbOnline = true;
                    if (lbChild && lsParentId == "")
                    {
                        lbOnline = false;
                    }
                    if (lbOnline)
                    {
                        drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = clsString.TranslateItem("shopmatrix42folderstructuretitle", "guideline", lsLanguage, ref ltblTrans);
                        drNewRow["id"] = "shopmatrix42folderstructure";
                        lsPattern = "0.000.000.000:1.002.004.002|0000.0000.0000.0000:0001.0002.0004.0002";
                        drNewRow["sPattern"] = lsPattern;
                        try { drNewRow["sValue"] = ldtMeta.Select("name='shopmatrix42folderstructure'")[0]["value"].ToString(); } catch { }
                        drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "0.000.000.000"; drNewRow["sFieldDescription"] = clsString.TranslateItem("shopmatrix42folderstructuretooltip", "guideline", lsLanguage, ref ltblTrans); drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);
                    }
                    lbOnline = true;
                    if (lbChild && lsParentId == "")
                    {
                        lbOnline = false;
                    }
                    if (lbOnline)
                    {
                        drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = clsString.TranslateItem("shopmatrix42askuninstalloldtitle", "guideline", lsLanguage, ref ltblTrans);
                        drNewRow["id"] = "shopmatrix42askuninstallold";
                        // Stores auto or disabled, with auto as the default.
                        lsPattern = "auto:auto|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                        drNewRow["sPattern"] = lsPattern;
                        try { drNewRow["sValue"] = ldtMeta.Select("name='shopmatrix42askuninstallold'")[0]["value"].ToString(); } catch { }
                        drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "auto"; drNewRow["sFieldDescription"] = clsString.TranslateItem("shopmatrix42askuninstalloldtooltip", "guideline", lsLanguage, ref ltblTrans); drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);
                    }
                    lbOnline = true;
                    if (lbChild && lsParentId == "")
                    {
                        lbOnline = false;
                    }
                    if (!lbOnline)
                        break;

                    // Software title options reuse the download-name list from the naming section.
                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = clsString.TranslateItem("shopmatrix42softwaretitle", "guideline", lsLanguage, ref ltblTrans);
                    drNewRow["id"] = "shopmatrix42softwaretitle";
                    lsPattern = "";
                    foreach (DataRow row in loReport.GetShopDownloadNames().Rows)
                    {
                        lsPattern += row["value"].ToString() + ":" + row["name"].ToString() + "|";
                    }
                    if (lsPattern.EndsWith("|")) { lsPattern = lsPattern.Substring(0, lsPattern.Length - 1); }
                    drNewRow["sPattern"] = lsPattern;
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopmatrix42softwaretitle'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = "auto"; drNewRow["sFieldDescription"] = clsString.TranslateItem("shopmatrix42softwaretitletooltip", "guideline", lsLanguage, ref ltblTrans); drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);
                    break;

                // MSIX web applies the gate twice, so the server path and the URL are added
                // together or not at all.
                case "msixweb":
                    lbOnline = true;
                    if (lbChild && lsParentId == "")
                    {
                        lbOnline = false;
                    }
                    if (lbOnline)
                    {
                        drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Local Web Server Path";
                        drNewRow["id"] = "shopmsixserverpath";
                        try { drNewRow["sValue"] = ldtMeta.Select("name='shopmsixserverpath'")[0]["value"].ToString(); } catch { }
                        drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "MSIX Server Path"; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);
                    }
                    lbOnline = true;
                    if (lbChild && lsParentId == "")
                    {
                        lbOnline = false;
                    }
                    if (!lbOnline)
                        break;

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "string"; drNewRow["sName"] = "Web Server URL";
                    drNewRow["id"] = "shopmsixwebserver";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopmsixwebserver'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "MSIX Web Server"; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);
                    break;

                // Both SCCM section names give the same field set, behind the same gate as intune.
                case "sccmadvanced":
                case "sccm":
                    lbOnline = true;
                    if (lbChild && lsParentId == "")
                    {
                        lbOnline = false;
                    }
                    if (!lbOnline)
                        break;

                    // SCCM rows read only the guideline's own value, and most of them set no
                    // iInherit, which stays DBNull. Every SCCM row sets iLockable 0, so the final
                    // loop keeps them all unlocked.
                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string";
                    drNewRow["sName"] = "Site";
                    drNewRow["id"] = "shopsccmsite";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmsite'")[0]["value"].ToString(); } catch { }
                    // The site field is 25 wide, and its tooltip comes from the tooltip
                    // translation group instead of guideline.
                    drNewRow["width"] = "25"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = clsString.TranslateItem("sccmsite", "tooltip", lsLanguage, ref ltblTrans); drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string"; drNewRow["sName"] = "Force Root Server Name";
                    drNewRow["id"] = "shopsccmforcerootserver";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmforcerootserver'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "Force the script to point to your root server."; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string";
                    drNewRow["sName"] = "SCCM Share";
                    drNewRow["id"] = "shopsccmshare";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmshare'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = clsString.TranslateItem("sccmshare", "tooltip", lsLanguage, ref ltblTrans); drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow(); drNewRow["sType"] = "listview"; drNewRow["sName"] = "SCCM Version";
                    drNewRow["id"] = "shopsccmversion";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmversion'")[0]["value"].ToString(); } catch { }
                    lsPattern = "1610:1610|17XX or higher:17XX";
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "17XX"; drNewRow["sFieldDescription"] = "Your SCCM Version, this is used for powershell script compatibility."; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string";
                    drNewRow["sName"] = "Limiting Collection";
                    drNewRow["id"] = "shopsccmlimitcollection";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmlimitcollection'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "Your limiting collection (i.e. All Systems)."; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string";
                    drNewRow["sName"] = "Application Root Path";
                    drNewRow["id"] = "shopsccmapplicationrootpath";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmapplicationrootpath'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "Your Application Root Path within SCCM, leave empty if you want them directly in Applications (i.e. PackagesToTest)."; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string"; drNewRow["sName"] = "Application Name";
                    drNewRow["id"] = "shopsccmapplicationname";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmapplicationname'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "The name of our application, leave empty if you want the download name."; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string";
                    drNewRow["sName"] = "Localized Name";
                    drNewRow["id"] = "shopsccmlocalizednamepattern";
                    lsPattern = "";
                    drNewRow["sPattern"] = lsPattern;
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmlocalizednamepattern'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string"; drNewRow["sName"] = "Administrator Comments";
                    drNewRow["id"] = "shopsccmadmincomments";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmadmincomments'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "Administrator comments of your app."; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string";
                    drNewRow["sName"] = "Collection Install Root Path";
                    drNewRow["id"] = "shopsccmcollectionrootpath";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmcollectionrootpath'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "Your Collection Root Path within SCCM, leave empty if you want them directly in Applications (i.e. InstallCollections)."; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string";
                    drNewRow["sName"] = "Collection Uninstall Root Path";
                    drNewRow["id"] = "shopsccmcollectionuninstallrootpath";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmcollectionuninstallrootpath'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "Your Collection Root Path within SCCM, leave empty if you want them directly in Applications (i.e. InstallCollections)."; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string"; drNewRow["sName"] = "Collection Required Install Name";
                    drNewRow["id"] = "shopsccmcollectioninstallname";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmcollectioninstallname'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "The name of our install collection, leave empty if you want them directly in Applications (i.e. InstallCollections)."; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string"; drNewRow["sName"] = "Collection Required Uninstall Name";
                    drNewRow["id"] = "shopsccmcollectionuninstallname";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmcollectionuninstallname'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "The name of our uninstall collection, leave empty if you want them directly in Applications (i.e. InstallCollections)."; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string"; drNewRow["sName"] = "Collection Available Install Name";
                    drNewRow["id"] = "shopsccmcollectioninstallnameava";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmcollectioninstallnameava'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "The name of our install collection, leave empty if you want them directly in Applications (i.e. InstallCollections)."; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string";
                    drNewRow["sName"] = "Deployment Type Name";
                    drNewRow["id"] = "shopsccmdeploymenttypename";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmdeploymenttypename'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = "The name of our deployment type, leave empty if you want them directly in Applications (i.e. InstallCollections)."; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string";
                    drNewRow["sName"] = "Deployment Install Membership Include Rule";
                    drNewRow["id"] = "shopsccmdeploymentinstmsincluderule";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmdeploymentinstmsincluderule'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string";
                    drNewRow["sName"] = "Deployment Install Membership Exclude Rule";
                    drNewRow["id"] = "shopsccmdeploymentinstmsexcluderule";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmdeploymentinstmsexcluderule'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview";
                    drNewRow["sName"] = clsString.TranslateItem("sccmcollectionrefreshtypetitle", "guideline", lsLanguage, ref ltblTrans);
                    drNewRow["id"] = "shopsccmcollectionrefreshtype";
                    // Five refresh types are stored by name, with Continuous as the default. The
                    // label and tooltip are translated from the guideline group.
                    lsPattern = "None:None|Manual:Manual|Periodic:Periodic|Continuous:Continuous|Both:Both";
                    drNewRow["sPattern"] = lsPattern;
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmcollectionrefreshtype'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "Continuous"; drNewRow["sFieldDescription"] = clsString.TranslateItem("sccmcollectionrefreshtypetooltip", "guideline", lsLanguage, ref ltblTrans); drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview"; drNewRow["sName"] = "Collection Refresh Schedule";
                    drNewRow["id"] = "shopsccmcollectionrefreschedule";
                    // Refresh schedule values 0, 2, 4, 6 and 24 serve as both stored value and
                    // label, with 0 as the default.
                    lsPattern = "0:0|2:2|4:4|6:6|24:24";
                    drNewRow["sPattern"] = lsPattern;
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmcollectionrefreschedule'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "0"; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string";
                    drNewRow["sName"] = "Distribution Point Server";
                    drNewRow["id"] = "shopsccmdefaultsiteserver";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmdefaultsiteserver'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string";
                    drNewRow["sName"] = "or Distribution Point Group";
                    drNewRow["id"] = "shopsccmdefaultsiteservergroup";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmdefaultsiteservergroup'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string"; drNewRow["sName"] = "Domain";
                    drNewRow["id"] = "shopsccmdomain";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmdomain'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string"; drNewRow["sName"] = "Security Scope";
                    drNewRow["id"] = "shopsccmsecurityscope";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmsecurityscope'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string"; drNewRow["sName"] = clsString.TranslateItem("sccmsecuritygroupldaptitle", "guideline", lsLanguage, ref ltblTrans);
                    drNewRow["id"] = "shopsccmsecuritygroupldap";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmsecuritygroupldap'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = clsString.TranslateItem("sccmsecuritygroupldaptooltip", "guideline", lsLanguage, ref ltblTrans); drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string"; drNewRow["sName"] = "Security Server";
                    drNewRow["id"] = "shopsccmsecurityserver";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmsecurityserver'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string"; drNewRow["sName"] = "Security Prefix";
                    drNewRow["id"] = "shopsccmsecurityname";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmsecurityname'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview"; drNewRow["sName"] = "Security Group Type";
                    drNewRow["id"] = "shopsccmsecuritygrouptype";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmsecuritygrouptype'")[0]["value"].ToString(); } catch { }
                    lsPattern = "SecurityGroup:Security Group|SystemGroup:System Group";
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "SecurityGroup"; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview"; drNewRow["sName"] = "Detection Script";
                    drNewRow["id"] = "shopsccmdetectionruletype";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmdetectionruletype'")[0]["value"].ToString(); } catch { }
                    lsPattern = "native:Native|powershell:Powershell";
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "native"; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview"; drNewRow["sName"] = "Distribution Priority";
                    drNewRow["id"] = "shopsccmdistributionpriority";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmdistributionpriority'")[0]["value"].ToString(); } catch { }
                    lsPattern = "low:Low|medium:Medium|high:High";
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "medium"; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview"; drNewRow["sName"] = "Allow clients to share content";
                    drNewRow["id"] = "shopsccmsharesubnet";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmsharesubnet'")[0]["value"].ToString(); } catch { }
                    lsPattern = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview"; drNewRow["sName"] = "Deployment option to use when a client uses a distribution point...";
                    drNewRow["id"] = "shopsccmslownetwork";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmslownetwork'")[0]["value"].ToString(); } catch { }
                    lsPattern = "donothing:Do not download content|download:Download content from distribution point and run locally";
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "donothing"; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview"; drNewRow["sName"] = "Windows Source management for MSI";
                    drNewRow["id"] = "shopsccmsourceupdateproductcode";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmsourceupdateproductcode'")[0]["value"].ToString(); } catch { }
                    lsPattern = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview"; drNewRow["sName"] = "Use Metered Network";
                    drNewRow["id"] = "shopsccmusemeterednetwork";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmusemeterednetwork'")[0]["value"].ToString(); } catch { }
                    lsPattern = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview"; drNewRow["sName"] = "Allow Content Fallback";
                    drNewRow["id"] = "shopsccmallowcontentfallback";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmallowcontentfallback'")[0]["value"].ToString(); } catch { }
                    lsPattern = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview"; drNewRow["sName"] = "Send Wakeup Package";
                    drNewRow["id"] = "shopsccmsendwakeuppackage";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmsendwakeuppackage'")[0]["value"].ToString(); } catch { }
                    lsPattern = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview"; drNewRow["sName"] = "Disable detect associatedcontentdependencies";
                    drNewRow["id"] = "shopsccmdisabledetectacd";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmdisabledetectacd'")[0]["value"].ToString(); } catch { }
                    lsPattern = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview"; drNewRow["sName"] = "Allow Repair";
                    drNewRow["id"] = "shopsccmallowrepairapp";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmallowrepairapp'")[0]["value"].ToString(); } catch { }
                    lsPattern = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview"; drNewRow["sName"] = "Enabled for on-demand distribution";
                    drNewRow["id"] = "shopsccmondemand";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmondemand'")[0]["value"].ToString(); } catch { }
                    lsPattern = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview"; drNewRow["sName"] = "Distribution Settings";
                    drNewRow["id"] = "shopsccmdistributionsettings";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmdistributionsettings'")[0]["value"].ToString(); } catch { }
                    // Three distribution modes are stored as autodownload, onlychanges and manual,
                    // each with a long English label. The default is empty.
                    lsPattern = "autodownload:Automatically download content when packages are assigned to distribution points|onlychanges:Download only content changes to the distribution point|manual:Manually copy the content in this package to the distribution point";
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "100"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string";
                    drNewRow["sName"] = "Maximum allowed run time (minutes)";
                    drNewRow["id"] = "shopsccmmaxallowedruntime";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmmaxallowedruntime'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "25"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);
                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string";
                    drNewRow["sName"] = "Estimated installation time (minutes)";
                    drNewRow["id"] = "shopsccmestimatedruntime";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmestimatedruntime'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "25"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);
                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string";
                    drNewRow["sName"] = "Security Scopes to add";
                    drNewRow["id"] = "shopsccmaddscope";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmaddscope'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "25"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);
                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string";
                    drNewRow["sName"] = "Security Scopes to remove";
                    drNewRow["id"] = "shopsccmremovescope";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmremovescope'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "25"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);
                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "string";
                    drNewRow["sName"] = "Security Scopes to add";
                    drNewRow["id"] = "shopsccmaddscope";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmaddscope'")[0]["value"].ToString(); } catch { }
                    drNewRow["width"] = "25"; drNewRow["iRealVisibility"] = 1; drNewRow["iInherit"] = 0; drNewRow["sDefaultValue"] = ""; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview"; drNewRow["sName"] = "Publish Delay by 50 years";
                    drNewRow["id"] = "shopsccmpublishdelay";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmpublishdelay'")[0]["value"].ToString(); } catch { }
                    lsPattern = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview"; drNewRow["sName"] = "Force Hardware refresh";
                    drNewRow["id"] = "shopsccmrefresh";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmrefresh'")[0]["value"].ToString(); } catch { }
                    lsPattern = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview"; drNewRow["sName"] = "Enable Implicit Uninstalls";
                    drNewRow["id"] = "shopsccmimplicit";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmimplicit'")[0]["value"].ToString(); } catch { }
                    lsPattern = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview"; drNewRow["sName"] = "Force Software refresh";
                    drNewRow["id"] = "shopsccmsoftwareinventory";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmsoftwareinventory'")[0]["value"].ToString(); } catch { }
                    lsPattern = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview"; drNewRow["sName"] = "Force Request of Policy";
                    drNewRow["id"] = "shopsccmrequestmachinepolicy";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmrequestmachinepolicy'")[0]["value"].ToString(); } catch { }
                    lsPattern = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview"; drNewRow["sName"] = "Force Evaluation of Policy";
                    drNewRow["id"] = "shopsccmevaluatemachinepolicy";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmevaluatemachinepolicy'")[0]["value"].ToString(); } catch { }
                    lsPattern = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview"; drNewRow["sName"] = "Force Application Manager";
                    drNewRow["id"] = "shopsccmappmanagerpolicy";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmappmanagerpolicy'")[0]["value"].ToString(); } catch { }
                    lsPattern = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview"; drNewRow["sName"] = "Force Update Agent Assignment Eval";
                    drNewRow["id"] = "shopsccmuseragenteval";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmuseragenteval'")[0]["value"].ToString(); } catch { }
                    lsPattern = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview"; drNewRow["sName"] = "Force SCOM refresh";
                    drNewRow["id"] = "shopsccmrefresh";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopscomrefresh'")[0]["value"].ToString(); } catch { }
                    lsPattern = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview"; drNewRow["sName"] = "Enable SCOM maintenance mode";
                    drNewRow["id"] = "shopscommaintenance";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopscommaintenance'")[0]["value"].ToString(); } catch { }
                    lsPattern = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "disabled"; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    drNewRow = dtNewContent.NewRow();
                    drNewRow["sType"] = "listview"; drNewRow["sName"] = "Add 7z to package";
                    drNewRow["id"] = "shopsccmadd7z";
                    try { drNewRow["sValue"] = ldtMeta.Select("name='shopsccmadd7z'")[0]["value"].ToString(); } catch { }
                    lsPattern = "enabled:" + clsString.TranslateItem("enabled", "global", lsLanguage, ref ltblTrans) + "|disabled:" + clsString.TranslateItem("disabled", "global", lsLanguage, ref ltblTrans);
                    drNewRow["sPattern"] = lsPattern; drNewRow["width"] = "50"; drNewRow["iRealVisibility"] = 1; drNewRow["sDefaultValue"] = "enabled"; drNewRow["sFieldDescription"] = ""; drNewRow["iLockable"] = 0; dtNewContent.Rows.Add(drNewRow);

                    break;
            }

            // Restores READ COMMITTED on this connection before it is closed, undoing the setting
            // made at the start of the method.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            // No database access follows. ldtMeta and dtNewContent are in-memory tables and remain
            // readable after the disconnect.
            loDB.Connected = false;
            loDB = null;

            // Final pass over every row the switch emitted, the same for every section.
            foreach (DataRow row in dtNewContent.Rows)
            {

                // Every row is tagged with base guideline and with the parent id found earlier,
                // which is empty for a top-level guideline.
                row["base"] = "guideline";
                row["parentid"] = lsParentId;
                // Lock normalisation: any value other than 0, including DBNull whose ToString() is
                // empty, becomes 1. Fields that set iLockable 0 stay unlocked and all others end
                // up locked. For example a settings row, which never sets iLockable, leaves with
                // 1.
                if (row["iLockable"].ToString() != "0")
                {
                    row["iLockable"] = 1;
                }
                try
                {
                    // The filter text is built from the row's display name sName, not from its
                    // field id, so a translated label makes the looked-up name depend on
                    // lsLanguage.
                    writeToLogFile("looking for: [name]='inh" + row["sName"].ToString() + "' and guidelineid='" + lsGuidelineId + "'", ClueLogLevel._2_INFO);

                    // Tries to copy sChecked from the matching ldtMeta row. When the filter finds
                    // no row or cannot be evaluated, the empty catch leaves schecked as DBNull.
                    try { row["schecked"] = ldtMeta.Select("[name]='inh" + row["sName"].ToString() + "' and guidelineid='" + lsGuidelineId + "'")[0]["schecked"].ToString(); } catch { }
                    // Only a non-empty result is logged.
                    if (row["schecked"].ToString() != "") { writeToLogFile("and found " + row["schecked"].ToString(), ClueLogLevel._2_INFO); }
                }
                catch { }
            }

            // The table holds only the rows of the requested section, in the order they were
            // added, with the columns stamped by the loop above.
            return dtNewContent;
        }
    }
}
