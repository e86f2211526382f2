// Stands in for: Microsoft SQL Server, which the back end reaches through System.Data.SqlClient and
// which can't be had here. A small TDS server on 127.0.0.1 that keeps each database (the Initial
// Catalog named in the login) in a SQLite file <data folder>/<catalog>.db; a new database gets the
// schema file run into it.
//   usage: dotnet SqlServer.dll <port> <data folder> [schema.sql [catalog,...]]
//   Port 0 takes any free port; the line printed once it listens names it ("listening on
//   127.0.0.1,<port>"). Catalogs named after the schema are created at start, the rest at first login.
//   SQLSTANDIN_TRACE=1 logs every request and its SQLite translation to stderr.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn
{
    static class Program
    {
        static string dataDir, schemaFile;
        static readonly object gate = new object();

        static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: SqlServer <port> <data folder> [schema.sql [catalog,...]]");
                return 2;
            }
            dataDir = Path.GetFullPath(args[1]);
            schemaFile = args.Length > 2 ? Path.GetFullPath(args[2]) : null;
            Directory.CreateDirectory(dataDir);
            if (args.Length > 3) foreach (var catalog in args[3].Split(',')) Open(catalog).Dispose();
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1," + port + " data in " + dataDir);
            Console.Out.Flush();
            while (true)
            {
                var c = listener.AcceptTcpClient();
                c.NoDelay = true;
                new Thread(() => new Session(c).Run()) { IsBackground = true }.Start();
            }
        }

        /// <summary>Opens a connection to a catalog's SQLite file, creating it (and loading the schema) on first use.</summary>
        public static SqliteConnection Open(string catalog)
        {
            string name = new string(catalog.Select(ch => char.IsLetterOrDigit(ch) || ch == '_' || ch == '-' ? ch : '_').ToArray());
            string file = Path.Combine(dataDir, name + ".db");
            lock (gate)
            {
                bool fresh = !File.Exists(file);
                var c = new SqliteConnection("Data Source=" + file + ";Pooling=False");
                c.Open();
                TSql.Register(c);
                raw.sqlite3_busy_timeout(c.Handle, 60000);
                raw.sqlite3_exec(c.Handle, "PRAGMA synchronous=OFF");
                raw.sqlite3_db_config(c.Handle, 1013, 0, out _); // SQLITE_DBCONFIG_DQS_DML off: "x" is a name, never a string
                raw.sqlite3_db_config(c.Handle, 1014, 0, out _); // SQLITE_DBCONFIG_DQS_DDL off
                if (fresh)
                {
                    raw.sqlite3_exec(c.Handle, "PRAGMA journal_mode=WAL");
                    if (schemaFile != null)
                    {
                        int errors = new Session(c).Execute(File.ReadAllText(schemaFile), null, new TdsWriter(), false, true);
                        Console.WriteLine("database " + catalog + " created from " + schemaFile + (errors > 0 ? ", " + errors + " statement(s) failed" : ""));
                    }
                }
                return c;
            }
        }
    }
}
