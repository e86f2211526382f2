// Stands in for: SQL Server's T-SQL dialect. Translates the T-SQL that the back end builds at run time
// into SQLite SQL, statement by statement, and supplies the T-SQL functions that SQLite lacks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Lexes a T-SQL batch into tokens and splits it into statements, since T-SQL needs no ';'
    /// between them. Translate then rewrites each statement's tokens into SQLite SQL, with
    /// CreateTable and ColumnDef handling table definitions. Register adds the t_-named scalar
    /// functions that the rewritten SQL calls, so it must run on a connection before that
    /// connection executes translated SQL.
    /// </summary>
    enum TK { Word, QName, Str, Num, Op, Param }

    sealed class Tok
    {
        public TK K; public string T;
        public Tok(TK k, string t) { K = k; T = t; }
        public bool Is(string w) => (K == TK.Word || K == TK.Op) && string.Equals(T, w, StringComparison.OrdinalIgnoreCase);
        public string U => T.ToUpperInvariant();
    }

    static class TSql
    {
        // ---------- lexing and statement splitting ----------
        public static List<Tok> Lex(string s)
        {
            var r = new List<Tok>(); int i = 0, n = s.Length;
            while (i < n)
            {
                char c = s[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
                if (c == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? n : e + 2; continue; }
                if ((c == 'N' || c == 'n') && i + 1 < n && s[i + 1] == '\'') { i++; c = '\''; }
                if (c == '\'' || c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : c; var sb = new StringBuilder(); i++;
                    while (i < n)
                    {
                        if (s[i] == close) { if (i + 1 < n && s[i + 1] == close) { sb.Append(close); i += 2; continue; } i++; break; }
                        sb.Append(s[i++]);
                    }
                    r.Add(new Tok(c == '\'' ? TK.Str : TK.QName, sb.ToString())); continue;
                }
                if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(s[i + 1])))
                {
                    int st = i;
                    if (c == '0' && i + 1 < n && (s[i + 1] == 'x' || s[i + 1] == 'X')) { i += 2; while (i < n && Uri.IsHexDigit(s[i])) i++; }
                    else
                    {
                        while (i < n && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                        if (i < n && (s[i] == 'e' || s[i] == 'E') && i + 1 < n && (char.IsDigit(s[i + 1]) || s[i + 1] == '-' || s[i + 1] == '+')) { i += 2; while (i < n && char.IsDigit(s[i])) i++; }
                    }
                    r.Add(new Tok(TK.Num, s.Substring(st, i - st))); continue;
                }
                if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
                {
                    int st = i; i++;
                    while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '#' || s[i] == '@' || s[i] == '$')) i++;
                    string w = s.Substring(st, i - st);
                    r.Add(new Tok(w.StartsWith("@") && !w.StartsWith("@@") ? TK.Param : TK.Word, w)); continue;
                }
                if (i + 1 < n && "<> != <= >= || !< !>".Split(' ').Contains(s.Substring(i, 2))) { r.Add(new Tok(TK.Op, s.Substring(i, 2))); i += 2; continue; }
                r.Add(new Tok(TK.Op, c.ToString())); i++;
            }
            return r;
        }

        static readonly HashSet<string> StmtStart = new HashSet<string> { "INSERT", "UPDATE", "DELETE", "CREATE", "DROP", "ALTER", "TRUNCATE", "DECLARE", "EXEC", "EXECUTE", "PRINT", "IF", "COMMIT", "ROLLBACK", "BEGIN", "GO", "USE" };

        /// <summary>Splits a batch into statements; T-SQL needs no ';' between them.</summary>
        public static List<List<Tok>> Split(List<Tok> t)
        {
            var res = new List<List<Tok>>(); var cur = new List<Tok>();
            int depth = 0; bool seenSet = false, seenSelect = false;
            void Flush() { if (cur.Count > 0) res.Add(cur); cur = new List<Tok>(); seenSet = seenSelect = false; }
            for (int i = 0; i < t.Count; i++)
            {
                var k = t[i];
                if (k.Is(";") && depth == 0) { Flush(); continue; }
                if (depth == 0 && cur.Count > 0 && k.K == TK.Word)
                {
                    string w = k.U, first = cur[0].U, prev = cur[cur.Count - 1].U;
                    bool split = false;
                    if (StmtStart.Contains(w)) split = prev != "ON" && !(w == "BEGIN" && first == "BEGIN");
                    else if (w == "SET") split = first != "UPDATE" || seenSet;
                    else if (w == "SELECT") split = !(prev == "UNION" || prev == "ALL" || prev == "EXCEPT" || prev == "INTERSECT" || prev == "AS"
                                                   || (first == "INSERT" && !seenSelect));
                    if (split) Flush();
                    if (w == "SET") seenSet = true;
                    if (w == "SELECT") seenSelect = true;
                }
                else if (depth == 0 && cur.Count == 0 && k.K == TK.Word) { if (k.U == "SELECT") seenSelect = true; }
                if (k.Is("(")) depth++;
                if (k.Is(")")) depth--;
                cur.Add(k);
            }
            Flush();
            return res;
        }

        public static string Q(string n) => "\"" + n.Replace("\"", "\"\"") + "\"";

        public static string Emit(IList<Tok> t, int from = 0, int to = -1)
        {
            if (to < 0) to = t.Count;
            var sb = new StringBuilder();
            for (int i = from; i < to; i++)
            {
                var k = t[i];
                string s = k.K switch
                {
                    TK.Str => "'" + k.T.Replace("'", "''") + "'",
                    TK.QName => Q(k.T),
                    TK.Word when k.T.StartsWith("#") => Q(k.T),
                    _ => k.T
                };
                if (sb.Length > 0 && !k.Is(".") && !(i > from && t[i - 1].Is("."))) sb.Append(' ');
                sb.Append(s);
            }
            return sb.ToString();
        }

        static int Match(List<Tok> t, int open)
        {
            int d = 0;
            for (int i = open; i < t.Count; i++) { if (t[i].Is("(")) d++; else if (t[i].Is(")") && --d == 0) return i; }
            return t.Count - 1;
        }

        static int MatchBack(List<Tok> t, int close)
        {
            int d = 0;
            for (int i = close; i >= 0; i--) { if (t[i].Is(")")) d++; else if (t[i].Is("(") && --d == 0) return i; }
            return 0;
        }

        /// <summary>Splits the arguments between the parenthesis at open and its match.</summary>
        static List<List<Tok>> Args(List<Tok> t, int open, int close)
        {
            var res = new List<List<Tok>> { new List<Tok>() }; int d = 0;
            for (int i = open + 1; i < close; i++)
            {
                if (t[i].Is("(")) d++; else if (t[i].Is(")")) d--;
                if (d == 0 && t[i].Is(",")) { res.Add(new List<Tok>()); continue; }
                res[res.Count - 1].Add(t[i]);
            }
            return res;
        }

        static string TypeText(List<Tok> t) => string.Concat(t.Select(x => x.T)).ToLowerInvariant().Replace("max", "-1");

        public static bool IsCharType(string ty) => ty.Contains("char") || ty.Contains("text") || ty == "sysname" || ty.StartsWith("xml");

        static Tok W(string s) => new Tok(TK.Word, s);
        static Tok O(string s) => new Tok(TK.Op, s);

        // ---------- translation ----------
        static readonly HashSet<string> Hints = new HashSet<string> { "NOLOCK", "ROWLOCK", "UPDLOCK", "READPAST", "HOLDLOCK", "TABLOCK", "TABLOCKX", "PAGLOCK", "XLOCK", "READUNCOMMITTED", "READCOMMITTED", "NOWAIT", "SERIALIZABLE" };
        static readonly HashSet<string> StrFuncs = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "char", "nchar", "upper", "lower", "substr", "t_left", "t_right", "replace", "ltrim", "rtrim" };
        static readonly Dictionary<string, string> Renames = new Dictionary<string, string>
        {
            ["ISNULL"] = "ifnull", ["LEN"] = "t_len", ["LEFT"] = "t_left", ["RIGHT"] = "t_right", ["CHARINDEX"] = "t_charindex",
            ["SUBSTRING"] = "substr", ["YEAR"] = "t_year", ["MONTH"] = "t_month", ["DAY"] = "t_day", ["GETDATE"] = "t_getdate",
            ["GETUTCDATE"] = "t_getutcdate", ["SYSDATETIME"] = "t_getdate", ["NEWID"] = "t_newid",
        };

        /// <summary>Rewrites that apply to any statement: hints, collations, schema prefixes, functions, '+' on strings, TOP.</summary>
        static void Common(List<Tok> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                var k = t[i];
                // table hints and index options: WITH (...) and the old form (NOLOCK)
                if (k.Is("WITH") && i + 1 < t.Count && t[i + 1].Is("(")) { t.RemoveRange(i, Match(t, i + 1) - i + 1); i--; continue; }
                if (k.Is("(") && i + 2 < t.Count && t[i + 1].K == TK.Word && Hints.Contains(t[i + 1].U) && t[i + 2].Is(")")) { t.RemoveRange(i, 3); i--; continue; }
                // Every collation name becomes NOCASE. A case-sensitive or accent-sensitive
                // collation named in the query therefore compares without case here, unlike SQL
                // Server, which applies the named collation.
                if (k.Is("COLLATE") && i + 1 < t.Count) { t[i + 1] = W("NOCASE"); continue; }
                if (k.Is("CURRENT_TIMESTAMP")) { t[i] = W("t_getdate"); t.InsertRange(i + 1, new[] { O("("), O(")") }); continue; }
                if (k.K != TK.Word || i + 1 >= t.Count || !t[i + 1].Is("(") || (i > 0 && t[i - 1].Is("."))) continue;
                string u = k.U;
                if (Renames.TryGetValue(u, out var nn)) { t[i] = W(nn); continue; }
                if (u == "DATEADD" || u == "DATEDIFF" || u == "DATEPART" || u == "DATENAME")
                {
                    t[i] = W("t_" + u.ToLowerInvariant());
                    if (i + 2 < t.Count && t[i + 2].K == TK.Word) t[i + 2] = new Tok(TK.Str, t[i + 2].T.ToLowerInvariant());
                    continue;
                }
                if (u == "CONVERT" || u == "CAST" || u == "TRY_CONVERT" || u == "TRY_CAST")
                {
                    int close = Match(t, i + 1); List<Tok> ty, ex;
                    if (u.EndsWith("CONVERT")) { var a = Args(t, i + 1, close); ty = a[0]; ex = a.Count > 1 ? a[1] : new List<Tok>(); }
                    else
                    {
                        int d = 0, asAt = -1;
                        for (int j = i + 2; j < close; j++) { if (t[j].Is("(")) d++; else if (t[j].Is(")")) d--; else if (d == 0 && t[j].Is("AS")) asAt = j; }
                        ex = t.GetRange(i + 2, Math.Max(0, asAt - i - 2)); ty = t.GetRange(asAt + 1, close - asAt - 1);
                    }
                    var rep = new List<Tok> { W("t_convert"), O("("), new Tok(TK.Str, TypeText(ty)), O(",") };
                    rep.AddRange(ex); rep.Add(O(")"));
                    t.RemoveRange(i, close - i + 1); t.InsertRange(i, rep);
                    continue;
                }
            }
            // A date literal compared with <, >, <= or >= is converted to a date in SQL Server; here it
            // is written in the stored form, so that text order is date order.
            for (int i = 0; i < t.Count; i++)
                if (t[i].K == TK.Str && DateLit.IsMatch(t[i].T) && ((i > 0 && Rel(t[i - 1])) || (i + 1 < t.Count && Rel(t[i + 1]))) && TryDate(t[i].T, out var dl))
                    t[i] = new Tok(TK.Str, DateStr(dl));
            // 'true'/'false' compared with a column: SQL Server converts it to the bit 1/0 for a bit
            // column and compares text with text; t_bit does so by the value the column holds
            for (int i = 2; i < t.Count; i++)
                if (t[i].K == TK.Str && (t[i].T.Equals("true", StringComparison.OrdinalIgnoreCase) || t[i].T.Equals("false", StringComparison.OrdinalIgnoreCase))
                    && (t[i - 1].Is("=") || t[i - 1].Is("<>") || t[i - 1].Is("!=")) && (t[i - 2].K == TK.QName || t[i - 2].K == TK.Word))
                {
                    int st = OperandStart(t, i - 2);
                    var rep = new List<Tok> { W("t_bit"), O("(") }; rep.AddRange(t.GetRange(st, i - 1 - st)); rep.Add(O(",")); rep.Add(t[i]); rep.Add(O(")"));
                    t.RemoveAt(i); t.InsertRange(i, rep); i += rep.Count - 1;
                }
            // '+' on strings becomes '||', along the whole chain of operands joined by '+'
            for (int i = 1; i + 1 < t.Count; i++)
            {
                if (!t[i].Is("+") || !(StrEnd(t, i - 1) || StrStart(t, i + 1))) continue;
                t[i] = O("||");
                for (int j = OperandStart(t, i - 1) - 1; j > 0 && t[j].Is("+"); j = OperandStart(t, j - 1) - 1) t[j] = O("||");
                for (int j = OperandEnd(t, i + 1) + 1; j < t.Count - 1 && t[j].Is("+"); j = OperandEnd(t, j + 1) + 1) t[j] = O("||");
            }
            Top(t);
        }

        static readonly HashSet<string> ExprStart = new HashSet<string> { "SELECT", "DISTINCT", "WHERE", "AND", "OR", "NOT", "ON", "LIKE", "ESCAPE", "IN", "IS", "BETWEEN", "CASE", "WHEN", "THEN", "ELSE", "SET", "VALUES", "HAVING", "BY", "EXISTS", "RETURN" };

        /// <summary>SQL Server compares text without case (its default collation). Text columns are
        /// NOCASE already; a string literal or string function in an expression gets COLLATE NOCASE,
        /// which SQLite applies to the comparison, ORDER BY, GROUP BY or DISTINCT the expression is in.</summary>
        static void NoCase(List<Tok> t)
        {
            for (int i = 1; i < t.Count; i++)
            {
                bool lit = t[i].K == TK.Str && ((t[i - 1].K == TK.Op && !t[i - 1].Is(")")) || (t[i - 1].K == TK.Word && ExprStart.Contains(t[i - 1].U)));
                if ((lit || (t[i].Is(")") && StrCall(t, MatchBack(t, i) - 1))) && !(i + 1 < t.Count && t[i + 1].Is("COLLATE")))
                { t.InsertRange(i + 1, new[] { W("COLLATE"), W("NOCASE") }); i += 2; }
            }
        }

        static readonly System.Text.RegularExpressions.Regex DateLit = new System.Text.RegularExpressions.Regex(@"^(\d{4}-\d\d-\d\d([ T]\d\d:\d\d(:\d\d(\.\d+)?)?)?|\d{1,2}/\d{1,2}/\d{4}( \d{1,2}:\d\d(:\d\d)?( ?[AP]M)?)?)$");
        static bool Rel(Tok k) => k.Is("<") || k.Is(">") || k.Is("<=") || k.Is(">=");

        static bool StrCall(List<Tok> t, int nameAt) =>
            nameAt >= 0 && t[nameAt].K == TK.Word && (StrFuncs.Contains(t[nameAt].T) ||
            (t[nameAt].T == "t_convert" && nameAt + 2 < t.Count && t[nameAt + 2].K == TK.Str && IsCharType(t[nameAt + 2].T)));

        static bool StrEnd(List<Tok> t, int j) => t[j].K == TK.Str || (t[j].Is(")") && StrCall(t, MatchBack(t, j) - 1));
        static bool StrStart(List<Tok> t, int j) => t[j].K == TK.Str || (j + 1 < t.Count && t[j + 1].Is("(") && StrCall(t, j));

        static int OperandStart(List<Tok> t, int j)
        {
            if (j < 0) return 0;
            if (t[j].Is(")")) { j = MatchBack(t, j); if (j > 0 && t[j - 1].K == TK.Word) j--; }
            while (j >= 2 && t[j - 1].Is(".")) j -= 2;
            return j;
        }

        static int OperandEnd(List<Tok> t, int j)
        {
            if (j >= t.Count) return t.Count - 1;
            while (j + 2 < t.Count && t[j + 1].Is(".")) j += 2;
            if (j + 1 < t.Count && t[j + 1].Is("(") && t[j].K == TK.Word) j = Match(t, j + 1);
            else if (t[j].Is("(")) j = Match(t, j);
            return j;
        }

        static bool SetOp(Tok k) => k.Is("UNION") || k.Is("EXCEPT") || k.Is("INTERSECT");

        /// <summary>SELECT TOP (n) / TOP n / INSERT TOP (n): the count moves to a LIMIT at the end of that query.
        /// A SELECT of a UNION/EXCEPT/INTERSECT keeps its own TOP, as in SQL Server: SQLite takes no LIMIT
        /// inside a compound, so that SELECT becomes SELECT * FROM (... LIMIT n); the ORDER BY after the last stays the compound's.</summary>
        static void Top(List<Tok> t)
        {
            for (int i = t.Count - 1; i > 0; i--)
            {
                if (!t[i].Is("TOP") || i + 1 >= t.Count || !(t[i - 1].Is("SELECT") || t[i - 1].Is("DISTINCT") || t[i - 1].Is("INSERT") || t[i - 1].Is("DELETE"))) continue;
                int cEnd = t[i + 1].Is("(") ? Match(t, i + 1) : i + 1;
                var count = t.GetRange(i + 1, cEnd - i);
                int rem = cEnd - i + 1;
                bool percent = cEnd + 1 < t.Count && t[cEnd + 1].Is("PERCENT");
                if (percent) rem++;
                int sel = t[i - 1].Is("DISTINCT") ? i - 2 : i - 1;
                bool inSet = sel > 0 && t[sel].Is("SELECT") && (SetOp(t[sel - 1]) || (sel > 1 && t[sel - 1].Is("ALL") && SetOp(t[sel - 2])));
                int end = t.Count, d = 0;
                for (int j = i + rem; j < t.Count; j++)
                {
                    if (t[j].Is("(")) d++;
                    else if (t[j].Is(")")) { if (d == 0) { end = j; break; } d--; }
                    else if (d == 0 && (SetOp(t[j]) || (inSet && t[j].Is("ORDER")))) { end = j; break; }
                }
                inSet |= sel >= 0 && t[sel].Is("SELECT") && end < t.Count && SetOp(t[end]);
                // TOP ... PERCENT is dropped and no LIMIT is added, so all rows come back, where
                // SQL Server returns only that percentage of them.
                if (!percent) { t.Insert(end, W("LIMIT")); t.InsertRange(end + 1, count); }
                t.RemoveRange(i, rem);
                if (inSet && !percent) { t.Insert(end + 1 + count.Count - rem, O(")")); t.InsertRange(sel, new[] { W("SELECT"), O("*"), W("FROM"), O("(") }); }
            }
        }

        public sealed class Result
        {
            public List<string> Sql = new List<string>();
            public bool RowsOnly;      // a plain SELECT (returns rows; safe under FMTONLY)
            public List<List<Tok>> SelectItems; // the select list of the outer SELECT, for result typing
            public bool Compound;      // UNION/EXCEPT/INTERSECT
            public HashSet<string> OuterTables; // tables on the NULL side of an outer join ("*": all), whose columns are nullable
            public List<string> Tables = new List<string>(); // the base tables named in the outer FROM clause
        }

        /// <summary>Translates one T-SQL statement (already split) into SQLite statements.</summary>
        public static Result Translate(List<Tok> src)
        {
            var t = new List<Tok>(src); var r = new Result();
            string kw = t[0].U;
            // TRUNCATE becomes a plain DELETE. With the AUTOINCREMENT key that an IDENTITY column
            // gets, new rows keep counting up from the last id, whereas SQL Server's TRUNCATE
            // TABLE resets the identity to its seed.
            if (kw == "TRUNCATE" && t.Count > 2) { t.RemoveAt(0); t[0] = W("DELETE"); t.Insert(1, W("FROM")); kw = "DELETE"; }
            for (int i = 0; i + 1 < t.Count; i++)
                if ((t[i].K == TK.Word || t[i].K == TK.QName) && t[i].T.Equals("dbo", StringComparison.OrdinalIgnoreCase) && t[i + 1].Is(".")) t.RemoveRange(i, 2);
            if (kw == "CREATE" && t.Count > 2 && t[1].Is("TABLE")) { CreateTable(t, r); return r; }
            bool delTop = kw == "DELETE" && t.Count > 1 && t[1].Is("TOP");
            Common(t);
            if (kw == "SELECT" || kw == "INSERT" || kw == "UPDATE" || kw == "DELETE") NoCase(t);
            if (kw == "SELECT")
            {
                int into = -1, d = 0;
                for (int j = 1; j < t.Count; j++)
                {
                    if (t[j].Is("(")) d++; else if (t[j].Is(")")) d--;
                    else if (d == 0 && t[j].Is("FROM")) break;
                    else if (d == 0 && t[j].Is("INTO")) { into = j; break; }
                }
                if (into > 0)
                {
                    var name = t[into + 1]; t.RemoveRange(into, 2);
                    r.Sql.Add("CREATE " + (name.T.StartsWith("#") ? "TEMP " : "") + "TABLE " + Q(name.T) + " AS " + Emit(t));
                    return r;
                }
                r.RowsOnly = true; r.SelectItems = SelectList(t);
                int dd = 0; // a UNION of selects carries no key of a base table
                foreach (var x in t) { if (x.Is("(")) dd++; else if (x.Is(")")) dd--; else if (dd == 0 && (x.Is("UNION") || x.Is("EXCEPT") || x.Is("INTERSECT"))) r.Compound = true; }
                // As in SQL Server, the columns of a table joined by LEFT JOIN (or of all tables, for
                // RIGHT/FULL JOIN) are nullable in the result, whatever their declaration.
                for (int j = 2; j + 1 < t.Count; j++)
                {
                    if (!t[j].Is("JOIN")) continue;
                    var side = t[j - 1].Is("OUTER") ? t[j - 2] : t[j - 1];
                    if (side.Is("LEFT")) (r.OuterTables = r.OuterTables ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase)).Add(t[j + 1].T);
                    else if (side.Is("RIGHT") || side.Is("FULL")) (r.OuterTables = r.OuterTables ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase)).Add("*");
                }
                for (int j = 1, dj = 0, from = 0; j + 1 < t.Count; j++)
                {
                    if (t[j].Is("(")) dj++; else if (t[j].Is(")")) dj--;
                    if (dj != 0) continue;
                    if (t[j].Is("FROM")) from = 1; else if (t[j].Is("WHERE") || t[j].Is("GROUP") || t[j].Is("ORDER") || t[j].Is("UNION") || t[j].Is("LIMIT")) from = 0;
                    if (from > 0 && (t[j].Is("FROM") || t[j].Is("JOIN") || t[j].Is(",")) && (t[j + 1].K == TK.Word || t[j + 1].K == TK.QName)) r.Tables.Add(t[j + 1].T);
                }
            }
            else if (delTop)
            {
                // DELETE TOP (n) FROM t WHERE c  (Top() made it DELETE ... LIMIT n at the end)
                int lim = t.FindLastIndex(x => x.Is("LIMIT"));
                var count = Emit(t, lim + 1); t.RemoveRange(lim, t.Count - lim);
                int from = t.FindIndex(x => x.Is("FROM")); var table = Emit(t, from + 1, from + 2);
                int where = t.FindIndex(x => x.Is("WHERE"));
                string cond = where > 0 ? " " + Emit(t, where) : "";
                r.Sql.Add("DELETE FROM " + table + " WHERE rowid IN (SELECT rowid FROM " + table + cond + " LIMIT " + count + ")");
                return r;
            }
            else if (kw == "DELETE" && t.Count > 1 && !t[1].Is("FROM")) { t.Insert(1, W("FROM")); }
            else if (kw == "UPDATE")
            {
                // UPDATE t SET t.a = ...: SQLite takes no qualified names as SET targets
                int set = t.FindIndex(x => x.Is("SET"));
                for (int j = set + 1, d = 0; set > 0 && j + 3 < t.Count; j++)
                {
                    if (t[j].Is("(")) d++; else if (t[j].Is(")")) d--;
                    else if (d == 0 && (t[j].Is("FROM") || t[j].Is("WHERE"))) break;
                    if (d == 0 && (t[j - 1].Is("SET") || t[j - 1].Is(",")) && t[j + 1].Is(".") && t[j + 3].Is("=")) t.RemoveRange(j, 2);
                }
            }
            else if (kw == "INSERT")
            {
                // INSERT INTO t (t.a, b): SQLite takes no qualified names in the column list
                int open = t.FindIndex(x => x.Is("INTO")) + 2;
                if (open > 1 && open < t.Count && t[open].Is("("))
                    for (int j = Match(t, open) - 1; j > open; j--) if (t[j].Is(".")) { t.RemoveRange(j - 1, 2); j--; }
            }
            else if (kw == "CREATE")
            {
                // CREATE [UNIQUE] [NON]CLUSTERED INDEX name ON table (cols) [INCLUDE (...)] [ON [PRIMARY]]
                t.RemoveAll(x => x.Is("CLUSTERED") || x.Is("NONCLUSTERED"));
                int ix = t.FindIndex(x => x.Is("INDEX")), on = t.FindIndex(x => x.Is("ON"));
                if (ix > 0 && on > ix)
                {
                    int close = Match(t, on + 2);
                    t.RemoveRange(close + 1, t.Count - close - 1);
                    t[ix + 1] = new Tok(TK.QName, t[on + 1].T + "_" + t[ix + 1].T);
                }
            }
            else if (kw == "ALTER" && t.Count > 4 && t[3].Is("ADD"))
            {
                if (t[4].Is("CONSTRAINT"))
                {
                    // ADD CONSTRAINT name PRIMARY KEY [CLUSTERED] (cols) -> a unique index
                    int open = t.FindIndex(x => x.Is("("));
                    // The primary key becomes only a unique index, so its columns still accept
                    // NULL, and SQLite allows several NULLs in a unique index. SQL Server's
                    // PRIMARY KEY makes those columns NOT NULL.
                    r.Sql.Add("CREATE UNIQUE INDEX " + Q(t[2].T + "_" + t[5].T) + " ON " + Emit(t, 2, 3) + " " + Emit(t, open, Match(t, open) + 1));
                    return r;
                }
                var def = ColumnDef(t.GetRange(4, t.Count - 4), t[2].T, out _, out _);
                r.Sql.Add("ALTER TABLE " + Emit(t, 2, 3) + " ADD COLUMN " + def);
                return r;
            }
            r.Sql.Add(Emit(t));
            return r;
        }

        static List<List<Tok>> SelectList(List<Tok> t)
        {
            var items = new List<List<Tok>> { new List<Tok>() }; int d = 0;
            // SELECT * FROM (SELECT ...): the columns are those of the inner SELECT (a TOP in a UNION is so written)
            int first = t.Count > 4 && t[1].Is("*") && t[2].Is("FROM") && t[3].Is("(") && t[4].Is("SELECT") ? 5 : 1;
            for (int j = first; j < t.Count; j++)
            {
                if (t[j].Is("(")) d++; else if (t[j].Is(")")) d--;
                if (d == 0 && (t[j].Is("FROM") || t[j].Is("WHERE") || t[j].Is("ORDER") || t[j].Is("GROUP") || t[j].Is("UNION") || t[j].Is("LIMIT"))) break;
                if (d == 0 && t[j].Is(",")) { items.Add(new List<Tok>()); continue; }
                if (d == 0 && items.Count == 1 && items[0].Count == 0 && t[j].Is("DISTINCT")) continue;
                items[items.Count - 1].Add(t[j]);
            }
            return items;
        }

        static readonly HashSet<string> TableConstraint = new HashSet<string> { "CONSTRAINT", "PRIMARY", "UNIQUE", "FOREIGN", "CHECK", "INDEX" };

        /// <summary>CREATE TABLE: types kept as declared (the result types come from them), text compares
        /// without case, lengths checked, IDENTITY as AUTOINCREMENT, values of typed columns converted as
        /// SQL Server converts them (a trigger, since parameters arrive as strings).</summary>
        static void CreateTable(List<Tok> t, Result r)
        {
            string name = t[2].T; bool temp = name.StartsWith("#");
            int open = 3; while (open < t.Count && !t[open].Is("(")) open++;
            int close = Match(t, open);
            var defs = Args(t, open, close);
            var outDefs = new List<string>(); var constraints = new List<List<Tok>>(); var typed = new List<(string col, string type)>();
            string identity = null;
            foreach (var d0 in defs)
            {
                var d = d0.Where(x => !x.Is("CLUSTERED") && !x.Is("NONCLUSTERED")).ToList();
                if (d.Count == 0) continue;
                Common(d);
                if (d[0].K == TK.Word && TableConstraint.Contains(d[0].U))
                {
                    if (d[0].Is("INDEX")) continue;
                    int on = d.FindIndex(x => x.Is("ON")); if (on > 0) d.RemoveRange(on, d.Count - on);
                    constraints.Add(d);
                    continue;
                }
                outDefs.Add(ColumnDef(d, name, out var ty, out bool ident));
                if (ident) identity = d[0].T;
                if (ty != "" && !IsCharType(ty) && ty != "uniqueidentifier" && !ident) typed.Add((d[0].T, ty));
            }
            foreach (var d in constraints) // the identity column is the rowid: a key on it alone goes
                if (identity == null || !d.Any(x => x.Is("PRIMARY")) || d.SkipWhile(x => !x.Is("(")).Count(x => x.K == TK.QName || (x.K == TK.Word && !x.Is("ASC") && !x.Is("DESC"))) != 1)
                    outDefs.Add(Emit(d));
            r.Sql.Add("CREATE " + (temp ? "TEMP " : "") + "TABLE " + Q(name) + " (" + string.Join(", ", outDefs) + ")");
            if (typed.Count > 0)
            {
                string set = string.Join(", ", typed.Select(c => Q(c.col) + " = t_convert('" + c.type + "', " + Q(c.col) + ")"));
                string when = string.Join(" OR ", typed.Select(c => "typeof(NEW." + Q(c.col) + ") = 'text'"));
                foreach (var ev in new[] { "INSERT", "UPDATE" })
                    r.Sql.Add("CREATE " + (temp ? "TEMP " : "") + "TRIGGER " + Q("conv_" + ev + "_" + name) + " AFTER " + ev + " ON " + Q(name)
                        + " WHEN " + when + " BEGIN UPDATE " + Q(name) + " SET " + set + " WHERE rowid = NEW.rowid; END");
            }
        }

        static string ColumnDef(List<Tok> d, string table, out string ty, out bool ident)
        {
            string col = d[0].T; int p = 1; ty = "";
            if (p < d.Count && (d[p].K == TK.Word || d[p].K == TK.QName) && !TableConstraint.Contains(d[p].U) && !d[p].Is("NOT") && !d[p].Is("NULL") && !d[p].Is("DEFAULT"))
            {
                int e = p + 1 < d.Count && d[p + 1].Is("(") ? Match(d, p + 1) : p;
                ty = TypeText(d.GetRange(p, e - p + 1)); p = e + 1;
            }
            var rest = d.GetRange(p, d.Count - p);
            int id = rest.FindIndex(x => x.Is("IDENTITY"));
            ident = id >= 0;
            // The IDENTITY seed and increment are ignored: IDENTITY(100, 5) numbers rows 1, 2, 3
            // here, where SQL Server gives 100, 105, 110.
            if (ident) return Q(col) + " INTEGER PRIMARY KEY AUTOINCREMENT";
            rest.RemoveAll(x => x.Is("ROWGUIDCOL") || x.Is("SPARSE"));
            int df = rest.FindIndex(x => x.Is("DEFAULT"));
            if (df >= 0 && df + 2 < rest.Count && rest[df + 1].K == TK.Word && rest[df + 2].Is("("))
            {
                int e = Match(rest, df + 2); rest.Insert(e + 1, O(")")); rest.Insert(df + 1, O("("));
            }
            var sb = new StringBuilder(Q(col));
            if (ty != "") sb.Append(' ').Append(ty);
            if (rest.Count > 0) sb.Append(' ').Append(Emit(rest));
            if (ty == "" || IsCharType(ty) || ty == "uniqueidentifier") sb.Append(" COLLATE NOCASE");
            int n = ty.IndexOf('(') > 0 && IsCharType(ty) ? int.Parse(ty.Substring(ty.IndexOf('(') + 1).TrimEnd(')').Split(',')[0]) : -1;
            if (n > 0) sb.Append(" CONSTRAINT truncated CHECK (length(" + Q(col) + ") <= " + n + ")");
            return sb.ToString();
        }

        // ---------- the T-SQL functions SQLite lacks ----------
        public const string DateFmt = "yyyy-MM-dd HH:mm:ss.fff";
        static readonly string[] DateFormats = { DateFmt, "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.fff", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm", "yyyy-MM-dd", "yyyyMMdd", "yyyyMMdd HH:mm:ss" };

        public static bool TryDate(object v, out DateTime d)
        {
            d = default;
            if (v is string s)
            {
                s = s.Trim();
                if (s == "") { d = new DateTime(1900, 1, 1); return true; }
                return DateTime.TryParseExact(s, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                    || DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
            }
            if (v is long l) { d = new DateTime(1900, 1, 1).AddDays(l); return true; }
            if (v is double f) { d = new DateTime(1900, 1, 1).AddDays(f); return true; }
            return false;
        }

        static DateTime Date(object v) => TryDate(v, out var d) ? d : throw new SqliteException("Conversion failed when converting date and/or time from character string.", 1);

        public static string DateStr(DateTime d) => d.ToString(DateFmt, CultureInfo.InvariantCulture);

        static readonly System.Text.RegularExpressions.Regex GuidRx = new System.Text.RegularExpressions.Regex(@"^\{?[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\}?$");
        public static bool LooksGuid(string s) => s.Length >= 36 && s.Length <= 38 && GuidRx.IsMatch(s);

        /// <summary>CONVERT/CAST, and the conversion of values stored in typed columns.</summary>
        public static object Convert(string ty, object v)
        {
            if (v == null || v is DBNull) return null;
            string b = ty.Split('(')[0].Trim();
            if (v is byte[]) return v;
            string s = v is string vs ? vs.Trim() : v is double dd ? dd.ToString("R", CultureInfo.InvariantCulture) : System.Convert.ToString(v, CultureInfo.InvariantCulture);
            switch (b)
            {
                case "bit":
                    if (v is long lb) return lb != 0 ? 1L : 0L;
                    if (v is double db) return db != 0 ? 1L : 0L;
                    if (s.Equals("true", StringComparison.OrdinalIgnoreCase)) return 1L;
                    if (s.Equals("false", StringComparison.OrdinalIgnoreCase) || s == "") return 0L;
                    if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var bd)) return bd != 0 ? 1L : 0L;
                    break;
                // No range is checked per type: '300' converts to tinyint and '3000000000' to int
                // here, where SQL Server raises an arithmetic overflow error.
                case "int": case "bigint": case "smallint": case "tinyint": case "integer":
                    if (v is long) return v;
                    if (v is double di) return (long)Math.Truncate(di);
                    if (s == "") return 0L;
                    if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var li)) return li;
                    break;
                // These types all become a double with no precision or scale applied.
                // CONVERT(decimal(10,2), '1.239') gives 1.239 here, while SQL Server rounds it to
                // 1.24.
                case "float": case "real": case "decimal": case "numeric": case "money": case "smallmoney":
                    if (v is long lf) return (double)lf;
                    if (v is double) return v;
                    if (s == "") return 0.0;
                    if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var df)) return df;
                    break;
                // Every date-time type is written with exactly three fractional digits.
                // smalldatetime keeps seconds, which SQL Server rounds to the minute. datetime
                // keeps any millisecond rather than SQL Server's steps of .000, .003 and .007.
                // datetime2 loses the digits past milliseconds that SQL Server keeps.
                case "datetime": case "smalldatetime": case "datetime2": case "datetimeoffset":
                    return DateStr(Date(v));
                case "date":
                    return DateStr(Date(v).Date);
                case "uniqueidentifier":
                    if (Guid.TryParse(s, out var g)) return s.Length == 36 ? s : g.ToString();
                    throw new SqliteException("Conversion failed when converting from a character string to uniqueidentifier.", 1);
                default:
                    // to text: uniqueidentifier values read back in upper case, as SQL Server writes them
                    string txt = v is string raw ? raw : s;
                    if (LooksGuid(txt)) txt = txt.ToUpperInvariant();
                    // A text type given with no length keeps the whole value here, while SQL
                    // Server's CAST and CONVERT cut it to 30 characters.
                    int o = ty.IndexOf('(');
                    if (o > 0 && int.TryParse(ty.Substring(o + 1).TrimEnd(')').Split(',')[0], out int n) && n > 0 && txt.Length > n) txt = txt.Substring(0, n);
                    return txt;
            }
            throw new SqliteException("Conversion failed when converting the value '" + s + "' to data type " + b + ".", 1);
        }

        static long Diff(string unit, DateTime a, DateTime b)
        {
            switch (unit)
            {
                case "year": case "yy": case "yyyy": return b.Year - a.Year;
                case "quarter": case "qq": case "q": return (b.Year - a.Year) * 4 + (b.Month - 1) / 3 - (a.Month - 1) / 3;
                case "month": case "mm": case "m": return (b.Year - a.Year) * 12 + b.Month - a.Month;
                case "week": case "wk": case "ww": return (long)Math.Floor((b.Date.AddDays(-(int)b.DayOfWeek) - a.Date.AddDays(-(int)a.DayOfWeek)).TotalDays / 7);
                case "day": case "dd": case "d": case "dayofyear": case "dy": case "y": return (long)(b.Date - a.Date).TotalDays;
                case "hour": case "hh": return (long)(Trunc(b, TimeSpan.TicksPerHour) - Trunc(a, TimeSpan.TicksPerHour)).TotalHours;
                case "minute": case "mi": case "n": return (long)(Trunc(b, TimeSpan.TicksPerMinute) - Trunc(a, TimeSpan.TicksPerMinute)).TotalMinutes;
                case "second": case "ss": case "s": return (long)(Trunc(b, TimeSpan.TicksPerSecond) - Trunc(a, TimeSpan.TicksPerSecond)).TotalSeconds;
                // The count is a 64-bit long, so a millisecond DATEDIFF over about 24.8 days
                // returns a value here, where SQL Server's int result overflows and raises an
                // error.
                default: return (long)(Trunc(b, TimeSpan.TicksPerMillisecond) - Trunc(a, TimeSpan.TicksPerMillisecond)).TotalMilliseconds;
            }
        }

        static DateTime Trunc(DateTime d, long ticks) => new DateTime(d.Ticks - d.Ticks % ticks);

        static DateTime Add(string unit, long n, DateTime d)
        {
            switch (unit)
            {
                case "year": case "yy": case "yyyy": return d.AddYears((int)n);
                case "quarter": case "qq": case "q": return d.AddMonths((int)n * 3);
                case "month": case "mm": case "m": return d.AddMonths((int)n);
                case "week": case "wk": case "ww": return d.AddDays(7 * n);
                case "day": case "dd": case "d": case "dayofyear": case "dy": case "y": case "weekday": case "dw": return d.AddDays(n);
                case "hour": case "hh": return d.AddHours(n);
                case "minute": case "mi": case "n": return d.AddMinutes(n);
                case "second": case "ss": case "s": return d.AddSeconds(n);
                default: return d.AddMilliseconds(n);
            }
        }

        static long Part(string unit, DateTime d)
        {
            switch (unit)
            {
                case "year": case "yy": case "yyyy": return d.Year;
                case "quarter": case "qq": case "q": return (d.Month - 1) / 3 + 1;
                case "month": case "mm": case "m": return d.Month;
                case "dayofyear": case "dy": case "y": return d.DayOfYear;
                case "day": case "dd": case "d": return d.Day;
                // Sunday is always 1 here. SQL Server numbers weekdays from the SET DATEFIRST
                // setting and matches this only when that setting is 7.
                case "weekday": case "dw": return (int)d.DayOfWeek + 1;
                case "hour": case "hh": return d.Hour;
                case "minute": case "mi": case "n": return d.Minute;
                case "second": case "ss": case "s": return d.Second;
                default: return d.Millisecond;
            }
        }

        public static void Register(SqliteConnection c)
        {
            c.CreateFunction("t_getdate", () => DateStr(DateTime.Now), false);
            c.CreateFunction("t_getutcdate", () => DateStr(DateTime.UtcNow), false);
            c.CreateFunction("t_newid", () => Guid.NewGuid().ToString().ToUpperInvariant(), false);
            c.CreateFunction("t_len", (object v) => v == null ? (object)null : (long)System.Convert.ToString(v, CultureInfo.InvariantCulture).TrimEnd(' ').Length, true);
            // A negative length gives an empty string from t_left and t_right, where SQL Server's
            // LEFT and RIGHT raise an invalid length error.
            c.CreateFunction("t_left", (string s, long n) => s == null ? null : s.Substring(0, (int)Math.Max(0, Math.Min(n, s.Length))), true);
            c.CreateFunction("t_right", (string s, long n) => s == null ? null : s.Substring(s.Length - (int)Math.Max(0, Math.Min(n, s.Length))), true);
            c.CreateFunction("t_charindex", (string f, string s) => f == null || s == null ? (object)null : (long)(s.IndexOf(f, StringComparison.OrdinalIgnoreCase) + 1), true);
            c.CreateFunction("t_charindex", (string f, string s, long st) => f == null || s == null ? (object)null : (long)(s.IndexOf(f, (int)Math.Min(Math.Max(st - 1, 0), s.Length), StringComparison.OrdinalIgnoreCase) + 1), true);
            c.CreateFunction("reverse", (string s) => s == null ? null : new string(s.Reverse().ToArray()), true);
            c.CreateFunction("t_year", (object v) => v == null ? (object)null : (long)Date(v).Year, true);
            c.CreateFunction("t_month", (object v) => v == null ? (object)null : (long)Date(v).Month, true);
            c.CreateFunction("t_day", (object v) => v == null ? (object)null : (long)Date(v).Day, true);
            c.CreateFunction("t_dateadd", (string u, long n, object v) => v == null ? null : DateStr(Add(u, n, Date(v))), true);
            c.CreateFunction("t_datediff", (string u, object a, object b) => a == null || b == null ? (object)null : Diff(u, Date(a), Date(b)), true);
            c.CreateFunction("t_datepart", (string u, object v) => v == null ? (object)null : Part(u, Date(v)), true);
            c.CreateFunction("t_datename", (string u, object v) => v == null ? null : u.StartsWith("m") && u != "mi" ? Date(v).ToString("MMMM", CultureInfo.InvariantCulture) : u.StartsWith("w") || u == "dw" ? Date(v).DayOfWeek.ToString() : Part(u, Date(v)).ToString(), true);
            c.CreateFunction("t_convert", (string ty, object v) => Convert(ty, v), true);
            c.CreateFunction("t_bit", (object v, string lit) => v is long || v is double ? (object)(lit.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1L : 0L) : lit, true);
        }
    }
}
