/*
 * Builds HTML table fragments for the patch and backup pages and loads the backup data they show
 * from SQL through clsDB. The data methods (backupGetDataShare, backupGetDataDetailLog, and
 * backupGetDataDetail through clsReport) return DataTables with extra helper columns such as
 * shelper_*, simage_* and duration. The renderers (patchingGetHTMLPatchesForComputer and the
 * backupGetHTML* methods) read those columns by name, so each renderer must receive a table that
 * already carries them; for example, backupGetHTMDetailLog expects the duration and shelper_status
 * columns that backupGetDataDetailLog adds. Most renderers load translated header text from the
 * second table of content\menu.xml, colour rows alternately, and attach onclick handlers that pass
 * a small JSON payload to client-side functions.
 */
using WelraNex;
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Text;

namespace elements
{
    public partial class clsWebElements
    {

        /// <summary>
        /// Writes one table row per patch, each with an icon, the KB id, the title, the size, the
        /// last deployment date and an info button. A positive liHeight wraps the table in a scroll
        /// box of that many pixels; zero or a negative value leaves it unwrapped.
        /// </summary>
        public static string patchingGetHTMLPatchesForComputer(DataTable loDataTable, string lsClientId, string lsComputerId, int liHeight, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            StringBuilder lsHTML = new StringBuilder();

            // The translation table starts empty, so TranslateItem always gets a table even when
            // menu.xml is missing or fails to parse. Read errors are swallowed, and Tables[1] is
            // the second table that ReadXml infers from the file.
            DataTable loDTTranslation = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSetMenu = new DataSet();
                    loDataSetMenu.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loDTTranslation = loDataSetMenu.Tables[1].Copy();
                }
                catch
                {
                }
            }
            // The colour flips before each row is written, so rows alternate #eeeeee, #ffffff,
            // #eeeeee and so on, starting with the grey one.
            string lsRowColor = "#ffffff";
            // The closing div further down checks the same condition, so the opening and closing
            // tags always match; liHeight 400 gives a 400px scrolling box.
            if (liHeight > 0)
            {
                lsHTML.AppendLine("<div style='height: " + liHeight.ToString() + "px; width: 100%; overflow-y: scroll;'>");
            }
            lsHTML.AppendLine("<table style='width: 100%;'  class='gridsearchtable'>");
            // Any exception inside the loop, such as a missing column, stops rendering at that row
            // and is only logged. Rows already appended stay in the output, and the table is still
            // closed.
            try
            {
                foreach (DataRow loDataRow in loDataTable.Rows)
                {
                    if (lsRowColor == "#eeeeee")
                    {
                        lsRowColor = "#ffffff";
                    }
                    else
                    {
                        lsRowColor = "#eeeeee";
                    }
                    lsHTML.AppendLine("<tr style='background-color: " + lsRowColor + ";'>");
                    // shelper_image is inserted as cell markup rather than as an image URL; double
                    // quotes are turned into single quotes, the quoting the surrounding attributes
                    // use.
                    lsHTML.AppendLine("<td style='width: 36px;'>" + loDataRow["shelper_image"].ToString().Replace("\"", "'") + "</td>");

                    lsHTML.AppendLine("<td style='overflow: hidden; max-height: 36px; width: 90px; max-width: 90px;'>" + WebUtility.HtmlEncode(loDataRow["shelper_KBArticleID"].ToString()) + "</td>");
                    // The title attribute and the visible title text are HTML-encoded, while
                    // shelper_textdecoration goes into the style attribute and shelper_searchtag
                    // is appended as raw markup.
                    lsHTML.AppendLine("<td><div style='" + loDataRow["shelper_textdecoration"].ToString() + "' title='" + WebUtility.HtmlEncode(loDataRow["title"].ToString()) + "'>" + WebUtility.HtmlEncode(loDataRow["Title"].ToString()) + loDataRow["shelper_searchtag"].ToString() + "</div></td>");
                    lsHTML.AppendLine("<td style='overflow: hidden; max-height: 36px; width: 60px; max-width: 60px; text-align: right;'>" + loDataRow["shelper_Size"].ToString() + "</td>");
                    // The cell stays blank when LastDeploymentChangeTime is DBNull or cannot be
                    // converted, because Convert.ToDateTime throws and the empty catch keeps the
                    // empty default. Otherwise it shows a two-digit day, month and year separated
                    // by dots.
                    string lsLastDeploymentChangeTime = "";
                    try
                    {
                        lsLastDeploymentChangeTime = Convert.ToDateTime(loDataRow["LastDeploymentChangeTime"]).ToString("dd.MM.yy");
                    }
                    catch
                    {
                    }
                    lsHTML.AppendLine("<td style='overflow: hidden; max-height: 36px; width: 60px; max-width: 60px; text-align: right;'>" + lsLastDeploymentChangeTime + "</td>");

                    // Each \\\" in the C# source becomes \" in the page, which JavaScript reads as
                    // a quote, so jsoncommondialog receives
                    // {"clientid":"…","hotfixid":"…","language":"…"}, the dialog name
                    // patchTooltipDialog and false. The tooltip text uses the key "information"
                    // from the "scheduled" section.
                    lsHTML.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"hotfixid\\\":\\\"" + loDataRow["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"patchTooltipDialog\",false)' ><img src='" + lsApplicationPath + "/Content/images/info.svg' title='" + clsString.TranslateItem("information", "scheduled", lsLanguage, ref loDTTranslation) + "' style='width: 22px; height: 22px;' /></div></td>");

                    lsHTML.AppendLine("</tr>");
                }

            }
            catch (Exception e)
            {
                writeToLogFile("ex: " + e.Message, ClueLogLevel._2_INFO);
            }
            lsHTML.AppendLine("</table>");
            if (liHeight > 0)
            {
                lsHTML.AppendLine("</div>");
            }
            clsString loClsString = new clsString();
            return lsHTML.ToString();
        }
        /// <summary>
        /// Returns the 20 newest backup/restore task rows for one computer, ordered by FinishedDate
        /// descending, and adds a computed duration text and a status text for
        /// backupGetHTMDetailLog.
        /// </summary>
        public static DataTable backupGetDataDetailLog(string lsComputerId, string lsConnectionString)
        {
            clsDB loDb = new clsDB("");
            loDb.ConnectionString = lsConnectionString;
            loDb.TimeOut = 1800;
            // Setting Connected to true opens the connection, so it must come after
            // ConnectionString is assigned.
            loDb.Connected = true;
            // This query runs with dirty reads; the level is set back to READ COMMITTED before
            // disconnecting so the session is not left at the looser level.
            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsSQL = "";
            lsSQL += "SELECT TOP(20) * ";
            lsSQL += "FROM [pe_TaskBackupRestore] ";
            // Single quotes are doubled so the id stays one T-SQL string literal; a null id is
            // treated as an empty string.
            lsSQL += "WHERE ComputerId='" + (lsComputerId ?? "").Replace("'", "''") + "' ";
            lsSQL += "ORDER BY [FinishedDate] DESC ";
            DataTable loDataTable = loDb.GetDataTable(lsSQL, true);
            // The columns are added after loading, so every row starts with DBNull in them until
            // the loop fills them.
            loDataTable.Columns.Add("duration", typeof(string));
            loDataTable.Columns.Add("shelper_status", typeof(string));
            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                try
                {
                    // Both casts throw when either date is DBNull, and duration then stays DBNull
                    // and renders empty. Example: started 10:00:00 and finished 10:44:40 gives
                    // TotalMinutes 44.67, which Convert.ToInt32 rounds to 45, so the text is "45
                    // min".
                    DateTime ldStart = (DateTime)loDataRow["StartedDate"];
                    TimeSpan ts = (DateTime)loDataRow["FinishedDate"] - ldStart;
                    loDataRow["duration"] = Convert.ToInt32(ts.TotalMinutes).ToString() + " min";
                }
                catch
                {
                }
                // The status becomes the error text. An empty or DBNull ErrorMessage
                // (DBNull.ToString() is empty) or a missing column leaves it empty, and it then
                // becomes "success".
                loDataRow["shelper_status"] = "";
                try
                {
                    loDataRow["shelper_status"] = loDataRow["ErrorMessage"].ToString();
                }
                catch
                {
                }
                if (loDataRow["shelper_status"].ToString() == "")
                {
                    loDataRow["shelper_status"] = "success";
                }
            }

            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDb.Connected = false;
            loDb = null;
            return loDataTable;
        }
        /// <summary>
        /// Delegates to clsReport.GetBackups; the argument order there is connection string,
        /// application path, then computer id.
        /// </summary>
        public static DataTable backupGetDataDetail(string lsComputerId, string lsConnectionString, string lsApplicationPath)
        {
            clsReport loReport = new clsReport("");
            return loReport.GetBackups(lsConnectionString, lsApplicationPath, lsComputerId);
        }
        /// <summary>
        /// Renders the backups on a share in a fixed 900px scroll box with a grey translated header
        /// row. It reads Name, iFilesize, dLastModified and TaskRestoreid from the query, plus the
        /// shelper_image, simage_online, shelper_filename and shelper_searchtag columns that
        /// backupGetDataShare adds.
        /// </summary>
        public static string backupGetHTMLShare(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loDTTranslation = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSetMenu = new DataSet();
                    loDataSetMenu.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loDTTranslation = loDataSetMenu.Tables[1].Copy();
                }
                catch
                {
                }
            }
            StringBuilder lsHTML = new StringBuilder();
            string lsRowColor = "#ffffff";
            lsHTML.AppendLine("<div style='height: 900px; width: 100%; overflow-y: scroll;'>");
            lsHTML.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            lsHTML.AppendLine("<tr style='background-color: #cccccc; height: 36px;'>");
            lsHTML.AppendLine("<td style='width: 36px;'><img src='" + lsApplicationPath + "/content/images/transparent.png' style='width: 22px; height: 22px;'></td>");
            lsHTML.AppendLine("<td style='width: 36px;'><img src='" + lsApplicationPath + "/content/images/transparent.png' style='width: 22px; height: 22px;'></td>");
            lsHTML.AppendLine("<td>" + clsString.TranslateItem("lblTitleDeviceName", "global", lsLanguage, ref loDTTranslation) + "</td>");
            lsHTML.AppendLine("<td>" + clsString.TranslateItem("backupfilename", "deliveries.backup", lsLanguage, ref loDTTranslation) + "</td>");
            lsHTML.AppendLine("<td>" + clsString.TranslateItem("filesize", "global", lsLanguage, ref loDTTranslation) + " (GB)</td>");
            lsHTML.AppendLine("<td>" + clsString.TranslateItem("date", "global", lsLanguage, ref loDTTranslation) + "</td>");
            lsHTML.AppendLine("<td style='width: 36px;'></td>");
            lsHTML.AppendLine("<td style='width: 36px;'></td>");
            lsHTML.AppendLine("</tr>");
            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                if (lsRowColor == "#eeeeee")
                {
                    lsRowColor = "#ffffff";
                }
                else
                {
                    lsRowColor = "#eeeeee";
                }
                lsHTML.AppendLine("<tr style='background-color: " + lsRowColor + "; height: 36px;'>");
                // Here shelper_image holds a URL used as the src, while simage_online already
                // holds a whole img tag and is written as cell content. A leading "~" expands to
                // /fragments2, so "~/Content/images/x.svg" becomes
                // "/fragments2/Content/images/x.svg".
                lsHTML.AppendLine("<td style='width: 36px;'><img src='" + loDataRow["shelper_image"].ToString().Replace("\"", "'").Replace("~", "/fragments2") + "' style='width: 22px; height: 22px;'></td>");
                lsHTML.AppendLine("<td style='width: 36px;'>" + loDataRow["simage_online"].ToString().Replace("\"", "'").Replace("~", "/fragments2") + "</td>");
                lsHTML.AppendLine("<td>" + WebUtility.HtmlEncode(loDataRow["Name"].ToString()) + loDataRow["shelper_searchtag"].ToString() + "</td>");
                lsHTML.AppendLine("<td>" + WebUtility.HtmlEncode(loDataRow["shelper_filename"].ToString()) + "</td>");
                // backupGetDataShare's query has already divided the byte count by 1024 three
                // times, which is why the header adds "(GB)".
                lsHTML.AppendLine("<td>" + loDataRow["iFilesize"].ToString() + "</td>");
                // The date is written with DataRow's default ToString, so its format follows the
                // server's current culture.
                lsHTML.AppendLine("<td>" + loDataRow["dLastModified"].ToString() + "</td>");
                // The move and delete buttons send the same payload {clientid, backupid,
                // language}, where backupid is the task restore id taken from the row.
                lsHTML.AppendLine("<td style='width: 36px;'><div onclick='backupmovebuttonclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"backupid\\\":\\\"" + loDataRow["TaskRestoreid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class=\"divButton\"><img src='/fragments2/content/images/move_16.png' style='width: 22px; height: 22px;'></div></td>");
                lsHTML.AppendLine("<td style='width: 36px;'><div onclick='backupdeletebuttonclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"backupid\\\":\\\"" + loDataRow["TaskRestoreid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class=\"divButton\"><img src='/fragments2/content/images/trash.svg' style='width: 22px; height: 22px;'></div></td>");
                lsHTML.AppendLine("</tr>");
            }
            lsHTML.AppendLine("</table>");
            lsHTML.AppendLine("</div>");

            return lsHTML.ToString();
        }
        /// <summary>
        /// Renders one computer's backups in a 200px scroll box with three location icons (local,
        /// local USB, network) and restore, move and delete buttons. In these icon paths "~"
        /// expands to /fragments, unlike the share view, which uses /fragments2.
        /// </summary>
        public static string backupGetHTMLDetail(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loDTTranslation = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSetMenu = new DataSet();
                    loDataSetMenu.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loDTTranslation = loDataSetMenu.Tables[1].Copy();
                }
                catch
                {
                }
            }
            StringBuilder lsHTML = new StringBuilder();
            string lsRowColor = "#ffffff";
            lsHTML.AppendLine("<div style='height: 200px; width: 100%; overflow-y: scroll;'>");
            lsHTML.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            lsHTML.AppendLine("<tr style='background-color: #cccccc; height: 36px;'>");
            lsHTML.AppendLine("<td style='width: 36px;'><img src='/fragments2/content/images/restore.svg' style='width: 22px; height: 22px;'></td>");
            lsHTML.AppendLine("<td style='width: 36px;'><img src='/fragments2/content/images/localusb_16.png' style='width: 22px; height: 22px;'></td>");
            lsHTML.AppendLine("<td style='width: 36px;'><img src='/fragments2/content/images/network_16.png' style='width: 22px; height: 22px;'></td>");
            lsHTML.AppendLine("<td>" + clsString.TranslateItem("backupfilename", "deliveries.backup", lsLanguage, ref loDTTranslation) + "</td>");
            lsHTML.AppendLine("<td>" + clsString.TranslateItem("filesize", "global", lsLanguage, ref loDTTranslation) + " (GB)</td>");
            lsHTML.AppendLine("<td>" + clsString.TranslateItem("date", "global", lsLanguage, ref loDTTranslation) + "</td>");
            lsHTML.AppendLine("<td style='width: 36px;'></td>");
            lsHTML.AppendLine("<td style='width: 36px;'></td>");
            lsHTML.AppendLine("<td style='width: 36px;'></td>");
            lsHTML.AppendLine("</tr>");
            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                if (lsRowColor == "#eeeeee")
                {
                    lsRowColor = "#ffffff";
                }
                else
                {
                    lsRowColor = "#eeeeee";
                }
                lsHTML.AppendLine("<tr style='background-color: " + lsRowColor + "; height: 36px;'>");
                lsHTML.AppendLine("<td style='width: 36px;'><img src='" + loDataRow["simage_local"].ToString().Replace("\"", "'").Replace("~", "/fragments") + "' style='width: 22px; height: 22px;'></td>");
                lsHTML.AppendLine("<td style='width: 36px;'><img src='" + loDataRow["simage_localusb"].ToString().Replace("\"", "'").Replace("~", "/fragments") + "' style='width: 22px; height: 22px;'></td>");
                lsHTML.AppendLine("<td style='width: 36px;'><img src='" + loDataRow["simage_network"].ToString().Replace("\"", "'").Replace("~", "/fragments") + "' style='width: 22px; height: 22px;'></td>");
                lsHTML.AppendLine("<td>" + WebUtility.HtmlEncode(loDataRow["shelper_filename"].ToString()) + "</td>");
                // DataTable column lookup by name falls back to a case-insensitive match, so
                // "iFileSize" and "taskrestoreid" find columns whose names differ only in case.
                lsHTML.AppendLine("<td>" + loDataRow["iFileSize"].ToString() + "</td>");
                lsHTML.AppendLine("<td>" + loDataRow["dLastModified"].ToString() + "</td>");
                // The restore payload has the same fields as move and delete plus a computerid
                // field that is always written empty.
                lsHTML.AppendLine("<td style='width: 36px;'><div onclick='backuprestorebuttonclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"backupid\\\":\\\"" + loDataRow["taskrestoreid"].ToString() + "\\\",\\\"computerid\\\":\\\"\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class=\"divButton\"><img src='/fragments2/content/images/restore.svg' style='width: 22px; height: 22px;'></div></td>");
                lsHTML.AppendLine("<td style='width: 36px;'><div onclick='backupmovebuttonclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"backupid\\\":\\\"" + loDataRow["taskrestoreid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class=\"divButton\"><img src='/fragments2/content/images/move_16.png' style='width: 22px; height: 22px;'></div></td>");
                lsHTML.AppendLine("<td style='width: 36px;'><div onclick='backupdeletebuttonclick(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"backupid\\\":\\\"" + loDataRow["taskrestoreid"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\")' class=\"divButton\"><img src='/fragments2/content/images/trash.svg' style='width: 22px; height: 22px;'></div></td>");
                lsHTML.AppendLine("</tr>");
            }
            lsHTML.AppendLine("</table>");
            lsHTML.AppendLine("</div>");
            return lsHTML.ToString();
        }
        /// <summary>
        /// Renders the log rows from backupGetDataDetailLog under translated headers for date,
        /// duration and message. "Duration" resolves to the added duration column through the
        /// case-insensitive lookup, and only the status text is HTML-encoded.
        /// </summary>
        public static string backupGetHTMDetailLog(DataTable loDataTable, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loDTTranslation = new DataTable();
            if (File.Exists(lsMapPath + "\\content\\menu.xml"))
            {
                try
                {
                    DataSet loDataSetMenu = new DataSet();
                    loDataSetMenu.ReadXml(lsMapPath + "\\content\\menu.xml");
                    loDTTranslation = loDataSetMenu.Tables[1].Copy();
                }
                catch
                {
                }
            }
            StringBuilder lsHTML = new StringBuilder();
            string lsRowColor = "#ffffff";
            lsHTML.AppendLine("<div style='height: 200px; width: 100%; overflow-y: scroll;'>");
            lsHTML.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            lsHTML.AppendLine("<tr style='background-color: #cccccc; height: 36px;'>");
            lsHTML.AppendLine("<td style='width: 30%'>" + clsString.TranslateItem("date", "global", lsLanguage, ref loDTTranslation) + "</td>");
            lsHTML.AppendLine("<td style='width: 20%'>" + clsString.TranslateItem("duration", "global", lsLanguage, ref loDTTranslation) + "</td>");
            lsHTML.AppendLine("<td style='width: 50%'>" + clsString.TranslateItem("message", "global", lsLanguage, ref loDTTranslation) + "</td>");
            lsHTML.AppendLine("</tr>");
            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                if (lsRowColor == "#eeeeee")
                {
                    lsRowColor = "#ffffff";
                }
                else
                {
                    lsRowColor = "#eeeeee";
                }
                lsHTML.AppendLine("<tr style='background-color: " + lsRowColor + "; height: 36px;'>");
                lsHTML.AppendLine("<td>" + loDataRow["FinishedDate"].ToString() + "</td>");
                lsHTML.AppendLine("<td>" + loDataRow["Duration"].ToString() + "</td>");
                lsHTML.AppendLine("<td>" + WebUtility.HtmlEncode(loDataRow["shelper_status"].ToString()) + "</td>");
                lsHTML.AppendLine("</tr>");
            }
            lsHTML.AppendLine("</table>");
            lsHTML.AppendLine("</div>");
            return lsHTML.ToString();
        }
        /// <summary>
        /// Lists computers in a 900px scroll box. The row whose id matches lsSelectedComputerId,
        /// ignoring case, gets the active-row class and no row-level click handler; all other rows
        /// call backupcomputerclick. lsSelectedComputerId must not be null, because ToLower is
        /// called on it.
        /// </summary>
        public static string backupGetHTMLComputers(DataTable loDataTable, string lsClientId, string lsSelectedComputerId, string lsLanguage)
        {
            writeToLogFile("backupGetHTMLComputers: " + lsSelectedComputerId, ClueLogLevel._2_INFO);
            StringBuilder lsHTML = new StringBuilder();
            string lsRowColor = "#ffffff";
            lsHTML.AppendLine("<div style='height: 900px; width: 100%; overflow-y: scroll;'>");
            lsHTML.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");
            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                if (lsRowColor == "#eeeeee")
                {
                    lsRowColor = "#ffffff";
                }
                else
                {
                    lsRowColor = "#eeeeee";
                }
                // Each tr carries the computer id as its id attribute, both for the selected row
                // and for the other rows.
                if (loDataRow["id"].ToString().ToLower() == lsSelectedComputerId.ToLower())
                {
                    lsHTML.AppendLine("<tr id='" + loDataRow["id"].ToString() + "' class='gridsearchtableActiveRow' style='height: 36px; background-color: " + lsRowColor + ";' >");
                }
                else
                {
                    lsHTML.AppendLine("<tr id='" + loDataRow["id"].ToString() + "' onclick='backupcomputerclick(event)'  style='height: 36px; background-color: " + lsRowColor + ";'>");
                }
                lsHTML.AppendLine("<td style='width: 36px; cursor: pointer;'><img src='" + loDataRow["shelper_image"].ToString().Replace("\"", "'") + "' style='width: 22px; height: 22px;'></td>");
                // The power button opens jsoncommondialog with stagingPowerDialog and {clientid,
                // computerid, language}. Here simage_online is used as an image URL, whereas
                // backupGetDataShare stores a whole img tag in a column of that name.
                lsHTML.AppendLine("<td style='cursor: pointer; width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + lsClientId + "\\\",\\\"computerid\\\":\\\"" + loDataRow["id"].ToString() + "\\\",\\\"language\\\":\\\"" + lsLanguage + "\\\"}\",\"stagingPowerDialog\",false)' class='divButton'><img src='" + loDataRow["simage_online"].ToString() + "' style='width: 22px; height: 22px;'></div></td>");
                // The name and backup-age cells keep their own backupcomputerclick handlers, so
                // clicking them fires the handler even on the selected row.
                lsHTML.AppendLine("<td style='cursor: pointer;' onclick='backupcomputerclick(event)'>" + WebUtility.HtmlEncode(loDataRow["shelper_name"].ToString()) + loDataRow["shelper_searchtag"].ToString() + "</div></td>");
                lsHTML.AppendLine("<td style='cursor: pointer;' onclick='backupcomputerclick(event)'>" + loDataRow["shelper_backupage"].ToString() + "</td>");
                // simage_status is written as raw cell markup.
                lsHTML.AppendLine("<td style='width: 36px;'>" + loDataRow["simage_status"].ToString() + "</td>");
                lsHTML.AppendLine("</tr>");
            }
            lsHTML.AppendLine("</table>");
            lsHTML.AppendLine("</div>");
            return lsHTML.ToString();
        }
        /// <summary>
        /// Loads every backup file on the client's internal shares together with its computer, an
        /// active terminal session and the share id, and leaves out backups that have a
        /// deletebackup broker task. It then adds the icon, online-state, file-name and hidden
        /// search-tag columns that backupGetHTMLShare renders.
        /// </summary>
        public static DataTable backupGetDataShare(string lsClientId, string lsConnectionString, string lsApplicationPath)
        {

            clsDB loDb = new clsDB("");
            loDb.ConnectionString = lsConnectionString;
            loDb.TimeOut = 1800;
            loDb.Connected = true;

            // The default of 90 applies when no hostdeaddays row exists; with several rows, the
            // last one read wins. The value must be an integer string, because it is converted for
            // every row outside any try.
            string lsHostDeadDays = "90";
            string lsSQL = "SELECT * FROM [cus_General] WHERE [client_id]='" + (lsClientId ?? "").Replace("'", "''") + "' AND [sName]='hostdeaddays'";
            DataTable loDT = loDb.GetDataTable(lsSQL, true);
            foreach (DataRow loDataRow in loDT.Rows)
            {
                lsHostDeadDays = loDataRow["sValue"].ToString();
            }

            loDb.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            lsSQL = "";
            // The query divides iFileSize by 1024 three times and returns it under the same name.
            // The matching task is chosen by comparing its Id, as 36-character text, with the
            // first 36 characters of sFileName.
            lsSQL += "SELECT trc_Computer.*, trc_rawTerminalSession.*, pe_internalbackupshares.table_id [shareid], sFileName, iFileSize / 1024 / 1024 / 1024 [iFileSize] , dLastModified, pe_TaskBackupRestore.Id [TaskRestoreId] FROM [pe_InternalBackup] ";
            lsSQL += ", (SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[Id]=[trc_ComputerMeta].[Computerid] AND [Name]='wirelessstate') [wirelessstate], ";
            lsSQL += "(SELECT TOP(1) [Value] FROM [trc_ComputerMeta] WHERE [trc_computer].[Id]=[trc_ComputerMeta].[Computerid] AND [Name]='donotdisturb') [donotdisturb], ";
            lsSQL += "(SELECT TOP(1) trc_rawDriver.[Id] FROM trc_rawDriver WHERE trc_rawDriver.ComputerId=trc_Computer.Id AND ( trc_rawDriver.ClassGuid = '{5175d334-c371-4806-b3ba-71fd53c9258d}' and DeviceId not like 'ROOT\\WPD\\%' and trc_rawDriver.DeviceId not like 'SWD\\SENSORSANDLOCATIONENUM\\LPSENSORSWDEVICE%' and trc_rawDriver.DeviceId not like 'ACPI\\HPQ6000\\%')) [hasTouch],";
            lsSQL += "(select count([id]) from trc_rawWMI where WMIConfigId='B196D7EE-9F90-4C6E-9A4B-CBFBA5D03014' and value1 like 'pci\\ven_%' and LEN(value0)>0 and trc_rawWMI.ComputerId=trc_Computer.id) [isWorkStation] ";
            lsSQL += "JOIN pe_TaskBackupRestore on CONVERT(nvarchar(36),pe_TaskBackupRestore.Id)=SUBSTRING(sfilename,1,36) JOIN [trc_Computer] ON [trc_Computer].[Id]=pe_TaskBackupRestore.[computerid] ";
            // The LEFT JOIN picks one session per computer in a connected, active or busy state
            // with a non-empty user. Computers with no such session keep their row with NULL
            // session columns, so UserName, Domain and WorkstationName become empty strings in the
            // loop.
            lsSQL += "LEFT OUTER JOIN trc_rawTerminalSession ON [trc_rawTerminalSession].[Id]=(SELECT TOP(1) [id] from [trc_rawTerminalSession] WHERE ([State]='wtsconnected' or [State]='wtsactive' or [state]='WTSBusy') and UserName<>'' AND [ComputerId]=[trc_Computer].[Id]) ";
            lsSQL += "LEFT OUTER JOIN pe_internalbackupshares ON [pe_internalbackupshares].[sShare]=pe_InternalBackup.sShare ";
            // Both checks must find no deletebackup broker task for the backup, one matching the
            // parameter as 36-character text and one matching it directly, so a backup with a
            // deletion queued drops out of the list.
            lsSQL += "WHERE (SELECT TOP(1) [Id] FROM [pe_BrokerTask] WHERE CONVERT(nvarchar(36),[pe_BrokerTask].[sParameter])=CONVERT(nvarchar(36),pe_TaskBackupRestore.Id) AND [sCommand]='deletebackup') IS NULL ";
            lsSQL += "AND (SELECT TOP(1) [Id] FROM [pe_BrokerTask] WHERE [sCommand]='deletebackup' AND [sParameter]=pe_taskBackupRestore.Id) IS NULL ";
            // The client filter is applied to the computer's ClientId, with quotes doubled as in
            // the first query.
            lsSQL += "AND [trc_Computer].[ClientId]='" + (lsClientId ?? "").Replace("'", "''") + "' ";
            DataTable loDataTable = loDb.GetDataTable(lsSQL, true);
            loDataTable.Columns.Add("shelper_image", typeof(string));
            loDataTable.Columns.Add("simage_online", typeof(string));
            loDataTable.Columns.Add("shelper_filename", typeof(string));
            loDataTable.Columns.Add("shelper_searchtag", typeof(string));

            clsString loClsString = new clsString();
            foreach (DataRow loDataRow in loDataTable.Rows)
            {
                try
                {
                    // If GetImageForPC or a column read throws, shelper_image stays DBNull and the
                    // rendered src is empty.
                    loDataRow["shelper_image"] = lsApplicationPath + "/Content/images/" + loClsString.GetImageForPC(loDataRow["HasBattery"].ToString(), loDataRow["PCManufacturer"].ToString(), loDataRow["PCModel"].ToString(), loDataRow["OperatingSystem"].ToString(), loDataRow["hastouch"].ToString(), loDataRow["isworkstation"].ToString());
                }
                catch
                {
                }
                // Wireless counts as on only when the value is exactly the lowercase string
                // "true"; DBNull gives "" and so false.
                bool lbWirelessOn = false;
                try
                {
                    if (loDataRow["wirelessstate"].ToString() == "true")
                    {
                        lbWirelessOn = true;
                    }
                }
                catch
                {
                }
                // lastpingdate must be a non-null date, because this cast sits outside any try.
                // The returned file name is wrapped into a complete img tag with padding, and the
                // later search tags test that tag's text.
                loDataRow["simage_online"] = "<img src='" + lsApplicationPath + "/Content/images/" + loClsString.GetImageForOnline(
                    (DateTime)loDataRow["lastpingdate"], 10, Convert.ToInt32(lsHostDeadDays),
                    lbWirelessOn, loDataRow["donotdisturb"].ToString(), "", loDataRow["WorkstationName"].ToString(), loDataRow["UserName"].ToString(), loDataRow["Domain"].ToString()) + "' style='width: 22px; height: 22px; padding: 5px;' />";

                loDataRow["shelper_filename"] = loDataRow["sFileName"].ToString();
                // The name is HTML-encoded before it goes into the hidden search tag, because that
                // tag is emitted as raw markup.
                string lsName = WebUtility.HtmlEncode(loDataRow["name"].ToString());
                // The share tag always starts with "(all)", so share id 3 gives "(all) 3"; a
                // backup with no matching share row gives "(all) " with nothing after it.
                string lsSearchComputer = "(all)";
                lsSearchComputer += " " + loDataRow["shareid"].ToString();
                // The state words come from substrings of the img tag text. A tag containing "_on"
                // but not "dead" gives "(all) online alive", and one containing "dead" gives
                // "(all) dead".
                string lsSearchAliveDead = "(all)";
                if (loDataRow["simage_online"].ToString().Contains("_on"))
                {
                    lsSearchAliveDead += " online";
                }
                if (!loDataRow["simage_online"].ToString().Contains("dead"))
                {
                    lsSearchAliveDead += " alive";
                }
                if (loDataRow["simage_online"].ToString().Contains("dead"))
                {
                    lsSearchAliveDead += " dead";
                }

                // A hidden div with class searchtagalternate holds a JSON-like object mapping the
                // keys MainContent_txtSearchAlternate, MainContent_ddlAliveAlternate and
                // MainContent_ddlShare to the name and the two tag strings; the renderers append
                // it after the name.
                loDataRow["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtagalternate\">{ \"MainContent_txtSearchAlternate\":\"" + lsName + "\", \"MainContent_ddlAliveAlternate\":\"" + lsSearchAliveDead + "\", \"MainContent_ddlShare\":\"" + lsSearchComputer + "\" }</div>";
                // Every backslash in the tag is replaced by a space, so no escape sequences are
                // left in the JSON-like text; a name "a\b" becomes "a b".
                loDataRow["shelper_searchtag"] = loDataRow["shelper_searchtag"].ToString().Replace("\\", " ");
            }
            loClsString = null;
            loDb.Connected = false;
            loDb = null;
            return loDataTable;
        }
    }
}
