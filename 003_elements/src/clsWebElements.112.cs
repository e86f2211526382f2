/*
 * Builds the workflow event table for one client by merging event settings stored as prefixed
 * name/value rows in obk_Clients_Meta with the order status list and a fixed set of integration,
 * sat, uat and other events. The method first loads translations from content\menu.xml, then reads
 * the client's meta rows once into memory. It fills a working table in four passes: rows driven by
 * 'mete' settings, one row per order status, entries grouped under a 'metx' identifier, and the
 * fixed events. Within a pass, the settings of one entry are found by swapping the four-letter
 * prefix of a meta name while keeping its suffix. A last pass copies the rows into an export
 * table, adds event names, colours, condition titles and a hidden search tag, and keeps only rows
 * that have an action.
 */
using System;
using System.Data;
using OfficeOpenXml;
using System.Data.Odbc;
using System.IO;
using System.Web;
using System.Data.OleDb;
using System.Linq;

using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using elements;


using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Security.Cryptography;
using Newtonsoft.Json;
using WelraNex;

using Newtonsoft.Json.Converters;




namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Takes the client id, connection string, language code and the physical site root in
        /// lsMapPath; lsApplicationPath is only passed on to maileventGetItems and
        /// settingsConditionsGetData. Returns a new table with one row per configured or built-in
        /// event that ends up with a non-empty action. It opens and closes its own database
        /// connection.
        /// </summary>
        public static DataTable settingsGetDataWorkflowEvent2(string lsClientId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // dtMenu stays an empty table when the file is missing or cannot be read; it is handed
            // by reference to each clsString.TranslateItem call below.
            DataTable dtMenu = new DataTable();
            if (File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    DataSet dsDoc = new DataSet();
                    // Only the second table of the parsed XML (index 1) is kept. If the file
                    // yields fewer than two tables or is not valid XML, the exception is swallowed
                    // and dtMenu stays empty. Copy detaches the table from dsDoc.
                    dsDoc.ReadXml(lsMapPath + @"\content\menu.xml");
                    dtMenu = dsDoc.Tables[1].Copy();
                }
                catch
                {

                }

            }



            // The entry logs write the client id, but only a fixed placeholder text for the
            // connection string, so the connection string itself never reaches the log.
            writeToLogFile("settingsgetdatamailevent",ClueLogLevel._2_INFO);
            writeToLogFile("settingsgetdatamailevent: clientid " + lsClientId,ClueLogLevel._2_INFO);
            writeToLogFile("settingsgetdatamailevent: connectionstring (hidden)",ClueLogLevel._2_INFO);



            // Working table that collects rows from all passes before the export pass. order is
            // the only int column. eventtitle, conditiontitle and the shelper_ columns are filled
            // only during the export pass, and action is set only by the metx pass or the export
            // default.
            DataTable dtData = new DataTable();

            dtData.Columns.Add("id", typeof(string));
            dtData.Columns.Add("event", typeof(string));
            dtData.Columns.Add("eventtitle", typeof(string));
            dtData.Columns.Add("pospone", typeof(string));
            dtData.Columns.Add("target", typeof(string));
            dtData.Columns.Add("title", typeof(string));
            dtData.Columns.Add("action", typeof(string));
            dtData.Columns.Add("template", typeof(string));
            dtData.Columns.Add("condition", typeof(string));
            dtData.Columns.Add("conditiontitle", typeof(string));
            dtData.Columns.Add("order", typeof(int));
            dtData.Columns.Add("shelper_searchtag", typeof(string));
            dtData.Columns.Add("shelper_eventcolor", typeof(string));

            // Event list read through its value, name and color columns. It supplies fallback
            // titles in the metx pass and event names and colours in the export pass.
            DataTable dtEvents = maileventGetItems(lsClientId, lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath);

            // A single connection serves every query in the method. It is opened here and closed
            // only after the export table is built.
            clsDB oDB = new clsDB("");
            oDB.ConnectionString = lsConnectionString;
            oDB.TimeOut = 1800;

            // Setting Connected opens the connection. The isolation command and every query below
            // run on it.
            oDB.Connected = true;

            // Doubling single quotes keeps the id inside its quoted SQL literal. A null id becomes
            // an empty string, which matches only rows with an empty client_id.
            string lsClientIdSql = (lsClientId ?? "").Replace("'", "''");

            // Every query below runs with uncommitted reads allowed. The level is set back to READ
            // COMMITTED just before the connection is closed at the end.
            oDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            // All meta rows of the client are loaded once into dtMete. Most lookups below are
            // in-memory Select calls on this table that match sName exactly, or by LIKE where
            // noted, so they need no further queries.
            DataTable dtMete = oDB.GetDataTable("select * from obk_Clients_Meta where client_id='" + lsClientIdSql + "' ", true);
            // Condition list used in the export pass to turn a condition id into conditiontitle.
            // The first argument is passed as an empty string.
            DataTable dtConditions = settingsConditionsGetData("", lsClientId, lsConnectionString, lsApplicationPath, lsMapPath);

            // First pass: each client meta row whose name starts with 'mete' becomes a candidate
            // row. For a name 'mete' plus suffix X, the rows 'meti' plus X, 'meth' plus X, 'meta'
            // plus X and 'meto' plus X hold the title, pospone, target and condition. The mete
            // row's own value is the template.
            foreach (DataRow row in oDB.GetDataTable("select * from obk_Clients_Meta where obk_Clients_Meta.sName like 'mete%' and client_id='" + lsClientIdSql + "'", true).Rows)
            {
                // Per-row defaults. When no order status matches, the row keeps an empty event and
                // order -1.
                string lsCurrentEvent = "";
                int order = -1;
                string lsCurrentProperty = "";
                string lsCurrentCondition = "";

                // The order status list is queried again for every mete row, in ascending iOrder.
                // A later match overwrites an earlier one, so the last matching status in that
                // order wins.
                foreach (DataRow row2 in oDB.GetDataTable("select * from obk_CodeOrderStatus order by iOrder ASC",true).Rows)
                {
                    string lsOrderStatus = "";
                    try
                    {
                        // Takes the 18 characters that follow the four-letter prefix, lower-cased.
                        // For a name shorter than 22 characters Substring throws; the catch leaves
                        // lsOrderStatus empty, every status is skipped, and the row ends with an
                        // empty event.
                        lsOrderStatus = row["sName"].ToString().ToLower().Substring(4, 18);
                    }
                    catch
                    {

                    }
                    if (lsOrderStatus != "")
                    {
                        // A status matches when its lower-cased orderstatus_id contains the
                        // 18-character fragment anywhere, not only at its start.
                        if (row2["orderstatus_id"].ToString().ToLower().Contains(lsOrderStatus))
                        {

                            lsCurrentEvent = row2["orderstatus_id"].ToString();
                            try
                            {
                                // If iorder cannot be converted, order keeps its previous value:
                                // -1, or the order of an earlier matching status.
                                order = Convert.ToInt32(row2["iorder"]);
                            }
                            catch
                            {

                            }
                            // The stitle value is replaced at once by the translation of the key
                            // 'orderstatus' plus order; stitle is restored only when that
                            // translation is empty. Example: iorder 50 looks up 'orderstatus50'.
                            lsCurrentProperty = row2["stitle"].ToString();
                            lsCurrentProperty = clsString.TranslateItem("orderstatus" + order.ToString(), "global", lsLanguage, ref dtMenu);
                            if (lsCurrentProperty == "")
                            {
                                lsCurrentProperty = row2["stitle"].ToString();
                            }

                            // A client meta row named 'orderstatus' plus order with a non-empty
                            // value overrides both the translation and stitle, so a client can
                            // rename a status.
                            foreach (DataRow rowTitle in dtMete.Select("sname='orderstatus" + order.ToString() + "'"))
                            {
                                if (rowTitle["svalue"].ToString() != "")
                                {
                                    lsCurrentProperty = rowTitle["sValue"].ToString();
                                }
                            }
                        }
                    }
                  }



                // A 'meti' row with the same suffix replaces the title outright. There is no
                // emptiness check here, so an empty meti value also clears the title.
                foreach (DataRow row3 in dtMete.Select("sName='" + row["sName"].ToString().Replace("mete", "meti") + "'"))
                {
                    lsCurrentProperty = row3["sValue"].ToString();
                }
                
                

                // The id is the matched status id, so two mete rows that resolve to the same
                // status share an id.
                DataRow rowData = dtData.NewRow();
                rowData["event"] = lsCurrentEvent;
                rowData["id"] = rowData["event"].ToString();
                rowData["title"] = lsCurrentProperty;
                string lsTarget = row["sValue"].ToString();
                string lsCurrentCode = "";

                // Replacing 'mete' with 'mete' leaves the name unchanged, so this finds the mete
                // row itself and its sValue becomes the template.
                foreach (DataRow row4 in dtMete.Select("sName='" + row["sName"].ToString().Replace("mete", "mete") + "'"))
                {
                    lsCurrentCode = row4["sValue"].ToString();
                }

                // lsCurrentProperty has already been stored as the title. It is cleared and reused
                // to collect the 'meth' value, which goes into pospone.
                lsCurrentProperty = "";
                foreach (DataRow row4 in dtMete.Select("sName='" + row["sName"].ToString().Replace("mete", "meth") + "'"))
                {
                    lsCurrentProperty = row4["sValue"].ToString();
                }

                

                // Target comes only from the 'meta' counterpart. Without one the column is empty,
                // whatever the mete row's own value was.
                lsTarget = "";
                foreach (DataRow row4 in dtMete.Select("sName='" + row["sName"].ToString().Replace("mete", "meta") + "'"))
                {
                    lsTarget = row4["sValue"].ToString();
                }

                lsCurrentCondition = "";
                foreach (DataRow row4 in dtMete.Select("sName='" + row["sName"].ToString().Replace("mete", "meto") + "'"))
                {
                    lsCurrentCondition = row4["sValue"].ToString();
                }

                rowData["target"] = lsTarget;
                rowData["pospone"] = lsCurrentProperty;
                rowData["template"] = lsCurrentCode;
                rowData["order"] = order;
                rowData["condition"] = lsCurrentCondition;

                // A row is added only when no earlier row has the same id. Rows whose status was
                // not found all have id '', so only the first of them is kept.
                if (dtData.Select("id='" + rowData["id"].ToString() + "'").Length == 0)
                {
                    dtData.Rows.Add(rowData);
                }

            }

            // Second pass: one row per order status. A status whose id the first pass already
            // added is skipped at the end, so a configured mete row takes precedence over the
            // plain status row.
            foreach (DataRow row2 in oDB.GetDataTable("select * from obk_CodeOrderStatus order by iOrder ASC", true).Rows)
            {

                DataRow rowAdd = dtData.NewRow();
                rowAdd["event"] = row2["orderstatus_id"].ToString();
                rowAdd["id"] = rowAdd["event"].ToString();
                string lsTitle = row2["stitle"].ToString();
                // Title resolution follows the first pass: the translation of 'orderstatus' plus
                // iOrder, then stitle when the translation is empty, then a non-empty client
                // 'orderstatus' plus iOrder value over both.
                lsTitle = clsString.TranslateItem("orderstatus" + row2["iOrder"].ToString(), "global", lsLanguage, ref dtMenu);
                if (lsTitle == "")
                {
                    lsTitle = row2["stitle"].ToString();
                }

                foreach (DataRow rowTitle in dtMete.Select("sname='orderstatus" + row2["iOrder"].ToString() + "'"))
                {
                    if (rowTitle["svalue"].ToString() != "")
                    {
                        lsTitle = rowTitle["sValue"].ToString();
                    }
                }


                rowAdd["title"] = lsTitle;
                string lsTarget = "";
                // The settings of a status are first looked up by exact name: 'meta', 'mete',
                // 'meth' and 'meto' followed by the full status id give target, template, pospone
                // and condition. The last match wins.
                foreach (DataRow row3 in dtMete.Select("sName='meta" + rowAdd["event"].ToString() + "'"))
                {
                    lsTarget = row3["sValue"].ToString();
                }
                rowAdd["target"] = lsTarget;

                string lsCodeRowAdd = "";
                foreach (DataRow row4 in dtMete.Select("sName ='mete" + rowAdd["event"].ToString() + "'"))
                {
                    lsCodeRowAdd = row4["sValue"].ToString();
                }
                string lsCodeRowAdd2 = "";
                foreach (DataRow row4 in dtMete.Select("sName ='meth" + rowAdd["event"].ToString() + "'"))
                {
                    lsCodeRowAdd2 = row4["sValue"].ToString();
                }

                string lsCodeRowAdd3 = "";
                foreach (DataRow row4 in dtMete.Select("sName ='meto" + rowAdd["event"].ToString() + "'"))
                {
                    lsCodeRowAdd3 = row4["sValue"].ToString();
                }

                // When an exact lookup finds nothing, a LIKE match on the prefix plus the first 30
                // characters of the status id is tried, and the last match wins. Substring(0,30)
                // requires a status id of at least 30 characters; a shorter id raises an exception
                // that nothing in this method catches.
                if (lsTarget == "")
                {
                    foreach (DataRow row4 in dtMete.Select("sName like 'meta" + rowAdd["event"].ToString().Substring(0,30) + "%'"))
                    {
                        lsTarget  = row4["sValue"].ToString();
                    }
                    rowAdd["target"] = lsTarget;
                }
                // Template, pospone and condition fall back the same way, each only when its own
                // exact lookup came back empty.
                if (lsCodeRowAdd == "")
                {
                    foreach (DataRow row4 in dtMete.Select("sName like 'mete" + rowAdd["event"].ToString().Substring(0, 30) + "%'"))
                    {
                        lsCodeRowAdd = row4["sValue"].ToString();
                    }
                }

                if (lsCodeRowAdd2 == "")
                {
                    foreach (DataRow row4 in dtMete.Select("sName like 'meth" + rowAdd["event"].ToString().Substring(0, 30) + "%'"))
                    {
                        lsCodeRowAdd2 = row4["sValue"].ToString();
                    }
                }

                if (lsCodeRowAdd3 == "")
                {
                    foreach (DataRow row4 in dtMete.Select("sName like 'meto" + rowAdd["event"].ToString().Substring(0, 30) + "%'"))
                    {
                        lsCodeRowAdd3 = row4["sValue"].ToString();
                    }
                }


               rowAdd["pospone"] = lsCodeRowAdd2;
               rowAdd["template"] = lsCodeRowAdd;
               rowAdd["condition"] = lsCodeRowAdd3;
               // iOrder is converted without a guard here, so every status must carry a value that
               // converts to an int.
               rowAdd["order"] = Convert.ToInt32(row2["iOrder"]);

                // The id check is what lets first-pass rows win over the status rows built here.
                if (dtData.Select("id='" + rowAdd["id"].ToString() + "'").Length == 0)
                {
                    dtData.Rows.Add(rowAdd);
                }
                


            }


            // Third pass: free-standing workflow entries. Each client meta row named 'metx...'
            // carries an identifier in sValue. The entry's settings are the rows whose names start
            // with 'met' and end with that identifier.
            foreach (DataRow row in oDB.GetDataTable("select * from obk_Clients_Meta where obk_Clients_Meta.sName like 'metx%' and client_id='" + lsClientIdSql + "'", true).Rows)
            {
                string lsUuId = row["sValue"].ToString();

                int order = -1;
                string lsCode = "";
                string lsEvent = "";
                string lsTarget = "";
                string lsTitle = "";
                // Defaults: action is 'message' unless a 'metc' row sets it, and order stays -1
                // because nothing in this pass changes it.
                string lsAction = "message";
                string lsPospone = "";
                string lsCondition = "";

                writeToLogFile("select * from obk_Clients_Meta where obk_clients_meta.sName like 'met%" + lsUuId + "' and client_id='" + lsClientId + "'",ClueLogLevel._2_INFO);
                
                // LIKE 'met%' plus the identifier matches any name that begins with 'met' and ends
                // with the identifier. Quotes in the identifier are doubled for the SQL literal.
                // Rows whose prefix is none of the seven tested below change nothing.
                foreach (DataRow rowItem in oDB.GetDataTable("select * from obk_Clients_Meta where obk_clients_meta.sName like 'met%" + lsUuId.Replace("'", "''") + "' and client_id='" + lsClientIdSql + "'", true).Rows)
                {
                    // Prefix map for this pass: meta is the target, mete the template, metv the
                    // event, meth pospone, meti the title, metc the action and meto the condition.
                    // When several rows share a prefix, the last one returned wins.
                    if (rowItem["sname"].ToString().StartsWith("meta"))
                    {
                        lsTarget = rowItem["sValue"].ToString();
                    }
                    if (rowItem["sname"].ToString().StartsWith("mete"))
                    {
                        lsCode = rowItem["sValue"].ToString();
                    }
                    if (rowItem["sname"].ToString().StartsWith("metv"))
                    {
                        lsEvent = rowItem["sValue"].ToString();
                    }
                    if (rowItem["sname"].ToString().StartsWith("meth"))
                    {
                        lsPospone = rowItem["sValue"].ToString();
                    }
                    if (rowItem["sname"].ToString().StartsWith("meti"))
                    {
                        lsTitle = rowItem["sValue"].ToString();
                    }
                    if (rowItem["sname"].ToString().StartsWith("metc"))
                    {
                        lsAction = rowItem["sValue"].ToString();
                    }
                    if (rowItem["sname"].ToString().StartsWith("meto"))
                    {
                        lsCondition = rowItem["sValue"].ToString();
                    }

                }
                // Without a 'meti' title, the event value is used. When a dtEvents row has that
                // value, its name plus a trailing period replaces it; for example, event 'x' with
                // a dtEvents row of value 'x' and name 'N' gives the title 'N.'.
                if (lsTitle == "")
                {
                    lsTitle = lsEvent;
                    foreach (DataRow rowMail in dtEvents.Rows)
                    {
                        if (rowMail["value"].ToString() == lsTitle)
                        {
                            lsTitle = rowMail["name"].ToString() + ".";
                        }
                    }
                }


                writeToLogFile("phase3: adding row "+lsUuId,ClueLogLevel._2_INFO);

                DataRow rowData = dtData.NewRow();
                rowData["id"] = lsUuId;
                rowData["event"] = lsEvent;
                rowData["title"] = lsTitle;
                rowData["target"] = lsTarget;
                rowData["pospone"] = lsPospone;
                rowData["template"] = lsCode;
                rowData["order"] = order;
                rowData["action"] = lsAction;
                rowData["condition"] = lsCondition;
                writeToLogFile("pahse3: looking for title " + rowData["title"].ToString() + "]",ClueLogLevel._2_INFO);
                // Rows in this pass are deduplicated by title, not by id. An entry is dropped when
                // any row already has the same title, including a status row from the first two
                // passes.
                if (dtData.Select("title='" + rowData["title"].ToString() + "'").Length == 0)
                {
                    // Before the row is added, each of its column values is logged.
                    foreach (DataColumn plainColumn in dtData.Columns)
                    {
                        writeToLogFile("phase3: " + plainColumn.ColumnName + "=" + rowData[plainColumn.ColumnName].ToString(),ClueLogLevel._2_INFO);
                    }
                    dtData.Rows.Add(rowData);
                }
                
            }


            // lsMovedTo is the translated word placed between the category name and the status
            // name in each fixed row's title below.
            string lsMovedTo = clsString.TranslateItem("movedto", "global", lsLanguage, ref dtMenu);

            // Fixed events: for each category (integration, sat, uat, other), rows are added for
            // fixed event codes. Each row reads its target and template from meta rows named
            // 'meta' and 'mete' plus the event code, and most also read 'meth' for pospone. These
            // rows get no id or condition here and are added without any duplicate check.
            DataRow row10 = dtData.NewRow();
            row10["event"] = "integration000000000020";
            // The title joins three translations with single spaces: the category key, lsMovedTo,
            // and a status key such as 'orderstatus50'.
            row10["title"] = clsString.TranslateItem("categoryintegration", "global", lsLanguage, ref dtMenu) + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref dtMenu);
            string lsCurrentTarget = "";
            foreach (DataRow row3 in dtMete.Select("sName='meta" + row10["event"].ToString() + "'"))
            {
                lsCurrentTarget = row3["sValue"].ToString();
            }
            row10["target"] = lsCurrentTarget;
            string lsCurrentTemplate = "";
            foreach (DataRow row4 in dtMete.Select("sName ='mete" + row10["event"].ToString() + "'"))
            {
                lsCurrentTemplate = row4["sValue"].ToString();
            }
            row10["template"] = lsCurrentTemplate;
            // order is a literal set for each fixed row; it is not read from obk_CodeOrderStatus.
            // The integration rows use 50, 90, 74 and 40.
            row10["order"] = 50;
            string lsPospone1 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='meth" + row10["event"].ToString() + "'"))
            {
                lsPospone1 = row4["sValue"].ToString();
            }
            row10["pospone"] = lsPospone1;
            // No action is set on fixed rows, so the export pass keeps one only when a template
            // was found for it, which then gives it the action 'message'.
            dtData.Rows.Add(row10);

            DataRow row20 = dtData.NewRow();
            row20["event"] = "integration000000000110";
            row20["title"] = clsString.TranslateItem("categoryintegration", "global", lsLanguage, ref dtMenu) + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus90", "global", lsLanguage, ref dtMenu);
            string lsCurrentTarget2 = "";
            foreach (DataRow row3 in dtMete.Select("sName='meta" + row20["event"].ToString() + "'"))
            {
                lsCurrentTarget2 = row3["sValue"].ToString();
            }
            row20["target"] = lsCurrentTarget2;
            string lsCurrentTemplate2 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='mete" + row20["event"].ToString() + "'"))
            {
                lsCurrentTemplate2 = row4["sValue"].ToString();
            }
            row20["template"] = lsCurrentTemplate2;
            row20["order"] = 90;
            string lsPospone2 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='meth" + row20["event"].ToString() + "'"))
            {
                lsPospone2 = row4["sValue"].ToString();
            }
            row20["pospone"] = lsPospone2;
            dtData.Rows.Add(row20);

            DataRow row30 = dtData.NewRow();
            row30["event"] = "integration0000000000120";
            row30["title"] = clsString.TranslateItem("categoryintegration", "global", lsLanguage, ref dtMenu) + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus74", "global", lsLanguage, ref dtMenu);
            string lsCurrentTarget3 = "";
            foreach (DataRow row3 in dtMete.Select("sName='meta" + row30["event"].ToString() + "'"))
            {
                lsCurrentTarget3 = row3["sValue"].ToString();
            }
            row30["target"] = lsCurrentTarget3;
            string lsCurrentTemplate3 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='mete" + row30["event"].ToString() + "'"))
            {
                lsCurrentTemplate3 = row4["sValue"].ToString();
            }
            row30["template"] = lsCurrentTemplate3;
            row30["order"] = 74;
            string lsPospone3 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='meth" + row30["event"].ToString() + "'"))
            {
                lsPospone3 = row4["sValue"].ToString();
            }
            row30["pospone"] = lsPospone3;
            dtData.Rows.Add(row30);

            DataRow row40 = dtData.NewRow();
            row40["event"] = "integration000000000040";
            row40["title"] = clsString.TranslateItem("categoryintegration", "global", lsLanguage, ref dtMenu) + " " + lsMovedTo + " " + clsString.TranslateItem("compatible", "global", lsLanguage, ref dtMenu);
            string lsCurrentTarget4 = "";
            foreach (DataRow row3 in dtMete.Select("sName='meta" + row40["event"].ToString() + "'"))
            {
                lsCurrentTarget4 = row3["sValue"].ToString();
            }
            row40["target"] = lsCurrentTarget4;
            string lsCurrentTemplate4 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='mete" + row40["event"].ToString() + "'"))
            {
                lsCurrentTemplate4 = row4["sValue"].ToString();
            }
            row40["template"] = lsCurrentTemplate4;
            row40["order"] = 40;
            string lsPospone4 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='meth" + row40["event"].ToString() + "'"))
            {
                lsPospone4 = row4["sValue"].ToString();
            }
            row40["pospone"] = lsPospone4;
            dtData.Rows.Add(row40);

            // The sat category follows the same pattern, with orders 20, 50, 110, 120, 40 and 41.
            DataRow row50 = dtData.NewRow();
            row50["event"] = "sat000000000020";
            row50["title"] = clsString.TranslateItem("categorysat", "global", lsLanguage, ref dtMenu) + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref dtMenu);
            string lsCurrentTarget5 = "";
            foreach (DataRow row3 in dtMete.Select("sName='meta" + row50["event"].ToString() + "'"))
            {
                lsCurrentTarget5 = row3["sValue"].ToString();
            }
            row50["target"] = lsCurrentTarget5;
            string lsCurrentTemplate5 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='mete" + row50["event"].ToString() + "'"))
            {
                lsCurrentTemplate5 = row4["sValue"].ToString();
            }
            row50["template"] = lsCurrentTemplate5;
            row50["order"] = 20;
            string lsPospone5 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='meth" + row50["event"].ToString() + "'"))
            {
                lsPospone5 = row4["sValue"].ToString();
            }
            row50["pospone"] = lsPospone5;
            dtData.Rows.Add(row50);

            DataRow row501 = dtData.NewRow();
            // '(manual)' variants use their own event code ending in 'm', so their settings are
            // stored under separate meta names and the title gets a ' (manual)' suffix.
            row501["event"] = "sat000000000020m";
            row501["title"] = clsString.TranslateItem("categorysat", "global", lsLanguage, ref dtMenu) + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref dtMenu) + " (manual)";
            string lsCurrentTarget51 = "";
            foreach (DataRow row3 in dtMete.Select("sName='meta" + row501["event"].ToString() + "'"))
            {
                lsCurrentTarget51 = row3["sValue"].ToString();
            }
            row501["target"] = lsCurrentTarget51;
            string lsCurrentTemplate51 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='mete" + row501["event"].ToString() + "'"))
            {
                lsCurrentTemplate51 = row4["sValue"].ToString();
            }
            row501["template"] = lsCurrentTemplate51;
            row501["order"] = 50;
            // This variant sets no pospone, so the column stays DBNull, which becomes an empty
            // string wherever it is read through ToString.
            dtData.Rows.Add(row501);



            DataRow row60 = dtData.NewRow();
            row60["event"] = "sat0000000000110";
            row60["title"] = clsString.TranslateItem("categorysat", "global", lsLanguage, ref dtMenu) + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus90", "global", lsLanguage, ref dtMenu);
            string lsCurrentTarget6 = "";
            foreach (DataRow row3 in dtMete.Select("sName='meta" + row60["event"].ToString() + "'"))
            {
                lsCurrentTarget6 = row3["sValue"].ToString();
            }
            row60["target"] = lsCurrentTarget6;
            string lsCurrentTemplate6 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='mete" + row60["event"].ToString() + "'"))
            {
                lsCurrentTemplate6 = row4["sValue"].ToString();
            }
            row60["template"] = lsCurrentTemplate6;
            row60["order"] = 110;
            string lsPospone6 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='meth" + row60["event"].ToString() + "'"))
            {
                lsPospone6 = row4["sValue"].ToString();
            }
            row60["pospone"] = lsPospone6;
            dtData.Rows.Add(row60);

            DataRow row70 = dtData.NewRow();
            row70["event"] = "sat0000000000120";
            row70["title"] = clsString.TranslateItem("categorysat", "global", lsLanguage, ref dtMenu) + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus74", "global", lsLanguage, ref dtMenu);
            string lsCurrentTarget7 = "";
            foreach (DataRow row3 in dtMete.Select("sName='meta" + row70["event"].ToString() + "'"))
            {
                lsCurrentTarget7 = row3["sValue"].ToString();
            }
            row70["target"] = lsCurrentTarget7;
            string lsCurrentTemplate7 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='mete" + row70["event"].ToString() + "'"))
            {
                lsCurrentTemplate7 = row4["sValue"].ToString();
            }
            row70["template"] = lsCurrentTemplate7;
            row70["order"] = 120;
            string lsPospone7 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='meth" + row70["event"].ToString() + "'"))
            {
                lsPospone7 = row4["sValue"].ToString();
            }
            row70["pospone"] = lsPospone7;
            dtData.Rows.Add(row70);

            DataRow row80 = dtData.NewRow();
            row80["event"] = "sat000000000040";
            row80["title"] = clsString.TranslateItem("categorysat", "global", lsLanguage, ref dtMenu) + " " + lsMovedTo + " " + clsString.TranslateItem("compatible", "global", lsLanguage, ref dtMenu);
            string lsCurrentTarget8 = "";
            foreach (DataRow row3 in dtMete.Select("sName='meta" + row80["event"].ToString() + "'"))
            {
                lsCurrentTarget8 = row3["sValue"].ToString();
            }
            row80["target"] = lsCurrentTarget8;
            string lsCurrentTemplate8 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='mete" + row80["event"].ToString() + "'"))
            {
                lsCurrentTemplate8 = row4["sValue"].ToString();
            }
            row80["template"] = lsCurrentTemplate8;
            row80["order"] = 40;
            string lsPospone8 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='meth" + row80["event"].ToString() + "'"))
            {
                lsPospone8 = row4["sValue"].ToString();
            }
            row80["pospone"] = lsPospone8;
            dtData.Rows.Add(row80);

            DataRow row800 = dtData.NewRow();
            row800["event"] = "sat000000000040m";
            row800["title"] = clsString.TranslateItem("categorysat", "global", lsLanguage, ref dtMenu) + " " + lsMovedTo + " " + clsString.TranslateItem("compatible", "global", lsLanguage, ref dtMenu) + " (manual)";
            string lsCurrentTarget81 = "";
            foreach (DataRow row3 in dtMete.Select("sName='meta" + row800["event"].ToString() + "'"))
            {
                lsCurrentTarget81 = row3["sValue"].ToString();
            }
            row800["target"] = lsCurrentTarget81;
            string lsCurrentTemplate81 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='mete" + row800["event"].ToString() + "'"))
            {
                lsCurrentTemplate81 = row4["sValue"].ToString();
            }
            row800["template"] = lsCurrentTemplate81;
            row800["order"] = 41;
            string lsPospone81 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='meth" + row800["event"].ToString() + "'"))
            {
                lsPospone81 = row4["sValue"].ToString();
            }
            row800["pospone"] = lsPospone81;
            dtData.Rows.Add(row800);

            // The uat category follows the same pattern, with orders 50, 50, 90, 120, 40 and 40.
            DataRow row90 = dtData.NewRow();
            row90["event"] = "uat000000000020";
            row90["title"] = clsString.TranslateItem("categoryuat", "global", lsLanguage, ref dtMenu) + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref dtMenu);
            string lsCurrentTarget9 = "";
            foreach (DataRow row3 in dtMete.Select("sName='meta" + row90["event"].ToString() + "'"))
            {
                lsCurrentTarget9 = row3["sValue"].ToString();
            }
            row90["target"] = lsCurrentTarget9;
            string lsCurrentTemplate9 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='mete" + row90["event"].ToString() + "'"))
            {
                lsCurrentTemplate9 = row4["sValue"].ToString();
            }
            row90["template"] = lsCurrentTemplate9;
            row90["order"] = 50;
            string lsPospone9 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='meth" + row90["event"].ToString() + "'"))
            {
                lsPospone9 = row4["sValue"].ToString();
            }
            row90["pospone"] = lsPospone9;
            dtData.Rows.Add(row90);

            DataRow row901 = dtData.NewRow();
            row901["event"] = "uat000000000020m";
            row901["title"] = clsString.TranslateItem("categoryuat", "global", lsLanguage, ref dtMenu) + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref dtMenu) + " (manual)";
            string lsCurrentTarget91 = "";
            foreach (DataRow row3 in dtMete.Select("sName='meta" + row901["event"].ToString() + "'"))
            {
                lsCurrentTarget91 = row3["sValue"].ToString();
            }
            row901["target"] = lsCurrentTarget91;
            string lsCurrentTemplate91 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='mete" + row901["event"].ToString() + "'"))
            {
                lsCurrentTemplate91 = row4["sValue"].ToString();
            }
            row901["template"] = lsCurrentTemplate91;
            row901["order"] = 50;
            string lsPospone91 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='meth" + row901["event"].ToString() + "'"))
            {
                lsPospone91 = row4["sValue"].ToString();
            }
            row901["pospone"] = lsPospone91;
            dtData.Rows.Add(row901);

            DataRow row100 = dtData.NewRow();
            row100["event"] = "uat0000000000110";
            row100["title"] = clsString.TranslateItem("categoryuat", "global", lsLanguage, ref dtMenu) + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus90", "global", lsLanguage, ref dtMenu);
            string lsCurrentTarget10 = "";
            foreach (DataRow row3 in dtMete.Select("sName='meta" + row100["event"].ToString() + "'"))
            {
                lsCurrentTarget10 = row3["sValue"].ToString();
            }
            row100["target"] = lsCurrentTarget10;
            string lsCurrentTemplate10 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='mete" + row100["event"].ToString() + "'"))
            {
                lsCurrentTemplate10 = row4["sValue"].ToString();
            }
            row100["template"] = lsCurrentTemplate10;
            row100["order"] = 90;
            string lsPospone10 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='meth" + row100["event"].ToString() + "'"))
            {
                lsPospone10 = row4["sValue"].ToString();
            }
            row100["pospone"] = lsPospone10;
            dtData.Rows.Add(row100);

            DataRow row110 = dtData.NewRow();
            row110["event"] = "uat0000000000120";
            row110["title"] = clsString.TranslateItem("categoryuat", "global", lsLanguage, ref dtMenu) + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus74", "global", lsLanguage, ref dtMenu);
            string lsCurrentTarget11 = "";
            foreach (DataRow row3 in dtMete.Select("sName='meta" + row110["event"].ToString() + "'"))
            {
                lsCurrentTarget11 = row3["sValue"].ToString();
            }
            row110["target"] = lsCurrentTarget11;
            string lsCurrentTemplate11 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='mete" + row110["event"].ToString() + "'"))
            {
                lsCurrentTemplate11 = row4["sValue"].ToString();
            }
            row110["template"] = lsCurrentTemplate11;
            row110["order"] = 120;
            string lsPospone11 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='meth" + row110["event"].ToString() + "'"))
            {
                lsPospone11 = row4["sValue"].ToString();
            }
            row110["pospone"] = lsPospone11;
            dtData.Rows.Add(row110);

            DataRow row120 = dtData.NewRow();
            row120["event"] = "uat000000000040";
            row120["title"] = clsString.TranslateItem("categoryuat", "global", lsLanguage, ref dtMenu) + " " + lsMovedTo + " " + clsString.TranslateItem("compatible", "global", lsLanguage, ref dtMenu);
            string lsCurrentTarget12 = "";
            foreach (DataRow row3 in dtMete.Select("sName='meta" + row120["event"].ToString() + "'"))
            {
                lsCurrentTarget12 = row3["sValue"].ToString();
            }
            row120["target"] = lsCurrentTarget12;
            string lsCurrentTemplate12 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='mete" + row120["event"].ToString() + "'"))
            {
                lsCurrentTemplate12 = row4["sValue"].ToString();
            }
            row120["template"] = lsCurrentTemplate12;
            row120["order"] = 40;
            string lsPospone12 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='meth" + row120["event"].ToString() + "'"))
            {
                lsPospone12 = row4["sValue"].ToString();
            }
            row120["pospone"] = lsPospone12;
            dtData.Rows.Add(row120);

            DataRow row130 = dtData.NewRow();
            row130["event"] = "uat000000000040m";
            row130["title"] = clsString.TranslateItem("categoryuat", "global", lsLanguage, ref dtMenu) + " " + lsMovedTo + " " + clsString.TranslateItem("compatible", "global", lsLanguage, ref dtMenu) + " (manual)";
            string lsCurrentTarget13 = "";
            foreach (DataRow row3 in dtMete.Select("sName='meta" + row130["event"].ToString() + "'"))
            {
                lsCurrentTarget13 = row3["sValue"].ToString();
            }
            row130["target"] = lsCurrentTarget13;
            string lsCurrentTemplate13 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='mete" + row130["event"].ToString() + "'"))
            {
                lsCurrentTemplate13 = row4["sValue"].ToString();
            }
            row130["template"] = lsCurrentTemplate13;
            row130["order"] = 40;
            string lsPospone13 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='meth" + row130["event"].ToString() + "'"))
            {
                lsPospone13 = row4["sValue"].ToString();
            }
            row130["pospone"] = lsPospone13;
            dtData.Rows.Add(row130);

            // The other category follows the same pattern, with orders 50, 50, 90, 120, 40 and 40.
            DataRow row140 = dtData.NewRow();
            row140["event"] = "other000000000020";
            row140["title"] = clsString.TranslateItem("categoryother", "global", lsLanguage, ref dtMenu) + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref dtMenu);
            string lsCurrentTarget14 = "";
            foreach (DataRow row3 in dtMete.Select("sName='meta" + row140["event"].ToString() + "'"))
            {
                lsCurrentTarget14 = row3["sValue"].ToString();
            }
            row140["target"] = lsCurrentTarget14;
            string lsCurrentTemplate14 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='mete" + row140["event"].ToString() + "'"))
            {
                lsCurrentTemplate14 = row4["sValue"].ToString();
            }
            row140["template"] = lsCurrentTemplate14;
            row140["order"] = 50;
            string lsPospone14 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='meth" + row140["event"].ToString() + "'"))
            {
                lsPospone14 = row4["sValue"].ToString();
            }
            row140["pospone"] = lsPospone14;
            dtData.Rows.Add(row140);

            DataRow rowO8 = dtData.NewRow();
            rowO8["event"] = "other000000000020m";
            rowO8["title"] = clsString.TranslateItem("categoryother", "global", lsLanguage, ref dtMenu) + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref dtMenu) + " (manual)";
            string lsCurrentTargetO81 = "";
            foreach (DataRow row3 in dtMete.Select("sName='meta" + rowO8["event"].ToString() + "'"))
            {
                lsCurrentTargetO81 = row3["sValue"].ToString();
            }
            rowO8["target"] = lsCurrentTargetO81;
            string lsCurrentTemplateO81 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='mete" + rowO8["event"].ToString() + "'"))
            {
                lsCurrentTemplateO81 = row4["sValue"].ToString();
            }
            rowO8["template"] = lsCurrentTemplateO81;
            rowO8["order"] = 50;
            string lsPosponeO81 = "";
            foreach (DataRow rowP81 in dtMete.Select("sName ='meth" + rowO8["event"].ToString() + "'"))
            {
                lsPosponeO81 = rowP81["sValue"].ToString();
            }
            rowO8["pospone"] = lsPosponeO81;
            dtData.Rows.Add(rowO8);

            DataRow row150 = dtData.NewRow();
            row150["event"] = "other0000000000110";
            row150["title"] = clsString.TranslateItem("categoryother", "global", lsLanguage, ref dtMenu) + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus90", "global", lsLanguage, ref dtMenu);
            string lsCurrentTarget15 = "";
            foreach (DataRow row3 in dtMete.Select("sName='meta" + row150["event"].ToString() + "'"))
            {
                lsCurrentTarget15 = row3["sValue"].ToString();
            }
            row150["target"] = lsCurrentTarget15;
            string lsCurrentTemplate15 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='mete" + row150["event"].ToString() + "'"))
            {
                lsCurrentTemplate15 = row4["sValue"].ToString();
            }
            row150["template"] = lsCurrentTemplate15;
            row150["order"] = 90;
            string lsPospone15 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='meth" + row150["event"].ToString() + "'"))
            {
                lsPospone15 = row4["sValue"].ToString();
            }
            row150["pospone"] = lsPospone15;
            dtData.Rows.Add(row150);

            DataRow row160 = dtData.NewRow();
            row160["event"] = "other0000000000120";
            row160["title"] = clsString.TranslateItem("categoryother", "global", lsLanguage, ref dtMenu) + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus74", "global", lsLanguage, ref dtMenu);
            string lsCurrentTarget16 = "";
            foreach (DataRow row3 in dtMete.Select("sName='meta" + row160["event"].ToString() + "'"))
            {
                lsCurrentTarget16 = row3["sValue"].ToString();
            }
            row160["target"] = lsCurrentTarget16;
            string lsCurrentTemplate16 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='mete" + row160["event"].ToString() + "'"))
            {
                lsCurrentTemplate16 = row4["sValue"].ToString();
            }
            row160["template"] = lsCurrentTemplate16;
            row160["order"] = 120;
            string lsPospone16 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='meth" + row160["event"].ToString() + "'"))
            {
                lsPospone16 = row4["sValue"].ToString();
            }
            row160["pospone"] = lsPospone16;
            dtData.Rows.Add(row160);

            DataRow row170 = dtData.NewRow();
            row170["event"] = "other000000000040";
            row170["title"] = clsString.TranslateItem("categoryother", "global", lsLanguage, ref dtMenu) + " " + lsMovedTo + " " + clsString.TranslateItem("compatible", "global", lsLanguage, ref dtMenu);
            string lsCurrentTarget17 = "";
            foreach (DataRow row3 in dtMete.Select("sName='meta" + row170["event"].ToString() + "'"))
            {
                lsCurrentTarget17 = row3["sValue"].ToString();
            }
            row170["target"] = lsCurrentTarget17;
            string lsCurrentTemplate17 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='mete" + row170["event"].ToString() + "'"))
            {
                lsCurrentTemplate17 = row4["sValue"].ToString();
            }
            row170["template"] = lsCurrentTemplate17;
            row170["order"] = 40;
            string lsPospone17 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='meth" + row170["event"].ToString() + "'"))
            {
                lsPospone17 = row4["sValue"].ToString();
            }
            row170["pospone"] = lsPospone17;
            dtData.Rows.Add(row170);

            DataRow row180 = dtData.NewRow();
            row180["event"] = "other000000000040m";
            row180["title"] = clsString.TranslateItem("categoryother", "global", lsLanguage, ref dtMenu) + " " + lsMovedTo + " " + clsString.TranslateItem("compatible", "global", lsLanguage, ref dtMenu) + " (manual)";
            string lsCurrentTarget18 = "";
            foreach (DataRow row3 in dtMete.Select("sName='meta" + row180["event"].ToString() + "'"))
            {
                lsCurrentTarget18 = row3["sValue"].ToString();
            }
            row180["target"] = lsCurrentTarget18;
            string lsCurrentTemplate18 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='mete" + row180["event"].ToString() + "'"))
            {
                lsCurrentTemplate18 = row4["sValue"].ToString();
            }
            row180["template"] = lsCurrentTemplate18;
            row180["order"] = 40;
            string lsPospone18 = "";
            foreach (DataRow row4 in dtMete.Select("sName ='meth" + row180["event"].ToString() + "'"))
            {
                lsPospone18 = row4["sValue"].ToString();
            }
            row180["pospone"] = lsPospone18;
            dtData.Rows.Add(row180);
            
            
            // Logs the working row count before filtering, so it can be compared with the count
            // after filtering below.
            string message1 = "finaltable has ";
            int num = dtData.Rows.Count;
            writeToLogFile(message1+ num.ToString(),ClueLogLevel._2_INFO);

            // Export pass. Clone copies only the column layout, so dtExport starts empty. Select
            // with an empty filter returns every working row.
            DataTable dtExport = dtData.Clone();
            foreach (DataRow plainRow in dtData.Select(""))
            {

                DataRow rowExport = dtExport.NewRow();
                foreach (DataColumn plainColumn in dtData.Columns)
                {
                    rowExport[plainColumn.ColumnName] = plainRow[plainColumn.ColumnName];
                }
                // Fixed rows, and any other row with an empty id, take their event code as id.
                if (rowExport["id"].ToString() == "")
                {
                    rowExport["id"] = rowExport["event"].ToString();
                }

                // The event name and colour come from the dtEvents row whose value equals the
                // event. With several matches the last one wins; with none, both stay unset.
                foreach (DataRow rowMail in dtEvents.Select("value='" + rowExport["event"].ToString() + "'"))
                {
                    rowExport["eventtitle"] = rowMail["name"].ToString();
                    rowExport["shelper_eventcolor"] = rowMail["color"].ToString();
                }

                // A row with a template but no action defaults to 'message'. Rows from the metx
                // pass already carry an action unless their metc value was empty.
                if (rowExport["template"].ToString() != "" && rowExport["action"].ToString() == "")
                {
                    rowExport["action"] = "message";
                }

                // conditiontitle is looked up by condition id. An empty condition matches only a
                // condition whose id is empty.
                foreach (DataRow rowCondition in dtConditions.Select("conditionid='" + rowExport["condition"].ToString() + "'"))
                {
                    rowExport["conditiontitle"] = rowCondition["conditiontitle"].ToString();
                }

                // The search tag is a hidden div holding a JSON-like object. Its three keys hold
                // title plus template as search text, the action prefixed with 'all ', and the
                // event prefixed with '(all) '. Values are inserted as they are.
                rowExport["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtagworkflow\">'{ \"MainContent_txtTaskSearch\":\"" + rowExport["title"].ToString() + " " + rowExport["template"].ToString() + "\",\"MainContent_ddlAction\":\"all " + rowExport["action"].ToString() + "\",\"MainContent_ddlEvent\":\"(all) " + rowExport["event"].ToString() + "\"}'</div>";
                // Every backslash in the whole tag, including any from the inserted values, is
                // turned into a space.
                rowExport["shelper_searchtag"] = rowExport["shelper_searchtag"].ToString().Replace(@"\", @" ");
                // eventtitle falls back to the raw event code when no dtEvents row matched.
                if (rowExport["eventtitle"].ToString() == "")
                {
                    rowExport["eventtitle"] = rowExport["event"].ToString();
                }

                // Only rows that end up with an action are returned. A row with neither a template
                // nor an action is dropped here.
                if (rowExport["action"].ToString() != "")
                {
                    dtExport.Rows.Add(rowExport);
                }

            }


            // Count after filtering, logged for comparison with the earlier count.
            string message2 = "realfinaltable has ";
            int num2 = dtExport.Rows.Count;
            writeToLogFile(message2 + num2.ToString(),ClueLogLevel._2_INFO);

            // Restores READ COMMITTED on this connection before it is closed, then drops the
            // reference to the database object.
            oDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            oDB.Connected = false;
            oDB = null;

            // Every exported column value is logged, one entry per column per row, with '=2'
            // between the column name and the value.
            foreach (DataRow plainRow in dtExport.Select(""))
            {

                foreach (DataColumn plainColumn in plainRow.Table.Columns)
                {
                    writeToLogFile(plainColumn.ColumnName + "=2" + plainRow[plainColumn.ColumnName].ToString(),ClueLogLevel._2_INFO);
                }
            }

            // Rows come back in the order the passes added them, not sorted by the order column.
            return dtExport;

 
        }



    }

}
