/*
 * Wraps the shared Db helper for the REST tests. Exec and Table pass SQL straight through with
 * positional @p0, @p1… values, and Count reads a scalar back through Table. The Add and SetMeta
 * helpers insert seed rows under new GUIDs and return their ids. Open gives the commands a clsDB
 * on the same connection string, so whatever a command writes can be read back with these helpers.
 * MapPath builds a throwaway site folder that already has its data-root link in place.
 */
using System;
using System.Data;
using System.IO;
using elements;

namespace Tests
{
    // Seed and read-back helpers of the REST and report tests on the SQL Server stand-in (Db).
    // Every test uses its own fresh ids.
    internal static class RestDb
    {
        public static string ConnectionString
        {
            get { return Db.ConnectionString; }
        }

        /// <summary>
        /// The commands under test take this object by ref. It points at the same database the
        /// read-back helpers query, and its connection string is assigned before Connected is set.
        /// </summary>
        public static clsDB Open()
        {
            clsDB lcDB = new clsDB("");
            lcDB.ConnectionString = ConnectionString;
            lcDB.Connected = true;
            return lcDB;
        }

        public static void Exec(string lsSql, params object[] loValues)
        {
            Db.Run(lsSql, loValues);
        }

        public static DataTable Table(string lsSql, params object[] loValues)
        {
            return Db.Query(lsSql, loValues);
        }

        /// <summary>
        /// Reads the first cell of the first row, which suits COUNT(*) queries because they always
        /// return exactly one row.
        /// </summary>
        public static int Count(string lsSql, params object[] loValues)
        {
            return Convert.ToInt32(Table(lsSql, loValues).Rows[0][0]);
        }

        public static string AddClient(string lsName)
        {
            string lsClientId = Guid.NewGuid().ToString();
            Exec("INSERT INTO [cus_Clients] ([client_id], [sName], [sAddress], [sTown]) VALUES (@p0, @p1, '', '')", lsClientId, lsName);
            return lsClientId;
        }

        public static string AddComputer(string lsClientId, string lsName, DateTime ldLastPing)
        {
            string lsComputerId = Guid.NewGuid().ToString();
            // @p3 fills both CreatedDate and LastPingDate. The power-off tests rely on the ping
            // date to tell an online device from an offline one.
            Exec("INSERT INTO [trc_Computer] ([Id], [ClientId], [Name], [CreatedDate], [LastPingDate], [IPAddress], [Online]) VALUES (@p0, @p1, @p2, @p3, @p3, '10.0.0.5', 1)", lsComputerId, lsClientId, lsName, ldLastPing);
            return lsComputerId;
        }

        public static void SetMeta(string lsTable, string lsClientId, string lsName, string lsValue)
        {
            // The table name is spliced into the SQL, so it must name a table with table_id,
            // client_id, sName and sValue columns, such as obk_Clients_Meta or cus_pe_General.
            Exec("INSERT INTO [" + lsTable + "] ([table_id], [client_id], [sName], [sValue]) VALUES (@p0, @p1, @p2, @p3)", Guid.NewGuid().ToString(), lsClientId, lsName, lsValue);
        }

        public static string MapPath()
        {
            // The GUID in "N" form is 32 hex digits with no dashes, so every call gets its own
            // folder under the temp path.
            string lsMapPath = Path.Combine(Path.GetTempPath(), "resttest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(lsMapPath);
            LinkDataRoots(lsMapPath);
            return lsMapPath;
        }

        // The site serves FentatiaData and CluebizData from one folder: CluebizData links to FentatiaData.
        public static void LinkDataRoots(string lsMapPath)
        {
            Directory.CreateDirectory(Path.Combine(lsMapPath, "FentatiaData"));
            // The link target is relative, so it resolves inside the same map path. WaitForExit
            // ensures the link exists before a caller writes through it. This step needs an ln
            // command on the machine.
            System.Diagnostics.Process.Start("ln", "-s FentatiaData \"" + Path.Combine(lsMapPath, "CluebizData") + "\"").WaitForExit();
        }
    }
}
