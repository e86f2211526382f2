/*
 * Builds HTML fragments for an order's documentation view: a role-specific verdict block, an order
 * logo panel with upload and delete buttons, a header grid of custom fields, and a package
 * information report. The three database-backed methods each open their own clsDB connection and
 * set the session to READ UNCOMMITTED. They quote lookup values by doubling single quotes, and
 * they close the connection before returning. Labels are translated with the second table of
 * content\menu.xml under the map path, which is copied and passed by reference to
 * clsString.TranslateItem. File paths built from client and order ids are checked with
 * documentationPathWithin, and a path that resolves outside its base folder is treated as absent.
 */
using System;
using System.IO;
using System.Text;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Windows.Forms;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using OfficeOpenXml;
using System.Data.Common;
using Ionic.Zlib;
using System.Security.Policy;
using System.Reflection.Emit;

namespace elements
{
    // -----------------------------------------------------------------------------
    // class documentation
    // -----------------------------------------------------------------------------
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns the verdict text for one audience, read from the deploy snapshot of the order
        /// and wrapped in ordered-list tags plus a line break. It returns an empty string when no
        /// text is found. lsVerdictType selects the column family: leadtester, engineer,
        /// applicationowner, securityteam or deployer. Any other value matches no case and yields
        /// no text.
        /// </summary>
        public static string documentationGetHTMLVerdict(string lsClientId, string lsOrderId, string lsUserId, string lsVerdictType, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            StringBuilder loGridBuilder = new StringBuilder();
            DataTable loClientMenu = new DataTable();
            // A missing or unreadable menu file leaves loClientMenu as an empty table. The empty
            // catch also absorbs a menu set that has fewer than two tables, because Tables[1] then
            // throws.
            if (File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loMenuSet = new DataSet();
                    loMenuSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loClientMenu = loMenuSet.Tables[1].Copy();

                }
                catch
                {
                }
            }

            // The connection is opened with a timeout value of 1800, the same value every method
            // here uses.
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            // Dirty reads are allowed for the sync-order lookup. The level is set back to READ
            // COMMITTED just before the connection is closed at the end.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsDeployId = "";
            // If several sync rows share the order id, the last row's deploy_id wins. With no row,
            // lsDeployId stays empty and the verdict file name becomes only the extension.
            DataTable loOrderMeta = loDB.GetDataTable("select * from obk_syncorders where order_id='" + (lsOrderId ?? "").Replace("'", "''") + "'", true);
            foreach (DataRow dr in loOrderMeta.Rows)
            {
                lsDeployId = dr["deploy_id"].ToString();
            }

