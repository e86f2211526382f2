/*
 * Builds a report table of the computers linked to one release, with at most one row per computer
 * describing a live remote terminal session and an HTML play link. The release's comment and
 * deploy id are read first and folded into the link alias. A second query lists each linked
 * computer with its connected sessions. A third loads the client's interface addresses so each
 * session's guest IP can be matched to a known computer name and last login. The rows are then
 * reduced to one per host, and the single database connection opened at the start is closed before
 * returning.
 */
using System;
using System.Data;
using System.Linq;

namespace elements
{
    public partial class clsReport
    {
        public System.Data.DataTable GetTerminalSessionsByRelease(string lsConnectionString, string lsServerMapPath, string lsClientId, string lsReleaseId, 
            string lsServerPath, string lsServerAppPath)
        {
            // The connection object is created empty and configured by property. Setting Connected
            // to true opens it, and it must stay open for all three GetDataTable calls below.
            clsDB loDB = new clsDB("");
            loDB.ConnectionString = lsConnectionString;
            loDB.TimeOut = 1800;
            loDB.Connected = true;


            String lsDeployId = "";
            String lsComment = "";
            // Apostrophes in the release id are doubled so it stays one SQL literal. If several
            // rows match, the last row's values win. If none match, both values stay empty and the
            // alias becomes just "|" + server path + "|".
            foreach (System.Data.DataRow r in loDB.GetDataTable("SELECT * FROM [pe_DeployXML] JOIN [pe_Release] ON [pe_Release].[ReleaseId]=[pe_DeployXML].[ReleaseId] WHERE [pe_DeployXML].[ReleaseId]='" + lsReleaseId?.Replace("'", "''") + "'", true).Rows)
            {
                lsDeployId = r["DeployId"].ToString();
                lsComment = r["ReleaseComment"].ToString();
            }
            // Only spaces are escaped before the comment is embedded in the link URL, e.g. "Q3
            // rollout" with path "srv" and deploy "7" becomes "Q3%20rollout|srv|7".
            lsComment = lsComment.Replace(" ", "%20");
            lsComment = lsComment + "|" + lsServerPath + "|" + lsDeployId;


            //Get the terminal sessions
            String sSQL = "";
            sSQL += "select *, trc_Computer.Id [HostId], trc_rawTerminalSession.IPAddress [GuestIP], trc_rawTerminalSession.ResolutionWidth, trc_rawTerminalSession.ResolutionHeight, trc_rawTerminalSession.ColourDepth, trc_rawTerminalSession.WorkStationName, trc_rawTerminalSession.UserName, trc_rawTerminalSession.Domain ";
            sSQL += "from [pe_RemoteAppRelation] ";
            sSQL += "join trc_Computer on trc_Computer.Id=pe_RemoteAppRelation.ComputerId ";
            // The outer join keeps computers that have no qualifying session, with null session
            // columns. Only sessions in the connected, active or busy states whose IP does not
            // start with "0." are joined. A computer with several such sessions yields several
            // rows, which the dedup step at the end collapses.
            sSQL += "left outer join trc_rawTerminalSession ON trc_rawTerminalSession.ComputerId=pe_RemoteAppRelation.ComputerId AND ([State]='WTSConnected' OR [State]='WTSActive' OR [State]='WTSBusy')  AND trc_rawTerminalSession.IPAddress not like '0.%' ";
            sSQL += "WHERE [pe_RemoteAppRelation].[ReleaseId]='" + lsReleaseId?.Replace("'", "''") + "'  ";
            sSQL += "ORDER BY [trc_Computer].[Name] ASC ";

            DataTable dtTraceTerminalSessions;
            
            dtTraceTerminalSessions = loDB.GetDataTable(sSQL, true);
            // Every computer of the client, joined to its interfaces that are up and their IPv4
            // addresses. It is searched in memory below to name each guest IP.
            DataTable dtIPs = loDB.GetDataTable("SELECT * FROM trc_Computer LEFT OUTER JOIN pe_NetworkInterface ON pe_NetworkInterface.ComputerId=trc_Computer.Id AND pe_NetworkInterface.OperationalStatus='Up' LEFT OUTER JOIN pe_NetworkInterfaceIPAddress ON pe_NetworkInterfaceIPAddress.NetworkInterfaceId=pe_NetworkInterface.Id AND pe_NetworkInterfaceIPAddress.IsV6='false' WHERE [clientid]='" + lsClientId?.Replace("'", "''") + "'", true);
            // The helper columns are added after loading, so they start as DBNull in every row.
            dtTraceTerminalSessions.Columns.Add("GuestName", typeof(String));
            dtTraceTerminalSessions.Columns.Add("GuestLogin", typeof(String));
            dtTraceTerminalSessions.Columns.Add("shelper_guestname", typeof(String));
            dtTraceTerminalSessions.Columns.Add("shelper_login", typeof(String));
            dtTraceTerminalSessions.Columns.Add("shelper_session", typeof(String));
            dtTraceTerminalSessions.Columns.Add("shelper_play", typeof(String));
            foreach (DataRow leTSRow in dtTraceTerminalSessions.Rows)
            {
                leTSRow["shelper_login"] = "";

                // Built for every row, including hosts without a session. The whole URL is
                // HTML-encoded so it is safe inside the href attribute.
                leTSRow["shelper_play"] = "<a href=\"" + System.Net.WebUtility.HtmlEncode("fentatiardp://alias=" + lsComment + "&softwarename=FullDesktop&computerid=" + leTSRow["HostId"]?.ToString()) + "\" ><img src=\"" + System.Net.WebUtility.HtmlEncode(lsServerAppPath + "/Content/images/play.png") + "\" border=\"0\" /></a>";
                // The column lookup is case-insensitive, so this reads GuestIP. A host without a
                // session has a null GuestIP, which gives "", so the guest fields stay DBNull.
                if (leTSRow["GuestIp"].ToString() != "")

                {
                    // There are two lookups, one against the computer's own IPAddress column and
                    // one against the interface Address column. Each match overwrites the previous
                    // one, so the last match from the second lookup wins.
                    foreach (DataRow leIPRow in dtIPs.Select("IPAddress='" + leTSRow["GuestIP"].ToString() + "'"))
                    {
                        leTSRow["GuestName"] = leIPRow["Name"].ToString();
                        leTSRow["GuestLogin"] = leIPRow["LastLoggedInUser"].ToString();
                    }
                    foreach (DataRow leIPRow in dtIPs.Select("Address='" + leTSRow["GuestIP"].ToString() + "'"))
                    {
                        leTSRow["GuestName"] = leIPRow["Name"].ToString();
                        leTSRow["GuestLogin"] = leIPRow["LastLoggedInUser"].ToString();
                    }
                    // The display name falls back to the raw IP and is replaced only when a guest
                    // name was found.
                    leTSRow["shelper_guestname"] = leTSRow["GuestIP"].ToString();
                    if (leTSRow["GuestName"].ToString() != "")
                    {
                        leTSRow["shelper_guestname"] = leTSRow["GuestName"].ToString();
                    }
                    leTSRow["shelper_login"] = leTSRow["GuestLogin"].ToString();
                    leTSRow["shelper_session"] = "";

                    try
                    {
                        // Produces text such as "1920 x 1080  (32 bit)". Any failure leaves the
                        // empty string set just above.
                        leTSRow["shelper_session"] = leTSRow["ResolutionWidth"].ToString() + " x " + leTSRow["ResolutionHeight"].ToString() + "  (" + leTSRow["ColourDepth"].ToString() + " bit)";
                    }
                    catch
                    {
                    }
                }
            }

            //Only show first Host Row
            DataTable dtReturn;
            // Clone copies only the schema, including the added helper columns, and no rows.
            dtReturn = dtTraceTerminalSessions.Clone();
            // Sorting by GuestLogin descending puts rows with a login ahead of empty or null ones.
            // Because only the first row per host is kept, a host's session with a known login is
            // the one shown.
            foreach (DataRow leRow in dtTraceTerminalSessions.Select("", "GuestLogin DESC"))
            {
                // The first row seen for each HostId is copied, and any later rows for that host
                // are skipped.
                if (dtReturn.Select("HostId='" + leRow["HostId"].ToString() + "'").Length == 0)
                {
                    DataRow leNewRow = dtReturn.NewRow();
                    foreach (DataColumn leCol in dtTraceTerminalSessions.Columns)
                    {
                        leNewRow[leCol.ColumnName] = leRow[leCol.ColumnName];
                    }
                    dtReturn.Rows.Add(leNewRow);
                }
            }


            // Closes the connection opened at the start. Every query has already run into
            // in-memory tables.
            loDB.Connected = false;
            loDB = null;
            return dtReturn;
        }
    }
}
