/*
 * Builds the list of mail event choices as a three-column table of name, value and color. One row
 * comes from each order status in the database, followed by thirty fixed rows for category moves
 * and interruptions. Labels are looked up by key through clsString.TranslateItem against a table
 * read from content\menu.xml under lsMapPath. Client-specific rows in obk_Clients_Meta can replace
 * status and category labels. A single clsDB connection is opened, switched to read-uncommitted
 * isolation for the reads, then set back to read committed and closed before the table is
 * returned.
 */
using System;
using System.Linq;
using System.Data;
using OffregLib;
using System.Web;
using System.IO;

namespace elements
{
    public partial class clsWebElements
    {

        /// <summary>
        /// This function returns the events that retrieve the status of the e-mail
        /// </summary>
        /// <param name="lsClientId"></param>
        /// <param name="lsConnectionString"></param>
        /// <param name="lsLanguage"></param>
        /// <param name="lsApplicationPath"></param>
        /// <param name="lsMapPath"></param>
        /// <returns></returns>
        public static DataTable maileventGetItems(string lsClientId,
            string lsConnectionString,
            string lsLanguage,
            string lsApplicationPath, string lsMapPath)
        {

            // Translation table handed by reference to every TranslateItem call below. It stays an
            // empty table with no columns when menu.xml is missing or cannot be read, so the
            // lookups then run against nothing.
            DataTable ldt = new DataTable();
            // The path is built by plain string concatenation with backslashes, so lsMapPath must
            // be the folder that directly contains the content directory.
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                // Any failure while reading or indexing the XML is swallowed, leaving ldt as the
                // empty table created above.
                try
                {
                    DataSet lds = new DataSet();
                    lds.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // The second table that ReadXml produced is the one used. If the file yields
                    // fewer than two tables, the index throws and the catch keeps ldt empty. Copy
                    // gives a table detached from the DataSet.
                    ldt = lds.Tables[1].Copy();
                }
                catch
                {
                }
            }

            // The empty-string constructor argument is followed by setting ConnectionString, so
            // the connection comes from lsConnectionString. Setting Connected to true opens it
            // before any command runs.
            clsDB ldb = new clsDB("");
            ldb.ConnectionString = lsConnectionString;
            ldb.TimeOut = 1800;
            ldb.Connected = true;
            // Dirty reads are allowed for every query in this method. The matching reset to READ
            // COMMITTED near the end runs on the same connection before it is closed.
            ldb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // All meta rows for the client are loaded once and then filtered in memory with
            // Select. Single quotes are doubled so the id fits inside the SQL literal, and a null
            // client id is treated as an empty string.
            DataTable ldtMeta = ldb.GetDataTable("select * from obk_Clients_Meta where client_id='" + (lsClientId ?? "").Replace("'", "''") + "' ", true);
            // Result table: name is the display label, value is the identifier string, and color
            // is filled for status rows or defaulted to white at the end.
            DataTable ldt2 = new DataTable();
            ldt2.Columns.Add("name", typeof(string));
            ldt2.Columns.Add("value", typeof(string));
            ldt2.Columns.Add("color", typeof(string));

            // Statuses are read in ascending iOrder, so the status rows lead the result in that
            // order, ahead of every fixed row.
            foreach (DataRow ldr in ldb.GetDataTable("select * from obk_CodeOrderStatus order by iOrder ASC", true).Rows)
            {
                DataRow ldrItem = ldt2.NewRow();
                ldrItem["value"] = ldr["orderstatus_id"].ToString();
                // The label starts as the translation of "orderstatus" plus iOrder; for example
                // iOrder 3 gives the key "orderstatus3". When that translation comes back empty,
                // the database stitle is used instead.
                string lsTemp = ldr["stitle"].ToString();
                lsTemp = clsString.TranslateItem("orderstatus" + ldr["iOrder"].ToString(), "global", lsLanguage, ref ldt);
                if (lsTemp == "")
                {
                    lsTemp = ldr["stitle"].ToString();
                }

                // A client meta row named like the translation key replaces the label, but only
                // when its value is non-empty. If several rows match, the last non-empty one wins.
                foreach (DataRow ldr2 in ldtMeta.Select("sname='orderstatus" + ldr["iOrder"].ToString() + "'"))
                {
                    if (ldr2["svalue"].ToString() != "")
                    {
                        lsTemp = ldr2["sValue"].ToString();
                    }
                }

                ldrItem["name"] = lsTemp;
                // The color is derived from the status id. Any empty result is later replaced with
                // white by the loop near the end.
                ldrItem["color"] = clsString.GetColorForOrderStatus(ldr["orderstatus_id"].ToString());
                ldt2.Rows.Add(ldrItem);
            }
            // Translated once and reused as the middle word of every category-move label below.
            string lsMovedTo = clsString.TranslateItem("movedto", "global", lsLanguage, ref ldt);