            string lsClientsPath = lsMapPath + "\\FentatiaData\\clients\\";
            // Example: client 42 and deploy d7 give the clients folder under lsMapPath followed by
            // 42\installrobotsnapshot\d7.xmlverdict.
            string lsVerdictFile = lsClientsPath + lsClientId + "\\installrobotsnapshot\\" + lsDeployId + ".xmlverdict";
            string lsVerdictText = "";
            // Both containment checks must pass before File.Exists is reached. The client folder
            // has to resolve inside the clients folder, and the verdict file has to resolve inside
            // that client's snapshot folder, so ids with ..\ segments are rejected.
            if (documentationPathWithin(lsClientsPath, lsClientsPath + lsClientId) && documentationPathWithin(lsClientsPath + lsClientId + "\\installrobotsnapshot\\", lsVerdictFile) && File.Exists(lsVerdictFile) == true)
            {
                DataSet loVerdictSet = new DataSet();
                // Unlike the menu reads, this ReadXml has no try block, so a malformed verdict
                // file or one without a first table raises to the caller.
                loVerdictSet.ReadXml(lsVerdictFile);
                // Every row is visited, but each lookup runs only while lsVerdictText is still
                // empty. The first row that yields non-empty text decides the result, and later
                // rows change nothing.
                foreach (DataRow loVerdictRow in loVerdictSet.Tables[0].Rows)
                {
                    // Each case tries three columns in turn: the role prefix plus lsLanguage, then
                    // the english column, then the german one. Example: leadtester with language
                    // dutch tries localinstallleadtesterdutch first. A column missing from the XML
                    // makes the row indexer throw, and the empty catch turns that into a
                    // fall-through to the next candidate.
                    switch (lsVerdictType)
                    {
                        case "leadtester":

                            if (lsVerdictText == "")
                            {
                                try
                                {
                                    // A DBNull value converts to an empty string, so it also falls
                                    // through to the english and then the german column.
                                    lsVerdictText = loVerdictRow["localinstallleadtester" + lsLanguage].ToString();
                                }
                                catch
                                {

                                }
                            }

                            if (lsVerdictText == "")
                            {
                                try
                                {
                                    lsVerdictText = loVerdictRow["localinstallleadtesterenglish"].ToString();
                                }
                                catch
                                {

                                }
                            }

                            if (lsVerdictText == "")
                            {
                                try
                                {
                                    lsVerdictText = loVerdictRow["localinstallleadtestergerman"].ToString();
                                }
                                catch
                                {

                                }
                            }

                            break;

                        // Same three-step language fallback as leadtester, using the
                        // localinstallengineer columns.
                        case "engineer":

                            if (lsVerdictText == "")
                            {
                                try
                                {
                                    lsVerdictText = loVerdictRow["localinstallengineer" + lsLanguage].ToString();
                                }
                                catch
                                {

                                }
                            }

                            if (lsVerdictText == "")
                            {
                                try
                                {
                                    lsVerdictText = loVerdictRow["localinstallengineerenglish"].ToString();
                                }
                                catch
                                {

                                }
                            }

                            if (lsVerdictText == "")
                            {
                                try
                                {
                                    lsVerdictText = loVerdictRow["localinstallengineergerman"].ToString();
                                }
                                catch
                                {

                                }
                            }

                            break;

                        // Same three-step fallback, using the localinstallapplicationowner
                        // columns.
                        case "applicationowner":

                            if (lsVerdictText == "")
                            {
                                try
                                {
                                    lsVerdictText = loVerdictRow["localinstallapplicationowner" + lsLanguage].ToString();
                                }
                                catch
                                {

                                }
                            }

                            if (lsVerdictText == "")
                            {
                                try
                                {
                                    lsVerdictText = loVerdictRow["localinstallapplicationownerenglish"].ToString();
                                }
                                catch
                                {

                                }
                            }

                            if (lsVerdictText == "")
                            {
                                try
                                {
                                    lsVerdictText = loVerdictRow["localinstallapplicationownergerman"].ToString();
                                }
                                catch
                                {

                                }
                            }

                            break;

                        // Same three-step fallback, using the localinstallsecurityteam columns.
                        case "securityteam":

                            if (lsVerdictText == "")
                            {
                                try
                                {
                                    lsVerdictText = loVerdictRow["localinstallsecurityteam" + lsLanguage].ToString();
                                }
                                catch
                                {

                                }
                            }

                            if (lsVerdictText == "")
                            {
                                try
                                {
                                    lsVerdictText = loVerdictRow["localinstallsecurityteamenglish"].ToString();
                                }
                                catch
                                {

                                }
                            }

                            if (lsVerdictText == "")
                            {
                                try
                                {
                                    lsVerdictText = loVerdictRow["localinstallsecurityteamgerman"].ToString();
                                }
                                catch
                                {

                                }
                            }

                            break;

                        // Same three-step fallback, using the localinstalldeployer columns.
                        case "deployer":

                            if (lsVerdictText == "")
                            {
                                try
                                {
                                    lsVerdictText = loVerdictRow["localinstalldeployer" + lsLanguage].ToString();
                                }
                                catch
                                {

                                }
                            }

                            if (lsVerdictText == "")
                            {
                                try
                                {
                                    lsVerdictText = loVerdictRow["localinstalldeployerenglish"].ToString();
                                }
                                catch
                                {

                                }
                            }

                            if (lsVerdictText == "")
                            {
                                try
                                {
                                    lsVerdictText = loVerdictRow["localinstalldeployergerman"].ToString();
                                }
                                catch
                                {

                                }
                            }

                            break;
                    }
                }
            }

