/*
 * Builds the list of workflow event rules configured for one client, as a DataTable with one row
 * per rule. Each rule lives as several name/value rows in obk_Clients_Meta that share a numeric
 * suffix: a "meta" row gives the target, and rows with other four-letter prefixes add the event
 * code, title, delay, bcc, action, template and condition. The method loads a translation table
 * from menu.xml, the status list and the condition list before the loop. For each rule it combines
 * these into display text and a hidden search tag. The returned table is built fresh on every
 * call.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using WelraNex;
namespace elements
{
    public partial class clsWebElements
    {
        //mail event
        public static DataTable settingsGetDataWorkflowEvent(string lsClientId, string lsConnectionString, string lsLanguage,
                                                    string lsApplicationPath, string lsMapPath)
        {
            // Translation table handed by reference to every clsString.TranslateItem call below;
            // it stays empty when menu.xml is missing or unreadable.
            DataTable ldt = new DataTable();
            // The path is built by plain concatenation, so lsMapPath is expected without a
            // trailing backslash.
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet lds_1 = new DataSet();
                    lds_1.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // Only the second table of the XML is used. If the file has fewer tables or
                    // fails to parse, the empty catch leaves ldt as the empty table created above.
                    ldt = lds_1.Tables[1].Copy();
                }
                catch
                {
                }
            }

            writeToLogFile("settingsgetdatamailevent", ClueLogLevel._2_INFO);
            writeToLogFile("settingsgetdatamailevent: clientid " + lsClientId, ClueLogLevel._2_INFO);
            // Only whether a connection string was given is logged, not its value.
            writeToLogFile("settingsgetdatamailevent: connectionstring " + (string.IsNullOrEmpty(lsConnectionString) ? "(empty)" : "(set)"), ClueLogLevel._2_INFO);

            // Output schema filled row by row in the loop below; "order" is the only non-string
            // column.
            DataTable ldt_1 = new DataTable();
            ldt_1.Columns.Add("id", typeof(String));
            ldt_1.Columns.Add("event", typeof(String));
            ldt_1.Columns.Add("eventtitle", typeof(String));
            ldt_1.Columns.Add("pospone", typeof(String));
            ldt_1.Columns.Add("target", typeof(String));
            ldt_1.Columns.Add("targetbcc", typeof(String));
            ldt_1.Columns.Add("title", typeof(String));
            ldt_1.Columns.Add("action", typeof(String));
            ldt_1.Columns.Add("template", typeof(String));
            ldt_1.Columns.Add("condition", typeof(String));
            ldt_1.Columns.Add("conditiontitle", typeof(String));
            ldt_1.Columns.Add("order", typeof(int));
            ldt_1.Columns.Add("shelper_searchtag", typeof(String));
            ldt_1.Columns.Add("shelper_eventcolor", typeof(String));

            // Called for its effects only; its return value is not used here.
            maileventGetItems(lsClientId, lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath);

            clsDB dbRead = new clsDB("");
            dbRead.ConnectionString = lsConnectionString;
            // Connected is set only after the connection string and timeout, so the session opens
            // with both already in place.
            dbRead.TimeOut = 1800;
            dbRead.Connected = true;
            // Sent as a SQL Server session setting after connecting, so the later reads on this
            // connection do not wait on locks and may see uncommitted rows.
            dbRead.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            DataTable ldtStatus = documentationGetDataStatus(lsClientId, false, lsLanguage, lsConnectionString, lsMapPath);

            DataTable ldtCondition = settingsConditionsGetData("", lsClientId, lsConnectionString, lsApplicationPath, lsMapPath);

            // Every meta row of the client is loaded once and then searched in memory with Select
            // for each rule. Single quotes in the client id are doubled so the id stays inside the
            // SQL string literal.
            DataTable ldtMetaSource = dbRead.GetDataTable("select * from obk_Clients_Meta where client_id='" + (lsClientId ?? "").Replace("'", "''") + "' ", true);

            // "movedto" is translated once up front because every case of the switch below uses
            // it.
            string lsTranslatedMovedto = clsString.TranslateItem("movedto", "global", lsLanguage, ref ldt);
            // Only the rows whose name starts with "meta" drive the loop; each one becomes exactly
            // one output row.
            DataTable ldtName = dbRead.GetDataTable(@"select * from obk_Clients_Meta where obk_Clients_Meta.sName like 'meta%' and client_id='" + (lsClientId ?? "").Replace("'", "''") + "'", true);

            foreach (DataRow dr in ldtName.Rows)
            {
                DataRow drNEW = ldt_1.NewRow();
                // Every "meta" occurrence is removed, so the name "meta12" gives the id "12". This
                // id is the key for all the companion rows looked up below.
                drNEW["id"] = (dr["sName"].ToString()).Replace("meta", "");
                // The value of the "meta" row itself is the rule's target.
                drNEW["target"] = dr["sValue"].ToString();

                // When several rows match, the last one wins; this holds for every lookup loop
                // below.
                foreach (DataRow dr2 in ldtMetaSource.Select("sname='metv" + drNEW["id"].ToString() + "'"))
                {
                    drNEW["event"] = dr2["sValue"].ToString();
                }

                // When there is no "metv" row, the event falls back to the id itself. For example,
                // "meta12" gives the event "12".
                if (drNEW["event"].ToString() == "")
                {
                    foreach (DataRow dr2 in ldtMetaSource.Select("sname='meta" + drNEW["id"].ToString() + "'"))
                    {
                        drNEW["event"] = dr2["sname"].ToString().Replace("meta", "");
                    }
                }

                // The title defaults to the raw event code. A status whose orderstatus_id equals
                // that code replaces it with the status helper text.
                drNEW["eventtitle"] = drNEW["event"].ToString();
                foreach (DataRow dr3 in ldtStatus.Select("orderstatus_id='" + drNEW["event"].ToString() + "'"))
                {
                    drNEW["eventtitle"] = dr3["shelper_status"].ToString();
                }

                // Known stage-move event codes get a composed, translated title of category +
                // "moved to" + target status. Any other code keeps the title set above.
                switch (drNEW["event"].ToString())
                {
                    // In these codes, the suffix 020 maps to orderstatus50, 040 to "compatible",
                    // 110 to orderstatus90 and 120 to orderstatus74. The same mapping repeats for
                    // the integration, sat, uat and other categories.
                    case "integration000000000020":
                        drNEW["eventtitle"] = clsString.TranslateItem("categoryintegration", "global", lsLanguage, ref ldt)
                       + " " + lsTranslatedMovedto
                       + " " + clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref ldt);
                        drNEW["title"] = drNEW["eventtitle"].ToString();
                        break;

                    // A trailing "m" on the code gives the same text as its plain form with "
                    // (manual)" appended.
                    case "integration000000000020m":
                        drNEW["eventtitle"] = clsString.TranslateItem("categoryintegration", "global", lsLanguage, ref ldt)
                       + " " + lsTranslatedMovedto
                       + " " + clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref ldt)
                       + " (manual)";
                        drNEW["title"] = drNEW["eventtitle"].ToString();
                        break;

                    case "integration000000000040":
                        drNEW["eventtitle"] = clsString.TranslateItem("categoryintegration", "global", lsLanguage, ref ldt)
                       + " " + lsTranslatedMovedto
                       + " " + clsString.TranslateItem("compatible", "global", lsLanguage, ref ldt);
                        drNEW["title"] = drNEW["eventtitle"].ToString();
                        break;

                    case "integration000000000040m":
                        drNEW["eventtitle"] = clsString.TranslateItem("categoryintegration", "global", lsLanguage, ref ldt)
                       + " " + lsTranslatedMovedto
                       + " " + clsString.TranslateItem("compatible", "global", lsLanguage, ref ldt)
                       + " (manual)";
                        drNEW["title"] = drNEW["eventtitle"].ToString();
                        break;

                    // The 110 and 120 codes also accept a spelling with one extra zero, and both
                    // spellings produce the same title.
                    case "integration000000000110":
                    case "integration0000000000110":
                        drNEW["eventtitle"] = clsString.TranslateItem("categoryintegration", "global", lsLanguage, ref ldt)
                       + " " + lsTranslatedMovedto
                       + " " + clsString.TranslateItem("orderstatus90", "global", lsLanguage, ref ldt);
                        drNEW["title"] = drNEW["eventtitle"].ToString();
                        break;

                    case "integration000000000120":
                    case "integration0000000000120":
                        drNEW["eventtitle"] = clsString.TranslateItem("categoryintegration", "global", lsLanguage, ref ldt)
                       + " " + lsTranslatedMovedto
                       + " " + clsString.TranslateItem("orderstatus74", "global", lsLanguage, ref ldt);
                        drNEW["title"] = drNEW["eventtitle"].ToString();
                        break;

                    case "sat000000000020":
                        drNEW["eventtitle"] = clsString.TranslateItem("categorysat", "global", lsLanguage, ref ldt)
                       + " " + lsTranslatedMovedto
                       + " " + clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref ldt);
                        drNEW["title"] = drNEW["eventtitle"].ToString();
                        break;

                    case "sat000000000020m":
                        drNEW["eventtitle"] = clsString.TranslateItem("categorysat", "global", lsLanguage, ref ldt)
                       + " " + lsTranslatedMovedto
                       + " " + clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref ldt)
                       + " (manual)";
                        drNEW["title"] = drNEW["eventtitle"].ToString();
                        break;

                    case "sat000000000040":
                        drNEW["eventtitle"] = clsString.TranslateItem("categorysat", "global", lsLanguage, ref ldt)
                       + " " + lsTranslatedMovedto
                       + " " + clsString.TranslateItem("compatible", "global", lsLanguage, ref ldt);
                        drNEW["title"] = drNEW["eventtitle"].ToString();
                        break;

                    case "sat000000000040m":
                        drNEW["eventtitle"] = clsString.TranslateItem("categorysat", "global", lsLanguage, ref ldt)
                       + " " + lsTranslatedMovedto
                       + " " + clsString.TranslateItem("compatible", "global", lsLanguage, ref ldt)
                       + " (manual)";
                        drNEW["title"] = drNEW["eventtitle"].ToString();
                        break;

                    case "sat000000000110":
                    case "sat0000000000110":
                        drNEW["eventtitle"] = clsString.TranslateItem("categorysat", "global", lsLanguage, ref ldt)
                       + " " + lsTranslatedMovedto
                       + " " + clsString.TranslateItem("orderstatus90", "global", lsLanguage, ref ldt);
                        drNEW["title"] = drNEW["eventtitle"].ToString();
                        break;

                    case "sat000000000120":
                    case "sat0000000000120":
                        drNEW["eventtitle"] = clsString.TranslateItem("categorysat", "global", lsLanguage, ref ldt)
                       + " " + lsTranslatedMovedto
                       + " " + clsString.TranslateItem("orderstatus74", "global", lsLanguage, ref ldt);
                        drNEW["title"] = drNEW["eventtitle"].ToString();
                        break;

                    // For example, "uat000000000040m" becomes the translations of categoryuat,
                    // movedto and compatible, joined by spaces, followed by " (manual)".
                    case "uat000000000020":
                        drNEW["eventtitle"] = clsString.TranslateItem("categoryuat", "global", lsLanguage, ref ldt)
                       + " " + lsTranslatedMovedto
                       + " " + clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref ldt);
                        drNEW["title"] = drNEW["eventtitle"].ToString();
                        break;

                    case "uat000000000020m":
                        drNEW["eventtitle"] = clsString.TranslateItem("categoryuat", "global", lsLanguage, ref ldt)
                       + " " + lsTranslatedMovedto
                       + " " + clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref ldt)
                       + " (manual)";
                        drNEW["title"] = drNEW["eventtitle"].ToString();
                        break;

                    case "uat000000000040":
                        drNEW["eventtitle"] = clsString.TranslateItem("categoryuat", "global", lsLanguage, ref ldt)
                       + " " + lsTranslatedMovedto
                       + " " + clsString.TranslateItem("compatible", "global", lsLanguage, ref ldt);
                        drNEW["title"] = drNEW["eventtitle"].ToString();
                        break;

                    case "uat000000000040m":
                        drNEW["eventtitle"] = clsString.TranslateItem("categoryuat", "global", lsLanguage, ref ldt)
                       + " " + lsTranslatedMovedto
                       + " " + clsString.TranslateItem("compatible", "global", lsLanguage, ref ldt)
                       + " (manual)";
                        drNEW["title"] = drNEW["eventtitle"].ToString();
                        break;

                    case "uat000000000110":
                    case "uat0000000000110":
                        drNEW["eventtitle"] = clsString.TranslateItem("categoryuat", "global", lsLanguage, ref ldt)
                       + " " + lsTranslatedMovedto
                       + " " + clsString.TranslateItem("orderstatus90", "global", lsLanguage, ref ldt);
                        drNEW["title"] = drNEW["eventtitle"].ToString();
                        break;

                    case "uat000000000120":
                    case "uat0000000000120":
                        drNEW["eventtitle"] = clsString.TranslateItem("categoryuat", "global", lsLanguage, ref ldt)
                       + " " + lsTranslatedMovedto
                       + " " + clsString.TranslateItem("orderstatus74", "global", lsLanguage, ref ldt);
                        drNEW["title"] = drNEW["eventtitle"].ToString();
                        break;

                    case "other000000000020":
                        drNEW["eventtitle"] = clsString.TranslateItem("categoryother", "global", lsLanguage, ref ldt)
                       + " " + lsTranslatedMovedto
                       + " " + clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref ldt);
                        drNEW["title"] = drNEW["eventtitle"].ToString();
                        break;

                    case "other000000000020m":
                        drNEW["eventtitle"] = clsString.TranslateItem("categoryother", "global", lsLanguage, ref ldt)
                       + " " + lsTranslatedMovedto
                       + " " + clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref ldt)
                       + " (manual)";
                        drNEW["title"] = drNEW["eventtitle"].ToString();
                        break;

                    case "other000000000040":
                        drNEW["eventtitle"] = clsString.TranslateItem("categoryother", "global", lsLanguage, ref ldt)
                       + " " + lsTranslatedMovedto
                       + " " + clsString.TranslateItem("compatible", "global", lsLanguage, ref ldt);
                        drNEW["title"] = drNEW["eventtitle"].ToString();
                        break;

                    case "other000000000040m":
                        drNEW["eventtitle"] = clsString.TranslateItem("categoryother", "global", lsLanguage, ref ldt)
                       + " " + lsTranslatedMovedto
                       + " " + clsString.TranslateItem("compatible", "global", lsLanguage, ref ldt)
                       + " (manual)";
                        drNEW["title"] = drNEW["eventtitle"].ToString();
                        break;

                    case "other000000000110":
                    case "other0000000000110":
                        drNEW["eventtitle"] = clsString.TranslateItem("categoryother", "global", lsLanguage, ref ldt)
                       + " " + lsTranslatedMovedto
                       + " " + clsString.TranslateItem("orderstatus90", "global", lsLanguage, ref ldt);
                        drNEW["title"] = drNEW["eventtitle"].ToString();
                        break;

                    case "other000000000120":
                    case "other0000000000120":
                        drNEW["eventtitle"] = clsString.TranslateItem("categoryother", "global", lsLanguage, ref ldt)
                       + " " + lsTranslatedMovedto
                       + " " + clsString.TranslateItem("orderstatus74", "global", lsLanguage, ref ldt);
                        drNEW["title"] = drNEW["eventtitle"].ToString();
                        break;
                }

                // Here title is set to the event code, then replaced by the value of a "meti" row
                // when one exists.
                drNEW["title"] = drNEW["event"].ToString();
                foreach (DataRow dr2 in ldtMetaSource.Select("sname='meti" + drNEW["id"].ToString() + "'"))
                {
                    drNEW["title"] = dr2["sValue"].ToString();
                }

                // Each remaining field starts from a fixed default and is overwritten by its
                // prefixed meta row: "meth" for pospone, "metb" for bcc, "metc" for action, "mete"
                // for template and "meto" for condition.
                drNEW["pospone"] = "";
                foreach (DataRow dr2 in ldtMetaSource.Select("sName='meth" + drNEW["id"].ToString() + "'"))
                {
                    drNEW["pospone"] = dr2["sValue"].ToString();
                }

                drNEW["targetbcc"] = "";
                foreach (DataRow dr2 in ldtMetaSource.Select("sName='metb" + drNEW["id"].ToString() + "'"))
                {
                    drNEW["targetbcc"] = dr2["sValue"].ToString();
                }

                // When no "metc" row exists, the action defaults to "message" instead of an empty
                // string.
                drNEW["action"] = "message";
                foreach (DataRow dr2 in ldtMetaSource.Select("sname='metc" + drNEW["id"].ToString() + "'"))
                {
                    drNEW["action"] = dr2["sValue"].ToString();
                }

                drNEW["template"] = "";
                foreach (DataRow dr2 in ldtMetaSource.Select("sname='mete" + drNEW["id"].ToString() + "'"))
                {
                    drNEW["template"] = dr2["sValue"].ToString();
                }

                drNEW["condition"] = "";
                foreach (DataRow dr2 in ldtMetaSource.Select("sname='meto" + drNEW["id"].ToString() + "'"))
                {
                    drNEW["condition"] = dr2["sValue"].ToString();
                }

                // The condition title is looked up only when a condition id is set. Otherwise
                // conditiontitle stays unset (DBNull).
                if (drNEW["condition"].ToString() !="")
                {
                    // The condition value is placed unescaped into the Select filter, so a quote
                    // in it can make the expression invalid. The empty catch then leaves
                    // conditiontitle unset.
                    try
                    {
                        foreach (DataRow dr2 in ldtCondition.Select("conditionid='" + drNEW["condition"].ToString() + "'"))
                        {
                            drNEW["conditiontitle"] = dr2["conditiontitle"].ToString();
                        }
                    }
                    catch
                    {
                    }
                }

                // Builds a hidden div whose single-quoted content is a JSON-like object of search
                // control values. For example, title "Welcome", template "t1", action "message"
                // and event "sat000000000020" give { "MainContent_txtTaskSearch":"Welcome
                // t1","MainContent_ddlAction":"all message","MainContent_ddlEvent":"(all)
                // sat000000000020"}.
                drNEW["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtagworkflow\">"
                    + "'"
                    + @"{ ""MainContent_txtTaskSearch"":"""
                    + drNEW["title"].ToString()
                    + @" "
                    + drNEW["template"].ToString()
                    + @""",""MainContent_ddlAction"":""all "
                    + drNEW["action"].ToString()
                    + @""",""MainContent_ddlEvent"":""(all) "
                    + drNEW["event"].ToString()
                    + @"""" + "}"
                    + "'"  + "</div>"; 
                // Every backslash in the finished tag, including any that came from the field
                // values, becomes a space, so the object holds no backslash escape sequences.
                drNEW["shelper_searchtag"] = drNEW["shelper_searchtag"].ToString().Replace(@"\"," ");

                // The row is added only after all of its fields are set, one row for each "meta"
                // row found.
                ldt_1.Rows.Add(drNEW);
            }
            // When the client has no "meta" rows, an empty table with the full schema is returned.
            return ldt_1;
        }

    }
    
    
}
