// Stand-in for SQL Server (a replacement for a server that can't be had here).
// Translates the T-SQL that reaches the stand-in into PostgreSQL: splits a batch into statements,
// turns [names] into "names", @params into $n, SQL Server types into PostgreSQL types, and rewrites
// the few T-SQL-only shapes (IF ... DROP, ALTER TABLE ADD, DEFAULT ... FOR, PRIMARY KEY CLUSTERED,
// IDENTITY(seed, step), SELECT TOP n, @@IDENTITY, TABLESAMPLE (n ROWS), OBJECT_ID, exec sp_tablecollations_100,
// SET, USE, insert bulk). Each statement is translated just before it runs, with the tables known then.
using System.Security.Cryptography;
using System.Text;

namespace SqlServerStandIn;

internal sealed record Tok(char K, string S) // K: w word, i identifier, s string, n number, p punctuation
{
    public string U => S.ToUpperInvariant();
}

internal enum StmtKind { NoOp, Sql, If, FmtOnly, BulkTarget }

internal sealed class Stmt
{
    public StmtKind Kind;
    public string Sql;              // PostgreSQL text (Sql, If condition), or the bulk target table
    public bool On, IsSelect;       // FmtOnly on/off; statement is a SELECT
    public List<string> Params = new(); // @names in $n order
    public Stmt Body;               // If body
}

// tables() gives the catalogue as each statement is translated: lower-case table name -> [table name, column names...].
// Bare identifiers are case-insensitive in SQL Server; those naming a table of the statement, or one of its columns,
// become quoted catalogue names.
internal sealed class SqlRewriter(bool inTransaction, Func<IReadOnlyDictionary<string, List<string>>> tables)
{
    private IReadOnlyDictionary<string, List<string>> catalog;
    private Dictionary<string, string> names = new();

    private void Scope(List<Tok> s)
    {
        catalog = tables();
        names = new Dictionary<string, string>();
        var ambiguous = new HashSet<string>();
        foreach (var t in s)
            if (t.K is 'w' or 'i' && catalog.TryGetValue(t.S.ToLowerInvariant(), out var list))
                foreach (var n in list)
                    if (names.TryGetValue(n.ToLowerInvariant(), out var o) && o != n) ambiguous.Add(n.ToLowerInvariant());
                    else names[n.ToLowerInvariant()] = n;
        // Column names spelled differently in two tables of a statement are dropped here and then
        // emitted bare, so PostgreSQL folds them to lower case; SQL Server, with its usual
        // case-insensitive collation, would match either spelling.
        foreach (var a in ambiguous) names.Remove(a);
    }

    private static readonly HashSet<string> Starters = new() { "SELECT", "INSERT", "UPDATE", "DELETE", "SET", "EXEC", "EXECUTE", "USE", "TRUNCATE", "CREATE", "ALTER", "DROP", "DECLARE", "IF" };

    private static readonly HashSet<string> Keywords = new(("ADD ALL ALTER AND ANY AS ASC BETWEEN BULK BY CASCADE CASE CAST CHECK COLUMN CONSTRAINT CREATE CROSS " +
        "DEFAULT DELETE DESC DISTINCT DROP ELSE END ESCAPE EXCEPT EXEC EXECUTE EXISTS FALSE FIRST FOR FOREIGN FROM FULL GROUP HAVING IF IN INDEX " +
        "INNER INSERT INTERSECT INTO IS JOIN KEY LAST LEFT LIKE LIMIT NOT NULL NULLS OF OFFSET ON OR ORDER OUTER OVER PARTITION PRIMARY REFERENCES " +
        "RIGHT ROWS SELECT SET TABLE TABLESAMPLE THEN TO TOP TRUE TRUNCATE UNION UNIQUE UPDATE USE VALUES VIEW WHEN WHERE WITH INT INTEGER BIGINT " +
        "SMALLINT REAL DECIMAL NUMERIC TEXT CHAR DATE TIME BOOLEAN UUID").Split(' '));

