/*
 * Builds the subject, body and recipient list of a notification mail for one client. The inputs
 * are a template name and a pipe-separated list of ids, which may be orders, deployments, tickets
 * or a log entry. A shared database connection is opened first, and a switch over the built-in
 * template names then resolves the records and writes default German text. In most cases that text
 * is replaced by per-client template files, run through PrepareMailContentWithVars. Next, a
 * client-configured template with the same name may override recipient, body and subject again.
 * Last, %verdict...% placeholders left in the body are filled from snapshot and custom-field
 * files. All results leave through the ref parameters.
 */
using System;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using System.Runtime.Remoting;
using System.Web;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Data;
using System.Xml;
using System.Drawing.Imaging;
using System.Runtime.ExceptionServices;
using System.Net.Http;


namespace elements
{
    public partial class clsRESTCommand
    {
        /// <summary>
        /// Doubles every single quote so that a value spliced between quotes in the SQL strings of
        /// this method stays inside its literal. For example, ab'c becomes ab''c. Every id, name or
        /// looked-up value concatenated into a query below passes through here first.
        /// </summary>
        private static string EscapeSqlValue(string lsValue)
        {
            // A null value is handed back unchanged, so the caller's concatenation inserts nothing
            // for it.
            if (lsValue == null)
                return lsValue;
            // Only single quotes are touched. Other characters, such as percent signs or brackets,
            // reach the query text as they stand.
            return lsValue.Replace("'", "''");
        }

