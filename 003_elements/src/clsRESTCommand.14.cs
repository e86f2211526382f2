/*
 * Builds and sends notification mails. PrepareMailContentWithVars fills a template in a fixed
 * order: condition blocks first, so placeholders inside a dropped block are never filled. Then
 * come reserved values, greetings taken from the first recipient address, custom field contents
 * and the client's manual variables. Every replacement goes through ReplaceMailVar, while
 * GetMailTicketLink and GetMailNamePart build single values. SendMail opens its own database
 * connection, reads the client's SMTP settings from obk_Clients_Meta, hands the body to clsMail
 * and can add a SysLog entry before it closes the connection.
 */
using System;
using System.Data;
using System.Text.RegularExpressions;

namespace elements
{
    public partial class clsRESTCommand
    {
        /// <summary>
        /// Fills the placeholders of a mail template text (the legend of
        /// clsWebElements.mailTemplateGetDataLegend): condition blocks %if&lt;conditionid&gt;%…%endif%
        /// are kept when the condition holds for the order's custom field contents and dropped
        /// otherwise; then the reserved values (%objecttitle%, %serverurl%, %orderdescription%,
        /// %sattest%, %uattest%, %othertest%, %deploytest%, %customer%, %targetmail%), the dynamic
        /// greetings, the custom fields (%&lt;customfield_id&gt;%) and the client's manual variables
        /// (%&lt;id&gt;%). %status%, %newstatus% and %assignee% are left for the callers, and the
        /// verdicts for PrepareMailContent.
        /// </summary>
        public static string PrepareMailContentWithVars(string lsText, string lsMapPath, string lsClientId, string lsObjectTitle, string lsClientName, string lsServerUrl, string lsOrderId, string lsSATTicketId, string lsUATTicketId, string lsOtherTicketId, string lsDeployTicketId, string lsTargetMail, DataTable loAllCustomFields, DataTable loConditionTable, DataTable loCustomFieldTable, DataTable loCustomFieldContentTable, DataTable loVars)
        {
            // Null or empty text is returned unchanged; Regex.Replace below would throw on null.
            if (string.IsNullOrEmpty(lsText))
                return lsText;

            // conditions
            lsText = Regex.Replace(lsText, "%if([^%]+)%(.*?)%endif%", loMatch =>
            {
                // The lazy pattern with Singleline lets a block span lines but pairs each %if…%
                // with the nearest following %endif%, e.g. "%ifA%x%ifB%y%endif%z%endif%" treats
                // "x%ifB%y" as block A and leaves "z%endif%" behind.
                string lsConditionId = loMatch.Groups[1].Value;
                bool lbResult = false;
                try
                {
                    // Clone copies only the schema; importing just the rows of this condition id
                    // lets getConditionResult evaluate this one condition.
                    DataTable loConditionResult = loConditionTable.Clone();
                    // Single quotes are doubled so the id cannot end the DataTable filter literal.
                    foreach (DataRow loRow in loConditionTable.Select("conditionid='" + lsConditionId.Replace("'", "''") + "'"))
                        loConditionResult.ImportRow(loRow);
                    lbResult = clsWebElements.getConditionResult(loConditionResult, loCustomFieldTable, loCustomFieldContentTable, new DataTable());
                }
                catch (Exception ex)
                {
                    // On any exception lbResult stays false, so the failing block is dropped from
                    // the mail after the log line.
                    writeToLogFile("preparemailcontentwithvars condition " + lsConditionId + ": " + ex.Message, false);
                }
                // Group 2 is the inner text; the %if…% and %endif% markers are removed whether the
                // block is kept or dropped.
                return lbResult ? loMatch.Groups[2].Value : "";
            }, RegexOptions.Singleline | RegexOptions.IgnoreCase);

            // reserved
            lsText = ReplaceMailVar(lsText, "objecttitle", lsObjectTitle);
            lsText = ReplaceMailVar(lsText, "serverurl", lsServerUrl);
            string lsOrderUrl = lsServerUrl + "/shop/orderdescription?order_id=" + lsOrderId;
            // With an empty order id the placeholder becomes empty; otherwise the anchor shows its
            // own URL as the link text.
            lsText = ReplaceMailVar(lsText, "orderdescription", lsOrderId == "" ? "" : "<a href='" + lsOrderUrl + "'>" + lsOrderUrl + "</a>");
            // Each test placeholder becomes an anchor to the UAT page of that ticket, or empty
            // text when the ticket id is null or empty.
            lsText = ReplaceMailVar(lsText, "sattest", GetMailTicketLink(lsServerUrl, lsSATTicketId));
            lsText = ReplaceMailVar(lsText, "uattest", GetMailTicketLink(lsServerUrl, lsUATTicketId));
            lsText = ReplaceMailVar(lsText, "othertest", GetMailTicketLink(lsServerUrl, lsOtherTicketId));
            lsText = ReplaceMailVar(lsText, "deploytest", GetMailTicketLink(lsServerUrl, lsDeployTicketId));
            lsText = ReplaceMailVar(lsText, "customer", lsClientName);
            lsText = ReplaceMailVar(lsText, "targetmail", lsTargetMail);

            // dynamic greetings: the name is taken from the first recipient ("first.last@...")
            string lsFirstName = "";
            string lsLastName = "";
            // Only the first ';'-separated recipient counts. For "first.middle.last@host" the part
            // before '@' splits into three pieces, giving "First" and "Last"; middle pieces are
            // ignored.
            string lsLocalPart = (lsTargetMail ?? "").Split(';')[0].Trim();
            if (lsLocalPart.Contains("@"))
            {
                string[] lsNameParts = lsLocalPart.Substring(0, lsLocalPart.IndexOf('@')).Split('.');
                // A local part without a dot gives one piece, so both names stay empty and the
                // generic greetings are used.
                if (lsNameParts.Length >= 2)
                {
                    lsFirstName = GetMailNamePart(lsNameParts[0]);
                    lsLastName = GetMailNamePart(lsNameParts[lsNameParts.Length - 1]);
                }
            }
            // Both names are set together, so the formal and friendly greetings fall back to their
            // generic forms together.
            lsText = ReplaceMailVar(lsText, "dynamicgreetingformal", lsLastName == "" ? "Sehr geehrte Damen und Herren" : "Sehr geehrte(r) " + lsFirstName + " " + lsLastName);
            lsText = ReplaceMailVar(lsText, "dynamicgreetingfriendly", lsFirstName == "" ? "Hallo" : "Hallo " + lsFirstName);

            // custom fields: the order's contents first, then the other given contents
            foreach (DataTable loContent in new DataTable[] { loCustomFieldContentTable, loAllCustomFields })
            {
                // A null table, or one lacking either column, is skipped rather than throwing on
                // the row access.
                if (loContent == null || !loContent.Columns.Contains("customfield_id") || !loContent.Columns.Contains("sValue"))
                    continue;
                // A replaced placeholder is gone from the text, so the first row naming a
                // customfield_id decides its value: the order's own contents win over
                // loAllCustomFields.
                foreach (DataRow loRow in loContent.Rows)
                    lsText = ReplaceMailVar(lsText, loRow["customfield_id"].ToString(), loRow["sValue"].ToString());
            }

            // manual variables of the client
            if (loVars != null && loVars.Columns.Contains("id") && loVars.Columns.Contains("value"))
            {
                // Manual variables run last and can only fill placeholders that no reserved value
                // or custom field has already taken.
                foreach (DataRow loRow in loVars.Rows)
                {
                    // An empty id would build the pattern "%%" and replace every literal "%%" in
                    // the text, so such rows are skipped.
                    if (loRow["id"].ToString() != "")
                        lsText = ReplaceMailVar(lsText, loRow["id"].ToString(), loRow["value"].ToString());
                }
            }

            return lsText;
        }

