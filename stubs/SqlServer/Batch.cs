// Stand-in for SQL Server written for this project's tests: runs one batch's statements and holds
// the T-SQL to SQLite rewrites. Each rewrite below names the T-SQL form it handles; they cover the
// SQL that Ixretix.DataAccess, Ixretix.Workflows.Objects.Nodes and DocumentWorkflowUpgradeUtility send, not T-SQL in general.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>One batch: its variables and its output.</summary>
    public class Batch
    {
        readonly Session s;
        readonly TokenWriter w;
        public readonly Dictionary<string, object> Vars;
        readonly Dictionary<string, string> varTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte DoneToken = 0xFD;
        public bool Failed;

        public Batch(Session session, TokenWriter writer, Dictionary<string, object> vars)
        {
            s = session;
            w = writer;
            Vars = vars ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }

        SqliteConnection Conn => s.Db.Conn;

        /// <summary>The connection this batch runs on.</summary>
        public Session Session => s;

        // ---- helpers for the stored procedures (plain SQLite SQL, positional @p0.. parameters) ----

        /// <summary>Runs SQLite SQL and returns its rows.</summary>
        public ResultSet Query(string sql, params object[] args)
        {
            using (SqliteCommand c = Command(sql, args))
            using (SqliteDataReader r = c.ExecuteReader())
                return Engine.Read(r);
        }

        /// <summary>Runs SQLite SQL and returns the rows changed.</summary>
        public int Exec(string sql, params object[] args)
        {
            using (SqliteCommand c = Command(sql, args))
                return c.ExecuteNonQuery();
        }

        /// <summary>Runs T-SQL through the rewrites, without output.</summary>
        public void Tsql(string sql) => Run(Parser.Parse(Lexer.Lex(sql)), false);

        /// <summary>Sends a result set.</summary>
        public void Emit(ResultSet rs)
        {
            if (w == null) return;
            w.Result(rs);
            w.Done(DoneToken, 0x11, rs.Rows.Count);
        }

        SqliteCommand Command(string sql, object[] args)
        {
            SqliteCommand c = Conn.CreateCommand();
            c.CommandText = sql;
            for (int i = 0; i < args.Length; i++) c.Parameters.AddWithValue("@p" + i, Engine.ToSqlite(args[i]));
            return c;
        }

        // ---- statements ----

        public void Run(List<Node> nodes, bool emit = true)
        {
            foreach (Node n in nodes)
            {
                if (n.Body != null) Run(n.Body, emit);
                else if (n.Cond != null)
                {
                    var q = new List<Tok> { new Tok('w', "SELECT"), new Tok('w', "CASE"), new Tok('w', "WHEN") };
                    q.AddRange(n.Cond);
                    q.AddRange(Lexer.Lex("THEN 1 ELSE 0 END"));
                    ResultSet rs = Select(Rewrite(q));
                    if (Convert.ToInt32(rs.Rows[0][0]) == 1) Run(new List<Node> { n.Then }, emit);
                    else if (n.Else != null) Run(new List<Node> { n.Else }, emit);
                }
                else if (n.T.Count > 0) Statement(n.T, emit);
            }
        }

        void Statement(List<Tok> t, bool emit)
        {
            string first = t[0].U;
            switch (first)
            {
                case "DECLARE": Declare(t); return;
                case "SET": Set(t); return;
                case "PRINT": case "RETURN": return;
                case "USE": s.Use(t[1].S); w?.EnvChange(1, t[1].S, s.Db.Name); return;
                case "BEGIN": s.Transaction("BEGIN"); return;
                case "COMMIT": s.Transaction("COMMIT"); return;
                case "ROLLBACK": s.Transaction("ROLLBACK"); return;
                case "EXEC": case "EXECUTE": Exec(t, emit); return;
                case "CREATE": case "ALTER": case "DROP": case "TRUNCATE": Ddl(t); return;
            }
            if (first == "INSERT" && t.Count > 1 && t[1].Is("BULK"))
            {
                s.BulkTable = Lexer.Join(Rewrite(t.GetRange(2, t.FindIndex(k => k.Is("(")) - 2)));
                return;
            }
            if (first == "SELECT" && t.Count > 2 && t[1].K == 'v' && t[2].Is("="))
            {
                AssignSelect(t);
                return;
            }
            List<Tok> q = Rewrite(t);
            using (SqliteCommand c = Bind(q))
            using (SqliteDataReader r = c.ExecuteReader())
            {
                ResultSet rs = r.FieldCount > 0 ? Engine.Read(r, RowNumberNames(q)) : null;
                long changed = r.RecordsAffected;
                if (first == "INSERT") s.LastIdentity = Convert.ToInt64(Query("SELECT last_insert_rowid()").Rows[0][0]);
                s.RowCount = first == "SELECT" ? rs?.Rows.Count ?? 0 : Math.Max(0, changed);
                if (!emit || w == null) return;
                if (rs != null)
                {
                    if (s.FmtOnly) rs.Rows.Clear();
                    w.Result(rs);
                }
                if (first == "SELECT") w.Done(DoneToken, 0x11, rs.Rows.Count);
                else w.Done(DoneToken, 0x11, s.RowCount, first == "INSERT" ? (ushort)0xC3 : first == "DELETE" ? (ushort)0xC4 : (ushort)0xC5);
            }
        }

        // ROW_NUMBER() OVER (...) [AS] name is a bigint in SQL Server; SQLite does not say, so the names are kept
        static HashSet<string> RowNumberNames(List<Tok> t)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i + 3 < t.Count; i++)
            {
                if (!(t[i].Is("ROW_NUMBER") && t[i + 3].Is("OVER"))) continue;
                int e = Close(t, i + 4) + 1;
                if (e < t.Count && t[e].Is("AS")) e++;
                if (e < t.Count && t[e].Name) names.Add(t[e].S);
            }
            return names;
        }

        ResultSet Select(List<Tok> q)
        {
            using (SqliteCommand c = Bind(q))
            using (SqliteDataReader r = c.ExecuteReader())
                return Engine.Read(r);
        }

        SqliteCommand Bind(List<Tok> q)
        {
            SqliteCommand c = Conn.CreateCommand();
            c.CommandText = Lexer.Join(q);
            foreach (string v in q.Where(k => k.K == 'v').Select(k => k.S).Distinct())
            {
                if (!Vars.TryGetValue(v, out object val)) throw new SqlError(137, "Must declare the scalar variable \"" + v + "\".");
                c.Parameters.AddWithValue(v, Engine.ToSqlite(val));
            }
            return c;
        }

        object Eval(List<Tok> expr)
        {
            var q = new List<Tok> { new Tok('w', "SELECT") };
            q.AddRange(expr);
            ResultSet rs = Select(Rewrite(q));
            return rs.Rows.Count > 0 ? rs.Rows[0][0] : null;
        }

        // DECLARE @a type [= value], @b type ...
        void Declare(List<Tok> t)
        {
            foreach (List<Tok> item in SplitTop(t.GetRange(1, t.Count - 1), ","))
            {
                string name = item[0].S.ToLowerInvariant();
                int eq = item.FindIndex(k => k.Is("="));
                varTypes[name] = Lexer.Join(eq < 0 ? item.Skip(1) : item.Skip(1).Take(eq - 1));
                Vars[name] = eq < 0 ? null : Eval(item.GetRange(eq + 1, item.Count - eq - 1));
            }
        }

        // SET @v = expr; SET FMTONLY ON|OFF; other SET options are accepted and ignored.
        void Set(List<Tok> t)
        {
            if (t.Count > 2 && t[1].K == 'v' && t[2].Is("="))
                Vars[t[1].S.ToLowerInvariant()] = Eval(t.GetRange(3, t.Count - 3));
            else if (t.Count > 2 && t[1].Is("FMTONLY"))
                s.FmtOnly = t[2].Is("ON");
        }

        // SELECT @a = expr, @b = isnull(@b, '') + expr ... FROM ...: run once per row, in row order.
        void AssignSelect(List<Tok> t)
        {
            int from = IndexTop(t, 1, "FROM");
            List<List<Tok>> items = SplitTop(t.GetRange(1, (from < 0 ? t.Count : from) - 1), ",");
            var q = new List<Tok> { new Tok('w', "SELECT") };
            var names = new List<string>();
            var accumulate = new List<bool>();
            for (int i = 0; i < items.Count; i++)
            {
                List<Tok> it = items[i];
                string v = it[0].S.ToLowerInvariant();
                List<Tok> e = it.GetRange(2, it.Count - 2);
                bool acc = e.Count > 7 && (e[0].Is("isnull") || e[0].Is("coalesce")) && e[2].S.Equals(v, StringComparison.OrdinalIgnoreCase)
                    && e[4].K == 's' && e[4].S == "" && e[5].Is(")") && e[6].Is("+");
                if (acc) e = e.GetRange(7, e.Count - 7);
                if (i > 0) q.Add(new Tok('o', ","));
                q.Add(new Tok('o', "("));
                q.AddRange(e);
                q.Add(new Tok('o', ")"));
                names.Add(v);
                accumulate.Add(acc);
            }
            if (from >= 0) q.AddRange(t.GetRange(from, t.Count - from));
            ResultSet rs = Select(Rewrite(q));
            foreach (object[] row in rs.Rows)
                for (int i = 0; i < names.Count; i++)
                {
                    object val = row[i];
                    if (accumulate[i]) Vars[names[i]] = val == null ? null : Convert.ToString(Vars.TryGetValue(names[i], out object o) ? o : null, CultureInfo.InvariantCulture) + Convert.ToString(val, CultureInfo.InvariantCulture);
                    else Vars[names[i]] = val;
                }
            s.RowCount = rs.Rows.Count;
        }

        // EXEC [db..]name arg, @name = arg ...
        void Exec(List<Tok> t, bool emit)
        {
            int i = 1;
            string name = "";
            while (i < t.Count && (t[i].Name || t[i].Is("."))) name = t[i++].Is(".") ? "" : t[i - 1].S;
            var args = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            int pos = 0;
            foreach (List<Tok> a in SplitTop(t.GetRange(i, t.Count - i), ","))
            {
                if (a.Count == 0) continue;
                bool named = a.Count > 2 && a[0].K == 'v' && a[1].Is("=");
                List<Tok> e = named ? a.GetRange(2, a.Count - 2) : a;
                if (e.Count > 0 && e[e.Count - 1].Is("OUTPUT")) e = e.GetRange(0, e.Count - 1);
                args[named ? a[0].S.TrimStart('@') : "#" + pos++] = Eval(e);
            }
            Procedures.Call(this, name, args);
        }

        // ---- DDL: CREATE TABLE / INDEX, ALTER TABLE ADD / DROP COLUMN / ALTER COLUMN, DROP, TRUNCATE ----

        void Ddl(List<Tok> t)
        {
            t = Rewrite(t);
            string sql;
            if (t[0].Is("TRUNCATE")) sql = "DELETE FROM " + Lexer.Join(t.Skip(2));
            else if (t[0].Is("CREATE") && t[1].Is("TABLE"))
            {
                bool temp = t[2].K == 'b' && t[2].S.Contains('#');
                if (temp) s.Temps.Add(t[2].S);
                int open = t.FindIndex(k => k.Is("("));
                int close = Close(t, open);
                var cols = SplitTop(t.GetRange(open + 1, close - open - 1), ",")
                    .Where(c => !(c[0].Is("CONSTRAINT") || c[0].Is("PRIMARY") || c[0].Is("UNIQUE") || c[0].Is("FOREIGN") || c[0].Is("CHECK") || c[0].Is("INDEX")))
                    .Select(c => ColumnDef(c, false));
                sql = "CREATE " + (temp ? "TEMP " : "") + "TABLE " + t[2] + " (" + string.Join(", ", cols) + ")";
            }
            else if (t[0].Is("CREATE"))
            {
                int on = t.FindIndex(k => k.Is("ON"));
                int close = Close(t, on + 2);
                sql = "CREATE " + (t[1].Is("UNIQUE") ? "UNIQUE " : "") + "INDEX " + t[t.FindIndex(k => k.Is("INDEX")) + 1] + " ON " + Lexer.Join(t.GetRange(on + 1, close - on));
            }
            else if (t[0].Is("ALTER") && t[3].Is("ADD"))
            {
                foreach (List<Tok> c in SplitTop(t.GetRange(4, t.Count - 4), ","))
                    Exec("ALTER TABLE " + t[2] + " ADD COLUMN " + ColumnDef(c, true));
                return;
            }
            else if (t[0].Is("ALTER") && t[3].Is("DROP"))
            {
                foreach (List<Tok> c in SplitTop(t.GetRange(5, t.Count - 5), ","))
                    Exec("ALTER TABLE " + t[2] + " DROP COLUMN " + Lexer.Join(c));
                return;
            }
            else if (t[0].Is("ALTER") && t[3].Is("ALTER"))
            {
                AlterColumn(t[2].S, t[5].S, ColumnDef(t.GetRange(5, t.Count - 5), false));
                return;
            }
            else
            {
                if (t[0].Is("DROP") && t[2].K == 'b') s.Temps.Remove(t[2].S);
                sql = Lexer.Join(t);
            }
            Exec(sql);
        }

        static readonly Regex TextType = new Regex("char|text|sysname|xml|uniqueidentifier", RegexOptions.IgnoreCase);

        // name type[(n|max)] [IDENTITY(s,i)] [NOT NULL|NULL] [DEFAULT x] [PRIMARY KEY] [COLLATE c]
        static string ColumnDef(List<Tok> c, bool adding)
        {
            string name = c[0].ToString();
            int i = 1;
            string type = c.Count > 1 ? c[i++].S : "varchar";
            if (i < c.Count && c[i].Is("("))
            {
                int e = Close(c, i);
                type += "(" + Lexer.Join(c.GetRange(i + 1, e - i - 1)).Replace(" ", "") + ")";
                i = e + 1;
            }
            var rest = new List<string>();
            bool identity = false;
            for (; i < c.Count; i++)
            {
                Tok k = c[i];
                if (k.Is("IDENTITY")) { identity = true; if (i + 1 < c.Count && c[i + 1].Is("(")) i = Close(c, i + 1); }
                else if (k.Is("NOT") && !adding) rest.Add("NOT");
                else if (k.Is("NULL") && !adding) rest.Add("NULL");
                else if (k.Is("PRIMARY")) { rest.Add("PRIMARY KEY"); i++; }
                else if (k.Is("UNIQUE")) rest.Add("UNIQUE");
                else if (k.Is("DEFAULT"))
                {
                    int e = c[i + 1].Is("(") ? Close(c, i + 1) : i + 1;
                    rest.Add("DEFAULT (" + Lexer.Join(c.GetRange(i + 1, e - i)) + ")");
                    i = e;
                }
                else if (k.Is("COLLATE") || k.Is("CONSTRAINT")) i++;
            }
            if (identity) return name + " INTEGER PRIMARY KEY AUTOINCREMENT";
            return name + " " + type + (TextType.IsMatch(type) ? " COLLATE NOCASE" : "") + (rest.Count > 0 ? " " + string.Join(" ", rest) : "");
        }

        // SQLite has no ALTER COLUMN: the table is rebuilt with the new column definition.
        void AlterColumn(string table, string column, string newDef)
        {
            ResultSet master = Query("SELECT name, sql FROM sqlite_master WHERE type = 'table' AND name = @p0 COLLATE NOCASE", table);
            if (master.Rows.Count == 0) throw new SqlError(4902, "Cannot find the object \"" + table + "\".");
            string real = (string)master.Rows[0][0];
            bool auto = ((string)master.Rows[0][1]).IndexOf("AUTOINCREMENT", StringComparison.OrdinalIgnoreCase) >= 0;
            ResultSet cols = Query("SELECT name, type, \"notnull\", dflt_value, pk FROM pragma_table_info(@p0)", real);
            var defs = new List<string>();
            foreach (object[] r in cols.Rows)
            {
                string n = (string)r[0], type = (string)r[1];
                if (n.Equals(column, StringComparison.OrdinalIgnoreCase)) defs.Add(newDef);
                else if (Convert.ToInt32(r[4]) == 1 && auto) defs.Add("[" + n + "] INTEGER PRIMARY KEY AUTOINCREMENT");
                else defs.Add("[" + n + "] " + type + (TextType.IsMatch(type) ? " COLLATE NOCASE" : "") + (Convert.ToInt32(r[2]) == 1 ? " NOT NULL" : "") + (r[3] != null ? " DEFAULT " + r[3] : ""));
            }
            List<string> indexes = Query("SELECT sql FROM sqlite_master WHERE type = 'index' AND tbl_name = @p0 AND sql IS NOT NULL", real).Rows.Select(r => (string)r[0]).ToList();
            Exec("CREATE TABLE [" + real + "#new] (" + string.Join(", ", defs) + ")");
            Exec("INSERT INTO [" + real + "#new] SELECT * FROM [" + real + "]");
            Exec("DROP TABLE [" + real + "]");
            Exec("ALTER TABLE [" + real + "#new] RENAME TO [" + real + "]");
            foreach (string ix in indexes) Exec(ix);
        }

        // ---- the rewrites ----

        /// <summary>Rewrites one T-SQL statement's tokens into SQLite.</summary>
        public List<Tok> Rewrite(List<Tok> src)
        {
            var t = new List<Tok>();
            for (int i = 0; i < src.Count; i++)
            {
                Tok k = src[i];
                string next = i + 1 < src.Count ? src[i + 1].S : "";
                // [dbo].name, db..name, tempdb..#t: the schema and database parts are dropped
                if (k.Name && next == "." && i + 2 < src.Count && src[i + 2].Is(".")) { i += 2; continue; }
                if (k.Is(".") && next == ".") { i++; continue; }
                if (k.Name && next == "." && k.S.Equals("dbo", StringComparison.OrdinalIgnoreCase)) { i++; continue; }
                // #temp -> a per-connection temp table name
                if ((k.K == 'w' || k.K == 'b') && k.S.StartsWith("#")) { t.Add(new Tok('b', s.TempName(k.S), k.Sp)); continue; }
                // information_schema.columns / .tables, sys.indexes, sys.objects, sysobjects -> the catalogue views
                if (k.Name && next == "." && i + 2 < src.Count && (k.Is("information_schema") || k.Is("sys")))
                {
                    string v = (k.Is("sys") ? "sys_" : "information_schema_") + src[i + 2].S.ToLowerInvariant();
                    t.Add(new Tok('w', v == "sys_tables" ? "sys_objects" : v, k.Sp));
                    i += 2;
                    continue;
                }
                if (k.Is("sysobjects")) { t.Add(new Tok('w', "sys_objects", k.Sp)); continue; }
                // OBJECT_ID(N'[dbo].[x]') -> 'x' (the views use the lower-case table name as id)
                if (k.Is("OBJECT_ID") && next == "(" && i + 3 < src.Count && src[i + 2].K == 's')
                {
                    string name = Regex.Replace(src[i + 2].S, @"^.*\.", "").Trim('[', ']');
                    name = name.StartsWith("#") ? s.TempName(name) : name;
                    bool exists = Query("SELECT 1 FROM sqlite_master WHERE name = @p0 COLLATE NOCASE UNION SELECT 1 FROM sqlite_temp_master WHERE name = @p0 COLLATE NOCASE", name).Rows.Count > 0;
                    t.Add(exists ? new Tok('s', name.ToLowerInvariant(), k.Sp) : new Tok('w', "NULL", k.Sp));
                    i += 3;
                    continue;
                }
                // SCOPE_IDENTITY(), @@IDENTITY, @@ROWCOUNT, @@TRANCOUNT -> the session's values
                if (k.Is("SCOPE_IDENTITY") && next == "(") { t.Add(new Tok('n', s.LastIdentity.ToString(), k.Sp)); i += 2; continue; }
                if (k.K == 'v' && k.S.StartsWith("@@"))
                {
                    string u = k.U;
                    t.Add(u == "@@IDENTITY" ? new Tok('n', s.LastIdentity.ToString(), k.Sp) : u == "@@ROWCOUNT" ? new Tok('n', s.RowCount.ToString(), k.Sp)
                        : u == "@@TRANCOUNT" ? new Tok('n', s.InTran ? "1" : "0", k.Sp) : u == "@@SPID" ? new Tok('n', s.Id.ToString(), k.Sp)
                        : new Tok('s', "Microsoft SQL Server stand-in", k.Sp));
                    continue;
                }
                // variables are case-insensitive in T-SQL, bound lower-case here
                if (k.K == 'v') { t.Add(new Tok('v', k.S.ToLowerInvariant(), k.Sp)); continue; }
                // ISNULL(a,b) -> ifnull; LEFT(s,n)/RIGHT(s,n) -> own functions (LEFT/RIGHT are join words in SQLite)
                if (next == "(" && k.K == 'w')
                {
                    string f = k.U == "ISNULL" ? "ifnull" : k.U == "LEFT" ? "tsql_left" : k.U == "RIGHT" ? "tsql_right" : null;
                    if (f != null) { t.Add(new Tok('w', f, k.Sp)); continue; }
                }
                // !> and !<
                if (k.Is("!>")) { t.Add(new Tok('o', "<=", k.Sp)); continue; }
                if (k.Is("!<")) { t.Add(new Tok('o', ">=", k.Sp)); continue; }
                // (MAX) in types -> (-1)
                if (k.Is("MAX") && t.Count > 0 && t[t.Count - 1].Is("(") && next == ")") { t.Add(new Tok('n', "-1", false)); continue; }
                // WITH (NOLOCK) table hints
                if (k.Is("WITH") && next == "(" && i + 3 < src.Count && (src[i + 2].Is("NOLOCK") || src[i + 2].Is("ROWLOCK")) && src[i + 3].Is(")")) { i += 3; continue; }
                t.Add(k);
            }
            StringPlus(t);
            Dates(t);
            OrderByOutputNames(t);
            Top(t);
            OutputInserted(t);
            OuterApply(t);
            if (t.Count > 1 && t[0].Is("INSERT") && !t[1].Is("INTO")) t.Insert(1, new Tok('w', "INTO"));
            if (t.Count > 1 && t[0].Is("DELETE") && !t[1].Is("FROM")) t.Insert(1, new Tok('w', "FROM"));
            if (t.Count > 3 && t[0].Is("INSERT") && t[3].Is("VALUES")) InsertColumns(t);
            return t;
        }

        // 'a' + x + 'b': a + chain with a string operand is string concatenation (||).
        void StringPlus(List<Tok> t)
        {
            var depth = new int[t.Count];
            for (int i = 0, d = 0; i < t.Count; i++) { if (t[i].Is(")")) d--; depth[i] = d; if (t[i].Is("(")) d++; }
            for (int i = 0; i < t.Count; i++)
            {
                if (!t[i].Is("+")) continue;
                int l = i, r = i;
                while (l > 0 && !(depth[l - 1] < depth[i] || depth[l - 1] == depth[i] && Boundary(t[l - 1]))) l--;
                while (r < t.Count - 1 && !(depth[r + 1] < depth[i] || depth[r + 1] == depth[i] && Boundary(t[r + 1]))) r++;
                bool str = false;
                for (int j = l; j <= r && !str; j++)
                {
                    if (depth[j] != depth[i]) continue;
                    Tok k = t[j];
                    if (k.K == 's') str = true;
                    else if (k.K == 'v') str = varTypes.TryGetValue(k.S, out string ty) ? TextType.IsMatch(ty) : Vars.TryGetValue(k.S, out object v) && v is string;
                    else if (k.K == 'w' && j + 1 < t.Count && t[j + 1].Is("("))
                    {
                        int e = Close(t, j + 1);
                        var inner = t.GetRange(j + 1, e - j);
                        string f = k.U;
                        str = f == "TSQL_LEFT" || f == "TSQL_RIGHT" || f == "SUBSTRING" || f == "LTRIM" || f == "RTRIM" || f == "UPPER" || f == "LOWER" || f == "REPLACE"
                            || (f == "CAST" || f == "CONVERT") && inner.Any(x => x.K == 'w' && TextType.IsMatch(x.S))
                            || (f == "IFNULL" || f == "COALESCE") && inner.Any(x => x.K == 's');
                    }
                }
                if (!str) continue;
                for (int j = l; j <= r; j++) if (depth[j] == depth[i] && t[j].Is("+")) t[j] = new Tok('o', "||", t[j].Sp);
            }
        }

        static readonly HashSet<string> Bounds = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { ",", "=", "<", ">", "<=", ">=", "<>", "!=", ";", "SELECT", "FROM", "WHERE", "AND", "OR", "AS", "ON", "THEN", "ELSE", "WHEN", "CASE", "END", "NOT", "IN", "LIKE", "BETWEEN", "IS", "SET", "VALUES", "ORDER", "GROUP", "BY", "HAVING", "JOIN", "UNION", "INTO", "RETURNING", "LIMIT" };

        static bool Boundary(Tok k) => (k.K == 'w' || k.K == 'o') && Bounds.Contains(k.S);

        // Dates are stored as 'yyyy-MM-dd HH:mm:ss.fff' text. SQL Server converts a string compared with or
        // written to a datetime column; here the string (literal or parameter) next to such a column is
        // converted: col = x, col <op> x, col BETWEEN x AND y, SET col = x, INSERT (col...) VALUES (x...).
        // Field{N} names are unique to one field, so a date column is known by its name alone.
        void Dates(List<Tok> t)
        {
            var cols = new HashSet<string>(Query("SELECT DISTINCT p.name FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table' "
                + "AND (lower(p.type) LIKE '%date%' OR lower(p.type) LIKE '%time%')").Rows.Select(r => (string)r[0]), StringComparer.OrdinalIgnoreCase);
            if (cols.Count == 0) return;
            for (int i = 0; i + 2 < t.Count; i++)
            {
                if (!t[i].Name || !cols.Contains(t[i].S) || t[i + 1].Is(".")) continue;
                Tok op = t[i + 1];
                if (op.Is("=") || op.Is("<>") || op.Is("!=") || op.Is("<") || op.Is(">") || op.Is("<=") || op.Is(">=")) Date(t, i + 2);
                else if (op.Is("BETWEEN") && i + 4 < t.Count) { Date(t, i + 2); Date(t, i + 4); }
            }
            int values = t.FindIndex(k => k.Is("VALUES"));
            if (t[0].Is("INSERT") && values > 0 && t[values - 1].Is(")"))
            {
                int open = t.FindIndex(k => k.Is("("));
                List<List<Tok>> names = SplitTop(t.GetRange(open + 1, values - 2 - open), ",");
                int pos = values + 2;
                for (int c = 0; c < names.Count && pos < t.Count; c++)
                {
                    if (names[c].Count == 1 && cols.Contains(names[c][0].S)) Date(t, pos);
                    while (pos < t.Count && !t[pos].Is(",") && !t[pos].Is(")")) pos++;
                    pos++;
                }
            }
        }

        void Date(List<Tok> t, int i)
        {
            var inv = CultureInfo.InvariantCulture;
            if (t[i].K == 's' && DateTime.TryParse(t[i].S, inv, DateTimeStyles.None, out DateTime d)) t[i] = new Tok('s', Engine.Canon(d), t[i].Sp);
            else if (t[i].K == 'v' && Vars.TryGetValue(t[i].S, out object v) && v is string sv && DateTime.TryParse(sv, inv, DateTimeStyles.None, out d)) Vars[t[i].S] = d;
        }

        // ORDER BY name: SQL Server takes a select-list column of that name first (cp.[IID] for IID); SQLite
        // calls it ambiguous when a join has two, so the name becomes that column
        static void OrderByOutputNames(List<Tok> t)
        {
            int order = IndexTop(t, 0, "ORDER"), from = IndexTop(t, 0, "FROM");
            if (order < 0 || from < 0 || !t[0].Is("SELECT")) return;
            List<List<Tok>> items = SplitTop(t.GetRange(1, from - 1), ",");
            for (int i = order + 2; i < t.Count; i++)
            {
                if (!t[i].Name || t[i - 1].Is(".") || i + 1 < t.Count && t[i + 1].Is(".")) continue;
                List<Tok> item = items.FirstOrDefault(x => x.Count == 3 && x[1].Is(".") && x[2].S.Equals(t[i].S, StringComparison.OrdinalIgnoreCase));
                if (item == null) continue;
                t.RemoveAt(i);
                t.InsertRange(i, item.Select(k => new Tok(k.K, k.S, false)));
                t[i].Sp = true;
                i += 2;
            }
        }

        // SELECT [DISTINCT] TOP n|(n) ... -> SELECT [DISTINCT] ... LIMIT n, at the end of that SELECT
        static void Top(List<Tok> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (!t[i].Is("TOP") || i == 0 || !(t[i - 1].Is("SELECT") || t[i - 1].Is("DISTINCT"))) continue;
                int len = t[i + 1].Is("(") ? 4 : 2;
                string n = t[i + (len == 4 ? 2 : 1)].S;
                t.RemoveRange(i, len);
                int d = 0, j = i;
                for (; j < t.Count; j++)
                {
                    if (t[j].Is("(")) d++;
                    else if (t[j].Is(")")) { if (d == 0) break; d--; }
                    else if (d == 0 && (t[j].Is("UNION") || t[j].Is(";"))) break;
                }
                t.InsertRange(j, new[] { new Tok('w', "LIMIT"), new Tok('n', n) });
            }
        }

        // INSERT ... OUTPUT INSERTED.a, INSERTED.b VALUES/SELECT ... and UPDATE ... OUTPUT INSERTED.x WHERE ... -> ... RETURNING a, b
        static void OutputInserted(List<Tok> t)
        {
            int o = t.FindIndex(k => k.Is("OUTPUT"));
            if (o < 0 || o + 1 >= t.Count || !(t[o + 1].Is("INSERTED") || t[o + 1].Is("DELETED"))) return;
            int e = o + 1;
            while (e < t.Count && !(t[e].Is("VALUES") || t[e].Is("WHERE") || t[e].Is("FROM") || t[e].Is("SELECT") || t[e].Is("DEFAULT"))) e++;
            List<Tok> items = t.GetRange(o + 1, e - o - 1).Where((k, i) => !(k.Is("INSERTED") || k.Is("DELETED")) && !k.Is(".")).ToList();
            t.RemoveRange(o, e - o);
            int end = t.Count;
            while (end > 0 && t[end - 1].Is(";")) end--;
            t.Insert(end, new Tok('w', "RETURNING"));
            t.InsertRange(end + 1, items);
        }

        // OUTER APPLY (SELECT [TOP 1] c1, c2 FROM rest) alias -> each alias.cN becomes (SELECT cN FROM rest)
        static void OuterApply(List<Tok> t)
        {
            int o = t.FindIndex(k => k.Is("OUTER"));
            if (o < 0 || !t[o + 1].Is("APPLY")) return;
            int close = Close(t, o + 2);
            string alias = t[close + 1].S;
            List<Tok> inner = t.GetRange(o + 3, close - o - 3);
            t.RemoveRange(o, close + 2 - o);
            int from = IndexTop(inner, 1, "FROM");
            List<Tok> rest = inner.GetRange(from, inner.Count - from);
            List<List<Tok>> items = SplitTop(inner.GetRange(1, from - 1), ",");
            for (int i = 0; i + 2 < t.Count; i++)
            {
                if (!(t[i].Name && t[i].S.Equals(alias, StringComparison.OrdinalIgnoreCase) && t[i + 1].Is("."))) continue;
                string col = t[i + 2].S;
                List<Tok> item = items.FirstOrDefault(x => x[x.Count - 1].S.Equals(col, StringComparison.OrdinalIgnoreCase)) ?? items[0];
                var sub = new List<Tok> { new Tok('o', "(", t[i].Sp), new Tok('w', "SELECT") };
                sub.AddRange(item.Count > 2 && item[item.Count - 2].Is("AS") ? item.Take(item.Count - 2) : item);
                sub.AddRange(rest);
                sub.Add(new Tok('o', ")"));
                t.RemoveRange(i, 3);
                t.InsertRange(i, sub);
                i += sub.Count - 1;
            }
        }

        // INSERT INTO t VALUES (...) with fewer values than columns: SQL Server skips the identity column
        void InsertColumns(List<Tok> t)
        {
            string table = t[2].S;
            ResultSet cols = Query("SELECT name, pk FROM pragma_table_info(@p0)", table);
            ResultSet sql = Query("SELECT sql FROM sqlite_master WHERE name = @p0 COLLATE NOCASE", table);
            if (sql.Rows.Count == 0 || ((string)sql.Rows[0][0]).IndexOf("AUTOINCREMENT", StringComparison.OrdinalIgnoreCase) < 0) return;
            var names = cols.Rows.Where(r => Convert.ToInt32(r[1]) == 0).Select(r => "[" + r[0] + "]");
            t.InsertRange(3, Lexer.Lex("(" + string.Join(", ", names) + ")"));
        }

        // ---- token helpers ----

        static int Close(List<Tok> t, int open)
        {
            int d = 0;
            for (int i = open; i < t.Count; i++)
            {
                if (t[i].Is("(")) d++;
                else if (t[i].Is(")") && --d == 0) return i;
            }
            return t.Count - 1;
        }

        static int IndexTop(List<Tok> t, int from, string word)
        {
            int d = 0;
            for (int i = from; i < t.Count; i++)
            {
                if (t[i].Is("(")) d++;
                else if (t[i].Is(")")) d--;
                else if (d == 0 && t[i].Is(word)) return i;
            }
            return -1;
        }

        static List<List<Tok>> SplitTop(List<Tok> t, string sep)
        {
            var r = new List<List<Tok>> { new List<Tok>() };
            int d = 0;
            foreach (Tok k in t)
            {
                if (k.Is("(")) d++;
                else if (k.Is(")")) d--;
                if (d == 0 && k.Is(sep)) r.Add(new List<Tok>());
                else r[r.Count - 1].Add(k);
            }
            return r;
        }
    }
}
