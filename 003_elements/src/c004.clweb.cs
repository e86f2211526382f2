/*
 * Builds an HTML panel of device reset and agent buttons for one computer, and maintains
 * per-client patch release lists in a SQL database. autopilotGet reads the computer's name,
 * client, hardware and profile, plus an optional menu XML file for translation, and returns markup
 * whose buttons call client-side script functions by name. ApplyPatchRules loads a client's
 * candidate updates through patchingGetDataRelease, matches each title against auto-release rules
 * with ContainsRule, and writes a patch group content row when a matching rule's delay has passed.
 * patchingGetDataRelease builds one SQL query from a side, two list sources and a visibility mode,
 * filters the rows again in memory and adds a hidden search tag column. Each method that touches
 * the database opens its own clsDB connection, switches it to read-uncommitted for its reads, and
 * sets read-committed again before disconnecting.
 */
using System;
using elements;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Text;
using System.IO.Compression;
using System.IO;
using Newtonsoft.Json;
using System.Net.Http;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Security.Cryptography;
using System.Security;

using Microsoft.Win32;
using Ionic.Zlib;
using WelraNex;
using TracesAndDeliveries;




#region ClassThree
namespace elements {
    public partial class clsWebElements {
        #region autopilotGet
        /// <summary>
        /// Returns the panel markup for one computer. The database name replaces lsComputerName
        /// when a row is found, lsWWARunning decides whether the third button is drawn, and
        /// lsHeight places the footer block near the bottom of the screen; lsWidth is parsed but
        /// not used in the markup.
        /// </summary>
        public static string autopilotGet(string lsComputerId, string lsSID, string lsComputerName, string lsOSLanguage, string lsUserName, string lsWWARunning, string lsHeight, string lsWidth, string lsConnectionString, string lsLanguage, string lsApplicationPath, string lsMapPath) {
            // Starts as an empty table so TranslateItem always gets a non-null table, even when
            // the menu file is missing or unreadable.
            DataTable dtMenu = new DataTable();
            if (System.IO.File.Exists(lsMapPath + "\\content\\menu.xml")) {
                try {
                    DataSet ds = new DataSet();

                    ds.ReadXml(lsMapPath + "\\content\\menu.xml");
                    // Takes the second table the XML produces; a file yielding fewer than two
                    // tables throws here, the catch swallows it and dtMenu stays empty.
                    dtMenu = ds.Tables[1].Copy();
                } catch { }
            }

            clsDB db = new clsDB("");
            db.ConnectionString = lsConnectionString;
            db.Connected = true;

            // Allows dirty reads on this connection for the lookups below; the level is set back
            // to read-committed before the connection is closed at the end of the method.
            db.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            string lsClientId = "";
            string lsPCManufacturer = "";
            string lsPCModel = "";
            string lsProfileName = "";


            // The id is quote-doubled before being placed in the SQL text, and null becomes an
            // empty id. The left joins can return one row per schedule, in which case the last
            // row's values win; with no row at all, the name keeps the caller's value and the
            // client, hardware and profile fields stay empty.
            foreach (DataRow dr in db.GetDataTable("SELECT * FROM trc_Computer left outer join pe_schedule on pe_schedule.host_id=trc_Computer.Id left outer join pe_profile on pe_profile.profile_id=pe_schedule.profile_id where id='" + (lsComputerId ?? "").Replace("'", "''") + "'", true).Rows) {
                lsComputerName = dr["name"].ToString();
                lsClientId = dr["clientid"].ToString();
                lsPCModel = dr["pcmodel"].ToString();
                lsPCManufacturer = dr["pcmanufacturer"].ToString();
                lsProfileName = dr["profiletitle"].ToString();
                dr["profile_id"].ToString();
            }

            DataTable dtCodeDB = db.GetDataTable("SELECT * FROM [ele_CodeDB]", true);

            StringBuilder sb = new StringBuilder();

            sb.AppendLine("<center>");
            sb.AppendLine("<div style='width: 90%; margin-top: 200px;'>");

            // The logo path is built from the client id, so a computer with no row yields a path
            // with an empty client segment.
            sb.AppendLine("<img src='" + lsApplicationPath + "/FentatiaData/clients/" + HttpUtility.HtmlEncode(lsClientId) + "/logo.png' style='width: 300px; height: 120px;' />");

            sb.AppendLine("<br />");

            sb.AppendLine("<table id='tableautopilot'>");
            sb.AppendLine("<tr>");

            // pcreset
            StringBuilder sbLink = new StringBuilder();
            sbLink.Append(lsApplicationPath + "/aspwebforms/shared/interface/autopilot.aspx");
            sbLink.Append("?computerid=" + lsComputerId);
            sbLink.Append("&computername=" + lsComputerName);
            sbLink.Append("&clientid=" + lsClientId);
            sbLink.Append("&hostaction=cleanpcreset");
            // The onclick names a script function, so the page that hosts this markup must define
            // cleanpcreset, factoryreset, downloadagent and exitnow for the buttons to act.
            sb.AppendLine("<td><div class='divButton' id='divpcreset' onclick='cleanpcreset()' style='border-radius: 12px; width: 160px; height: 160px;'><img src='/fragments2/content/images/resetpc.svg' style='border-radius: 12px; width: 140px; height: 140px;' /></div></td>");

            // factoryreset
            StringBuilder sbLink2 = new StringBuilder();
            sbLink2.Append(lsApplicationPath + "/aspwebforms/shared/interface/autopilot.aspx");
            sbLink2.Append("?computerid=" + lsComputerId);
            sbLink2.Append("&computername=" + lsComputerName);
            sbLink2.Append("&clientid=" + lsClientId);
            sbLink2.Append("&hostaction=factoryreset");
            sb.AppendLine("<td><div class='divButton' id='divfactoryreset' onclick='factoryreset()' style='border-radius: 12px; width: 160px; height: 160px;'><img src='/fragments2/content/images/factoryreset.svg' style='border-radius: 12px; width: 150px; height: 150px;' /></div></td>");

            // Only the text "true", in any letter case, hides the download button; any other
            // value, including an empty string, shows it, and a null value throws at ToLower.
            if (lsWWARunning.ToLower() != "true") {
                // downloadagent
                StringBuilder sbLink4 = new StringBuilder();
                sbLink4.Append(lsApplicationPath + "/aspwebforms/shared/interface/autopilot.aspx");
                sbLink4.Append("?computerid=" + lsComputerId);
                sbLink4.Append("&computername=" + lsComputerName);
                sbLink4.Append("&clientid=" + lsClientId);
                sbLink4.Append("&hostaction=downloadagent");
                sb.AppendLine("<td><div class='divButton' id='divdownloadagent' onclick='downloadagent()' style='border-radius: 12px; width: 160px; height: 160px;'><img src='/fragments2/content/images/icon-fentatia-deliveries.svg' style='border-radius: 12px; width: 140px; height: 140px;' /></div></td>");
            } else {
                // Keeps a third cell with the same element id so the first row keeps three columns
                // when the agent is already running.
                sb.AppendLine("<td><div id='divdownloadagent'></div></td>");
            }

            sb.AppendLine("</tr><tr>");
            sb.AppendLine("<td><div style='max-width: 160px; color: #ffffff;'>Reset all programs but keep your data.</div></td>");
            sb.AppendLine("<td><div style='max-width: 160px; color: #ffffff;'>Completely reset your PC, <strong>you will lose all your data</strong>.</div></td>");

            // Uses the same test as the button row so each caption sits under its button; without
            // the button the caption row has two cells.
            if (lsWWARunning.ToLower() != "true") {
                sb.AppendLine("<td><div style='max-width: 160px; color: #ffffff;'>Install agent, keep all programs and data.</div></td>");
            }

            sb.AppendLine("</tr></table>");

            sb.AppendLine("<br />");


            // Starts hidden with display: none and sits outside the button table.
            sb.AppendLine("<div id='divprogress' style='display: none; width: 400px; height: 100px; background-color: #cccccc; text-align: center;'><br />Please wait, preparing this device now.<br /><img src='/fragments2/content/images/ajax-loader.gif' style='width: 32px; height: 32px;' /></div>");

            StringBuilder sbLink3 = new StringBuilder();
            sbLink3.Append(lsApplicationPath + "/aspwebforms/shared/interface/autopilot.aspx");
            sbLink3.Append("?comptuerid=" + lsComputerId);
            sbLink3.Append("&computername=" + lsComputerName);
            sbLink3.Append("&clientid=" + lsClientId);
            sbLink3.Append("&hostaction=exit");

            // The cancel caption is looked up by key ButtonCancel in the global section for the
            // given language, against the menu table read above.
            sb.AppendLine("<div class='divButton' id='divexit' onclick='exitnow()' style='width: 280px;'>" + clsString.TranslateItem("ButtonCancel", "global", lsLanguage, ref dtMenu) + "</div>");


            sb.AppendLine("</div>");

            // A null value converts to 0 and non-numeric text throws into the empty catch, so both
            // leave 0.
            int liHeight = 0;
            try { liHeight = Convert.ToInt32(lsHeight); } catch { }
            int liWidth = 0;
            try { liWidth = Convert.ToInt32(lsWidth); } catch { }

            // The footer's top is the screen height minus 220 pixels, further shifted by the -200
            // px top margin; for a height of 900 the style reads top: 680px, and for an unparsed
            // height it becomes -220px.
            sb.AppendLine("<div style='width: 90%; height: 200px; margin-top: -200px; text-align: left; position: absolute; left: 20px; top: " + (liHeight - 220) + "px;'>");
            // Values read from the database are HTML-encoded before they go into the markup.
            sb.AppendLine("<div style='width: 100%; height: 20px; max-height: 20px; overflow: hidden; color: #ffffff;'>" + HttpUtility.HtmlEncode(lsComputerName) + "</div>");
            sb.AppendLine("<div style='width: 100%; height: 20px; max-height: 20px; overflow: hidden; color: #ffffff;'><div style='width: 100%; height: 20px; max-height: 20px; overflow: hidden;'>" + HttpUtility.HtmlEncode(lsPCManufacturer) + " " + HttpUtility.HtmlEncode(lsPCModel) + "</div></div>");
            sb.AppendLine("<div style='width: 100%; height: 20px; max-height: 20px; overflow: hidden; color: #ffffff;'>" + HttpUtility.HtmlEncode(lsProfileName) + "</div>");
            sb.AppendLine("</div>");
            sb.AppendLine("</center>");

            // Restores the default isolation level before releasing the connection, so the setting
            // does not carry over to later users of it.
            db.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            db.Connected = false;
            db = null;

            return sb.ToString();
        }
        #endregion

