/*
 * Builds DataTables and out-values for the web UI from client data: role and license lookups, a
 * reservation list with generated HTML link and delete-button cells, choice lists for order types,
 * package workflows, lead filters and status filters, evaluation of custom-field conditions, and
 * name lists for a mail template matrix. Most list builders follow one pattern: they try to load a
 * translation table from content\menu.xml under the mapped path, open a clsDB connection where
 * needed to read the client's obk_Clients_Meta rows, and then append fixed entries. A meta row can
 * rename each entry, and an exclusion meta value can suppress it.
 * mailtemplateGetMatrixContentTable sits on top and reuses orderPackageWorkflowItemsGetData and
 * other item getters to produce plain name lists. Each method opens and closes its own connection
 * and keeps its state in locals, so calls do not depend on one another.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Fills the role and license out-parameters for one user and client from tables the caller
        /// already loaded, without querying anything. Shop, deliveries and robot roles are reset to
        /// empty and then taken from the last matching row. Duplicate rows therefore resolve to
        /// whichever row Select returns last. The three license ids are never reset: if no code row
        /// matches, they keep whatever value the caller passed in.
        /// </summary>
        public static void getRolesAndLicensesFromDB(string lsClientId, string lsUserId, DataTable loClientsRelationTable, DataTable loClientsRelationTableAD, DataTable loCodeTable, DataSet loPermissions, ref string lsGlobalRoleId, ref string lsShopRoleId, ref string lsDeliveriesRoleId, ref string lsRobotRoleId, ref string lsShopLicenseId, ref string lsDeliveriesLicenseId, ref string lsRobotLicenseId)
        {
            lsGlobalRoleId = "";
            // Any number of rows for the user may match. The fixed id only needs to appear once,
            // and later rows without it do not clear it.
            foreach (DataRow loDR in loClientsRelationTable.Select("user_id='" + lsUserId + "'"))
            {
                // The id compared here is the same string assigned below, so lsGlobalRoleId ends
                // up either empty or exactly that id.
                if (loDR["role_id"].ToString() == "4918a016-d369-4375-ab13-1c5d0e4a8bc4")
                {
                    lsGlobalRoleId = "4918a016-d369-4375-ab13-1c5d0e4a8bc4";
                }
            }
            lsShopRoleId = "";
            lsDeliveriesRoleId = "";
            lsRobotRoleId = "";
            // Only rows for this exact user and client pair count here, unlike the user-wide scan
            // above. Example: two matching rows with shop roles A then B leave lsShopRoleId as B.
            foreach (DataRow loDR in loClientsRelationTable.Select("user_id='" + lsUserId + "' and client_id='" + lsClientId + "'"))
            {
                lsShopRoleId = loDR["shoprole_id"].ToString();
                lsDeliveriesRoleId = loDR["deliveriesrole_id"].ToString();
                lsRobotRoleId = loDR["tracesrole_id"].ToString();
            }
            // The second relation table is read after the first, so a matching row here overrides
            // all three roles from the first table. With no match, the first table's values stay.
            // The robot role is read from the tracesrole_id column in both tables.
            foreach (DataRow loDR in loClientsRelationTableAD.Select("user_id='" + lsUserId + "' and client_id='" + lsClientId + "'"))
            {
                lsShopRoleId = loDR["shoprole_id"].ToString();
                lsDeliveriesRoleId = loDR["deliveriesrole_id"].ToString();
                lsRobotRoleId = loDR["tracesrole_id"].ToString();
            }

            // Code rows are matched by client only. sname is lowercased before comparing, so
            // LicenseShop and licenseshop both match, and each license id takes the svalue of the
            // last matching row.
            foreach (DataRow loDR in loCodeTable.Select("client_id='" + lsClientId + "'"))
            {
                if (loDR["sname"].ToString().ToLower() == "licenseshop")
                {
                    lsShopLicenseId = loDR["svalue"].ToString();
                }
                if (loDR["sname"].ToString().ToLower() == "licensedeliveries")
                {
                    lsDeliveriesLicenseId = loDR["svalue"].ToString();
                }
                if (loDR["sname"].ToString().ToLower() == "licenserobot")
                {
                    lsRobotLicenseId = loDR["svalue"].ToString();
                }
            }
        }

        private static string encodeOnclickJsonValue(string lsValue)
        {
            var loBuilder = new StringBuilder();
            foreach (char lcChar in lsValue ?? "")
            {
                // The lcChar < 128 test is needed because char.IsLetterOrDigit also accepts
                // letters and digits from other scripts, which would otherwise pass through
                // unescaped.
                if ((lcChar < 128 && char.IsLetterOrDigit(lcChar)) || lcChar == '-' || lcChar == '_' || lcChar == '.')
                {
                    loBuilder.Append(lcChar);
                }
                else
                {
                    loBuilder.Append("\\\\u").Append(((int)lcChar).ToString("x4"));
                }
            }
            return loBuilder.ToString();
        }

        /// <summary>
        /// Loads a client's robot reservations through clsReport, adds display helpers to each row,
        /// then returns a sorted copy. The report table must already contain shelper_to,
        /// scheduledtime, ticketid, scheduleddate and shelper_pc, because they are written or
        /// sorted on without being added here. lsFilter equal to active drops past rows; any other
        /// value keeps all rows.
        /// </summary>
        public static System.Data.DataTable ticketGetDataReservationItems(string lsClientId, String lsFilter, string lsLanguage, string lsConnectionString)
        {
            DataTable loReservationTable = new DataTable();

            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;
            // Dirty reads are enabled only for the report call. The level is switched back to read
            // committed before the connection is closed, so the session setting does not outlive
            // this read.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            clsReport loReport = new clsReport("");
            loReservationTable = loReport.GetRobotReservation(lsClientId, ref loDB);
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;

            // The two HTML columns are added after the query because the report does not supply
            // them. shelper_to, by contrast, is only assigned and so must come from the report.
            loReservationTable.Columns.Add("simage_ticket", typeof(string));
            loReservationTable.Columns.Add("shelper_deletebutton", typeof(string));
            // Every row gets the label and both HTML cells before any filtering, so the values
            // computed here are carried into the copied rows.
            foreach (DataRow loDR in loReservationTable.Rows)
            {
                // shelper_to is cleared first, so scheduledtime values other than 0 and 1 end up
                // with an empty label instead of the report's own value.
                loDR["shelper_to"] = "";
                if (loDR["scheduledtime"].ToString() == "0")
                {
                    loDR["shelper_to"] = "Vormittag";
                }
                if (loDR["scheduledtime"].ToString() == "1")
                {
                    loDR["shelper_to"] = "Nachmittag";
                }
                // The ticket id is escaped with Uri.EscapeDataString before going into the link's
                // query string, so characters such as & or spaces cannot split the query.
                loDR["simage_ticket"] = "<a href=\"/fragments2/fragments/installrobot/uat?ticket_id=" + Uri.EscapeDataString(loDR["ticketid"].ToString()) + "\"><img src=\"/fragments2/content/images/report_orange_success.svg\" /></a>";
                var lsHelper1 = new StringBuilder();
                // The onclick passes one JavaScript string holding JSON with clientid, ticketid
                // and language. Each \\\" in the C# source becomes \" in the HTML, which the
                // JavaScript string turns into a plain quote. Every value goes through
                // encodeOnclickJsonValue, so a quote or apostrophe inside it cannot end the
                // attribute, the string or the JSON early.
                lsHelper1.AppendLine("   <div style='cursor: pointer;' onmouseover='' onclick='robotreservationdeleteclick(event,\"{\\\"clientid\\\":\\\"" + encodeOnclickJsonValue(lsClientId) + "\\\",\\\"ticketid\\\":\\\"" + encodeOnclickJsonValue(loDR["ticketid"].ToString()) + "\\\",\\\"language\\\":\\\"" + encodeOnclickJsonValue(lsLanguage) + "\\\"}\")' > ");
                lsHelper1.AppendLine("      <img src=\"/fragments2/content/images/trash.svg\" />");
                lsHelper1.AppendLine("   </div>");
                loDR["shelper_deletebutton"] = lsHelper1.ToString();
            }
            // Clone copies only the schema, including the two added columns, so rows are copied
            // into it one by one below.
            DataTable loHelper1 = loReservationTable.Clone(); ;
            // An empty filter selects every row. The sort string orders rows by scheduled date and
            // then by shelper_pc, and this becomes the order of the returned table.
            foreach (DataRow loDR in loReservationTable.Select("", "scheduleddate ASC, shelper_pc ASC"))
            {
                bool lbFill = true;
                // An unparsable or empty scheduleddate keeps this fallback, which lies in the
                // past. Such rows are dropped under the active filter and kept otherwise.
                DateTime ldtScheduledDate = Convert.ToDateTime("2000-01-01T00:00:00");
                try
                {
                    ldtScheduledDate = Convert.ToDateTime(loDR["scheduleddate"].ToString());
                }
                catch
                {

                }
                if (lsFilter == "active")
                {
                    // The comparison uses the local current time including the time of day.
                    // Example: a reservation dated today at midnight counts as past, and is
                    // dropped, once the day has started.
                    if (ldtScheduledDate < DateTime.Now)
                    {
                        lbFill = false;
                    }
                }
                if (lbFill)
                {
                    DataRow loFillRow = loHelper1.NewRow();
                    // Copying goes column by column by name. The try swallows any assignment that
                    // fails, leaving that cell unset in the copied row.
                    foreach (DataColumn loDC in loReservationTable.Columns)
                    {
                        try
                        {
                            loFillRow[loDC.ColumnName] = loDR[loDC.ColumnName];
                        }
                        catch { }
                    }
                    loHelper1.Rows.Add(loFillRow);
                }
            }
            // The returned table is the filtered, sorted copy, not the report table itself.
            return loHelper1;
        }

        /// <summary>
        /// Builds the order type choice list for a client: six fixed entries in a fixed order, each
        /// with a name, value and image path. An entry is left out when the client's exclordertype
        /// meta value contains that entry's value. Its name is replaced when a meta row's sname
        /// equals the value.
        /// </summary>
        public static DataTable orderTypeItemsGetData(string lsClientId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loMenuTable = new DataTable();
            // The file is read only when it exists. Any read failure, including a file with fewer
            // than two tables, is swallowed and leaves an empty translation table.
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loHelpDataSet = new DataSet();
                    loHelpDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // The second table of the XML data set is copied, so the result is detached
                    // from the temporary data set.
                    loMenuTable = loHelpDataSet.Tables[1].Copy();
                }
                catch { }
            }

            clsDB loDB = new clsDB("")
            {
                ConnectionString = lsConnectionString,
                TimeOut = 1800,
            };
            loDB.Connected = true;
            // Single quotes in the client id are doubled inside the literal, and a null id is sent
            // as an empty string.
            DataTable loShopTable = loDB.GetDataTable("SELECT * FROM obk_Clients_Meta where [client_id]='" + (lsClientId ?? "").Replace("'", "''") + "'", true);
            loDB.Connected = false;
            string lsExceptionOrderType = "";
            // If several exclordertype rows exist, the last one wins. With none, the exclusion
            // string stays empty and no entry is excluded, because an empty string contains no
            // non-empty value.
            foreach (DataRow loDR in loShopTable.Select("sname='exclordertype'"))
            {
                lsExceptionOrderType = loDR["svalue"].ToString();
            }
            writeToLogFile("clientidx is " + lsClientId, WelraNex.ClueLogLevel._2_INFO);
            // Only whether the connection string is empty is logged, not its content.
            writeToLogFile("connectinstringx is " + (string.IsNullOrEmpty(lsConnectionString) ? "empty" : "set"), WelraNex.ClueLogLevel._2_INFO);
            DataTable loReturnTable = new DataTable();
            loReturnTable.Columns.Add("name", typeof(string));
            loReturnTable.Columns.Add("value", typeof(string));
            loReturnTable.Columns.Add("image", typeof(string));

            // Each block below follows the same steps. It creates a detached row with a default
            // name, value and image, lets a meta row named after the value override the name, and
            // adds the row only if the exclusion string does not contain the value. A row that is
            // never added is simply discarded.
            DataRow loRowHelper1 = loReturnTable.NewRow();
            loRowHelper1["name"] = "Individual";
            loRowHelper1["value"] = "ordertypeindividualpackage";
            loRowHelper1["image"] = "/fragments2/content/images/standard.svg";
            try
            {
                // The meta column is read as sValue. DataRow lookup by name falls back to a
                // case-insensitive match, so this reaches the svalue column read above.
                foreach (DataRow loDR in loShopTable.Select("sname='" + loRowHelper1["value"].ToString() + "'"))
                {
                    loRowHelper1["name"] = loDR["sValue"].ToString();
                }
            }
            catch (Exception ex)
            {
                writeToLogFile("error: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
            }
            bool lbAdd = true;
            // This is a substring test on the whole exclusion value, with no separator parsing.
            // Example: exclordertype set to ordertypeshop;ordertypeprepaid excludes Shop and
            // Prepaid and keeps the other four entries.
            if (lsExceptionOrderType.Contains(loRowHelper1["value"].ToString()))
            {
                lbAdd = false;
            }
            if (lbAdd)
            {
                loReturnTable.Rows.Add(loRowHelper1);
            }

            // Reassigning the variable starts a fresh row. The previous row is already in the
            // table or has been discarded.
            loRowHelper1 = loReturnTable.NewRow();
            loRowHelper1["name"] = "Individual Root Based";
            loRowHelper1["value"] = "ordertypeindividualrootbased";
            loRowHelper1["image"] = "/fragments2/content/images/subscription.svg";
            try
            {
                foreach (DataRow loDR in loShopTable.Select("sname='" + loRowHelper1["value"].ToString() + "'"))
                {
                    loRowHelper1["name"] = loDR["sValue"].ToString();
                }
            }
            catch (Exception ex)
            {
                writeToLogFile("error: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
            }
            lbAdd = true;
            if (lsExceptionOrderType.Contains(loRowHelper1["value"].ToString()))
            {
                lbAdd = false;
            }
            if (lbAdd)
            {
                loReturnTable.Rows.Add(loRowHelper1);
            }

            loRowHelper1 = loReturnTable.NewRow();
            loRowHelper1["name"] = "4 Yearly Updates";
            loRowHelper1["value"] = "ordertypeindividualyearly";
            loRowHelper1["image"] = "/fragments2/content/images/subscription.svg";
            try
            {
                foreach (DataRow loDR in loShopTable.Select("sname='" + loRowHelper1["value"].ToString() + "'"))
                {
                    loRowHelper1["name"] = loDR["sValue"].ToString();
                }
            }
            catch (Exception ex)
            {
                writeToLogFile("error: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
            }
            lbAdd = true;
            if (lsExceptionOrderType.Contains(loRowHelper1["value"].ToString()))
            {
                lbAdd = false;
            }
            if (lbAdd)
            {
                loReturnTable.Rows.Add(loRowHelper1);
            }

            loRowHelper1 = loReturnTable.NewRow();
            loRowHelper1["name"] = "Evergreen Template";
            loRowHelper1["value"] = "ordertyperoottemplate";
            loRowHelper1["image"] = "/fragments2/content/images/subscription.svg";
            try
            {
                foreach (DataRow loDR in loShopTable.Select("sname='" + loRowHelper1["value"].ToString() + "'"))
                {
                    loRowHelper1["name"] = loDR["sValue"].ToString();
                }
            }
            catch (Exception ex)
            {
                writeToLogFile("error: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
            }
            lbAdd = true;
            if (lsExceptionOrderType.Contains(loRowHelper1["value"].ToString()))
            {
                lbAdd = false;
            }
            if (lbAdd)
            {
                loReturnTable.Rows.Add(loRowHelper1);
            }

            // Prepaid and Shop come last. The sequence of these blocks is the order the caller
            // receives.
            loRowHelper1 = loReturnTable.NewRow();
            loRowHelper1["name"] = "Prepaid";
            loRowHelper1["value"] = "ordertypeprepaid";
            loRowHelper1["image"] = "/fragments2/content/images/prepaid.svg";

            try
            {
                foreach (DataRow loDR in loShopTable.Select("sname='" + loRowHelper1["value"].ToString() + "'"))
                {
                    loRowHelper1["name"] = loDR["sValue"].ToString();
                }
            }
            catch (Exception ex)
            {
                writeToLogFile("error: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
            }

            lbAdd = true;
            if (lsExceptionOrderType.Contains(loRowHelper1["value"].ToString()))
            {
                lbAdd = false;
            }
            if (lbAdd)
            {
                loReturnTable.Rows.Add(loRowHelper1);
            }
            writeToLogFile("connectinstringx is done", WelraNex.ClueLogLevel._2_INFO);

            loRowHelper1 = loReturnTable.NewRow();
            loRowHelper1["name"] = "Shop";
            loRowHelper1["value"] = "ordertypeshop";
            loRowHelper1["image"] = "/fragments2/content/images/basket.svg";
            try
            {
                foreach (DataRow loDR in loShopTable.Select("sname='" + loRowHelper1["value"].ToString() + "'"))
                {
                    loRowHelper1["name"] = loDR["sValue"].ToString();
                }
            }
            catch (Exception ex)
            {
                writeToLogFile("error: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
            }
            lbAdd = true;
            if (lsExceptionOrderType.Contains(loRowHelper1["value"].ToString()))
            {
                lbAdd = false;
            }
            if (lbAdd)
            {
                loReturnTable.Rows.Add(loRowHelper1);
            }

            writeToLogFile("connectinstringx is done", WelraNex.ClueLogLevel._2_INFO);
            return loReturnTable;
        }
        /// <summary>
        /// Builds the package workflow choice list the same way as the order type list. Default
        /// names here come from the menu.xml translations via clsString.TranslateItem, and
        /// exclusions come from the exclpackageworkflow meta value. At most five entries are
        /// produced: standard, express, emergency and two custom slots, and the custom slots get no
        /// img value. mailtemplateGetMatrixContentTable reuses this list for its workflow names.
        /// </summary>
        public static DataTable orderPackageWorkflowItemsGetData(string lsClientId, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loMenuTable = new DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loHelpDataSet = new DataSet();
                    loHelpDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenuTable = loHelpDataSet.Tables[1].Copy();
                }
                catch { }
            }

            DataTable loTable = new DataTable();
            loTable.Columns.Add("name", typeof(string));
            loTable.Columns.Add("value", typeof(string));
            loTable.Columns.Add("img", typeof(string));

            clsDB loDB = new clsDB("")
            {
                ConnectionString = lsConnectionString,
                TimeOut = 1800,

            };
            loDB.Connected = true;
            writeToLogFile("clientid is " + lsClientId, WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("connectinstring is " + (string.IsNullOrEmpty(lsConnectionString) ? "empty" : "set"), WelraNex.ClueLogLevel._2_INFO);
            // As in the reservation query, read uncommitted is set only around the metadata read
            // and reset before disconnecting.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            DataTable loShopTable = loDB.GetDataTable("SELECT * FROM obk_Clients_Meta where [client_id]='" + (lsClientId ?? "").Replace("'", "''") + "'", true);
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;

            writeToLogFile("loShopTable is " + loShopTable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("this is orderpackageworkflowitemsgetdata", WelraNex.ClueLogLevel._2_INFO);

            string lsExceptionOrderType = "";
            foreach (DataRow loDR in loShopTable.Select("sname='exclpackageworkflow'"))
            {
                lsExceptionOrderType = loDR["svalue"].ToString();
            }
            // The exclusion string is logged inside brackets, so an empty value is still visible
            // in the log.
            writeToLogFile("this is orderpackageworkflowitemsgetdata [" + lsExceptionOrderType + "]", WelraNex.ClueLogLevel._2_INFO);

            DataRow loRowVendorHelper;

            loRowVendorHelper = loTable.NewRow();
            loRowVendorHelper["value"] = "packageworkflowstandard";
            loRowVendorHelper["img"] = "/fragments2/content/images/standard.svg";
            // The translated default is set before the meta lookup, so a meta row whose sname
            // equals the value overrides the translation.
            loRowVendorHelper["name"] = clsString.TranslateItem("durationstandard", "global", lsLanguage, ref loMenuTable);
            try
            {
                foreach (DataRow loDR in loShopTable.Select("sname='" + loRowVendorHelper["value"].ToString() + "'"))
                {
                    loRowVendorHelper["name"] = loDR["sValue"].ToString();
                }
            }
            catch (Exception Ex)
            {
                writeToLogFile("error: " + Ex.Message, WelraNex.ClueLogLevel._2_INFO);
            }

            // The same substring rule as in the order type list decides whether this row is added.
            bool lbAdd = true;
            if (lsExceptionOrderType.Contains(loRowVendorHelper["value"].ToString()))
            {
                lbAdd = false;
            }
            if (lbAdd)
            {
                loTable.Rows.Add(loRowVendorHelper);
            }

            loRowVendorHelper = loTable.NewRow();
            loRowVendorHelper["value"] = "packageworkflowexpress";
            loRowVendorHelper["img"] = "/fragments2/content/images/express.svg";
            loRowVendorHelper["name"] = clsString.TranslateItem("durationexpress", "global", lsLanguage, ref loMenuTable);
            try
            {
                foreach (DataRow loDR in loShopTable.Select("sname='" + loRowVendorHelper["value"].ToString() + "'"))
                {
                    loRowVendorHelper["name"] = loDR["sValue"].ToString();
                }
            }
            catch (Exception Ex)
            {
                writeToLogFile("error: " + Ex.Message, WelraNex.ClueLogLevel._2_INFO);
            }
            lbAdd = true;
            if (lsExceptionOrderType.Contains(loRowVendorHelper["value"].ToString()))
            {
                lbAdd = false;
            }
            if (lbAdd)
            {
                loTable.Rows.Add(loRowVendorHelper);
            }

            loRowVendorHelper = loTable.NewRow();
            loRowVendorHelper["value"] = "packageworkflowemergency";
            loRowVendorHelper["img"] = "/fragments2/content/images/emergency.svg";
            loRowVendorHelper["name"] = clsString.TranslateItem("durationemergency", "global", lsLanguage, ref loMenuTable);
            try
            {
                foreach (DataRow loDR in loShopTable.Select("sname='" + loRowVendorHelper["value"].ToString() + "'"))
                {
                    loRowVendorHelper["name"] = loDR["sValue"].ToString();
                }
            }
            catch (Exception Ex)
            {
                writeToLogFile("error: " + Ex.Message, WelraNex.ClueLogLevel._2_INFO);
            }
            lbAdd = true;
            if (lsExceptionOrderType.Contains(loRowVendorHelper["value"].ToString()))
            {
                lbAdd = false;
            }
            if (lbAdd)
            {
                loTable.Rows.Add(loRowVendorHelper);
            }

            // The custom slots use their own value as the translation key and leave img unset. A
            // row whose name ends up empty is still returned here, but
            // mailtemplateGetMatrixContentTable skips it.
            loRowVendorHelper = loTable.NewRow();
            loRowVendorHelper["value"] = "packageworkflowcustom0";
            loRowVendorHelper["name"] = clsString.TranslateItem("packageworkflowcustom0", "global", lsLanguage, ref loMenuTable);
            try
            {
                foreach (DataRow loDR in loShopTable.Select("sname='" + loRowVendorHelper["value"].ToString() + "'"))
                {
                    loRowVendorHelper["name"] = loDR["sValue"].ToString();
                }
            }
            catch (Exception ex)
            {
                writeToLogFile("error: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
            }

            lbAdd = true;
            if (lsExceptionOrderType.Contains(loRowVendorHelper["value"].ToString()))
            {
                lbAdd = false;
            }
            if (lbAdd)
            {
                loTable.Rows.Add(loRowVendorHelper);
            }

            loRowVendorHelper = loTable.NewRow();
            loRowVendorHelper["value"] = "packageworkflowcustom1";
            loRowVendorHelper["name"] = clsString.TranslateItem("packageworkflowcustom1", "global", lsLanguage, ref loMenuTable);
            try
            {
                foreach (DataRow loDR in loShopTable.Select("sname='" + loRowVendorHelper["value"].ToString() + "'"))
                {
                    loRowVendorHelper["name"] = loDR["sValue"].ToString();
                }
            }
            catch (Exception ex)
            {
                writeToLogFile("error: " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
            }

            lbAdd = true;
            if (lsExceptionOrderType.Contains(loRowVendorHelper["value"].ToString()))
            {
                lbAdd = false;
            }
            if (lbAdd)
            {
                loTable.Rows.Add(loRowVendorHelper);
            }
            writeToLogFile("this is orderpackageworkflowitemsgetdata, returning " + loTable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            return loTable;
        }
        /// <summary>
        /// Builds the three-row lead filter list: the provider first, then application and
        /// customer. The provider row's value is always the lowercased provider name, while its
        /// display name and image depend on whether an alternate name is given. lsProvidername must
        /// not be null, because ToLower is called on it in both branches.
        /// </summary>
        public static DataTable orderFilterLeadGetData(string lsProvidername, string lsProvidernamealternate, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loMenuTable = new DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loHelpDataSet = new DataSet();
                    loHelpDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenuTable = loHelpDataSet.Tables[1].Copy();
                }
                catch { }
            }

            DataTable loReturnTable = new DataTable();
            loReturnTable.Columns.Add("name", typeof(string));
            loReturnTable.Columns.Add("value", typeof(string));
            loReturnTable.Columns.Add("img", typeof(string));

            // A non-empty alternate name is shown instead of the provider name, with the generic
            // provider image. Example: provider Alpha with alternate Partner gives name Partner
            // and value alpha.
            if (lsProvidernamealternate != "")
            {
                DataRow loDataRow = loReturnTable.NewRow();
                loDataRow["name"] = lsProvidernamealternate;
                loDataRow["value"] = lsProvidername.ToLower();
                loDataRow["img"] = "/fragments2/content/images/role_provider.svg";
                loReturnTable.Rows.Add(loDataRow);
            }
            else
            {
                DataRow loDataRow = loReturnTable.NewRow();
                loDataRow["name"] = lsProvidername;
                loDataRow["value"] = lsProvidername.ToLower();
                // Without an alternate, the image file name is built from the provider name as
                // given, not lowercased. Example: Alpha gives role_Alpha.svg.
                loDataRow["img"] = "/fragments2/content/images/role_" + lsProvidername + ".svg";
                loReturnTable.Rows.Add(loDataRow);
            }

            DataRow loDataRow1 = loReturnTable.NewRow();
            // The owner row's display name is translated, but its value is the fixed string
            // application.
            loDataRow1["name"] = clsString.TranslateItem("owner", "global", lsLanguage, ref loMenuTable);
            loDataRow1["value"] = "application";
            loDataRow1["img"] = "/fragments2/content/images/role_application.svg";
            loReturnTable.Rows.Add(loDataRow1);

            DataRow loDataRow2 = loReturnTable.NewRow();
            loDataRow2["name"] = clsString.TranslateItem("customer", "global", lsLanguage, ref loMenuTable);
            loDataRow2["value"] = "customer";
            loDataRow2["img"] = "/fragments2/content/images/role_customer.svg";
            loReturnTable.Rows.Add(loDataRow2);
            return loReturnTable;
        }
        /// <summary>
        /// Turns an order status table into a name, value and color list for a filter control. The
        /// input must have shelper_status, orderstatus_id, color, isHidden and iOrder columns. Only
        /// the order of the input rows after filtering and sorting decides the output order.
        /// </summary>
        public static System.Data.DataTable orderFilterStatusGetData(System.Data.DataTable loOrderStatusTable, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loMenuTable = new DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loHelpDataSet = new DataSet();
                    loHelpDataSet.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loMenuTable = loHelpDataSet.Tables[1].Copy();
                }
                catch { }
            }
            DataTable loReturnTable = new DataTable();
            loReturnTable.Columns.Add("name", typeof(string));
            loReturnTable.Columns.Add("value", typeof(string));
            loReturnTable.Columns.Add("color", typeof(string));
            string lsName = "";
            string lsValue = "";
            // Only rows whose isHidden compares equal to 'false' are kept, so rows with any other
            // value, including null, are excluded. The kept rows are sorted by iOrder ascending.
            foreach (DataRow loDR in loOrderStatusTable.Select("isHidden='false'", "iOrder ASC"))
            {
                writeToLogFile("orderfilterstatusgetdata list", WelraNex.ClueLogLevel._2_INFO);
                // Every column of every visible row is written to the log before mapping, so log
                // volume grows with rows times columns.
                foreach (DataColumn loDC in loOrderStatusTable.Columns)
                {
                    writeToLogFile(loDC.ColumnName + "=" + loDR[loDC.ColumnName].ToString(), WelraNex.ClueLogLevel._2_INFO);
                }

                lsName = "";
                lsValue = "";
                DataRow loDataRow1 = loReturnTable.NewRow();
                // shelper_status becomes the display name and orderstatus_id the value. Color is
                // copied unchanged.
                lsName = loDR["shelper_status"].ToString();
                lsValue = loDR["orderstatus_id"].ToString();
                string lsColor = loDR["color"].ToString();
                loDataRow1["name"] = lsName;
                loDataRow1["value"] = lsValue;
                loDataRow1["color"] = lsColor;
                loReturnTable.Rows.Add(loDataRow1);
            }
            return loReturnTable;
        }
        /// <summary>
        /// Evaluates a list of conditions against custom field contents and returns one boolean.
        /// Each condition row supplies fieldid, fieldcondition (eq, ne, contains or notcontains)
        /// and fieldvalue, and every comparison lowercases both sides. eq, contains and notcontains
        /// can only switch the result to true, while ne assigns it outright, so a later ne
        /// overrides earlier conditions. Example: a matching eq followed by an ne whose value
        /// equals the stored content returns false. An empty condition table returns false.
        /// </summary>
        public static bool getConditionResult(DataTable loConditionTable, DataTable loCustomFieldTable, DataTable loCustomFieldContentTable, DataTable loRobotTestCustomFieldContent)
        {
            bool lbConditionValid = false;
            // Row counts are logged up front, so all four tables must be non-null even when a
            // given condition does not use them.
            writeToLogFile("getconditionresult loCustomFieldTable " + loCustomFieldTable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("getconditionresult loCustomFieldContentTable " + loCustomFieldContentTable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("getconditionresult loRobotTestCustomFieldContent " + loRobotTestCustomFieldContent.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("getconditionresult loConditionTable " + loConditionTable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);

            // lsHelper1 holds the custom field id used for the content lookups. It starts as the
            // condition's own fieldid on each iteration.
            string lsHelper1 = "";

            foreach (DataRow loDRCondition in loConditionTable.Rows)
            {
                writeToLogFile("checking condition field x " + loDRCondition["fieldid"].ToString() + " " + loDRCondition["fieldcondition"].ToString() + " " + loDRCondition["fieldvalue"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                var lsFieldID = "";
                string lsType = "";
                lsHelper1 = loDRCondition["fieldid"].ToString();

                // This loop only logs each custom field row with all its columns, once per
                // condition, and does not affect the result.
                foreach (DataRow loDR in loCustomFieldTable.Select())
                {
                    string lsString = "";
                    foreach (DataColumn loDC in loCustomFieldTable.Columns)
                    {
                        lsString = lsString + "[" + loDC.ColumnName + "]=[" + loDR[loDC.ColumnName].ToString() + "] ";
                    }
                    writeToLogFile(lsString, WelraNex.ClueLogLevel._2_INFO);
                }
                // If Select fails, for example because a needed column is absent, the error is
                // logged and the content lookups fall back to the raw fieldid.
                try
                {
                    foreach (DataRow loDRCustomField in loCustomFieldTable.Select("customfield_id='" + loDRCondition["fieldid"].ToString() + "'"))
                    {
                        writeToLogFile("checking condition found field " + loDRCustomField["customfield_id"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                        lsType = loDRCustomField["stype"].ToString();
                        // When customFieldGetFieldIdBasedOnFieldType returns a non-empty id for
                        // the field's type, that id replaces the fieldid for the lookups below. An
                        // empty return keeps the fieldid. lsType keeps the type of the last
                        // matching field.
                        if (customFieldGetFieldIdBasedOnFieldType(lsType) != "")
                        {
                            lsHelper1 = customFieldGetFieldIdBasedOnFieldType(lsType);
                        }
                    }
                }
                catch (Exception ex)
                {
                    writeToLogFile("error: ex " + ex.Message, WelraNex.ClueLogLevel._2_INFO);
                }

                lsFieldID = "";
                lsFieldID = loDRCondition["fieldid"].ToString();
                writeToLogFile("type: " + lsType, WelraNex.ClueLogLevel._2_INFO);
                if (lsType == "ordertype" || lsType == "orderdur")
                {
                    foreach (DataRow loDR1 in loCustomFieldTable.Select("stype='" + lsType + "'"))
                    {
                        lsFieldID = loDR1["customfield_id"].ToString();
                        writeToLogFile("now fieldid is " + lsFieldID + " based on fieldtype", WelraNex.ClueLogLevel._2_INFO);
                    }
                }

                switch (loDRCondition["fieldcondition"].ToString())
                {
                    case "eq":
                        writeToLogFile("this is eqX", WelraNex.ClueLogLevel._2_INFO);
                        // eq is true when any content row for the field equals fieldvalue,
                        // ignoring case, so several stored values act as alternatives.
                        foreach (DataRow loDRContent in loCustomFieldContentTable.Select("customfield_id='" + lsHelper1 + "'"))
                        {
                            writeToLogFile("eq found " + loDRContent["svalue"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                            writeToLogFile("comparing " + loDRCondition["fieldvalue"].ToString().ToLower() + " to " + loDRContent["svalue"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                            if (loDRCondition["fieldvalue"].ToString().ToLower() == loDRContent["svalue"].ToString().ToLower())
                            {
                                lbConditionValid = true;
                            }
                        }
                        // The robot test content is consulted only when that table has a schema.
                        // An empty table with no columns is therefore accepted, whereas Select on
                        // a missing customfield_id column would throw. Matches here count the same
                        // as matches in the regular content.
                        if (loRobotTestCustomFieldContent.Columns.Count > 0)
                        {
                            foreach (DataRow loDRContent in loRobotTestCustomFieldContent.Select("customfield_id='" + lsHelper1 + "'"))
                            {
                                writeToLogFile("eq found " + loDRContent["svalue"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                                writeToLogFile("robotcomparing " + loDRCondition["fieldvalue"].ToString().ToLower() + " to " + loDRContent["svalue"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                                if (loDRCondition["fieldvalue"].ToString().ToLower() == loDRContent["svalue"].ToString().ToLower())
                                {
                                    lbConditionValid = true;
                                }
                            }
                        }
                        break;
                    case "ne":
                        writeToLogFile("this is ne", WelraNex.ClueLogLevel._2_INFO);
                        // ne starts from true and compares only against the value of the last
                        // content row. With no content rows that value is empty, so ne yields true
                        // for a non-empty fieldvalue and false for an empty one.
                        lbConditionValid = true;
                        string lsHelper4 = "";
                        foreach (DataRow loDRContent in loCustomFieldContentTable.Select("customfield_id='" + lsHelper1 + "'"))
                        {
                            lsHelper4 = loDRContent["svalue"].ToString();
                        }
                        writeToLogFile("ne found " + lsHelper4, WelraNex.ClueLogLevel._2_INFO);
                        writeToLogFile("comparing " + loDRCondition["fieldvalue"].ToString().ToLower() + " to " + lsHelper4, WelraNex.ClueLogLevel._2_INFO);
                        if (loDRCondition["fieldvalue"].ToString().ToLower() == lsHelper4.ToLower())
                        {
                            lbConditionValid = false;
                        }
                        if (loRobotTestCustomFieldContent.Columns.Count > 0)
                        {
                            writeToLogFile("nex found " + lsHelper4, WelraNex.ClueLogLevel._2_INFO);
                            writeToLogFile("comparing " + loDRCondition["fieldvalue"].ToString().ToLower() + " to " + lsHelper4, WelraNex.ClueLogLevel._2_INFO);
                            if (loDRCondition["fieldvalue"].ToString().ToLower() == lsHelper4.ToLower())
                            {
                                lbConditionValid = false;
                            }
                        }
                        writeToLogFile("conditionvalid is now " + lbConditionValid.ToString(), WelraNex.ClueLogLevel._2_INFO);
                        break;
                    case "contains":
                        writeToLogFile("this is contains", WelraNex.ClueLogLevel._2_INFO);
                        foreach (DataRow loDRContent in loCustomFieldContentTable.Select("customfield_id='" + lsHelper1 + "'"))
                        {
                            writeToLogFile("contains found " + loDRContent["svalue"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                            writeToLogFile(" " + loDRCondition["fieldvalue"].ToString().ToLower() + " to " + loDRContent["svalue"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                            // contains tests whether the stored value includes fieldvalue. An
                            // empty fieldvalue is contained in every string, so any content row
                            // for the field makes it true.
                            if (loDRContent["svalue"].ToString().ToLower().Contains(loDRCondition["fieldvalue"].ToString().ToLower()))
                            {
                                lbConditionValid = true;
                            }
                        }
                        if (loRobotTestCustomFieldContent.Columns.Count > 0)
                        {
                            foreach (DataRow loDRContent in loRobotTestCustomFieldContent.Select("customfield_id='" + lsHelper1 + "'"))
                            {
                                writeToLogFile("contains found " + loDRContent["svalue"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                                writeToLogFile("comparing " + loDRCondition["fieldvalue"].ToString().ToLower() + " to " + loDRContent["svalue"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                                if (loDRContent["svalue"].ToString().ToLower().Contains(loDRCondition["fieldvalue"].ToString().ToLower()))
                                {
                                    lbConditionValid = true;
                                }
                            }
                        }
                        break;
                    case "notcontains":
                        writeToLogFile("this is notcontains", WelraNex.ClueLogLevel._2_INFO);
                        foreach (DataRow loDRContent in loCustomFieldContentTable.Select("customfield_id='" + lsHelper1 + "'"))
                        {
                            writeToLogFile("eq found " + loDRContent["svalue"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                            writeToLogFile("comparing " + loDRCondition["fieldvalue"].ToString().ToLower() + " to " + loDRContent["svalue"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                            // notcontains becomes true as soon as one content row lacks
                            // fieldvalue, even if other rows include it. With no content rows it
                            // leaves the result unchanged.
                            if (!loDRContent["svalue"].ToString().ToLower().Contains(loDRCondition["fieldvalue"].ToString().ToLower()))
                            {
                                lbConditionValid = true;
                            }
                        }
                        if (loRobotTestCustomFieldContent.Columns.Count > 0)
                        {
                            foreach (DataRow loDRContent in loRobotTestCustomFieldContent.Select("customfield_id='" + lsHelper1 + "'"))
                            {
                                writeToLogFile("contains found " + loDRContent["svalue"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                                writeToLogFile("comparing " + loDRCondition["fieldvalue"].ToString().ToLower() + " to " + loDRContent["svalue"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                                if (!loDRContent["svalue"].ToString().ToLower().Contains(loDRCondition["fieldvalue"].ToString().ToLower()))
                                {
                                    lbConditionValid = true;
                                }
                            }
                        }
                        break;
                }
            }
            return lbConditionValid;
        }
        /// <summary>
        /// Produces a name list for a mail template matrix, chosen by lsType: status names, package
        /// workflow names, or the names of mail templates whose usesvar is non-empty. Only the name
        /// column is filled, and value stays unset in every row.
        /// </summary>
        public static DataTable mailtemplateGetMatrixContentTable(string lsClientId, string lsType, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            DataTable loReturnTable = new DataTable();
            loReturnTable.Columns.Add("name", typeof(string));
            loReturnTable.Columns.Add("value", typeof(string));
            // lsType is matched exactly and case-sensitively. Any other value returns the empty
            // two-column table.
            switch (lsType)
            {
                case "status":
                    // Status names come from the shelper_status column of
                    // documentationGetDataStatus. No rows are skipped here, so empty names pass
                    // through.
                    foreach (DataRow loRow in documentationGetDataStatus(lsClientId, false, lsLanguage, lsConnectionString, lsMapPath).Rows)
                    {
                        DataRow loDataRow = loReturnTable.NewRow();
                        loDataRow["name"] = loRow["shelper_status"].ToString();
                        loReturnTable.Rows.Add(loDataRow);
                    }
                    break;
                case "workflow":
                    // This reuses the workflow choice list, which opens its own database
                    // connection, so excluded workflows are already absent. Rows with an empty
                    // name are dropped here as well.
                    foreach (DataRow loRow in orderPackageWorkflowItemsGetData(lsClientId, lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath).Rows)
                    {
                        if (loRow["name"].ToString() != "")
                        {
                            DataRow loDataRow = loReturnTable.NewRow();
                            loDataRow["name"] = loRow["name"].ToString();
                            loReturnTable.Rows.Add(loDataRow);
                        }
                    }
                    break;
                case "mailtemplate":
                    // Only templates with both a non-empty name and a non-empty usesvar are kept.
                    // usesvar is logged for each named row before the check.
                    foreach (DataRow loRow in mailtemplateGetItems(lsClientId, lsConnectionString, lsLanguage, lsApplicationPath, lsMapPath).Rows)
                    {
                        if (loRow["name"].ToString() != "")
                        {
                            writeToLogFile("mailtemplateGetMatrixContentTable " + loRow["usesvar"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                            if (loRow["usesvar"].ToString() != "")
                            {
                                DataRow loDataRow = loReturnTable.NewRow();
                                loDataRow["name"] = loRow["name"].ToString();
                                loReturnTable.Rows.Add(loDataRow);
                            }
                        }
                    }
                    break;
            }
            return loReturnTable;
        }
    }
}
