/*
 * Renders the HTML for one page placeholder token and returns it as a string. The main method
 * loads translation and permission XML from the map path, opens one database connection, and reads
 * client metadata for display names. It then resolves the user's roles, finds a deploy id and
 * release id from the order, test, ticket or the client's shop collection, and decides whether
 * fields are read-only. A switch on the token picks one pair of data and HTML builders and appends
 * their output to a single StringBuilder. Two private helpers support it: sqlLiteral escapes each
 * value spliced into SQL text, and uploadClickArgument builds the argument for the upload button's
 * onclick handler.
 */
namespace elements
{
    using WelraNex;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Concurrent;
    using System.Data;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Security;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Xml.XPath;

    public partial class clsWebElements
    {

        #region documentationGetHTMLResolvePlaceholder
        /// <summary>
        /// Returns the HTML for the single token in lsGroupType; any token not listed in the switch
        /// is treated as a custom field group and rendered from the question list of type lsType.
        /// lsMapPath is the root for every XML and snapshot file read here, joined with
        /// backslashes. The order, test and ticket ids are each tried as sources for the deploy id,
        /// in that order.
        /// </summary>
        public static string documentationGetHTMLResolvePlaceholder(string lsClientId, string lsOrderId, string lsTicketId, string lsTestId, string lsUserId, string lsType, string lsGroupType, string lsItemId, bool lbPrinterFriendly, bool lbForceReadOnly2, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        { 
            // Every branch appends into this builder. A branch that writes nothing, such as
            // %testhead% or %extensions%, or a snapshot branch without its file, yields an empty
            // string.
            System.Text.StringBuilder lsbReturn = new System.Text.StringBuilder();

            // Translation table handed by ref to clsString.TranslateItem. It stays an empty table
            // when menu.xml is absent or unreadable, because the catch below discards the error.
            DataTable ltGroups = new DataTable();
            if(System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet ldsGroups = new DataSet();
                    ldsGroups.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // Tables[1] is the second table that ReadXml builds from the file. If the file
                    // yields fewer tables, the IndexOutOfRangeException ends in the empty catch.
                    // Copy detaches the table from its DataSet.
                    ltGroups = ldsGroups.Tables[1].Copy();
                }
                catch
                {

                }
            }

            // Permission data; only its "role" table is read below, to turn the shop role id into
            // an order number.
            DataSet ltPermission = new DataSet();
            if (System.IO.File.Exists(lsMapPath + "\\content\\permission.xml"))
            {
                try
                {
                    ltPermission.ReadXml(lsMapPath + "\\content\\permission.xml");
                }
                catch
                {

                }
            }
            // Row shading for the default branch; it starts white and is toggled after each line
            // that produces output.
            string lsBackgroundColor = "#ffffff";

            


            // One connection serves the whole call. It is also passed by ref to customFieldGetLine
            // and closed only at the end of the method.
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.Connected = true;
            // Setting the isolation level on this connection lets every later read proceed without
            // waiting on row locks, at the cost of possibly seeing uncommitted rows.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            

            // Client key/value metadata in sname/sValue columns; it is scanned below for the three
            // display names and again for hardslacut in the %timeline% branch.
            DataTable ltClientDataMeta = loDB.GetDataTable("SELECT * FROM [cus_general] WHERE [client_id]='" + sqlLiteral(lsClientId) + "'", true);

            string lsLegacyMode = "";
            // Only the first matching row is used; the value stays empty when the client has no
            // such entry. It is forwarded to the %verdict% and %screenrec% branches.
            DataTable ltClientsMeta = loDB.GetDataTable("SELECT * FROM [cus_pe_general] WHERE [client_id]='" + sqlLiteral(lsClientId) + "' and sname='DeliveriesServer'", true);
            if (ltClientsMeta.Rows.Count > 0)
            {
                lsLegacyMode = ltClientsMeta.Rows[0]["sValue"].ToString();
            }

            // A fixed default that the last non-empty providername value replaces. Example: rows
            // providername="A" then providername="" give "A", because empty values are skipped.
            string lsCustomerName = "Fentatia";
            foreach (DataRow drClientDataMetaProvider in ltClientDataMeta.Rows)
            {
                if (drClientDataMetaProvider["sname"].ToString() == "providername")
                {
                    if (drClientDataMetaProvider["sValue"].ToString() != "")
                    {
                        lsCustomerName = drClientDataMetaProvider["sValue"].ToString();
                    }
                }
            }
            // Same scan for providernamealt; it stays empty when no non-empty value exists.
            string lsProviderName = "";
            foreach (DataRow drClientDataMetaProvider in ltClientDataMeta.Rows)
            {
                if (drClientDataMetaProvider["sname"].ToString() == "providernamealt")
                {
                    if (drClientDataMetaProvider["sValue"].ToString() != "")
                    {
                        lsProviderName = drClientDataMetaProvider["sValue"].ToString();
                    }
                }
            }
            // Defaults to the translated word for "customer" in lsLanguage; a non-empty
            // customername value overrides it, with the last such row winning.
            string lsReceiverName = clsString.TranslateItem("customer", "global", lsLanguage, ref ltGroups);
            foreach (DataRow drClientDataMetaReceiver in ltClientDataMeta.Rows)
            {
                if (drClientDataMetaReceiver["sname"].ToString() == "customername")
                {
                    if (drClientDataMetaReceiver["sValue"].ToString() != "")
                    {
                        lsReceiverName = drClientDataMetaReceiver["sValue"].ToString();
                    }
                }
            }
            // Per-client menu from the client's subfolder under the map path. The same
            // second-table rule applies as for menu.xml, and the table is empty when the file is
            // missing. It is passed by ref to customFieldGetLine.
            DataTable ltClientMenu = new DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\menu.xml"))
            {
                try
                {
                    DataSet ldsClientMenu = new DataSet();
                    ldsClientMenu.ReadXml(lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\menu.xml");
                    ltClientMenu = ldsClientMenu.Tables[1].Copy();
                }
                catch
                {

                }
            }

            // The user's client relations, in a plain and an AD variant, together with the code
            // table, are the only inputs to role and license resolution below.
            DataTable ltCusClientsRelation = loDB.GetDataTable("select * from cus_ClientsRelation where user_id='" + sqlLiteral(lsUserId) + "'", true);

            DataTable ltCusClientsRelationAD = loDB.GetDataTable("select * from cus_ClientsRelationAD where user_id='" + sqlLiteral(lsUserId) + "'", true);


            DataTable ltEleCodeDB = loDB.GetDataTable("select * from ele_CodeDB", true);


            string lsGlobalRoleId = "";
            string lsShopRoleId = "";
            string lsTempleRoleId = "";
            string lsGlobalLicenseId = "";
            string lsShopLicenseId = "";
            string lsTempleLicenseId = "";
            string lsReportLicenseId = "";

            // Fills the seven ref strings, which stay empty when nothing matches. The shop and
            // global role ids drive the read-only decision and several branches; the shop role,
            // template role and global license are also forwarded to customFieldGetLine.
            getRolesAndLicensesFromDB(lsClientId, lsUserId, ltCusClientsRelation, ltCusClientsRelationAD, ltEleCodeDB, ltPermission, ref lsGlobalRoleId, ref lsShopRoleId, ref lsTempleRoleId, ref lsGlobalLicenseId, ref lsShopLicenseId, ref lsTempleLicenseId, ref lsReportLicenseId);

            // The shop role id is logged before any read-only decision uses it.
            writeToLogFile("shoproleid: " + lsShopRoleId, ClueLogLevel._2_INFO);

            string lsGroupAppId = "";
            string lsGroupReleaseId = "";
            string lsDeployId = "";

            
            writeToLogFile("documentationGetXSLDoc", ClueLogLevel._2_INFO);
            // Deploy id resolution starts from the order's sync row. Each later source is
            // consulted only while the id is still empty, and with several rows the last one wins.
            // lsGroupAppId is set only here, and the collection fallback below depends on it.
            DataTable ltObkSyncOrders = loDB.GetDataTable("SELECT * FROM obk_syncorders where order_id='" + sqlLiteral(lsOrderId) + "'", true);
            foreach(DataRow drObkSyncOrders in ltObkSyncOrders.Rows)
            {
                lsDeployId = drObkSyncOrders["deploy_id"].ToString();
                lsGroupAppId = drObkSyncOrders["software_id"].ToString();
            }
            // Second source: the robot test's deploy id, tried only when a test id was given.
            if(lsDeployId == "" && lsTestId != "")
            {
                foreach(DataRow drTest in loDB.GetDataTable("select * from pe_robottest where test_id='" + sqlLiteral(lsTestId) + "'", true).Rows)
                {
                    lsDeployId = drTest["deploy_id"].ToString();
                }
            }

            // Third source: the ticket's targetvalue column, tried only when a ticket id was
            // given.
            if (lsDeployId == "" && lsTicketId != "")
            {
                foreach (DataRow drTicket in loDB.GetDataTable("select * from tic_ticket where id='" + sqlLiteral(lsTicketId) + "'", true).Rows)
                {
                    lsDeployId = drTicket["targetvalue"].ToString();
                }
            }


            // Last fallback: find the client's shop collection, then the deployment of the order's
            // software within it. If no order row was found, lsGroupAppId is empty and the second
            // query filters on an empty software id.
            if (lsDeployId == "")
            {
                string lsCollectionId = "";
                writeToLogFile("select * from pe_collection join cus_trc_Groups on convert(nvarchar(36), cus_trc_Groups.group_id) = pe_Collection.CollectionTitle where sgrouptitle = 'shop' and client_id = '" + lsClientId + "'", ClueLogLevel._2_INFO);
                // Matches groups whose id, converted to text, equals CollectionTitle and whose
                // title is 'shop'; with several rows the last collection id wins.
                foreach (DataRow drCollection in loDB.GetDataTable("select * from pe_collection join cus_trc_Groups on convert(nvarchar(36), cus_trc_Groups.group_id) = pe_Collection.CollectionTitle where sgrouptitle = 'shop' and client_id = '" + sqlLiteral(lsClientId) + "'",true).Rows)
                {
                    lsCollectionId = drCollection["collectionid"].ToString();
                    writeToLogFile("collection is: " + lsCollectionId, ClueLogLevel._2_INFO);
                }
                writeToLogFile("select * from pe_Software join pe_Package on pe_Package.SoftwareID=pe_Software.SoftwareID join pe_Release on pe_Release.PackageID=pe_Package.PackageID join pe_DeployXML on pe_DeployXML.ReleaseID=pe_Release.ReleaseID join pe_DeployXMLRelease on pe_DeployXML.DeployID=pe_DeployXMLRelease.DeployID where pe_DeployXMLRelease.CollectionID='" + lsCollectionId + "' and pe_Software.SoftwareID='" + lsGroupAppId + "'", ClueLogLevel._2_INFO);
                // Joins software, package, release and deployment down to the collection mapping.
                // The last row supplies both the deploy id and the release id.
                foreach (DataRow drDeployXML in loDB.GetDataTable("select * from pe_Software join pe_Package on pe_Package.SoftwareID=pe_Software.SoftwareID join pe_Release on pe_Release.PackageID=pe_Package.PackageID join pe_DeployXML on pe_DeployXML.ReleaseID=pe_Release.ReleaseID join pe_DeployXMLRelease on pe_DeployXML.DeployID=pe_DeployXMLRelease.DeployID where pe_DeployXMLRelease.CollectionID='" + sqlLiteral(lsCollectionId) + "' and pe_Software.SoftwareID='" + sqlLiteral(lsGroupAppId) + "'", true).Rows)
                {
                    lsDeployId = drDeployXML["deployid"].ToString();

                    lsGroupReleaseId = drDeployXML["releaseid"].ToString();
                }
            }
            // When the deploy id came from the order, test or ticket, the release id is still
            // empty and is read from pe_deployxml. Without any deploy id it stays empty, and
            // %checksum% then receives an empty release id.
            if (lsGroupReleaseId == "" && lsDeployId != "")
            {
                foreach (DataRow drDeployXML in loDB.GetDataTable("select * from pe_deployxml where deployid='" + sqlLiteral(lsDeployId) + "'", true).Rows)
                {
                    lsGroupReleaseId = drDeployXML["releaseid"].ToString();

                }
            }

            // Role order from permission.xml. The shop role is lowercased and compared with roleid
            // as stored, so only lowercase roleid values can match. It stays 0 when nothing
            // matches or iorder is not an integer. It gates the upload button (above 3) and is
            // passed to the header and question list builders.
            int liClientGroupRoleOrder = 0;
            // Needs permission.xml to provide a table named role; when the file was absent or
            // unreadable, Tables["role"] returns null.
            foreach(DataRow drRole in ltPermission.Tables["role"].Rows)
            {
                if(lsShopRoleId.ToLower() == drRole["roleid"].ToString())
                {
                    try
                    {
                        liClientGroupRoleOrder = Convert.ToInt32(drRole["iorder"]);
                    }
                    catch
                    {

                    }
                }
            }
            // Read-only starts true, and each later step may override it, so the order of steps
            // matters: order status, then UAT ticket status, then shop role, then global role,
            // with the last applicable step winning.
            bool lbForceReadOnly = true;
            string lsOrderStatus = "";
            // The last sync row's status decides; the status stays empty when the order has no
            // row.
            foreach (DataRow drSyncOrders in loDB.GetDataTable("select * from obk_SyncOrders where order_id='" + sqlLiteral(lsOrderId) + "'", true).Rows)
            {
                lsOrderStatus = drSyncOrders["orderstatus_id"].ToString();
            }
            // The status is uppercased to compare with the uppercase literals. An empty status or
            // either listed status makes the page editable; any other status keeps it read-only.
            switch (lsOrderStatus.ToUpper())
            {
                case "": lbForceReadOnly = false; break;
                case "C285EF2A-8872-4DC2-A906-A10CE2863E7A": lbForceReadOnly = false; break;
                case "99CF0855-361D-40B7-81AD-87AB3AF35B7D": lbForceReadOnly = false; break;
                default: break;
            }

            // For type "uat", the page is editable regardless of order status. Each ticket row
            // first resets the flag to false and then sets it to true for status 40 or 120, so the
            // last row decides. Example: a ticket with status "40" is read-only, and one with "10"
            // is editable.
            if (lsType == "uat")
            {
                writeToLogFile("this is uat", ClueLogLevel._2_INFO);
                lbForceReadOnly = false;

                foreach (DataRow drTicket in loDB.GetDataTable("select * from tic_ticket where tic_ticket.id='" + sqlLiteral(lsTicketId) + "'", true).Rows)
                {
                    writeToLogFile("this is uat status is " + drTicket["status"].ToString(), ClueLogLevel._2_INFO);
                    lbForceReadOnly = false;
                    switch (drTicket["status"].ToString())
                    {
                        case "40":
                            lbForceReadOnly = true;
                            break;
                        case "120":
                            lbForceReadOnly = true;
                            break;
                    }
                }
            }

            // These four shop roles, compared lowercased, end editable whatever the order or
            // ticket status.
            switch (lsShopRoleId.ToLower())
            {
                case "54b8114d-d458-4329-a968-2b1e8b0f0d81":
                    lbForceReadOnly = false;
                    break;
                case "bd4aa521-1504-4351-8541-3cf48aabe39d":
                    lbForceReadOnly = false;
                    break;
                case "ff3d543b-994e-4c22-8bbf-ba7c5c97777c":
                    lbForceReadOnly = false;
                    break;
                case "73589fee-5254-43b2-b2fb-5ccde93e66d1":
                    lbForceReadOnly = false;
                    break;
                default:
                    break;
            }
            // This global role also ends editable; the same id unlocks the %formhub% branch.
            if (lsGlobalRoleId.ToLower() == "4918a016-d369-4375-ab13-1c5d0e4a8bc4")
            {
                lbForceReadOnly = false;
            }


            // Loaded once and passed by ref to the header, question list and customFieldGetLine
            // builders.
            DataTable ltObkClientsMeta = loDB.GetDataTable("select * from obk_Clients_Meta where client_id='" + sqlLiteral(lsClientId) + "' ",true);

            writeToLogFile("resolveplaceholder type: " + lsType, ClueLogLevel._2_INFO);
            writeToLogFile("resolveplaceholder ticketid: " + lsTicketId, ClueLogLevel._2_INFO);
            writeToLogFile("resolveplaceholder testid: " + lsTestId, ClueLogLevel._2_INFO);
            writeToLogFile("resolveplaceholder orderid: " + lsOrderId, ClueLogLevel._2_INFO);
            writeToLogFile("resolveplaceholder deployid: " + lsDeployId, ClueLogLevel._2_INFO);
            writeToLogFile("resolveplaceholder grouptype: " + lsGroupType, ClueLogLevel._2_INFO);
            writeToLogFile("resolveplaceholder forcereadonly: " + lbForceReadOnly.ToString(), ClueLogLevel._2_INFO);
            writeToLogFile("resolveplaceholder shoproleid: " + lsShopRoleId, ClueLogLevel._2_INFO);
            writeToLogFile("resolveplaceholder globalroleid: " + lsGlobalRoleId, ClueLogLevel._2_INFO);
            // Matches the token exactly and case-sensitively, percent signs included; only one
            // branch runs per call.
            switch (lsGroupType)
            {
                case "%timeline%":
                    // The timeline branch queries the client meta again instead of reusing
                    // ltObkClientsMeta.
                    DataTable ltMeta = loDB.GetDataTable("select * from obk_Clients_Meta where client_id='" + sqlLiteral(lsClientId) + "'", true);
                    DataTable ltData = documentationGetDataStatus(lsClientId, false, lsLanguage, lsConnectionString, lsMapPath);

                    string licheck = "";
                    // The last hardslacut value, or empty when none exists, is passed as licheck
                    // to both the timeline data and the timeline HTML.
                    DataRow[] drMeta = ltClientDataMeta.Select("sname='hardslacut'");
                    for (int i = 0; i < drMeta.Length; i++)
                    {
                        licheck = drMeta[i]["sValue"].ToString();
                    }

                    // The timeline is computed relative to the current local time.
                    DataTable ltTimeline = documentationGetDataTimeline(lsOrderId, lsClientId, licheck, System.DateTime.Now, lsLanguage, lsConnectionString, lsApplicationPath, lsMapPath);
                    lsbReturn.AppendLine(documentationGetHTMLTimeline(ltTimeline, ltMeta, ltData, lsOrderId, lsClientId, licheck, lsCustomerName, lsReceiverName, lsUserId, lsShopRoleId, lsLanguage, 0, lbPrinterFriendly, lsApplicationPath, lsMapPath));

                   

                    break;

                // Renders nothing; the result stays empty for this token.
                case "%testhead%":

                    break;

                case "%firewall%":
                    writeToLogFile("now getdatafirewall [" + lsDeployId + "]", ClueLogLevel._2_INFO);
                    // Uses the resolved deploy id, which may be empty when no source supplied one.
                    DataTable ltFirewall = robotreportGetDataFirewall(lsClientId, lsDeployId, lsLanguage, lsConnectionString, lsApplicationPath, lsMapPath);
                    lsbReturn.AppendLine(robotreportGetHTMLFirewall(ltFirewall, lsDeployId, lbPrinterFriendly, lsLanguage, lsApplicationPath, lsMapPath));

                    break;

                case "%checksum%":

                    // Checksums are keyed on the release id rather than the deploy id.
                    DataTable ltChecksums = robotreportGetDataChecksums(lsClientId, lsGroupReleaseId, lsLanguage, lsConnectionString, lsApplicationPath, lsMapPath);

                    lsbReturn.AppendLine(robotreportGetHTMLChecksums(ltChecksums, lbPrinterFriendly, lsLanguage, lsApplicationPath, lsMapPath));

                    break;

                case "%docuhead%":
                    // Header data and the status table feed the header HTML, together with the
                    // role order and the read-only flag worked out above.
                    DataTable ltDocoHead = documentationGetDataHeader(lsOrderId, lsClientId, liClientGroupRoleOrder, lsLanguage, lsConnectionString, lsApplicationPath, lsMapPath);

                    DataTable ltDocuStatus = documentationGetDataStatus(lsClientId, false, lsLanguage, lsConnectionString, lsMapPath);

                    lsbReturn.AppendLine(documentationGetHTMLHeader(ltDocoHead, ltDocuStatus, lsClientId, lsOrderId, lsUserId, liClientGroupRoleOrder, lbForceReadOnly, lsConnectionString, lsLanguage, 0, false, ref ltObkClientsMeta, lsApplicationPath, lsMapPath));

                    

                    break;

                case "%docuwizard%":
                    // Shows the first six characters of the order id, uppercased and HTML-encoded,
                    // as a short reference. The order id must be at least six characters long or
                    // Substring throws.
                    lsbReturn.AppendLine(@"<table><tr><td><div class='divButtonLong' id='divbuttondocudownload'><a href='https://www.fentatia.example/docuwizard.exe'>Package Order Wizard</a></div></td><td style='padding-left: 20px;'><div style='font-size: 24px;'><strong>" + System.Net.WebUtility.HtmlEncode(lsOrderId.Substring(0, 6).ToUpper()) + @"</strong></div></td></tr></table>");
                    break;

                case "%complexity%":
                    // Complexity data is loaded for the order and client and rendered with the
                    // user's shop role.
                    DataTable ltCompl = requestGetDataComplexity(lsOrderId, lsClientId, lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath);

                    lsbReturn.AppendLine(requestGetHTMLComplexity(ltCompl, lsOrderId, lsClientId, lsUserId, lsShopRoleId, lsLanguage, lsApplicationPath, lsMapPath));

                    break;

                // Renders nothing; the result stays empty for this token.
                case "%extensions%":

                    break;

                case "%attachement%":
                    // Order attachments are handled only for type "order", and a printer-friendly
                    // order page renders nothing here. Every other type shows the ticket's
                    // attachments instead.
                    if (lsType == "order")
                    {
                        if (!lbPrinterFriendly)
                        {
                            DataTable ltMetaData = loDB.GetDataTable("SELECT * FROM obk_Clients_Meta where [client_id]='" + sqlLiteral(lsClientId) + "'", true);
                            bool lbCheckEmptyFiles = false;
                            // The check becomes active for the value "enabled" or "onlyone"; any
                            // other value leaves it off.
                            DataRow[] drCheckMeta = ltMetaData.Select("sname='checkemptyfiles'");

                            for (int i = 0; i < drCheckMeta.Length; i++)
                            {
                                DataRow dr = drCheckMeta[i];
                                if (dr["sValue"].ToString() == "enabled")
                                {
                                    lbCheckEmptyFiles = true;
                                }
                                if (dr["sValue"].ToString() == "onlyone")
                                {
                                    lbCheckEmptyFiles = true;
                                }
                            }

                            // The order status's iorder comes from the joined code table, with the
                            // last row winning. It stays -1 when the order has no status row,
                            // which still allows upload.
                            int iOrder = -1;
                            writeToLogFile("getattachements iorder is select * from obk_SyncOrders join obk_CodeOrderStatus on obk_CodeOrderStatus.orderstatus_id=obk_SyncOrders.orderstatus_id where obk_syncorders.order_id='" + lsOrderId + "'", ClueLogLevel._2_INFO);
                            foreach (DataRow drStatus in loDB.GetDataTable("select * from obk_SyncOrders join obk_CodeOrderStatus on obk_CodeOrderStatus.orderstatus_id=obk_SyncOrders.orderstatus_id where obk_syncorders.order_id='" + sqlLiteral(lsOrderId) + "'", true).Rows)
                            {
                                iOrder = System.Convert.ToInt32(drStatus["iorder"]);
                            }
                            // Existing attachments, fetched with both role ids.
                            DataTable ltTmpAttachements = documentationGetDataAttachements(lsOrderId, lsClientId, lsLanguage, lsConnectionString, lsGlobalRoleId, lsShopRoleId, lsApplicationPath, lsMapPath);


                            string lsTmpAttachements = "";
                            writeToLogFile("checkemptyfiles is " + lbCheckEmptyFiles.ToString(), ClueLogLevel._2_INFO);
                            writeToLogFile("order is " + iOrder, ClueLogLevel._2_INFO);
                            writeToLogFile("role " + liClientGroupRoleOrder, ClueLogLevel._2_INFO);

                            string lsExtensions = "";
                            // While the check is active, uploads are limited to these archive
                            // extensions.
                            if (lbCheckEmptyFiles)
                            {
                                lsExtensions = ".zip,.7z";
                            }

                            // Built once and reused by both button variants below.
                            string lsUploadArgs = uploadClickArgument(lsClientId, lsOrderId, lsExtensions, lsLanguage);

                            // The upload button appears only while the status order is below 10,
                            // and with the check active the role order must also exceed 3.
                            // Example: iOrder 5, check on, role order 2 gives no button; role
                            // order 4 gives a button.
                            if (iOrder < 10)
                            {
                                if (lbCheckEmptyFiles)
                                {
                                    if (liClientGroupRoleOrder > 3)
                                    {
                                        lsTmpAttachements = "<div class='divButton' style='width: 200px;' onclick = 'uploadfileclick(event," + lsUploadArgs + ")'>" + clsString.TranslateItem("upload", "global", lsLanguage, ref ltGroups) + "</div>";
                                    }
                                }
                                else
                                {
                                    writeToLogFile("test " + lbCheckEmptyFiles.ToString(), ClueLogLevel._2_INFO);
                                    lsTmpAttachements = "<div class='divButton' style='width: 200px;' onclick = 'uploadfileclick(event," + lsUploadArgs + ")'>" + clsString.TranslateItem("upload", "global", lsLanguage, ref ltGroups) + "</div>";
                                }
                            }



                            // With the check active, any existing attachment removes the button,
                            // so this page accepts at most one upload. Example: "onlyone", iOrder
                            // 5, role 4 and one attachment already present give no button.
                            if (lbCheckEmptyFiles && ltTmpAttachements.Rows.Count > 0)
                            {
                                lsTmpAttachements = "";
                            }

                            // The last raw checkemptyfiles value, forwarded to the attachment HTML
                            // builder.
                            string lsempty = "";
                            DataRow[] drMeta3 = ltMetaData.Select("sname='checkemptyfiles'");
                            for (int i = 0; i < drMeta3.Length; i++)
                            {
                                lsempty = drMeta3[i]["sValue"].ToString();
                            }

                            DataTable ltAttachements2 = loDB.GetDataTable("select * from cus_CustomFieldGroup where client_id='" + sqlLiteral(lsClientId) + "'", true);

                            // The attachment list is rendered first; the upload button, if any,
                            // follows after a line break.
                            string lsHTMLAttachements = documentationGetHTMLAttachements(ltTmpAttachements, lsClientId, lsOrderId, lsUserId, lsGlobalRoleId, lsShopRoleId, lsLanguage, 0, lbPrinterFriendly, lsempty, lsApplicationPath, lsMapPath);


                            string lsTmp = "";
                            lsTmp += lsHTMLAttachements;
                            lsTmp += "<br />";
                            lsTmp += lsTmpAttachements;

                            lsbReturn.AppendLine(lsTmp);
                        }
                    }
                    else
                    {
                        // Ticket attachments use the ticket id as owner and respect the read-only
                        // flag.
                        DataTable ltTicketAttachements = commonGetDataAttachement(lsClientId, "ticket", lsTicketId, lsLanguage, lsConnectionString, lsApplicationPath, lsMapPath);
                        lsbReturn.AppendLine(commonGetHTMLAttachement(ltTicketAttachements, lsClientId, lsTicketId, "ticket", false, lbForceReadOnly, lsLanguage, lsApplicationPath, lsMapPath));
                    }

                    break;

                case "%packageinfo%":
                    // Package information for the order is appended as returned.
                    string lsPackageInfo = documentationGetHTMLPackageInformation(lsOrderId, lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath);
                    lsbReturn.AppendLine(lsPackageInfo);
                    break;

                case "%snapshotverdict%":
                    // Snapshot branches render only when the enhanced snapshot file for the deploy
                    // id exists. An empty deploy id gives a file name of just the extension.
                    if (System.IO.File.Exists(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + lsDeployId + ".xmlsnapshotenhanced"))
                    {
                        // Each table starts empty, so a section missing from the snapshot is
                        // passed on as an empty DataTable rather than null.
                        DataTable ltFilesForVerdict = new System.Data.DataTable();
                        DataTable ltRegistryForVerdict = new System.Data.DataTable();
                        DataTable ltLogsForVerdict = new System.Data.DataTable();
                        DataTable ltSignaturesForVerdict = new System.Data.DataTable();
                        DataTable ltApplicationsForVerdict = new System.Data.DataTable();

                        DataSet ldsVerdictSnapshot = new DataSet();
                        ldsVerdictSnapshot.ReadXml(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + lsDeployId + ".xmlsnapshotenhanced");
                        // Table names are compared lowercased; if a name occurs twice, the later
                        // table wins. Copy detaches each table from the DataSet.
                        foreach (DataTable dtTmpVerdictForSnapshot in ldsVerdictSnapshot.Tables)
                        {
                            if (dtTmpVerdictForSnapshot.TableName.ToLower() == "files_and_folders")
                            {
                                ltFilesForVerdict = dtTmpVerdictForSnapshot.Copy();
                            }
                            if (dtTmpVerdictForSnapshot.TableName.ToLower() == "registry")
                            {
                                ltRegistryForVerdict = dtTmpVerdictForSnapshot.Copy();
                            }
                            if (dtTmpVerdictForSnapshot.TableName.ToLower() == "logs")
                            {
                                ltLogsForVerdict = dtTmpVerdictForSnapshot.Copy();
                            }
                            if (dtTmpVerdictForSnapshot.TableName.ToLower() == "signatures")
                            {
                                ltSignaturesForVerdict = dtTmpVerdictForSnapshot.Copy();
                            }
                            if (dtTmpVerdictForSnapshot.TableName.ToLower() == "applications")
                            {
                                ltApplicationsForVerdict = dtTmpVerdictForSnapshot.Copy();
                            }
                        }

                        // Passed as the third argument of robotreportGetHTMLVerdict.
                        string lsnewsymaxtion = "localinstall";

                        // Paths to the enhanced and compact snapshot files for this deploy, built
                        // under the client's folder.
                        string lsSnapshotmaxtion = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + lsDeployId + ".xmlsnapshotenhanced";
                        string lsExtendedSnapshotmaxtion = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + lsDeployId + ".xmlsnapshotcompact";


                        // Its result, if any, is not kept here.
                        robotreportGetDataOverviewX(lsClientId, lsDeployId, lsExtendedSnapshotmaxtion, loDB.ConnectionString, ltFilesForVerdict, ltRegistryForVerdict, lsMapPath);


                        DataTable ltTestResult = robotreportGetDataTestResult(lsClientId, lsDeployId, lsSnapshotmaxtion, "", loDB.ConnectionString, false, lsLanguage, lsApplicationPath, lsMapPath);

                        // Any test row whose result is "failed" selects the warning style. A
                        // missing result column raises an error that the catch discards, leaving
                        // the blue style; an empty result table also keeps it.
                        bool lbReportOk = true;
                        try
                        {


                            foreach(DataRow drTestResult in ltTestResult.Rows)
                            {
                                if(drTestResult["result"].ToString() == "failed")
                                {
                                    lbReportOk = false;
                                }
                            }
                        }
                        catch
                        {

                        }
                        if (lbReportOk)
                        {
                            lsbReturn.AppendLine("<div class='blueeplan' style='with: 100%;'>");
                        }
                        else
                        {
                            lsbReturn.AppendLine("<div class='warningintro' style='with: 100%;'>");
                        }
                        lsbReturn.AppendLine("<br />x");
                        // Verdict HTML sits between two HTML comments; on an exception the markers
                        // remain with nothing between them.
                        try
                        {
                            lsbReturn.AppendLine("<!-- start verdict -->");
                            lsbReturn.AppendLine(robotreportGetHTMLVerdict(lsClientId, lsDeployId, lsnewsymaxtion, lsLanguage, lsApplicationPath, lsMapPath));
                            lsbReturn.AppendLine("<!-- end verdict -->");
                        }
                        catch
                        {

                        }
                        lsbReturn.AppendLine("<br />y");

                        lsbReturn.AppendLine("</div>");

                        lsbReturn.AppendLine("<p>&nbsp;</p>");
                    }

                    break;
                
                case "%snapshotmeta%":
                    if (System.IO.File.Exists(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + lsDeployId + ".xmlsnapshotenhanced"))
                    {

                        // Only the table named "snapshot" is shown, rendered in the "meta" view.
                        DataTable ltMetaTableForSnapshot = new System.Data.DataTable();

                        DataSet ldsMetaSnapshot = new DataSet();
                        ldsMetaSnapshot.ReadXml(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + lsDeployId + ".xmlsnapshotenhanced");
                        foreach (DataTable dtTmpFilesForSnapshot in ldsMetaSnapshot.Tables)
                        {
                            if (dtTmpFilesForSnapshot.TableName.ToLower() == "snapshot")
                            {
                                ltMetaTableForSnapshot = dtTmpFilesForSnapshot.Copy();
                            }
                        }

                        lsbReturn.AppendLine(robottaskGetHTMLSnapshotsContent(ltMetaTableForSnapshot, lsClientId, lsDeployId, "", "meta", "", 0, lsLanguage, lsApplicationPath, lsMapPath));
                    }

                    

                    break;

                case "%snapshotlogs%":

                    if (System.IO.File.Exists(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + lsDeployId + ".xmlsnapshotenhanced"))
                    {

                        // Only the "logs" table is shown.
                        DataTable ltLogTableForSnapshot = new System.Data.DataTable();

                        DataSet ldsLogSnapshot = new DataSet();
                        ldsLogSnapshot.ReadXml(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + lsDeployId + ".xmlsnapshotenhanced");
                        foreach (DataTable dtTmpFilesForSnapshot in ldsLogSnapshot.Tables)
                        {
                            if (dtTmpFilesForSnapshot.TableName.ToLower() == "logs")
                            {
                                ltLogTableForSnapshot = dtTmpFilesForSnapshot.Copy();
                            }
                        }

                        lsbReturn.AppendLine(robottaskGetHTMLSnapshotsContent(ltLogTableForSnapshot, lsClientId, lsDeployId, "", "logs", "", 0, lsLanguage, lsApplicationPath, lsMapPath));
                    }


                    break;

                case "%intunedeploy%":
                    // Intune deployment data is keyed on the ticket id, not the order.
                    writeToLogFile("starting intunedeploy", ClueLogLevel._2_INFO);
                    DataTable ltIntuneDeploy = documentationGetDataIntuneDeploy(lsClientId, lsTicketId, lsLanguage, lsConnectionString, lsApplicationPath, lsMapPath);
                    writeToLogFile("receiving intunedeploy " + ltIntuneDeploy.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                    lsbReturn.AppendLine(documentationGetHTMLIntuneDeploy(ltIntuneDeploy, lsClientId, lbPrinterFriendly, lsLanguage, lsApplicationPath, lsMapPath));
                    break;

                case "%snapshotfiles%":

                    if (System.IO.File.Exists(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + lsDeployId + ".xmlsnapshotenhanced"))
                    {

                        // Only the "files_and_folders" table is shown.
                        DataTable ltFilesTableForSnapshot = new System.Data.DataTable();

                        DataSet ldsFilesSnapshot = new DataSet();
                        ldsFilesSnapshot.ReadXml(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + lsDeployId + ".xmlsnapshotenhanced");
                        foreach (DataTable dtTmpFilesForSnapshot in ldsFilesSnapshot.Tables)
                        {
                            if (dtTmpFilesForSnapshot.TableName.ToLower() == "files_and_folders")
                            {
                                ltFilesTableForSnapshot = dtTmpFilesForSnapshot.Copy();
                            }
                        }

                        lsbReturn.AppendLine(robottaskGetHTMLSnapshotsContent(ltFilesTableForSnapshot, lsClientId, lsDeployId, "", "files_and_folders", "", 0, lsLanguage, lsApplicationPath, lsMapPath));
                    }

                    

                    break;
                case "%snapshotregistry%":
                    if (System.IO.File.Exists(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + lsDeployId + ".xmlsnapshotenhanced"))
                    {

                        // Only the "registry" table is shown.
                        DataTable ltRegTableForSnapshot = new System.Data.DataTable();
                        DataSet ldsRegSnapshot = new DataSet();
                        ldsRegSnapshot.ReadXml(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + lsDeployId + ".xmlsnapshotenhanced");
                        foreach (DataTable dtTmpRegForSnapshot in ldsRegSnapshot.Tables)
                        {
                            if (dtTmpRegForSnapshot.TableName.ToLower() == "registry")
                            {
                                ltRegTableForSnapshot = dtTmpRegForSnapshot.Copy();
                            }
                        }

                        lsbReturn.AppendLine(robottaskGetHTMLSnapshotsContent(ltRegTableForSnapshot, lsClientId, lsDeployId, "", "registry", "", 0, lsLanguage, lsApplicationPath, lsMapPath));
                    }

                    

                    break;
                case "%snapshotsignatures%":
                    if (System.IO.File.Exists(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + lsDeployId + ".xmlsnapshotenhanced"))
                    {

                        // Only the "signatures" table is shown.
                        DataTable ltSignatureTableForSnapshot = new System.Data.DataTable();
                        DataSet ldsSignatureSnapshot = new DataSet();
                        ldsSignatureSnapshot.ReadXml(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + lsDeployId + ".xmlsnapshotenhanced");
                        foreach (DataTable dtTmpSignatureForSnapshot in ldsSignatureSnapshot.Tables)
                        {
                            if (dtTmpSignatureForSnapshot.TableName.ToLower() == "signatures")
                            {
                                ltSignatureTableForSnapshot = dtTmpSignatureForSnapshot.Copy();
                            }
                        }

                        lsbReturn.AppendLine(robottaskGetHTMLSnapshotsContent(ltSignatureTableForSnapshot, lsClientId, lsDeployId, "", "signatures", "", 0, lsLanguage, lsApplicationPath, lsMapPath));
                    }

                    break;
                case "%snapshotapplications%":

                    if (System.IO.File.Exists(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + lsDeployId + ".xmlsnapshotenhanced"))
                    {

                        // Only the "applications" table is shown.
                        DataTable ltApplicationTableForSnapshot = new System.Data.DataTable();
                        DataSet ldsApplicationSnapshot = new DataSet();
                        ldsApplicationSnapshot.ReadXml(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + lsDeployId + ".xmlsnapshotenhanced");
                        foreach (DataTable dtTmpApplicationForSnapshot in ldsApplicationSnapshot.Tables)
                        {
                            if (dtTmpApplicationForSnapshot.TableName.ToLower() == "applications")
                            {
                                ltApplicationTableForSnapshot = dtTmpApplicationForSnapshot.Copy();
                            }
                        }

                        lsbReturn.AppendLine(robottaskGetHTMLSnapshotsContent(ltApplicationTableForSnapshot, lsClientId, lsDeployId, "", "applications", "", 0, lsLanguage, lsApplicationPath, lsMapPath));
                    }

                    

                    break;
                case "%snapshotnetwork%":

                    if (System.IO.File.Exists(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + lsDeployId + ".xmlsnapshotenhanced"))
                    {

                        // Only the "network" table is shown.
                        DataTable ltNetworkTableForSnapshot = new System.Data.DataTable();
                        DataSet ldsNetworkSnapshot = new DataSet();
                        ldsNetworkSnapshot.ReadXml(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + lsDeployId + ".xmlsnapshotenhanced");
                        foreach (DataTable dtTmpNetworkForSnapshot in ldsNetworkSnapshot.Tables)
                        {
                            if (dtTmpNetworkForSnapshot.TableName.ToLower() == "network")
                            {
                                ltNetworkTableForSnapshot = dtTmpNetworkForSnapshot.Copy();
                            }
                        }

                        lsbReturn.AppendLine(robottaskGetHTMLSnapshotsContent(ltNetworkTableForSnapshot, lsClientId, lsDeployId, "", "network", "", 0, lsLanguage, lsApplicationPath, lsMapPath));
                    }


                    break;

                case "%snapshoteventvwr%":

                    if (System.IO.File.Exists(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + lsDeployId + ".xmlsnapshotenhanced"))
                    {

                        // Only the "eventvwr" table is read from the snapshot.
                        DataTable ltEventTableForSnapshot = new System.Data.DataTable();
                        DataSet ldsEventSnapshot = new DataSet();
                        ldsEventSnapshot.ReadXml(lsMapPath + "\\cluebizdata\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + lsDeployId + ".xmlsnapshotenhanced");
                        foreach (DataTable dtTmpEventForSnapshot in ldsEventSnapshot.Tables)
                        {
                            if (dtTmpEventForSnapshot.TableName.ToLower() == "eventvwr")
                            {
                                ltEventTableForSnapshot = dtTmpEventForSnapshot.Copy();
                            }
                        }

                        lsbReturn.AppendLine(robottaskGetHTMLSnapshotsContent(ltEventTableForSnapshot, lsClientId, lsDeployId, "", "network", "", 0, lsLanguage, lsApplicationPath, lsMapPath));
                    }


                    break;

                case "%xmldocu%":
                    string lsXDoc = "";
                    try
                    {
                        // The XSL documentation for the deploy id; any exception leaves an empty
                        // string, so the page shows nothing for this token.
                        lsXDoc = documentationGetXSLDoc(lsDeployId, lsConnectionString, lsLanguage, lsMapPath, "");
                    }
                    catch
                    {

                    }
                    lsbReturn.AppendLine(lsXDoc);

                    break;

                case "%testchk%":



                    // Test results are read from the enhanced snapshot of the resolved deploy id.
                    string lsResult = lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\installrobotsnapshot\\" + lsDeployId + ".xmlsnapshotenhanced";
                    DataTable ltTest = robotreportGetDataTestResult(lsClientId, lsDeployId, lsResult, "", lsConnectionString, lbPrinterFriendly, lsLanguage, lsApplicationPath, lsMapPath);

                    lsbReturn.AppendLine(robotreportGetHTMLTestResult(ltTest, lsClientId, lsDeployId, false, lbPrinterFriendly, lsLanguage, lsApplicationPath, lsMapPath));

                    break;

                case "%formhub%":
                    // Shown only for this shop role or the global role, compared exactly as
                    // stored; other users get nothing. The template list feeds the form data
                    // query.
                    if (lsShopRoleId == "a753c113-4eef-4f7e-bd55-1922f8ab91a9" || lsGlobalRoleId == "4918a016-d369-4375-ab13-1c5d0e4a8bc4")
                    {
                        DataTable ltFormHubTemplates = documentationGetDataFormHubTemplate(lsClientId, lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath);
                        DataTable ltFormHub = documentationGetDataFormHub(lsOrderId, ltFormHubTemplates, lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath);

                        lsbReturn.AppendLine(documentationGetHTMLFormHub(ltFormHub, lsClientId, lsOrderId, lsUserId, lsLanguage, lsApplicationPath, lsMapPath));
                    }

                    break;

                case "%uathead%":
                    // The UAT header is keyed on the ticket id.
                    DataTable ltUatHead = uatGetDataHeader(lsClientId, lsTicketId, lsLanguage, lsConnectionString, lsApplicationPath, lsMapPath);

                    lsbReturn.AppendLine(uatGetHTMLHeader(ltUatHead, lsClientId, lsLanguage, lsApplicationPath, lsMapPath));
                    break;

                case "%verdict%":

                    // This overload takes the ticket id and the legacy mode value; the
                    // role-specific verdict branches below take the order id and a role name
                    // instead.
                    lsbReturn.AppendLine(documentationGetHTMLVerdict(lsClientId, lsUserId, lsTicketId, lsConnectionString, lsLegacyMode, lsLanguage, false, lsApplicationPath, lsMapPath));
                    break;

                case "%verdictengineer%":
                    // The role string selects which verdict section is rendered for the order.
                    lsbReturn.AppendLine(documentationGetHTMLVerdict(lsClientId, lsOrderId, lsUserId, "engineer", lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath));
                    break;

                case "%verdictdeployer%":
                    lsbReturn.AppendLine(documentationGetHTMLVerdict(lsClientId, lsOrderId, lsUserId, "deployer", lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath));
                    break;

                case "%verdictleadtester%":
                    lsbReturn.AppendLine(documentationGetHTMLVerdict(lsClientId, lsOrderId, lsUserId, "leadtester", lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath));
                    break;

                case "%verdictapplicationowner%":
                    lsbReturn.AppendLine(documentationGetHTMLVerdict(lsClientId, lsOrderId, lsUserId, "applicationowner", lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath));
                    break;

                case "%verdictsecurityteam%":
                    lsbReturn.AppendLine(documentationGetHTMLVerdict(lsClientId, lsOrderId, lsUserId, "securityteam", lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath));
                    break;

                case "%applocker%":
                    writeToLogFile("now getdataapplocker [" + lsDeployId + "]", ClueLogLevel._2_INFO);
                    // AppLocker data is read for the resolved deploy id.
                    DataTable ltAppLocker = robotreportGetDataAppLocker(lsClientId, lsDeployId, lsLanguage, lsConnectionString, lsApplicationPath, lsMapPath);
                    lsbReturn.AppendLine(robotreportGetHTMLAppLocker(ltAppLocker, lsDeployId, lbPrinterFriendly, lsLanguage, lsApplicationPath, lsMapPath));

                    break;

                case "%genfields%":
                    // Always loads order-type questions, whatever lsType is, and renders them
                    // under a fixed form name with the role order and read-only flag.
                    DataTable ltGenFields = documentationGetDataQuestionList("order", lsOrderId, "", lsClientId, "", lsLanguage, lsConnectionString, lsApplicationPath, lsMapPath);
                    writeToLogFile("now gethtmlquestionlist gen with clientid " + lsClientId, ClueLogLevel._2_INFO);
                    lsbReturn.AppendLine(documentationGetHTMLQuestionList("order", ltGenFields, "", lsClientId, lsOrderId, lsTestId, "Installationsformular", "", lsUserId, liClientGroupRoleOrder, lbForceReadOnly, lsConnectionString, lsLanguage, 0, false,true, ref ltObkClientsMeta,  lsApplicationPath, lsMapPath));
                    break;
                case "%orderlogo%":
                    // The order logo is rendered for the order and user.
                    lsbReturn.AppendLine(documentationGetHTMLOrderLogo(lsClientId, lsOrderId, lsUserId, lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath));
                    break;
                case "%screenrec%":
                    // Uses the legacy mode value read from cus_pe_general.
                    lsbReturn.AppendLine(documentationGetHTMLVideoEdit(lsClientId, lsUserId, lsOrderId, lsLegacyMode, lsLanguage, false, lsApplicationPath, lsMapPath));
                    break;
                case "%pdfviewer%":
                    // The PDF viewer is rendered for the order.
                    lsbReturn.AppendLine(documentationGetHTMLPDFViewer(lsClientId, lsOrderId, lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath));
                    break;

                case "%prereq%":
                    // Prerequisites are keyed on the resolved deploy id.
                    DataTable ltPrereqs = documentationGetDataPrereqs(lsDeployId, lsClientId, lsLanguage, lsConnectionString, lsApplicationPath, lsMapPath);
                    lsbReturn.AppendLine(documentationGetHTMLPrereqs(ltPrereqs, lsLanguage, lsApplicationPath, lsMapPath));
                    break;

                case "%log%":
                    // History of the order together with the client meta, queried here again for
                    // this branch.
                    DataTable ltHistory = documentationGetDataHistory(lsOrderId, lsClientId, true, lsLanguage, lsConnectionString, lsApplicationPath, lsMapPath);
                    DataTable ltHistoryMeta = loDB.GetDataTable("SELECT * FROM [obk_Clients_Meta] WHERE [client_id]='" + sqlLiteral(lsClientId) + "'", true);
                    lsbReturn.AppendLine(documentationGetHTMLHistory(ltHistory, ltHistoryMeta, lsClientId, lsOrderId, lsUserId, lsLanguage, true, 0, false, lsApplicationPath, lsMapPath));
                    break;

                default:
                    // Any token not matched above is treated as a custom field group name.
                    writeToLogFile("this is default", ClueLogLevel._2_INFO);

                    // When read-only, output is wrapped with the HTML-encoded token as a heading
                    // and an enclosing table; editable output is appended without that wrapper.
                    if(lbForceReadOnly)
                    {
                        lsbReturn.AppendLine("<h2>" + System.Net.WebUtility.HtmlEncode(lsGroupType) + "</h2>");

                        lsbReturn.AppendLine("<table style='width: 100%;'>");
                    }



                    // Questions for lsType, keyed on order, test, client and item ids.
                    DataTable ltQuestions = documentationGetDataQuestionList(lsType, lsOrderId, lsTestId, lsClientId, lsItemId, lsLanguage, lsConnectionString, lsApplicationPath, lsMapPath);

                    writeToLogFile("this is default datatable is " + ltQuestions.Rows.Count, ClueLogLevel._2_INFO);

                    // Only rows whose iRealVisibility is not 0 are rendered, sorted ascending by
                    // iOrder.
                    foreach (DataRow drQuestions in ltQuestions.Select("iRealVisibility<>0", "iOrder ASC"))
                    {
                        string lsCon = "";
                        // sCondition is optional; a missing column leaves the condition empty.
                        try
                        {
                            lsCon = drQuestions["sCondition"].ToString();
                        }
                        catch
                        {

                        }


                        // An empty lsType falls back to "order".
                        string lsTmpType = "order";
                        if (lsType != "")
                        {
                            lsTmpType = lsType;
                        }

                        writeToLogFile("customfieldgetline " + drQuestions["sname"].ToString(), ClueLogLevel._2_INFO);
                       
                        string lsTmpLine = "";
                        // Any exception leaves the line empty, so the field is skipped and the
                        // shading is not toggled.
                        try
                        {
                            lsTmpLine = customFieldGetLine(drQuestions, lsTmpType, lsBackgroundColor, false, lsClientId, lsUserId, lsOrderId, lsTestId, lsCustomerName, lsProviderName, lsReceiverName, lsGlobalRoleId, lsShopRoleId, lsTempleRoleId, lsGlobalLicenseId, false, lbForceReadOnly, lsCon, "", lsLanguage, ref ltGroups, ref ltClientMenu, ref ltObkClientsMeta, ref loDB, lsApplicationPath, lsMapPath);
                        }
                        catch
                        {

                        }
                        
                        // Shading toggles only after a line with output. Example: with three rows
                        // where the second yields nothing, row one is white, and rows two and
                        // three are both called with grey.
                        if (lsTmpLine != "")
                        {
                            if (lsBackgroundColor == "#eeeeee")
                            {
                                lsBackgroundColor = "#ffffff";
                            }
                            else
                            {
                                lsBackgroundColor = "#eeeeee";
                            }

                        }


                        lsbReturn.Append(lsTmpLine);



                    }

                    // Closes the wrapper opened before the loop; it depends on the same flag,
                    // which does not change in between.
                    if (lbForceReadOnly)
                    {
                        lsbReturn.AppendLine("</table>");
                        lsbReturn.AppendLine("<br />");
                    }

                    writeToLogFile("ending default", ClueLogLevel._2_INFO);

                    break;
            }

            // Closes the connection opened at the start before returning the built HTML.
            loDB.Connected = false;
            loDB = null;
            writeToLogFile("returning", ClueLogLevel._2_INFO);
            return lsbReturn.ToString();

        }

        /// <summary>
        /// Builds the argument for uploadfileclick: an object is serialized to JSON, then wrapped
        /// as a JSON string literal, then HTML-encoded for the single-quoted onclick attribute.
        /// </summary>
        private static string uploadClickArgument(string lsClientId, string lsOrderId, string lsExtensions, string lsLanguage)
        {
            string lsJson = JsonConvert.SerializeObject(new { clientid = lsClientId, orderid = lsOrderId, source = "install", extensions = lsExtensions, language = lsLanguage });
            // Example: clientid "c1" gives JSON {"clientid":"c1",...}. JsonConvert.ToString turns
            // this into "{\"clientid\":\"c1\",...}", and HtmlEncode turns the quotes into &quot;
            // and any single quote into &#39;. The browser decodes the entities back, so the
            // handler receives the JSON text as a string argument.
            return System.Net.WebUtility.HtmlEncode(JsonConvert.ToString(lsJson));
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside a quoted SQL literal, e.g. O'Brien
        /// becomes O''Brien. A null value becomes an empty string, so the query then filters on ''.
        /// </summary>
        private static string sqlLiteral(string lsValue)
        {
            if (lsValue == null)
            {
                return "";
            }
            return lsValue.Replace("'", "''");
        }
        #endregion
    }
}
