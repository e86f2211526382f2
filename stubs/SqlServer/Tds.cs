// Stands in for: SQL Server's side of TDS 7.x (the wire protocol SqlClient speaks): packets, the
// tokens of a response, and the data types that the back end's requests and results carry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>A result column type as sent in COLMETADATA.</summary>
    enum CT { Guid, Int1, Int2, Int4, Int8, Bit, Float4, Float8, DateTime, NVarChar, NVarCharMax, VarBinaryMax }

    sealed class Column
    {
        public string Name; public CT Type; public int MaxChars; public bool Nullable = true, Identity, Key;
        public int TableNo; public string BaseColumn;
    }

    static class Tds
    {
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1, case-insensitive

        /// <summary>Reads one message (all packets up to end-of-message): type, status of the first packet, payload.</summary>
        public static bool Read(Stream s, out byte type, out byte status, out byte[] payload)
        {
            type = status = 0; payload = null;
            var ms = new MemoryStream(); var h = new byte[8]; bool first = true;
            while (true)
            {
                if (!Fill(s, h, 8)) return false;
                int len = (h[2] << 8) | h[3];
                var body = new byte[len - 8];
                if (!Fill(s, body, body.Length)) return false;
                if (first) { type = h[0]; status = h[1]; first = false; }
                ms.Write(body, 0, body.Length);
                if ((h[1] & 1) != 0) break;
            }
            payload = ms.ToArray();
            return true;
        }

        static bool Fill(Stream s, byte[] b, int n)
        {
            int o = 0;
            while (o < n) { int r = s.Read(b, o, n - o); if (r <= 0) return false; o += r; }
            return true;
        }

        public static void Send(Stream s, byte type, byte[] data, int packetSize)
        {
            int max = packetSize - 8, o = 0; byte id = 1;
            do
            {
                int n = Math.Min(max, data.Length - o);
                var p = new byte[n + 8];
                // Header bytes 4 and 5 (the SPID) stay zero here, whereas SQL Server puts the
                // session's process id there.
                p[0] = type; p[1] = (byte)(o + n >= data.Length ? 1 : 0); p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8); p[6] = id++;
                Buffer.BlockCopy(data, o, p, 8, n);
                s.Write(p, 0, p.Length);
                o += n;
            } while (o < data.Length);
            s.Flush();
        }
    }

    /// <summary>Builds a response token stream.</summary>
    sealed class TdsWriter
    {
        readonly MemoryStream m = new MemoryStream();
        public byte[] ToArray() => m.ToArray();
        public void B(int v) => m.WriteByte((byte)v);
        public void U16(int v) { B(v); B(v >> 8); }
        public void U32(long v) { U16((int)(v & 0xFFFF)); U16((int)(v >> 16)); }
        public void U64(long v) { U32(v & 0xFFFFFFFF); U32(v >> 32); }
        public void Bytes(byte[] b) => m.Write(b, 0, b.Length);
        public void BVarChar(string s) { B(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { U16(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

        public const int DoneMore = 1, DoneError = 2, DoneCount = 0x10, DoneAttn = 0x20;
        /// <summary>
        /// The current-command field is the fixed value 0xC1 in every DONE token, whereas SQL
        /// Server sends the command of the statement that actually ran.
        /// </summary>
        public void Done(byte token, int status, long rows) { B(token); U16(status); U16(0xC1); U64(rows); }

        public void EnvChange(int type, string nv, string ov)
        {
            B(0xE3); U16(3 + 2 * nv.Length + 2 * ov.Length); B(type); BVarChar(nv); BVarChar(ov);
        }

        public void EnvChangeBytes(int type, byte[] nv, byte[] ov)
        {
            B(0xE3); U16(3 + nv.Length + ov.Length); B(type); B(nv.Length); Bytes(nv); B(ov.Length); Bytes(ov);
        }

        public void Message(bool error, int number, int cls, string msg)
        {
            const string server = "SQLSTANDIN";
            B(error ? 0xAA : 0xAB);
            U16(4 + 1 + 1 + 2 + 2 * msg.Length + 1 + 2 * server.Length + 1 + 4);
            // The state is always 1, the procedure name is empty and the line number is 1, whereas
            // SQL Server reports the real error state, procedure and line.
            U32(number); B(1); B(cls); UsVarChar(msg); BVarChar(server); BVarChar(""); U32(1);
        }

        public void LoginAck(uint tdsVersion)
        {
            const string prog = "Microsoft SQL Server";
            B(0xAD); U16(1 + 4 + 1 + 2 * prog.Length + 4);
            B(1); B((int)(tdsVersion >> 24)); B((int)(tdsVersion >> 16)); B((int)(tdsVersion >> 8)); B((int)tdsVersion);
            // The server version bytes are fixed, whereas SQL Server reports its own build.
            BVarChar(prog); B(11); B(0); B(0x0B); B(0xB8);
        }

        public void ColMetadata(IList<Column> cols)
        {
            B(0x81); U16(cols.Count);
            foreach (var c in cols)
            {
                U32(0);
                U16((c.Nullable ? 1 : 0) | (c.Identity ? 0x10 : 0) | 0x08); // updatable: unknown (SqlClient: not read-only)
                // a NOT NULL number, bit or date goes as its fixed-length type, which SqlClient then reads without a length
                if (!c.Nullable && Fixed(c.Type) != 0) B(Fixed(c.Type)); else
                switch (c.Type)
                {
                    case CT.Guid: B(0x24); B(16); break;
                    case CT.Int1: B(0x26); B(1); break;
                    case CT.Int2: B(0x26); B(2); break;
                    case CT.Int4: B(0x26); B(4); break;
                    case CT.Int8: B(0x26); B(8); break;
                    case CT.Bit: B(0x68); B(1); break;
                    case CT.Float4: B(0x6D); B(4); break;
                    case CT.Float8: B(0x6D); B(8); break;
                    case CT.DateTime: B(0x6F); B(8); break;
                    case CT.NVarChar: B(0xE7); U16(c.MaxChars * 2); Bytes(Tds.Collation); break;
                    case CT.NVarCharMax: B(0xE7); U16(0xFFFF); Bytes(Tds.Collation); break;
                    case CT.VarBinaryMax: B(0xA5); U16(0xFFFF); break;
                }
                BVarChar(c.Name);
            }
        }

        /// <summary>Browse-mode key info: TABNAME then COLINFO (what FillSchema with KeyInfo reads).</summary>
        public void KeyInfo(IList<string> tables, IList<Column> cols)
        {
            var t = new TdsWriter();
            foreach (var n in tables) { t.B(1); t.UsVarChar(n); }
            var tb = t.ToArray();
            B(0xA4); U16(tb.Length); Bytes(tb);
            var ci = new TdsWriter();
            for (int i = 0; i < cols.Count; i++)
            {
                var c = cols[i];
                bool diff = c.TableNo > 0 && !string.Equals(c.BaseColumn, c.Name, StringComparison.Ordinal);
                ci.B(i + 1); ci.B(c.TableNo); ci.B((c.TableNo == 0 ? 0x04 : 0) | (c.Key ? 0x08 : 0) | (diff ? 0x20 : 0));
                if (diff) ci.BVarChar(c.BaseColumn);
            }
            var cb = ci.ToArray();
            B(0xA5); U16(cb.Length); Bytes(cb);
        }

        static readonly DateTime Epoch = new DateTime(1900, 1, 1);

        /// <summary>The fixed-length TDS type of a column type (INT1..INT8, BIT, FLT4/8, DATETIME), 0 if it has none.</summary>
        static int Fixed(CT t) => t == CT.Int1 ? 0x30 : t == CT.Int2 ? 0x34 : t == CT.Int4 ? 0x38 : t == CT.Int8 ? 0x7F : t == CT.Bit ? 0x32
            : t == CT.Float4 ? 0x3B : t == CT.Float8 ? 0x3E : t == CT.DateTime ? 0x3D : 0;

        public void Row(IList<Column> cols, object[] v)
        {
            B(0xD1);
            for (int i = 0; i < cols.Count; i++)
            {
                object x = v[i];
                bool fixedLen = !cols[i].Nullable && Fixed(cols[i].Type) != 0;
                void Len(int n) { if (!fixedLen) B(n); }
                switch (cols[i].Type)
                {
                    case CT.Guid: if (x == null) B(0); else { B(16); Bytes(((Guid)x).ToByteArray()); } break;
                    case CT.Int1: if (x == null) B(0); else { Len(1); B((int)(long)x); } break;
                    case CT.Int2: if (x == null) B(0); else { Len(2); U16((int)(long)x); } break;
                    case CT.Int4: if (x == null) B(0); else { Len(4); U32((long)x); } break;
                    case CT.Int8: if (x == null) B(0); else { Len(8); U64((long)x); } break;
                    case CT.Bit: if (x == null) B(0); else { Len(1); B((long)x != 0 ? 1 : 0); } break;
                    case CT.Float4: if (x == null) B(0); else { Len(4); Bytes(BitConverter.GetBytes((float)(double)x)); } break;
                    case CT.Float8: if (x == null) B(0); else { Len(8); Bytes(BitConverter.GetBytes((double)x)); } break;
                    case CT.DateTime:
                        if (x == null) B(0);
                        else
                        {
                            var d = (DateTime)x; var days = (d.Date - Epoch).Days;
                            Len(8); U32((uint)days); U32((long)Math.Round((d - d.Date).TotalMilliseconds * 0.3));
                        }
                        break;
                    case CT.NVarChar: if (x == null) U16(0xFFFF); else { var b = Encoding.Unicode.GetBytes((string)x); U16(b.Length); Bytes(b); } break;
                    case CT.NVarCharMax: Plp(x == null ? null : Encoding.Unicode.GetBytes((string)x)); break;
                    case CT.VarBinaryMax: Plp((byte[])x); break;
                }
            }
        }

        void Plp(byte[] b)
        {
            if (b == null) { U64(-1); return; }
            U64(b.Length);
            if (b.Length > 0) { U32(b.Length); Bytes(b); }
            U32(0);
        }
    }

    /// <summary>Reads a request payload (LOGIN7, SQLBatch, RPC, transaction manager).</summary>
    sealed class TdsReader
    {
        readonly byte[] b; public int P;
        public TdsReader(byte[] data) { b = data; }
        public bool End => P >= b.Length;
        public int B() => b[P++];
        public int U16() { int v = b[P] | (b[P + 1] << 8); P += 2; return v; }
        public uint U32() { uint v = (uint)(b[P] | (b[P + 1] << 8) | (b[P + 2] << 16) | (b[P + 3] << 24)); P += 4; return v; }
        public ulong U64() { ulong lo = U32(); return lo | ((ulong)U32() << 32); }
        public byte[] Bytes(int n) { var r = new byte[n]; Buffer.BlockCopy(b, P, r, 0, n); P += n; return r; }
        public string Ucs2(int chars) { var s = Encoding.Unicode.GetString(b, P, chars * 2); P += chars * 2; return s; }
        public string BVarChar() => Ucs2(B());
        public string Rest() => Encoding.Unicode.GetString(b, P, b.Length - P);

        /// <summary>ALL_HEADERS, sent before SQLBatch, RPC and transaction manager requests.</summary>
        public void SkipAllHeaders()
        {
            if (b.Length < 4) return;
            uint total = (uint)(b[0] | (b[1] << 8) | (b[2] << 16) | (b[3] << 24));
            // This only moves past the headers. The transaction descriptor and outstanding-request
            // count inside them are never read or checked, unlike SQL Server, which uses them to
            // tie the request to a transaction. A total of 0x1000 or more, or one outside the
            // payload, leaves P at 0.
            if (total >= 4 && total <= b.Length && total < 0x1000) P = (int)total;
        }

        byte[] Plp()
        {
            ulong total = U64();
            if (total == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            while (true) { uint n = U32(); if (n == 0) break; ms.Write(b, P, (int)n); P += (int)n; }
            return ms.ToArray();
        }

        static readonly DateTime Epoch = new DateTime(1900, 1, 1);

        /// <summary>One RPC parameter value (TYPE_INFO + value) as the value bound into SQLite.</summary>
        public object ParamValue()
        {
            int type = B();
            switch (type)
            {
                case 0x24: case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6E: // GUID, INTN, BITN, FLTN, DATETIMEN, MONEYN
                    {
                        B(); int len = B(); if (len == 0) return null;
                        var v = Bytes(len);
                        if (type == 0x24) return new Guid(v).ToString();
                        if (type == 0x26 || type == 0x68) { long l = 0; for (int i = len - 1; i >= 0; i--) l = (l << 8) | v[i]; return len == 1 ? l : len == 2 ? (long)(short)l : len == 4 ? (long)(int)l : l; }
                        if (type == 0x6D) return len == 4 ? BitConverter.ToSingle(v, 0) : BitConverter.ToDouble(v, 0);
                        if (type == 0x6E) return (len == 4 ? BitConverter.ToInt32(v, 0) : ((long)BitConverter.ToInt32(v, 0) << 32) | BitConverter.ToUInt32(v, 4)) / 10000.0;
                        if (len == 4) return TSql.DateStr(Epoch.AddDays(BitConverter.ToUInt16(v, 0)).AddMinutes(BitConverter.ToUInt16(v, 2)));
                        return TSql.DateStr(Epoch.AddDays(BitConverter.ToInt32(v, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(v, 4) / 0.3)));
                    }
                case 0x28: case 0x29: case 0x2A: // DATE, TIME, DATETIME2
                    {
                        int scale = type == 0x28 ? 0 : B(); int len = B(); if (len == 0) return null;
                        var v = Bytes(len); long ticks = 0; int tl = type == 0x28 ? 0 : len - (type == 0x2A ? 3 : 0);
                        for (int i = tl - 1; i >= 0; i--) ticks = (ticks << 8) | v[i];
                        for (int i = 0; i < 7 - scale; i++) ticks *= 10;
                        int days = type == 0x29 ? 0 : v[tl] | (v[tl + 1] << 8) | (v[tl + 2] << 16);
                        return TSql.DateStr(new DateTime(1, 1, 1).AddDays(days).AddTicks(ticks));
                    }
                case 0x6A: case 0x6C: // DECIMALN, NUMERICN
                    {
                        B(); B(); int scale = B(); int len = B(); if (len == 0) return null;
                        int sign = B(); var v = Bytes(len - 1); decimal m = 0;
                        for (int i = v.Length - 1; i >= 0; i--) m = m * 256 + v[i];
                        for (int i = 0; i < scale; i++) m /= 10;
                        // DECIMAL and NUMERIC come back as a double, so digits beyond double
                        // precision are lost, whereas SQL Server keeps the exact value. MONEY
                        // above also becomes a double through its division by 10000.0.
                        return (double)(sign == 0 ? -m : m);
                    }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD: // (N)VARCHAR, (N)CHAR, VARBINARY, BINARY
                    {
                        int max = U16(); bool text = type != 0xA5 && type != 0xAD;
                        if (text) Bytes(5);
                        byte[] v;
                        if (max == 0xFFFF) v = Plp();
                        else { int len = U16(); v = len == 0xFFFF ? null : Bytes(len); }
                        if (v == null) return null;
                        if (!text) return v;
                        return type == 0xE7 || type == 0xEF ? Encoding.Unicode.GetString(v) : Encoding.Latin1.GetString(v);
                    }
                case 0x63: case 0x23: case 0x22: // NTEXT, TEXT, IMAGE
                    {
                        U32(); if (type != 0x22) Bytes(5);
                        int len = (int)U32(); if (len == -1) return null;
                        var v = Bytes(len);
                        return type == 0x63 ? Encoding.Unicode.GetString(v) : type == 0x23 ? Encoding.Latin1.GetString(v) : (object)v;
                    }
                // Any type not listed, such as XML, sql_variant or a table-valued parameter,
                // throws here, whereas SQL Server accepts them.
                default: throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
            }
        }
    }
}
