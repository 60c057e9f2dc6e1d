// Stand-in for SQL Server (a replacement for a server that can't be had here).
// One TDS 7.4 client connection (no encryption): PRELOGIN, LOGIN7, SQL batches, RPC sp_executesql,
// transaction manager requests, bulk load and attention. Every statement runs on this session's
// own PostgreSQL connection; results go back as COLMETADATA / ROW / DONE tokens.
using System.Data;
using System.Globalization;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace SqlServerStandIn;

internal sealed class TdsSession(TcpClient client, string pgConnectionString)
{
    private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
    private static long txCounter;
    private static int ddlVersion; // bumped by DDL on any session: the name cache below is then reloaded
    private int namesVersion = -1;
    private Dictionary<string, List<string>> names = new();
    private readonly NetworkStream net = client.GetStream();
    private readonly MemoryStream ob = new();
    private BinaryWriter w;
    private NpgsqlConnection pg;
    private NpgsqlTransaction tx;
    private long txDesc;
    private int packetSize = 4096;
    private byte packetId;
    private bool fmtOnly;
    private string bulkTable;
    private volatile bool attention;
    private volatile NpgsqlCommand running;

    private sealed class Col { public byte T, P, S; public int Len; }

    public void Close() { try { client.Close(); } catch { } }

    public void Run()
    {
        w = new BinaryWriter(ob);
        client.NoDelay = true;
        // A reader thread queues the client's messages, so that an attention (cancel) can stop
        // the PostgreSQL statement that is running meanwhile.
        var queue = new System.Collections.Concurrent.BlockingCollection<(int, int, byte[])>();
        new Thread(() =>
        {
            try
            {
                while (ReadMessage() is var m && m.Item3 != null)
                {
                    if (m.Item1 == 0x06) { attention = true; try { running?.Cancel(); } catch { } }
                    queue.Add(m);
                }
            }
            catch { }
            queue.CompleteAdding();
        }) { IsBackground = true }.Start();
        try
        {
            foreach (var (type, status, data) in queue.GetConsumingEnumerable())
            {
                if ((status & 0x18) != 0) Reset((status & 0x08) != 0);
                switch (type)
                {
                    case 0x12: Prelogin(); break;
                    case 0x10: if (!Login(data)) return; continue; // Login sends its own reply
                    case 0x01: { int h = Headers(data); RunSql(Encoding.Unicode.GetString(data, h, data.Length - h), null, false); break; }
                    case 0x03: Rpc(data); break;
                    case 0x0E: Tm(data); break;
                    case 0x07: Bulk(data); break;
                    case 0x06: attention = false; Done(0xFD, 0x20, 0, 0); break;
                    default: Error(50000, 16, $"TDS message type {type} is not supported by the SQL Server stand-in."); Done(0xFD, 2, 0, 0); break;
                }
                Send(true);
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
        catch (Exception e) { StandInServer.Log("session failed: " + e); }
        finally
        {
            try { tx?.Dispose(); pg?.Dispose(); } catch { }
            Close();
        }
    }

    // ---- packets ----

    private (int, int, byte[]) ReadMessage()
    {
        var hdr = new byte[8];
        var ms = new MemoryStream();
        int type = -1, status = 0;
        while (true)
        {
            if (!ReadExact(hdr)) return (0, 0, null);
            if (type < 0) { type = hdr[0]; status = hdr[1]; }
            var body = new byte[((hdr[2] << 8) | hdr[3]) - 8];
            if (!ReadExact(body)) return (0, 0, null);
            ms.Write(body);
            if ((hdr[1] & 1) != 0) return (type, status, ms.ToArray());
        }
    }

    private bool ReadExact(byte[] b)
    {
        for (int o = 0, k; o < b.Length; o += k)
            if ((k = net.Read(b, o, b.Length - o)) <= 0) return false;
        return true;
    }

    private void Send(bool eom)
    {
        int max = packetSize - 8, len = (int)ob.Length, off = 0;
        var buf = ob.GetBuffer();
        while (len - off > max || eom)
        {
            int n = Math.Min(max, len - off);
            bool last = eom && off + n == len;
            var p = new byte[n + 8];
            p[0] = 4; p[1] = (byte)(last ? 1 : 0); p[2] = (byte)((n + 8) >> 8); p[3] = (byte)(n + 8); p[5] = 0x33; p[6] = ++packetId;
            Buffer.BlockCopy(buf, off, p, 8, n);
            net.Write(p);
            off += n;
            if (last) break;
        }
        var rest = buf.AsSpan(off, len - off).ToArray();
        ob.SetLength(0);
        ob.Write(rest);
    }

    private static int Headers(byte[] d)
    {
        int h = d.Length >= 4 ? BitConverter.ToInt32(d, 0) : 0;
        return h >= 4 && h <= d.Length ? h : 0;
    }

    // ---- tokens ----

    private static byte[] BVar(string s) => [(byte)s.Length, .. Encoding.Unicode.GetBytes(s)];
    private static byte[] BVarBytes(byte[] b) => [(byte)b.Length, .. b];

    private void Env(byte type, byte[] newValue, byte[] oldValue)
    {
        w.Write((byte)0xE3); w.Write((ushort)(1 + newValue.Length + oldValue.Length));
        w.Write(type); w.Write(newValue); w.Write(oldValue);
    }

    private void Done(byte token, ushort status, ushort cmd, long count)
    {
        w.Write(token); w.Write(status); w.Write(cmd); w.Write(count);
    }

    private void Error(int number, byte cls, string msg)
    {
        if (msg.Length > 4000) msg = msg[..4000];
        const string srv = "sqlstandin";
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + msg.Length * 2 + 1 + srv.Length * 2 + 1 + 4));
        // The state and line number sent are always 1, whereas SQL Server reports the actual line
        // of the failing statement.
        w.Write(number); w.Write((byte)1); w.Write(cls);
        w.Write((ushort)msg.Length); w.Write(Encoding.Unicode.GetBytes(msg));
        w.Write(BVar(srv)); w.Write((byte)0); w.Write(1);
    }

