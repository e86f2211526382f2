/*
 * Builds HTML for documentation and robot-test question groups, and loads the rows and dropdown
 * choices that this HTML is built from. robotreportGetDataQuestionListX reads a client's custom
 * fields and this test's stored answers into a DataTable. It adds width, sValue and
 * iRealVisibility columns so the table fits the two HTML builders. Both builders filter rows on
 * iRealVisibility, sort them by iOrder and pass each row to customFieldGetLine. With each row they
 * pass translation tables read from menu.xml files, provider and customer names from cus_general,
 * and role strings from getRolesAndLicensesFromDB. customFieldGetItemTable returns
 * name/value/image rows for a dropdown, taken from the database, fixed lists or the field pattern,
 * depending on the field type. Every client and user id placed in SQL text here first passes
 * through sqlEscapeValue.
 */
using System;
using System.IO;
using System.Text;
using System.Data;
using System.Web;
using System.IO.Compression;
using System.Windows.Forms;
using System.Net.Http;
using System.Security.Cryptography;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using Ionic.Zip;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Generiert HTML Code für einen Platzhalter eines bestimmten Datentyps
        /// </summary>
        public static string documentationGetHTMLPlaceholder(string lsTitle, string lsGroupDescription, string lsType, string lsGroupType, string lsItemId, int liHeight)
        {
            // Never changes, so this outer div gets no display rule and is always shown;
            // documentationGetHTMLQuestionList, by contrast, can hide its group.
            string lsVisibility = "";

            StringBuilder sb = new StringBuilder();

            // The outer div id is "divgroup" followed by the item id.
            // documentationGetHTMLQuestionList builds its group div id the same way.
            sb.AppendLine("<div style='width: 100%;" + lsVisibility + "' id='divgroup" + lsItemId + "'>");
            sb.AppendLine("<h2 class='sidebarmenu'>" + lsTitle + "</h2>");

            // The description paragraph is added only when the text is non-empty, so an empty
            // description adds no blank paragraph.
            if (lsGroupDescription != "")
            {
                sb.AppendLine("<p>" + lsGroupDescription + "</p>");
            }

            // The box height comes from liHeight; 250, for example, gives "height: 250px". The
            // type, itemid and grouptype attributes carry the arguments as given, with no HTML
            // encoding.
            sb.AppendLine("<div style='width: 100%; height: " + liHeight.ToString() + "px; border: 1px solid #eeeeee;' class='docuplaceholder' type='" + lsType + "' itemid='" + lsItemId + "' grouptype='" + lsGroupType + "'>");

            // Three empty paragraphs sit above the centred loading image, so the image appears
            // lower down inside the bordered box.
            sb.AppendLine("<p>&nbsp;</p>");
            sb.AppendLine("<p>&nbsp;</p>");
            sb.AppendLine("<p>&nbsp;</p>");
            sb.AppendLine("<center><img src='/fragments2/content/images/ajax-loader.gif' style='width: 32px; height: 32px;' /></center>");

            sb.AppendLine("</div>");
            sb.AppendLine("<p>&nbsp;</p>");
            sb.AppendLine("</div>");

            return sb.ToString();
        }

        /// <summary>
        /// Erstellt HTML für eine Liste von Fragen
        /// </summary>
        public static string documentationGetHTMLQuestionList(string lsQuestionType, DataTable loDataTable, string lsCustomFieldGroupId, string lsClientId, string lsOrderId, string lsTestId, string lsGroupTitle, string lsGroupDescription, string lsUserId, int liRole, bool lbForceReadonly, string lsConnectionString, string lsLanguage, int liHeight, bool lbPrinterFriendly, bool lbVisibility, ref DataTable loOrderMeta, string lsApplicationPath, string lsMapPath)
        {
            // sb is only written inside the lbIsSomeData branch, so a group with no content makes
            // the method return an empty string.
            StringBuilder sb = new StringBuilder();

            // Role, client, group, title and readonly flag are logged at info level on every call,
            // even when nothing is rendered later.
            writeToLogFile("documentationGetHTMLQuestionList " + liRole.ToString(), WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("documentationGetHTMLQuestionList clientid " + lsClientId, WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("documentationGetHTMLQuestionList lsCustomFieldGroupId " + lsCustomFieldGroupId, WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("documentationGetHTMLQuestionList lsGroupTitle " + lsGroupTitle, WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("documentationGetHTMLQuestionList forcereadonly " + lbForceReadonly.ToString(), WelraNex.ClueLogLevel._2_INFO);

            // check if there is some data
            bool lbIsSomeData = false;

            // Any one of three conditions makes the group worth rendering: at least one row, a
            // title starting with '%', or a non-empty description. Rows are counted before the
            // iRealVisibility filter below. For example, a group whose rows all have
            // iRealVisibility 0 still opens the database and emits an empty outer div.
            if (loDataTable.Rows.Count > 0)
            {
                lbIsSomeData = true;
            }

            if (lsGroupTitle.StartsWith("%"))
            {
                lbIsSomeData = true;
            }

            if (lsGroupDescription != "")
            {
                lbIsSomeData = true;
            }

            if (lbIsSomeData == true)
            {
                DataTable dtTranslation = new DataTable();

                // The second table (index 1) of the shared menu.xml becomes the translation table.
                // If the file is missing, unreadable or has too few tables, the error is swallowed
                // and the table stays empty.
                if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
                {
                    try
                    {
                        DataSet dataSet = new DataSet();
                        dataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                        dtTranslation = dataSet.Tables[1].Copy();
                    }
                    catch
                    {

                    }
                }

                // A per-client menu.xml under the client's folder is loaded the same way. It is
                // handed to customFieldGetLine as a second, separate translation table.
                DataTable dtTranslation2 = new DataTable();

                if (System.IO.File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\menu.xml"))
                {
                    try
                    {
                        DataSet dataSet = new DataSet();
                        dataSet.ReadXml(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\menu.xml");
                        dtTranslation2 = dataSet.Tables[1].Copy();
                    }
                    catch
                    {

                    }
                }

                // permission.xml is kept as a whole DataSet for getRolesAndLicensesFromDB. On any
                // failure it stays an empty DataSet.
                DataSet dsPermission = new DataSet();

                if (System.IO.File.Exists(lsMapPath + "\\content\\permission.xml"))
                {
                    try
                    {
                        dsPermission.ReadXml(lsMapPath + "\\content\\permission.xml");
                    }
                    catch
                    {
                    }
                }

                // This connection is opened only when there is something to render. It is closed
                // again at the end of the same branch.
                clsDB lcdbobkb = new clsDB("");
                lcdbobkb.ConnectionString = lsConnectionString;
                lcdbobkb.TimeOut = 1800;
                lcdbobkb.Connected = true;
                // READ UNCOMMITTED applies to the session, so the reads that follow do not wait
                // for locks held by other transactions.
                lcdbobkb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

                // lsColor starts white and flips only after a non-empty line. The first rendered
                // line is therefore white and the next one #eeeeee.
                string lsColor = "#ffffff";

                // cus_general holds name/value pairs per client. The three loops below each look
                // for one key in this same result.
                DataTable dtCustomer = lcdbobkb.GetDataTable("SELECT * FROM [cus_general] WHERE [client_id]='" + sqlEscapeValue(lsClientId) + "'", true);
                // Default provider name, used when no providername row with a non-empty value
                // exists.
                string lsprovidername = "Fentatia";

                // If a key appears more than once, the last non-empty value wins. Rows "A" then
                // "B" give "B"; rows "A" then "" give "A".
                foreach (DataRow dr in dtCustomer.Rows)
                {
                    if (dr["sname"].ToString() == "providername")
                    {
                        if (dr["sValue"].ToString() != "")
                        {
                            lsprovidername = dr["sValue"].ToString();
                        }
                    }
                }

                // An empty value here means the client has no alternate provider name.
                string lsprovideralt = "";

                foreach (DataRow dr in dtCustomer.Rows)
                {
                    if (dr["sname"].ToString() == "providernamealt")
                    {
                        if (dr["sValue"].ToString() != "")
                        {
                            lsprovideralt = dr["sValue"].ToString();
                        }
                    }
                }

                // The default customer name is the translated "customer" entry of the "global"
                // section. A non-empty customername row replaces it.
                string lscustomername = clsString.TranslateItem("customer", "global", lsLanguage, ref dtTranslation);

                foreach (DataRow dr in dtCustomer.Rows)
                {
                    if (dr["sname"].ToString() == "customername")
                    {
                        if (dr["sValue"].ToString() != "")
                        {
                            lscustomername = dr["sValue"].ToString();
                        }
                    }
                }

                // get roles and licenses
                DataTable dtUsers = lcdbobkb.GetDataTable("select * from cus_ClientsRelation where user_id='" + sqlEscapeValue(lsUserId) + "'", true);
                // AD-based client relations for the same user are read alongside the direct ones.
                // ele_CodeDB is read in full, without a filter.
                DataTable dtADUsers = lcdbobkb.GetDataTable("select * from cus_ClientsRelationAD where user_id='" + sqlEscapeValue(lsUserId) + "'", true);
                DataTable dtCodeDB = lcdbobkb.GetDataTable("select * from ele_CodeDB", true);

                // All seven strings start empty and are filled through ref by
                // getRolesAndLicensesFromDB. The first four are then passed on to
                // customFieldGetLine for every row.
                string lsRolesFentatia = "";
                string lsRolesCustomer = "";
                string lsRolesSubOwner = "";
                string lsRolesInsurance = "";
                string lsRolesMSP = "";
                string lsRolesDEV = "";
                string lsRolesASS = "";
                getRolesAndLicensesFromDB(lsClientId, lsUserId, dtUsers, dtADUsers, dtCodeDB, dsPermission, ref lsRolesFentatia, ref lsRolesCustomer, ref lsRolesSubOwner, ref lsRolesInsurance, ref lsRolesMSP, ref lsRolesDEV, ref lsRolesASS);


                // get questions
                StringBuilder sb2 = new StringBuilder();
                
                // DataTable.Select drops rows whose iRealVisibility is 0 and orders the rest by
                // iOrder. Both columns must exist in loDataTable, or Select throws.
                foreach (DataRow dr3 in loDataTable.Select("iRealVisibility<>0", "iOrder ASC"))
                {
                    // The dependency field and value default to empty. They stay empty when the
                    // row has no sCondition or sVisibility column, because the lookup exception is
                    // caught.
                    string lsDependencyField = "";
                    string lsDependencyValue = "";

                    try
                    {
                        lsDependencyField = dr3["sCondition"].ToString();
                    }
                    catch
                    {

                    }

                    try
                    {
                        lsDependencyValue = dr3["sVisibility"].ToString();
                    }
                    catch
                    {

                    }

                    // Renders one question row. Order id and test id are passed separately, and
                    // both translation tables, the order metadata and the open connection go by
                    // reference.
                    string lsReturn = customFieldGetLine(dr3, lsQuestionType, lsColor, lbPrinterFriendly, lsClientId, lsUserId, lsOrderId, lsTestId, lsprovidername, lsprovideralt, lscustomername, lsRolesFentatia, lsRolesCustomer, lsRolesSubOwner, lsRolesInsurance, false, lbForceReadonly, lsDependencyField, lsDependencyValue, lsLanguage, ref dtTranslation, ref dtTranslation2, ref loOrderMeta, ref lcdbobkb, lsApplicationPath, lsMapPath);


                    // Only a non-empty line flips the stripe colour, so rows that render nothing
                    // do not break the alternation.
                    if (lsReturn != "")
                    {
                        if (lsColor == "#eeeeee")
                        {
                            lsColor = "#ffffff";
                        }
                        else
                        {
                            lsColor = "#eeeeee";
                        }
                    }

                    sb2.Append(lsReturn);
                }

                string lsVisibility = "";

                // With lbVisibility false the group is still fully rendered but wrapped in
                // display:none.
                if (!lbVisibility)
                {
                    lsVisibility = "display: none;";
                }

                sb.AppendLine("<div style='width: 100%;" + lsVisibility + "' id='divgroup" + lsCustomFieldGroupId + "'>");

                // check if content is dynamic
                if (lsGroupTitle.StartsWith("%"))
                {
                    // Known tokens are written out as bracketed markers instead of the question
                    // rows; "%timeline%", for example, becomes "[%timeline%]". In this branch sb2
                    // is built but not used.
                    switch (lsGroupTitle)
                    {
                        // The attachment marker ignores the group description, whereas the log
                        // marker writes it first.
                        case "%attachement%":
                            sb.AppendLine("[%attachement%]");
                            sb.AppendLine("<p>&nbsp;</p>");
                            break;
                        case "%log%":
                            if (lsGroupDescription != "")
                            {
                                sb.AppendLine("<p>" + lsGroupDescription + "</p>");
                            }

                            sb.AppendLine("[%log%]");
                            sb.AppendLine("<p>&nbsp;</p>");
                            break;
                        case "%packageinfo%":
                        case "%complexity%":
                        case "%docuwizard%":
                        case "%timeline%":
                        case "%checksum%":
                        case "%firewall%":
                        case "%docuhead%":
                        case "%snapshotmeta%":
                        case "%snapshotlogs%":
                        case "%snapshotfiles%":
                        case "%snapshotregistry%":
                        case "%snapshoteventvwr%":
                        case "%snapshotsignatures%":
                        case "%snapshotapplications%":
                        case "%snapshotnetwork%":
                        case "%xmldocu%":
                        case "%testchk%":
                        case "%formhub%":
                        case "%screenrec%":
                        case "%applocker%":
                        case "%pdfviewer%":
                        case "%genfields%":
                        case "%orderlogo%":
                            sb.AppendLine("[" + lsGroupTitle + "]");
                            sb.AppendLine("<p>&nbsp;</p>");
                            break;
                        // Any other title starting with '%' is shown as a plain heading with its
                        // percent signs; "%foo%" gives "<h2 class='sidebarmenu'>%foo%</h2>".
                        default:
                            sb.AppendLine("<h2 class='sidebarmenu'>" + lsGroupTitle + "</h2>");
                            break;
                    }
                }
                else if ((sb2.ToString() != ""))
                {
                    // add title
                    sb.AppendLine("<h2 class='sidebarmenu'>" + lsGroupTitle + "</h2>");
                    // In this branch the description paragraph is always written, even when the
                    // description is empty.
                    sb.AppendLine("<p>" + lsGroupDescription + "</p>");

                    // A positive liHeight wraps the table in a scrolling div of that height. Zero
                    // or less leaves the table unbounded. The matching close at the end uses the
                    // same test, so the tags stay balanced.
                    if (liHeight > 0)
                    {
                        sb.AppendLine("<div style='height: " + liHeight.ToString() + "px; width: 100%; overflow-y: scroll;'>");
                    }

                    // The rows collected in sb2 are placed inside this table unchanged.
                    sb.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
                    sb.Append(sb2.ToString());
                    sb.AppendLine("</table>");

                    if (liHeight > 0)
                    {
                        sb.AppendLine("</div>");
                    }

                    sb.AppendLine("<p>&nbsp;</p>");
                }

                // The outer div is closed in every branch, including when no title branch added
                // anything.
                sb.AppendLine("</div>");

                // The connection is closed and released here, inside the branch that opened it.
                lcdbobkb.Connected = false;
                lcdbobkb = null;
            }

            // Returns the group HTML, or an empty string when the group was judged to have no
            // content.
            return sb.ToString();
        }

        /// <summary>
        /// Gibt die Fragen für einen Robot Test zurück
        /// </summary>
        public static DataTable robotreportGetDataQuestionListX(string lsTestId, string lsClientId, string lsCustomFieldGroupId, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            // The method opens its own connection and closes it before returning, so callers need
            // no open database.
            clsDB lcdbobkb = new clsDB("");
            lcdbobkb.ConnectionString = lsConnectionString;
            lcdbobkb.TimeOut = 1800;
            lcdbobkb.Connected = true;
            lcdbobkb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            
            DataTable dtTranslation = new DataTable();

            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet ds = new DataSet();
                    ds.ReadXml(lsMapPath + "\\content\\menu.xml");
                    dtTranslation = ds.Tables[1].Copy();
                }
                catch
                {
                }
            }

            // create subquery column
            string lc3 = "";

            // Returns every custom field of the client with sSource 'sat' and non-zero
            // iVisibility. A correlated subquery adds this test's stored answer as sMyValue.
            // TOP(1) without ORDER BY returns one of several answers if more than one exists.
            lc3 += "SELECT *, ";
            lc3 += "(SELECT TOP(1) [sValue] FROM [pe_RobotTestCustomFieldContent] WHERE [test_id]='" + sqlEscapeValue(lsTestId) + "' AND pe_RobotTestCustomFieldContent.[customfield_id]=cus_CustomField.[customfield_id]) [sMyValue] ";
            lc3 += "FROM [cus_CustomField] ";
            lc3 += "WHERE [client_id]='" + sqlEscapeValue(lsClientId) + "' ";
            lc3 += "AND [sSource]='sat' ";
            lc3 += "AND ([iVisibility] <> 0) ";
            // Sorting by sName after iOrder gives fields with the same order number a fixed
            // sequence.
            lc3 += "ORDER BY [iOrder] ASC, [sName] ASC";

            // The full query text and then the row count are logged at info level.
            writeToLogFile("robotreportGetDataQuestionList: " + lc3, WelraNex.ClueLogLevel._2_INFO);
            DataTable dt3 = lcdbobkb.GetDataTable(lc3, true);
            writeToLogFile("robotreportGetDataQuestionList: " + dt3.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);

            // These columns give the table the shape that the HTML builders read, iRealVisibility
            // most of all, because it drives their Select filter.
            dt3.Columns.Add("width", typeof(int));
            dt3.Columns.Add("sValue", typeof(string));
            dt3.Columns.Add("iRealVisibility", typeof(int));

            // Every row gets width 100, its stored answer as sValue (a missing answer becomes an
            // empty string through ToString) and iRealVisibility copied from iVisibility. Because
            // the query already excludes iVisibility 0, every row passes the builders' filter.
            foreach (DataRow dr in dt3.Rows)
            {
                dr["width"] = 100;
                dr["sValue"] = dr["sMyValue"].ToString();
                dr["iRealVisibility"] = dr["iVisibility"];
            }

            // The session isolation is set back to READ COMMITTED before the connection is
            // dropped.
            lcdbobkb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            lcdbobkb.Connected = false;
            lcdbobkb = null;

            return dt3;
        }

        /// <summary>
        /// Baut HTML für ein Robot Report zusammen
        /// </summary>
        public static string robotreportGetHTMLQuestionListX(DataTable loDataTable, string lsClientId, string lsTestId, string lsGroupTitle, string lsGroupDescription, string lsUserId, int liRole, string lsConnectionString, string lsLanguage, int liHeight, bool lbPrinterFriendly, ref DataTable loOrderMeta, string lsApplicationPath, string lsMapPath)
        {
            // Unlike documentationGetHTMLQuestionList, this builder always renders a group. It
            // never checks whether the group has content.
            StringBuilder sb = new StringBuilder();

            // get translations
            DataTable dtTranslation = new DataTable();

            // Translation tables and the permission DataSet are loaded the same way as in
            // documentationGetHTMLQuestionList. Failures leave empty tables.
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet ds = new DataSet();
                    ds.ReadXml(lsMapPath + "\\content\\menu.xml");
                    dtTranslation = ds.Tables[1].Copy();
                }
                catch
                {

                }
            }

            DataTable dtTranslation2 = new DataTable();

            if (System.IO.File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\menu.xml"))
            {
                try
                {
                    DataSet ds = new DataSet();
                    ds.ReadXml(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\menu.xml");
                    dtTranslation2 = ds.Tables[1].Copy();
                }
                catch
                {

                }
            }

            DataSet dsPermission = new DataSet();

            if (System.IO.File.Exists(lsMapPath + "\\content\\permission.xml"))
            {
                try
                {
                    dsPermission.ReadXml(lsMapPath + "\\content\\permission.xml");
                }
                catch
                {
                }
            }

            // The connection is opened on every call, even when the title is a '%' token and no
            // rows are rendered.
            clsDB lcdbobkb = new clsDB("");
            lcdbobkb.ConnectionString = lsConnectionString;
            lcdbobkb.TimeOut = 1800;
            lcdbobkb.Connected = true;
            lcdbobkb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");


            // Provider, alternate provider and customer names are resolved as in
            // documentationGetHTMLQuestionList, and the last non-empty value wins.
            DataTable dtCustomer = lcdbobkb.GetDataTable("SELECT * FROM [cus_general] WHERE [client_id]='" + sqlEscapeValue(lsClientId) + "'", true);
            string lsprovidername = "Fentatia";

            foreach (DataRow dr in dtCustomer.Rows)
            {
                if (dr["sname"].ToString() == "providername")
                {
                    if (dr["sValue"].ToString() != "")
                    {
                        lsprovidername = dr["sValue"].ToString();
                    }
                }
            }

            string lsprovideralt = "";

            foreach (DataRow dr in dtCustomer.Rows)
            {
                if (dr["sname"].ToString() == "providernamealt")
                {
                    if (dr["sValue"].ToString() != "")
                    {
                        lsprovideralt = dr["sValue"].ToString();
                    }
                }
            }

            string lscustomername = clsString.TranslateItem("customer", "global", lsLanguage, ref dtTranslation);

            foreach (DataRow dr in dtCustomer.Rows)
            {
                if (dr["sname"].ToString() == "customername")
                {
                    if (dr["sValue"].ToString() != "")
                    {
                        lscustomername = dr["sValue"].ToString();
                    }
                }
            }


            // get roles and licenses
            DataTable dtUsers = lcdbobkb.GetDataTable("select * from cus_ClientsRelation where user_id='" + sqlEscapeValue(lsUserId) + "'", true);
            DataTable dtADUsers = lcdbobkb.GetDataTable("select * from cus_ClientsRelationAD where user_id='" + sqlEscapeValue(lsUserId) + "'", true);
            DataTable dtCodeDB = lcdbobkb.GetDataTable("select * from ele_CodeDB", true);


            string lsRolesFentatia = "";
            string lsRolesCustomer = "";
            string lsRolesSubOwner = "";
            string lsRolesInsurance = "";
            string lsRolesMSP = "";
            string lsRolesDEV = "";
            string lsRolesASS = "";
            // Roles are resolved for the given user. The first four strings are forwarded to each
            // rendered line.
            getRolesAndLicensesFromDB(lsClientId, lsUserId, dtUsers, dtADUsers, dtCodeDB, dsPermission, ref lsRolesFentatia, ref lsRolesCustomer, ref lsRolesSubOwner, ref lsRolesInsurance, ref lsRolesMSP, ref lsRolesDEV, ref lsRolesASS);


            // The stripe colour flips before each call, so the first row is drawn in #eeeeee.
            string lsColor = "#ffffff";


            // Any title starting with '%' becomes a bracketed marker, with no list of known
            // tokens; "%foo%" gives "[%foo%]". No question rows are rendered in that case.
            if (lsGroupTitle.StartsWith("%"))
            {
                sb.AppendLine("[" + lsGroupTitle + "]");
                sb.AppendLine("<p>&nbsp;</p>");
            }
            else
            {
                // add title
                sb.AppendLine("<h2>" + lsGroupTitle + "</h2>");
                // The description paragraph is always written, even when empty. The heading here
                // has no sidebarmenu class.
                sb.AppendLine("<p>" + lsGroupDescription + "</p>");

                // A positive liHeight wraps the table in a scrolling div. The close below repeats
                // the same test so the tags match.
                if (liHeight > 0)
                {
                    sb.AppendLine("<div style='height: " + liHeight.ToString() + "px; width: 100%; overflow-y: scroll;'>");
                }

                sb.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");

                // get questions
                foreach (DataRow dr3 in loDataTable.Select("iRealVisibility<>0", "iOrder ASC"))
                {
                    // The colour flips for every filtered row, even if customFieldGetLine returns
                    // nothing for it, so stripes can repeat among visible lines.
                    if (lsColor == "#eeeeee")
                    {
                        lsColor = "#ffffff";
                    }
                    else
                    {
                        lsColor = "#eeeeee";
                    }

                    string lsDependencyField = "";
                    string lsDependencyValue = "";

                    // A missing sCondition or sVisibility column leaves the dependency value empty
                    // instead of failing the whole group.
                    try
                    {
                        lsDependencyField = dr3["sCondition"].ToString();
                    }
                    catch
                    {

                    }

                    try
                    {
                        lsDependencyValue = dr3["sVisibility"].ToString();
                    }
                    catch
                    {

                    }

                    // The question type is fixed to "sat", the test id is passed as both order id
                    // and test id, and forced readonly is always false.
                    sb.Append(customFieldGetLine(dr3, "sat", lsColor, lbPrinterFriendly, lsClientId, lsUserId, lsTestId, lsTestId, lsprovidername, lsprovideralt, lscustomername, lsRolesFentatia, lsRolesCustomer, lsRolesSubOwner, lsRolesInsurance, false, false, lsDependencyField, lsDependencyValue, lsLanguage, ref dtTranslation, ref dtTranslation2, ref loOrderMeta, ref lcdbobkb, lsApplicationPath, lsMapPath));                 
                }

                sb.AppendLine("</table>");

                if (liHeight > 0)
                {
                    sb.AppendLine("</div>");
                }

                sb.AppendLine("<p>&nbsp;</p>");
            }
                   
            // The connection opened above is closed before the HTML is returned.
            lcdbobkb.Connected = false;
            lcdbobkb = null;

            return sb.ToString();
        }

        /// <summary>
        /// Gibt die ReferenzID für einen Fragentyp (Eingabe) zurück
        /// </summary>
        public static string customFieldGetFieldIdBasedOnFieldType(string lsFieldType)
        {
            string lsFieldId;

            // The empty default is what callers receive for any type not listed below, including
            // null, since a switch on null matches no case.
            lsFieldId = "";

            // Every lookup is logged with the requested type name.
            writeToLogFile("customFieldGetFieldIdBasedOnFieldType " + lsFieldType, WelraNex.ClueLogLevel._2_INFO);

            // Seven field type names map to fixed id strings. Matching is exact and
            // case-sensitive, so "Internal" returns an empty string.
            switch (lsFieldType)
            {
                // Internal
                case "internal":
                    lsFieldId = "88888888-0000-0000-0000-000000009510";
                    break;

                // Subowner
                case "subowner":
                    lsFieldId = "88888888-0000-0000-0000-000000009810";
                    break;

                // Assignee
                case "assignee":
                    lsFieldId = "88888888-0000-0000-0000-000000009700";
                    break;

                // Internalid
                case "internalid":
                    lsFieldId = "88888888-0000-0000-0000-000000009500";
                    break;

                // Packagetyp
                case "packagetyp":
                    lsFieldId = "44444444-0000-0000-0000-000000000010";
                    break;

                // Dur
                case "orderdur":

                    lsFieldId = "44444444-0000-0000-0000-000000000030";
                    break;

                // Type
                case "ordertype":

                    lsFieldId = "44444444-0000-0000-0000-000000000020";
                    break;
            }

            return lsFieldId;
        }

        /// <summary>
        /// Gibt eine Liste mit Werten für ein Dropdown-Element zurück
        /// </summary>
        public static DataTable customFieldGetItemTable(DataRow loDataRow, ref clsDB lcDB, string lsClientId, DataTable loCustomFieldContent, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            // Each option row has name (shown text), value, image and color columns. Every branch
            // below adds rows with the same column set.
            DataTable dt = new DataTable();
            dt.Columns.Add("name", typeof(string));
            dt.Columns.Add("value", typeof(string));
            dt.Columns.Add("image", typeof(string));
            dt.Columns.Add("color", typeof(string));

            // sType picks the source of the options. sPattern is read only by the checklist and
            // listview branch.
            string lsFieldType = loDataRow["sType"].ToString();
            string lsFieldPattern = loDataRow["sPattern"].ToString();

            // The field id and type are logged on entry, and the row count is logged on return.
            writeToLogFile("customfieldgetitemtable " + loDataRow["customfield_id"].ToString() + " [" + lsFieldType + "]", WelraNex.ClueLogLevel._2_INFO);

            switch (lsFieldType)
            {
                // Manufacturer options are the distinct manufacturer names in the client's synced
                // orders, sorted and used as both name and value.
                case "manufact":
                    string lcb3 = "select sManufacturer from obk_SyncOrders where client_id='" + sqlEscapeValue(lsClientId) + "' group by sManufacturer order by sManufacturer ASC";
                    writeToLogFile(lcb3, WelraNex.ClueLogLevel._2_INFO);

                    DataTable dt3 = lcDB.GetDataTable(lcb3, true);

                    foreach (DataRow dr in dt3.Rows)
                    {
                        DataRow dr2 = dt.NewRow();
                        dr2["name"] = dr["sManufacturer"].ToString();
                        dr2["value"] = dr["sManufacturer"].ToString();
                        dr2["image"] = "";
                        dt.Rows.Add(dr2);
                    }

                    break;

                // Product options are built the same way from the distinct product names of the
                // client's synced orders.
                case "product":
                    string lcb4 = "select sProductName from obk_SyncOrders where client_id='" + sqlEscapeValue(lsClientId) + "' group by sProductName order by sProductName ASC";
                    writeToLogFile(lcb4, WelraNex.ClueLogLevel._2_INFO);

                    DataTable dt4 = lcDB.GetDataTable(lcb4, true);

                    foreach (DataRow dr in dt4.Rows)
                    {
                        DataRow dr2 = dt.NewRow();
                        dr2["name"] = dr["sProductName"].ToString();
                        dr2["value"] = dr["sProductName"].ToString();
                        dr2["image"] = "";
                        dt.Rows.Add(dr2);
                    }

                    break;

                // The architecture options are a fixed list, in the order x86, x64, arm64, with no
                // database access.
                case "architec":
                    DataRow dr10 = dt.NewRow();
                    dr10["name"] = "x86";
                    dr10["value"] = "x86";
                    dr10["image"] = "";
                    dt.Rows.Add(dr10);

                    dr10 = dt.NewRow();
                    dr10["name"] = "x64";
                    dr10["value"] = "x64";
                    dr10["image"] = "";
                    dt.Rows.Add(dr10);

                    dr10 = dt.NewRow();
                    dr10["name"] = "arm64";
                    dr10["value"] = "arm64";
                    dr10["image"] = "";
                    dt.Rows.Add(dr10);

                    break;

                // Order type options come from orderTypeItemsGetData, which gets the connection
                // string of lcDB. Name, value and image are copied over row by row.
                case "ordertype":
                    DataTable dt6 = orderTypeItemsGetData(lsClientId, lcDB.ConnectionString, lsLanguage, lsApplicationPath, lsMapPath);

                    foreach (DataRow dr in dt6.Rows)
                    {
                        DataRow dr2 = dt.NewRow();
                        dr2["name"] = dr["name"].ToString();
                        dr2["value"] = dr["value"].ToString();
                        dr2["image"] = dr["image"].ToString();
                        dt.Rows.Add(dr2);
                    }

                    break;

                // Each distinct language_id in the client's synced orders becomes the value, and
                // its pe_language description becomes the shown name. A language without a
                // matching description comes back as an empty title and is skipped.
                case "language":
                    string lcb7 = "select language_id, (select top(1) pe_language.Description from pe_language where pe_language.CountryCode=obk_SyncOrders.language_id) [languagetitle] from obk_SyncOrders where client_id='" + sqlEscapeValue(lsClientId) + "' group by language_id order by language_id ASC";
                    writeToLogFile(lcb7, WelraNex.ClueLogLevel._2_INFO);

                    DataTable dt9 = lcDB.GetDataTable(lcb7, true);

                    foreach (DataRow dr in dt9.Rows)
                    {
                        if (dr["languagetitle"].ToString() != "")
                        {
                            DataRow dr2 = dt.NewRow();
                            dr2["name"] = dr["languagetitle"].ToString();
                            dr2["value"] = dr["language_id"].ToString();
                            dr2["image"] = "";
                            dt.Rows.Add(dr2);
                        }
                    }
                    break;

                // This branch builds two or three owner choices with fixed values. When the client
                // has no non-empty providernamealt row, the "alternate" entry is left out and only
                // provider and customer remain.
                case "internal":
                    DataTable dtTranslation = new DataTable();

                    if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
                    {
                        try
                        {
                            DataSet ds = new DataSet();
                            ds.ReadXml(lsMapPath + "\\content\\menu.xml");
                            dtTranslation = ds.Tables[1].Copy();
                        }
                        catch
                        {

                        }
                    }

                    // Provider and customer names are resolved as in the HTML builders: defaults
                    // first, then the last non-empty cus_general value.
                    DataTable dtCustomer = lcDB.GetDataTable("SELECT * FROM [cus_general] WHERE [client_id]='" + sqlEscapeValue(lsClientId) + "'", true);
                    string lsprovidername = "Fentatia";

                    foreach (DataRow dr in dtCustomer.Rows)
                    {
                        if (dr["sname"].ToString() == "providername")
                        {
                            if (dr["sValue"].ToString() != "")
                            {
                                lsprovidername = dr["sValue"].ToString();
                            }
                        }
                    }

                    string lsprovideralt = "";

                    foreach (DataRow dr in dtCustomer.Rows)
                    {
                        if (dr["sname"].ToString() == "providernamealt")
                        {
                            if (dr["sValue"].ToString() != "")
                            {
                                lsprovideralt = dr["sValue"].ToString();
                            }
                        }
                    }

                    string lscustomername = clsString.TranslateItem("customer", "global", lsLanguage, ref dtTranslation);

                    foreach (DataRow dr in dtCustomer.Rows)
                    {
                        if (dr["sname"].ToString() == "customername")
                        {
                            if (dr["sValue"].ToString() != "")
                            {
                                lscustomername = dr["sValue"].ToString();
                            }
                        }
                    }

                    DataRow dr20 = dt.NewRow();
                    dr20["name"] = lsprovidername;
                    dr20["value"] = "fentatia";
                    dr20["image"] = "";
                    dt.Rows.Add(dr20);

                    if (lsprovideralt != "")
                    {
                        dr20 = dt.NewRow();
                        dr20["name"] = lsprovideralt;
                        dr20["value"] = "alternate";
                        dr20["image"] = "";
                        dt.Rows.Add(dr20);
                    }

                    dr20 = dt.NewRow();
                    dr20["name"] = lscustomername;
                    dr20["value"] = "customer";
                    dr20["image"] = "";
                    dt.Rows.Add(dr20);

                    break;

                // The pattern is split on '|', and each piece is used as both name and value.
                // "a|b||c" gives four options, one of them empty, and an empty pattern gives a
                // single empty option.
                case "checklist":
                case "listview":
                    string[] lsItems = lsFieldPattern.Split(Convert.ToChar("|"));

                    foreach (string lsValue in lsItems)
                    {
                        DataRow dr21 = dt.NewRow();
                        dr21["name"] = lsValue;
                        dr21["value"] = lsValue;
                        dr21["image"] = "";
                        dt.Rows.Add(dr21);
                    }

                    break;
                // Any other type offers the distinct values already stored for this custom field
                // in obk_CustomFieldContent, sorted alphabetically.
                default:
                    string lc1 = "select [sValue] from obk_CustomFieldContent where customfield_id='" + sqlEscapeValue(loDataRow["customfield_id"].ToString()) + "' GROUP BY [sValue] ORDER BY [sValue]";
                    writeToLogFile("customfieldgetitemtable " + lc1, WelraNex.ClueLogLevel._2_INFO);

                    DataTable dti2 = lcDB.GetDataTable(lc1, true);

                    foreach (DataRow dr in dti2.Rows)
                    {
                        DataRow dr2 = dt.NewRow();
                        dr2["name"] = dr["sValue"].ToString();
                        dr2["value"] = dr["sValue"].ToString();
                        dr2["image"] = "";
                        dt.Rows.Add(dr2);
                    }

                    break;
            }

            writeToLogFile("customfieldgetitemtable returning " + dt.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);

            // The table may be empty, for example when a query finds no rows; callers get an empty
            // option list rather than null.
            return dt;
        }

        /// <summary>
        /// Maskiert einen Wert für die Verwendung in einem SQL-Textliteral
        /// </summary>
        private static string sqlEscapeValue(string lsValue)
        {
            // A null value becomes an empty string, so the SQL built around it gets an empty
            // literal instead of an exception.
            if (lsValue == null)
            {
                return "";
            }

            // Each single quote is doubled for a single-quoted SQL literal; "it's" becomes
            // "it''s".
            return lsValue.Replace("'", "''");
        }
    }
}