        #region ApplyPatchRules
        /// <summary>
        /// Auto-releases updates for one client. The candidate list is the client's updates that
        /// have no action yet in the client's own general group, which is keyed by the client id
        /// itself. Each candidate is checked against the rules of that group, and when the last
        /// matching rule allows it, the update's content row is replaced with that rule's action. A
        /// second pass walks the client's named patch groups against the same candidates and their
        /// own rules.
        /// </summary>
        public static void ApplyPatchRules(string lsClientId, string lsConnectionString) {
            if (lsClientId != null) { lsClientId = lsClientId.Replace("'", "''"); }

            // The client id logged here has already had its quotes doubled.
            writeToLogFile("applypatchrules: " + lsClientId, WelraNex.ClueLogLevel._2_INFO);

            clsDB db = new clsDB("");
            db.ConnectionString = lsConnectionString;
            db.Connected = true;

            db.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            // get enabled settings
            bool lbPatchingDrivers = true;
            bool lbPatchingDefender = true;
            // Both switches start as enabled, and only the exact lowercase text "true" in sValue
            // keeps one enabled once its row is present; setting names are compared in lower case.
            foreach (DataRow dr in db.GetDataTable("SELECT * FROM [cus_general] WHERE [client_id]='" + lsClientId + "'", true).Rows) {
                switch (dr["sName"].ToString().ToLower()) {
                    case "patchingdrivers": lbPatchingDrivers = dr["sValue"].ToString().Equals("true"); break;
                    case "patchingdefender": lbPatchingDefender = dr["sValue"].ToString().Equals("true"); break;
                }
            }

            writeToLogFile("processing customer: " + lsClientId, WelraNex.ClueLogLevel._2_INFO);

            // With side and all sources empty, patchingGetDataRelease takes its non-compare branch
            // and uses the client id as the patch group. It returns updates with no action in that
            // group that are installed on at least one of the client's computers, ordered by
            // title.
            DataTable dtTable = patchingGetDataRelease(lsClientId, lsConnectionString, "", "", "", "", true, true);
            writeToLogFile("table unfiltered has " + dtTable.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);

            // Loads rules for the general group, whose id equals the client id, and for every
            // group whose ClientId is this client, so both passes below can filter this one table
            // in memory.
            DataTable dtGroupRules = db.GetDataTable("SELECT * FROM trc_wu_UpdatePatchGroupAutoRelease where PatchGroupId='" + lsClientId + "' or (select top(1) id from trc_wu_UpdatePatchGroup where trc_wu_UpdatePatchGroup.id=trc_wu_UpdatePatchGroupAutoRelease.PatchGroupId AND ClientId='" + lsClientId + "') IS NOT NULL", true);

            DataTable dtGroups = db.GetDataTable("SELECT * FROM [trc_wu_UpdatePatchGroup] WHERE [clientid]='" + lsClientId + "'", true);

            int liCounter = 0;

            foreach (DataRow drUpdate in dtTable.Rows) {
                bool lbApplyRule = false;
                int liActionToApply = -1;
                // Every matching rule overwrites both lbApplyRule and liActionToApply, so the last
                // matching rule in table order decides. For example, rules "cumulative%" with
                // action 2 and then "%x64%" with action 1 both match "Cumulative Update x64", and
                // action 1 is used.
                foreach (DataRow drRule in dtGroupRules.Select("PatchGroupId='" + lsClientId + "'")) {
                    if (ContainsRule(drRule["rule"].ToString(), drUpdate["Title"].ToString())) {
                        // A DelayInDays of exactly "0" applies the rule at once; any other value
                        // must be an integer, because Convert.ToInt32 on other text throws out of
                        // the method.
                        if (!drRule["DelayInDays"].ToString().Equals("0")) {
                            DateTime ldtLastDeploymentChangeTime = DateTime.Now;
                            // A null or unparsable change time leaves DateTime.Now, so the elapsed
                            // time is about zero days and any positive delay is not yet reached.
                            try { ldtLastDeploymentChangeTime = Convert.ToDateTime(drUpdate["LastDeploymentChangeTime"]); } catch { }

                            writeToLogFile("lastdeploymentchangetime is " + ldtLastDeploymentChangeTime.ToString(), WelraNex.ClueLogLevel._2_INFO);
                            lbApplyRule = false;
                            // The elapsed days are fractional. Changed 10 days ago with a delay of
                            // 7 gives 10 > 7 and applies; changed 6.5 days ago does not apply.
                            if ((DateTime.Now - ldtLastDeploymentChangeTime).TotalDays > Convert.ToInt32(drRule["DelayInDays"].ToString())) {
                                writeToLogFile("days:" + ((DateTime.Now - ldtLastDeploymentChangeTime).TotalDays > Convert.ToInt32(drRule["DelayInDays"].ToString())).ToString(), WelraNex.ClueLogLevel._2_INFO);
                                lbApplyRule = true;
                            } else {
                                writeToLogFile("days not right!", WelraNex.ClueLogLevel._2_INFO);
                            }
                        } else {
                            lbApplyRule = true;
                        }

                        // The action is taken even when the delay has not passed, but with
                        // lbApplyRule false nothing is written for it.
                        liActionToApply = Convert.ToInt32(drRule["action"].ToString());
                    }
                }

                // A value of -1 means no rule title pattern matched this update.
                if (liActionToApply == -1) {
                    writeToLogFile("no action for " + drUpdate["title"].ToString() + "", WelraNex.ClueLogLevel._2_INFO);
                }

                if (lbApplyRule) {
                    // Each written row gets a fresh GUID as its id, which the read-back query
                    // below looks up.
                    string lsNewGuid = Guid.NewGuid().ToString();

                    writeToLogFile("DELETE [trc_wu_UpdatePatchGroupContent] WHERE [PatchGroupId]='" + lsClientId + "' AND [UpdateId]='" + drUpdate["id"].ToString() + "'", WelraNex.ClueLogLevel._2_INFO);
                    writeToLogFile("INSERT INTO [trc_wu_UpdatePatchGroupContent] ([Id], [PatchGroupId], [UpdateId], [Action]) VALUES ('" + lsNewGuid + "', '" + lsClientId + "', '" + drUpdate["id"].ToString() + "', '" + liActionToApply.ToString() + "')", WelraNex.ClueLogLevel._2_INFO);

                    // Deleting before inserting leaves at most one row from this method for each
                    // group and update pair, even if an earlier run already wrote one.
                    db.ExecuteCommand("DELETE [trc_wu_UpdatePatchGroupContent] WHERE [PatchGroupId]='" + lsClientId + "' AND [UpdateId]='" + drUpdate["id"].ToString() + "'");
                    db.ExecuteCommand("INSERT INTO [trc_wu_UpdatePatchGroupContent] ([Id], [PatchGroupId], [UpdateId], [Action]) VALUES ('" + lsNewGuid + "', '" + lsClientId + "', '" + drUpdate["id"].ToString() + "', '" + liActionToApply.ToString() + "')");


                    writeToLogFile("checking if written", WelraNex.ClueLogLevel._2_INFO);
                    // Reads the new row back by its id only to log that it exists; nothing depends
                    // on the result.
                    foreach (DataRow drZ in db.GetDataTable("select * from trc_wu_UpdatePatchGroupContent where [id]='" + lsNewGuid + "'", true).Rows) {
                        writeToLogFile("found id " + lsNewGuid, WelraNex.ClueLogLevel._2_INFO);
                    }

                    writeToLogFile("found patch for general: " + drUpdate["Title"].ToString() + "", WelraNex.ClueLogLevel._2_INFO);
                    liCounter++;
                } else {
                    writeToLogFile("skipping " + drUpdate["id"].ToString() + " " + drUpdate["Title"].ToString(), WelraNex.ClueLogLevel._2_INFO);
                }
            }
            writeToLogFile("general finished, couter is " + liCounter.ToString(), WelraNex.ClueLogLevel._2_INFO);

            // The counter is reset so the group pass reports its own count.
            liCounter = 0;


            foreach (DataRow drGroup in dtGroups.Rows) {
                writeToLogFile("processing group: " + drGroup["id"].ToString(), WelraNex.ClueLogLevel._2_INFO);

                // Asks patchingGetDataRelease for the right-side list of this group, with the
                // group id as the right source and an empty visibility mode.
                DataTable dtTableGroup = patchingGetDataRelease(lsClientId, lsConnectionString, "right", "", drGroup["id"].ToString(), "", true, true);

                // Walks the general candidate list again, not the group's own list, and tests each
                // update against this group's rules.
                foreach (DataRow drUpdate in dtTable.Rows) {
                    bool lbUpdateNotInGroup = false;
                    try {
                        // An update counts as not in the group when its id is missing from the
                        // group's list; an error in Select is swallowed and leaves the update
                        // treated as present, so it is skipped.
                        if (dtTableGroup.Select("id='" + drUpdate["id"].ToString() + "'").Length == 0) {
                            lbUpdateNotInGroup = true;
                        }
                    } catch { }
                    if (lbUpdateNotInGroup) {
                        bool lbApplyRule = false;
                        int liActionToApply = -1;
                        // As in the general pass, the last matching rule for this group sets both
                        // the decision and the action.
                        foreach (DataRow drRule in dtGroupRules.Select("PatchGroupId='" + drGroup["id"].ToString() + "'")) {
                            if (ContainsRule(drRule["rule"].ToString(), drUpdate["Title"].ToString())) {
                                if (!drRule["DelayInDays"].ToString().Equals("0")) {
                                    DateTime ldtLastDeploymentChangeTime = DateTime.Now;
                                    try { ldtLastDeploymentChangeTime = Convert.ToDateTime(drUpdate["LastDeploymentChangeTime"]); } catch { }

                                    writeToLogFile("lastdeploymentchangetime is " + ldtLastDeploymentChangeTime.ToString(), WelraNex.ClueLogLevel._2_INFO);
                                    lbApplyRule = false;
                                    if ((DateTime.Now - ldtLastDeploymentChangeTime).TotalDays > Convert.ToInt32(drRule["DelayInDays"].ToString())) {
                                        writeToLogFile("days:" + ((DateTime.Now - ldtLastDeploymentChangeTime).TotalDays > Convert.ToInt32(drRule["DelayInDays"].ToString())).ToString(), WelraNex.ClueLogLevel._2_INFO);
                                        lbApplyRule = true;
                                    }
                                } else {
                                    lbApplyRule = true;
                                }

                                liActionToApply = Convert.ToInt32(drRule["action"].ToString());
                            }
                        }

                        if (lbApplyRule) {
                            string lsNewGuid = Guid.NewGuid().ToString();

                            writeToLogFile("DELETE [trc_wu_UpdatePatchGroupContent] WHERE [PatchGroupId]='" + drGroup["id"].ToString() + "' AND [UpdateId]='" + drUpdate["id"].ToString() + "'", WelraNex.ClueLogLevel._2_INFO);
                            writeToLogFile("INSERT INTO [trc_wu_UpdatePatchGroupContent] ([Id], [PatchGroupId], [UpdateId], [Action]) VALUES ('" + lsNewGuid + "', '" + drGroup["id"].ToString() + "', '" + drUpdate["id"].ToString() + "', '" + liActionToApply.ToString() + "')", WelraNex.ClueLogLevel._2_INFO);

                            writeToLogFile("found patch for " + drGroup["id"].ToString() + ": " + drUpdate["Title"].ToString() + "", WelraNex.ClueLogLevel._2_INFO);
                            liCounter++;
                        }

                    }
                }


            }



            // Resets the isolation level before releasing the connection, as in the other methods.
            db.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            db.Connected = false;
            db = null;
        }
        #endregion

