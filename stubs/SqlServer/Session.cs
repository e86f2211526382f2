// Stands in for: one SQL Server session (a client connection): login, SQL batches, RPC sp_executesql,
// client transactions, the FMTONLY/NO_BROWSETABLE options that FillSchema uses, and the results
// (types and browse-mode key info) as SqlClient reads them. Data lives in SQLite.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn
{
    sealed class SqlError : Exception
    {
        public int Number;
        public SqlError(int number, string msg) : base(msg) { Number = number; }
    }

    sealed class Session
    {
        readonly TcpClient client; Stream s;
        SqliteConnection conn; sqlite3 db;
        int packetSize = 4096; uint tdsVersion = 0x74000004;
        bool fmtOnly, browse, noCount, inTran; long tranId;
        static long tranSeq;
        static readonly bool Trace = Environment.GetEnvironmentVariable("SQLSTANDIN_TRACE") == "1";

        public Session(TcpClient c) { client = c; }
        public Session(SqliteConnection c) { conn = c; db = c.Handle; }

        public void Run()
        {
            try
            {
                s = client.GetStream();
                while (Tds.Read(s, out byte type, out byte status, out byte[] payload))
                {
                    var w = new TdsWriter();
                    // Status bit 0x08 asks for a connection reset and 0x10 for a reset that keeps
                    // the transaction. Reset here clears only three SET options, the open
                    // transaction and temp tables, while SQL Server's reset restores the rest of
                    // the session state too.
                    if ((status & 0x18) != 0 && conn != null) Reset((status & 0x10) != 0);
                    try
                    {
                        switch (type)
                        {
                            case 0x12: Tds.Send(s, 4, PreLogin(), packetSize); continue;
                            case 0x10: Login(payload, w); Tds.Send(s, 4, w.ToArray(), 4096); continue;
                            case 0x01: { var r = new TdsReader(payload); r.SkipAllHeaders(); Execute(r.Rest(), null, w, false, false); break; }
                            case 0x03: Rpc(payload, w); break;
                            case 0x0E: Transaction(payload, w); break;
                            case 0x06: w.Done(0xFD, TdsWriter.DoneAttn, 0); break;
                            default: throw new SqlError(0, "stand-in: unsupported request type " + type);
                        }
                    }
                    catch (Exception e) when (e is SqlError || e is SqliteException || e is NotSupportedException)
                    {
                        // Every error goes out with severity 16, and with number 0 unless it is an
                        // SqlError, where SQL Server sends each error's own severity and number.
                        w = new TdsWriter(); w.Message(true, (e as SqlError)?.Number ?? 0, 16, e.Message); w.Done(0xFD, TdsWriter.DoneError, 0);
                    }
                    Tds.Send(s, 4, w.ToArray(), packetSize);
                }
            }
            catch (IOException) { }
            catch (Exception e) { Console.Error.WriteLine("session ended: " + e); }
            finally { conn?.Dispose(); client.Close(); }
        }

        static byte[] PreLogin()
        {
            // VERSION, ENCRYPTION = not supported, INSTOPT, THREADID, MARS = off
            var w = new TdsWriter();
            int off = 5 * 5 + 1;
            void Opt(int token, int o, int len) { w.B(token); w.B(o >> 8); w.B(o); w.B(len >> 8); w.B(len); }
            Opt(0, off, 6); Opt(1, off + 6, 1); Opt(2, off + 7, 1); Opt(3, off + 8, 0); Opt(4, off + 8, 1); w.B(0xFF);
            w.Bytes(new byte[] { 11, 0, 0x0B, 0xB8, 0, 0 }); w.B(2); w.B(0); w.B(0);
            return w.ToArray();
        }

        void Login(byte[] p, TdsWriter w)
        {
            var r = new TdsReader(p) { P = 4 };
            uint ver = r.U32(); tdsVersion = ver >= 0x74000004 || ver < 0x70000000 ? 0x74000004 : ver == 0x730B0003 || ver == 0x730A0003 ? ver : 0x72090002;
            packetSize = (int)r.U32(); if (packetSize < 512 || packetSize > 32767) packetSize = 4096;
            string Str(int at) { int o = p[at] | (p[at + 1] << 8), n = p[at + 2] | (p[at + 3] << 8); return System.Text.Encoding.Unicode.GetString(p, o, n * 2); }
            string catalog = Str(68); if (catalog == "") catalog = "master";
            try { conn = Program.Open(catalog); db = conn.Handle; }
            catch (Exception e) { throw new SqlError(4060, "Cannot open database \"" + catalog + "\" requested by the login. " + e.Message); }
            w.EnvChange(1, catalog, "master");
            w.EnvChangeBytes(7, Tds.Collation, new byte[0]);
            w.EnvChange(2, "us_english", "");
            w.LoginAck(tdsVersion);
            w.EnvChange(4, packetSize.ToString(), "4096");
            w.Done(0xFD, 0, 0);
        }

        /// <summary>The reset-connection flag of a pooled connection: options off, open transaction rolled back, #temp tables gone.</summary>
        void Reset(bool keepTran)
        {
            fmtOnly = browse = noCount = false;
            if (!keepTran && inTran) { Exec("ROLLBACK"); inTran = false; }
            Query("SELECT name FROM sqlite_temp_master WHERE type = 'table'", null, out var cols, out var rows);
            foreach (var row in rows) Exec("DROP TABLE temp." + TSql.Q((string)row[0]));
        }

        void Rpc(byte[] p, TdsWriter w)
        {
            var r = new TdsReader(p); r.SkipAllHeaders();
            int nl = r.U16(); string proc;
            if (nl == 0xFFFF) { int id = r.U16(); proc = id == 10 ? "sp_executesql" : "#" + id; } else proc = r.Ucs2(nl);
            r.U16();
            var ps = new List<(string name, object v)>();
            while (!r.End && r.B() is int nlen && nlen != 0xFF && nlen != 0x80)
            {
                r.P--; string name = r.BVarChar(); r.B(); ps.Add((name, r.ParamValue()));
            }
            // Only sp_executesql runs, named or as procedure id 10. Any other procedure gets error
            // 2812 here, even one SQL Server would run.
            if (!proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase) || ps.Count == 0 || !(ps[0].v is string sql))
                throw new SqlError(2812, "Could not find stored procedure '" + proc + "'.");
            var prms = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // The first parameter is the statement and the second its parameter declaration, which
            // is skipped. Declared types are therefore not applied, and values bind as they were
            // sent.
            foreach (var x in ps.Skip(2)) prms[x.name.StartsWith("@") ? x.name : "@" + x.name] = x.v;
            Execute(sql, prms, w, true, false);
        }

        void Transaction(byte[] p, TdsWriter w)
        {
            var r = new TdsReader(p); r.SkipAllHeaders();
            int req = r.U16(); var none = new byte[0];
            switch (req)
            {
                case 5: // begin
                    // No transaction count is kept: a second begin while one is open only issues a
                    // new id, and the first commit or rollback ends it. SQL Server counts nested
                    // transactions and commits only at the outermost COMMIT.
                    if (!inTran) { Exec("BEGIN IMMEDIATE"); inTran = true; }
                    tranId = Interlocked.Increment(ref tranSeq);
                    w.EnvChangeBytes(8, BitConverter.GetBytes(tranId), none); break;
                case 7: case 8: // commit, rollback
                    if (inTran) { Exec(req == 7 ? "COMMIT" : "ROLLBACK"); inTran = false; }
                    w.EnvChangeBytes(req == 7 ? 9 : 10, none, BitConverter.GetBytes(tranId)); break;
            }
            w.Done(0xFD, 0, 0);
        }

        /// <summary>Runs a T-SQL batch (or the statement of sp_executesql) and writes its results.</summary>
        public int Execute(string text, Dictionary<string, object> prms, TdsWriter w, bool rpc, bool keepGoing)
        {
            if (Trace) Console.Error.WriteLine((rpc ? "RPC " : "SQL ") + text + (prms == null ? "" : " | " + string.Join(", ", prms.Select(x => x.Key + "=" + x.Value))));
            byte tok = rpc ? (byte)0xFF : (byte)0xFD;
            var stmts = TSql.Split(TSql.Lex(text));
            int errors = 0;
            for (int i = 0; i < stmts.Count; i++)
            {
                bool more = rpc || i < stmts.Count - 1;
                try { Statement(stmts[i], prms, w, tok, more); }
                catch (Exception e) when (e is SqlError || e is SqliteException || e is NotSupportedException)
                {
                    var se = e as SqlError ?? new SqlError(0, e.Message);
                    Console.Error.WriteLine("error " + se.Number + ": " + se.Message + "\n  in: " + TSql.Emit(stmts[i]));
                    errors++;
                    w.Message(true, se.Number, 16, se.Message);
                    // the batch ends here; SQL Server runs none of a batch that fails to compile, so
                    // the SET FMTONLY/NO_BROWSETABLE ON before the failed statement do not outlast it
                    if (!keepGoing) { fmtOnly = browse = false; w.Done(tok, TdsWriter.DoneError | (rpc ? TdsWriter.DoneMore : 0), 0); break; }
                }
            }
            if (rpc) { w.B(0x79); w.U32(errors > 0 ? 1 : 0); w.Done(0xFE, errors > 0 ? TdsWriter.DoneError : 0, 0); }
            else if (stmts.Count == 0 || (errors > 0 && keepGoing)) w.Done(0xFD, 0, 0);
            return errors;
        }

        void Statement(List<Tok> t, Dictionary<string, object> prms, TdsWriter w, byte tok, bool more)
        {
            int m = more ? TdsWriter.DoneMore : 0;
            string kw = t[0].K == TK.Word ? t[0].U : "";
            string w1 = t.Count > 1 ? t[1].U : "";
            switch (kw)
            {
                case "SET":
                    bool on = t.Count > 2 && t[t.Count - 1].Is("ON");
                    if (w1 == "FMTONLY") fmtOnly = on; else if (w1 == "NO_BROWSETABLE") browse = on; else if (w1 == "NOCOUNT") noCount = on;
                    w.Done(tok, m, 0); return;
                case "BEGIN":
                    if (w1 != "TRAN" && w1 != "TRANSACTION") throw new SqlError(156, "stand-in: unsupported statement BEGIN " + w1);
                    // BEGIN TRAN does not nest here. No @@TRANCOUNT is kept, and the next COMMIT
                    // or ROLLBACK ends the whole transaction, unlike SQL Server, where each COMMIT
                    // only lowers the count.
                    if (!inTran) { Exec("BEGIN IMMEDIATE"); inTran = true; }
                    w.Done(tok, m, 0); return;
                case "COMMIT": case "ROLLBACK":
                    if (inTran) { Exec(kw); inTran = false; }
                    w.Done(tok, m, 0); return;
                case "GO": case "USE": case "PRINT":
                    w.Done(tok, m, 0); return;
                // These statements are refused with 156, so batches with variables, procedure
                // calls or control flow fail here, though SQL Server runs them.
                case "DECLARE": case "EXEC": case "EXECUTE": case "IF":
                    throw new SqlError(156, "stand-in: unsupported statement " + kw);
            }
            var tr = TSql.Translate(t);
            if (fmtOnly && !tr.RowsOnly) { w.Done(tok, m, 0); return; }
            for (int i = 0; i < tr.Sql.Count; i++)
            {
                if (Trace) Console.Error.WriteLine("  -> " + tr.Sql[i]);
                long n = Query(tr.Sql[i], prms, out var cols, out var rows, tr.SelectItems);
                if (tr.Compound && cols != null) foreach (var c in cols) c.Key = false;
                if (browse && cols != null) HiddenKeys(tr.Tables, cols);
                if (tr.OuterTables != null && cols != null)
                    foreach (var c in cols) if (c.TableNo > 0 && (tr.OuterTables.Contains("*") || tr.OuterTables.Contains(tableNames[c.TableNo - 1]))) c.Nullable = true;
                if (cols != null)
                {
                    w.ColMetadata(cols);
                    if (browse) w.KeyInfo(tableNames, cols);
                    if (!fmtOnly) foreach (var row in rows) w.Row(cols, row);
                    w.Done(tok, (fmtOnly || noCount ? 0 : TdsWriter.DoneCount) | m, fmtOnly ? 0 : rows.Count);
                }
                else if (i == tr.Sql.Count - 1)
                {
                    bool dml = kw == "INSERT" || kw == "UPDATE" || kw == "DELETE" || kw == "TRUNCATE";
                    w.Done(tok, (dml && !noCount ? TdsWriter.DoneCount : 0) | m, dml ? n : 0);
                }
            }
        }

        List<string> tableNames = new List<string>();

        /// <summary>In browse mode SQL Server adds the key columns of each table in FROM that the select
        /// list lacks as hidden columns, and FillSchema then sets no key when such a column is of the table
        /// of the first key column or when the key columns shown come from more than one table.</summary>
        void HiddenKeys(List<string> tables, List<Column> cols)
        {
            var names = tableNames;
            var shown = cols.Where(c => c.Key).Select(c => names[c.TableNo - 1]).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var table in shown.Count == 0 ? new List<string>() : tables)
            {
                Query("SELECT name FROM pragma_table_info(@t) WHERE pk > 0", new Dictionary<string, object> { ["@t"] = table }, out _, out var keys);
                bool hidden = keys.Any(k => !cols.Any(c => c.Key && names[c.TableNo - 1].Equals(table, StringComparison.OrdinalIgnoreCase) && c.BaseColumn.Equals((string)k[0], StringComparison.OrdinalIgnoreCase)));
                if (hidden && (shown.Count > 1 || shown[0].Equals(table, StringComparison.OrdinalIgnoreCase))) foreach (var c in cols) c.Key = false;
            }
            tableNames = names;
        }

        void Exec(string sql) => Query(sql, null, out _, out _);

        SqlError Error()
        {
            string e = raw.sqlite3_errmsg(db).utf8_to_string();
            Match x;
            if ((x = Regex.Match(e, @"^no such column: ""?(.+?)""?(?: - .*)?$")).Success) return new SqlError(207, "Invalid column name '" + x.Groups[1].Value.Split('.').Last() + "'.");
            if ((x = Regex.Match(e, @"^no such table: (.*)$")).Success) return new SqlError(208, "Invalid object name '" + x.Groups[1].Value.Split('.').Last() + "'.");
            if ((x = Regex.Match(e, @"^(?:table|index|trigger) (.*) already exists$")).Success) return new SqlError(2714, "There is already an object named '" + x.Groups[1].Value.Trim('"') + "' in the database.");
            if (e.StartsWith("CHECK constraint failed: truncated")) return new SqlError(8152, "String or binary data would be truncated.");
            // Every UNIQUE failure is reported as 2627 on a constraint named PK_ plus the table
            // name. This includes a unique index, for which SQL Server gives 2601 and the index's
            // own name.
            if ((x = Regex.Match(e, @"^UNIQUE constraint failed: (\S+?)\.")).Success) return new SqlError(2627, "Violation of PRIMARY KEY constraint 'PK_" + x.Groups[1].Value + "'. Cannot insert duplicate key in object 'dbo." + x.Groups[1].Value + "'.");
            if ((x = Regex.Match(e, @"^NOT NULL constraint failed: (\S+?)\.(\S+)")).Success) return new SqlError(515, "Cannot insert the value NULL into column '" + x.Groups[2].Value + "', table '" + x.Groups[1].Value + "'; column does not allow nulls. INSERT fails.");
            if (e.StartsWith("Conversion failed")) return new SqlError(245, e);
            // Any other SQLite error comes out as 102 with SQLite's own message text, not SQL
            // Server's number or wording.
            return new SqlError(102, e);
        }

        /// <summary>Runs one SQLite statement. Returns the changed row count, or the rows and their typed columns.</summary>
        long Query(string sql, Dictionary<string, object> prms, out List<Column> cols, out List<object[]> rows, List<List<Tok>> items = null)
        {
            cols = null; rows = null;
            if (raw.sqlite3_prepare_v2(db, sql, out sqlite3_stmt st) != 0) throw Error();
            using (st)
            {
                int pc = raw.sqlite3_bind_parameter_count(st);
                for (int i = 1; i <= pc; i++)
                {
                    string name = raw.sqlite3_bind_parameter_name(st, i).utf8_to_string();
                    if (prms == null || !prms.TryGetValue(name, out var v)) throw new SqlError(137, "Must declare the scalar variable \"" + name + "\".");
                    switch (v)
                    {
                        case null: raw.sqlite3_bind_null(st, i); break;
                        case string x: raw.sqlite3_bind_text(st, i, x); break;
                        case long l: raw.sqlite3_bind_int64(st, i, l); break;
                        case double d: raw.sqlite3_bind_double(st, i, d); break;
                        case float f: raw.sqlite3_bind_double(st, i, f); break;
                        case byte[] b: raw.sqlite3_bind_blob(st, i, b); break;
                        default: raw.sqlite3_bind_text(st, i, Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)); break;
                    }
                }
                int cc = raw.sqlite3_column_count(st), rc;
                if (cc == 0)
                {
                    rc = raw.sqlite3_step(st);
                    if (rc != raw.SQLITE_DONE && rc != raw.SQLITE_ROW) throw Error();
                    return raw.sqlite3_changes(db);
                }
                rows = new List<object[]>();
                while ((rc = raw.sqlite3_step(st)) == raw.SQLITE_ROW)
                {
                    var row = new object[cc];
                    for (int i = 0; i < cc; i++)
                        switch (raw.sqlite3_column_type(st, i))
                        {
                            case raw.SQLITE_INTEGER: row[i] = raw.sqlite3_column_int64(st, i); break;
                            case raw.SQLITE_FLOAT: row[i] = raw.sqlite3_column_double(st, i); break;
                            case raw.SQLITE_TEXT: row[i] = raw.sqlite3_column_text(st, i).utf8_to_string(); break;
                            case raw.SQLITE_BLOB: row[i] = raw.sqlite3_column_blob(st, i).ToArray(); break;
                        }
                    rows.Add(row);
                }
                if (rc != raw.SQLITE_DONE) throw Error();
                cols = Columns(st, cc, rows, items);
                return rows.Count;
            }
        }

        static readonly Regex Ident = new Regex(@"^[A-Za-z_#@][\w#@$]*$");
        static readonly Regex DateRx = new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}$");

        /// <summary>Result column types: from the declared column type where SQLite knows it, else from the values.</summary>
        List<Column> Columns(sqlite3_stmt st, int cc, List<object[]> rows, List<List<Tok>> items)
        {
            var cols = new List<Column>(); tableNames = new List<string>();
            int star = items == null ? 0 : items.FindIndex(it => it.Count > 0 && it[it.Count - 1].Is("*"));
            for (int i = 0; i < cc; i++)
            {
                var c = new Column { Name = raw.sqlite3_column_name(st, i).utf8_to_string() ?? "" };
                string decl = raw.sqlite3_column_decltype(st, i).utf8_to_string();
                string table = raw.sqlite3_column_table_name(st, i).utf8_to_string();
                string origin = raw.sqlite3_column_origin_name(st, i).utf8_to_string();
                // A scalar subquery item, "(SELECT ...) [alias]", is an expression: nullable, no base column.
                bool subquery = items != null && i < items.Count && (star < 0 || i < star) && items[i].Count > 0 && items[i][0].Is("(");
                if (table != null && origin != null && !subquery)
                {
                    raw.sqlite3_table_column_metadata(db, raw.sqlite3_column_database_name(st, i).utf8_to_string(), table, origin, out _, out _, out int nn, out int pk, out int ai);
                    c.Nullable = nn == 0 && pk == 0; c.Key = pk != 0; c.Identity = ai != 0; c.BaseColumn = origin;
                    int at = tableNames.FindIndex(x => x.Equals(table, StringComparison.OrdinalIgnoreCase));
                    if (at < 0) { tableNames.Add(table); at = tableNames.Count - 1; }
                    c.TableNo = at + 1;
                }
                else if (!Ident.IsMatch(c.Name) || c.Name.Equals("NULL", StringComparison.OrdinalIgnoreCase)) c.Name = "";
                bool strItem = items != null && i < items.Count && (star < 0 || i < star)
                    && items[i].Select((x, j) => x.Is("||") || (x.T == "t_convert" && j + 2 < items[i].Count && TSql.IsCharType(items[i][j + 2].T))).Any(b => b);
                Type(c, decl, rows, i, strItem);
                // a column holding NULLs (the outer side of an outer join, a value that did not convert) is nullable, as SQL Server reports it
                if (rows.Any(r => r[i] == null)) c.Nullable = true;
                cols.Add(c);
            }
            return cols;
        }

        static void Type(Column c, string decl, List<object[]> rows, int i, bool strItem)
        {
            string d = (decl ?? "").ToLowerInvariant(), b = d.Split('(')[0].Trim();
            switch (b)
            {
                case "uniqueidentifier": c.Type = CT.Guid; break;
                // date, smalldatetime and datetime2 are all sent as datetime, where SQL Server
                // reports each column in its declared type.
                case "datetime": case "smalldatetime": case "datetime2": case "date": c.Type = CT.DateTime; break;
                case "bigint": c.Type = CT.Int8; break;
                case "int": case "integer": c.Type = rows.Any(r => r[i] is long l && (l > int.MaxValue || l < int.MinValue)) ? CT.Int8 : CT.Int4; break;
                case "smallint": c.Type = CT.Int2; break;
                case "tinyint": c.Type = CT.Int1; break;
                case "bit": c.Type = CT.Bit; break;
                // Exact numerics and money are sent as float, so SqlClient reads a double where
                // SQL Server would give it a decimal.
                case "float": case "real": case "decimal": case "numeric": case "money": case "smallmoney": c.Type = CT.Float8; break;
                case "varbinary": case "binary": case "image": case "blob": c.Type = CT.VarBinaryMax; break;
                default:
                    if (TSql.IsCharType(b))
                    {
                        int o = d.IndexOf('(');
                        c.MaxChars = o > 0 && int.TryParse(d.Substring(o + 1).TrimEnd(')'), out int n) ? n : -1;
                        // A character column is sent as nvarchar, or as nvarchar(max) above 4000
                        // or with no length, whatever character type was declared. SQL Server
                        // reports each column's declared type.
                        c.Type = c.MaxChars > 0 && c.MaxChars <= 4000 ? CT.NVarChar : CT.NVarCharMax;
                        break;
                    }
                    var vals = rows.Select(r => r[i]).Where(v => v != null).ToList();
                    if (vals.Count == 0) c.Type = CT.NVarCharMax;
                    else if (vals.Any(v => v is byte[])) c.Type = CT.VarBinaryMax;
                    else if (vals.Any(v => v is string))
                        c.Type = vals.All(v => v is string x && TSql.LooksGuid(x)) && !strItem ? CT.Guid
                               : vals.All(v => v is string x && DateRx.IsMatch(x)) && !strItem ? CT.DateTime : CT.NVarCharMax;
                    else if (vals.Any(v => v is double)) c.Type = CT.Float8;
                    else c.Type = vals.Any(v => (long)v > int.MaxValue || (long)v < int.MinValue) ? CT.Int8 : CT.Int4;
                    break;
            }
            foreach (var r in rows)
            {
                object v = r[i];
                if (v == null) continue;
                try
                {
                    switch (c.Type)
                    {
                        case CT.Guid: r[i] = v is byte[] g && g.Length == 16 ? new Guid(g) : Guid.TryParse(Convert.ToString(v), out var gg) ? gg : (object)null; break;
                        case CT.DateTime: r[i] = TSql.TryDate(v, out var dt) ? dt : (object)null; break;
                        case CT.Int1: case CT.Int2: case CT.Int4: case CT.Int8: case CT.Bit:
                            r[i] = TSql.Convert(c.Type == CT.Bit ? "bit" : "bigint", v); break;
                        case CT.Float4: case CT.Float8: r[i] = TSql.Convert("float", v); break;
                        case CT.VarBinaryMax: r[i] = v as byte[] ?? System.Text.Encoding.UTF8.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)); break;
                        default:
                            string s = v is double f ? f.ToString("R", System.Globalization.CultureInfo.InvariantCulture) : v is byte[] bb ? System.Text.Encoding.UTF8.GetString(bb) : Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
                            r[i] = s;
                            if (c.Type == CT.NVarChar && s.Length > c.MaxChars) c.Type = CT.NVarCharMax;
                            break;
                    }
                }
                catch (SqliteException) { r[i] = null; }
            }
        }
    }
}