        /// <summary>
        /// Builds the path of a file inside one client's folder under lsMapPath and returns it only
        /// when both the client id and the relative path resolve inside that folder. Otherwise it
        /// returns null, and it also returns null when Path.GetFullPath throws on malformed input.
        /// Callers pass the result straight to File.OpenText, File.ReadAllText or File.Exists. A
        /// null therefore either throws inside their own catch blocks or makes File.Exists return
        /// false, and in both cases the default text is kept.
        /// </summary>
        private static string GetClientFilePath(string lsMapPath, string lsClientId, string lsRelativePath)
        {
            // The value returned on success is this concatenation as built, not the normalized
            // full path; the checks below only decide whether it is returned at all.
            string lsPath = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\" + lsRelativePath;
            try
            {
                // The trailing separator is trimmed so that the parent comparison and the prefix
                // test below compare like with like.
                string lsClientsFolder = Path.GetFullPath(lsMapPath + "\\FentatiaData\\clients\\").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Resolves the client folder on its own, so that a client id containing "." or
                // ".." segments is normalized before it is compared.
                string lsClientFolder = Path.GetFullPath(lsClientsFolder + "\\" + lsClientId + "\\").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Requires the client folder to be a direct child of the clients folder. A client
                // id such as ".." resolves to a different parent and yields null, and so does one
                // containing a separator, such as "a\\b".
                if (!string.Equals(Path.GetDirectoryName(lsClientFolder), lsClientsFolder, StringComparison.OrdinalIgnoreCase))
                    return null;
                // The extra separator in the prefix stops a sibling folder such as "clientX2" from
                // matching "clientX".
                if (!Path.GetFullPath(lsPath).StartsWith(lsClientFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return null;
            }
            catch
            {
                // Path.GetFullPath throws on characters or forms it cannot accept, and any such
                // failure is treated the same as a path outside the client folder.
                return null;
            }
            // Reached only when both containment checks passed. For example, the relative path
            // "mailtemplate\\x.txt" is returned, while "..\\other\\x.txt" would have produced
            // null.
            return lsPath;
        }

        /// <summary>
        /// Takes the caller's recipient in lsTargetMail as the default, may replace it, and returns
        /// subject, body and recipient through the ref parameters. lsTargetBCC is written only by
        /// the uatinvitation and satinvitation cases. The work runs in three stages in a fixed
        /// order: the built-in switch, then the client template override, then verdict placeholder
        /// expansion. Each later stage sees the values the earlier ones left.
        /// </summary>
        public static void PrepareMailContent(string lsClientId, string lsTemplate, string lsItems, string lsConnectionString, ref string lsTargetMail, ref string lsTargetBCC, ref string lsSubject, ref string lsMessage, ref string lsTargetFirstName, ref string lsTargetLastName, ref string lsTargetGender, DataTable loCustomFieldTable, DataTable loAllCustomFields, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // Starts as an empty table so the TranslateItem calls in the verdict sections at the
            // end always receive a table, even when menu.xml is missing or unreadable.
            DataTable loMenuInfoList = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    // The menu file is read into a DataSet, which turns its XML elements into
                    // tables.
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");

                    // Takes the second table of the menu XML. If the file yields fewer tables, the
                    // indexer throws, and the empty catch leaves the empty table in place.
                    loMenuInfoList = loDataSet.Tables[1].Copy();
                }
                catch
                {

                }
            }
            
            // One connection is opened here and shared by every query in the method; it is
            // released at the end by setting Connected back to false.
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.Connected = true;
            // Filled by whichever case resolves an order, and then used to load that order's
            // custom field content for template substitution. It stays empty in cases that resolve
            // no order, such as bugreport and syslog.
            string lsOrderId = "";


            clsRESTCommand.writeToLogFile("targetmail is " + lsTargetMail, false);
            clsRESTCommand.writeToLogFile("PrepareMailContent language is " + lsLanguage, false);

            // For a non-null string this is a no-op. A null recipient makes ToString throw, and
            // the empty catch leaves it null.
            try
            { lsTargetMail = lsTargetMail.ToString(); }
            catch
            { }


            // Keeps the caller's recipient before any case replaces it. The client template stage
            // restores this value when the recipient it resolves contains no "@".
            string lsStandardTargetMail = lsTargetMail;
            string lsClientName = "";
            // The client's display name goes into the update report subjects and into every
            // substitution call; it stays empty when no client row matches.
            DataTable loClientData = loDB.GetDataTable("SELECT * FROM [cus_Clients] WHERE [client_id]='" + EscapeSqlValue(lsClientId) + "'", true);
            if (loClientData.Rows.Count > 0)
            {
                lsClientName = loClientData.Rows[0]["sName"].ToString();
            }
            loClientData.Dispose();

            clsRESTCommand.writeToLogFile("preparing mail for " + lsTemplate + " " + lsItems, false);
            clsRESTCommand.writeToLogFile("preparing mail clientid " + lsClientId, false);
            clsRESTCommand.writeToLogFile("preparing mail language " + lsLanguage, false);
            // Logs only the first entry of a semicolon-separated recipient list. A null recipient
            // makes the split throw, which is swallowed. The syslog and bug templates skip this
            // log line.
            if (lsTemplate != "syslog" && lsTemplate != "bugreport" && lsTemplate != "bugsuccess")
            {
                try
                {
                    clsRESTCommand.writeToLogFile(lsTargetMail.Split(Convert.ToChar(";"))[0], false);
                }
                catch { }
            }
           

            // Every case below builds its line breaks from "&#13;&#10;", the HTML numeric
            // references for carriage return and line feed, so the breaks survive when the body is
            // rendered as HTML. A template name with no case here leaves subject and message as
            // the caller passed them, for the client template stage to fill.
            switch (lsTemplate)
            {
                // Weekly update report. The window runs from seven days before now up to now, and
                // the same window goes to the subject, the data query and the HTML builder.
                case "updatehub":
                    {
                        clsRESTCommand.writeToLogFile("this is updatehub", false);
                        // Both dates are printed as dd.MM.yyyy. Data and HTML are always requested
                        // with "german", whatever lsLanguage holds.
                        lsSubject = "Bericht über Updates (" + DateTime.Now.AddDays(-7).ToString("dd.MM.yyyy") + " - " + DateTime.Now.AddDays(0).ToString("dd.MM.yyyy") + ") für " + lsClientName;
                        DataTable loUpdateHubData = clsWebElements.updateHubGetData(lsClientId, DateTime.Now.AddDays(-7), DateTime.Now, false, "german", loDB.ConnectionString, lsApplicationPath, lsMapPath);
                        lsMessage = clsWebElements.updateHubGetHTML(loUpdateHubData, DateTime.Now.AddDays(-7), DateTime.Now, lsClientId, false, "german", lsApplicationPath, lsMapPath);
                    }
                    break;
                // Same as updatehub but over the last day only, and it passes true to both the
                // data query and the HTML builder where updatehub passes false.
                case "updatehubcritical":
                    {
                        clsRESTCommand.writeToLogFile("this is updatehub", false);
                        lsSubject = "Bericht über kritische Updates (" + DateTime.Now.ToString("dd.MM.yyyy") + ") für " + lsClientName;
                        DataTable loUpdateHubData = clsWebElements.updateHubGetData(lsClientId, DateTime.Now.AddDays(-1), DateTime.Now, true, "german", loDB.ConnectionString, lsApplicationPath, lsMapPath);
                        lsMessage = clsWebElements.updateHubGetHTML(loUpdateHubData, DateTime.Now.AddDays(-1), DateTime.Now, lsClientId, true, "german", lsApplicationPath, lsMapPath);
                    }
                    break;
                // The root template report reads through updateHubRootGetData with true, while its
                // HTML builder receives false. updatehubrootcritical below passes true to both.
                // Both root cases cover the last day.
                case "updatehubroot":
                    {
                        clsRESTCommand.writeToLogFile("this is updatehubroot", false);
                        lsSubject = "Bericht über Root Template Updates (" + DateTime.Now.ToString("dd.MM.yyyy") + ") für " + lsClientName;
                        DataTable loUpdateHubData = clsWebElements.updateHubRootGetData(lsClientId, DateTime.Now.AddDays(-1), DateTime.Now, true, "german", loDB.ConnectionString, lsApplicationPath, lsMapPath);
                        lsMessage = clsWebElements.updateHubGetHTML(loUpdateHubData, DateTime.Now.AddDays(-1), DateTime.Now, lsClientId, false, "german", lsApplicationPath, lsMapPath);
                    }
                    break;
                // Identical to updatehubroot except for the subject text and the true flag passed
                // to updateHubGetHTML.
                case "updatehubrootcritical":
                    {
                        clsRESTCommand.writeToLogFile("this is updatehubrootcritical", false);
                        lsSubject = "Bericht über kritische Root Template Updates (" + DateTime.Now.ToString("dd.MM.yyyy") + ") für " + lsClientName;
                        DataTable loUpdateHubData = clsWebElements.updateHubRootGetData(lsClientId, DateTime.Now.AddDays(-1), DateTime.Now, true, "german", loDB.ConnectionString, lsApplicationPath, lsMapPath);
                        lsMessage = clsWebElements.updateHubGetHTML(loUpdateHubData, DateTime.Now.AddDays(-1), DateTime.Now, lsClientId, true, "german", lsApplicationPath, lsMapPath);
                    }
                    break;
                // Here lsItems is treated as a single log_main id, not as a pipe-separated list.
                case "syslog":
                    {
                        // An empty id leaves subject and message as the caller passed them.
                        if (lsItems != "")
                        {
                            clsRESTCommand.writeToLogFile("syslog: " + lsItems, false);
                            // If several rows share the id, each one overwrites subject and
                            // message, so the last row decides.
                            foreach (DataRow loDataRow in loDB.GetDataTable("select * from log_main where id='" + EscapeSqlValue(lsItems) + "'", true).Rows)
                            {
                                // Formatting.Indented affects only serialization, so parsing the
                                // message below works the same without it.
                                JsonSerializerSettings loSettings = new JsonSerializerSettings();
                                loSettings.Formatting = Newtonsoft.Json.Formatting.Indented;
                                string lsaccount = "";
                                string lscategory = "";
                                string lscomputer = "";
                                string lsaction = "";
                                string lsdescription = "";
                                // The subject is reset per row, so a row without a computer name
                                // ends with an empty subject rather than the caller's.
                                lsSubject = "";
                                try
                                {
                                    // The message column holds JSON members without the enclosing
                                    // braces, so the braces are added before parsing. If parsing
                                    // fails, every field stays empty and the raw column text
                                    // becomes the body below.
                                    dynamic loMessage = Newtonsoft.Json.JsonConvert.DeserializeObject("{" + loDataRow["message"].ToString() + "}", loSettings);


                                    // Each field is read in its own try. A missing member comes
                                    // back null from the dynamic object and throws on ToString,
                                    // which leaves only that one field empty.
                                    try { lsaccount = loMessage.account.ToString(); } catch { }
                                    try { lscategory = loMessage.category.ToString(); } catch { }
                                    try { lscomputer = loMessage.computername.ToString(); } catch { }
                                    try { lsaction = loMessage.action.ToString(); } catch { }
                                    try { lsdescription = loMessage.message.ToString(); } catch { }
                                    // A subject is produced only when a computer name was found,
                                    // built from computer, category and action.
                                    if (lscomputer != "")
                                        lsSubject = "Aktion " + lscomputer + ": " + lscategory + " " + lsaction;

                                    
                                }
                                catch
                                {
                                }


                                // The message is also reset per row, so only the last row's
                                // rendering survives.
                                lsMessage = "";
                                // A non-empty category marks a parsed entry and yields an HTML
                                // table with Account, Category, Action and Message rows, plus a
                                // Computer row when that field is set. Field values are inserted
                                // as they stand, without HTML encoding.
                                if (lscategory != "")
                                {
                                    lsMessage = lsMessage + "<table style='width: 100%;'>";
                                    lsMessage = lsMessage + "<tr><td style='width: 30%;'>Account</td><td>" + lsaccount + "</td></tr>";
                                    lsMessage = lsMessage + "<tr><td style='width: 30%;'>Category</td><td>" + lscategory + "</td></tr>";
                                    lsMessage = lsMessage + "<tr><td style='width: 30%;'>Action</td><td>" + lsaction + "</td></tr>";
                                    if (lscomputer != "")
                                        lsMessage = lsMessage + "<tr><td style='width: 30%;'>Computer</td><td>" + lscomputer + "</td></tr>";
                                    lsMessage = lsMessage + "<tr><td style='width: 30%;'>Message</td><td>" + lsdescription + "</td></tr>";
                                    lsMessage = lsMessage + "</table>";
                                }
                                else
                                {
                                    // This fallback covers entries that did not parse or had no
                                    // category: the raw column text becomes the body.
                                    lsMessage = loDataRow["message"].ToString();
                                }


                            }
                        }
                    }
                    break;

                // bugreport and bugsuccess share the lookup and most of the body. They differ only
                // in the closing paragraph selected by lsTemplate.
                case "bugreport":
                case "bugsuccess":
                    {
                        clsRESTCommand.writeToLogFile("this is bugreport", false);
                        string lsTicketowner = "";
                        string lsTicketnumber = "";
                        string lsAppownername = "";
                        string lsTicketid = "";

                        // Each pipe-separated item is looked up as a ticket id. An item with no
                        // match leaves the values from earlier items in place. For example,
                        // "t1|t2" where only t1 exists keeps t1's data.
                        string[] lsItemList = lsItems.Split(Convert.ToChar("|"));
                        for (int i = 0; i < lsItemList.Length; i++)
                        {
                            string loItem = lsItemList[i];

                           
                            // For every matching ticket, the id, owner login and ticket number
                            // overwrite the earlier values, so the last match wins.
                            foreach (DataRow loDataRow in loDB.GetDataTable("select * from tic_Ticket where id='" + EscapeSqlValue(loItem) + "'", true).Rows)
                            {
                                lsTicketid = loDataRow["id"].ToString();
                                lsTicketowner = loDataRow["OwnerLogin"].ToString();
                                lsTicketnumber = loDataRow["ticketnumber"].ToString();
                                try
                                {
                                    // The description read is wrapped in a try so that a result
                                    // without that column leaves the text empty instead of
                                    // aborting the case.
                                    lsAppownername = loDataRow["description"].ToString();
                                }
                                catch { }                                
                            }
                        }

                        // The deliveries server URL serves as the base of links and is passed to
                        // every substitution call. It stays empty when the client has no such
                        // setting.
                        string targetserverurl = "";
                        // Filters the client's general settings down to rows named
                        // deliveriesserver. With several such rows the last row's sValue wins the
                        // loop below.
                        DataRow[] loGeneralServerRows = loDB.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + EscapeSqlValue(lsClientId) + "'", true).Select("sname='deliveriesserver'");
                       
                        for (int i = 0; i < loGeneralServerRows.Length; i++)
                        {
                            targetserverurl = loGeneralServerRows[i]["sValue"].ToString();
                        }
                       

                        // Loads custom field content for the current lsOrderId; nothing in this
                        // case sets that id before the query runs.
                        DataTable loCustomFieldTable0 = loDB.GetDataTable("SELECT * FROM [obk_CustomFieldContent] WHERE [order_id]='" + EscapeSqlValue(lsOrderId) + "'", true);
                        // Settings conditions and mail template variables for the client are
                        // loaded once and passed to both substitution calls of this case, together
                        // with the caller's custom field tables.
                        DataTable loCustomFieldSettings = clsWebElements.settingsConditionsGetData("", lsClientId, loDB.ConnectionString, "", lsMapPath);
                        DataTable loVars = clsWebElements.mailtemplateGetVars(lsClientId, loDB.ConnectionString, lsLanguage, lsApplicationPath, lsMapPath);


                        // The built-in body. It is replaced below when the client's
                        // bugreport_content template exists and produces non-empty text.
                        lsMessage = "";

                        lsMessage = lsMessage + "Sehr geehrte(r) Benutzer(in)";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Vielen Dank für Ihr Feedback (Ticket Nummer " + lsTicketnumber + ").";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "-------------------------------";
                        lsMessage = lsMessage + "&#13;&#10;";
                        // The ticket description passes through RemoveUglyJsonCharacters before it
                        // is placed between the two separator lines.
                        lsMessage = lsMessage + clsString.RemoveUglyJsonCharacters(lsAppownername);
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "-------------------------------";
                        // Only one of the two closing paragraphs is added. The shared sign-off
                        // after them is the same for both templates.
                        if (lsTemplate == "bugsuccess")
                        {
                            lsMessage = lsMessage + "&#13;&#10;";
                            lsMessage = lsMessage + "&#13;&#10;";
                            lsMessage = lsMessage + "Das Problem wurde behoben und auf Ihrer Umgebung eingespielt. Gerne können Sie uns auf diese Mail antworten, falls etwas noch nicht passen sollte.";
                        }
                        if (lsTemplate == "bugreport")
                        {
                            lsMessage = lsMessage + "&#13;&#10;";
                            lsMessage = lsMessage + "&#13;&#10;";
                            lsMessage = lsMessage + "Das Problem wurde in unserem System erfasst und wird berabeitet. In dringenden Fällen bitten wir Sie, uns zusätzlich telefonisch zu informieren.";
                        }
                        lsMessage = lsMessage + "&#13;&#10;";                         
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Sie können Ihre Tickets jederzeit unter <a href='https://www.fentatia.example/tickets'>https://www.fentatia.example/tickets</a> einsehen.";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Vielen Dank für Ihre Unterstützung.";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Fentatia Team";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Musterstrasse 1";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "1000 Musterstadt";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "support@fentatia.example";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "++41 00 000 00 00";
                        lsMessage = lsMessage + "&#13;&#10;";
                       



                        // A ticket owner login, when present, replaces the caller's recipient;
                        // without one the caller's recipient stays.
                        if (lsTicketowner != "")
                        {
                            lsTargetMail = lsTicketowner;
                        }
                        // This temporary holds the template result. An empty value means no
                        // override.
                        string lsTempMessage33 = "";


                        try
                        {
                            // GetClientFilePath returns null for a path outside the client folder;
                            // OpenText then throws, and the catch keeps the built-in body, just as
                            // for a missing file. If the file reads but substitution throws, the
                            // variable keeps the raw file text, which then replaces the body
                            // unsubstituted.
                            StreamReader objReader44 = File.OpenText(GetClientFilePath(lsMapPath, lsClientId, "mailtemplate\\bugreport_content.txt"));

                            lsTempMessage33 = objReader44.ReadToEnd();
                            objReader44.Close();

                            // The ticket id is passed in the slot the invitation cases use for the
                            // UAT ticket, and the SAT slot receives an empty string.
                            lsTempMessage33 = clsRESTCommand.PrepareMailContentWithVars(lsTempMessage33, lsMapPath, lsClientId, "", lsClientName, targetserverurl, lsOrderId, "", lsTicketid, "", "", lsTargetMail, loAllCustomFields, loCustomFieldSettings, loCustomFieldTable, loCustomFieldTable0, loVars);
                        }
                        catch { }

                        // Only non-empty template output overrides the body, so an empty template
                        // file keeps the built-in text.
                        if (lsTempMessage33 != "")
                        {
                            lsMessage = lsTempMessage33;
                        }
                        // The default subject is set after the body override and can itself be
                        // replaced by bugreport_subject.txt under the same rules.
                        lsSubject = "Feedback Ticket Nummer " + lsTicketnumber;

                        
                        // Cleared so that a failed subject read cannot reuse the body text as
                        // subject.
                        lsTempMessage33 = "";
                        try
                        {
                            StreamReader objReader44 = File.OpenText(GetClientFilePath(lsMapPath, lsClientId, "mailtemplate\\bugreport_subject.txt"));

                            lsTempMessage33 = objReader44.ReadToEnd();
                            objReader44.Close();

                            // The subject substitution receives empty order and ticket id
                            // arguments, unlike the content substitution above.
                            lsTempMessage33 = clsRESTCommand.PrepareMailContentWithVars(lsTempMessage33, lsMapPath, lsClientId, "", lsClientName, targetserverurl, "", "", "", "", "", lsTargetMail, loAllCustomFields, loCustomFieldSettings, loCustomFieldTable, loCustomFieldTable0, loVars);
                        }
                        catch { }
                        // A subject template that yields empty text keeps the default subject.
                        if (lsTempMessage33 != "")
                        {
                            lsSubject = lsTempMessage33;
                        }
                    }
                    break;
                // The checklist mail goes to an application owner and links to a fixed checklist
                // document and to the order page under the deliveries server URL.
                case "checklist":
                    {
                        clsRESTCommand.writeToLogFile("this is checklist ", false);
                        string loAppOwnerMail = "";
                        string loAppName = "";
                        // Items are order ids in obk_SyncOrders. The last matching row sets
                        // lsOrderId, the app owner mail, and the app name as manufacturer, product
                        // and version joined by spaces.
                        string[] lsItemList = lsItems.Split(Convert.ToChar("|"));
                        for (int i = 0; i < lsItemList.Length; i++)
                        {
                            string loItem = lsItemList[i];
                            try
                            {
                                // A failing query for one item is swallowed and the loop continues
                                // with the next item.
                                foreach (DataRow loDataRow in loDB.GetDataTable("select * from obk_SyncOrders where order_id='" + EscapeSqlValue(loItem) + "'", true).Rows)
                                {
                                    lsOrderId = loDataRow["order_id"].ToString();
                                    loAppOwnerMail = loDataRow["sAppOwnerMail"].ToString();
                                    loAppName = loDataRow["sManufacturer"].ToString() + " " + loDataRow["sProductName"].ToString() + " " + loDataRow["sVersion"].ToString();

                                }
                            }
                            catch { }
                        }
                        clsRESTCommand.writeToLogFile("title is " + loAppName, false);

                        // This server URL lookup works the same way as in the bug cases: the last
                        // deliveriesserver row wins, and the URL stays empty when there is none.
                        string targetserverurl = "";

                        DataRow[] loGeneralServerRows = loDB.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + EscapeSqlValue(lsClientId) + "'", true).Select("sname='deliveriesserver'");
                        for (int i = 0; i < loGeneralServerRows.Length; i++)
                        {
                            targetserverurl = loGeneralServerRows[i]["sValue"].ToString();
                        }
                        clsRESTCommand.writeToLogFile("serverurl is " + targetserverurl, false);


                        // The built-in German body holds two links. Without a configured server
                        // URL, both links become bare paths.
                        lsMessage = "";

                        lsMessage = lsMessage + "Sehr geehrte(r) Applikationsverantwortliche(r)";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Die Firma Fentatia ist für die ALSAREN Software-Paketierung zuständig.";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Für das Software-Paket «<strong>" + loAppName + "</strong>» haben wir von der IT-Abteilung einen Paketierungsauftrag erhalten. Bei uns im System sind Sie für diese Software als Applikationsverantwortliche(r) hinterlegt.";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Damit wir mit dem Paketierungsauftrag beginnen können, sind wir auf Ihre Unterstützung angewiesen. Wir bitten Sie, das Dokument «Checkliste – Fragebogen für Applikationsverantwortliche (AV)», soweit als möglich, in den nächsten drei Tagen, auszufüllen. Falls Sie die Fragen nicht vollständig beantworten können, nehmen Sie bitte mit dem Lieferanten Kontakt auf oder prüfen dessen Angaben auf seiner Website.";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Link: Checkliste – Fragebogen für Applikationsverantwortliche (AV):";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "<a href='" + targetserverurl + "/FentatiaData/clients/bdcf2bfd-ee31-4007-9fc6-f257b9c9aaab/transfer/63bb87b1-b410-4e88-ab47-bb3840e155d9/Checkliste%20Applikationsverantwortliche.docx'>" + targetserverurl + "/FentatiaData/clients/bdcf2bfd-ee31-4007-9fc6-f257b9c9aaab/transfer/63bb87b1-b410-4e88-ab47-bb3840e155d9/Checkliste%20Applikationsverantwortliche.docx</a>";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Bitte laden Sie das ausgefüllte Dokument zur untenstehenden Bestellung hoch.";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Link zur Bestellung: ";
                        lsMessage = lsMessage + "&#13;&#10;";
                        // The order link carries lsOrderId as its query value. With no matching
                        // order it ends in an empty order_id.
                        lsMessage = lsMessage + "<a href='" + targetserverurl + "/shop/orderdescription?order_id=" + lsOrderId + "'>" + targetserverurl + "/shop/orderdescription?order_id=" + lsOrderId + "</a>";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "<strong>Hinweis:</strong>";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Ganz unten in der Bestellung können Sie über ein Web-Upload Dokumente hochladen. Falls Sie bereits Installationsdokumentationen und/oder Installationssourcen haben, können Sie diese auch als .ZIP hochladen.";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Im nächsten Schritt werden wir Sie innerhalb von 5 Arbeitstagen kontaktieren und persönlich mit Ihnen die Bestellung und das weitere Vorgehen besprechen.";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Vielen Dank für Ihre Unterstützung.";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Fentatia Team";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Musterstrasse 1";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "1000 Musterstadt";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "packaging@fentatia.example";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "++41 00 000 00 00";
                        lsMessage = lsMessage + "&#13;&#10;";
                        

                        // The app owner mail from the order replaces the caller's recipient only
                        // when it is non-empty.
                        if (loAppOwnerMail != "")
                        {
                            lsTargetMail = loAppOwnerMail;
                        }

                        // Loads custom field content for the resolved order. This table and the
                        // next two feed both the content substitution and the subject substitution
                        // of this case.
                        DataTable loCustomFieldTable3 = loDB.GetDataTable("SELECT * FROM [obk_CustomFieldContent] WHERE [order_id]='" + EscapeSqlValue(lsOrderId) + "'", true);
                        DataTable loCustomFieldSettings3 = clsWebElements.settingsConditionsGetData("", lsClientId, loDB.ConnectionString, "", lsMapPath);
                        DataTable loVars3 = clsWebElements.mailtemplateGetVars(lsClientId, loDB.ConnectionString, lsLanguage, lsApplicationPath, lsMapPath);
                        // This holds the checklist template result. The empty-means-no-override
                        // rule applies as in the bug cases.
                        string lsTempMessage = "";


                        try
                        {
                            // checklist_content.txt overrides the body only when it yields
                            // non-empty text. A missing file or an out-of-folder path keeps the
                            // built-in body.
                            StreamReader objReader44 = File.OpenText(GetClientFilePath(lsMapPath, lsClientId, "mailtemplate\\checklist_content.txt"));

                            lsTempMessage = objReader44.ReadToEnd();
                            objReader44.Close();

                            lsTempMessage = clsRESTCommand.PrepareMailContentWithVars(lsTempMessage, lsMapPath, lsClientId, loAppName, lsClientName, targetserverurl, lsOrderId, "", "", "", "", lsTargetMail, loAllCustomFields, loCustomFieldSettings3, loCustomFieldTable, loCustomFieldTable3, loVars3);
                        }
                        catch { }

                        if (lsTempMessage != "")
                        {
                            lsMessage = lsTempMessage;
                        }
                        // The default subject carries the app name. It is set after the body
                        // override and may be replaced by the subject template below.
                        lsSubject = "Checkliste Software-Paketierung " + loAppName;

                        
                        lsTempMessage = "";
                        try
                        {
                            StreamReader objReader44 = File.OpenText(GetClientFilePath(lsMapPath, lsClientId, "mailtemplate\\checklist_subject.txt"));

                            lsTempMessage = objReader44.ReadToEnd();
                            objReader44.Close();

                            // Unlike the bug cases, the subject substitution here gets the same
                            // arguments as the content substitution, including the order id.
                            lsTempMessage = clsRESTCommand.PrepareMailContentWithVars(lsTempMessage, lsMapPath, lsClientId, loAppName, lsClientName, targetserverurl, lsOrderId, "", "", "", "", lsTargetMail, loAllCustomFields, loCustomFieldSettings3, loCustomFieldTable, loCustomFieldTable3, loVars3);
                        }
                        catch { }
                        if (lsTempMessage != "")
                        {
                            lsSubject = lsTempMessage;
                        }
                    }
                    break;