        #region ContainsRule
        /// <summary>
        /// Matches a title against a rule using % only as a leading or trailing wildcard, ignoring
        /// letter case. "cumulative%" matches titles that start with "cumulative", "%x64" those
        /// that end with "x64", and "%defender%" those that contain "defender". All % signs are
        /// removed before comparing, so "a%b%" behaves as the prefix "ab". A rule with no % never
        /// matches, not even an identical title, the rule "%" matches every title, and a null
        /// argument throws at ToLower.
        /// </summary>
        public static bool ContainsRule(string lsRule, string lsTitle) {
            bool lbResult = false;
            lsRule = lsRule.ToLower();
            lsTitle = lsTitle.ToLower();
            if (lsRule.EndsWith("%") && lsTitle.StartsWith(lsRule.Replace("%", ""))) {
                lbResult = true;
            }
            if (!lbResult) {
                if (lsRule.StartsWith("%") && lsTitle.EndsWith(lsRule.Replace("%", ""))) {
                    lbResult = true;
                }
            }
            if (!lbResult) {
                // Both-ended rules also pass through the prefix and suffix checks above; this
                // contains test covers the remaining titles where the text appears only in the
                // middle.
                if (lsRule.EndsWith("%") && lsRule.StartsWith("%")) {
                    if (lsTitle.Contains(lsRule.Replace("%", ""))) {
                        lbResult = true;
                    }
                }
            }
            return lbResult;
        }
        #endregion

