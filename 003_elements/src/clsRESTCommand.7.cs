/*
 * Records one audit event in up to three places: a log_Main row with its meta rows in the
 * database, a UDP syslog datagram when the client has a syslog server configured, and mail for
 * each client log rule whose pattern matches a log entry not yet mailed for that rule. SysLog
 * first resolves the computer name, the user name and, when it is missing, the client id from the
 * database. It then builds one quoted field string that feeds both the database row and the
 * datagram. Failures in the datagram and mail steps are caught and do not stop the method.
 */
using System;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Text;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Security.Claims;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using System.Linq;
using System.Net.Sockets;

namespace elements
{
    public partial class clsRESTCommand
    {
        //***********************  SysLog  *********************************************************
        //***************************************************************************************
        public static void SysLog(ref clsDB lcDB, string lsClientId, string lsUserId, string lsIPAddress, int liSeverity, SysLogCategory loCategory, string lsAction, string lsComputerId, string lsMessage, string lsMapPath)
        {
            writeToLogFile("start syslog", false);
            string lsLanguage = "english";
            string lsSlaveDirectory = "/fragments2";
            string micro = "";
            string lsComputerName = "";
            string lsLogId;
            string lsSyslogServer;
            DataTable ldtParameterEndpoints;

            // ComputerId  - the maping to computername                                                      
            if (lsComputerId != "")
            {
                // If several rows match, the last one's name is kept; with no match, the name
                // stays empty.
                foreach (DataRow lrComputer in lcDB.GetDataTable("SELECT * FROM [trc_Computer] WHERE [id]='" + lsComputerId.Replace("'", "''") + "'", true).Rows)
                    lsComputerName = lrComputer["name"].ToString();
            }

            // user
            string lsUserName = lsUserId;
            // A 36-character value is treated as a GUID string (32 hex digits plus four hyphens)
            // and looked up; any other value is used as the user name as it is.
            if (lsUserId.Length == 36)
            {
                foreach (DataRow lrUser in lcDB.GetDataTable("SELECT * FROM [aspnet_Users] WHERE [userid]='" + lsUserId.Replace("'", "''") + "'", true).Rows)
                    lsUserName = lrUser["username"].ToString();

                // The client id is derived only when the caller gave none; with several relation
                // rows, the last client_id wins.
                if (lsClientId == "")
                {
                    foreach (DataRow lrRole in lcDB.GetDataTable("SELECT * FROM [cus_ClientsRelation] where user_id='" + lsUserId.Replace("'", "''") + "'", true).Rows)
                        lsClientId = lrRole["client_id"].ToString();
                }
            }
            // strip the ""
            lsMessage = lsMessage.Replace("\"", "");

            // create pretty message
            micro = "\"datetime\":\"" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\",\"account\":\"" + lsUserName + "\",\"ipaddress\":\"" + lsIPAddress + "\",\"category\":\"" + loCategory.ToString() + "\",\"action\":\"" + lsAction + "\",\"computername\":\"" + lsComputerName + "\",\"message\":\"" + lsMessage + "\"";
            // Caps the text at 799 characters; when micro is shorter, Substring throws, the catch
            // ignores it and micro stays whole.
            try { micro = micro.Substring(0, 799); }
            catch (Exception lex) { }

            // first, write to log to the elementdb table
            writeToLogFile("start syslog add to db", false);
            // This id links the main row to its meta rows and to the mail markers written later.
            lsLogId = System.Guid.NewGuid().ToString();
            // Single quotes are doubled in caller-supplied values before they are concatenated
            // into SQL.
            lcDB.ExecuteCommand("INSERT INTO [log_Main] ([Id], [ClientId], [dDateTime], [Severity], [Facility], [Message]) VALUES "
                + "('" + lsLogId + "', '" + lsClientId.Replace("'", "''") + "', '" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "', '" + liSeverity.ToString() + "', '16', '" + micro.Replace("'", "''") + "')");

            lcDB.ExecuteCommand("INSERT INTO [log_MainMeta] ([Id], [LogId], [Name], [Value]) VALUES ('" + System.Guid.NewGuid().ToString() + "','" + lsLogId + "','UserId','" + lsUserId.Replace("'", "''") + "')");
            lcDB.ExecuteCommand("INSERT INTO [log_MainMeta] ([Id], [LogId], [Name], [Value]) VALUES ('" + System.Guid.NewGuid().ToString() + "','" + lsLogId + "','Category','" + loCategory.ToString() + "')");
            // The IPAddress meta row is skipped for an empty address, while the UserId and
            // Category rows are always written.
            if (lsIPAddress != "")
            {
                lcDB.ExecuteCommand("INSERT INTO [log_MainMeta] ([Id], [LogId], [Name], [Value]) VALUES ('" + System.Guid.NewGuid().ToString() + "','" + lsLogId + "','IPAddress','" + lsIPAddress.Replace("'", "''") + "')");
            }
            writeToLogFile("end  syslog add to db", false);

            // second, the syslog server
            lsSyslogServer = "";
            // Parameters are loaded by the client id resolved above, so an empty id finds only
            // rows whose client_id is empty.
            ldtParameterEndpoints = lcDB.GetDataTable("SELECT * FROM cus_pe_General WHERE [client_id]='" + lsClientId.Replace("'", "''") + "'", true);
            try
            {
                // Select filters the table in memory; if several rows are named syslogserver, the
                // last value wins.
                foreach (DataRow row in ldtParameterEndpoints.Select("sname='syslogserver'"))
                    lsSyslogServer = row["sValue"].ToString();
            }
            catch (Exception lex) { }

            if (lsSyslogServer != "")
            {
                try
                {
                    // The UdpClient constructor resolves the server name, and the datagram goes to
                    // port 514, the standard syslog port.
                    System.Net.Sockets.UdpClient lcUdpClient = new System.Net.Sockets.UdpClient(lsSyslogServer, 514);
                    Byte[] sendBytes;
                    // The severity number alone forms the priority in angle brackets, e.g.
                    // severity 3 gives "<3>" followed by the field string.
                    string message = string.Format("<{0}>{1}", liSeverity, micro);
                    sendBytes = System.Text.Encoding.ASCII.GetBytes("" + message + "");
                    lcUdpClient.Send(sendBytes, sendBytes.Length);
                    lcUdpClient.Close();
                    lcUdpClient = null;
                }
                catch (Exception lex) { }
            }

            // third, the syslog mailing
            writeToLogFile("end  now mail", false);
            try
            {
                // any messagepattern that matches  
                // check do the connection filed by msg id
                foreach (DataRow lcrRow in lcDB.GetDataTable("select * from log_rule join log_target on log_rule.logtarget=log_target.id where log_rule.clientid='" + lsClientId.Replace("'", "''") + "'", true).Rows)
                {
                    // A log row qualifies when its message matches the rule's messagepattern under
                    // SQL LIKE and no meta row named "msg" plus the rule id carries that log row's
                    // id; e.g. rule 7 looks for the name msg7.
                    foreach (DataRow lcrLogRow in lcDB.GetDataTable("SELECT * from log_Main where message like '" + lcrRow["messagepattern"].ToString().Replace("'", "''") + "' and (select top(1) [id] from log_mainmeta where [name]='msg" + lcrRow["id"].ToString() + "' AND [value]=Convert(nvarchar(36),log_main.id)) IS NULL and log_main.clientid='" + lsClientId.Replace("'", "''") + "'", true).Rows)
                    {
                        writeToLogFile("found rule " + lcrRow["id"].ToString(), false);
                        string lsMailTo = lcrRow["targetvalue"].ToString();
                        string lsMailFrom = "";
                        string lsMailUsername = "";
                        string lsMailPassword = "";
                        writeToLogFile("now sending mail for " + lcrLogRow["id"].ToString(), false);
                        string aa = "";
                        string bb = "";
                        string cc = "";

                        // The mail fields are passed by ref, so PrepareMailContent can set the
                        // recipient, sender and credentials for this log entry.
                        PrepareMailContent(lsClientId, "syslog", lcrLogRow["id"].ToString(), lcDB.ConnectionString, ref lsMailTo, ref lsMailFrom, ref lsMailUsername, ref lsMailPassword, ref aa, ref bb, ref cc, new DataTable(), new DataTable(), lsLanguage, lsSlaveDirectory, lsMapPath);
                        try
                        {
                            SendMail(lsClientId, lsUserId, lsIPAddress, lsMailUsername, lsMailPassword, lsMailPassword, lsMailTo, lsMailFrom, false, "", "", lcDB.ConnectionString, lsMapPath);
                        }
                        catch (Exception lex) { }

                        try
                        {
                            // Writing the msg marker after the send attempt keeps this entry out
                            // of this rule's matching query on later calls, even when sending
                            // failed.
                            lcDB.ExecuteCommand("INSERT INTO log_MainMeta ([id], [logid], [name], [value]) VALUES ('" + System.Guid.NewGuid().ToString() + "','" + lcrLogRow["id"].ToString() + "','msg" + lcrRow["id"].ToString() + "', '" + lcrLogRow["id"].ToString() + "')");
                        }
                        catch (Exception lea) { }
                    }
                }
            }
            catch (Exception lea)
            {
                // Any failure while reading rules or log rows ends the mail step, and the error is
                // only written to the log file.
                writeToLogFile("syslog error: " + lea.Message, false);
            }
            writeToLogFile("end  syslog", false);

        }
    }
}
