/*
 * Builds a per-client list of mobile apps from Microsoft Graph, marks which rollout wave groups
 * each app is assigned to, and renders that list as an HTML table. deploymentGetData reads the
 * client's tenant and wave group ids from the database, fetches apps, a group table and per-app
 * assignments through clsMSGraphAPI, and adds shelper_* columns for assignments, intent, wave
 * membership and a hidden search tag. deploymentGetHTML expects exactly those columns, so it must
 * be fed the table deploymentGetData returns. The two private encoders escape values for the JSON,
 * JavaScript and HTML layers the markup nests them in.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Ionic.Zip;
using Microsoft.Win32;
using Newtonsoft.Json;
using OffregLib;
using Deliveries;
using System.Net.Http;
using WelraNex;
using System.Security.Cryptography.X509Certificates;
using Ionic.Zlib;
using System.Security.Cryptography;
using System.Net.NetworkInformation;
using System.Data.SqlClient;
using System.Security.Policy;

namespace elements
{
    public partial class clsWebElements
    {
        /// <summary>
        /// Returns the Graph app list with extra shelper_* string columns filled per app; failures
        /// inside the Graph section are swallowed, so the caller gets whatever loApps held when the
        /// failure happened.
        /// </summary>
        public static DataTable deploymentGetData(string lsClientId, string lsGuidelineId, string lsLanguage, string lsConnectionString, string lsApplicationPath, string lsMapPath)
        {
            writeToLogFile("deploymentgetdata", ClueLogLevel._2_INFO);
            DataTable loDataTable = new DataTable();

            clsDB loDatabase = new clsDB("");
            loDatabase.ConnectionString = lsConnectionString;
            // A 1800-second timeout, then READ UNCOMMITTED, so the lookups below read without
            // waiting on other transactions' locks and may see uncommitted rows.
            loDatabase.TimeOut = 1800;
            loDatabase.Connected = true;
            loDatabase.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // Doubling apostrophes keeps the id inside the quoted SQL literals below, e.g. O'Neil
            // becomes O''Neil; null becomes an empty id.
            String lsSafeClientId = (lsClientId ?? "").Replace("'", "''");

            String lsDomain = "";
            // Loads every general setting row for the client, then filters in memory for sname
            // 'IntuneTenant'; if several rows match, the last one wins, and if none match the
            // domain stays empty.
            foreach (DataRow loRow in loDatabase.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + lsSafeClientId + "'", true).Select("sname='IntuneTenant'"))
            {
                lsDomain = loRow["svalue"].ToString();
            }


            String lsGroupIdWave0 = "";
            String lsGroupIdWave1 = "";
            String lsGroupIdWave2 = "";
            String lsGroupIdWave3 = "";
            String lsGroupIdWave4 = "";
            String lsGroupIdWaveAll = "";
            String lsGroupIdAllUsersAdminUnit = "";

            // Guideline meta names are lower-cased before matching, so case doesn't matter; if a
            // name appears in more than one row, the last row read sets the value, and names not
            // listed here are ignored.
            foreach (DataRow loRow in loDatabase.GetDataTable("select * from obk_GuidelineMeta join obk_Guideline on obk_Guideline.Id=obk_GuidelineMeta.GuidelineId where ClientId='" + lsSafeClientId + "'", true).Rows)
            {
                switch (loRow["name"].ToString().ToLower())
                {
                    case "shopwave0":
                        lsGroupIdWave0 = loRow["value"].ToString();
                        break;
                    case "shopwave1":
                        lsGroupIdWave1 = loRow["value"].ToString();
                        break;
                    case "shopwave2":
                        lsGroupIdWave2 = loRow["value"].ToString();
                        break;
                    case "shopwave3":
                        lsGroupIdWave3 = loRow["value"].ToString();
                        break;
                    case "shopwave4":
                        lsGroupIdWave4 = loRow["value"].ToString();
                        break;
                    case "shopwaveall":
                        lsGroupIdWaveAll = loRow["value"].ToString();
                        break;
                    case "shopintuneadminunit":
                        lsGroupIdAllUsersAdminUnit = loRow["value"].ToString();
                        break;
                    case "shopintuneadminunitalt":
                        string ssss = loRow["value"].ToString();
                        break;



                }
            }

            // Two Graph clients are used: loMSGraphAPI, which gets true as its third token
            // argument, serves the app list and the first group lookup, and MyMSGraph, which gets
            // false, serves the group fallback and all assignment lookups.
            clsMSGraphAPI loMSGraphAPI = new clsMSGraphAPI();
            clsMSGraphAPI MyMSGraph = new clsMSGraphAPI();
            DataTable loApps = new DataTable();
            DataTable groupTable = new DataTable();
            try
            {
                loMSGraphAPI = new clsMSGraphAPI();
                writeToLogFile("getting access token for " + lsDomain, ClueLogLevel._2_INFO);
                // Tokens are cached per client under lsMapPath\FentatiaData\clients\<client
                // id>\graphcache; the domain comes from the IntuneTenant setting above.
                loMSGraphAPI.getAccessTokens(lsDomain, lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache", true);


                MyMSGraph = new clsMSGraphAPI();
                writeToLogFile("getting access token for " + lsDomain, ClueLogLevel._2_INFO);
                MyMSGraph.getAccessTokens(lsDomain, lsMapPath + "\\FentatiaData\\clients\\" + lsClientId + "\\graphcache",false);

                writeToLogFile("token is " + lsDomain, ClueLogLevel._2_INFO);

                loApps = loMSGraphAPI.getMobileAppList(false);

                try
                {
                    // If this call throws, groupTable stays the empty table made above, so the
                    // fallback below runs.
                    groupTable = loMSGraphAPI.getGroup("", true, lsGroupIdAllUsersAdminUnit,false);
                }
                catch { }
                try
                {
                    // Falls back to the second client whenever the first lookup returned no rows
                    // or failed.
                    if (groupTable.Rows.Count == 0)
                    {
                        groupTable = MyMSGraph.getGroup("", true, lsGroupIdAllUsersAdminUnit, false);
                    }
                }
                catch { }
                writeToLogFile("token is " + lsDomain, ClueLogLevel._2_INFO);

                // Only this column is guarded against already existing; the unguarded adds below
                // throw if a column name is already present, which ends enrichment through the
                // outer catch.
                try { loApps.Columns.Add("shelper_assignments", typeof(string)); } catch { }

                loApps.Columns.Add("shelper_comment", typeof(string));
                loApps.Columns.Add("shelper_searchtag", typeof(string));
                loApps.Columns.Add("shelper_wave0", typeof(string));
                loApps.Columns.Add("shelper_wave1", typeof(string));
                loApps.Columns.Add("shelper_wave2", typeof(string));
                loApps.Columns.Add("shelper_wave3", typeof(string));
                loApps.Columns.Add("shelper_wave4", typeof(string));
                loApps.Columns.Add("shelper_waveall", typeof(string));
                loApps.Columns.Add("shelper_intent", typeof(string));

                writeToLogFile("deploymentgetdata getmobileapplist " + loApps.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                writeToLogFile("deploymentgetdata grouptable " + groupTable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                writeToLogFile("lsGroupIdWave1 " + lsGroupIdWave1, ClueLogLevel._2_INFO);


                // Each app is processed in its own try, so one app's failure leaves its shelper
                // columns partly filled and the loop moves on.
                foreach (DataRow dr in loApps.Rows)
                {
                    try
                    {
                        DataTable assignableapptable = new DataTable();
                        try
                        {
                            // On failure the assignment table stays empty, so the app gets no
                            // assignments, intent or waves but still gets a search tag.
                            assignableapptable = MyMSGraph.getMobileAppAssignments(dr["id"].ToString(), groupTable, false, true);
                        }
                        catch { }

                        writeToLogFile("assignmentable has " + assignableapptable.Rows.Count.ToString(), ClueLogLevel._2_INFO);
                        // For this one fixed app id, every column of every assignment row is
                        // written to the log.
                        if (dr["id"].ToString() == "b1af2d6f-a84b-422a-ba27-04eb206df2b2")
                        {
                            writeToLogFile("this is adobe reader", ClueLogLevel._2_INFO);
                            foreach (DataRow addr in assignableapptable.Rows)
                            {
                                foreach (DataColumn dc in assignableapptable.Columns)
                                {
                                    writeToLogFile(dc.ColumnName + ":" + addr[dc.ColumnName].ToString(),ClueLogLevel._2_INFO);
                                }
                            }
                        }


                        // Only inclusion assignments count; group ids are appended with a trailing
                        // bar, e.g. two groups g1 and g2 give "g1|g2|".
                        foreach (DataRow drAssignment in assignableapptable.Select("shelper_assignmenttype='inclusion'"))
                        {
                            dr["shelper_assignments"] = dr["shelper_assignments"].ToString() + drAssignment["shelper_groupid"].ToString() + "|";

                            // Intents are kept once each by a substring check: assignments with
                            // intents required, required, available give "required|available|".
                            if (!dr["shelper_intent"].ToString().Contains(drAssignment["shelper_intent"].ToString()))
                            {
                                dr["shelper_intent"] = dr["shelper_intent"].ToString() + drAssignment["shelper_intent"].ToString() + "|";

                            }
                        }

                        writeToLogFile("assignments is " + dr["shelper_assignments"].ToString(), ClueLogLevel._2_INFO);

                        // Wave membership is a substring test on the bar-joined id list; when a
                        // wave's group id was not configured it is empty, Contains("") is true,
                        // and the column is set to an empty string, so the wave stays unmarked.
                        if (dr["shelper_assignments"].ToString().Contains(lsGroupIdWave0))
                        {
                            dr["shelper_wave0"] = lsGroupIdWave0;
                        }

                        if (dr["shelper_assignments"].ToString().Contains(lsGroupIdWave1))
                        {
                            dr["shelper_wave1"] = lsGroupIdWave1;
                        }
                        if (dr["shelper_assignments"].ToString().Contains(lsGroupIdWave2))
                        {
                            dr["shelper_wave2"] = lsGroupIdWave2;
                        }
                        if (dr["shelper_assignments"].ToString().Contains(lsGroupIdWave3))
                        {
                            dr["shelper_wave3"] = lsGroupIdWave3;
                        }
                        if (dr["shelper_assignments"].ToString().Contains(lsGroupIdWave4))
                        {
                            dr["shelper_wave4"] = lsGroupIdWave4;
                        }
                        if (dr["shelper_assignments"].ToString().Contains(lsGroupIdWaveAll))
                        {
                            dr["shelper_waveall"] = lsGroupIdWaveAll;
                        }



                        {


                            // The tag starts with "all" or "notwaveall" and appends each set wave,
                            // e.g. an app in wave all and wave 1 gives "all wave1", and one in
                            // waves 0 and 2 only gives "notwaveall wave0 wave2".
                            String lsSearchStuff = "all";
                            if (dr["shelper_waveall"].ToString() == "")
                            {
                                lsSearchStuff = "notwaveall";
                            }
                            if (dr["shelper_wave0"].ToString() != "")
                            {
                                lsSearchStuff = lsSearchStuff + " wave0";
                            }
                            if (dr["shelper_wave1"].ToString() != "")
                            {
                                lsSearchStuff = lsSearchStuff + " wave1";
                            }
                            if (dr["shelper_wave2"].ToString() != "")
                            {
                                lsSearchStuff = lsSearchStuff + " wave2";
                            }
                            if (dr["shelper_wave3"].ToString() != "")
                            {
                                lsSearchStuff = lsSearchStuff + " wave3";
                            }
                            if (dr["shelper_wave4"].ToString() != "")
                            {
                                lsSearchStuff = lsSearchStuff + " wave4";
                            }

                            dr["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchlisttag\">{ \"txtSearch\":\"" + EncodeJsonStringContent(dr["displayname"].ToString()) + "\", \"ddlWave\":\"" + lsSearchStuff + "\"}</div>";

                        }

                    }
                    catch
                    {



                    }
                }
            }
            catch { }




            loMSGraphAPI = null;

            // The caller receives a copy of loApps rather than loApps itself.
            DataTable loOutput = loApps.Copy();

            // Closes the database connection after resetting the isolation level.
            loDatabase.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            loDatabase.Connected = false;

            return loOutput;
        }

        /// <summary>
        /// Produces the inside of a JSON string literal: JsonConvert.ToString wraps the escaped
        /// value in double quotes and the Substring strips them, so null or empty input yields an
        /// empty string.
        /// </summary>
        private static String EncodeJsonStringContent(String lsValue)
        {
            String lsJson = JsonConvert.ToString(lsValue ?? "", '"', StringEscapeHandling.EscapeHtml);
            return lsJson.Substring(1, lsJson.Length - 2);
        }

        /// <summary>
        /// Escapes a value for a JSON string that itself sits inside a JavaScript string inside an
        /// HTML attribute: JSON-escape, JSON-escape again, then HTML-encode. Example: a"b becomes
        /// a\"b, then a\\\"b, then a\\\&amp;quot;b; the browser decodes the entity, JavaScript
        /// leaves a\"b and JSON parsing gives a"b.
        /// </summary>
        private static String EncodeDialogValue(String lsValue)
        {
            String lsJsonContent = JsonConvert.ToString(lsValue ?? "", '"');
            lsJsonContent = lsJsonContent.Substring(1, lsJsonContent.Length - 2);
            return System.Net.WebUtility.HtmlEncode(EncodeJsonStringContent(lsJsonContent));
        }


        /// <summary>
        /// Writes one table row per app that has at least one wave column set; apps in no wave are
        /// left out.
        /// </summary>
        public static String deploymentGetHTML(DataTable loDataTable, string lsClientId, string lsLanguage, string lsApplicationPath, string lsMapPath)
        {
            DataTable loTranslation = new DataTable();

            // Translations come from the second table of content\menu.xml; if the file is missing
            // or unreadable, loTranslation stays an empty table and TranslateItem is passed that.
            if (File.Exists(@lsMapPath + "\\content\\menu.xml") == true)
            {
                try
                {
                    DataSet loDataSet = new DataSet();
                    loDataSet.ReadXml(@lsMapPath + "\\content\\menu.xml");
                    loTranslation = loDataSet.Tables[1].Copy();
                }
                catch { }
            }

            StringBuilder loOutput = new StringBuilder();

            loOutput.AppendLine("");
            loOutput.AppendLine("<table style='width: 100%;' class='gridsearchtable'>");

            String lsBackground = "#ffffff";

            foreach (DataRow dr in loDataTable.Rows)
            {


                if (dr["shelper_wave0"].ToString() != "" || dr["shelper_wave1"].ToString() != "" || dr["shelper_wave2"].ToString() != "" || dr["shelper_wave3"].ToString() != "" || dr["shelper_wave4"].ToString() != "" || dr["shelper_waveall"].ToString() != "")
                {
                    // The colour toggles before each written row, so the first row gets #eeeeee
                    // and rows then alternate; skipped apps don't affect the alternation.
                    if (lsBackground == "#eeeeee")
                    {
                        lsBackground = "#ffffff";
                    }
                    else
                    {
                        lsBackground = "#eeeeee";

                    }
                    loOutput.AppendLine("<tr style='background-color: " + lsBackground + "; height: 36px;'>");
                    loOutput.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(dr["shelper_intent"].ToString()) + "</td>");
                    // The search tag is appended without further encoding because
                    // deploymentGetData already built it as markup with an escaped display name.
                    loOutput.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(dr["displayname"].ToString()) + dr["shelper_searchtag"].ToString() + "</td>");
                    loOutput.AppendLine("<td>" + System.Net.WebUtility.HtmlEncode(dr["shelper_comment"].ToString()) + "<div style='display: none;'>" + System.Net.WebUtility.HtmlEncode(dr["shelper_assignments"].ToString()) + "</div></td>");
                    // The onclick passes a JavaScript string holding JSON with escaped quotes,
                    // which is why client id and language go through the triple-layer
                    // EncodeDialogValue.
                    loOutput.AppendLine("<td style='width: 36px;'><div onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + EncodeDialogValue(lsClientId) + "\\\",\\\"taskid\\\":\\\"\\\",\\\"language\\\":\\\"" + EncodeDialogValue(lsLanguage) + "\\\"}\",\"scheduleEditDialog\",true)' class=\"divButton\"><img src='/fragments2/Content/images/edit.svg' style='width: 22px; height: 22px;'></div></td>");


                    // Later checks overwrite earlier ones, so the highest set wave decides the
                    // preselected option, with wave all winning over numbered waves; e.g. waves 1
                    // and all set give "<translated rolloutwave> all".
                    String lsWaveText = "";

                    if (dr["shelper_wave0"].ToString() != "")
                    {
                        lsWaveText = clsString.TranslateItem("rolloutwave", "global", lsLanguage, ref loTranslation) + " 0";
                    }

                    if (dr["shelper_wave1"].ToString() != "")
                    {
                        lsWaveText = clsString.TranslateItem("rolloutwave", "global", lsLanguage, ref loTranslation) + " 1";
                    }
                    if (dr["shelper_wave2"].ToString() != "")
                    {
                        lsWaveText = clsString.TranslateItem("rolloutwave", "global", lsLanguage, ref loTranslation) + " 2";
                    }
                    if (dr["shelper_wave3"].ToString() != "")
                    {
                        lsWaveText = clsString.TranslateItem("rolloutwave", "global", lsLanguage, ref loTranslation) + " 3";
                    }
                    if (dr["shelper_wave4"].ToString() != "")
                    {
                        lsWaveText = clsString.TranslateItem("rolloutwave", "global", lsLanguage, ref loTranslation) + " 4";
                    }
                    if (dr["shelper_waveall"].ToString() != "")
                    {
                        lsWaveText = clsString.TranslateItem("rolloutwave", "global", lsLanguage, ref loTranslation) + " all";
                    }

                    loOutput.AppendLine("<td style='width: 200px;'>");
                    loOutput.AppendLine("<select class='chosen' style='width: 100%;'>");

                    // An empty first option lets the dropdown show no wave; each following option
                    // is marked selected only when its translated label equals lsWaveText.
                    loOutput.AppendLine("<option value=''></option>");

                    String lsSelected = "";
                    if (lsWaveText == clsString.TranslateItem("rolloutwave", "global", lsLanguage, ref loTranslation) + " 0")
                    {
                        lsSelected = " selected ";
                    }
                    loOutput.AppendLine("<option value='wave0' " + lsSelected + ">" + clsString.TranslateItem("rolloutwave", "global", lsLanguage, ref loTranslation) + " 0</option>");

                    lsSelected = "";
                    if (lsWaveText == clsString.TranslateItem("rolloutwave", "global", lsLanguage, ref loTranslation) + " 1")
                    {
                        lsSelected = " selected ";
                    }
                    loOutput.AppendLine("<option value='wave1' " + lsSelected + ">" + clsString.TranslateItem("rolloutwave", "global", lsLanguage, ref loTranslation) + " 1</option>");

                    lsSelected = "";
                    if (lsWaveText == clsString.TranslateItem("rolloutwave", "global", lsLanguage, ref loTranslation) + " 2")
                    {
                        lsSelected = " selected ";
                    }
                    loOutput.AppendLine("<option value='wave2' " + lsSelected + ">" + clsString.TranslateItem("rolloutwave", "global", lsLanguage, ref loTranslation) + " 2</option>");

                    lsSelected = "";
                    if (lsWaveText == clsString.TranslateItem("rolloutwave", "global", lsLanguage, ref loTranslation) + " 3")
                    {
                        lsSelected = " selected ";
                    }
                    loOutput.AppendLine("<option value='wave3' " + lsSelected + ">" + clsString.TranslateItem("rolloutwave", "global", lsLanguage, ref loTranslation) + " 3</option>");

                    lsSelected = "";
                    if (lsWaveText == clsString.TranslateItem("rolloutwave", "global", lsLanguage, ref loTranslation) + " 4")
                    {
                        lsSelected = " selected ";
                    }
                    loOutput.AppendLine("<option value='wave4' " + lsSelected + ">" + clsString.TranslateItem("rolloutwave", "global", lsLanguage, ref loTranslation) + " 4</option>");

                    lsSelected = "";
                    if (lsWaveText == clsString.TranslateItem("rolloutwave", "global", lsLanguage, ref loTranslation) + " all")
                    {
                        lsSelected = " selected ";
                    }
                    loOutput.AppendLine("<option value='waveall' " + lsSelected + ">" + clsString.TranslateItem("rolloutwave", "global", lsLanguage, ref loTranslation) + " all</option>");

                    loOutput.AppendLine("</select>");

                    loOutput.AppendLine("</td>");
                    loOutput.AppendLine("<td style='width: 36px;'><div class='divButton' onclick='jsoncommondialog(event,\"{\\\"clientid\\\":\\\"" + EncodeDialogValue(lsClientId) + "\\\",\\\"itemid\\\":\\\"" + EncodeDialogValue(dr["id"].ToString()) + "\\\",\\\"language\\\":\\\"" + EncodeDialogValue(lsLanguage) + "\\\"}\",\"intuneInfoDialog\",false)' ><img src='/fragments2/Content/images/intune.svg' title='" + clsString.TranslateItem("information", "scheduled", lsLanguage, ref loTranslation) + "' style='width: 22px; height: 22px;' /></div></td>");
                    // The app id is URL-escaped for the query string and then HTML-encoded for the
                    // single-quoted href attribute.
                    loOutput.AppendLine("<td style='width: 36px;'><a href='/fragments2/traces/reportssoftware/deploymentdetail?appid=" + System.Net.WebUtility.HtmlEncode(Uri.EscapeDataString(dr["id"].ToString())) + "'><div class='divButton'><img src='/fragments2/Content/images/report_pink_success.svg' style='width: 22px; height: 22px;' /></div></a></td>");
                    loOutput.AppendLine("</tr>");

                }
            }
            loOutput.AppendLine("</table>");

            return loOutput.ToString();
        }

    }
}