        #region PatchingGetDataRelease
        /// <summary>
        /// Returns update rows for one side of a two-list view, with the group's action, first
        /// category name and first KB article attached, plus a hidden search tag column. A left
        /// source that is a 36-character id, "(empty)" or "(general)" switches to compare mode,
        /// listing updates in the current side's group that the other side's group lacks. Otherwise
        /// it lists either unassigned updates or a group's assigned updates. In both modes only
        /// updates installed on at least one of the client's computers are kept. lsLeftSource must
        /// not be null, because its Length is read.
        /// </summary>
        public static System.Data.DataTable patchingGetDataRelease(string lsClientId, string lsConnectionString, string lsSide, string lsLeftSource, string lsRightSource, string lsRightVisible, bool lbPatchingDefender, bool lbPatchingDrivers) {
            if (lsClientId != null) { lsClientId = lsClientId.Replace("'", "''"); }
            if (lsLeftSource != null) { lsLeftSource = lsLeftSource.Replace("'", "''"); }
            if (lsRightSource != null) { lsRightSource = lsRightSource.Replace("'", "''"); }

            clsDB db = new clsDB("");
            db.ConnectionString = lsConnectionString;
            db.TimeOut = 30 * 60;//30 minutes
            db.Connected = true;
            db.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");

            writeToLogFile("patchinggetdatarelease", WelraNex.ClueLogLevel._2_INFO);

            clsReport r = new clsReport("");

            // The two flags become the text "enabled" or "disabled", which later drives SQL
            // filters in the non-compare query and the in-memory KB check.
            string lsDefender = "enabled";
            string lsDrivers = "enabled";

            if (!lbPatchingDefender) { lsDefender = "disabled"; }
            if (!lbPatchingDrivers) { lsDrivers = "disabled"; }

            writeToLogFile("clientid:     " + lsClientId, WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("side:         " + lsSide, WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("leftsource:   " + lsLeftSource, WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("rightsource:  " + lsRightSource, WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("rightvisible: " + lsRightVisible, WelraNex.ClueLogLevel._2_INFO);

            DataTable dt = new DataTable();
            DataTable dtTemp = new DataTable();
            string lsSQL = "";
            bool lbCompareLists = false;

            // 36 is the length of a GUID written in its usual hyphenated form, so a group id given
            // as a GUID counts as a list to compare with.
            if (lsLeftSource.Length == 36) { lbCompareLists = true; }
            if (lsLeftSource == "(empty)") { lbCompareLists = true; }
            if (lsLeftSource == "(general)") { lbCompareLists = true; }

            string lsPatchGroupId = "";

            // A first choice of group: the right side reads the left source and the left side
            // reads the right source, with "(general)" meaning the client id. Any other side
            // leaves it empty, and the non-compare branch may reassign it.
            switch (lsSide) {
                case "right":
                    lsPatchGroupId = lsLeftSource;
                    break;
                case "left":
                    if (lsRightSource == "(general)") {
                        lsPatchGroupId = lsClientId;
                    } else {
                        lsPatchGroupId = lsRightSource;
                    }
                    break;

            }

            // The "(internet)" source is treated as the client's general group.
            if (lsPatchGroupId == "(internet)") { lsPatchGroupId = lsClientId; }

            writeToLogFile("now patchgroupid is " + lsPatchGroupId, WelraNex.ClueLogLevel._2_INFO);
            writeToLogFile("now clientid is " + lsClientId, WelraNex.ClueLogLevel._2_INFO);

            if (lbCompareLists) {
                writeToLogFile("compare lists", WelraNex.ClueLogLevel._2_INFO);
                // When both sources are equal no query runs, dtTemp stays an empty table without
                // columns, and the method returns an empty table that has only the search tag
                // column.
                if (lsLeftSource != lsRightSource) {
                    string lsGroupIdRight = "";

                    // The group shown on the current side: the left source for the left side and
                    // the right source for the right side, with "(general)" mapped to the client
                    // id.
                    switch (lsSide) {
                        case "left":
                            if (lsLeftSource == "(general)") {
                                lsGroupIdRight = lsClientId;
                            } else {
                                lsGroupIdRight = lsLeftSource;
                            }
                            break;
                        case "right":
                            if (lsRightSource == "(general)") {
                                lsGroupIdRight = lsClientId;
                            } else {
                                lsGroupIdRight = lsRightSource;
                            }
                            break;
                    }



                    writeToLogFile("compare lists: patchgroupright is " + lsGroupIdRight, WelraNex.ClueLogLevel._2_INFO);

                    // TOP(30001) caps the row count. The three correlated subqueries add the
                    // action from the current side's group, the first category name and the first
                    // KB article id for each update.
                    lsSQL = "SELECT TOP(30001) [trc_wu_Update].*, ";
                    lsSQL += "(select top(1) [action] from trc_wu_UpdatePatchGroupContent where trc_wu_UpdatePatchGroupContent.patchgroupid='" + lsGroupIdRight + "' and trc_wu_UpdatePatchGroupContent.updateid = trc_wu_update.id) [action], ";
                    lsSQL += "(select top(1) [name] from trc_wu_Category join trc_wu_UpdateCategory on trc_wu_Category.Id=trc_wu_UpdateCategory.CategoryID where UpdateID= trc_wu_Update.ID) [Category], ";
                    lsSQL += "(select top(1) [KBArticleID] from trc_wu_UpdateKBArticle where trc_wu_update.ID = trc_wu_UpdateKBArticle.UpdateID) [KBArticleID] ";
                    lsSQL += "from trc_wu_Update ";


                    // Both sides use the same rule: "(hide released)" keeps updates whose action
                    // in the group is '2', and any other mode keeps updates that have an action
                    // there. An unknown side adds no filter.
                    switch (lsSide) {
                        case "left":
                            switch (lsRightVisible) {
                                case "(hide released)":
                                    lsSQL += "WHERE (select top(1) [action] from trc_wu_UpdatePatchGroupContent where trc_wu_UpdatePatchGroupContent.patchgroupid='" + lsGroupIdRight + "' and trc_wu_UpdatePatchGroupContent.updateid = trc_wu_update.id)='2' ";
                                    break;
                                case "(show all)":
                                    lsSQL += "WHERE (select top(1) [action] from trc_wu_UpdatePatchGroupContent where trc_wu_UpdatePatchGroupContent.patchgroupid='" + lsGroupIdRight + "' and trc_wu_UpdatePatchGroupContent.updateid = trc_wu_update.id) IS NOT NULL ";
                                    break;
                                default:
                                    lsSQL += "WHERE (select top(1) [action] from trc_wu_UpdatePatchGroupContent where trc_wu_UpdatePatchGroupContent.patchgroupid='" + lsGroupIdRight + "' and trc_wu_UpdatePatchGroupContent.updateid = trc_wu_update.id) IS NOT NULL ";
                                    break;
                            }
                            break;
                        case "right":
                            switch (lsRightVisible) {
                                case "(hide released)":
                                    lsSQL += "WHERE (select top(1) [action] from trc_wu_UpdatePatchGroupContent where trc_wu_UpdatePatchGroupContent.patchgroupid='" + lsGroupIdRight + "' and trc_wu_UpdatePatchGroupContent.updateid = trc_wu_update.id)='2' ";
                                    break;
                                case "(show all)":
                                    lsSQL += "WHERE (select top(1) [action] from trc_wu_UpdatePatchGroupContent where trc_wu_UpdatePatchGroupContent.patchgroupid='" + lsGroupIdRight + "' and trc_wu_UpdatePatchGroupContent.updateid = trc_wu_update.id) IS NOT NULL ";
                                    break;
                                default:
                                    lsSQL += "WHERE (select top(1) [action] from trc_wu_UpdatePatchGroupContent where trc_wu_UpdatePatchGroupContent.patchgroupid='" + lsGroupIdRight + "' and trc_wu_UpdatePatchGroupContent.updateid = trc_wu_update.id) IS NOT NULL ";
                                    break;
                            }
                            break;
                        default:
                            lsSQL += "WHERE 1=1 ";
                            break;
                    }

                    writeToLogFile("compare lists: " + lsSQL, WelraNex.ClueLogLevel._2_INFO);

                    string lsCompareTo = "";

                    // When neither source is "(empty)", this clause removes updates that already
                    // have a row in the other side's group. For side left with left group A and
                    // right group B, the result is updates in A that B lacks; for side right it is
                    // updates in B that A lacks.
                    if (lsRightSource != "(empty)" && lsLeftSource != "(empty)") {
                        switch (lsSide) {
                            case "left":
                                if (lsRightSource == "(general)") {
                                    lsCompareTo = lsClientId;
                                } else {
                                    lsCompareTo = lsRightSource;
                                }
                                break;
                            case "right":
                                if (lsLeftSource == "(general)") {
                                    lsCompareTo = lsClientId;
                                } else {
                                    lsCompareTo = lsLeftSource;
                                }
                                break;
                        }

                        if (lsCompareTo != "") {
                            lsSQL += "AND (SELECT TOP(1) [id] FROM [trc_wu_UpdatePatchGroupContent] mysub where mysub.patchgroupid='" + lsCompareTo + "' AND mysub.updateid=trc_wu_Update.id) IS NULL ";
                        }
                    }

                    // Keeps only updates recorded for at least one computer of this client; this
                    // same clause is used in both branches. The compare query gets no defender or
                    // driver SQL filter and no ORDER BY.
                    lsSQL += "AND (SELECT TOP(1) [trc_wu_ComputerUpdates].[id] FROM [trc_wu_ComputerUpdates] join trc_Computer on trc_computer.id=trc_wu_ComputerUpdates.ComputerID WHERE [trc_wu_ComputerUpdates].[UpdateId]=[trc_wu_Update].[Id] and trc_Computer.ClientId='" + lsClientId + "') IS NOT NULL ";

                    dtTemp = db.GetDataTable(lsSQL, true);
                    writeToLogFile("compare: "+ lsSQL, WelraNex.ClueLogLevel._2_INFO);
                    writeToLogFile("compare: " + dtTemp.Rows.Count.ToString() + "", WelraNex.ClueLogLevel._2_INFO);

                }
            } else {

                writeToLogFile("this is real, no compare lists", WelraNex.ClueLogLevel._2_INFO);
                writeToLogFile("side is " + lsSide, WelraNex.ClueLogLevel._2_INFO);
                writeToLogFile("lsRightSource is " + lsRightSource, WelraNex.ClueLogLevel._2_INFO);



                // In the non-compare branch the right side takes its own source, replacing the
                // left source chosen above.
                if (lsSide == "right") {
                    if (lsRightSource == "(general)") {
                        lsPatchGroupId = lsClientId;
                    } else {
                        lsPatchGroupId = lsRightSource;
                    }
                }

                // Empty side and empty right source mean the client's general group, which is the
                // combination ApplyPatchRules passes.
                if (lsSide == "" && lsRightSource == "") {
                    lsPatchGroupId = lsClientId;
                    writeToLogFile("fixing: setting patchgroupid to " + lsPatchGroupId, WelraNex.ClueLogLevel._2_INFO);
                }

                lsSQL = "";
                // TOP(30004) caps the rows; the added columns match those of the compare query, so
                // the later copy loop sees the same names in both branches.
                lsSQL += "SELECT TOP(30004) [trc_wu_Update].*, ";
                lsSQL += "(select top(1) [action] from trc_wu_UpdatePatchGroupContent where trc_wu_UpdatePatchGroupContent.patchgroupid='" + lsPatchGroupId + "' and trc_wu_UpdatePatchGroupContent.updateid = trc_wu_update.id) [action], ";
                lsSQL += "(select top(1) [name] from trc_wu_Category join trc_wu_UpdateCategory on trc_wu_Category.Id=trc_wu_UpdateCategory.CategoryID where UpdateID= trc_wu_Update.ID) [Category], ";
                lsSQL += "(select top(1) [KBArticleID] from trc_wu_UpdateKBArticle where trc_wu_update.ID = trc_wu_UpdateKBArticle.UpdateID) [KBArticleID] ";
                lsSQL += "FROM [trc_wu_Update] ";

                // An empty side or "left" lists updates with no action in the group, that is
                // updates not yet assigned. "right" lists assigned ones according to the
                // visibility mode, and an unknown mode adds WHERE 1=2, which returns no rows. Any
                // other side adds no filter.
                switch (lsSide) {
                    case "":
                    case "left":
                        lsSQL += "WHERE (select top(1) [action] from trc_wu_UpdatePatchGroupContent where trc_wu_UpdatePatchGroupContent.patchgroupid='" + lsPatchGroupId + "' and trc_wu_UpdatePatchGroupContent.updateid = trc_wu_update.id) IS NULL ";
                        break;
                    case "right":
                        switch (lsRightVisible) {
                            case "(hide released)":
                                lsSQL += "WHERE (select top(1) [action] from trc_wu_UpdatePatchGroupContent where trc_wu_UpdatePatchGroupContent.patchgroupid='" + lsPatchGroupId + "' and trc_wu_UpdatePatchGroupContent.updateid = trc_wu_update.id)='2' ";
                                break;
                            case "(show all)":
                                lsSQL += "WHERE (select top(1) [action] from trc_wu_UpdatePatchGroupContent where trc_wu_UpdatePatchGroupContent.patchgroupid='" + lsPatchGroupId + "' and trc_wu_UpdatePatchGroupContent.updateid = trc_wu_update.id) IS NOT NULL ";
                                break;
                            default:
                                lsSQL += "WHERE 1=2 ";
                                break;
                        }
                        break;
                    default:
                        lsSQL += "WHERE 1=1 ";
                        break;
                }

                // pcs
                lsSQL += "AND (SELECT TOP(1) [trc_wu_ComputerUpdates].[id] FROM [trc_wu_ComputerUpdates] join trc_Computer on trc_computer.id=trc_wu_ComputerUpdates.ComputerID WHERE [trc_wu_ComputerUpdates].[UpdateId]=[trc_wu_Update].[Id] and trc_Computer.ClientId='" + lsClientId + "') IS NOT NULL ";


                // The defender filter works on the title text, while the driver filter compares
                // the type column; rows with a NULL type are also dropped, because NULL <>
                // 'driver' is not true in SQL.
                if (lsDefender == "disabled") { lsSQL += "AND ([Title] NOT LIKE '%defender%') "; }
                if (lsDrivers == "disabled") { lsSQL += "AND ([type] <> 'driver') "; }

                lsSQL += "ORDER BY [trc_wu_Update].[Title] ASC ";
                writeToLogFile("sql:         " + lsSQL, WelraNex.ClueLogLevel._2_INFO);
                writeToLogFile("getupdatesqlstatement " + lsSide + " table: (" + lsLeftSource + ") " + lsSQL, WelraNex.ClueLogLevel._2_INFO);

                dtTemp = db.GetDataTable(lsSQL, true);
            }

            writeToLogFile("getupdatesqlstatement: " + dtTemp.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);


            // check if filtered view is active
            dt = dtTemp.Clone();
            // The result starts as an empty copy of the query's columns, plus one string column
            // for the search tag.
            dt.Columns.Add("shelper_searchtag", typeof(string));

            foreach (DataRow drRow in dtTemp.Rows) {
                bool lbVisible = false;


                // Compare-mode rows are all kept. Otherwise the SQL conditions are checked again
                // on the action column, where a NULL action reads as "". A right side with an
                // unknown mode keeps nothing, and any side other than left or right keeps every
                // row.
                if (lbCompareLists) {
                    lbVisible = true;
                } else {

                    switch (lsSide) {
                        case "left":
                            if (drRow["Action"].ToString() == "") {
                                lbVisible = true;
                            }
                            break;
                        case "right":
                            switch (lsRightVisible) {
                                case "(hide released)":
                                    if (drRow["Action"].ToString() == "2") {
                                        lbVisible = true;
                                    }
                                    break;
                                case "(show all)":
                                    if (drRow["Action"].ToString() != "") {
                                        lbVisible = true;
                                    }
                                    break;
                                default:
                                    lbVisible = false;
                                    break;
                            }
                            break;
                        default:
                            lbVisible = true;
                            break;
                    }
                }

                // it should not? (defender disabled)
                if (lbVisible && lsDefender == "disabled") {
                    // With defender patching disabled, rows whose KB article id or title contains
                    // this number are also dropped; this check runs in both modes.
                    if (drRow["KBArticleID"].ToString().Contains("890830") || drRow["title"].ToString().Contains("890830")) {
                        lbVisible = false;
                    }
                }

                if (lbVisible) {
                    DataRow drInsert = dt.NewRow();
                    // Copies values by column name; every source column exists in dt because dt
                    // was cloned from dtTemp.
                    foreach (DataColumn dc in dtTemp.Columns) {
                        drInsert[dc.ColumnName] = drRow[dc.ColumnName];
                    }
                    // The tag is a hidden div holding JSON-like text keyed by two control ids. The
                    // search text is the cleaned title plus " KB" and the article id, so "Update
                    // X" with article 123 gives "Update X KB123", and a missing article gives
                    // "Update X KB". The category value is "all " followed by the name returned by
                    // GetImageForPatch.
                    drInsert["shelper_searchtag"] = "<div style=\"display: none\" class=\"searchtag\">" +
                    "{ \"MainContent_txtSearch\":\"" + clsString.RemoveUglyJsonCharacters(drInsert["title"].ToString()) + " KB" + drInsert["KBArticleID"].ToString() + "\"," +
                    "\"MainContent_ddlCategory\":\"all " + clsString.GetImageForPatch(drInsert["type"].ToString(), drInsert["MsrcSeverity"].ToString(), drInsert["category"].ToString(), drInsert["title"].ToString()) + "\"}" +
                    "</div>";

                    dt.Rows.Add(drInsert);
                }
            }



            // Resets the isolation level before disconnecting, so read-committed applies again to
            // the next use of this connection.
            db.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            db.Connected = false;
            db = null;

            // The returned table can be empty, for example when both sources are equal in compare
            // mode or when the right side has an unknown visibility mode.
            writeToLogFile("patchinggetdatarelease count: " + dt.Rows.Count.ToString(), WelraNex.ClueLogLevel._2_INFO);
            return dt;
        }
        #endregion
    }
}
#endregion
