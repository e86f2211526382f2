using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Tests
{
    /// <summary>Test plumbing for the database: the SQL Server stand-in (stubs/SqlServer) started by
    /// .ci/run, or by hand with `. stubs/SqlServer/start.sh`, which sets BACKEND_TEST_DB.</summary>
    public static class Db
    {
        public static string ConnectionString =>
            Environment.GetEnvironmentVariable("BACKEND_TEST_DB")
            ?? throw new InvalidOperationException("BACKEND_TEST_DB is not set: start the SQL Server stand-in (. stubs/SqlServer/start.sh)");

        /// <summary>Inserts one row: Db.Insert("table", "col1", value1, "col2", value2, ...).</summary>
        public static void Insert(string table, params object[] columnsAndValues)
        {
            var names = Enumerable.Range(0, columnsAndValues.Length / 2).Select(i => (string)columnsAndValues[2 * i]).ToList();
            Run("INSERT INTO [" + table + "] (" + string.Join(", ", names.Select(n => "[" + n + "]")) + ") VALUES ("
                + string.Join(", ", names.Select((n, i) => "@p" + i)) + ")", columnsAndValues.Where((v, i) => i % 2 == 1).ToArray());
        }

        /// <summary>Runs SQL with the values as parameters @p0, @p1, ...; returns the first result set.</summary>
        public static DataTable Query(string sql, params object[] values)
        {
            var table = new DataTable();
            using (var con = new SqlConnection(ConnectionString))
            using (var cmd = new SqlCommand(sql, con))
            {
                for (int i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                new SqlDataAdapter(cmd).Fill(table);
            }
            return table;
        }

        public static void Run(string sql, params object[] values) => Query(sql, values);
    }
}
