/*
 * Builds the order-status legend table for one client by merging the database status list with
 * extra fixed rows, translated titles, colours, descriptions and per-client overrides. Display
 * texts come from a global menu.xml and a client-specific menu.xml through
 * clsString.TranslateItem, and client overrides come from obk_clients_meta name/value rows. The
 * flow is to load sources, annotate each database status, append extra statuses, filter out hidden
 * rows, add descriptions, assign a lead party and a sort key, and re-sort. One clsDB connection
 * carries every query, with READ UNCOMMITTED set at the start and READ COMMITTED set again just
 * before disconnecting.
 */
using WelraNex;
using elements;
using Ionic.Zip;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System;
using System.Data;
using System.Drawing;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns a fresh DataTable holding the obk_CodeOrderStatus columns plus isHidden, color,
        /// categorystatusorder, shelper_status, description, iRealOrder, lead and shelper_lead,
        /// ordered by iRealOrder; lbIncludeHidden keeps rows listed in the client's excludestatus
        /// value, and lsMapPath is the folder under which the content and CluebizData menu files
        /// sit.
        /// </summary>
        public static System.Data.DataTable documentationGetDataStatus(string lsClientId, bool lbIncludeHidden, string lsLanguage, string lsConnectionString, string lsMapPath)
        {
            
            clsWebElements.writeToLogFile("documentationGetDataStatus  clientid " + lsClientId, ClueLogLevel._2_INFO);
            // The quote-doubled id is the one placed in SQL literals; the raw lsClientId is still
            // used to build the client's menu.xml path, and a null id becomes an empty string
            // here.
            string lsClientIdSql = (lsClientId ?? "").Replace("'", "''");
            // The 1800-second timeout and the dirty-read isolation level apply to every query
            // below on this one connection.
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected =  true;
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            DataTable lodtMenu = new DataTable();
            // A missing file, or one whose DataSet has no second table, leaves lodtMenu as an
            // empty table, because the exception is swallowed; translations then rely on whatever
            // TranslateItem does with no matching rows.
            if (System.IO.File.Exists(lsMapPath + @"\content\menu.xml"))
            {
                try
                {
                    System.Data.DataSet ds = new DataSet(); ds.ReadXml(lsMapPath + @"\content\menu.xml");
                    // Only the second table of the loaded DataSet is kept, as a copy, so the
                    // DataSet itself can be dropped.
                    lodtMenu = ds.Tables[1].Copy();
                }
                catch { }
            }
            DataTable lodtMenuC = new DataTable();
            // Same load as above for the client-specific menu, which is passed to TranslateItem
            // alongside the global one in some calls below.
            if (System.IO.File.Exists(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\menu.xml"))
            {
                try
                {
                    System.Data.DataSet ds = new DataSet(); ds.ReadXml(lsMapPath + @"\CluebizData\clients\" + lsClientId + @"\menu.xml");
                    lodtMenuC = ds.Tables[1].Copy();
                }
                catch { }
            }

            // lodtOM and lodtMeta below run the same query against obk_clients_meta; both are used
            // for overrides further down.
            DataTable lodtOM = (DataTable)loDB.GetDataTable("select * from obk_clients_meta where [client_id]='" + lsClientIdSql + "'", true);
            string lsExclude = "";
            // If several excludestatus rows exist, the last one read wins.
            foreach (System.Data.DataRow dr in lodtOM.Select("sname='excludestatus'"))
            {
                lsExclude = dr["sValue"].ToString();

            }

            writeToLogFile("documentationGetDataStatus exclude: " + lsExclude, ClueLogLevel._1_VERBOSE);
            // cus_general supplies the providername and customername overrides as sname/sValue
            // pairs.
            DataTable getCusGeneral = loDB.GetDataTable("SELECT * FROM [cus_general] WHERE [client_id]='" + lsClientIdSql + "'", true);
            DataTable lodtMeta = (DataTable)loDB.GetDataTable("SELECT * FROM obk_Clients_Meta where [client_id]='" + lsClientIdSql + "'", true);
            // Status rows come in iOrder order; the six columns added next do not exist in the
            // database table and are filled in here and further down.
            DataTable lodtOrderStatus = (DataTable)loDB.GetDataTable("SELECT * FROM [obk_CodeOrderStatus] ORDER BY [iOrder] ASC", true);
            lodtOrderStatus.Columns.Add("isHidden", typeof(bool));
            lodtOrderStatus.Columns.Add("color", typeof(string));
            lodtOrderStatus.Columns.Add("categorystatusorder", typeof(int));
            lodtOrderStatus.Columns.Add("shelper_status", typeof(string));
            lodtOrderStatus.Columns.Add("description", typeof(string));
            lodtOrderStatus.Columns.Add("iRealOrder", typeof(int));
            // lsT is the translated owner label later shown as shelper_lead when the lead is
            // application.
            string lsT = clsString.TranslateItem("owner", "global", lsLanguage, ref lodtMenu, ref lodtMenuC);
            string lsProvider = "Fentatia";
            // A blank providername is ignored so the built-in default name stays; with several
            // non-blank rows the last one wins.
            foreach (System.Data.DataRow dr in getCusGeneral.Rows) { if (dr["sname"].ToString() == "providername" && dr["sValue"].ToString() != "") { lsProvider = dr["sValue"].ToString(); } }
            string lsC = clsString.TranslateItem("customer", "global", lsLanguage, ref lodtMenu, ref lodtMenuC);

            foreach (System.Data.DataRow dr in lodtOrderStatus.Rows)
            {
                dr["isHidden"] = false;
                // The exclude test is a case-insensitive substring match, so an excludestatus
                // value holding ORDERSTATUS50 also hides the row with iOrder 5, because
                // ORDERSTATUS5 is contained in it.
                if (lsExclude.ToUpper().Contains("ORDERSTATUS" + dr["iOrder"].ToString().ToUpper()))
                {
                    writeToLogFile("setting to hidden because is in excludestatus (" + lsExclude.ToUpper() + ") = ORDERSTATUS" + dr["iOrder"].ToString().ToUpper(), ClueLogLevel._1_VERBOSE);
                    dr["isHidden"] = true;
                }
                // shelper_status is resolved in three layers: database title, then a non-empty
                // translation, then a non-empty client meta value, each later layer overwriting
                // the earlier.
                dr["shelper_status"] = dr["sTitle"].ToString();
                // A failing translation is swallowed and leaves lsStatus empty, so the database
                // title stays.
                string lsStatus = ""; try { lsStatus = clsString.TranslateItem("orderstatus" + dr["iOrder"].ToString(), "global", lsLanguage, ref lodtMenu); } catch { }
                if (lsStatus != "") { dr["shelper_status"] = lsStatus; }
                foreach (System.Data.DataRow dx in lodtMeta.Select("sname='orderstatus" + dr["iOrder"].ToString() + "'")) { if (dx["svalue"].ToString() != "") { dr["shelper_status"] = dx["sValue"].ToString(); } }
                Color clr = Color.Transparent;
                string lsOrderStatus = dr["orderstatus_id"].ToString();
                // Colour comes only from the status id via clsString.GetColorForOrderStatus;
                // categorystatusorder starts at 0 for every database row.
                dr["color"] = clsString.GetColorForOrderStatus(lsOrderStatus);
                dr["categorystatusorder"] = 0;
            }

            clsWebElements.writeToLogFile("adding 56 (sat)", ClueLogLevel._1_VERBOSE);
            // Rows for iOrder 56, 58 and 57 are appended only when no row with that id came from
            // the database; otherwise the existing row is kept as loaded and its isHidden value is
            // just logged.
            if (lodtOrderStatus.Select("orderstatus_id='00000000-0000-0000-0000-000000000056'").Length == 0)
            {
                clsWebElements.writeToLogFile("must add 56", ClueLogLevel._1_VERBOSE);
                DataRow drAddUs = lodtOrderStatus.NewRow();
                drAddUs["orderstatus_id"] = "00000000-0000-0000-0000-000000000056";
                drAddUs["sTitle"] = clsString.TranslateItem("orderstatus56", "global", lsLanguage, ref lodtMenu);
                // A client meta value replaces the translated title even when it is empty, unlike
                // the non-empty check used for database rows above.
                foreach (System.Data.DataRow dx in lodtMeta.Select("sname='orderstatus56'")) { drAddUs["sTitle"] = dx["svalue"].ToString(); }
                drAddUs["iOrder"] = 56;
                drAddUs["iUserVisible"] = 1;
                drAddUs["color"] = "#c0ffc0";
                drAddUs["shelper_status"] = drAddUs["sTitle"].ToString();
                drAddUs["isHidden"] = false;
                drAddUs["categorystatusorder"] = 1;
                // The meta value ticcatordersat overrides the default categorystatusorder of 1; a
                // value that Convert.ToInt32 cannot parse keeps the default.
                foreach (DataRow dr in lodtOM.Select("sName='ticcatordersat'")) { try { drAddUs["categorystatusorder"] = Convert.ToInt32(dr["svalue"].ToString()); } catch { } }
                lodtOrderStatus.Rows.Add(drAddUs);
            }
            else
            {
                writeToLogFile("found orderstatus 00000000-0000-0000-0000-000000000056", ClueLogLevel._1_VERBOSE);
                foreach (DataRow drFind in lodtOrderStatus.Select("orderstatus_id='00000000-0000-0000-0000-000000000056'"))
                {
                    writeToLogFile("ishidden is " + drFind["ishidden"].ToString(), ClueLogLevel._1_VERBOSE);
                }
            }

            clsWebElements.writeToLogFile("adding 58", ClueLogLevel._1_VERBOSE);
            if (lodtOrderStatus.Select("orderstatus_id='00000000-0000-0000-0000-000000000058'").Length == 0)
            {
                clsWebElements.writeToLogFile("must add 58", ClueLogLevel._1_VERBOSE);
                DataRow drAddUs = lodtOrderStatus.NewRow();
                drAddUs["orderstatus_id"] = "00000000-0000-0000-0000-000000000058";
                drAddUs["sTitle"] = clsString.TranslateItem("orderstatus58", "global", lsLanguage, ref lodtMenu);
                foreach (System.Data.DataRow dx in lodtMeta.Select("sname='orderstatus58'")) { drAddUs["sTitle"] = dx["svalue"].ToString(); }
                drAddUs["iOrder"] = 58;
                drAddUs["iUserVisible"] = 1;
                drAddUs["color"] = "#c0ffc0";
                drAddUs["shelper_status"] = drAddUs["sTitle"].ToString();
                drAddUs["isHidden"] = false;
                drAddUs["categorystatusorder"] = 1;
                foreach (DataRow dr in lodtOM.Select("sName='ticcatordersat'")) { try { drAddUs["categorystatusorder"] = Convert.ToInt32(dr["svalue"].ToString()); } catch { } }
                lodtOrderStatus.Rows.Add(drAddUs);
            }
            else
            {
                writeToLogFile("found orderstatus 00000000-0000-0000-0000-000000000058", ClueLogLevel._1_VERBOSE);
                foreach (DataRow drFind in lodtOrderStatus.Select("orderstatus_id='00000000-0000-0000-0000-000000000058'"))
                {
                    writeToLogFile("ishidden is " + drFind["ishidden"].ToString(), ClueLogLevel._1_VERBOSE);
                }
            }

            clsWebElements.writeToLogFile("adding 57", ClueLogLevel._1_VERBOSE);
            // Same add-if-absent step for iOrder 57, which differs from 56 and 58 only in its
            // colour #f17b00.
            if (lodtOrderStatus.Select("orderstatus_id='00000000-0000-0000-0000-000000000057'").Length == 0)
            {
                clsWebElements.writeToLogFile("must add 57", ClueLogLevel._1_VERBOSE);
                DataRow drAddUs = lodtOrderStatus.NewRow();
                drAddUs["orderstatus_id"] = "00000000-0000-0000-0000-000000000057";
                drAddUs["sTitle"] = clsString.TranslateItem("orderstatus57", "global", lsLanguage, ref lodtMenu);
                foreach (System.Data.DataRow dx in lodtMeta.Select("sname='orderstatus57'")) { drAddUs["sTitle"] = dx["svalue"].ToString(); }
                drAddUs["iOrder"] = 57;
                drAddUs["iUserVisible"] = 1;
                drAddUs["color"] = "#f17b00";
                drAddUs["shelper_status"] = drAddUs["sTitle"].ToString();
                drAddUs["isHidden"] = false;
                drAddUs["categorystatusorder"] = 1;
                foreach (DataRow dr in lodtOM.Select("sName='ticcatordersat'")) { try { drAddUs["categorystatusorder"] = Convert.ToInt32(dr["svalue"].ToString()); } catch { } }
                lodtOrderStatus.Rows.Add(drAddUs);
            }
            else
            {
                writeToLogFile("found orderstatus 00000000-0000-0000-0000-000000000057", ClueLogLevel._1_VERBOSE);
                foreach (DataRow drFind in lodtOrderStatus.Select("orderstatus_id='00000000-0000-0000-0000-000000000057'"))
                {
                    writeToLogFile("ishidden is " + drFind["ishidden"].ToString(), ClueLogLevel._1_VERBOSE);
                }
            }


            // From here the rows for 162, 64, 66, 68, 67, 121, 123 and 122 are appended without
            // checking for an existing row with the same id, so a database row with one of these
            // ids would appear twice.
            DataRow drAdd = lodtOrderStatus.NewRow();
            drAdd["orderstatus_id"] = "00000000-0000-0000-0000-000000000162";
            drAdd["sTitle"] = clsString.TranslateItem("orderstatus162", "global", lsLanguage, ref lodtMenu);
            foreach (System.Data.DataRow dx in lodtMeta.Select("sname='orderstatus162'")) { drAdd["sTitle"] = dx["svalue"].ToString(); }
            drAdd["iOrder"] = 162;
            drAdd["iUserVisible"] = 1;
            drAdd["color"] = "#c0ffc0";
            drAdd["shelper_status"] = drAdd["sTitle"].ToString();
            drAdd["isHidden"] = false;
            drAdd["categorystatusorder"] = 0;
            // ticcatorderintegration sets categorystatusorder for 162 and 64; the default is 0,
            // and an unparsable value keeps it.
            foreach (DataRow dr in lodtOM.Select("sName='ticcatorderintegration'")) { try { drAdd["categorystatusorder"] = Convert.ToInt32(dr["svalue"].ToString()); } catch { } }
            lodtOrderStatus.Rows.Add(drAdd);

            DataRow drAddb = lodtOrderStatus.NewRow();
            drAddb["orderstatus_id"] = "00000000-0000-0000-0000-000000000064";
            drAddb["sTitle"] = clsString.TranslateItem("orderstatus64", "global", lsLanguage, ref lodtMenu);
            foreach (System.Data.DataRow dx in lodtMeta.Select("sname='orderstatus64'")) { drAddb["sTitle"] = dx["svalue"].ToString(); }
            drAddb["iOrder"] = 64;
            drAddb["iUserVisible"] = 1;
            drAddb["color"] = "#c0ffc0";
            drAddb["shelper_status"] = drAddb["sTitle"].ToString();
            drAddb["isHidden"] = false;
            drAddb["categorystatusorder"] = 0;
            foreach (DataRow dr in lodtOM.Select("sName='ticcatorderintegration'")) { try { drAddb["categorystatusorder"] = Convert.ToInt32(dr["svalue"].ToString()); } catch { } }
            lodtOrderStatus.Rows.Add(drAddb);

            // Rows 66, 68 and 67 default to categorystatusorder 2, overridable through
            // ticcatorderuat.
            DataRow drAddc = lodtOrderStatus.NewRow();
            drAddc["orderstatus_id"] = "00000000-0000-0000-0000-000000000066";
            drAddc["sTitle"] = clsString.TranslateItem("orderstatus66", "global", lsLanguage, ref lodtMenu);
            foreach (System.Data.DataRow dx in lodtMeta.Select("sname='orderstatus66'")) { drAddc["sTitle"] = dx["svalue"].ToString(); }
            drAddc["iOrder"] = 66;
            drAddc["iUserVisible"] = 1;
            drAddc["color"] = "#c0ffc0";
            drAddc["shelper_status"] = drAddc["sTitle"].ToString();
            drAddc["isHidden"] = false;
            drAddc["categorystatusorder"] = 2;
            foreach (DataRow dr in lodtOM.Select("sName='ticcatorderuat'")) { try { drAddc["categorystatusorder"] = Convert.ToInt32(dr["svalue"].ToString()); } catch { } }
            lodtOrderStatus.Rows.Add(drAddc);

            DataRow drAdda = lodtOrderStatus.NewRow();
            drAdda["orderstatus_id"] = "00000000-0000-0000-0000-000000000068";
            drAdda["sTitle"] = clsString.TranslateItem("orderstatus68", "global", lsLanguage, ref lodtMenu);
            foreach (System.Data.DataRow dx in lodtMeta.Select("sname='orderstatus68'")) { drAdda["sTitle"] = dx["svalue"].ToString(); }
            drAdda["iOrder"] = 68;
            drAdda["iUserVisible"] = 1;
            drAdda["color"] = "#c0ffc0";
            drAdda["shelper_status"] = drAdda["sTitle"].ToString();
            drAdda["isHidden"] = false;
            drAdda["categorystatusorder"] = 2;
            foreach (DataRow dr in lodtOM.Select("sName='ticcatorderuat'")) { try { drAdda["categorystatusorder"] = Convert.ToInt32(dr["svalue"].ToString()); } catch { } }
            lodtOrderStatus.Rows.Add(drAdda);

            DataRow drAddd = lodtOrderStatus.NewRow();
            drAddd["orderstatus_id"] = "00000000-0000-0000-0000-000000000067";
            drAddd["sTitle"] = clsString.TranslateItem("orderstatus67", "global", lsLanguage, ref lodtMenu);
            foreach (System.Data.DataRow dx in lodtMeta.Select("sname='orderstatus67'")) { drAddd["sTitle"] = dx["svalue"].ToString(); }
            drAddd["iOrder"] = 67;
            drAddd["iUserVisible"] = 1;
            drAddd["color"] = "#f17b00";
            drAddd["shelper_status"] = drAddd["sTitle"].ToString();
            drAddd["isHidden"] = false;
            drAddd["categorystatusorder"] = 2;
            foreach (DataRow dr in lodtOM.Select("sName='ticcatorderuat'")) { try { drAddd["categorystatusorder"] = Convert.ToInt32(dr["svalue"].ToString()); } catch { } }
            lodtOrderStatus.Rows.Add(drAddd);

            // Rows 121, 123 and 122 default to categorystatusorder 8, overridable through
            // ticcatorderother.
            DataRow drAdde = lodtOrderStatus.NewRow();
            drAdde["orderstatus_id"] = "00000000-0000-0000-0000-000000000121";
            drAdde["sTitle"] = clsString.TranslateItem("orderstatus121", "global", lsLanguage, ref lodtMenu);
            foreach (System.Data.DataRow dx in lodtMeta.Select("sname='orderstatus121'")) { drAdde["sTitle"] = dx["svalue"].ToString(); }
            drAdde["iOrder"] = 121;
            drAdde["iUserVisible"] = 1;
            drAdde["color"] = "#c0ffc0";
            drAdde["shelper_status"] = drAdde["sTitle"].ToString();
            drAdde["isHidden"] = false;
            drAdde["categorystatusorder"] = 8;
            foreach (DataRow dr in lodtOM.Select("sName='ticcatorderother'")) { try { drAdde["categorystatusorder"] = Convert.ToInt32(dr["svalue"].ToString()); } catch { } }
            lodtOrderStatus.Rows.Add(drAdde);

            DataRow drAddf = lodtOrderStatus.NewRow();
            drAddf["orderstatus_id"] = "00000000-0000-0000-0000-000000000123";
            drAddf["sTitle"] = clsString.TranslateItem("orderstatus123", "global", lsLanguage, ref lodtMenu);
            foreach (System.Data.DataRow dx in lodtMeta.Select("sname='orderstatus123'")) { drAddf["sTitle"] = dx["svalue"].ToString(); }
            drAddf["iOrder"] = 123;
            drAddf["iUserVisible"] = 1;
            drAddf["color"] = "#c0ffc0";
            drAddf["shelper_status"] = drAddf["sTitle"].ToString();
            drAddf["isHidden"] = false;
            drAddf["categorystatusorder"] = 8;
            foreach (DataRow dr in lodtOM.Select("sName='ticcatorderother'")) { try { drAddf["categorystatusorder"] = Convert.ToInt32(dr["svalue"].ToString()); } catch { } }
            lodtOrderStatus.Rows.Add(drAddf);

            DataRow drAddg = lodtOrderStatus.NewRow();
            drAddg["orderstatus_id"] = "00000000-0000-0000-0000-000000000122";
            drAddg["sTitle"] = clsString.TranslateItem("orderstatus122", "global", lsLanguage, ref lodtMenu);
            foreach (System.Data.DataRow dx in lodtMeta.Select("sname='orderstatus122'")) { drAddg["sTitle"] = dx["svalue"].ToString(); }
            drAddg["iOrder"] = 122;
            drAddg["iUserVisible"] = 1;
            drAddg["color"] = "#f17b00";
            drAddg["shelper_status"] = drAddg["sTitle"].ToString();
            drAddg["isHidden"] = false;
            drAddg["categorystatusorder"] = 8;
            foreach (DataRow dr in lodtOM.Select("sName='ticcatorderother'")) { try { drAddg["categorystatusorder"] = Convert.ToInt32(dr["svalue"].ToString()); } catch { } }
            lodtOrderStatus.Rows.Add(drAddg);

            
            // The first count includes appended rows; the second is the count that survives the
            // hidden filter when lbIncludeHidden is false.
            clsWebElements.writeToLogFile("found  " + lodtOrderStatus.Rows.Count.ToString(), ClueLogLevel._1_VERBOSE);
            clsWebElements.writeToLogFile("filter " + lodtOrderStatus.Select("isHidden='false'").Length.ToString(), ClueLogLevel._1_VERBOSE);
            // Clone copies only the schema, so the filtered rows are copied in column by column
            // below.
            DataTable lodtOrderStatusFilter = lodtOrderStatus.Clone();
            string lsFilter = "isHidden='false'";
            // An empty filter expression makes Select return every row, hidden ones included.
            if (lbIncludeHidden) { lsFilter = ""; }

            // Rows are taken in ascending iOrder; this order is only intermediate, since the final
            // result is re-sorted by iRealOrder.
            foreach (DataRow drFilter in lodtOrderStatus.Select(lsFilter, "iorder asc"))
            {
                DataRow drAddus = lodtOrderStatusFilter.NewRow();
                foreach (DataColumn dc in lodtOrderStatus.Columns) { drAddus[dc.ColumnName] = drFilter[dc.ColumnName]; }
                // The description text is chosen by iOrder, and %provider% inside it is replaced
                // with the provider name; an iOrder with no case here, such as 121, 122 or 123,
                // keeps an empty description unless a meta override follows.
                switch (drFilter["iOrder"].ToString())
                {
                   
                    case "5": // request
                        // Every branch translates from the orders section with both the global and
                        // client menu tables, so a client menu entry can supply the wording.
                        drAddus["description"] = clsString.TranslateItem("titlelegendrequest", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                    case "8":
                        drAddus["description"] = clsString.TranslateItem("titlelegendprepcomplete", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                    case "10": // feasibility
                        drAddus["description"] = clsString.TranslateItem("titlelegendinvestigation2", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                    case "20": // feasibility
                        drAddus["description"] = clsString.TranslateItem("titlelegendinvestigation", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                    case "30": // offer
                        drAddus["description"] = clsString.TranslateItem("titlelegendoffer", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                    case "40": // offer recieved
                        drAddus["description"] = clsString.TranslateItem("titlelegendconfirmation", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                    case "50": // working
                        drAddus["description"] = clsString.TranslateItem("titlelegendworking", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                    case "60":
                        drAddus["description"] = clsString.TranslateItem("titlelegenddelivered", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                    case "162":
                        drAddus["description"] = clsString.TranslateItem("titlelegendintegratedstartet", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                    case "64":
                        drAddus["description"] = clsString.TranslateItem("titlelegendintegrated", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                    case "56": // sat started
                        drAddus["description"] = clsString.TranslateItem("titlelegendsatstarted", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                    case "58":
                        drAddus["description"] = clsString.TranslateItem("titlelegendsatsuccess", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                    case "59":
                        drAddus["description"] = clsString.TranslateItem("titlelegendsatissues", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                    case "57":
                        drAddus["description"] = clsString.TranslateItem("titlelegendsatfailed", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                    case "62":
                        drAddus["description"] = clsString.TranslateItem("titlelegendothersuccess", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                    case "63":
                        drAddus["description"] = clsString.TranslateItem("titlelegendotherissues", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                    case "61":
                        drAddus["description"] = clsString.TranslateItem("titlelegendotherfailed", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                    case "66":
                        drAddus["description"] = clsString.TranslateItem("titlelegenduatstarted", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                    case "68":
                        drAddus["description"] = clsString.TranslateItem("titlelegenduatsuccess", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                    case "69":
                        drAddus["description"] = clsString.TranslateItem("titlelegenduatissues", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                    case "67":
                        drAddus["description"] = clsString.TranslateItem("titlelegenduatfailed", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                    case "70":
                        drAddus["description"] = clsString.TranslateItem("titlelegendaccepted", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                    case "72":
                        drAddus["description"] = clsString.TranslateItem("titlelegendinvestigation2", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                    case "100":
                        drAddus["description"] = clsString.TranslateItem("titlelegendinvestigation2", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                    case "74":
                        drAddus["description"] = clsString.TranslateItem("titlelegendrejected", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                    case "80":
                        drAddus["description"] = clsString.TranslateItem("titlelegendcancelled", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                    case "150":
                        drAddus["description"] = clsString.TranslateItem("titlelegendredrawn", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                    case "90":
                        drAddus["description"] = clsString.TranslateItem("titlelegendinterrupted", "orders", lsLanguage, ref lodtMenu, ref lodtMenuC).Replace("%provider%", lsProvider);
                        break;
                }

                // A client meta row named statusdesc plus the iOrder replaces the description
                // outright, even with an empty value, and also covers iOrder values without a
                // switch case.
                foreach (DataRow drReplace in lodtOM.Select("sname='statusdesc" + drFilter["iOrder"].ToString() + "'")) { drAddus["description"] = drReplace["sValue"].ToString(); }

                lodtOrderStatusFilter.Rows.Add(drAddus);
            }

        

            
            DataTable getTicket = loDB.GetDataTable("select *, (select top(1) order_id from obk_SyncOrders where convert(nvarchar(36),deploy_id)=Convert(nvarchar(36),tic_ticket.TargetValue)) [order_id] from tic_ticket where (CategoryType='integration' or CategoryType='uat' or CategoryType='sat' or categorytype='other' or categorytype='deployment') and clientid='" + lsClientIdSql + "' ", true);


            // lbProvider is passed unchanged to GetLeadFromOrderStatus for every row.
            bool lbProvider = true;
            // These two columns are added only to the filtered table, after its rows were copied,
            // so they start empty on every row.
            lodtOrderStatusFilter.Columns.Add("lead", typeof(string));
            lodtOrderStatusFilter.Columns.Add("shelper_lead", typeof(string));
            // lsProvider_ repeats the providername lookup, while lsC_ takes the translated
            // customer label and lets a non-blank customername value replace it; lsC_ is used only
            // as an argument to GetLeadFromOrderStatus.
            string lsProvider_ = "Fentatia"; foreach (System.Data.DataRow dr in getCusGeneral.Rows) { if (dr["sname"].ToString() == "providername" && dr["sValue"].ToString() != "") { lsProvider_ = dr["sValue"].ToString(); } }
            string lsC_ = clsString.TranslateItem("customer", "global", lsLanguage, ref lodtMenu); foreach (System.Data.DataRow dr in getCusGeneral.Rows) { if (dr["sname"].ToString() == "customername" && dr["sValue"].ToString() != "") { lsC_ = dr["sValue"].ToString(); } }
            foreach (DataRow dr in lodtOrderStatusFilter.Rows)
            {
                // The lead is computed from the lowercased status id with fixed placeholder
                // arguments, then a non-empty orderlead meta value for this iOrder replaces it.
                dr["lead"] = clsString.GetLeadFromOrderStatus(dr["orderstatus_id"].ToString().ToLower(), "-1", "", "", "", lbProvider, lsProvider_, lsC_);
                foreach (DataRow drFind in lodtMeta.Select("sname='orderlead" + dr["iOrder"].ToString() + "'")) { if (drFind["sValue"].ToString() != "") { dr["lead"] = drFind["svalue"].ToString(); } }
                // Only the values application and customer are matched; any other lead value,
                // empty included, shows the provider name.
                switch (dr["lead"].ToString())
                {
                    case "application":
                        dr["shelper_lead"] = lsT;
                        break;
                    case "customer":
                        // lsC is the translated customer label from the global and client menus,
                        // without the customername override applied to lsC_.
                        dr["shelper_lead"] = lsC;
                        break;
                    default:
                        dr["shelper_lead"] = lsProvider;
                        break;
                }
                // iRealOrder is the final sort key: it starts as iOrder and a parseable
                // orderstatus plus iOrder plus real meta value replaces it.
                dr["iRealOrder"] = dr["iOrder"];
                foreach (DataRow drR in lodtMeta.Select("sname='orderstatus" + dr["iOrder"].ToString() + "real'"))
                {
                    try { dr["iRealOrder"] = Convert.ToInt32(drR["svalue"].ToString()); } catch { }
                }
                // 162 is mapped to 62 so it sorts beside 62; with rows 60, 62 and 162 the keys
                // become 60, 62 and 62.
                if (dr["irealOrder"].ToString() == "162") { dr["iRealOrder"] = "62"; }
            }
            // Re-sorting copies the rows into a second clone in ascending iRealOrder, which
            // becomes the returned table.
            DataTable lodtOrderStatusFilterSort = lodtOrderStatusFilter.Clone();
            foreach (DataRow dr in lodtOrderStatusFilter.Select("", "irealorder asc"))
            {
                DataRow drAddus = lodtOrderStatusFilterSort.NewRow();
                foreach (DataColumn dc in lodtOrderStatusFilter.Columns) { drAddus[dc.ColumnName] = dr[dc.ColumnName]; }
                lodtOrderStatusFilterSort.Rows.Add(drAddus);
            }
            // The isolation level is set back to READ COMMITTED before disconnecting, so the
            // dirty-read setting is not left on the connection.
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            return lodtOrderStatusFilterSort;
        }
    }
}