            // Each fixed row below follows one pattern. The category label is the translation of
            // "category" plus the group name. It is replaced by the value of a meta row named
            // "ticketcategory" plus the group name; here, unlike the status loop, an empty meta
            // value also replaces it, and the last match wins. The name is then category, moved-to
            // text and target status label joined by single spaces.
            DataRow ldr3 = ldt2.NewRow();
            ldr3["value"] = "integration000000000020";
            string lsTempx = clsString.TranslateItem("categoryintegration", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategoryintegration'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            // Worked case: with category label "A", moved-to text "B" and orderstatus50 text "C",
            // the name becomes "A B C".
            ldr3["name"] = lsTempx + " " +lsMovedTo + " "+ clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref ldt);
            ldt2.Rows.Add(ldr3);


            // The integration group has four rows, with targets orderstatus50, orderstatus90,
            // orderstatus74 and compatible, and no manual variants.
            DataRow ldr8 = ldt2.NewRow();
            ldr8["value"] = "integration000000000110";
            lsTempx = clsString.TranslateItem("categoryintegration", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategoryintegration'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            ldr8["name"] = lsTempx + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus90", "global", lsLanguage, ref ldt);
            ldt2.Rows.Add(ldr8);


            DataRow ldr9 = ldt2.NewRow();
            // Values are built character for character, and each row carries its own literal
            // string.
            ldr9["value"] = "integration0000000000120";
            lsTempx = clsString.TranslateItem("categoryintegration", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategoryintegration'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            ldr9["name"] = lsTempx + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus74", "global", lsLanguage, ref ldt);
            ldt2.Rows.Add(ldr9);

            DataRow ldr4 = ldt2.NewRow();
            ldr4["value"] = "integration000000000040";
            lsTempx = clsString.TranslateItem("categoryintegration", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategoryintegration'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            // The last target uses the "compatible" translation key instead of an orderstatus key.
            ldr4["name"] = lsTempx + " " + lsMovedTo + " " + clsString.TranslateItem("compatible", "global", lsLanguage, ref ldt);
            ldt2.Rows.Add(ldr4);


            // The sat group repeats the pattern with the categorysat key and the ticketcategorysat
            // meta name. It has six rows: the four integration targets plus manual variants for
            // orderstatus50 and compatible.
            DataRow ldr5 = ldt2.NewRow();
            ldr5["value"] = "sat000000000020";
            lsTempx = clsString.TranslateItem("categorysat", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategorysat'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            ldr5["name"] = lsTempx+" "+ lsMovedTo + " " + clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref ldt);
            ldt2.Rows.Add(ldr5);


            DataRow ldr52 = ldt2.NewRow();
            // A trailing "m" on the value pairs with the literal suffix " (manual)" appended to
            // the label. Both parts are fixed English text and are not translated.
            ldr52["value"] = "sat000000000020m";
            lsTempx = clsString.TranslateItem("categorysat", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategorysat'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            ldr52["name"] = lsTempx + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref ldt) + " (manual)";
            ldt2.Rows.Add(ldr52);


            DataRow ldr58 = ldt2.NewRow();
            ldr58["value"] = "sat0000000000110";
            lsTempx = clsString.TranslateItem("categorysat", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategorysat'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            ldr58["name"] = lsTempx + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus90", "global", lsLanguage, ref ldt);
            ldt2.Rows.Add(ldr58);

            DataRow ldr59 = ldt2.NewRow();
            ldr59["value"] = "sat0000000000120";
            lsTempx = clsString.TranslateItem("categorysat", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategorysat'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            ldr59["name"] = lsTempx + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus74", "global", lsLanguage, ref ldt);
            ldt2.Rows.Add(ldr59);


            DataRow ldr55 = ldt2.NewRow();
            ldr55["value"] = "sat000000000040";
            lsTempx = clsString.TranslateItem("categorysat", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategorysat'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            ldr55["name"] = lsTempx + " " + lsMovedTo + " " + clsString.TranslateItem("compatible", "global", lsLanguage, ref ldt);
            ldt2.Rows.Add(ldr55);


            // Manual variant of the compatible target; its value and label differ from the
            // previous row only by the "m" and " (manual)" suffixes.
            DataRow ldr56 = ldt2.NewRow();
            ldr56["value"] = "sat000000000040m";
            lsTempx = clsString.TranslateItem("categorysat", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategorysat'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            ldr56["name"] = lsTempx + " " + lsMovedTo + " " + clsString.TranslateItem("compatible", "global", lsLanguage, ref ldt) + " (manual)";
            ldt2.Rows.Add(ldr56);

            // The uat group has the same six rows as the sat group, using the categoryuat key and
            // the ticketcategoryuat meta name.
            DataRow ldr6 = ldt2.NewRow();
            ldr6["value"] = "uat000000000020";
            lsTempx = clsString.TranslateItem("categoryuat", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategoryuat'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            ldr6["name"] = lsTempx + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref ldt);
            ldt2.Rows.Add(ldr6);


            DataRow ldr62 = ldt2.NewRow();
            ldr62["value"] = "uat000000000020m";
            lsTempx = clsString.TranslateItem("categoryuat", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategoryuat'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            ldr62["name"] = lsTempx + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref ldt) + " (manual)";
            ldt2.Rows.Add(ldr62);

            DataRow ldr68 = ldt2.NewRow();
            ldr68["value"] = "uat0000000000110";
            lsTempx = clsString.TranslateItem("categoryuat", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategoryuat'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            ldr68["name"] = lsTempx + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus90", "global", lsLanguage, ref ldt);
            ldt2.Rows.Add(ldr68);

            DataRow ldr69 = ldt2.NewRow();
            ldr69["value"] = "uat0000000000120";
            lsTempx = clsString.TranslateItem("categoryuat", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategoryuat'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            ldr69["name"] = lsTempx + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus74", "global", lsLanguage, ref ldt);
            ldt2.Rows.Add(ldr69);


            DataRow ldr65 = ldt2.NewRow();
            ldr65["value"] = "uat000000000040";
            lsTempx = clsString.TranslateItem("categoryuat", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategoryuat'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            ldr65["name"] = lsTempx + " " + lsMovedTo + " " + clsString.TranslateItem("compatible", "global", lsLanguage, ref ldt);
            ldt2.Rows.Add(ldr65);


            // Manual compatible variant for the uat group.
            DataRow ldr66 = ldt2.NewRow();
            ldr66["value"] = "uat000000000040m";
            lsTempx = clsString.TranslateItem("categoryuat", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategoryuat'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            ldr66["name"] = lsTempx + " " + lsMovedTo + " " + clsString.TranslateItem("compatible", "global", lsLanguage, ref ldt) + " (manual)";
            ldt2.Rows.Add(ldr66);


            // The other group has the same six rows, using the categoryother key and the
            // ticketcategoryother meta name.
            DataRow ldr7 = ldt2.NewRow();
            ldr7["value"] = "other000000000020";
            lsTempx = clsString.TranslateItem("categoryother", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategoryother'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            ldr7["name"] = lsTempx + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref ldt);
            ldt2.Rows.Add(ldr7);



            DataRow ldr72 = ldt2.NewRow();
            ldr72["value"] = "other000000000020m";
            lsTempx = clsString.TranslateItem("categoryother", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategoryother'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            ldr72["name"] = lsTempx + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref ldt) + " (manual)";
            ldt2.Rows.Add(ldr72);

            DataRow ldr78 = ldt2.NewRow();
            ldr78["value"] = "other0000000000110";
            lsTempx = clsString.TranslateItem("categoryother", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategoryother'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            ldr78["name"] = lsTempx + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus90", "global", lsLanguage, ref ldt);
            ldt2.Rows.Add(ldr78);

            DataRow ldr79 = ldt2.NewRow();
            ldr79["value"] = "other0000000000120";
            lsTempx = clsString.TranslateItem("categoryother", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategoryother'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            ldr79["name"] = lsTempx + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus74", "global", lsLanguage, ref ldt);
            ldt2.Rows.Add(ldr79);


            DataRow ldr75 = ldt2.NewRow();
            ldr75["value"] = "other000000000040";
            lsTempx = clsString.TranslateItem("categoryother", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategoryother'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            ldr75["name"] = lsTempx + " " + lsMovedTo + " " + clsString.TranslateItem("compatible", "global", lsLanguage, ref ldt);
            ldt2.Rows.Add(ldr75);



            // Manual compatible variant for the other group.
            DataRow ldr76 = ldt2.NewRow();
            ldr76["value"] = "other000000000040m";
            lsTempx = clsString.TranslateItem("categoryother", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategoryother'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            ldr76["name"] = lsTempx + " " + lsMovedTo + " " + clsString.TranslateItem("compatible", "global", lsLanguage, ref ldt) + " (manual)";
            ldt2.Rows.Add(ldr76);

            // The deployment group has the same six rows, using the categorydeployment key and the
            // ticketcategorydeployment meta name. It is the last category group before the two
            // interruption rows.
            DataRow ldr77 = ldt2.NewRow();
            ldr77["value"] = "deployment000000000020";
            lsTempx = clsString.TranslateItem("categorydeployment", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategorydeployment'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            ldr77["name"] = lsTempx + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref ldt);
            ldt2.Rows.Add(ldr77);



            DataRow ldr82 = ldt2.NewRow();
            ldr82["value"] = "deployment000000000020m";
            lsTempx = clsString.TranslateItem("categorydeployment", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategorydeployment'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            ldr82["name"] = lsTempx + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus50", "global", lsLanguage, ref ldt) + " (manual)";
            ldt2.Rows.Add(ldr82);

            DataRow ldr88 = ldt2.NewRow();
            ldr88["value"] = "deployment0000000000110";
            lsTempx = clsString.TranslateItem("categorydeployment", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategorydeployment'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            ldr88["name"] = lsTempx + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus90", "global", lsLanguage, ref ldt);
            ldt2.Rows.Add(ldr88);

            DataRow ldr89 = ldt2.NewRow();
            ldr89["value"] = "deployment0000000000120";
            lsTempx = clsString.TranslateItem("categorydeployment", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategorydeployment'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            ldr89["name"] = lsTempx + " " + lsMovedTo + " " + clsString.TranslateItem("orderstatus74", "global", lsLanguage, ref ldt);
            ldt2.Rows.Add(ldr89);



            DataRow ldr85 = ldt2.NewRow();
            ldr85["value"] = "deployment000000000040";
            lsTempx = clsString.TranslateItem("categorydeployment", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategorydeployment'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            ldr85["name"] = lsTempx + " " + lsMovedTo + " " + clsString.TranslateItem("compatible", "global", lsLanguage, ref ldt);
            ldt2.Rows.Add(ldr85);


            // Manual compatible variant for the deployment group, and the last category-move row
            // added.
            DataRow ldr86 = ldt2.NewRow();
            ldr86["value"] = "deployment000000000040m";
            lsTempx = clsString.TranslateItem("categorydeployment", "global", lsLanguage, ref ldt);
            foreach (DataRow lDr in ldtMeta.Select("sName='ticketcategorydeployment'"))
            {
                lsTempx = lDr["sValue"].ToString();
            }
            ldr86["name"] = lsTempx + " " + lsMovedTo + " " + clsString.TranslateItem("compatible", "global", lsLanguage, ref ldt) + " (manual)";
            ldt2.Rows.Add(ldr86);

            // The two interruption rows leave out the category and moved-to parts and read no meta
            // override. Each name is the orderstatus90 label followed by the translated word for
            // the party, here the "owner" key.
            DataRow ldr92 = ldt2.NewRow();
            ldr92["value"] = "interrupted00000000010";
            lsTempx = clsString.TranslateItem("orderstatus90", "global", lsLanguage, ref ldt) + " " + clsString.TranslateItem("owner", "global", lsLanguage, ref ldt);
            ldr92["name"] = lsTempx;
            ldt2.Rows.Add(ldr92);

            // Same construction as the previous row, but using the "customer" key.
            DataRow ldr93 = ldt2.NewRow();
            ldr93["value"] = "interrupted00000000020";
            lsTempx = clsString.TranslateItem("orderstatus90", "global", lsLanguage, ref ldt) + " " + clsString.TranslateItem("customer", "global", lsLanguage, ref ldt);
            ldr93["name"] = lsTempx;
            ldt2.Rows.Add(ldr93);

            // Fixed rows never set color, so their field is DBNull and ToString gives an empty
            // string. Those rows, along with status rows whose color lookup returned empty, get
            // white here. The table therefore holds a color string on every row.
            foreach (DataRow ldr4x in ldt2.Rows)
            {
                if (ldr4x["color"].ToString() == "")
                {
                    ldr4x["color"] = "#ffffff";
                }
            }



            // Restores the default isolation level on the connection before closing it. This runs
            // only when the code above completes without throwing.
            ldb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            ldb.Connected = false;
            ldb = null;
            return ldt2;
        }



    }
}