        private static string ReplaceMailVar(string lsText, string lsName, string lsValue)
        {
            // Escaping the name makes characters such as '.' match literally. Doubling '$' stops
            // the replacement text from being read as group references. IgnoreCase lets
            // %ObjectTitle% match "objecttitle".
            return Regex.Replace(lsText, "%" + Regex.Escape(lsName) + "%", (lsValue ?? "").Replace("$", "$$"), RegexOptions.IgnoreCase);
        }

        private static string GetMailTicketLink(string lsServerUrl, string lsTicketId)
        {
            if (string.IsNullOrEmpty(lsTicketId))
                return "";
            string lsUrl = lsServerUrl + "/Fragments/InstallRobot/UAT?ticket_id=" + lsTicketId;
            return "<a href='" + lsUrl + "'>" + lsUrl + "</a>";
        }

        private static string GetMailNamePart(string lsPart)
        {
            if (lsPart == "")
                return "";
            // Only the first character is upper-cased and the rest is kept as written, e.g. "doe"
            // becomes "Doe".
            return lsPart.Substring(0, 1).ToUpper() + lsPart.Substring(1);
        }

        /// <summary>
        /// Sends a mail through the client's SMTP settings (obk_Clients_Meta SMTPServer, smtpport,
        /// smtpssl, smtplogin, smtppassword; sender SMTPGeneralEMail unless lsFrom is given). The
        /// wrapped template body is sent when there is one, else the content. Without a configured
        /// SMTP server nothing is sent. lbSysLog writes an audit line for the mail (SysLog itself
        /// passes false, as it calls this for its own mail rules).
        /// </summary>
        public static void SendMail(string lsClientId, string lsUserId, string lsIPAddress, string lsSubject, string lsContent, string lsTemplateContent, string lsTo, string lsBCC, bool lbSysLog, string lsFrom, string lsFromTitle, string lsConnectionString, string lsMapPath)
        {
            clsDB lcDB = new clsDB("");
            lcDB.ConnectionString = lsConnectionString;
            // This connection is closed on both exits: the early return without a server and the
            // end of the method.
            lcDB.Connected = true;

            string lsSMTPServer = "";
            string lsPort = "";
            // SSL defaults to on when the client has no smtpssl row; only the exact value "no"
            // turns it off.
            string lsSSL = "yes";
            string lsLogin = "";
            string lsPassword = "";
            string lsGeneralMail = "";
            // Each meta row is one name/value pair. Names are compared in lower case, and a later
            // duplicate row overwrites an earlier one.
            foreach (DataRow loRow in lcDB.GetDataTable("SELECT * FROM obk_Clients_Meta WHERE [client_id]='" + EscapeSqlValue(lsClientId) + "'", true).Rows)
            {
                switch (loRow["sName"].ToString().ToLower())
                {
                    case "smtpserver": lsSMTPServer = loRow["sValue"].ToString(); break;
                    case "smtpport": lsPort = loRow["sValue"].ToString(); break;
                    case "smtpssl": lsSSL = loRow["sValue"].ToString(); break;
                    case "smtplogin": lsLogin = loRow["sValue"].ToString(); break;
                    case "smtppassword": lsPassword = loRow["sValue"].ToString(); break;
                    case "smtpgeneralemail": lsGeneralMail = loRow["sValue"].ToString(); break;
                }
            }

            if (lsSMTPServer == "")
            {
                writeToLogFile("sendmail: no smtp server for client " + lsClientId + ", mail not sent: " + lsSubject, false);
                lcDB.Connected = false;
                return;
            }

            clsMail loMail = new clsMail();
            loMail.SMTPServer = lsSMTPServer;
            int liPort;
            // A missing or non-numeric port leaves clsMail's own Port value untouched.
            if (int.TryParse(lsPort, out liPort))
                loMail.Port = liPort;
            loMail.SSL = lsSSL != "no";
            loMail.Login = lsLogin;
            loMail.Password = lsPassword;

            if (lsFrom == "")
                lsFrom = lsGeneralMail;
            // A non-empty template body takes precedence; the plain content is sent only when the
            // template text is empty.
            string lsBody = lsTemplateContent != "" ? lsTemplateContent : lsContent;

            writeToLogFile("sendmail: " + lsSubject + " to " + lsTo, false);
            loMail.SendMail(lsSubject, lsBody, lsFrom, lsFromTitle, lsTo, lsBCC);

            if (lbSysLog)
            {
                // SysLog uses this open connection, so it must run before the connection is closed
                // below.
                SysLog(ref lcDB, lsClientId, lsUserId, lsIPAddress, 5, SysLogCategory.other, "sendmail", "", "Mail to " + lsTo + ": " + lsSubject, lsMapPath);
            }
            lcDB.Connected = false;
        }
    }
}