                // For each non-empty item, this case resolves the UAT ticket, SAT ticket, owner,
                // deployment, app name and order. It tries the item first as a deployment id, then
                // as a ticket id, and finally as an order id.
                case "uatinvitation":
                    {
                        clsRESTCommand.writeToLogFile("uat invitaion", false);
                        string loAppName = "";
                        string lsTicketUAT = "";
                        string lsTicketSAT = "";
                        string lsTicketowner = "";

                        // All results except lsDeployId are declared outside the loop, so they
                        // carry over between items and the last item that matches wins.
                        string[] lsItemList = lsItems.Split(Convert.ToChar("|"));
                        for (int i = 0; i < lsItemList.Length; i++)
                        {
                            string loItem = lsItemList[i];
                            // Empty items, such as the one left by a trailing pipe, are skipped.
                            if (loItem != "")
                            {
                                string lsDeployId = "";
                                // Here the item is tried as a deployment id. A UAT ticket
                                // targeting it with a status other than 40 sets the UAT ticket and
                                // owner, and the item itself becomes the deployment id.
                                foreach (DataRow loDataRow in loDB.GetDataTable("select * from tic_ticket where targetvalue='" + EscapeSqlValue(loItem) + "' and CategoryType='uat' and status<>40", true).Rows)
                                {
                                    lsDeployId = loItem;
                                    lsTicketUAT = loDataRow["id"].ToString();
                                    lsTicketowner = loDataRow["ownerlogin"].ToString();
                                }
                                clsRESTCommand.writeToLogFile("looking for ticket " + loItem, false);
                                // Here the item is tried as a ticket id, overriding the values
                                // above. The ticket's target value becomes the deployment id, and
                                // this query does not check the category.
                                foreach (DataRow loDataRow in loDB.GetDataTable("select * from tic_ticket where id='" + EscapeSqlValue(loItem) + "'", true).Rows)
                                {
                                    clsRESTCommand.writeToLogFile("found ticket: " + loItem, false);
                                    lsTicketUAT = loDataRow["id"].ToString();
                                    lsTicketowner = loDataRow["ownerlogin"].ToString();
                                    lsDeployId = loDataRow["targetvalue"].ToString();
                                }
                                // A SAT ticket for the deployment with a status other than 40
                                // fills lsTicketSAT; the last row wins.
                                foreach (DataRow loDataRow in loDB.GetDataTable("select * from tic_ticket where targetvalue='" + EscapeSqlValue(lsDeployId) + "' and CategoryType='sat' and status<>40", true).Rows)
                                {
                                    lsTicketSAT = loDataRow["id"].ToString();
                                }

                                clsRESTCommand.writeToLogFile("uatticketid is " + lsTicketUAT, false);
                                // This order fallback runs only while no UAT ticket has been
                                // found, counting earlier items as well, because lsTicketUAT is
                                // not reset per item.
                                if (lsTicketUAT == "")
                                {
                                    clsRESTCommand.writeToLogFile("must search more, looking into orders", false);
                                    // Here the item is tried as an order id: its deploy_id becomes
                                    // the deployment and its app owner mail becomes the owner.
                                    foreach (DataRow loDataRow in loDB.GetDataTable("select * from obk_SyncOrders where order_id='" + EscapeSqlValue(loItem) + "'", true).Rows)
                                    {
                                        lsDeployId = loDataRow["deploy_id"].ToString();
                                        lsTicketowner = loDataRow["sAppOwnerMail"].ToString();
                                        clsRESTCommand.writeToLogFile("lsownername is " + lsTicketowner, false);
                                    }
                                    clsRESTCommand.writeToLogFile("sql is select * from tic_ticket where TargetValue='" + lsDeployId + "' and CategoryType='uat'", false);
                                    // In the order route, the UAT and SAT tickets for the
                                    // deployment are searched without the status filter used
                                    // above.
                                    foreach (DataRow loDataRow in loDB.GetDataTable("select * from tic_ticket where TargetValue='" + EscapeSqlValue(lsDeployId) + "' and CategoryType='uat'", true).Rows)
                                    {
                                        lsTicketUAT = loDataRow["id"].ToString();
                                        clsRESTCommand.writeToLogFile("now uatticketid is " + lsTicketUAT, false);
                                    }
                                    foreach (DataRow loDataRow in loDB.GetDataTable("select * from tic_ticket where TargetValue='" + EscapeSqlValue(lsDeployId) + "' and CategoryType='sat'", true).Rows)
                                    {
                                        lsTicketSAT = loDataRow["id"].ToString();
                                        clsRESTCommand.writeToLogFile("now satticketid is " + lsTicketSAT, false);
                                    }
                                    // In the order route the owner replaces the recipient at once,
                                    // and the same owner is applied again after the body is built.
                                    if (lsTicketowner != "")
                                    {
                                        lsTargetMail = lsTicketowner;
                                    }
                                }

                                // The app name is the manufacturer title, product and release
                                // name, reached through software, package, release and deploy XML
                                // for the deployment id.
                                foreach (DataRow loDataRow in loDB.GetDataTable("select * from pe_software join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID join pe_package on pe_package.softwareid=pe_software.softwareid join pe_Release on pe_Release.packageid=pe_Package.packageid join pe_DeployXML on pe_DeployXML.ReleaseId=pe_Release.ReleaseId where deployid='" + EscapeSqlValue(lsDeployId) + "'", true).Rows)
                                {
                                    loAppName = loDataRow["ManufacturerTitle"].ToString() + " " + loDataRow["Product"].ToString() + " " + loDataRow["ReleaseName"].ToString();
                                }

                                // This is the order of the deployment. Its id drives the custom
                                // field lookup and the order link.
                                foreach (DataRow loDataRow in loDB.GetDataTable("select * from obk_syncorders where deploy_id='" + EscapeSqlValue(lsDeployId) + "'", true).Rows)
                                {
                                    lsOrderId = loDataRow["order_id"].ToString();
                                }

                                foreach (DataRow loDataRow in loDB.GetDataTable("select * from pe_software join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID join pe_package on pe_package.softwareid=pe_software.softwareid join pe_Release on pe_Release.packageid=pe_Package.packageid join pe_DeployXML on pe_DeployXML.ReleaseId=pe_Release.ReleaseId where deployid='" + EscapeSqlValue(lsDeployId) + "'", true).Rows)
                                {
                                    loAppName = loDataRow["ManufacturerTitle"].ToString() + " " + loDataRow["Product"].ToString() + " " + loDataRow["ReleaseName"].ToString();
                                }

                                foreach (DataRow loDataRow in loDB.GetDataTable("select * from obk_syncorders where deploy_id='" + EscapeSqlValue(lsDeployId) + "'", true).Rows)
                                {
                                    lsOrderId = loDataRow["order_id"].ToString();
                                }

                            }
                        }

                        // The server URL is resolved after the item loop, the same way as in the
                        // other cases.
                        string targetserverurl = "";
                        DataRow[] loGeneralServerRows = loDB.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + EscapeSqlValue(lsClientId) + "'", true).Select("sname='deliveriesserver'");
                        for (int i = 0; i < loGeneralServerRows.Length; i++)
                        {
                            targetserverurl = loGeneralServerRows[i]["sValue"].ToString();
                        }
                        // The built-in body links to the order page with lsOrderId and to the UAT
                        // test report page with lsTicketUAT.
                        lsMessage = "";

                        lsMessage = lsMessage + "Sehr geehrte(r) Applikationsverantwortliche(r)";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Sie sind im System für das Software-Paket «<strong>" + loAppName + "</strong>» als Applikationsverantwortliche(r) hinterlegt.";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Wir haben das Paket erstellt und Ihnen zugewiesen.";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Bitte ergänzen Sie die Paketbestellinformationen und den UAT Testbericht aus untenstehenden Links.";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "<strong>Bestellung:</strong>";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "<a href='" + targetserverurl + "/shop/orderdescription?order_id=" + lsOrderId + "'>" + targetserverurl + "/shop/orderdescription?order_id=" + lsOrderId + "</a>";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "<strong>UAT Testbericht:</strong>";
                        lsMessage = lsMessage + "&#13;&#10;";
                        // With no UAT ticket found, the report link ends in an empty ticket_id.
                        lsMessage = lsMessage + "<a href='" + targetserverurl + "/Fragments/InstallRobot/UAT?ticket_id=" + lsTicketUAT + "'>" + targetserverurl + "/Fragments/InstallRobot/UAT?ticket_id=" + lsTicketUAT + "</a>";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Falls Sie Fragen haben oder das Paket nicht angekommen ist, bitte wir Sie, uns direkt zu kontaktieren.";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Vielen Dank für Ihre Unterstützung.";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Fentatia Team";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Musterstrasse 1";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "1000 Musterstadt";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "packaging@fentatia.example";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "++41 00 000 00 00";
                        lsMessage = lsMessage + "&#13;&#10;";






                        // Sets the recipient in a precedence order, each step overriding the one
                        // before. The resolved owner comes first. Then comes the client meta value
                        // stored under the fixed UAT key. Only if that gave nothing are metv rows
                        // carrying the UAT value consulted.
                        if (lsTicketowner != "")
                        {
                            lsTargetMail = lsTicketowner;
                        }

                        DataTable loCustomFieldTable3 = loDB.GetDataTable("SELECT * FROM [obk_CustomFieldContent] WHERE [order_id]='" + EscapeSqlValue(lsOrderId) + "'", true);
                        DataTable loCustomFieldSettings3 = clsWebElements.settingsConditionsGetData("", lsClientId, loDB.ConnectionString, "", lsMapPath);
                        DataTable loVars3 = clsWebElements.mailtemplateGetVars(lsClientId, loDB.ConnectionString, lsLanguage, lsApplicationPath, lsMapPath);

                        // Records whether the exact meta key produced a non-empty value, which
                        // decides whether the metv lookup runs.
                        bool lbMetaFound = false;
                        try
                        {
                            // An empty sValue under this key is ignored, so an unset meta entry
                            // does not blank the recipient.
                            foreach (DataRow loMetaRow in loDB.GetDataTable("select * from obk_Clients_Meta where sname='metauat000000000020m' and client_id='" + EscapeSqlValue(lsClientId) + "'", true).Rows)
                            {
                                if (loMetaRow["sValue"].ToString() != "")
                                {
                                    lsTargetMail = loMetaRow["sValue"].ToString();
                                    lbMetaFound = true;
                                }
                            }
                        }
                        catch { }
                        // This runs only when the exact key produced nothing. Each matching row
                        // with a non-empty sValue overwrites the recipient.
                        if (lbMetaFound == false)
                        {
                            try
                            {
                                // Rows are matched by a name prefix of metv and an exact value
                                // equal to the UAT key.
                                foreach (DataRow loMetaRow in loDB.GetDataTable("select * from obk_Clients_Meta where client_id='" + EscapeSqlValue(lsClientId) + "' and sname like 'metv%' and svalue = 'uat000000000020m'", true).Rows)
                                {
                                    if (loMetaRow["sValue"].ToString() != "")
                                    {
                                        lsTargetMail = loMetaRow["sValue"].ToString();
                                        lbMetaFound = true;
                                    }
                                }
                            }
                            catch { }
                        }
                        try
                        {
                            // Each metb row carrying the UAT value overwrites lsTargetBCC, so the
                            // last one wins. With no match, the caller's BCC stays.
                            foreach (DataRow loMetaRow in loDB.GetDataTable("select * from obk_Clients_Meta where client_id='" + EscapeSqlValue(lsClientId) + "' and sname like 'metb%' and svalue = 'uat000000000020m'", true).Rows)
                            {
                                lsTargetBCC = loMetaRow["sValue"].ToString();
                            }
                        }
                        catch { }

                       

                        // A recipient setting may contain the [owner] token, which is replaced
                        // with the resolved owner. For example, "[owner]" alone becomes the owner
                        // login.
                        if (lsTargetMail.Contains("[owner]") == true)
                        {
                            lsTargetMail = lsTargetMail.Replace("[owner]", lsTicketowner);
                        }

                        // Rewrites the remaining bracket tokens into percent form, so [x] becomes
                        // %x%, and PrepareMailContentWithVars then substitutes them like template
                        // placeholders. The recipient is also passed as that call's own
                        // target-mail argument.
                        if (lsTargetMail.Contains("%") == true || lsTargetMail.Contains("[") == true)
                        {
                            lsTargetMail = lsTargetMail.Replace("[", "%");
                            lsTargetMail = lsTargetMail.Replace("]", "%");
                            lsTargetMail = clsRESTCommand.PrepareMailContentWithVars(lsTargetMail, lsMapPath, lsClientId, loAppName, lsClientName, targetserverurl, lsOrderId, lsTicketSAT, lsTicketUAT, "", "", lsTargetMail, loAllCustomFields, loCustomFieldSettings3, loCustomFieldTable, loCustomFieldTable3, loVars3);
                        }

                        try
                        {
                            // Removes a single leading semicolon. For example, ";x" becomes "x"
                            // and ";;x" becomes ";x".
                            if (lsTargetMail.StartsWith(";") == true)
                            {
                                lsTargetMail = lsTargetMail.Substring(1);
                            }
                        }
                        catch { }

                        // Like the other cases, an empty template result keeps the built-in body.
                        string lsTempMessage33 = "";