    private void ErrorOut(Exception e)
    {
        StandInServer.Log("error: " + e.Message);
        int num = e is StandInException se ? se.Number : 50000;
        string msg = e.Message;
        if (e is PostgresException pe)
        {
            msg = pe.MessageText;
            // Only these five SQLSTATE codes get SQL Server error numbers, and every other
            // PostgreSQL error goes out as 50000. SQL Server would send its own specific number
            // for each of those errors.
            num = pe.SqlState switch { "23505" => 2627, "42P01" => 208, "42703" => 207, "23502" => 515, "42601" => 102, _ => 50000 };
        }
        Error(num, 16, msg);
    }

    // ---- login ----

    private void Prelogin()
    {
        // Encryption is always answered as not supported, so the client must continue in clear
        // text, whereas SQL Server offers TLS at this step and can require it.
        byte[][] opts = { [15, 0, 0x07, 0xD0, 0, 0], [2 /* ENCRYPT_NOT_SUP */], [0], [], [0] }; // VERSION ENCRYPTION INSTOPT THREADID MARS
        int off = opts.Length * 5 + 1;
        for (int i = 0; i < opts.Length; i++)
        {
            w.Write((byte)i); w.Write((byte)(off >> 8)); w.Write((byte)off); w.Write((byte)0); w.Write((byte)opts[i].Length);
            off += opts[i].Length;
        }
        w.Write((byte)0xFF);
        foreach (var o in opts) w.Write(o);
    }