    private static readonly Dictionary<string, string> Types = new()
    {
        ["NVARCHAR"] = "varchar", ["VARCHAR"] = "varchar", ["NCHAR"] = "char", ["NTEXT"] = "text", ["SYSNAME"] = "varchar(128)",
        ["UNIQUEIDENTIFIER"] = "uuid", ["DATETIME"] = "timestamp(3)", ["SMALLDATETIME"] = "timestamp(0)", ["DATETIME2"] = "timestamp",
        ["BIT"] = "boolean", ["TINYINT"] = "smallint", ["VARBINARY"] = "bytea", ["BINARY"] = "bytea", ["IMAGE"] = "bytea",
        ["MONEY"] = "numeric(19,4)", ["FLOAT"] = "float8",
    };

    public List<Func<Stmt>> Translate(string sql)
    {
        var parts = Split(Lex(sql));
        var res = new List<Func<Stmt>>();
        for (int i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            if (part[0].U == "IF")
            {
                if (i + 1 >= parts.Count) throw new NotSupportedException("IF without a statement");
                var body = parts[++i];
                res.Add(() =>
                {
                    var st = new Stmt { Kind = StmtKind.If };
                    Scope(part);
                    st.Sql = "SELECT (" + Emit(part, 1, part.Count, st.Params) + ")::boolean";
                    st.Body = One(body);
                    return st;
                });
            }
            else res.Add(() => One(part));
        }
        return res;
    }

    private Stmt One(List<Tok> s)
    {
        Scope(s);
        var st = new Stmt { Kind = StmtKind.Sql, IsSelect = s[0].U == "SELECT" };
        string h = s[0].U, h1 = s.Count > 1 ? s[1].U : "";
        // USE and every SET other than FMTONLY do nothing here, unlike SQL Server, which switches
        // database or applies the option (SET NOCOUNT, SET IDENTITY_INSERT and the like).
        if (h == "USE" || (h == "SET" && h1 != "FMTONLY")) st.Kind = StmtKind.NoOp;
        else if (h == "SET") { st.Kind = StmtKind.FmtOnly; st.On = s.Count > 2 && s[2].U == "ON"; }
        else if (h == "INSERT" && h1 == "BULK")
        {
            int e = s.FindIndex(t => t.S == "(");
            st.Kind = StmtKind.BulkTarget;
            st.Sql = Emit(s, 2, e < 0 ? s.Count : e, st.Params);
        }
        else if (h is "EXEC" or "EXECUTE")
        {
            int j = 1;
            while (j < s.Count && (s[j].K is 'w' or 'i' || s[j].S == ".")) j++;
            string proc = s[j - 1].S;
            if (proc.StartsWith("sp_tablecollations", StringComparison.OrdinalIgnoreCase) && j < s.Count && s[j].K == 's')
            {
                var (sch, nm) = SplitName(s[j].S);
                st.Sql = $"SELECT * FROM sys.sp_tablecollations_100({LitOrNull(sch)}, {Lit(nm)})";
            }
            else st.Sql = $"SELECT * FROM {Q(proc)}({Emit(s, j, s.Count, st.Params)})";
        }
        else if (h == "ALTER" && h1 == "TABLE" && s.FindIndex(t => t.U == "ADD") is int add && add > 2)
        {
            var items = new List<string>();
            foreach (var it in SplitTop(s, add + 1, ","))
            {
                if (it[0].U != "CONSTRAINT") { items.Add("ADD COLUMN " + Emit(it, 0, it.Count, st.Params)); continue; }
                if (it.Count > 2 && it[2].U == "DEFAULT")
                {
                    int f = it.FindLastIndex(t => t.U == "FOR");
                    string expr = Emit(it, 3, f, st.Params);
                    if (expr.Replace(" ", "").Equals("newid()", StringComparison.OrdinalIgnoreCase)) expr = "gen_random_uuid()";
                    items.Add($"ALTER COLUMN {Emit(it, f + 1, it.Count, st.Params)} SET DEFAULT {expr}");
                }
                else
                {
                    var c = StripDdl(it);
                    // Constraint names over 63 bytes are shortened with a hash, so the stored name
                    // differs from the one given; SQL Server keeps names up to 128 characters.
                    items.Add($"ADD CONSTRAINT {Q(ShortName(it[1].S))} {Emit(c, 2, c.Count, st.Params)}");
                }
            }
            st.Sql = $"ALTER TABLE {Emit(s, 2, add, st.Params)} {string.Join(", ", items)}";
        }
        else
        {
            var body = h == "CREATE" ? StripDdl(s) : s;
            st.Sql = Emit(body, 0, body.Count, st.Params);
        }
        return st;
    }