                        try
                        {
                            // The content template receives the SAT and UAT ticket ids, while the
                            // subject template below receives them empty.
                            StreamReader objReader44 = File.OpenText(GetClientFilePath(lsMapPath, lsClientId, "mailtemplate\\uatinvitation_content.txt"));

                            lsTempMessage33 = objReader44.ReadToEnd();
                            objReader44.Close();

                            lsTempMessage33 = clsRESTCommand.PrepareMailContentWithVars(lsTempMessage33, lsMapPath, lsClientId, loAppName, lsClientName, targetserverurl, lsOrderId, lsTicketSAT, lsTicketUAT, "", "", lsTargetMail, loAllCustomFields, loCustomFieldSettings3, loCustomFieldTable, loCustomFieldTable3, loVars3);
                        }
                        catch { }
                        if (lsTempMessage33 != "")
                        {
                            lsMessage = lsTempMessage33;
                        }
                        // The default subject carries the app name and is kept unless
                        // uatinvitation_subject.txt yields text.
                        lsSubject = "Testing für " + loAppName;

                        lsTempMessage33 = "";
                        try
                        {
                            StreamReader objReader44 = File.OpenText(GetClientFilePath(lsMapPath, lsClientId, "mailtemplate\\uatinvitation_subject.txt"));

                            lsTempMessage33 = objReader44.ReadToEnd();
                            objReader44.Close();

                            // The ticket arguments are empty here, so ticket values reach the
                            // subject only through the content of other arguments.
                            lsTempMessage33 = clsRESTCommand.PrepareMailContentWithVars(lsTempMessage33, lsMapPath, lsClientId, loAppName, lsClientName, targetserverurl, lsOrderId, "", "", "", "", lsTargetMail, loAllCustomFields, loCustomFieldSettings3, loCustomFieldTable, loCustomFieldTable3, loVars3);
                        }
                        catch { }
                        if (lsTempMessage33 != "")
                        {
                            lsSubject = lsTempMessage33;
                        }
                    }
                    break;
                // This case resolves items like uatinvitation but without the order fallback, so
                // an item must be a deployment id or a ticket id. It has no built-in body.
                case "otherinvitation":
                    {
                        clsRESTCommand.writeToLogFile("other invitaion", false);
                        string loAppName = "";
                        string lsTicketUAT = "";
                        string lsTicketSAT = "";
                        string lsTicketowner = "";

                        // Results carry over between items as in uatinvitation, and the last
                        // matching item wins.
                        string[] lsItemList = lsItems.Split(Convert.ToChar("|"));
                        for (int i = 0; i < lsItemList.Length; i++)
                        {
                            string loItem = lsItemList[i];
                            // Empty items are skipped here as well.
                            if (loItem != "")
                            {
                                string lsDeployId = "";
                                foreach (DataRow loDataRow in loDB.GetDataTable("select * from tic_ticket where targetvalue='" + EscapeSqlValue(loItem) + "' and CategoryType='uat' and status<>40", true).Rows)
                                {
                                    lsDeployId = loItem;
                                    lsTicketUAT = loDataRow["id"].ToString();
                                    lsTicketowner = loDataRow["ownerlogin"].ToString();
                                }
                                clsRESTCommand.writeToLogFile("looking for ticket " + loItem, false);
                                foreach (DataRow loDataRow in loDB.GetDataTable("select * from tic_ticket where id='" + EscapeSqlValue(loItem) + "'", true).Rows)
                                {
                                    clsRESTCommand.writeToLogFile("found ticket: " + loItem, false);
                                    lsTicketUAT = loDataRow["id"].ToString();
                                    lsTicketowner = loDataRow["ownerlogin"].ToString();
                                    lsDeployId = loDataRow["targetvalue"].ToString();
                                }
                                foreach (DataRow loDataRow in loDB.GetDataTable("select * from tic_ticket where targetvalue='" + EscapeSqlValue(lsDeployId) + "' and CategoryType='sat' and status<>40", true).Rows)
                                {
                                    lsTicketSAT = loDataRow["id"].ToString();
                                }

                                clsRESTCommand.writeToLogFile("uatticketid is " + lsTicketUAT, false);

                               
                                // The app name and order id lookups follow the same joins as in
                                // uatinvitation and depend only on lsDeployId.
                                foreach (DataRow loDataRow in loDB.GetDataTable("select * from pe_software join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID join pe_package on pe_package.softwareid=pe_software.softwareid join pe_Release on pe_Release.packageid=pe_Package.packageid join pe_DeployXML on pe_DeployXML.ReleaseId=pe_Release.ReleaseId where deployid='" + EscapeSqlValue(lsDeployId) + "'", true).Rows)
                                {
                                    loAppName = loDataRow["ManufacturerTitle"].ToString() + " " + loDataRow["Product"].ToString() + " " + loDataRow["ReleaseName"].ToString();
                                }




                                foreach (DataRow loDataRow in loDB.GetDataTable("select * from obk_syncorders where deploy_id='" + EscapeSqlValue(lsDeployId) + "'", true).Rows)
                                {
                                    lsOrderId = loDataRow["order_id"].ToString();
                                }




                                foreach (DataRow loDataRow in loDB.GetDataTable("select * from pe_software join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID join pe_package on pe_package.softwareid=pe_software.softwareid join pe_Release on pe_Release.packageid=pe_Package.packageid join pe_DeployXML on pe_DeployXML.ReleaseId=pe_Release.ReleaseId where deployid='" + EscapeSqlValue(lsDeployId) + "'", true).Rows)
                                {
                                    loAppName = loDataRow["ManufacturerTitle"].ToString() + " " + loDataRow["Product"].ToString() + " " + loDataRow["ReleaseName"].ToString();
                                }

                                foreach (DataRow loDataRow in loDB.GetDataTable("select * from obk_syncorders where deploy_id='" + EscapeSqlValue(lsDeployId) + "'", true).Rows)
                                {
                                    lsOrderId = loDataRow["order_id"].ToString();
                                }

                            }
                        }

                        string targetserverurl = "";
                        DataRow[] loGeneralServerRows = loDB.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + EscapeSqlValue(lsClientId) + "'", true).Select("sname='deliveriesserver'");
                        for (int i = 0; i < loGeneralServerRows.Length; i++)
                        {
                            targetserverurl = loGeneralServerRows[i]["sValue"].ToString();
                        }
                        // The body starts empty. Unless otherinvitation_content.txt or the client
                        // template stage supplies text, an empty message is returned.
                        lsMessage = "";

                        // The custom field content is loaded for the order the items resolved to,
                        // if any.
                        DataTable loCustomFieldTable3 = loDB.GetDataTable("SELECT * FROM [obk_CustomFieldContent] WHERE [order_id]='" + EscapeSqlValue(lsOrderId) + "'", true);
                        DataTable loCustomFieldSettings3 = clsWebElements.settingsConditionsGetData("", lsClientId, loDB.ConnectionString, "", lsMapPath);
                        DataTable loVars3 = clsWebElements.mailtemplateGetVars(lsClientId, loDB.ConnectionString, lsLanguage, lsApplicationPath, lsMapPath);


                        clsRESTCommand.writeToLogFile("this is other", false);
                       


                        // The recipient is the owner first, then the client meta value under the
                        // fixed "other" key when it is non-empty. This case has no metv fallback
                        // and no BCC lookup.
                        if (lsTicketowner != "")
                        {
                            lsTargetMail = lsTicketowner;
                        }

                        try
                        {
                            // Each matching row with a non-empty sValue overwrites the recipient,
                            // so the last one wins.
                            foreach (DataRow loMetaRow in loDB.GetDataTable("select * from obk_Clients_Meta where sname='metaother000000000020m' and client_id='" + EscapeSqlValue(lsClientId) + "'", true).Rows)
                            {
                                if (loMetaRow["sValue"].ToString() != "")
                                {
                                    lsTargetMail = loMetaRow["sValue"].ToString();
                                }
                            }
                        }
                        catch { }




                        // Replaces the [owner] token exactly as in uatinvitation.
                        if (lsTargetMail.Contains("[owner]") == true)
                        {
                            lsTargetMail = lsTargetMail.Replace("[owner]", lsTicketowner);
                        }