    private bool Login(byte[] d)
    {
        // Only the packet size and the database name are read from LOGIN7. The user name and
        // password are ignored, so any login succeeds once the PostgreSQL connection opens. SQL
        // Server checks the credentials and rejects bad ones with error 18456.
        string Field(int at) => Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, at), BitConverter.ToUInt16(d, at + 2) * 2);
        int requested = BitConverter.ToInt32(d, 8);
        string db = Field(68);
        try { pg = new NpgsqlConnection(pgConnectionString); pg.Open(); }
        catch (Exception e)
        {
            Error(18456, 14, "Login failed: " + e.Message); Done(0xFD, 2, 0, 0); Send(true);
            return false;
        }
        // The requested database is only echoed back in the ENVCHANGE, and the session stays on
        // the connection string's database. SQL Server would switch to the named database, or fail
        // the login if it does not exist.
        if (db == "") db = pg.Database;
        Env(1, BVar(db), BVar("master"));
        Env(7, BVarBytes(Collation), [0]);
        const string prog = "SQL Server stand-in";
        w.Write((byte)0xAD); w.Write((ushort)(1 + 4 + 1 + prog.Length * 2 + 4));
        w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 }); w.Write(BVar(prog)); w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
        int size = requested is >= 512 and <= 32767 ? requested : 4096;
        Env(4, BVar(size.ToString()), BVar(packetSize.ToString()));
        Done(0xFD, 0, 0, 0);
        Send(true);
        packetSize = size;
        return true;
    }

    private void Reset(bool rollback)
    {
        StandInServer.Log("reset connection");
        // A reset here only rolls back the transaction and clears the FMTONLY and bulk state. SQL
        // Server's connection reset also drops temporary tables and restores session settings and
        // the database context.
        if (rollback && tx != null) { try { tx.Dispose(); } catch { } tx = null; }
        fmtOnly = false;
        bulkTable = null;
    }

    // ---- SQL ----

    private void RunSql(string sql, Dictionary<string, (object, NpgsqlDbType)> ps, bool rpc)
    {
        StandInServer.Log("SQL: " + sql);
        byte tok = rpc ? (byte)0xFF : (byte)0xFD;
        try
        {
            var stmts = new SqlRewriter(tx != null, Names).Translate(sql);
            for (int i = 0; i < stmts.Count && !attention; i++) Guarded(() => Exec(stmts[i](), ps, tok, rpc || i < stmts.Count - 1));
            // The return status is always 0 and no RETURNVALUE tokens are sent, so output
            // parameters never receive values, unlike under SQL Server.
            if (rpc) { w.Write((byte)0x79); w.Write(0); Done(0xFE, 0, 0, 0); }
            else if (stmts.Count == 0) Done(0xFD, 0, 0, 0);
        }
        catch (Exception e) when (e is not IOException and not SocketException)
        {
            if (!attention) ErrorOut(e); // after an attention the client only waits for the DONE with the attention flag
            Done(rpc ? (byte)0xFE : (byte)0xFD, 2, 0, 0);
        }
        finally { running = null; }
    }

    // Inside a transaction each statement runs under a savepoint: a failing one is undone alone and the
    // transaction stays usable, as in SQL Server (XACT_ABORT OFF); PostgreSQL would abort the whole transaction.
    private void Guarded(Action run)
    {
        if (tx == null) { run(); return; }
        tx.Save("stmt");
        try { run(); }
        catch { tx.Rollback("stmt"); throw; }
        tx.Release("stmt");
    }

    private void Exec(Stmt st, Dictionary<string, (object, NpgsqlDbType)> ps, byte tok, bool more)
    {
        ushort mf = (ushort)(more ? 1 : 0);
        StandInServer.Log($"  {st.Kind}: {st.Sql}");
        switch (st.Kind)
        {
            case StmtKind.NoOp: Done(tok, mf, 0, 0); return;
            case StmtKind.FmtOnly: fmtOnly = st.On; Done(tok, mf, 0, 0); return;
            case StmtKind.BulkTarget: bulkTable = st.Sql; Done(tok, mf, 0, 0); return;
            case StmtKind.If:
                using (var c = Cmd(st.Sql, st.Params, ps))
                    if (c.ExecuteScalar() is true) { Exec(st.Body, ps, tok, more); return; }
                Done(tok, mf, 0, 0);
                return;
        }
        string sql = st.Sql;
        if (fmtOnly)
        {
            if (!st.IsSelect) { Done(tok, mf, 0, 0); return; }
            sql = $"SELECT * FROM ({sql}) AS fmtonly LIMIT 0";
        }
        using var cmd = Cmd(sql, st.Params, ps);
        using var r = cmd.ExecuteReader();
        if (Regex.IsMatch(sql, @"^\s*(CREATE|ALTER|DROP)\b", RegexOptions.IgnoreCase)) Interlocked.Increment(ref ddlVersion);
        if (r.FieldCount > 0) Done(tok, (ushort)(mf | 0x10), 0xC1, WriteResult(r));
        else Done(tok, (ushort)(mf | (r.RecordsAffected >= 0 ? 0x10 : 0)), 0xC3, Math.Max(0, r.RecordsAffected));
    }

    // Tables and their columns by lower-case table name, for the rewriter's case-insensitive names.
    private Dictionary<string, List<string>> Names()
    {
        int v = Volatile.Read(ref ddlVersion);
        if (v == namesVersion) return names;
        try
        {
            var d = new Dictionary<string, List<string>>();
            using (var c = new NpgsqlCommand("SELECT o.name, c.name FROM sys.sysobjects o LEFT JOIN sys.syscolumns c ON c.id = o.id", pg, tx))
            using (var r = c.ExecuteReader())
                while (r.Read())
                {
                    if (!d.TryGetValue(r.GetString(0).ToLowerInvariant(), out var l)) d[r.GetString(0).ToLowerInvariant()] = l = [r.GetString(0)];
                    if (!r.IsDBNull(1)) l.Add(r.GetString(1));
                }
            (names, namesVersion) = (d, v);
        }
        catch (PostgresException) { } // e.g. in a failed transaction: keep the old names
        return names;
    }

    private NpgsqlCommand Cmd(string sql, List<string> names, Dictionary<string, (object, NpgsqlDbType)> ps)
    {
        var c = running = new NpgsqlCommand(sql, pg, tx);
        foreach (var n in names)
        {
            if (ps == null || !ps.TryGetValue(n, out var p)) throw new StandInException(137, $"Must declare the scalar variable \"@{n}\".");
            c.Parameters.Add(new NpgsqlParameter { Value = p.Item1, NpgsqlDbType = p.Item2 });
        }
        return c;
    }

    private void Rpc(byte[] d)
    {
        var args = new List<(string, (object, NpgsqlDbType))>();
        try
        {
            var r = new Rd(d, Headers(d));
            int nl = r.U16();
            string proc = nl == 0xFFFF ? "#" + r.U16() : r.Str(nl);
            r.U16();
            while (r.More)
            {
                string name = r.BVar();
                r.U8();
                args.Add((name, TdsTypes.ReadValue(r, TdsTypes.ReadTypeInfo(r))));
            }
            // Only sp_executesql is served, by name or as procedure id 10. SQL Server would run
            // any system or user stored procedure here.
            if (proc != "#10" && !proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                throw new StandInException(2812, $"Could not find stored procedure '{proc}'.");
        }
        catch (Exception e) { ErrorOut(e); Done(0xFE, 2, 0, 0); return; }
        var ps = new Dictionary<string, (object, NpgsqlDbType)>();
        // The second argument, the parameter declaration string, is skipped. Parameter types come
        // from each argument's own TDS type info rather than from the declared types, as SQL
        // Server would use.
        for (int i = 2; i < args.Count; i++) ps[args[i].Item1.TrimStart('@').ToUpperInvariant()] = args[i].Item2;
        RunSql(args[0].Item2.Item1 as string ?? "", ps, true);
    }

    // ---- results ----

    private long WriteResult(NpgsqlDataReader r)
    {
        int n = r.FieldCount;
        var cols = new Col[n];
        w.Write((byte)0x81); w.Write((ushort)n);
        for (int i = 0; i < n; i++)
        {
            var c = cols[i] = MapCol(r.GetDataTypeName(i));
            w.Write(0); w.Write((ushort)1); w.Write(c.T); // user type, flags: nullable
            switch (c.T)
            {
                case 0x6A: w.Write((byte)c.Len); w.Write(c.P); w.Write(c.S); break;
                case 0xE7: w.Write((ushort)c.Len); w.Write(Collation); break;
                case 0xA5: w.Write((ushort)c.Len); break;
                default: w.Write((byte)c.Len); break;
            }
            w.Write(BVar(r.GetName(i)));
        }
        long rows = 0;
        while (r.Read())
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < n; i++) WriteValue(r, i, cols[i]);
            rows++;
            if (ob.Length > 8 * packetSize) Send(false);
        }
        return rows;
    }

    // PostgreSQL type name (as Npgsql reports it) -> nullable SQL Server type.
    private static Col MapCol(string dn)
    {
        var m = Regex.Match(dn, @"\((\d+)(?:,\s*(\d+))?\)");
        int a1 = m.Success ? int.Parse(m.Groups[1].Value) : -1, a2 = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
        switch (Regex.Replace(dn, @"\(.*?\)", "").Trim())
        {
            case "smallint": return new Col { T = 0x26, Len = 2 };
            case "integer": return new Col { T = 0x26, Len = 4 };
            case "bigint": return new Col { T = 0x26, Len = 8 };
            case "boolean": return new Col { T = 0x68, Len = 1 };
            case "real": return new Col { T = 0x6D, Len = 4 };
            case "double precision": return new Col { T = 0x6D, Len = 8 };
            case "uuid": return new Col { T = 0x24, Len = 16 };
            // PostgreSQL date columns go out as datetime with 1/300-second ticks, and time zone
            // offsets are dropped. SQL Server would send its own date and datetimeoffset columns
            // as the date and datetimeoffset types.
            case "timestamp without time zone" or "timestamp with time zone" or "date": return new Col { T = 0x6F, Len = 8 };
            case "bytea": return new Col { T = 0xA5, Len = 0xFFFF };
            case "numeric":
                byte p = (byte)(a1 is > 0 and <= 38 ? a1 : 38), s = (byte)Math.Min(a1 < 0 ? 10 : a2, p);
                return new Col { T = 0x6A, P = p, S = s, Len = p <= 9 ? 5 : p <= 19 ? 9 : p <= 28 ? 13 : 17 };
            case var b: return new Col { T = 0xE7, Len = b.StartsWith("character") && a1 is > 0 and <= 4000 ? a1 * 2 : 0xFFFF };
        }
    }

    private void WriteValue(NpgsqlDataReader r, int i, Col c)
    {
        bool isNull = r.IsDBNull(i);
        if (c.T is 0xE7 or 0xA5)
        {
            byte[] b = isNull ? null : c.T == 0xA5 ? r.GetFieldValue<byte[]>(i) : Encoding.Unicode.GetBytes(Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture));
            if (c.Len == 0xFFFF) Plp(b);
            else if (b == null) w.Write((ushort)0xFFFF);
            else { w.Write((ushort)b.Length); w.Write(b); }
            return;
        }
        if (isNull) { w.Write((byte)0); return; }
        w.Write((byte)c.Len);
        switch (c.T)
        {
            case 0x26 when c.Len == 2: w.Write(r.GetInt16(i)); break;
            case 0x26 when c.Len == 4: w.Write(r.GetInt32(i)); break;
            case 0x26: w.Write(r.GetInt64(i)); break;
            case 0x68: w.Write(r.GetBoolean(i)); break;
            case 0x6D when c.Len == 4: w.Write(r.GetFloat(i)); break;
            case 0x6D: w.Write(r.GetDouble(i)); break;
            case 0x24: w.Write(r.GetGuid(i).ToByteArray()); break;
            case 0x6F:
                var dt = r.GetDateTime(i);
                int days = (dt.Date - TdsTypes.Epoch).Days;
                long t = (long)Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                if (t >= 25920000) { days++; t = 0; }
                w.Write(days); w.Write((uint)t);
                break;
            default:
                decimal v = r.GetDecimal(i);
                int[] bits = decimal.GetBits(v);
                int sc = (bits[3] >> 16) & 0xFF;
                var mant = ((BigInteger)(uint)bits[2] << 64) | ((BigInteger)(uint)bits[1] << 32) | (uint)bits[0];
                if (sc < c.S) mant *= BigInteger.Pow(10, c.S - sc);
                else if (sc > c.S) mant = (mant + BigInteger.Pow(10, sc - c.S) / 2) / BigInteger.Pow(10, sc - c.S);
                var mb = new byte[c.Len - 1];
                if (!mant.TryWriteBytes(mb, out _, isUnsigned: true)) throw new OverflowException($"Value {v} does not fit decimal({c.P},{c.S}).");
                w.Write((byte)(v < 0 ? 0 : 1)); w.Write(mb);
                break;
        }
    }

    private void Plp(byte[] b)
    {
        if (b == null) { w.Write(ulong.MaxValue); return; }
        w.Write((ulong)b.Length);
        if (b.Length > 0) { w.Write(b.Length); w.Write(b); }
        w.Write(0);
    }

    // ---- transactions ----

    private void Tm(byte[] d)
    {
        var r = new Rd(d, Headers(d));
        int req = r.U16();
        try
        {
            switch (req)
            {
                case 5: // TM_BEGIN_XACT
                    int iso = r.U8();
                    if (tx != null) throw new StandInException(50000, "A transaction is already active on this connection.");
                    tx = pg.BeginTransaction(iso switch
                    {
                        1 => IsolationLevel.ReadUncommitted, 3 => IsolationLevel.RepeatableRead,
                        4 => IsolationLevel.Serializable, 5 => IsolationLevel.Snapshot, _ => IsolationLevel.ReadCommitted
                    });
                    txDesc = Interlocked.Increment(ref txCounter);
                    Env(8, BVarBytes(BitConverter.GetBytes(txDesc)), [0]);
                    break;
                case 7 or 8: // TM_COMMIT_XACT, TM_ROLLBACK_XACT
                    if (tx == null) throw new StandInException(3902, "The COMMIT/ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                    try { if (req == 7) tx.Commit(); else tx.Rollback(); }
                    finally { tx.Dispose(); tx = null; Interlocked.Increment(ref ddlVersion); }
                    Env((byte)(req == 7 ? 9 : 10), [0], BVarBytes(BitConverter.GetBytes(txDesc)));
                    break;
                // Any other request fails here, including savepoints and transaction promotion,
                // which SQL Server's transaction manager handles.
                default: throw new StandInException(50000, $"Transaction manager request {req} is not supported by the SQL Server stand-in.");
            }
            Done(0xFD, 0, 0, 0);
        }
        catch (Exception e) when (e is not IOException) { ErrorOut(e); Done(0xFD, 2, 0, 0); }
    }

    // ---- bulk load (after "insert bulk <table> (...)") ----

    private void Bulk(byte[] d)
    {
        NpgsqlTransaction local = null, saved = null;
        try
        {
            if (bulkTable == null) throw new StandInException(50000, "Bulk load data without a preceding insert bulk statement.");
            var r = new Rd(d);
            if (r.U8() != 0x81) throw new StandInException(50000, "Bulk load data must start with COLMETADATA.");
            int n = r.U16();
            var tis = new TypeInfo[n];
            var names = new string[n];
            for (int i = 0; i < n; i++)
            {
                r.I32(); r.U16();
                tis[i] = TdsTypes.ReadTypeInfo(r);
                if (tis[i].T is 0x22 or 0x23 or 0x63) for (int k = r.U8(); k > 0; k--) r.Str(r.U16());
                names[i] = r.BVar();
            }
            string sql = $"INSERT INTO {bulkTable} ({string.Join(", ", names.Select(SqlRewriter.Q))}) VALUES ({string.Join(", ", names.Select((_, i) => "$" + (i + 1)))})";
            StandInServer.Log("bulk: " + sql);
            local = tx == null ? pg.BeginTransaction() : null;
            (saved = tx)?.Save("stmt"); // in the session's transaction a failing load is undone alone (see Guarded)
            using var batch = new NpgsqlBatch(pg, tx ?? local);
            long count = 0;
            while (r.More && r.U8() == 0xD1)
            {
                var bc = new NpgsqlBatchCommand(sql);
                foreach (var ti in tis)
                {
                    var (v, t) = TdsTypes.ReadValue(r, ti);
                    bc.Parameters.Add(new NpgsqlParameter { Value = v, NpgsqlDbType = t });
                }
                batch.BatchCommands.Add(bc);
                count++;
                if (batch.BatchCommands.Count == 500) { batch.ExecuteNonQuery(); batch.BatchCommands.Clear(); }
            }
            if (batch.BatchCommands.Count > 0) batch.ExecuteNonQuery();
            local?.Commit();
            saved?.Release("stmt");
            Done(0xFD, 0x10, 0, count);
        }
        catch (Exception e) when (e is not IOException) { saved?.Rollback("stmt"); ErrorOut(e); Done(0xFD, 2, 0, 0); }
        finally { try { local?.Dispose(); } catch { } bulkTable = null; }
    }
}
