/*
 * Two static readers use clsDB to read robot data from SQL Server. Each opens a connection,
 * switches the session to read uncommitted, runs its query, then restores read committed and
 * disconnects. The schedule reader returns its table as is. The profile reader copies two columns
 * into a new table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace elements
{
    public partial class clsWebElements
    {
        #region =====================Robot functions=======================
        /// <summary>
        /// Get data from robot task
        /// </summary>
        /// <param name="lsClientId">Client id</param>
        /// <param name="lsConnectionString">Connection string</param>
        /// <returns>List in data schedule</returns>
        public static DataTable robottaskGetDataRobotSchedule(string lsClientId, string lsConnectionString)
        {
            // Setting Connected to true in the initializer opens the connection before the
            // isolation command runs. The timeout is raised to 1800.
            var lsConnectionstring = new clsDB("") { ConnectionString = lsConnectionString, TimeOut = 1800, Connected = true };
            // Dirty reads let this read go ahead without waiting on locks held by other sessions.
            lsConnectionstring.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            var liTable = lsConnectionstring.GetDataTable("select * from pe_robotschedule", true);
            // Restores the session to read committed before the connection is closed.
            lsConnectionstring.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            lsConnectionstring.Connected = false;
            return liTable;
        }

        /// <summary>
        /// Get robot profile
        /// </summary>
        /// <param name="lsClientId">The client id</param>
        /// <param name="lsConnectionString">The connection string</param>
        /// <returns>List profile</returns>
        public static DataTable robottaskGetDataProfile(string lsClientId, string lsConnectionString)
        {
            var loDB = new clsDB("") { ConnectionString = lsConnectionString, TimeOut = 1800, Connected = true };
            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED");
            var loTable = new DataTable();
            loTable.Columns.Add("profile_id", typeof(System.Guid));
            loTable.Columns.Add("profiletitle", typeof(string));
            // A null client id becomes empty, and each single quote is doubled so the value fits
            // inside the quoted SQL literal. For example, O'Neil becomes O''Neil.
            var lsSafeClientId = (lsClientId ?? "").Replace("'", "''");
            // Filters to the client and one fixed osbase_id, ordered by title.
            var loTableResult = loDB.GetDataTable("SELECT * FROM [pe_Profile] WHERE [client_id]='" + lsSafeClientId + "' AND [osbase_id]='9860c005-68cb-4332-a23a-62bd823f2f50' ORDER BY [profiletitle] ASC", true);
            foreach (DataRow item in loTableResult.Rows)
            {
                DataRow loRow = loTable.NewRow();
                loRow["profile_id"] = item["profile_id"];
                // ToString turns a DBNull title into an empty string.
                loRow["profiletitle"] = item["profiletitle"].ToString();
                loTable.Rows.Add(loRow);
            }

            // When nothing matched, a single placeholder row with an empty title is added, so
            // callers always get at least one row.
            if (loTable.Rows.Count == 0)
            {
                DataRow loRow = loTable.NewRow();
                loRow["profile_id"] = "00000000-0000-0000-0000-000000000000";
                loRow["profiletitle"] = "";
                loTable.Rows.Add(loRow);
            }

            loDB.ExecuteCommand("SET TRANSACTION ISOLATION LEVEL READ COMMITTED");
            loDB.Connected = false;
            loDB = null;
            return loTable;
        }
        #endregion
    }
}