                        // The same bracket-to-percent rewrite and substitution as in
                        // uatinvitation, except that a failing substitution is swallowed here and
                        // leaves the rewritten text.
                        if (lsTargetMail.Contains("%") == true || lsTargetMail.Contains("[") == true)
                        {
                            lsTargetMail = lsTargetMail.Replace("[", "%");
                            lsTargetMail = lsTargetMail.Replace("]", "%");
                            // When this call throws, the recipient keeps its percent-form tokens
                            // unsubstituted.
                            try
                            {
                                lsTargetMail = clsRESTCommand.PrepareMailContentWithVars(lsTargetMail, lsMapPath, lsClientId, loAppName, lsClientName, targetserverurl, lsOrderId, lsTicketSAT, lsTicketUAT, "", "", lsTargetMail, loAllCustomFields, loCustomFieldSettings3, loCustomFieldTable, loCustomFieldTable3, loVars3);
                            }
                            catch { }
                        }
                        // Drops one leading semicolon from the recipient list.
                        try
                        {
                            if (lsTargetMail.StartsWith(";") == true)
                            {
                                lsTargetMail = lsTargetMail.Substring(1);
                            }
                        }
                        catch { }
                        // The template override follows the same non-empty rule as the other
                        // cases.
                        string lsTempMessage33 = "";
                        try
                        {
                            StreamReader objReader44 = File.OpenText(GetClientFilePath(lsMapPath, lsClientId, "mailtemplate\\otherinvitation_content.txt"));

                            lsTempMessage33 = objReader44.ReadToEnd();
                            objReader44.Close();

                            lsTempMessage33 = clsRESTCommand.PrepareMailContentWithVars(lsTempMessage33, lsMapPath, lsClientId, loAppName, lsClientName, targetserverurl, lsOrderId, lsTicketSAT, lsTicketUAT, "", "", lsTargetMail, loAllCustomFields, loCustomFieldSettings3, loCustomFieldTable, loCustomFieldTable3, loVars3);
                        }
                        catch { }
                        if (lsTempMessage33 != "")
                        {
                            lsMessage = lsTempMessage33;
                        }
                        // The default subject is set after the body override and is kept unless
                        // otherinvitation_subject.txt yields text.
                        lsSubject = "Testing für " + loAppName;
                        lsTempMessage33 = "";
                        try
                        {
                            StreamReader objReader44 = File.OpenText(GetClientFilePath(lsMapPath, lsClientId, "mailtemplate\\otherinvitation_subject.txt"));

                            lsTempMessage33 = objReader44.ReadToEnd();
                            objReader44.Close();

                            // The subject substitution receives empty ticket ids, as in
                            // uatinvitation.
                            lsTempMessage33 = clsRESTCommand.PrepareMailContentWithVars(lsTempMessage33, lsMapPath, lsClientId, loAppName, lsClientName, targetserverurl, lsOrderId, "", "", "", "", lsTargetMail, loAllCustomFields, loCustomFieldSettings3, loCustomFieldTable, loCustomFieldTable3, loVars3);
                        }
                        catch { }
                        if (lsTempMessage33 != "")
                        {
                            lsSubject = lsTempMessage33;
                        }
                    }
                    break;
                // This case mirrors uatinvitation but keys on the SAT ticket. It tries each item
                // as a deployment with a SAT ticket of any status, then as a ticket id, then falls
                // back to an order.
                case "satinvitation":
                    {
                        clsRESTCommand.writeToLogFile("sat invitaion", false);
                        string loAppName = "";
                        string lsTicketUAT = "";
                        string lsTicketSAT = "";
                        string lsTicketSATowner = "";

                        // The SAT ticket, UAT ticket and owner carry over between items, and
                        // lsDeployId is reset per item.
                        string[] lsItemList = lsItems.Split(Convert.ToChar("|"));
                        for (int i = 0; i < lsItemList.Length; i++)
                        {
                            string loItem = lsItemList[i];
                            
                            if (loItem != "")
                            {
                                clsRESTCommand.writeToLogFile("sat init: item is " + loItem, false);
                                string lsDeployId = "";
                                // Unlike the UAT lookup, this one applies no status filter to the
                                // SAT ticket.
                                foreach (DataRow loDataRow in loDB.GetDataTable("select * from tic_ticket where targetvalue='" + EscapeSqlValue(loItem) + "' and CategoryType='sat'", true).Rows)
                                {
                                    lsDeployId = loItem;
                                    lsTicketSAT = loDataRow["id"].ToString();
                                    lsTicketSATowner = loDataRow["ownerlogin"].ToString();
                                }
                                clsRESTCommand.writeToLogFile("looking for ticket " + loItem, false);
                                // Here the item is tried as a ticket id: it overrides the SAT
                                // ticket and owner and takes the deployment from the ticket's
                                // target value.
                                foreach (DataRow loDataRow in loDB.GetDataTable("select * from tic_ticket where id='" + EscapeSqlValue(loItem) + "'", true).Rows)
                                {
                                    clsRESTCommand.writeToLogFile("found ticket: " + loItem, false);
                                    lsTicketSAT = loDataRow["id"].ToString();
                                    lsTicketSATowner = loDataRow["ownerlogin"].ToString();
                                    lsDeployId = loDataRow["targetvalue"].ToString();
                                }
                                clsRESTCommand.writeToLogFile("satticketid is " + lsTicketSAT, false);
                                clsRESTCommand.writeToLogFile("deployid is " + lsDeployId, false);
                                // The UAT ticket for the deployment, with a status other than 40,
                                // fills lsTicketUAT. Its owner is used only when no SAT owner was
                                // found.
                                foreach (DataRow loDataRow in loDB.GetDataTable("select * from tic_ticket where targetvalue='" + EscapeSqlValue(lsDeployId) + "' and CategoryType='uat' and status<>40", true).Rows)
                                {
                                    lsTicketUAT = loDataRow["id"].ToString();
                                    if (lsTicketSATowner == "")
                                        lsTicketSATowner = loDataRow["ownerlogin"].ToString();
                                }

                                
                                clsRESTCommand.writeToLogFile("uatticketid is " + lsTicketUAT, false);
                                // The order fallback runs while no SAT ticket is known, counting
                                // earlier items, because lsTicketSAT is not reset per item.
                                if (lsTicketSAT == "")
                                {
                                    clsRESTCommand.writeToLogFile("must search more, looking into orders", false);
                                    // Here the item is tried as an order id: the deployment and
                                    // the app owner mail come from the order, and the latter
                                    // becomes the SAT owner.
                                    foreach (DataRow loDataRow in loDB.GetDataTable("select * from obk_SyncOrders where order_id='" + EscapeSqlValue(loItem) + "'", true).Rows)
                                    {
                                        lsDeployId = loDataRow["deploy_id"].ToString();
                                        lsTicketSATowner = loDataRow["sAppOwnerMail"].ToString();
                                    }
                                    clsRESTCommand.writeToLogFile("deployid is " + lsDeployId, false);
                                    foreach (DataRow loDataRow in loDB.GetDataTable("select * from tic_ticket where TargetValue='" + EscapeSqlValue(lsDeployId) + "' and CategoryType='uat'", true).Rows)
                                    {
                                        lsTicketUAT = loDataRow["id"].ToString();
                                    }
                                    // In this fallback, both ticket searches ignore status.
                                    foreach (DataRow loDataRow in loDB.GetDataTable("select * from tic_ticket where TargetValue='" + EscapeSqlValue(lsDeployId) + "' and CategoryType='sat'", true).Rows)
                                    {
                                        lsTicketSAT = loDataRow["id"].ToString();
                                        clsRESTCommand.writeToLogFile("satticket is " + loDataRow["id"].ToString(), false);
                                    }
                                }



                                // The app name comes from the same join chain used in the other
                                // invitation cases.
                                foreach (DataRow loDataRow in loDB.GetDataTable("select * from pe_software join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID join pe_package on pe_package.softwareid=pe_software.softwareid join pe_Release on pe_Release.packageid=pe_Package.packageid join pe_DeployXML on pe_DeployXML.ReleaseId=pe_Release.ReleaseId where deployid='" + EscapeSqlValue(lsDeployId) + "'", true).Rows)
                                {
                                    loAppName = loDataRow["ManufacturerTitle"].ToString() + " " + loDataRow["Product"].ToString() + " " + loDataRow["ReleaseName"].ToString();
                                }




                                // The order id for the deployment; the last match wins.
                                foreach (DataRow loDataRow in loDB.GetDataTable("select * from obk_syncorders where deploy_id='" + EscapeSqlValue(lsDeployId) + "'", true).Rows)
                                {
                                    lsOrderId = loDataRow["order_id"].ToString();
                                }

                            }
                        }

                        string targetserverurl = "";
                        DataRow[] loGeneralServerRows = loDB.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + EscapeSqlValue(lsClientId) + "'", true).Select("sname='deliveriesserver'");
                        for (int i = 0; i < loGeneralServerRows.Length; i++)
                        {
                            targetserverurl = loGeneralServerRows[i]["sValue"].ToString();
                        }


                        DataTable loCustomFieldTable3 = loDB.GetDataTable("SELECT * FROM [obk_CustomFieldContent] WHERE [order_id]='" + EscapeSqlValue(lsOrderId) + "'", true);
                        DataTable loCustomFieldSettings3 = clsWebElements.settingsConditionsGetData("", lsClientId, loDB.ConnectionString, "", lsMapPath);
                        DataTable loVars3 = clsWebElements.mailtemplateGetVars(lsClientId, loDB.ConnectionString, lsLanguage, lsApplicationPath, lsMapPath);


                        // The built-in body has the same wording and order link as uatinvitation,
                        // followed by a test report link built from the two ticket ids.
                        lsMessage = "";

                        lsMessage = lsMessage + "Sehr geehrte(r) Applikationsverantwortliche(r)";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Sie sind im System für das Software-Paket «<strong>" + loAppName + "</strong>» als Applikationsverantwortliche(r) hinterlegt.";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Wir haben das Paket erstellt und Ihnen zugewiesen.";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Bitte ergänzen Sie die Paketbestellinformationen und den UAT Testbericht aus untenstehenden Links.";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "<strong>Bestellung:</strong>";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "<a href='" + targetserverurl + "/shop/orderdescription?order_id=" + lsOrderId + "'>" + targetserverurl + "/shop/orderdescription?order_id=" + lsOrderId + "</a>";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "<strong>UAT Testbericht:</strong>";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "<a href='" + targetserverurl + "/Fragments/InstallRobot/UAT?ticket_id=" + lsTicketUAT + "'>" + targetserverurl + "/Fragments/InstallRobot/UAT?ticket_id=" + lsTicketSAT + "</a>";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Falls Sie Fragen haben oder das Paket nicht angekommen ist, bitte wir Sie, uns direkt zu kontaktieren.";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Vielen Dank für Ihre Unterstützung.";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Fentatia Team";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Musterstrasse 1";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "1000 Musterstadt";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "packaging@fentatia.example";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "++41 00 000 00 00";
                        lsMessage = lsMessage + "&#13;&#10;";




                        // The recipient precedence mirrors uatinvitation but uses the SAT meta key
                        // and the SAT metv value.
                        if (lsTicketSATowner != "")
                        {
                            lsTargetMail = lsTicketSATowner;
                        }

                        // As in uatinvitation, this flag records whether the exact SAT key gave a
                        // non-empty value.
                        bool lbMetaFound = false;
                        try
                        {
                            // An empty sValue under the SAT key is ignored.
                            foreach (DataRow loMetaRow in loDB.GetDataTable("select * from obk_Clients_Meta where sname='metasat000000000020m' and client_id='" + EscapeSqlValue(lsClientId) + "'", true).Rows)
                            {
                                if (loMetaRow["sValue"].ToString() != "")
                                {
                                    lsTargetMail = loMetaRow["sValue"].ToString();
                                    lbMetaFound = true;
                                }
                            }
                        }
                        catch { }
                        // The metv fallback runs only when the exact key gave nothing.
                        if (lbMetaFound == false)
                        {
                            try
                            {
                                foreach (DataRow loMetaRow in loDB.GetDataTable("select * from obk_Clients_Meta where client_id='" + EscapeSqlValue(lsClientId) + "' and sname like 'metv%' and svalue = 'sat000000000020m'", true).Rows)
                                {
                                    if (loMetaRow["sValue"].ToString() != "")
                                    {
                                        lsTargetMail = loMetaRow["sValue"].ToString();
                                        lbMetaFound = true;
                                    }
                                }
                            }
                            catch { }
                        }
                        try
                        {
                            // The BCC lookup uses the same metb filter as uatinvitation, and the
                            // last matching row wins.
                            foreach (DataRow loMetaRow in loDB.GetDataTable("select * from obk_Clients_Meta where client_id='" + EscapeSqlValue(lsClientId) + "' and sname like 'metb%' and svalue = 'uat000000000020m'", true).Rows)
                            {
                                lsTargetBCC = loMetaRow["sValue"].ToString();
                            }
                        }
                        catch { }


                        // Replaces the [owner] token with the SAT owner.
                        if (lsTargetMail.Contains("[owner]") == true)
                        {
                            lsTargetMail = lsTargetMail.Replace("[owner]", lsTicketSATowner);
                        }

                        // The same bracket-to-percent rewrite as uatinvitation, with the SAT and
                        // UAT ids passed to the substitution. This call is not wrapped in a try.
                        if (lsTargetMail.Contains("%") == true || lsTargetMail.Contains("[") == true)
                        {
                            lsTargetMail = lsTargetMail.Replace("[", "%");
                            lsTargetMail = lsTargetMail.Replace("]", "%");
                            clsRESTCommand.writeToLogFile("preparmailcontentwithvars sat [" + lsTicketSAT + "] uat [" + lsTicketUAT + "]",false);
                            lsTargetMail = clsRESTCommand.PrepareMailContentWithVars(lsTargetMail, lsMapPath, lsClientId, loAppName, lsClientName, targetserverurl, lsOrderId, lsTicketSAT, lsTicketUAT, "", "", lsTargetMail, loAllCustomFields, loCustomFieldSettings3, loCustomFieldTable, loCustomFieldTable3, loVars3);
                        }

                        // Drops one leading semicolon from the recipient list.
                        try
                        {
                            if (lsTargetMail.StartsWith(";") == true)
                            {
                                lsTargetMail = lsTargetMail.Substring(1);
                            }
                        }
                        catch { }
                        // The template override follows the same non-empty rule as the other
                        // cases.
                        string lsTempMessage33 = "";
                        try
                        {
                            StreamReader objReader44 = File.OpenText(GetClientFilePath(lsMapPath, lsClientId, "mailtemplate\\satinvitation_content.txt"));

                            lsTempMessage33 = objReader44.ReadToEnd();
                            objReader44.Close();

                            // Both ticket ids go to the content substitution.
                            lsTempMessage33 = clsRESTCommand.PrepareMailContentWithVars(lsTempMessage33, lsMapPath, lsClientId, loAppName, lsClientName, targetserverurl, lsOrderId, lsTicketSAT, lsTicketUAT, "", "", lsTargetMail, loAllCustomFields, loCustomFieldSettings3, loCustomFieldTable, loCustomFieldTable3, loVars3);
                        }
                        catch { }
                        if (lsTempMessage33 != "")
                        {
                            lsMessage = lsTempMessage33;
                        }
                        // The default subject is kept unless satinvitation_subject.txt yields
                        // text.
                        lsSubject = "Testing für " + loAppName;
                        lsTempMessage33 = "";
                        try
                        {
                            StreamReader objReader44 = File.OpenText(GetClientFilePath(lsMapPath, lsClientId, "mailtemplate\\satinvitation_subject.txt"));

                            lsTempMessage33 = objReader44.ReadToEnd();
                            objReader44.Close();

                            // Unlike uatinvitation, the subject substitution here also receives
                            // both ticket ids.
                            lsTempMessage33 = clsRESTCommand.PrepareMailContentWithVars(lsTempMessage33, lsMapPath, lsClientId, loAppName, lsClientName, targetserverurl, lsOrderId, lsTicketSAT, lsTicketUAT, "", "", lsTargetMail, loAllCustomFields, loCustomFieldSettings3, loCustomFieldTable, loCustomFieldTable3, loVars3);
                        }
                        catch { }
                        if (lsTempMessage33 != "")
                        {
                            lsSubject = lsTempMessage33;
                        }
                    }
                    break;
                // Treats items as UAT ticket ids, checking the category. Each ticket supplies the
                // deployment and owner, and then the app name and order are looked up.
                case "uatconfirmation":
                    {
                        string loAppName = "";

                        string lsTicketowner = "";

                        string lsTicketUATID = "";
                        string lsItemUAT = "";

                        // The body is cleared before the loop. The built-in text then starts with
                        // a line break.
                        lsMessage = "";

                        // Ticket, deployment and owner carry over between items, so an unmatched
                        // later item reuses the earlier ticket's deployment for its lookups.
                        string[] lsItemList = lsItems.Split(Convert.ToChar("|"));
                        for (int i = 0; i < lsItemList.Length; i++)
                        {
                            string loItem = lsItemList[i];
                            // Only tickets whose category is uat match. A SAT ticket id leaves the
                            // values unchanged.
                            foreach (DataRow loDataRow in loDB.GetDataTable("select * from tic_ticket where id='" + EscapeSqlValue(loItem) + "' and CategoryType='uat'", true).Rows)
                            {
                                lsTicketUATID = loDataRow["id"].ToString();
                                lsItemUAT = loDataRow["targetvalue"].ToString();
                                lsTicketowner = loDataRow["ownerlogin"].ToString();
                            }
                            clsRESTCommand.writeToLogFile("uatconfirmation: select * from pe_software join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID join pe_package on pe_package.softwareid=pe_software.softwareid join pe_Release on pe_Release.packageid=pe_Package.packageid join pe_DeployXML on pe_DeployXML.ReleaseId=pe_Release.ReleaseId where deployid='" + lsItemUAT + "'", false);
                            // The app name is looked up by the deployment taken from the ticket's
                            // target value.
                            foreach (DataRow loDataRow in loDB.GetDataTable("select * from pe_software join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID join pe_package on pe_package.softwareid=pe_software.softwareid join pe_Release on pe_Release.packageid=pe_Package.packageid join pe_DeployXML on pe_DeployXML.ReleaseId=pe_Release.ReleaseId where deployid='" + EscapeSqlValue(lsItemUAT) + "'", true).Rows)
                            {
                                loAppName = loDataRow["ManufacturerTitle"].ToString() + " " + loDataRow["Product"].ToString() + " " + loDataRow["ReleaseName"].ToString();
                                clsRESTCommand.writeToLogFile("foler is " + loAppName, false);
                            }

                            // The order's app owner mail is used only when no ticket owner is
                            // known yet.
                            foreach (DataRow loDataRow in loDB.GetDataTable("select * from obk_syncorders where deploy_id='" + EscapeSqlValue(lsItemUAT) + "'", true).Rows)
                            {
                                lsOrderId = loDataRow["order_id"].ToString();
                                if (lsTicketowner == "")
                                    lsTicketowner = loDataRow["sAppOwnerMail"].ToString();
                            }
                        }

                        // The server URL is resolved the same way as in the other cases.
                        string targetserverurl = "";
                        DataRow[] loGeneralServerRows = loDB.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + EscapeSqlValue(lsClientId) + "'", true).Select("sname='deliveriesserver'");
                        for (int i = 0; i < loGeneralServerRows.Length; i++)
                        {
                            targetserverurl = loGeneralServerRows[i]["sValue"].ToString();
                        }
                        


                        // This is the built-in confirmation body. It is replaced by
                        // uatconfirmation_content.txt when that file yields text.
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Herzlichen Dank für deinen Auftrag";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Wie soeben besprochen hast du die Fachabnahme für das Paket «<strong>" + loAppName + "</strong>» erfolgreich durchgeführt und das Paket für OK befunden.";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "WICHTIG: falls das Deployment mehr als 50x Clients betrifft wird ein OCM benötigt. Gerne sind wir hierbei behilflich damit ein passendes Zeitfenster für das Deployment gefunden werden kann.";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Freundliche Grüsse.";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "&#13;&#10;";
                        lsMessage = lsMessage + "Dein Deployment-Team";
                        lsMessage = lsMessage + "&#13;&#10;";


                        // The ticket owner, or the order's app owner as fallback, replaces the
                        // caller's recipient when it is non-empty.
                        if (lsTicketowner != "")
                        {
                            lsTargetMail = lsTicketowner;
                        }

                        // The custom field content comes from the order resolved for the
                        // deployment.
                        DataTable loCustomFieldTable3 = loDB.GetDataTable("SELECT * FROM [obk_CustomFieldContent] WHERE [order_id]='" + EscapeSqlValue(lsOrderId) + "'", true);
                        DataTable loCustomFieldSettings3 = clsWebElements.settingsConditionsGetData("", lsClientId, loDB.ConnectionString, "", lsMapPath);
                        DataTable loVars3 = clsWebElements.mailtemplateGetVars(lsClientId, loDB.ConnectionString, lsLanguage, lsApplicationPath, lsMapPath);
                        clsRESTCommand.writeToLogFile("preparemailcontent: " + lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\mailtemplate\\uatconfirmation_content.txt", false);
                        string lsTempMessage44 = "";
                        try
                        {
                            StreamReader objReader44 = File.OpenText(GetClientFilePath(lsMapPath, lsClientId, "mailtemplate\\uatconfirmation_content.txt"));

                            lsTempMessage44 = objReader44.ReadToEnd();
                            objReader44.Close();

                            // The UAT ticket id goes into both ticket slots of the substitution.
                            lsTempMessage44 = clsRESTCommand.PrepareMailContentWithVars(lsTempMessage44, lsMapPath, lsClientId, loAppName, lsClientName, targetserverurl, lsOrderId, lsTicketUATID, lsTicketUATID, "", "", lsTargetMail, loAllCustomFields, loCustomFieldSettings3, loCustomFieldTable, loCustomFieldTable3, loVars3);
                        }
                        catch { }
                        if (lsTempMessage44 != "")
                        {
                            lsMessage = lsTempMessage44;
                        }
                        // The default subject is kept unless uatconfirmation_subject.txt yields
                        // text.
                        lsSubject = "Fachabnahme für " + loAppName;

                        lsTempMessage44 = "";
                        try
                        {
                            StreamReader objReader44 = File.OpenText(GetClientFilePath(lsMapPath, lsClientId, "mailtemplate\\uatconfirmation_subject.txt"));

                            lsTempMessage44 = objReader44.ReadToEnd();
                            objReader44.Close();

                            // The subject substitution receives empty ticket ids.
                            lsTempMessage44 = clsRESTCommand.PrepareMailContentWithVars(lsTempMessage44, lsMapPath, lsClientId, loAppName, lsClientName, targetserverurl, lsOrderId, "", "", "", "", lsTargetMail, loAllCustomFields, loCustomFieldSettings3, loCustomFieldTable, loCustomFieldTable3, loVars3);
                        }
                        catch { }
                        if (lsTempMessage44 != "")
                        {
                            lsSubject = lsTempMessage44;
                        }

                        // When no item matched a UAT ticket, the body is cleared after all
                        // overrides, while the subject stays set.
                        if (lsItemUAT == "")
                            lsMessage = "";
                    }
                    break;
                // Treats items as order ids. This case has no built-in body: unless
                // orderconfirmation_content.txt yields text, the message stays as the caller
                // passed it or as the client template stage sets it.
                case "orderconfirmation":
                    {
                        string lsAppownermail = "";
                        string lsAppName = "";
                        string lsTemporderid = "";

                        // Results are declared outside the loop, so the last matching order wins.
                        string[] lsItemList = lsItems.Split(Convert.ToChar("|"));
                        for (int i = 0; i < lsItemList.Length; i++)
                        {
                            string loItem = lsItemList[i];

                            


                            // The app name is built from the order row as manufacturer, product
                            // and version joined by spaces.
                            foreach (DataRow loDataRow in loDB.GetDataTable("select * from obk_syncorders where order_id='" + EscapeSqlValue(loItem) + "'", true).Rows)
                            {
                                lsOrderId = loDataRow["order_id"].ToString();
                                lsAppownermail = loDataRow["sappownermail"].ToString();
                                lsAppName = loDataRow["smanufacturer"].ToString() + " " + loDataRow["sProductName"].ToString() + " " + loDataRow["sVersion"].ToString();
                            }

                        }

                        string targetserverurl = "";
                        DataRow[] loGeneralServerRows = loDB.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + EscapeSqlValue(lsClientId) + "'", true).Select("sname='deliveriesserver'");
                        for (int i = 0; i < loGeneralServerRows.Length; i++)
                        {
                            targetserverurl = loGeneralServerRows[i]["sValue"].ToString();
                        }
                       

                        // The order's app owner mail replaces the recipient only when it is
                        // non-empty.
                        if (lsAppownermail != "")
                        {
                            lsTargetMail = lsAppownermail;
                        }

                        // The custom field content for the resolved order feeds both substitution
                        // calls of this case.
                        DataTable loCustomFieldTable3 = loDB.GetDataTable("SELECT * FROM [obk_CustomFieldContent] WHERE [order_id]='" + EscapeSqlValue(lsOrderId) + "'", true);
                        DataTable loCustomFieldSettings3 = clsWebElements.settingsConditionsGetData("", lsClientId, loDB.ConnectionString, "", lsMapPath);
                        DataTable loVars3 = clsWebElements.mailtemplateGetVars(lsClientId, loDB.ConnectionString, lsLanguage, lsApplicationPath, lsMapPath);
                        string lsTempMessage = "";
                        try
                        {
                            StreamReader objReader44 = File.OpenText(GetClientFilePath(lsMapPath, lsClientId, "mailtemplate\\orderconfirmation_content.txt"));

                            lsTempMessage = objReader44.ReadToEnd();
                            objReader44.Close();

                            // Both ticket slots receive lsTemporderid, which is empty in this
                            // case.
                            lsTempMessage = clsRESTCommand.PrepareMailContentWithVars(lsTempMessage, lsMapPath, lsClientId, lsAppName, lsClientName, targetserverurl, lsOrderId, lsTemporderid, lsTemporderid, "", "", lsTargetMail, loAllCustomFields, loCustomFieldSettings3, loCustomFieldTable, loCustomFieldTable3, loVars3);
                        }
                        catch { }
                        // This default subject is replaced by the subject file's text whenever the
                        // file opens. If the substitution then throws, lsSubject keeps the raw
                        // file text.
                        lsSubject = "Bestellbestätigung für " + lsAppName;


                        
                        try
                        {
                            // Unlike the other cases, the subject file's content is taken even
                            // when it is empty.
                            using (StreamReader reader = File.OpenText(GetClientFilePath(lsMapPath, lsClientId, "mailtemplate\\orderconfirmation_subject.txt")))
                            {
                                lsSubject = reader.ReadToEnd();
                                reader.Close();
                            }
                            lsSubject = clsRESTCommand.PrepareMailContentWithVars(lsSubject, lsMapPath, lsClientId, lsAppName, lsClientName, targetserverurl, lsOrderId, lsTemporderid, lsTemporderid, "", "", lsTargetMail, loAllCustomFields, loCustomFieldSettings3, loCustomFieldTable, loCustomFieldTable3, loVars3);
                       
                                
                        }
                        catch { }
                        // The body override is applied only for non-empty template output. It is
                        // set after the subject, which does not depend on it.
                        if (lsTempMessage != "")
                        {
                            lsMessage = lsTempMessage;
                        }

                    }
                    break;

            }


            // This second stage runs for every template, built-in or not. If the client's
            // configured templates include one named exactly lsTemplate, it recomputes the ids,
            // recipient, body and subject, overriding what the switch produced.
            clsRESTCommand.writeToLogFile("now looking into mail templates", false);
            // Scans the client's configured templates for this language. The break at the end
            // means only the first row with a matching name is used.
            foreach (DataRow loRow in clsWebElements.mailtemplateGetItems(lsClientId, loDB.ConnectionString, lsLanguage, lsApplicationPath, lsMapPath).Rows)
            {
                clsRESTCommand.writeToLogFile("looking into mail templates [" + loRow["name"].ToString() + "]", false);
                // The name comparison is an exact, case-sensitive string match.
                if (loRow["name"].ToString() == lsTemplate)
                {
                    // These locals are recomputed from the items and do not reuse what the switch
                    // case found. lsOrderId is the exception, being method-level.
                    string lsTicketSATID = "";
                    string lsTicketUATID = "";
                    string lsDeployItem = "";
                    clsRESTCommand.writeToLogFile("found template ", false);
                    string lsAppName = "";
                    string lsAppownermail = "";
                    string lsTicketcategory = "";

                    

                    // For each non-empty item: first try it as an order id, then as a deployment
                    // id with a UAT ticket, then, if no deployment is known yet, with a SAT
                    // ticket. Finally try it as a ticket id, whose category decides which slot it
                    // fills.
                    string[] lsItemList = lsItems.Split(Convert.ToChar("|"));
                    for (int i = 0; i < lsItemList.Length; i++)
                    {
                        string loItem = lsItemList[i];
                        if (loItem != "")
                        {
                            




                            // Taking the item as an order id sets the deployment, the app owner
                            // mail and the app name from the order row.
                            foreach (DataRow loDataRow in loDB.GetDataTable("select * from obk_syncorders where order_id='" + EscapeSqlValue(loItem) + "'", true).Rows)
                            {
                                lsOrderId = loDataRow["order_id"].ToString();
                                lsDeployItem = loDataRow["deploy_id"].ToString();
                                lsAppownermail = loDataRow["sappownermail"].ToString();
                                lsAppName = loDataRow["smanufacturer"].ToString() + " " + loDataRow["sProductName"].ToString() + " " + loDataRow["sVersion"].ToString();
                            }
                            clsRESTCommand.writeToLogFile("looking select * from tic_ticket where targetvalue='" + loItem + "' and CategoryType='uat' and status<>40", false);
                            // If the item is a deployment with a UAT ticket whose status is not
                            // 40, the item becomes the deployment, the ticket owner becomes the
                            // owner, and the category becomes uat.
                            foreach (DataRow loDataRow in loDB.GetDataTable("select * from tic_ticket where targetvalue='" + EscapeSqlValue(loItem) + "' and CategoryType='uat' and status<>40", true).Rows)
                            {
                                lsDeployItem = loItem;
                                lsTicketUATID = loDataRow["id"].ToString();
                                lsAppownermail = loDataRow["ownerlogin"].ToString();
                                lsTicketcategory = "uat";
                            }
                            // lsDeployItem persists across items. Once any item, including an
                            // order, has yielded a deployment, this SAT-by-deployment lookup is
                            // skipped.
                            if (lsDeployItem == "")
                            {
                                foreach (DataRow loDataRow in loDB.GetDataTable("select * from tic_ticket where targetvalue='" + EscapeSqlValue(loItem) + "' and CategoryType='sat' and status<>40", true).Rows)
                                {
                                    lsDeployItem = loItem;
                                    lsTicketSATID = loDataRow["id"].ToString();
                                    lsAppownermail = loDataRow["ownerlogin"].ToString();
                                    lsTicketcategory = "sat";
                                }
                            }
                            clsRESTCommand.writeToLogFile("looking for ticket " + loItem, false);
                            // Taking the item as a ticket id overrides the owner and the
                            // deployment with the ticket's values.
                            foreach (DataRow loDataRow in loDB.GetDataTable("select * from tic_ticket where id='" + EscapeSqlValue(loItem) + "'", true).Rows)
                            {
                                clsRESTCommand.writeToLogFile("found ticket: " + loItem, false);
                                // The category comparison is case-insensitive. A category other
                                // than sat or uat leaves both ids and the category unchanged.
                                switch (loDataRow["categorytype"].ToString().ToLower())
                                {
                                    case "sat":
                                        lsTicketSATID = loDataRow["id"].ToString();
                                        lsTicketcategory = "sat";
                                        break;
                                    case "uat":
                                        lsTicketUATID = loDataRow["id"].ToString();
                                        lsTicketcategory = "uat";
                                        break;

                                }
                                
                                // The owner and deployment are taken from the ticket whatever its
                                // category.
                                lsAppownermail = loDataRow["ownerlogin"].ToString();
                                lsDeployItem = loDataRow["targetvalue"].ToString();
                            }



                        }
                    }
                    clsRESTCommand.writeToLogFile("xx getting lssatticketid (" + lsTicketSATID + ") and lsuatticketid (" + lsTicketUATID + ")", false);
                    // When a deployment is known, missing ticket ids are filled from it. Tickets
                    // whose status is not 40 are tried first, then tickets of any status; the last
                    // row of each query wins.
                    if (lsDeployItem != "")
                    {
                        // This runs only when no SAT id came from the items, so an id found
                        // directly is never replaced.
                        if (lsTicketSATID == "")
                        {
                            foreach (DataRow loDataRow in loDB.GetDataTable("select * from tic_ticket where targetvalue='" + EscapeSqlValue(lsDeployItem) + "' and CategoryType='sat' and status<>40", true).Rows)
                            {
                                lsTicketSATID = loDataRow["id"].ToString();
                            }
                            if (lsTicketSATID == "")
                            {
                                // This second pass drops the status filter and runs only when the
                                // first pass found nothing.
                                foreach (DataRow loDataRow in loDB.GetDataTable("select * from tic_ticket where targetvalue='" + EscapeSqlValue(lsDeployItem) + "' and CategoryType='sat'", true).Rows)
                                {
                                    lsTicketSATID = loDataRow["id"].ToString();
                                }
                            }

                        }
                        // The same two-pass search, for the UAT ticket.
                        if (lsTicketUATID == "")
                        {
                            clsRESTCommand.writeToLogFile("xx select * from tic_ticket where targetvalue='" + lsDeployItem + "' and CategoryType='uat' and status<>40",false);
                            foreach (DataRow loDataRow in loDB.GetDataTable("select * from tic_ticket where targetvalue='" + EscapeSqlValue(lsDeployItem) + "' and CategoryType='uat' and status<>40", true).Rows)
                            {
                                lsTicketUATID = loDataRow["id"].ToString();

                            }
                            if (lsTicketUATID == "")
                            {
                                foreach (DataRow loDataRow in loDB.GetDataTable("select * from tic_ticket where targetvalue='" + EscapeSqlValue(lsDeployItem) + "' and CategoryType='uat'", true).Rows)
                                {
                                    lsTicketUATID = loDataRow["id"].ToString();

                                }
                            }

                        }
                    }


                    // The invitation templates force the category whatever the items produced, and
                    // that category selects the recipient mapping below.
                    if (lsTemplate == "satinvitation")
                    {
                        lsTicketcategory = "sat";
                    }
                    if (lsTemplate == "uatinvitation")
                    {
                        lsTicketcategory = "uat";
                    }

                    clsRESTCommand.writeToLogFile("satticketid X is " + lsTicketSATID, false);
                    clsRESTCommand.writeToLogFile("uatticketid X is " + lsTicketUATID, false);
                    clsRESTCommand.writeToLogFile("ticketcategory X is " + lsTicketcategory, false);

                    // A UAT ticket without a SAT ticket defaults an undecided category to uat. For
                    // example, an order item whose deployment has only a UAT ticket gets uat.
                    if (lsTicketSATID == "" && lsTicketUATID != "" && lsTicketcategory == "")
                    {
                        lsTicketcategory = "uat";
                    }
                    clsRESTCommand.writeToLogFile("ticketcategory X is " + lsTicketcategory, false);
                    // When no order supplied an app name, the items are retried as UAT ticket ids
                    // to recover the deployment, owner, app name and order.
                    if (lsAppName == "")
                    {
                        lsItemList = lsItems.Split(Convert.ToChar("|"));
                        for (int i = 0; i < lsItemList.Length; i++)
                        {
                            string loItem = lsItemList[i];
                            // Only UAT tickets match here, and a match overwrites both the
                            // deployment and the owner.
                            foreach (DataRow loDataRow in loDB.GetDataTable("select * from tic_ticket where id='" + EscapeSqlValue(loItem) + "' and CategoryType='uat'", true).Rows)
                            {
                                lsDeployItem = loDataRow["targetvalue"].ToString();
                                lsAppownermail = loDataRow["ownerlogin"].ToString();
                            }
                            clsRESTCommand.writeToLogFile("uatconfirmation: select * from pe_software join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID join pe_package on pe_package.softwareid=pe_software.softwareid join pe_Release on pe_Release.packageid=pe_Package.packageid join pe_DeployXML on pe_DeployXML.ReleaseId=pe_Release.ReleaseId where deployid='" + lsDeployItem + "'", false);
                            foreach (DataRow loDataRow in loDB.GetDataTable("select * from pe_software join pe_Manufacturer on pe_Manufacturer.ManufacturerID=pe_Software.ManufacturerID join pe_package on pe_package.softwareid=pe_software.softwareid join pe_Release on pe_Release.packageid=pe_Package.packageid join pe_DeployXML on pe_DeployXML.ReleaseId=pe_Release.ReleaseId where deployid='" + EscapeSqlValue(lsDeployItem) + "'", true).Rows)
                            {
                                lsAppName = loDataRow["ManufacturerTitle"].ToString() + " " + loDataRow["Product"].ToString() + " " + loDataRow["ReleaseName"].ToString();
                                clsRESTCommand.writeToLogFile("foler is " + lsAppName, false);
                            }
                            // The order's app owner mail fills the owner only when the ticket
                            // supplied none.
                            foreach (DataRow loDataRow in loDB.GetDataTable("select * from obk_syncorders where deploy_id='" + EscapeSqlValue(lsDeployItem) + "'", true).Rows)
                            {
                                lsOrderId = loDataRow["order_id"].ToString();
                                if (lsAppownermail == "")
                                    lsAppownermail = loDataRow["sAppOwnerMail"].ToString();
                            }

                        }


                    }
                    // These three tables are loaded once and shared by the recipient, content and
                    // subject substitutions of this stage.
                    DataTable loCustomFieldTable3 = loDB.GetDataTable("SELECT * FROM [obk_CustomFieldContent] WHERE [order_id]='" + EscapeSqlValue(lsOrderId) + "'", true);
                    DataTable loCustomFieldSettings3 = clsWebElements.settingsConditionsGetData("", lsClientId, loDB.ConnectionString, "", lsMapPath);
                    DataTable loVars3 = clsWebElements.mailtemplateGetVars(lsClientId, loDB.ConnectionString, lsLanguage, lsApplicationPath, lsMapPath);

                    clsRESTCommand.writeToLogFile("folderX is " + lsAppName, false);
                    
                    string targetserverurl = "";
                    // Unlike the switch cases, a failure here is logged, and the server URL stays
                    // empty.
                    try
                    {
                        DataRow[] loGeneralServerRows = loDB.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + EscapeSqlValue(lsClientId) + "'", true).Select("sname='deliveriesserver'");
                        for (int i = 0; i < loGeneralServerRows.Length; i++)
                        {
                            targetserverurl = loGeneralServerRows[i]["sValue"].ToString();
                        }
                    }
                    catch(Exception ex)
                    {
                        // The exception message is logged, and processing continues with an empty
                        // server URL.
                        clsRESTCommand.writeToLogFile("error: " + ex.Message, false);
                    }
                    clsRESTCommand.writeToLogFile("server is " + targetserverurl, false);
                    clsRESTCommand.writeToLogFile("targetmail is " + lsTargetMail, false);
                    // The new recipient starts as whatever the switch left and is changed only by
                    // the category mapping below.
                    string lsNewTargetMail = lsTargetMail;
                    clsRESTCommand.writeToLogFile("going to crash now...", false);
                    
                    try
                    {
                        try
                        {
                            // Maps the category to a recipient. Each metv row carrying the
                            // category's value names a suffix, and the meta row named "meta" plus
                            // that suffix supplies the recipient. With no category, nothing
                            // changes.
                            switch (lsTicketcategory)
                            {
                                case "uat":
                                    // The UAT mapping reads every metv row whose value equals the
                                    // UAT key.
                                    foreach (DataRow loDataRow in loDB.GetDataTable("select * from obk_Clients_Meta where client_id='" + EscapeSqlValue(lsClientId) + "' and sname like 'metv%' and svalue = 'uat000000000020m'", true).Rows)
                                    {
                                        // Replace removes "metv" anywhere in the name, not only as
                                        // a prefix. For example, "metv3" becomes "3", which then
                                        // selects the row named "meta3".
                                        string name = loDataRow["sname"].ToString().Replace("metv", "");

                                        clsRESTCommand.writeToLogFile("select * from obk_Clients_Meta where sname='meta" + name + "' and client_id='" + lsClientId + "'",false);
                                        // Each matching meta row overwrites the candidate, so the
                                        // last one wins, even when its sValue is empty.
                                        foreach (DataRow loDataRow2 in loDB.GetDataTable("select * from obk_Clients_Meta where sname='meta" + EscapeSqlValue(name) + "' and client_id='" + EscapeSqlValue(lsClientId) + "'", true).Rows)
                                        {
                                            lsNewTargetMail = loDataRow2["sValue"].ToString();
                                            clsRESTCommand.writeToLogFile("now new targetmail is " + lsNewTargetMail, false);
                                        }
                                    }
                                    
                                    
                                    break;
                                case "sat":
                                    // The SAT branch is identical to the UAT branch but matches
                                    // the SAT value and writes no log lines.
                                    foreach (DataRow loDataRow in loDB.GetDataTable("select * from obk_Clients_Meta where client_id='" + EscapeSqlValue(lsClientId) + "' and sname like 'metv%' and svalue = 'sat000000000020m'", true).Rows)
                                    {
                                        string name = loDataRow["sname"].ToString().Replace("metv", "");
                                        foreach (DataRow loDataRow2 in loDB.GetDataTable("select * from obk_Clients_Meta where sname='meta" + EscapeSqlValue(name) + "' and client_id='" + EscapeSqlValue(lsClientId) + "'", true).Rows)
                                        {
                                            lsNewTargetMail = loDataRow2["sValue"].ToString();

                                        }
                                    }
                                    
                                    
                                    break;
                            }
                        }
                        catch
                        { }
                    }
                    catch
                    { }

                    try
                    {
                        // Replaces the [owner] token with the owner resolved from the items in
                        // this stage. The try absorbs a null candidate.
                        if (lsNewTargetMail.Contains("[owner]") == true)
                        {
                            lsNewTargetMail = lsNewTargetMail.Replace("[owner]", lsAppownermail);
                        }
                    }
                    catch
                    {

                    }
                    clsRESTCommand.writeToLogFile("lsNewTargetMail is [" + lsNewTargetMail + "]",false);
                    lsNewTargetMail = Convert.ToString(lsNewTargetMail);
                    clsRESTCommand.writeToLogFile("lsNewTargetMail is " + lsNewTargetMail.Length.ToString(), false);

                    // An empty candidate skips substitution and falls through to the "@" check
                    // below.
                    if (lsNewTargetMail != "")
                    {
                        // The same bracket-to-percent rewrite as in the switch cases. The
                        // recipient from before the mapping is passed as the target-mail argument.
                        if (lsNewTargetMail.Contains("%") == true || lsNewTargetMail.Contains("[") == true)
                        {

                           
                            lsNewTargetMail = lsNewTargetMail.Replace("[", "%");
                            lsNewTargetMail = lsNewTargetMail.Replace("]", "%");
                            clsRESTCommand.writeToLogFile("PrepareMailContentWithVars (" + lsNewTargetMail + ")", false);
                            try
                            {
                                
                                // When this substitution throws, the candidate keeps its
                                // percent-form tokens.
                                lsNewTargetMail = clsRESTCommand.PrepareMailContentWithVars(lsNewTargetMail, lsMapPath, lsClientId, lsAppName, lsClientName, targetserverurl, lsOrderId, lsTicketSATID, lsTicketUATID, "", "", lsTargetMail, loAllCustomFields, loCustomFieldSettings3, loCustomFieldTable, loCustomFieldTable3, loVars3); 
                            }
                            catch
                            {

                            }
                        }
                    }

                    // A candidate without "@" is treated as no address. Both the candidate and the
                    // current recipient fall back to the caller's original value, which discards
                    // any recipient the switch chose.
                    if (lsNewTargetMail.Contains("@") == false)
                    {
                        lsNewTargetMail = lsStandardTargetMail;
                        lsTargetMail = lsStandardTargetMail;
                    }

                    clsRESTCommand.writeToLogFile("even ok1", false);
                    clsRESTCommand.writeToLogFile("satticketid Y is " + lsTicketSATID, false);
                    clsRESTCommand.writeToLogFile("uatticketid Y is " + lsTicketUATID, false);
                    clsRESTCommand.writeToLogFile("ticketcategory Y is " + lsTicketcategory, false);
                    // Drops one leading semicolon from a non-empty candidate, as in the switch
                    // cases.
                    if (lsNewTargetMail != "")
                    {
                        
                            try
                            {
                                // Only one semicolon is removed, so ";;x" becomes ";x".
                                if (lsNewTargetMail.StartsWith(";") == true)
                                {
                                    lsNewTargetMail = lsNewTargetMail.Substring(1);
                                }
                            }
                            catch
                            {
                            }
                        


                    }

                    // After the fallback above, a candidate containing "@" becomes the recipient.
                    if (lsNewTargetMail.Contains("@") == true)
                    {

                        lsTargetMail = lsNewTargetMail;
                    }


                    clsRESTCommand.writeToLogFile("even ok (targetmail is " + lsTargetMail + ", newtargetmail is " + lsNewTargetMail, false);

                    // This holds the content template result. Empty text keeps the body left by
                    // the switch.
                    string lsTempMessage55 = "";
                    try
                    {
                        clsRESTCommand.writeToLogFile("reading text from " + lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\mailtemplate\\" + loRow["name"].ToString() + "_content.txt",false);
                        // The file name is built from the matching template row's name, so the row
                        // name decides which content file is read.
                        StreamReader objReader44 = File.OpenText(GetClientFilePath(lsMapPath, lsClientId, "mailtemplate\\" + loRow["name"].ToString() + "_content.txt"));

                        lsTempMessage55 = objReader44.ReadToEnd();
                        objReader44.Close();
                        try
                        {
                            // Unlike the switch cases, a substitution failure is logged, and the
                            // raw file text is kept as the body.
                            lsTempMessage55 = clsRESTCommand.PrepareMailContentWithVars(lsTempMessage55, lsMapPath, lsClientId, lsAppName, lsClientName, targetserverurl, lsOrderId, lsTicketSATID, lsTicketUATID, "", "", lsTargetMail, loAllCustomFields, loCustomFieldSettings3, loCustomFieldTable, loCustomFieldTable3, loVars3);
                        }
                        catch(Exception ex)
                        {
                            clsRESTCommand.writeToLogFile("ex " + ex.Message, false);
                        }
                    }
                    catch { }

                    try
                    {
                        // The subject is replaced by whatever the file holds, even an empty text.
                        // A missing or out-of-folder file keeps the earlier subject.
                        TextReader reader = File.OpenText(GetClientFilePath(lsMapPath, lsClientId, "mailtemplate\\" + loRow["name"].ToString() + "_subject.txt"));
                        lsSubject = reader.ReadToEnd();
                        reader.Close();

                        lsSubject = clsRESTCommand.PrepareMailContentWithVars(lsSubject, lsMapPath, lsClientId, lsAppName, lsClientName, targetserverurl, lsOrderId, lsTicketSATID, lsTicketUATID, "", "", lsTargetMail, loAllCustomFields, loCustomFieldSettings3, loCustomFieldTable, loCustomFieldTable3, loVars3);

                    }
                    catch { }

                    // The content override is applied after the subject, under the usual non-empty
                    // rule.
                    if (lsTempMessage55 != "")
                    {
                        lsMessage = lsTempMessage55;
                    }
                    clsRESTCommand.writeToLogFile("returning text: " + lsTempMessage55, false);
                   
                    
                    // Stops at the first template row with a matching name.
                    break;
                }
            }
            
            // The placeholder expansions below apply to every template, including bodies supplied
            // by the caller or by the switch.
            clsRESTCommand.writeToLogFile("returning targetmail: " + lsTargetMail, false);


            // The %verdictleadtester% placeholder is filled from the verdict snapshot of the
            // items' deployment. The four blocks after it follow the same steps and differ only in
            // placeholder, column base name and heading key.
            if (lsMessage.Contains("%verdictleadtester%") == true)
            {
                string lsFoldernameX = "";
                // Each item is taken as an order id, and the last matching order supplies the
                // deployment id. With no match, the file name becomes just ".xmlverdict".
                string[] lsItemList = lsItems.Split(Convert.ToChar("|"));
                for (int i = 0; i < lsItemList.Length; i++)
                {
                    string loItem = lsItemList[i];

                    foreach (DataRow loDataRow in loDB.GetDataTable("select * from obk_SyncOrders where order_id='" + EscapeSqlValue(loItem) + "'", true).Rows)
                    {
                        lsFoldernameX = loDataRow["deploy_id"].ToString();
                    }

                }
                // The verdict file is named after the deployment id inside the client's
                // installrobotsnapshot folder.
                string loVerdictFile = GetClientFilePath(lsMapPath, lsClientId, "installrobotsnapshot\\" + lsFoldernameX + ".xmlverdict");
                string lsVerdictLeadtester = "";
                // GetClientFilePath may return null, and File.Exists then returns false, so the
                // placeholder is simply removed.
                if (System.IO.File.Exists(loVerdictFile) == true)
                {
                    System.Data.DataSet loDataSet44 = new DataSet();
                    loDataSet44.ReadXml(loVerdictFile);
                    // Rows are scanned in order. Once a row yields text, later rows are skipped by
                    // the empty checks.
                    foreach (DataRow loDataRow in loDataSet44.Tables[0].Rows)
                    {
                        if (lsVerdictLeadtester == "")
                        {
                            try
                            {
                                // The column name is the base name plus lsLanguage, so "french"
                                // gives localinstallleadtesterfrench. A missing column throws and
                                // is caught, which falls back to english and then to german.
                                lsVerdictLeadtester = loDataRow["localinstallleadtester" + lsLanguage].ToString();
                            }
                            catch { }
                        }

                        if (lsVerdictLeadtester == "")
                        {
                            try
                            {
                                // The English column is tried only when the language-specific one
                                // gave nothing.
                                lsVerdictLeadtester = loDataRow["localinstallleadtesterenglish"].ToString();
                            }
                            catch { }
                        }
                        if (lsVerdictLeadtester == "")
                        {
                            try
                            {
                                lsVerdictLeadtester = loDataRow["localinstallleadtestergerman"].ToString();
                            }
                            catch { }
                        }
                    }
                }
                if (lsVerdictLeadtester != "")
                {
                    // The heading comes from TranslateItem with the menu table loaded at the
                    // start. The verdict text goes inside an ol element as stored.
                    lsMessage = lsMessage.Replace("%verdictleadtester%", clsString.TranslateItem("moduleverdictleadtester", "global", lsLanguage, ref loMenuInfoList) + "<ol>" + lsVerdictLeadtester + "</ol>");
                }
                else
                {
                    // Without verdict text, the placeholder is removed rather than left in the
                    // mail.
                    lsMessage = lsMessage.Replace("%verdictleadtester%", "");
                }




            }

            // The same steps for %verdictengineer%, reading the localinstallengineer columns and
            // translating moduleverdictengineer for the heading.
            if (lsMessage.Contains("%verdictengineer%") == true)
            {
                string lsFoldernameX = "";
                string[] lsItemList = lsItems.Split(Convert.ToChar("|"));
                for (int i = 0; i < lsItemList.Length; i++)
                {
                    string loItem = lsItemList[i];

                    foreach (DataRow loDataRow in loDB.GetDataTable("select * from obk_SyncOrders where order_id='" + EscapeSqlValue(loItem) + "'", true).Rows)
                    {
                        lsFoldernameX = loDataRow["deploy_id"].ToString();
                    }

                }
                // The same file resolution as above, taken from the last order found among the
                // items.
                string loVerdictFile = GetClientFilePath(lsMapPath, lsClientId, "installrobotsnapshot\\" + lsFoldernameX + ".xmlverdict");
                string lsVerdictLeadtester = "";
                if (System.IO.File.Exists(loVerdictFile) == true)
                {
                    System.Data.DataSet loDataSet44 = new DataSet();
                    loDataSet44.ReadXml(loVerdictFile);
                    foreach (DataRow loDataRow in loDataSet44.Tables[0].Rows)
                    {
                        if (lsVerdictLeadtester == "")
                        {
                            try
                            {
                                // This reads the language-specific engineer column first, then the
                                // English and German ones.
                                lsVerdictLeadtester = loDataRow["localinstallengineer" + lsLanguage].ToString();
                            }
                            catch { }
                        }

                        if (lsVerdictLeadtester == "")
                        {
                            try
                            {
                                lsVerdictLeadtester = loDataRow["localinstallengineerenglish"].ToString();
                            }
                            catch { }
                        }
                        if (lsVerdictLeadtester == "")
                        {
                            try
                            {
                                lsVerdictLeadtester = loDataRow["localinstallengineergerman"].ToString();
                            }
                            catch { }
                        }
                    }
                }
                if (lsVerdictLeadtester != "")
                {
                    // Replaces every occurrence of the placeholder with the heading followed by
                    // the listed text.
                    lsMessage = lsMessage.Replace("%verdictengineer%", clsString.TranslateItem("moduleverdictengineer", "global", lsLanguage, ref loMenuInfoList) + "<ol>" + lsVerdictLeadtester + "</ol>");
                }
                else
                {
                    lsMessage = lsMessage.Replace("%verdictengineer%", "");
                }




            }

            // The same steps for %verdictapplicationowner%, reading the
            // localinstallapplicationowner columns.
            if (lsMessage.Contains("%verdictapplicationowner%") == true)
            {
                string lsFoldernameX = "";
                string[] lsItemList = lsItems.Split(Convert.ToChar("|"));
                for (int i = 0; i < lsItemList.Length; i++)
                {
                    string loItem = lsItemList[i];

                    foreach (DataRow loDataRow in loDB.GetDataTable("select * from obk_SyncOrders where order_id='" + EscapeSqlValue(loItem) + "'", true).Rows)
                    {
                        lsFoldernameX = loDataRow["deploy_id"].ToString();
                    }

                }
                string loVerdictFile = GetClientFilePath(lsMapPath, lsClientId, "installrobotsnapshot\\" + lsFoldernameX + ".xmlverdict");
                string lsVerdictLeadtester = "";
                if (System.IO.File.Exists(loVerdictFile) == true)
                {
                    System.Data.DataSet loDataSet44 = new DataSet();
                    loDataSet44.ReadXml(loVerdictFile);
                    foreach (DataRow loDataRow in loDataSet44.Tables[0].Rows)
                    {
                        if (lsVerdictLeadtester == "")
                        {
                            try
                            {
                                // This reads the language-specific application-owner column first,
                                // then the English and German ones.
                                lsVerdictLeadtester = loDataRow["localinstallapplicationowner" + lsLanguage].ToString();
                            }
                            catch { }
                        }

                        if (lsVerdictLeadtester == "")
                        {
                            try
                            {
                                lsVerdictLeadtester = loDataRow["localinstallapplicationownerenglish"].ToString();
                            }
                            catch { }
                        }
                        if (lsVerdictLeadtester == "")
                        {
                            try
                            {
                                lsVerdictLeadtester = loDataRow["localinstallapplicationownergerman"].ToString();
                            }
                            catch { }
                        }
                    }
                }
                if (lsVerdictLeadtester != "")
                {
                    // The heading key is moduleverdictapplicationowner.
                    lsMessage = lsMessage.Replace("%verdictapplicationowner%", clsString.TranslateItem("moduleverdictapplicationowner", "global", lsLanguage, ref loMenuInfoList)+"<ol>" + lsVerdictLeadtester + "</ol>");
                }
                else
                {
                    lsMessage = lsMessage.Replace("%verdictapplicationowner%", "");
                }




            }

            // The same steps for %verdictsecurityteam%, reading the localinstallsecurityteam
            // columns.
            if (lsMessage.Contains("%verdictsecurityteam%") == true)
            {
                string lsFoldernameX = "";
                string[] lsItemList = lsItems.Split(Convert.ToChar("|"));
                for (int i = 0; i < lsItemList.Length; i++)
                {
                    string loItem = lsItemList[i];

                    foreach (DataRow loDataRow in loDB.GetDataTable("select * from obk_SyncOrders where order_id='" + EscapeSqlValue(loItem) + "'", true).Rows)
                    {
                        lsFoldernameX = loDataRow["deploy_id"].ToString();
                    }

                }
                string loVerdictFile = GetClientFilePath(lsMapPath, lsClientId, "installrobotsnapshot\\" + lsFoldernameX + ".xmlverdict");
                string lsVerdictLeadtester = "";
                if (System.IO.File.Exists(loVerdictFile) == true)
                {
                    System.Data.DataSet loDataSet44 = new DataSet();
                    loDataSet44.ReadXml(loVerdictFile);
                    foreach (DataRow loDataRow in loDataSet44.Tables[0].Rows)
                    {
                        if (lsVerdictLeadtester == "")
                        {
                            try
                            {
                                // This reads the language-specific security-team column first,
                                // then the English and German ones.
                                lsVerdictLeadtester = loDataRow["localinstallsecurityteam" + lsLanguage].ToString();
                            }
                            catch { }
                        }

                        if (lsVerdictLeadtester == "")
                        {
                            try
                            {
                                lsVerdictLeadtester = loDataRow["localinstallsecurityteamenglish"].ToString();
                            }
                            catch { }
                        }
                        if (lsVerdictLeadtester == "")
                        {
                            try
                            {
                                lsVerdictLeadtester = loDataRow["localinstallsecurityteamgerman"].ToString();
                            }
                            catch { }
                        }
                    }
                }
                if (lsVerdictLeadtester != "")
                {
                    // The heading key is moduleverdictsecurityteam.
                    lsMessage = lsMessage.Replace("%verdictsecurityteam%", clsString.TranslateItem("moduleverdictsecurityteam", "global", lsLanguage, ref loMenuInfoList)+"<ol>" + lsVerdictLeadtester + "</ol>");
                }
                else
                {
                    lsMessage = lsMessage.Replace("%verdictsecurityteam%", "");
                }




            }


            // The same steps for %verdictdeployer%, reading the localinstalldeployer columns.
            if (lsMessage.Contains("%verdictdeployer%") == true)
            {
                string lsFoldernameX = "";
                string[] lsItemList = lsItems.Split(Convert.ToChar("|"));
                for (int i = 0; i < lsItemList.Length; i++)
                {
                    string loItem = lsItemList[i];

                    foreach (DataRow loDataRow in loDB.GetDataTable("select * from obk_SyncOrders where order_id='" + EscapeSqlValue(loItem) + "'", true).Rows)
                    {
                        lsFoldernameX = loDataRow["deploy_id"].ToString();
                    }

                }
                string loVerdictFile = GetClientFilePath(lsMapPath, lsClientId, "installrobotsnapshot\\" + lsFoldernameX + ".xmlverdict");
                string lsVerdictLeadtester = "";
                if (System.IO.File.Exists(loVerdictFile) == true)
                {
                    System.Data.DataSet loDataSet44 = new DataSet();
                    loDataSet44.ReadXml(loVerdictFile);
                    foreach (DataRow loDataRow in loDataSet44.Tables[0].Rows)
                    {
                        if (lsVerdictLeadtester == "")
                        {
                            try
                            {
                                // This reads the language-specific deployer column first, then the
                                // English and German ones.
                                lsVerdictLeadtester = loDataRow["localinstalldeployer" + lsLanguage].ToString();
                            }
                            catch { }
                        }

                        if (lsVerdictLeadtester == "")
                        {
                            try
                            {
                                lsVerdictLeadtester = loDataRow["localinstalldeployerenglish"].ToString();
                            }
                            catch { }
                        }
                        if (lsVerdictLeadtester == "")
                        {
                            try
                            {
                                lsVerdictLeadtester = loDataRow["localinstalldeployergerman"].ToString();
                            }
                            catch { }
                        }
                    }
                }
                if (lsVerdictLeadtester != "")
                {
                    // The heading key is moduleverdictdeployer.
                    lsMessage = lsMessage.Replace("%verdictdeployer%", clsString.TranslateItem("moduleverdictdeployer", "global", lsLanguage, ref loMenuInfoList)+"<ol>" + lsVerdictLeadtester + "</ol>");
                }
                else
                {
                    lsMessage = lsMessage.Replace("%verdictdeployer%", "");
                }




            }


            // Fills %satverdict% from a per-release text file, looked up through the first item's
            // order, deployment and SAT ticket.
            if (lsMessage.Contains("%satverdict%") == true)
            {
                string[] lsItemList = lsItems.Split(Convert.ToChar("|"));
                for (int i = 0; i < lsItemList.Length; i++)
                {
                    string loItem = lsItemList[i];
                    // Joins order, deploy XML and ticket rows of category sat for the item taken
                    // as an order id. One row comes back per matching ticket.
                    foreach (DataRow loDataRow in loDB.GetDataTable("select * from obk_SyncOrders join pe_DeployXML on pe_DeployXML.DeployID=obk_SyncOrders.deploy_id join tic_ticket on tic_ticket.TargetValue=pe_deployxml.DeployID where order_id = '" + EscapeSqlValue(loItem) + "' and CategoryType = 'sat'", true).Rows)
                    {
                        string lsReadytext = "";
                        try
                        {
                           
                            // The file is named after the release id in the client's customfield
                            // folder. A missing or out-of-folder file gives empty text, which
                            // still replaces the placeholder.
                            lsReadytext = System.IO.File.ReadAllText(GetClientFilePath(lsMapPath, lsClientId, "customfield\\" + loDataRow["releaseid"].ToString() + "-sat.txt"));

                        }
                        catch { }
                        string lsReport = "";
                        lsReport += lsReadytext;
                       
                        // The first row's Replace removes every occurrence of the placeholder, so
                        // later rows find nothing left to replace.
                        lsMessage = lsMessage.Replace("%satverdict%", lsReport);
                    }
                    // Only the first item is examined. If it matches no rows, the placeholder
                    // stays in the message.
                    break;
                }
            }

            // Fills %uatverdict% the same way, from the uat ticket join and the release's -uat
            // text file.
            if (lsMessage.Contains("%uatverdict%") == true)
            {
                string[] lsItemList = lsItems.Split(Convert.ToChar("|"));
                for (int i = 0; i < lsItemList.Length; i++)
                {
                    string loItem = lsItemList[i];
                    // The join is the same as for %satverdict%, limited to tickets of category
                    // uat.
                    foreach (DataRow loDataRow in loDB.GetDataTable("select * from obk_SyncOrders join pe_DeployXML on pe_DeployXML.DeployID=obk_SyncOrders.deploy_id join tic_ticket on tic_ticket.TargetValue=pe_deployxml.DeployID where order_id = '" + EscapeSqlValue(loItem) + "' and CategoryType = 'uat'", true).Rows)
                    {
                        string lsReadytext = "";
                        try
                        {

                            // The file is named after the release id with a -uat suffix, in the
                            // client's customfield folder.
                            lsReadytext = System.IO.File.ReadAllText(GetClientFilePath(lsMapPath, lsClientId, "customfield\\" + loDataRow["releaseid"].ToString() + "-uat.txt"));

                        }
                        catch { }
                        string lsReport = "";
                        lsReport += lsReadytext;

                        // The first matching row consumes every occurrence of the placeholder.
                        lsMessage = lsMessage.Replace("%uatverdict%", lsReport);
                    }
                    // As above, only the first item is examined.
                    break;
                }
            }



            // Releases the connection opened at the start; the results have already been written
            // to the ref parameters.
            loDB.Connected = false;
            loDB = null;
        }
       
    }
}
