// Stand-in for SQL Server written for this project's tests: the statement side. Each SQL Server
// database is one in-memory SQLite database; a batch is split into T-SQL statements, control flow
// (IF/BEGIN/END, DECLARE/SET, variable aggregation, EXEC) runs here, and each statement is
// rewritten into SQLite by the plain token rewrites in Rewrite(), made for the SQL text that
// Ixretix.DataAccess, Ixretix.Workflows.Objects.Nodes and DocumentWorkflowUpgradeUtility send.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>One SQL Server database on SQLite.</summary>
    public class Database
    {
        static readonly Dictionary<string, Database> all = new Dictionary<string, Database>(StringComparer.OrdinalIgnoreCase);
        public readonly string Name;
        public readonly SqliteConnection Conn;
        public readonly object Lock = new object();

        public static Database Get(string name)
        {
            lock (all)
            {
                if (!all.TryGetValue(name, out Database d))
                {
                    d = new Database(name);
                    all[name] = d;
                    string kind = name.Equals("GetSys", StringComparison.OrdinalIgnoreCase) || name.Equals("SSMaster", StringComparison.OrdinalIgnoreCase) ? "system"
                        : name.IndexOf("roles", StringComparison.OrdinalIgnoreCase) >= 0 ? "roles"
                        : name.Equals("master", StringComparison.OrdinalIgnoreCase) || name.Equals("tempdb", StringComparison.OrdinalIgnoreCase) ? null : "archive";
                    if (kind != null) d.Load(Path.Combine(Engine.SqlDir, kind + ".sql"));
                }
                return d;
            }
        }

        Database(string name)
        {
            Name = name;
            Conn = new SqliteConnection("Data Source=:memory:");
            Conn.Open();
            Conn.CreateFunction("getdate", () => Engine.Canon(DateTime.Now));
            Conn.CreateFunction("len", (object s) => s == null ? null : (object)(long)Convert.ToString(s, CultureInfo.InvariantCulture).TrimEnd(' ').Length);
            Conn.CreateFunction("tsql_left", (object s, object n) => s == null || n == null ? null : Str(s).Substring(0, Cut(s, n)));
            Conn.CreateFunction("tsql_right", (object s, object n) => s == null || n == null ? null : Str(s).Substring(Str(s).Length - Cut(s, n)));
            Conn.CreateFunction("charindex", (object a, object b) => a == null || b == null ? 0L : Str(b).IndexOf(Str(a), StringComparison.OrdinalIgnoreCase) + 1L);
            Conn.CreateFunction("newid", () => Guid.NewGuid().ToString().ToUpperInvariant());
            Conn.CreateFunction("datalength", (object s) => s == null ? null : (object)(long)(s is byte[] b ? b.Length : Str(s).Length));
            Exec("CREATE TEMP VIEW information_schema_columns AS SELECT '" + name.Replace("'", "''") + "' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, "
                + "m.name COLLATE NOCASE AS TABLE_NAME, p.name COLLATE NOCASE AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION, p.dflt_value AS COLUMN_DEFAULT, "
                + "CASE WHEN p.\"notnull\" THEN 'NO' ELSE 'YES' END AS IS_NULLABLE, "
                + "CASE WHEN instr(p.type, '(') > 0 THEN lower(substr(p.type, 1, instr(p.type, '(') - 1)) WHEN lower(p.type) = 'integer' THEN 'int' ELSE lower(p.type) END AS DATA_TYPE, "
                + "CASE WHEN instr(p.type, '(-1)') > 0 THEN -1 WHEN instr(p.type, '(') > 0 AND lower(p.type) LIKE '%char%' THEN CAST(substr(p.type, instr(p.type, '(') + 1) AS INTEGER) END AS CHARACTER_MAXIMUM_LENGTH "
                + "FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table' AND m.name NOT LIKE 'sqlite_%'");
            Exec("CREATE TEMP VIEW information_schema_tables AS SELECT '" + name.Replace("'", "''") + "' AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, m.name COLLATE NOCASE AS TABLE_NAME, "
                + "CASE m.type WHEN 'table' THEN 'BASE TABLE' ELSE 'VIEW' END AS TABLE_TYPE FROM sqlite_master m WHERE m.type IN ('table', 'view') AND m.name NOT LIKE 'sqlite_%'");
            Exec("CREATE TEMP VIEW sys_indexes AS SELECT il.name COLLATE NOCASE AS name, lower(m.name) AS object_id FROM sqlite_master m JOIN pragma_index_list(m.name) il WHERE m.type = 'table'");
            Exec("CREATE TEMP VIEW sys_objects AS SELECT m.name COLLATE NOCASE AS name, lower(m.name) AS object_id, lower(m.name) AS id, "
                + "CASE m.type WHEN 'table' THEN 'U' WHEN 'view' THEN 'V' ELSE 'K' END AS type, CASE m.type WHEN 'table' THEN 'U' WHEN 'view' THEN 'V' ELSE 'K' END AS xtype "
                + "FROM sqlite_master m WHERE m.name NOT LIKE 'sqlite_%'");
        }

        static string Str(object o) => Convert.ToString(o, CultureInfo.InvariantCulture);
        static int Cut(object s, object n) => (int)Math.Max(0, Math.Min(Convert.ToInt64(n), Str(s).Length));

        void Exec(string sql)
        {
            using (var c = Conn.CreateCommand()) { c.CommandText = sql; c.ExecuteNonQuery(); }
        }

        void Load(string file)
        {
            var s = new Session { Db = this };
            s.RunBatch(File.ReadAllText(file), null, null, false);
        }
    }

    /// <summary>A physical connection's state: database, identity, temp tables, bulk target.</summary>
    public class Session
    {
        static int nextId;
        public readonly int Id = System.Threading.Interlocked.Increment(ref nextId);
        public Database Db;
        public long LastIdentity, RowCount;
        public bool FmtOnly, InTran;
        public string BulkTable;
        public readonly List<string> Temps = new List<string>();
        string firstDb;

        public void Use(string name) { Db = Database.Get(name); firstDb = firstDb ?? name; }

        public string TempName(string name) => name.TrimStart('#') + "#" + Id;

        public void Reset() { Close(); if (firstDb != null) Db = Database.Get(firstDb); }

        public void Close()
        {
            if (Db == null) return;
            lock (Db.Lock)
            {
                foreach (string t in Temps) new Batch(this, null, null).Exec("DROP TABLE IF EXISTS temp.[" + t + "]");
                Temps.Clear();
                if (InTran) Transaction("ROLLBACK");
            }
        }

        public void Transaction(string verb)
        {
            lock (Db.Lock)
            {
                try
                {
                    new Batch(this, null, null).Exec(verb);
                }
                catch (SqliteException) { }
                InTran = verb == "BEGIN";
            }
        }

        public void RunBatch(string sql, Dictionary<string, object> vars, TokenWriter w, bool inProc)
        {
            Database db = Db;
            lock (db.Lock)
            {
                var b = new Batch(this, w, vars) { DoneToken = inProc ? (byte)0xFF : (byte)0xFD };
                try
                {
                    b.Run(Parser.Parse(Lexer.Lex(sql)));
                }
                catch (Exception e)
                {
                    SqlError se = Engine.Map(e);
                    if (w == null) throw se;
                    w.Error(se.Number, se.Message);
                    b.Failed = true;
                }
                if (w != null && !inProc) w.Done(0xFD, (ushort)(b.Failed ? 0x02 : 0), 0);
                LastFailed = b.Failed;
            }
        }

        public bool LastFailed;

        public void RunRpc(string proc, List<Param> pars, TokenWriter w)
        {
            int status = 0;
            var outs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (proc == "#10" || proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                var vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (Param p in pars.Skip(2)) vars[p.Name.ToLowerInvariant()] = p.Value;
                RunBatch((string)pars[0].Value, vars, w, true);
                foreach (Param p in pars.Skip(2)) outs[p.Name] = vars[p.Name.ToLowerInvariant()];
                status = LastFailed ? -6 : 0;
            }
            else
            {
                lock (Db.Lock)
                {
                    var b = new Batch(this, w, null) { DoneToken = 0xFF };
                    var args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (Param p in pars) args[p.Name.TrimStart('@')] = p.Value;
                    try
                    {
                        status = Procedures.Call(b, proc, args);
                    }
                    catch (Exception e)
                    {
                        SqlError se = Engine.Map(e);
                        w.Error(se.Number, se.Message);
                        status = -6;
                    }
                    foreach (Param p in pars) outs[p.Name] = args[p.Name.TrimStart('@')];
                }
            }
            w.ReturnStatus(status);
            for (int i = 0; i < pars.Count; i++)
                if (pars[i].Output) w.ReturnValue(i, pars[i].Name, outs[pars[i].Name]);
            w.Done(0xFE, (ushort)(status == -6 ? 0x02 : 0), 0);
        }

        public void BulkInsert(string[] names, List<object[]> rows, TokenWriter w)
        {
            lock (Db.Lock)
            {
                var b = new Batch(this, null, null);
                string sql = "INSERT INTO " + BulkTable + " (" + string.Join(", ", names.Select(n => "[" + n + "]")) + ") VALUES ("
                    + string.Join(", ", names.Select((n, i) => "@p" + i)) + ")";
                foreach (object[] row in rows) b.Exec(sql, row);
                w.Done(0xFD, 0x10, rows.Count);
            }
        }
    }

    /// <summary>Shared helpers.</summary>
    public static class Engine
    {
        public static string SqlDir;

        public static string Canon(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

        public static SqlError Map(Exception e)
        {
            if (e is SqlError s) return s;
            string m = e is SqliteException q ? Regex.Replace(q.Message, @"^SQLite Error \d+: '(.*)'\.?$", "$1", RegexOptions.Singleline) : e.Message;
            m = Regex.Replace(m, @"\b(\w+)#\d+\b", "#$1");
            Match x;
            if ((x = Regex.Match(m, "no such table: (?:main\\.|temp\\.)?(\\S+)")).Success)
                return new SqlError(208, "Invalid object name '" + x.Groups[1].Value.Trim('\'') + "'.");
            if ((x = Regex.Match(m, "no such column: (\\S+)")).Success)
                return new SqlError(207, "Invalid column name '" + x.Groups[1].Value.Trim('\'', '"') + "'.");
            if ((x = Regex.Match(m, "table (\\S+) already exists")).Success)
                return new SqlError(2714, "There is already an object named '" + x.Groups[1].Value.Trim('"', '[', ']') + "' in the database.");
            if (m.Contains("UNIQUE constraint failed"))
                return new SqlError(2601, "Cannot insert duplicate key row. " + m);
            return new SqlError(m.Contains("syntax error") ? 102 : 50000, m);
        }

        /// <summary>A value as SQLite stores it.</summary>
        public static object ToSqlite(object v)
        {
            switch (v)
            {
                case null: return DBNull.Value;
                case bool b: return b ? 1L : 0L;
                case byte _: case short _: case int _: return Convert.ToInt64(v);
                case float f: return (double)f;
                case decimal d: return (double)d;
                case DateTime d: return Canon(d);
                case Guid g: return g.ToString().ToUpperInvariant();
                case TimeSpan t: return t.ToString();
                default: return v;
            }
        }

        /// <summary>Reads a SQLite reader into a typed result set.</summary>
        public static ResultSet Read(SqliteDataReader r, ICollection<string> bigints = null)
        {
            var rs = new ResultSet();
            int n = r.FieldCount;
            var decl = new string[n];
            for (int i = 0; i < n; i++)
            {
                try { decl[i] = r.GetDataTypeName(i); } catch (Exception) { decl[i] = "BLOB"; }
                rs.Cols.Add(new Col { Name = r.GetName(i) });
            }
            while (r.Read())
            {
                var row = new object[n];
                for (int i = 0; i < n; i++) row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
                rs.Rows.Add(row);
            }
            for (int i = 0; i < n; i++)
            {
                rs.Cols[i].Kind = bigints != null && bigints.Contains(rs.Cols[i].Name) ? Kind.BigInt : KindFor(decl[i], rs.Rows.Select(x => x[i]).Where(v => v != null).ToList());
                rs.Cols[i].Scale = 4;
                foreach (object[] row in rs.Rows) row[i] = Conv(rs.Cols[i].Kind, row[i]);
            }
            return rs;
        }

        static Kind KindFor(string decl, List<object> vals)
        {
            string d = decl.ToLowerInvariant();
            if (d == "blob" || d == "integer" || d == "real" || d == "text" || d == "numeric" || d == "")
            {
                if (vals.Count == 0) return d == "integer" ? Kind.Int : d == "real" ? Kind.Float : Kind.NVarChar;
                if (vals.All(v => v is long)) return vals.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? Kind.Int : Kind.BigInt;
                if (vals.All(v => v is long || v is double)) return Kind.Float;
                if (vals.All(v => v is byte[])) return vals.Any(v => ((byte[])v).Length > 8000) ? Kind.VarBinaryMax : Kind.VarBinary;
                return vals.Any(v => Convert.ToString(v, CultureInfo.InvariantCulture).Length > 4000) ? Kind.NVarCharMax : Kind.NVarChar;
            }
            if (d.Contains("bigint")) return Kind.BigInt;
            if (d.Contains("int")) return Kind.Int;
            if (d == "bit") return Kind.Bit;
            if (d.Contains("float") || d.Contains("real") || d.Contains("double")) return Kind.Float;
            if (d.Contains("decimal") || d.Contains("numeric") || d.Contains("money")) return Kind.Decimal;
            if (d.Contains("date") || d.Contains("time")) return Kind.DateTime;
            if (d.Contains("uniqueidentifier")) return Kind.Guid;
            if (d.Contains("binary") || d.Contains("image")) return vals.Any(v => v is byte[] b && b.Length > 8000) ? Kind.VarBinaryMax : Kind.VarBinary;
            return vals.Any(v => Convert.ToString(v, CultureInfo.InvariantCulture).Length > 4000) ? Kind.NVarCharMax : Kind.NVarChar;
        }

        static object Conv(Kind k, object v)
        {
            if (v == null) return null;
            var inv = CultureInfo.InvariantCulture;
            try
            {
                switch (k)
                {
                    case Kind.Int: return v is string s ? int.Parse(s.Trim(), inv) : Convert.ToInt32(v, inv);
                    case Kind.BigInt: return Convert.ToInt64(v, inv);
                    case Kind.Bit: return v is string b ? b.Equals("true", StringComparison.OrdinalIgnoreCase) || b == "1" : Convert.ToInt64(v, inv) != 0;
                    case Kind.Float: return Convert.ToDouble(v, inv);
                    case Kind.Decimal: return Convert.ToDecimal(v, inv);
                    case Kind.DateTime: return DateTime.TryParse(Convert.ToString(v, inv), inv, DateTimeStyles.None, out DateTime d) ? d : (object)null;
                    case Kind.Guid: return v is byte[] g ? new Guid(g) : Guid.Parse(Convert.ToString(v, inv));
                    case Kind.VarBinary: case Kind.VarBinaryMax: return v as byte[] ?? System.Text.Encoding.UTF8.GetBytes(Convert.ToString(v, inv));
                    default: return v is double x ? x.ToString("R", inv) : v is byte[] y ? BitConverter.ToString(y) : Convert.ToString(v, inv);
                }
            }
            catch (FormatException)
            {
                throw new SqlError(245, "Conversion failed when converting the value '" + v + "' to data type " + k.ToString().ToLowerInvariant() + ".");
            }
        }
    }

    /// <summary>A T-SQL token.</summary>
    public class Tok
    {
        public char K;      // w word, v variable, s string, n number, b bracketed name, o operator
        public string S;
        public bool Sp = true;
        public Tok(char k, string s, bool sp = true) { K = k; S = s; Sp = sp; }
        public string U => S.ToUpperInvariant();
        public bool Is(string word) => (K == 'w' || K == 'o') && string.Equals(S, word, StringComparison.OrdinalIgnoreCase);
        public bool Name => K == 'w' || K == 'b';
        public override string ToString() => K == 's' ? "'" + S.Replace("'", "''") + "'" : K == 'b' ? "[" + S.Replace("]", "]]") + "]" : S;
    }

    /// <summary>Splits T-SQL text into tokens.</summary>
    public static class Lexer
    {
        public static List<Tok> Lex(string sql)
        {
            var t = new List<Tok>();
            int i = 0, n = sql.Length;
            bool sp = false;
            while (i < n)
            {
                char c = sql[i];
                if (char.IsWhiteSpace(c)) { sp = true; i++; continue; }
                if (c == '-' && i + 1 < n && sql[i + 1] == '-') { while (i < n && sql[i] != '\n') i++; sp = true; continue; }
                if (c == '/' && i + 1 < n && sql[i + 1] == '*') { int e = sql.IndexOf("*/", i + 2); i = e < 0 ? n : e + 2; sp = true; continue; }
                int st = i;
                if ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\'') { i++; c = '\''; }
                if (c == '\'')
                {
                    var sb = new System.Text.StringBuilder();
                    i++;
                    while (i < n)
                    {
                        if (sql[i] == '\'') { if (i + 1 < n && sql[i + 1] == '\'') { sb.Append('\''); i += 2; continue; } i++; break; }
                        sb.Append(sql[i++]);
                    }
                    t.Add(new Tok('s', sb.ToString(), sp));
                }
                else if (c == '[')
                {
                    var sb = new System.Text.StringBuilder();
                    i++;
                    while (i < n) { if (sql[i] == ']') { if (i + 1 < n && sql[i + 1] == ']') { sb.Append(']'); i += 2; continue; } i++; break; } sb.Append(sql[i++]); }
                    t.Add(new Tok('b', sb.ToString(), sp));
                }
                else if (c == '"')
                {
                    int e = sql.IndexOf('"', i + 1);
                    t.Add(new Tok('b', sql.Substring(i + 1, e - i - 1), sp));
                    i = e + 1;
                }
                else if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
                {
                    i++;
                    while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '#' || sql[i] == '@' || sql[i] == '$')) i++;
                    t.Add(new Tok(c == '@' ? 'v' : 'w', sql.Substring(st, i - st), sp));
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
                {
                    while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    if (i < n && (sql[i] == 'e' || sql[i] == 'E') && i + 1 < n && (char.IsDigit(sql[i + 1]) || sql[i + 1] == '-' || sql[i + 1] == '+')) { i += 2; while (i < n && char.IsDigit(sql[i])) i++; }
                    t.Add(new Tok('n', sql.Substring(st, i - st), sp));
                }
                else
                {
                    string two = i + 1 < n ? sql.Substring(i, 2) : "";
                    if (two == "<=" || two == ">=" || two == "<>" || two == "!=" || two == "!>" || two == "!<" || two == "||") i += 2; else i++;
                    t.Add(new Tok('o', sql.Substring(st, i - st), sp));
                }
                sp = false;
            }
            return t;
        }

        public static string Join(IEnumerable<Tok> toks)
        {
            var sb = new System.Text.StringBuilder();
            Tok prev = null;
            foreach (Tok t in toks)
            {
                if (prev != null && (t.Sp || prev.K != 'o' && t.K != 'o' && prev.K != 'b' && t.K != 'b')) sb.Append(' ');
                sb.Append(t);
                prev = t;
            }
            return sb.ToString();
        }
    }

    /// <summary>A parsed statement: plain (T), IF (Cond, Then, Else) or block (Body).</summary>
    public class Node
    {
        public List<Tok> T, Cond;
        public Node Then, Else;
        public List<Node> Body;
    }

    /// <summary>Splits tokens into statements and IF/BEGIN..END blocks.</summary>
    public static class Parser
    {
        static readonly HashSet<string> Starters = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "SELECT", "INSERT", "UPDATE", "DELETE", "IF", "DECLARE", "SET", "CREATE", "ALTER", "DROP", "EXEC", "EXECUTE", "BEGIN", "END", "ELSE", "USE", "TRUNCATE", "PRINT", "RETURN", "COMMIT", "ROLLBACK" };

        public static List<Node> Parse(List<Tok> t)
        {
            int i = 0;
            return Block(t, ref i, false);
        }

        static List<Node> Block(List<Tok> t, ref int i, bool inBlock)
        {
            var list = new List<Node>();
            while (i < t.Count)
            {
                if (t[i].Is(";")) { i++; continue; }
                if (inBlock && t[i].Is("END")) { i++; return list; }
                list.Add(One(t, ref i));
            }
            return list;
        }

        static Node One(List<Tok> t, ref int i)
        {
            if (t[i].Is("IF"))
            {
                i++;
                var n = new Node { Cond = Collect(t, ref i, true) };
                n.Then = One(t, ref i);
                int j = i;
                while (j < t.Count && t[j].Is(";")) j++;
                if (j < t.Count && t[j].Is("ELSE")) { i = j + 1; n.Else = One(t, ref i); }
                return n;
            }
            if (t[i].Is("BEGIN") && !(i + 1 < t.Count && (t[i + 1].Is("TRAN") || t[i + 1].Is("TRANSACTION"))))
            {
                i++;
                return new Node { Body = Block(t, ref i, true) };
            }
            return new Node { T = Collect(t, ref i, false) };
        }

        static List<Tok> Collect(List<Tok> t, ref int i, bool cond)
        {
            int start = i, depth = 0, cases = 0;
            string first = cond ? "" : t[i].U;
            bool values = false, set = false;
            for (; i < t.Count; i++)
            {
                Tok k = t[i];
                if (k.Is("(")) depth++;
                else if (k.Is(")")) depth--;
                else if (depth == 0 && k.Is(";")) break;
                else if (k.K == 'w')
                {
                    if (k.Is("CASE")) cases++;
                    else if (k.Is("END") && cases > 0) { cases--; continue; }
                    else if (k.Is("VALUES")) values = true;
                    if (depth == 0 && i > start && Starters.Contains(k.S))
                    {
                        string prev = t[i - 1].U, next = i + 1 < t.Count ? t[i + 1].U : "";
                        bool go = !cond && (
                            (k.Is("SELECT") && (prev == "UNION" || prev == "ALL" || prev == "EXCEPT" || prev == "INTERSECT" || (first == "INSERT" && !values)))
                            || (k.Is("SET") && first == "UPDATE" && !set && (set = true))
                            || (k.Is("ALTER") && first == "ALTER" && next == "COLUMN")
                            || (k.Is("DROP") && first == "ALTER" && (next == "COLUMN" || next == "CONSTRAINT"))
                            || (k.Is("ELSE") && cases > 0));
                        if (!go) break;
                    }
                }
            }
            return t.GetRange(start, i - start);
        }
    }
}