            // The verdict text goes inside the list tags exactly as stored. An empty result adds
            // no markup at all.
            if (lsVerdictText != "")
            {
                loGridBuilder.AppendLine("<ol>");
                loGridBuilder.AppendLine(lsVerdictText);
                loGridBuilder.AppendLine("</ol>");
                loGridBuilder.AppendLine("<br />");
            }

            // Restores READ COMMITTED on the session before the connection is closed.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");

            loDB.Connected = false;
            return loGridBuilder.ToString();
        }
        /// <summary>
        /// Builds a one-row table with three cells: the order logo or a transparent placeholder,
        /// the upload and delete buttons when the order status allows them, and the description of
        /// the client's order-logo custom field group. The database is read only for that
        /// description and the order status. The logo itself is located on disk.
        /// </summary>
        public static string documentationGetHTMLOrderLogo(string lsClientId, string lsOrderId, string lsUserId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            StringBuilder loGridBuilder = new StringBuilder();
            DataTable loClientMenu = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loMenuSet = new DataSet();
                    loMenuSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loClientMenu = loMenuSet.Tables[1].Copy();
                }
                catch
                {
                }
            }

            // This connection serves only the two lookups below and is closed before any file
            // access.
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsOrderLogoDescription = "";
            DataTable loGroup = new DataTable();
            // The last matching group row supplies the description. With no match, the third cell
            // is rendered empty.
            loGroup = loDB.GetDataTable("select * from cus_CustomFieldGroup WHERE client_id='" + (lsClientId ?? "").Replace("'", "''") + "' and sGroupName='%orderlogo%'", true);
            foreach (DataRow dr in loGroup.Rows)
            {
                lsOrderLogoDescription = dr["sGroupDescription"].ToString();
            }

            // lbOrderEditable stays true unless some sync row for the order carries the single
            // status id tested below.
            bool lbOrderEditable = true;
            DataTable loOrderMeta = loDB.GetDataTable("select * from obk_syncorders where order_id='" + (lsOrderId ?? "").Replace("'", "''") + "'", true);
            foreach (DataRow dr in loOrderMeta.Rows)
            {
                // The stored value is lowercased before comparing, so the constant has to stay in
                // lower case for the test to match.
                if (dr["orderstatus_id"].ToString().ToLower() == "c285ef2a-8872-4dc2-a906-a10ce2863e7a")
                {
                    lbOrderEditable = false;
                }
            }

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Nothing after this point uses the database. The remainder only checks the disk and
            // builds markup.
            loDB.Connected = false;

            // This placeholder is used whenever the logo file is absent or its path fails a
            // containment check.
            string lsImageURL = "/fragments2/content/images/transparent.png";
            string lsClientsPath = lsMapPath + "\\FentatiaData\\clients\\";
            string lsLogoFile = lsClientsPath + lsClientId + "\\source\\" + lsOrderId + "\\logo\\logo.png";
            // The client folder must resolve inside the clients folder, and the logo file inside
            // that client's source folder. An order id with ..\ segments therefore cannot point
            // the image at another location.
            if (documentationPathWithin(lsClientsPath, lsClientsPath + lsClientId) && documentationPathWithin(lsClientsPath + lsClientId + "\\source\\", lsLogoFile) && File.Exists(lsLogoFile) == true)
            {
                // The URL mirrors the disk path with forward slashes under the /fragments2 web
                // root. A logo is shown only if it sits at client\source\order\logo\logo.png.
                lsImageURL = "/fragments2/FentatiaData/clients/" + lsClientId + "/source/" + lsOrderId + "/logo/logo.png";
            }

            // Layout: a fixed 72px image cell, a 170px button cell, and a description cell that
            // takes the remaining width.
            loGridBuilder.AppendLine("<table style='width: 100%;'>");
            loGridBuilder.AppendLine("<tr><td style='width: 72px;'><img id='libraryPropertyImage' src='" + lsImageURL + "' style='width: 72px; height: 72px; border: 1px solid #ccc; vertical-align: top;'></td>");
            loGridBuilder.AppendLine("<td style='width: 170px; vertical-align: top;padding-left: 10px;'>");

            // The upload and delete buttons are emitted only when lbOrderEditable is false, that
            // is, when a sync row for the order carries the status checked above.
            if (lbOrderEditable == false)
            {
                // The onclick argument is JSON inside a JavaScript string literal. Each C# escape
                // pair yields a backslash-quote in the HTML, which the JavaScript string turns
                // into a plain quote. Example: client 42 and order 7 make
                // dialoguploadimagefileclick receive a string beginning
                // {"clientid":"42","orderid":"7", followed by source, the allowed image extensions
                // and the language.
                loGridBuilder.AppendLine("<div onclick='dialoguploadimagefileclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"source\\\":\\\"orderimage\\\",\\\"extensions\\\":\\\".jpg,.png,.gif,.jpeg,.bmp,.webp\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButtonLong'>" + clsString.TranslateItem("uploadimage", "global", lsLanguage, ref loClientMenu) + "</div>");
                // Uses the same JSON-in-string encoding as the upload button but carries only
                // client, order and language. Its label comes from the library section of the menu
                // rather than global.
                loGridBuilder.AppendLine("<div onclick='deleteorderimage(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"orderid\\\":\\\"" + lsOrderId + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class='divButtonLong'>" + clsString.TranslateItem("delete", "library", lsLanguage, ref loClientMenu) + "</div>");
            }

            loGridBuilder.AppendLine("</td>");
            // The group description is placed into the cell as stored, so any markup it contains
            // is rendered.
            loGridBuilder.AppendLine("<td style='vertical-align: top; padding-left: 10px;'>" + lsOrderLogoDescription + "</td></tr>");
            loGridBuilder.AppendLine("</table>");
            return loGridBuilder.ToString();
        }

        /// <summary>
        /// Renders the App Documentation heading and a grid with one row per visible custom field
        /// in loDataTable, and customFieldGetLine builds each row's markup. Before the loop it
        /// gathers what those rows need: the global and client-specific menus, the permission set,
        /// the provider and customer names, and the user's role and licence strings. loOrderMeta is
        /// passed by reference into every row call, so any table assigned to it there reaches later
        /// rows and the caller.
        /// </summary>
        public static string documentationGetHTMLHeader(DataTable loDataTable, DataTable loStatusTable, string lsClientId, string lsOrderId, string lsUserId, int liRole, bool lbForceReadonly, string lsConnectionString, string lsLanguage, int liHeight, bool lbPrinterFriendly, ref DataTable loOrderMeta, string lsApplicationPath, string lsMapPath)
        {
            StringBuilder loGridBuilder = new StringBuilder();
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;

            // The shared connection stays open through the row loop because every
            // customFieldGetLine call receives it by reference.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            DataTable loClientMenu = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loMenuSet = new DataSet();
                    loMenuSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loClientMenu = loMenuSet.Tables[1].Copy();
                }
                catch
                {
                }
            }
            DataTable loClientSpecMenu = new DataTable();
            // The client-specific menu is read only when the client folder resolves inside the
            // clients folder. Otherwise, or when the file fails to parse, loClientSpecMenu stays
            // an empty table.
            if (documentationPathWithin(lsMapPath + "\\FentatiaData\\clients\\", lsMapPath + "\\FentatiaData\\clients\\" + lsClientId) && File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\menu.xml") == true)
            {
                try
                {
                    DataSet loMenuSet = new DataSet();
                    loMenuSet.ReadXml(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\menu.xml");
                    loClientSpecMenu = loMenuSet.Tables[1].Copy();
                }
                catch
                {
                }
            }

            // A missing or malformed permission.xml leaves loPermissionSet empty instead of
            // failing the page. The set is only handed on to getRolesAndLicensesFromDB.
            DataSet loPermissionSet = new DataSet();
            if (File.Exists(lsMapPath + "\\content\\permission.xml") == true)
            {
                try
                {
                    loPermissionSet.ReadXml(lsMapPath + "\\content\\permission.xml");
                }
                catch
                {
                }
            }


            // All general settings of the client are fetched once and then scanned three times,
            // once for each setting name.
            DataTable loDTGeneral = loDB.GetDataTable("SELECT * FROM [cus_general] WHERE [client_id]='" + (lsClientId ?? "").Replace("'", "''") + "'", true);
            // Any providername row with a non-empty value replaces this default, and when several
            // qualify the last one wins.
            string lsTranslationCustomerName = "Fentatia";
            foreach (DataRow loGeneralRow in loDTGeneral.Rows)
            {
                if (loGeneralRow["sname"].ToString() == "providername" && loGeneralRow["sValue"].ToString() != "")
                {
                    lsTranslationCustomerName = loGeneralRow["sValue"].ToString();
                }
            }
            // The alternative provider name stays empty unless a providernamealt row has a value.
            string lsTranslationCustomerNameAlt = "";
            foreach (DataRow loGeneralRow in loDTGeneral.Rows)
            {
                if (loGeneralRow["sname"].ToString() == "providernamealt" && loGeneralRow["sValue"].ToString() != "")
                {
                    lsTranslationCustomerNameAlt = loGeneralRow["sValue"].ToString();
                }
            }
            // Starts from the translated word for customer, which a non-empty customername setting
            // replaces.
            string lsTranslationCustomer = clsString.TranslateItem("customer", "global", lsLanguage, ref loClientMenu);
            foreach (DataRow loGeneralRow in loDTGeneral.Rows)
            {
                if (loGeneralRow["sname"].ToString() == "customername" && loGeneralRow["sValue"].ToString() != "")
                {
                    lsTranslationCustomer = loGeneralRow["sValue"].ToString();
                }
            }
            DataTable loUserRoles = new DataTable();
            DataTable loUserRolesAD = new DataTable();
            DataTable loRoles = new DataTable();
            // The user's rows from cus_ClientsRelation and cus_ClientsRelationAD, together with
            // all of ele_CodeDB, are the inputs from which the role and licence strings are
            // derived.
            loUserRoles = loDB.GetDataTable("select * from cus_ClientsRelation where user_id='" + (lsUserId ?? "").Replace("'", "''") + "'", true);
            loUserRolesAD = loDB.GetDataTable("select * from cus_ClientsRelationAD where user_id='" + (lsUserId ?? "").Replace("'", "''") + "'", true);
            loRoles = loDB.GetDataTable("select * from ele_CodeDB", true);
            string lsFeatures = "";
            string lsLicences = "";
            string lsRoles = "";
            string lsRolesNoClient = "";
            string lsRolesClientsSystemDB = "";
            string lsRolesClientLanguages = "";
            string lUserPin = "";
            // Fills the licence, role, feature and pin strings through its ref parameters. The
            // rows below receive the licences, the three role strings and the names gathered
            // above.
            getRolesAndLicensesFromDB(lsClientId, lsUserId, loUserRoles, loUserRolesAD, loRoles, loPermissionSet, ref lsLicences, ref lsRoles, ref lsRolesNoClient, ref lsRolesClientsSystemDB, ref lsRolesClientLanguages, ref lsFeatures, ref lUserPin);

            // Striping starts at white and flips before each row, so the first row is #eeeeee, the
            // second #ffffff, and so on.
            string lsColor = "#ffffff";

            loGridBuilder.AppendLine("<h2 class='sidebarmenu'>App Documentation</h2>");

            // A positive liHeight wraps the table in a fixed-height scrolling div, while zero or a
            // negative value leaves the table unbounded. The closing tag further down repeats the
            // same test so the markup stays balanced.
            if (liHeight > 0)
            {
                loGridBuilder.AppendLine("<div style='height: " + liHeight.ToString() + "px; width: 100%; overflow-y: scroll;'>");
            }

            loGridBuilder.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");

            // Only fields with a non-zero iRealVisibility are rendered, in ascending iOrder.
            // DataTable.Select throws if loDataTable lacks either column.
            foreach (DataRow loDataRow in loDataTable.Select("iRealVisibility<>0", "iOrder ASC"))
            {
                if (lsColor == "#eeeeee")
                {
                    lsColor = "#ffffff";
                }
                else
                {
                    lsColor = "#eeeeee";
                }

                // notlibfield, sCondition and sVisibility are optional columns. Reading a missing
                // one throws, and the catch keeps the default of false or an empty string.
                bool lbNotLibField = false;
                try
                {
                    if (loDataRow["notlibfield"].ToString().ToLower() == "true")
                    {
                        lbNotLibField = true;
                    }
                }
                catch
                {
                }

                string lsCondition = "";
                try
                {
                    lsCondition = loDataRow["sCondition"].ToString();
                }
                catch
                {
                }

                string lsVisibility = "";
                try
                {
                    lsVisibility = loDataRow["sVisibility"].ToString();
                }
                catch
                {
                }


                // Each field row is rendered in the orderhead context, sharing the menus, order
                // metadata and open connection by reference with every other row.
                loGridBuilder.AppendLine(customFieldGetLine(loDataRow, "orderhead", lsColor, lbPrinterFriendly, lsClientId, lsUserId, lsOrderId, "", lsTranslationCustomerName, lsTranslationCustomerNameAlt, lsTranslationCustomer, lsLicences, lsRoles, lsRolesNoClient, lsRolesClientsSystemDB, lbNotLibField, lbForceReadonly, lsCondition, lsVisibility, lsLanguage, ref loClientMenu, ref loClientSpecMenu, ref loOrderMeta, ref loDB, lsApplicationPath, lsMapPath));
            }

            loGridBuilder.AppendLine("</table>");
            if (liHeight > 0)
            {
                loGridBuilder.AppendLine("</div>");
            }

            // READ COMMITTED is restored only after every row has been rendered, since each row
            // received this same connection.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");

            loDB.Connected = false;
            loDB = null;
            return loGridBuilder.ToString();

        }

        /// <summary>
        /// Writes up to four titled two-column tables from name/value rows: header, sources,
        /// installation and advanced, always in that order. A section with no rows gets neither a
        /// heading nor a table, and rows with any other section value are ignored. The paragraph
        /// with class new-page is always emitted between sources and installation, even when every
        /// section is empty.
        /// </summary>
        public static string packageinfoGetHTMLHeader(DataTable loDataTable, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            StringBuilder loGridBuilder = new StringBuilder();
            DataTable loClientMenu = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loMenuSet = new DataSet();
                    loMenuSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loClientMenu = loMenuSet.Tables[1].Copy();
                }
                catch
                {
                }
            }

            // Counting the rows first decides whether the heading is written. The same filter is
            // then run again to produce the rows.
            if (loDataTable.Select("section='header'", "").Length > 0)
            {
                loGridBuilder.AppendLine("<p>&nbsp;</p>");
                loGridBuilder.AppendLine("<h2>Package Information</h2>");

                // Striping restarts in every section, so each table begins with a #eeeeee row.
                string lsColor = "#ffffff";

                loGridBuilder.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");

                foreach (DataRow loDataRow in loDataTable.Select("section='header'", ""))
                {
                    if (lsColor == "#eeeeee")
                    {
                        lsColor = "#ffffff";
                    }
                    else
                    {
                        lsColor = "#eeeeee";
                    }

                    // The row height is fixed at 36px. Name and value fill a 40/60 width split and
                    // are placed into the cells as stored.
                    loGridBuilder.AppendLine("<tr style='height: 36px; background-color: " + lsColor + ";'><td style='width: 40%'>" + loDataRow["name"].ToString() + "</td><td style='width: 60%'>" + loDataRow["value"].ToString() + "</td></tr>");
                }

                loGridBuilder.AppendLine("</table>");

            }

            // Same pattern as the header section, filtered on sources.
            if (loDataTable.Select("section='sources'", "").Length > 0)
            {
                loGridBuilder.AppendLine("<p>&nbsp;</p>");
                loGridBuilder.AppendLine("<h2>Sources</h2>");

                string lsColor = "#ffffff";

                loGridBuilder.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");

                foreach (DataRow loDataRow in loDataTable.Select("section='sources'", ""))
                {
                    if (lsColor == "#eeeeee")
                    {
                        lsColor = "#ffffff";
                    }
                    else
                    {
                        lsColor = "#eeeeee";
                    }

                    loGridBuilder.AppendLine("<tr style='height: 36px; background-color: " + lsColor + ";'><td style='width: 40%'>" + loDataRow["name"].ToString() + "</td><td style='width: 60%'>" + loDataRow["value"].ToString() + "</td></tr>");
                }

                loGridBuilder.AppendLine("</table>");

            }

            // Always emitted, so the installation and advanced sections follow this paragraph even
            // when header and sources produced nothing.
            loGridBuilder.AppendLine("<p class='new-page'>&nbsp;</p>");

            // Same pattern again, filtered on installation, with its own heading and a striping
            // reset.
            if (loDataTable.Select("section='installation'", "").Length > 0)
            {
                loGridBuilder.AppendLine("<p>&nbsp;</p>");

                loGridBuilder.AppendLine("<h2>Installation Method</h2>");

                string lsColor = "#ffffff";

                loGridBuilder.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");

                foreach (DataRow loDataRow in loDataTable.Select("section='installation'", ""))
                {
                    if (lsColor == "#eeeeee")
                    {
                        lsColor = "#ffffff";
                    }
                    else
                    {
                        lsColor = "#eeeeee";
                    }

                    loGridBuilder.AppendLine("<tr style='height: 36px; background-color: " + lsColor + ";'><td style='width: 40%'>" + loDataRow["name"].ToString() + "</td><td style='width: 60%'>" + loDataRow["value"].ToString() + "</td></tr>");
                }

                loGridBuilder.AppendLine("</table>");

            }

            // The last section, filtered on advanced. When no section matches, the result holds
            // only the new-page paragraph.
            if (loDataTable.Select("section='advanced'", "").Length > 0)
            {
                loGridBuilder.AppendLine("<p>&nbsp;</p>");
                loGridBuilder.AppendLine("<h2>Advanced Data</h2>");

                string lsColor = "#ffffff";

                loGridBuilder.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");

                foreach (DataRow loDataRow in loDataTable.Select("section='advanced'", ""))
                {
                    if (lsColor == "#eeeeee")
                    {
                        lsColor = "#ffffff";
                    }
                    else
                    {
                        lsColor = "#eeeeee";
                    }

                    loGridBuilder.AppendLine("<tr style='height: 36px; background-color: " + lsColor + ";'><td style='width: 40%'>" + loDataRow["name"].ToString() + "</td><td style='width: 60%'>" + loDataRow["value"].ToString() + "</td></tr>");
                }

                loGridBuilder.AppendLine("</table>");

            }

            return loGridBuilder.ToString();
        }

        /// <summary>
        /// Returns true when lsPath, after full normalisation, lies inside lsBasePath, with case
        /// ignored. The base gets exactly one trailing separator so that a sibling sharing only a
        /// prefix does not match. With base C:\d\clients, the path C:\d\clients2\x fails while
        /// C:\d\clients\42 passes. Relative segments are resolved first, so C:\d\clients\42\..\..\x
        /// becomes C:\d\x and fails.
        /// </summary>
        private static bool documentationPathWithin(string lsBasePath, string lsPath)
        {
            try
            {
                string lsBase = Path.GetFullPath(lsBasePath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Path.GetFullPath(lsPath).StartsWith(lsBase, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Any exception from GetFullPath, for example on a null or malformed path, counts
                // as outside the base.
                return false;
            }
        }



    }

    //-----------------------------------------------------------------------------
    // End of clsWebElements class
    //-----------------------------------------------------------------------------

} // End of namespace