    // ---- lexing and splitting ----

    public static List<Tok> Lex(string q)
    {
        var t = new List<Tok>();
        int i = 0, n = q.Length;
        string Quoted(char close)
        {
            var sb = new StringBuilder();
            for (i++; i < n; i++)
            {
                if (q[i] == close) { if (i + 1 < n && q[i + 1] == close) { sb.Append(close); i++; continue; } i++; break; }
                sb.Append(q[i]);
            }
            return sb.ToString();
        }
        while (i < n)
        {
            char c = q[i];
            if (char.IsWhiteSpace(c)) i++;
            else if (c == '-' && i + 1 < n && q[i + 1] == '-') { while (i < n && q[i] != '\n') i++; }
            else if (c == '/' && i + 1 < n && q[i + 1] == '*') { int e = q.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? n : e + 2; }
            else if (c == '[') t.Add(new Tok('i', Quoted(']')));
            else if (c == '"') t.Add(new Tok('i', Quoted('"')));
            else if (c == '\'') t.Add(new Tok('s', Quoted('\'')));
            else if ((c == 'N' || c == 'n') && i + 1 < n && q[i + 1] == '\'') { i++; t.Add(new Tok('s', Quoted('\''))); }
            else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(q[i + 1])))
            {
                int s = i;
                while (i < n && (char.IsLetterOrDigit(q[i]) || q[i] == '.')) i++;
                t.Add(new Tok('n', q[s..i]));
            }
            else if (char.IsLetter(c) || c is '_' or '@' or '#')
            {
                int s = i;
                while (i < n && (char.IsLetterOrDigit(q[i]) || q[i] is '_' or '@' or '#' or '$')) i++;
                t.Add(new Tok('w', q[s..i]));
            }
            else if (i + 1 < n && q.Substring(i, 2) is "<>" or "!=" or ">=" or "<=" or "::" or "||") { t.Add(new Tok('p', q.Substring(i, 2))); i += 2; }
            else { t.Add(new Tok('p', c.ToString())); i++; }
        }
        return t;
    }

    private static List<List<Tok>> Split(List<Tok> toks)
    {
        var res = new List<List<Tok>>();
        var cur = new List<Tok>();
        int depth = 0;
        void Flush() { if (cur.Count > 0) res.Add(cur); cur = new List<Tok>(); }
        foreach (var x in toks)
        {
            if (x.K == 'p')
            {
                if (x.S == ";" && depth == 0) { Flush(); continue; }
                if (x.S == "(") depth++; else if (x.S == ")") depth--;
            }
            else if (x.K == 'w' && depth == 0 && cur.Count > 0 && Starters.Contains(x.U) && Breaks(cur, x.U)) Flush();
            cur.Add(x);
        }
        Flush();
        return res;
    }

    private static bool Breaks(List<Tok> cur, string k)
    {
        string h = cur[0].U, prev = cur[^1].U;
        if (h is "CREATE" or "ALTER") return false;
        if (k == "IF") return h != "DROP";
        if (h == "IF") return true;
        if (k == "SELECT" && prev is "UNION" or "ALL" or "EXCEPT" or "INTERSECT") return false;
        if (k is "DELETE" or "UPDATE" && prev == "ON") return false;
        if (k == "SELECT" && h == "INSERT") return cur.Exists(t => t.U == "VALUES");
        if (k == "SET" && h == "UPDATE") return cur.Exists(t => t.U == "SET");
        return true;
    }

    private static List<List<Tok>> SplitTop(List<Tok> s, int from, string sep)
    {
        var res = new List<List<Tok>> { new() };
        int depth = 0;
        for (int i = from; i < s.Count; i++)
        {
            if (s[i].S == "(") depth++; else if (s[i].S == ")") depth--;
            if (depth == 0 && s[i].K == 'p' && s[i].S == sep) res.Add(new List<Tok>());
            else res[^1].Add(s[i]);
        }
        return res.FindAll(l => l.Count > 0);
    }

    // Drops SQL Server storage options: WITH (x = y, ...), ON [PRIMARY], TEXTIMAGE_ON [PRIMARY], CLUSTERED.
    private static List<Tok> StripDdl(List<Tok> s)
    {
        var o = new List<Tok>();
        for (int i = 0; i < s.Count; i++)
        {
            if (s[i].U == "WITH" && i + 1 < s.Count && s[i + 1].S == "(" && Close(s, i + 1) is int e && s.GetRange(i, e - i).Exists(t => t.S == "=")) { i = e; continue; }
            if (s[i].U is "ON" or "TEXTIMAGE_ON" && i + 1 < s.Count && s[i + 1].U == "PRIMARY") { i++; continue; }
            o.Add(s[i]);
        }
        return o;
    }

    private static int Close(List<Tok> s, int open)
    {
        int depth = 0;
        for (int i = open; i < s.Count; i++)
        {
            if (s[i].S == "(") depth++;
            else if (s[i].S == ")" && --depth == 0) return i;
        }
        throw new NotSupportedException("unbalanced parentheses");
    }

    // ---- token translation ----

    private string Emit(List<Tok> s, int from, int to, List<string> prm)
    {
        var sb = new StringBuilder();
        string limit = null;
        var after = new Dictionary<int, string>(); // text to append after token k, inner shapes' first
        void Add(string x) { if (sb.Length > 0 && sb[^1] != '.' && x != "." && x != ",") sb.Append(' '); sb.Append(x); }
        void Suffix(int k, string x) => after[k] = x + after.GetValueOrDefault(k);
        for (int i = from; i < to; i++)
        {
            if (i > from && after.Remove(i - 1, out var suffix)) sb.Append(suffix);
            var t = s[i];
            string u = t.U;
            if (t.K == 'i') { Add(Q(names.TryGetValue(t.S.ToLowerInvariant(), out var n) ? n : t.S)); continue; } // [name] in another case too
            if (t.K == 's') { Add(Lit(t.S)); continue; }
            if (t.K != 'w') { Add(u.StartsWith("0X") ? $"'\\x{t.S[2..]}'::bytea" : t.S); continue; }
            // Only 1 or 0, fixed when the rewriter is built, unlike SQL Server, which counts
            // nested BEGIN TRANSACTION levels.
            if (u == "@@TRANCOUNT") { Add(inTransaction ? "1" : "0"); continue; }
            // @@IDENTITY and SCOPE_IDENTITY() both map to the same function here; in SQL Server,
            // @@IDENTITY can also return a value from a trigger's insert.
            if (u == "@@IDENTITY") { Add("scope_identity()"); continue; }
            if (u == "INFORMATION_SCHEMA" && i + 1 < to && s[i + 1].S == ".") { Add("mssql_information_schema"); continue; }
            if (u.StartsWith('@') && !u.StartsWith("@@"))
            {
                int k = prm.IndexOf(u.TrimStart('@'));
                if (k < 0) { prm.Add(u.TrimStart('@')); k = prm.Count - 1; }
                Add("$" + (k + 1));
                continue;
            }
            // A #name becomes an ordinary quoted table, visible to other sessions and kept after
            // disconnect, unlike a SQL Server temporary table.
            if (t.S.Contains('#')) { Add(Q(t.S)); continue; }
            bool dotted = (i > from && s[i - 1].S == ".") || (i + 1 < to && s[i + 1].S == ".");
            bool call = i + 1 < to && s[i + 1].S == "(";
            if (!dotted && u == "OBJECT_ID" && call && i + 2 < to && s[i + 2].K == 's')
            {
                int e = Close(s, i + 1);
                var (sch, nm) = SplitName(s[i + 2].S);
                string typ = i + 4 < e && s[i + 4].K == 's' ? Lit(s[i + 4].S) : "NULL";
                Add($"object_id({LitOrNull(sch)}, {Lit(nm)}, {typ})");
                i = e;
                continue;
            }
            if (!dotted && u == "TABLESAMPLE" && call)
            {
                int e = Close(s, i + 1);
                // TABLESAMPLE (n ROWS) becomes a plain LIMIT n rather than SQL Server's random
                // sample of pages of roughly that size.
                if (s.GetRange(i, e - i).Exists(x => x.U == "ROWS")) limit = s[i + 2].S;
                else Add($"TABLESAMPLE SYSTEM ({s[i + 2].S})");
                i = e;
                continue;
            }
            if (!dotted && u is "CLUSTERED" or "NONCLUSTERED") continue;
            if (!dotted && u == "IDENTITY") // IDENTITY(seed, step): numbered from the seed by the step
            {
                var a = call ? string.Concat(s.GetRange(i + 2, Close(s, i + 1) - i - 2).Select(x => x.S)).Split(',') : ["1", "1"];
                Add($"GENERATED BY DEFAULT AS IDENTITY (START WITH {a[0]} INCREMENT BY {a[1]} {(a[1].StartsWith('-') ? "MAXVALUE" : "MINVALUE")} {a[0]})");
                if (call) i = Close(s, i + 1);
                continue;
            }
            if (!dotted && u == "TOP" && i > from && s[i - 1].U is "SELECT" or "DISTINCT")
            {
                int e = s[i + 1].S == "(" ? Close(s, i + 1) : i + 1, end = e; // TOP n: LIMIT n at the end of this query
                for (int d = 0; end + 1 < to && (d > 0 || s[end + 1].S != ")"); end++) d += s[end + 1].S == "(" ? 1 : s[end + 1].S == ")" ? -1 : 0;
                Suffix(end, " LIMIT " + Emit(s, i + 1, e + 1, prm));
                i = e;
                continue;
            }
            if (!dotted && u is "COUNT" or "COUNT_BIG" && call)
            {
                int e = Close(s, i + 1); // COUNT is int in SQL Server, bigint in PostgreSQL
                if (u == "COUNT" && !(e + 1 < to && s[e + 1].U == "OVER")) { Add("CAST(count"); Suffix(e, " AS int)"); }
                else Add("count");
                continue;
            }
            // VARBINARY(n), BINARY(n) and TINYINT lose their limits: bytea has no length cap and
            // binary values are not padded, and smallint accepts negatives and values over 255,
            // unlike SQL Server.
            if (!dotted && Types.TryGetValue(u, out var pgType))
            {
                if (call)
                {
                    int e = Close(s, i + 1);
                    string args = string.Concat(s.GetRange(i + 2, e - i - 2).Select(x => x.S));
                    if (args.Equals("max", StringComparison.OrdinalIgnoreCase)) pgType = pgType == "bytea" ? "bytea" : "text";
                    else if (u is "NVARCHAR" or "VARCHAR" or "NCHAR") pgType += "(" + args + ")";
                    i = e;
                }
                Add(pgType);
                continue;
            }
            bool name = !Keywords.Contains(u) && (!call || catalog.ContainsKey(t.S.ToLowerInvariant())); // INSERT INTO t (...)
            Add(name && names.TryGetValue(t.S.ToLowerInvariant(), out var real) ? Q(real) : t.S);
        }
        if (after.Remove(to - 1, out var last)) sb.Append(last);
        if (limit != null) sb.Append(" LIMIT ").Append(limit);
        return sb.ToString();
    }

    // "[db].[schema].[name]" / "schema.name" / "name" -> (schema or null, name)
    public static (string, string) SplitName(string n)
    {
        var parts = new List<string> { "" };
        foreach (var t in Lex(n))
        {
            if (t.S == ".") parts.Add("");
            else parts[^1] += t.S;
        }
        return (parts.Count > 1 && parts[^2] != "" ? parts[^2] : null, parts[^1]);
    }

    private static string ShortName(string n) =>
        Encoding.UTF8.GetByteCount(n) <= 63 ? n : n[..40] + "_" + Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(n)))[..16];

    public static string Q(string id) => "\"" + id.Replace("\"", "\"\"") + "\"";
    private static string Lit(string s) => "'" + s.Replace("'", "''") + "'";
    private static string LitOrNull(string s) => s == null ? "NULL" : Lit(s);
}
