/*
 * Tracks the steps of a long-running job as rows of an in-memory DataTable and persists them as
 * key/value rows in wiz_fastmeta. AddStatusItem fills the table. GetHTMLList, GetStatusText and
 * GetStatusPercentTotal read it to show progress. saveStatusToDB and loadStatusFromDB flatten each
 * row into eight entries named status<NNN><field>, where NNN is the row's three-digit slot.
 * updateStatusToDB changes one field of a saved slot without reloading. All instance methods share
 * coStatusTable, so loadStatusFromDB replaces whatever an instance held before.
 */
using System;
using System.Data;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Web;
using WelraNex;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace elements
{
    /// <summary>
    /// Each instance opens its own clsDB from a connection string for every database call and
    /// closes it at the end.
    /// </summary>
    public class clsStatus
    {
        /// <summary>
        /// One row per step. The constructor replaces this empty table with one that has the eight
        /// step columns.
        /// </summary>
        public DataTable coStatusTable = new DataTable();


        /// <summary>
        /// Builds the schema that every other method indexes by name. Renaming a column breaks the
        /// save and load name mapping.
        /// </summary>
        public clsStatus()
        {
            coStatusTable = new DataTable();
            coStatusTable.Columns.Add("id", typeof(Guid));
            coStatusTable.Columns.Add("title", typeof(string));
            coStatusTable.Columns.Add("expecteddurationinseconds", typeof(int));
            coStatusTable.Columns.Add("expecteddurationinpercent", typeof(int));
            coStatusTable.Columns.Add("order", typeof(int));
            coStatusTable.Columns.Add("startdate", typeof(DateTime));
            coStatusTable.Columns.Add("enddate", typeof(DateTime));
            coStatusTable.Columns.Add("percentcompleted", typeof(int));
        }

        /// <summary>
        /// Doubles single quotes for use inside SQL literals, e.g. it's becomes it''s. Null stays
        /// null.
        /// </summary>
        private static string EscapeSqlLiteral(string lsText)
        {
            return lsText == null ? null : lsText.Replace("'", "''");
        }

        /// <summary>
        /// Appends a step. startdate, enddate and percentcompleted are left DBNull, which the
        /// readers below treat as not completed.
        /// </summary>
        public void AddStatusItem(string lsId, string lsTitle, int liexpecteddurationinseconds, int liexpecteddurationinpercent, int liOrder)
        {
            writeToLogFile("adding " + lsTitle);

            // Rows are appended, so insertion order is the order GetHTMLList and saveStatusToDB
            // use. Duplicate ids are not checked.
            DataRow lcNewRow = coStatusTable.NewRow();
            lcNewRow["id"] = lsId;
            lcNewRow["title"] = lsTitle;
            lcNewRow["expecteddurationinseconds"] = liexpecteddurationinseconds;
            lcNewRow["expecteddurationinpercent"] = liexpecteddurationinpercent;
            lcNewRow["order"] = liOrder;
            coStatusTable.Rows.Add(lcNewRow);

            writeToLogFile("statustable has " + coStatusTable.Rows.Count.ToString());
        }

        /// <summary>
        /// Appends an info-level line to %temp%\status.log through ClueLog.
        /// </summary>
        public static void writeToLogFile(string logMessage, bool mynotrim=false)
        {
            WelraNex.ClueLog.log(logMessage, ClueLogLevel._2_INFO, "%temp%\\status.log", subname: "", notrim: mynotrim);

        }
        public void SetStatusPercent(string lsId, int percent)
        {
        }

        /// <summary>
        /// Renders the steps as an HTML table with one icon per row. Rows before the step named by
        /// lsStatus get the accept icon, the matching step gets the loading icon, and later rows
        /// get a transparent image. For example, titles A, B, C with lsStatus "B running" give
        /// accept, loading, transparent.
        /// </summary>
        public string GetHTMLList(string lsStatus)
        {
            writeToLogFile("GetHTMLList " + lsStatus);

            bool lbMatch = false;
            // An empty status sets the flag from the start, so every row gets the transparent
            // icon.
            if (lsStatus == "")
            {
                lbMatch = true;
            }
            string lsIcon = "<img src=`/fragments2/content/images/accept.svg` style=`width: 22px; height: 22px;` >";

            string lsHTML = "";
            lsHTML += "<table>";

            // Iterates in insertion order, not by the order column.
            foreach (DataRow dr in coStatusTable.Rows)
            {
                lsIcon = "<img src=`/fragments2/content/images/accept.svg` style=`width: 22px; height: 22px;` >";
                if (lbMatch == true)
                {
                    lsIcon = "<img src=`/fragments2/content/images/transparent.png` style=`width: 22px; height: 22px;` >";
                }

                // Matches when the status text begins with the title. Once any row matches, later
                // rows are transparent unless they also match, in which case they get the loading
                // icon too.
                if (lsStatus.StartsWith(dr["title"].ToString()))
                {
                    lbMatch = true;
                    lsIcon = "<img src=`/fragments2/content/images/loading.svg` style=`width: 22px; height: 22px;` >";
                }

                lsHTML += "<tr><td style=`width: 36px;`>" + lsIcon + "</td><td>" + dr["title"].ToString() + "</td></tr>";
            }
            lsHTML += "</table>";
            // Markup is built with backticks instead of quotes, and any apostrophe, e.g. in a
            // title, becomes a backtick. The returned string therefore contains no single quote.
            lsHTML = lsHTML.Replace("'", "`");
            writeToLogFile("GetHTMLList return " + lsHTML);
            return lsHTML;
        }
        /// <summary>
        /// Updates every row whose id text equals lsId; an unknown id changes nothing.
        /// </summary>
        public void SetExpectedDurationInSeconds(string lsId, int liSeconds)
        {
            foreach (DataRow dr in coStatusTable.Rows)
            {
                // Compares against the Guid's string form, which is lower-case with hyphens, so
                // lsId must be in that form to match.
                if (dr["id"].ToString() == lsId)
                {
                    dr["expecteddurationinseconds"] = liSeconds;
                }
            }
        }

        /// <summary>
        /// Walks the steps by ascending order and keeps overwriting with each not-completed title.
        /// The result is the title of the last unfinished step, or "" when all steps are at 100 or
        /// the table is empty.
        /// </summary>
        public string GetStatusText()
        {
            string lsStatus = "";
            foreach (DataRow dr in coStatusTable.Select("", "order asc"))
            {
                // DBNull prints as "", so steps with no percentcompleted count as unfinished.
                if (dr["percentcompleted"].ToString() != "100")
                {
                    lsStatus = dr["title"].ToString();
                }
            }
            return lsStatus;
        }

        public int GetStatusPercentStep(string lsId)
        {
            return 0;
        }

        /// <summary>
        /// Sums expecteddurationinpercent for the first step, whatever its state, plus every later
        /// step whose percentcompleted is 100. For example, percents 10, 30, 60 with only the
        /// second completed give 40.
        /// </summary>
        public int GetStatusPercentTotal()
        {
            int iStatusPercentTotal = 0;
            bool lbShowPercent = true;
            foreach (DataRow dr in coStatusTable.Select("", "order asc"))
            {
                // Only the first step is guarded: a missing or non-numeric percent there adds
                // nothing.
                if (lbShowPercent)
                {
                    try
                    {
                        iStatusPercentTotal += Convert.ToInt32(dr["expecteddurationinpercent"].ToString());
                    }
                    catch
                    {
                    }
                }
                else
                {
                    if (dr["percentcompleted"].ToString() == "100")
                    {
                        iStatusPercentTotal += Convert.ToInt32(dr["expecteddurationinpercent"].ToString());
                    }
                }
                lbShowPercent = false;
            }
            // A zero total, including an empty table, is reported as 5.
            if (iStatusPercentTotal == 0)
            {
                iStatusPercentTotal = 5;
            }
            return iStatusPercentTotal;
        }

        public int GetStatusEstimatedSecondsStep(string lsId)
        {
            return 16;
        }

        public int GetStatusEstimatedSecondsTotal()
        {
            return 0;
        }

        /// <summary>
        /// Changes one field of a saved step in place. It finds the slot whose status&lt;NNN&gt;id
        /// entry holds lsFieldId, then updates status&lt;NNN&gt;&lt;lsFieldName&gt; for the same
        /// item.
        /// </summary>
        public void updateStatusToDB(string lsItemId, string lsClientId, string lsFieldId, string lsFieldName, string lsFieldValue, string lsConnectionString)
        {
            clsDB myDB = new clsDB("");
            myDB.ConnectionString = lsConnectionString;
            myDB.Connected = true;

            String myCounter = "";
            // Matches any name ending in id for this item, not only status entries. If several
            // match, the last one read sets the slot.
            foreach (DataRow dr in myDB.GetDataTable("select * from wiz_fastmeta where fastwrapperid='" + EscapeSqlLiteral(lsItemId) + "' and [name] like '%id' and [value]='" + EscapeSqlLiteral(lsFieldId) + "'").Rows)
            {
                // Derives the slot by stripping "status" and "id", e.g. status002id becomes 002.
                // With no match the slot stays "", and the update targets status<lsFieldName>.
                myCounter = dr["name"].ToString().Replace("status", "");
                myCounter = myCounter.Replace("id", "");
            }

            writeToLogFile("UPDATE [wiz_fastmeta] SET [value]='" + EscapeSqlLiteral(lsFieldValue) + "' where fastwrapperid='" + EscapeSqlLiteral(lsItemId) + "' and [name]='status" + EscapeSqlLiteral(myCounter + lsFieldName) + "'");

            // Updates every row for this item with that name. Zero rows is not an error.
            myDB.ExecuteCommand("UPDATE [wiz_fastmeta] SET [value]='" + EscapeSqlLiteral(lsFieldValue) + "' where fastwrapperid='" + EscapeSqlLiteral(lsItemId) + "' and [name]='status" + EscapeSqlLiteral(myCounter + lsFieldName) + "'");
            myDB.Connected = false;
        }

        /// <summary>
        /// Rewrites the whole table for this client and item. It first removes every slot from 000
        /// to 099, then inserts eight name/value rows per step in slot order.
        /// </summary>
        public void saveStatusToDB(string lsItemId, string lsClientId, string lsConnectionString)
        {
            clsDB myDB = new clsDB("");
            myDB.ConnectionString = lsConnectionString;
            myDB.Connected = true;

            string lsSqlClientId = EscapeSqlLiteral(lsClientId);
            string lsSqlItemId = EscapeSqlLiteral(lsItemId);

            // remove existing records
            for (var loop = 0; loop < 100; loop++)
            {
                // Formats the slot as three digits (0 becomes 000), matching the names written
                // below. This runs eight deletes per slot, 800 commands in all.
                string filename = loop.ToString("000");
                myDB.ExecuteCommand("delete from [wiz_fastmeta] where [clientid]='" + lsSqlClientId + "' and [fastwrapperid]='" + lsSqlItemId + "' and [name]='status" + filename + "id'");
                myDB.ExecuteCommand("delete from [wiz_fastmeta] where [clientid]='" + lsSqlClientId + "' and [fastwrapperid]='" + lsSqlItemId + "' and [name]='status" + filename + "title'");
                myDB.ExecuteCommand("delete from [wiz_fastmeta] where [clientid]='" + lsSqlClientId + "' and [fastwrapperid]='" + lsSqlItemId + "' and [name]='status" + filename + "order'");
                myDB.ExecuteCommand("delete from [wiz_fastmeta] where [clientid]='" + lsSqlClientId + "' and [fastwrapperid]='" + lsSqlItemId + "' and [name]='status" + filename + "expecteddurationinseconds'");
                myDB.ExecuteCommand("delete from [wiz_fastmeta] where [clientid]='" + lsSqlClientId + "' and [fastwrapperid]='" + lsSqlItemId + "' and [name]='status" + filename + "expecteddurationinpercent'");
                myDB.ExecuteCommand("delete from [wiz_fastmeta] where [clientid]='" + lsSqlClientId + "' and [fastwrapperid]='" + lsSqlItemId + "' and [name]='status" + filename + "startdate'");
                myDB.ExecuteCommand("delete from [wiz_fastmeta] where [clientid]='" + lsSqlClientId + "' and [fastwrapperid]='" + lsSqlItemId + "' and [name]='status" + filename + "enddate'");
                myDB.ExecuteCommand("delete from [wiz_fastmeta] where [clientid]='" + lsSqlClientId + "' and [fastwrapperid]='" + lsSqlItemId + "' and [name]='status" + filename + "percentcompleted'");
            }

            // save records
            int loopcounter = 0;
            // Slots are assigned by row insertion order, starting at 000, independent of the order
            // column.
            foreach (DataRow dr in coStatusTable.Rows)
            {
                // The same three-digit form as the delete loop, so the next save removes these
                // rows.
                string filename = loopcounter.ToString("000");
                writeToLogFile("insert into [wiz_fastmeta] ([id], [clientid], [fastwrapperid], [name], [value]) VALUES ('" + Guid.NewGuid().ToString() + "','" + lsSqlClientId + "','" + lsSqlItemId + "','status" + filename + "id','" + dr["id"].ToString() + "')");
                myDB.ExecuteCommand("insert into [wiz_fastmeta] ([id], [clientid], [fastwrapperid], [name], [value]) VALUES ('" + Guid.NewGuid().ToString() + "','" + lsSqlClientId + "','" + lsSqlItemId + "','status" + filename + "id','" + dr["id"].ToString() + "')");
                myDB.ExecuteCommand("insert into [wiz_fastmeta] ([id], [clientid], [fastwrapperid], [name], [value]) VALUES ('" + Guid.NewGuid().ToString() + "','" + lsSqlClientId + "','" + lsSqlItemId + "','status" + filename + "title','" + EscapeSqlLiteral(dr["title"].ToString()) + "')");
                myDB.ExecuteCommand("insert into [wiz_fastmeta] ([id], [clientid], [fastwrapperid], [name], [value]) VALUES ('" + Guid.NewGuid().ToString() + "','" + lsSqlClientId + "','" + lsSqlItemId + "','status" + filename + "order','" + dr["order"].ToString() + "')");
                myDB.ExecuteCommand("insert into [wiz_fastmeta] ([id], [clientid], [fastwrapperid], [name], [value]) VALUES ('" + Guid.NewGuid().ToString() + "','" + lsSqlClientId + "','" + lsSqlItemId + "','status" + filename + "expecteddurationinseconds','" + dr["expecteddurationinseconds"].ToString() + "')");
                myDB.ExecuteCommand("insert into [wiz_fastmeta] ([id], [clientid], [fastwrapperid], [name], [value]) VALUES ('" + Guid.NewGuid().ToString() + "','" + lsSqlClientId + "','" + lsSqlItemId + "','status" + filename + "expecteddurationinpercent','" + dr["expecteddurationinpercent"].ToString() + "')");
                string lsStartDate = "";
                try
                {
                    // A DBNull or unconvertible date throws inside the try and is stored as "".
                    // Set dates use a sortable form such as 2000-01-31T08:05:00.
                    lsStartDate = Convert.ToDateTime(dr["startdate"]).ToString("yyyy-MM-ddTHH:mm:ss");
                }
                catch
                {
                }
                string lsEndDate = "";
                try
                {
                    lsEndDate = Convert.ToDateTime(dr["enddate"]).ToString("yyyy-MM-ddTHH:mm:ss");
                }
                catch
                {
                }
                // Missing dates and percentcompleted are written as empty values; loadStatusFromDB
                // turns them back into DBNull.
                myDB.ExecuteCommand("insert into [wiz_fastmeta] ([id], [clientid], [fastwrapperid], [name], [value]) VALUES ('" + Guid.NewGuid().ToString() + "','" + lsSqlClientId + "','" + lsSqlItemId + "','status" + filename + "startdate','" + lsStartDate + "')");
                myDB.ExecuteCommand("insert into [wiz_fastmeta] ([id], [clientid], [fastwrapperid], [name], [value]) VALUES ('" + Guid.NewGuid().ToString() + "','" + lsSqlClientId + "','" + lsSqlItemId + "','status" + filename + "enddate','" + lsEndDate + "')");
                myDB.ExecuteCommand("insert into [wiz_fastmeta] ([id], [clientid], [fastwrapperid], [name], [value]) VALUES ('" + Guid.NewGuid().ToString() + "','" + lsSqlClientId + "','" + lsSqlItemId + "','status" + filename + "percentcompleted','" + dr["percentcompleted"].ToString() + "')");

                loopcounter++;
            }

            myDB.Connected = false;
        }

        /// <summary>
        /// Rebuilds coStatusTable from the wiz_fastmeta rows of one item, across all clients. It
        /// creates one step per status&lt;NNN&gt;id entry and fills the step's other fields from
        /// the same slot.
        /// </summary>
        public void loadStatusFromDB(string lsItemId, string lsConnectionString)
        {
            // Clears existing steps first, so loading replaces rather than merges.
            coStatusTable.Clear();

            clsDB myDB = new clsDB("");
            myDB.ConnectionString = lsConnectionString;
            myDB.Connected = true;

            writeToLogFile("loadstatusfromdb fastwrapperid " + lsItemId);
            // Every meta row of the item is read once and then scanned for each slot below.
            DataTable lcWizFastMetaTable = myDB.GetDataTable("select * from wiz_fastmeta where fastwrapperid='" + EscapeSqlLiteral(lsItemId) + "' ");

            String myName;
            String myCounter = "";
            // No ORDER BY is used, so steps are appended in whatever order the database returns
            // them, not by slot.
            foreach (DataRow dr in myDB.GetDataTable("select * from wiz_fastmeta where fastwrapperid='" + EscapeSqlLiteral(lsItemId) + "' and [name] like '%id'").Rows)
            {
                myName = dr["name"].ToString();
                if (myName.StartsWith("status"))
                {
                    writeToLogFile("found " + myName);
                    // Strips the prefix and suffix to get the slot, e.g. status001id becomes 001.
                    myCounter = myName.Replace("status", "");
                    myCounter = myCounter.Replace("id", "");
                    writeToLogFile("counter is " + myCounter);
                    DataRow myStatusRow = coStatusTable.NewRow();
                    myStatusRow["id"] = dr["value"].ToString();
                    writeToLogFile("id is " + dr["value"].ToString());

                    // Full scan of the item's rows per slot; each field name is matched exactly,
                    // so other slots' entries are ignored.
                    foreach (DataRow drMeta in lcWizFastMetaTable.Rows)
                    {
                        if (drMeta["name"].ToString() == "status" + myCounter + "title")
                        {
                            writeToLogFile("title is " + drMeta["value"].ToString());
                            myStatusRow["title"] = drMeta["value"].ToString();
                        }
                        if (drMeta["name"].ToString() == "status" + myCounter + "order")
                        {
                            writeToLogFile("order is " + drMeta["value"].ToString());
                            myStatusRow["order"] = drMeta["value"].ToString();
                        }
                        if (drMeta["name"].ToString() == "status" + myCounter + "expecteddurationinseconds")
                        {
                            writeToLogFile("expecteddurationinseconds is " + drMeta["value"].ToString());
                            // Unlike dates and percentcompleted, this conversion is not guarded,
                            // so an empty or non-numeric value throws out of the load.
                            myStatusRow["expecteddurationinseconds"] = Convert.ToInt32(drMeta["value"].ToString());
                        }
                        if (drMeta["name"].ToString() == "status" + myCounter + "expecteddurationinpercent")
                        {
                            writeToLogFile("expecteddurationinpercent is " + drMeta["value"].ToString());
                            myStatusRow["expecteddurationinpercent"] = Convert.ToInt32(drMeta["value"].ToString());
                        }
                        if (drMeta["name"].ToString() == "status" + myCounter + "startdate")
                        {
                            writeToLogFile("startdate is " + drMeta["value"].ToString());
                            try
                            {
                                // An empty saved date fails conversion and leaves the column
                                // DBNull.
                                myStatusRow["startdate"] = Convert.ToDateTime(drMeta["value"].ToString());
                            }
                            catch
                            {
                            }
                        }
                        if (drMeta["name"].ToString() == "status" + myCounter + "enddate")
                        {
                            writeToLogFile("enddate is " + drMeta["value"].ToString());
                            try
                            {
                                myStatusRow["enddate"] = Convert.ToDateTime(drMeta["value"].ToString());
                            }
                            catch
                            {
                            }
                        }
                        if (drMeta["name"].ToString() == "status" + myCounter + "percentcompleted")
                        {
                            writeToLogFile("percentcompleted is " + drMeta["value"].ToString());
                            try
                            {
                                myStatusRow["percentcompleted"] = Convert.ToInt32(drMeta["value"].ToString());
                            }
                            catch
                            {
                            }
                        }

                    }
                    // Added even when no title or other fields were found for the slot; those
                    // columns stay DBNull.
                    coStatusTable.Rows.Add(myStatusRow);
                }
            }

            myDB.Connected = false;
            writeToLogFile("loadstatusfromdb: found " + coStatusTable.Rows.Count.ToString());
        }
    }
}
