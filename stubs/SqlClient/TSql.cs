// Stand-in for System.Data.SqlClient over SQLite (Mono.Data.Sqlite): runs a T-SQL batch statement by statement, rewriting what SQLite lacks.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Mono.Data.Sqlite;

namespace System.Data.SqlClient
{
    /// <summary>Variables, if/else, begin...end and transactions run here; every other statement goes to SQLite rewritten.</summary>
    internal static class TSql
    {
        internal sealed class ResultSet
        {
            public string[] Names;
            public readonly List<object[]> Rows = new List<object[]>();
        }

        internal sealed class Outcome
        {
            public ResultSet First;
            public int RowsAffected = -1;
        }

        private const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly Dictionary<string, string> IdentityColumns = new Dictionary<string, string>();

        internal static Outcome Run(SqlCommand command)
        {
            var c = command.Connection;
            if (c == null || c.Db == null)
                throw new InvalidOperationException("The command requires an open connection.");
            var x = new Ctx { C = c, Cmd = command };
            Exec(x, new Parser(Lex(command.CommandText ?? "")).Batch());
            return x.Out;
        }

        internal static void Raw(SqlConnection c, string sql)
        {
            using (var cmd = c.Db.CreateCommand())
            {
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        internal static void BeginTran(SqlConnection c)
        {
            if (c.TranCount == 0)
                Raw(c, "BEGIN IMMEDIATE");
            c.TranCount++;
        }

        internal static void CommitTran(SqlConnection c, bool all)
        {
            if (c.TranCount == 0)
                throw new InvalidOperationException("The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            if (all) c.TranCount = 1;
            if (--c.TranCount == 0)
                Raw(c, "COMMIT");
        }

        internal static void RollbackTran(SqlConnection c)
        {
            if (c.TranCount == 0)
                throw new InvalidOperationException("The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            c.TranCount = 0;
            Raw(c, "ROLLBACK");
        }

        #region Tokens

        private enum K { Word, Var, SysVar, Str, Num, Name, Punct, Raw }

        private sealed class Tok
        {
            public K Kind;
            public string Text;
            public string Low;
        }

        private static Tok RawTok(string text)
        {
            return new Tok { Kind = K.Raw, Text = text, Low = text };
        }

        private static List<Tok> Lex(string s)
        {
            var list = new List<Tok>();
            int i = 0, n = s.Length;
            while (i < n)
            {
                char ch = s[i];
                if (char.IsWhiteSpace(ch)) { i++; continue; }
                if (ch == '-' && i + 1 < n && s[i + 1] == '-') { while (i < n && s[i] != '\n') i++; continue; }
                if (ch == '/' && i + 1 < n && s[i + 1] == '*') { int e = s.IndexOf("*/", i + 2, StringComparison.Ordinal); i = e < 0 ? n : e + 2; continue; }
                if ((ch == 'N' || ch == 'n') && i + 1 < n && s[i + 1] == '\'') { i++; ch = '\''; }
                int start = i;
                K kind;
                string low = null;
                if (ch == '\'')
                {
                    for (i++; i < n; i++)
                        if (s[i] == '\'') { if (i + 1 < n && s[i + 1] == '\'') i++; else break; }
                    i++;
                    kind = K.Str;
                }
                else if (ch == '[' || ch == '"')
                {
                    int e = s.IndexOf(ch == '[' ? ']' : '"', i + 1);
                    i = e < 0 ? n : e + 1;
                    kind = K.Name;
                    low = s.Substring(start + 1, Math.Max(0, i - start - 2)).ToLowerInvariant();
                }
                else if (ch == '@')
                {
                    kind = i + 1 < n && s[i + 1] == '@' ? K.SysVar : K.Var;
                    i += kind == K.SysVar ? 2 : 1;
                    while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '#' || s[i] == '$')) i++;
                }
                else if (char.IsDigit(ch) || ch == '.' && i + 1 < n && char.IsDigit(s[i + 1]))
                {
                    while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '.')) i++;
                    kind = K.Num;
                }
                else if (char.IsLetter(ch) || ch == '_' || ch == '#')
                {
                    while (i < n && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '#' || s[i] == '$')) i++;
                    kind = K.Word;
                }
                else
                {
                    i += i + 1 < n && Array.IndexOf(new[] { "<=", ">=", "<>", "!=", "||", "==", "!<", "!>" }, s.Substring(i, 2)) >= 0 ? 2 : 1;
                    kind = K.Punct;
                }
                var text = s.Substring(start, Math.Min(i, n) - start);
                list.Add(new Tok { Kind = kind, Text = text, Low = low ?? text.ToLowerInvariant() });
            }
            return list;
        }

        private static bool IsW(Tok t, string word)
        {
            return t.Kind == K.Word && t.Low == word;
        }

        private static int Match(List<Tok> t, int open)
        {
            int depth = 0;
            for (int i = open; i < t.Count; i++)
            {
                if (t[i].Text == "(") depth++;
                else if (t[i].Text == ")" && --depth == 0) return i;
            }
            throw new InvalidOperationException("Incorrect syntax: missing ')'.");
        }

        /// <summary>Start and end (exclusive) of each comma-separated part of t[from..to) outside parentheses.</summary>
        private static List<int[]> SplitCommas(List<Tok> t, int from, int to)
        {
            var parts = new List<int[]>();
            int depth = 0, start = from;
            for (int i = from; i < to; i++)
            {
                if (t[i].Text == "(") depth++;
                else if (t[i].Text == ")") depth--;
                else if (t[i].Text == "," && depth == 0) { parts.Add(new[] { start, i }); start = i + 1; }
            }
            if (to > start) parts.Add(new[] { start, to });
            return parts;
        }

        private static int IndexOfWord(List<Tok> t, string word, int from)
        {
            int depth = 0;
            for (int i = from; i < t.Count; i++)
            {
                if (t[i].Text == "(") depth++;
                else if (t[i].Text == ")") depth--;
                else if (depth == 0 && IsW(t[i], word)) return i;
            }
            return t.Count;
        }

        #endregion

        #region Parser

        private abstract class Node { }
        private sealed class Stmt : Node { public List<Tok> T; }
        private sealed class Block : Node { public readonly List<Node> Items = new List<Node>(); }
        private sealed class If : Node { public List<Tok> Cond; public Node Then, Else; }
        private sealed class Declare : Node { public List<Tok> T; }
        private sealed class SetVar : Node { public string Name; public List<Tok> Expr; }
        private sealed class Tran : Node { public string Op; }
        private sealed class Nop : Node { }

        private sealed class Parser
        {
            private static readonly HashSet<string> Starters = new HashSet<string>
            {
                "select", "insert", "update", "delete", "declare", "set", "if", "begin", "commit", "rollback",
                "end", "else", "while", "return", "create", "drop", "alter", "truncate", "exec", "execute", "print"
            };

            private readonly List<Tok> _t;
            private int _p;

            public Parser(List<Tok> t)
            {
                _t = t;
            }

            private bool At(params string[] words)
            {
                return _p < _t.Count && _t[_p].Kind == K.Word && Array.IndexOf(words, _t[_p].Low) >= 0;
            }

            private void SkipSemicolons()
            {
                while (_p < _t.Count && _t[_p].Text == ";") _p++;
            }

            public Block Batch()
            {
                var b = new Block();
                for (SkipSemicolons(); _p < _t.Count; SkipSemicolons())
                    b.Items.Add(Statement());
                return b;
            }

            private Node Statement()
            {
                SkipSemicolons();
                if (_p >= _t.Count || At("end", "else"))
                    throw new InvalidOperationException("Incorrect syntax near '" + (_p < _t.Count ? _t[_p].Text : "end of batch") + "'.");
                if (At("begin"))
                {
                    _p++;
                    if (At("tran", "transaction")) { _p++; return new Tran { Op = "begin" }; }
                    var b = new Block();
                    for (SkipSemicolons(); !At("end"); SkipSemicolons())
                        b.Items.Add(Statement());
                    _p++;
                    return b;
                }
                if (At("commit", "rollback"))
                {
                    var op = _t[_p++].Low;
                    if (At("tran", "transaction", "work")) _p++;
                    return new Tran { Op = op };
                }
                if (At("if"))
                {
                    _p++;
                    var node = new If { Cond = Collect(null) };
                    node.Then = Statement();
                    if (At("else")) { _p++; node.Else = Statement(); }
                    return node;
                }
                if (At("declare"))
                {
                    _p++;
                    return new Declare { T = Collect(null) };
                }
                if (At("set"))
                {
                    _p++;
                    if (_p + 1 < _t.Count && _t[_p].Kind == K.Var && _t[_p + 1].Text == "=")
                    {
                        var name = _t[_p].Low;
                        _p += 2;
                        return new SetVar { Name = name, Expr = Collect(null) };
                    }
                    // Every other SET is dropped. After set nocount on, ExecuteNonQuery still
                    // returns row counts, where SqlClient gives -1. Set identity_insert and set
                    // xact_abort change nothing.
                    Collect(null); // set nocount on and the like
                    return new Nop();
                }
                var first = _t[_p++];
                var list = new List<Tok> { first };
                list.AddRange(Collect(first.Low));
                return new Stmt { T = list };
            }

            /// <summary>Tokens up to a ';' (consumed) or the first word of the next statement.</summary>
            private List<Tok> Collect(string kind)
            {
                var list = new List<Tok>();
                int depth = 0, cases = 0;
                bool ddl = kind == "create" || kind == "drop" || kind == "alter";
                bool partSeen = false; // insert: values or select seen; update: set seen
                for (; _p < _t.Count; _p++)
                {
                    var t = _t[_p];
                    if (t.Text == "(") depth++;
                    else if (t.Text == ")") depth--;
                    else if (t.Text == ";" && depth == 0) { _p++; break; }
                    else if (t.Kind == K.Word && depth == 0 && !ddl)
                    {
                        if (t.Low == "case") cases++;
                        else if (t.Low == "end" && cases > 0) cases--;
                        else if (t.Low == "values" && kind == "insert") partSeen = true;
                        else if (cases == 0 && Starters.Contains(t.Low))
                        {
                            bool afterSetOp = list.Count > 0 && list[list.Count - 1].Kind == K.Word &&
                                              Array.IndexOf(new[] { "union", "all", "except", "intersect" }, list[list.Count - 1].Low) >= 0;
                            bool part = t.Low == "select" && (afterSetOp || kind == "insert" && !partSeen)
                                        || t.Low == "set" && kind == "update" && !partSeen;
                            if (!part) break;
                            partSeen = true;
                        }
                    }
                    list.Add(t);
                }
                return list;
            }
        }

        #endregion

        #region Execution

        private sealed class Ctx
        {
            public SqlConnection C;
            public SqlCommand Cmd;
            public readonly Dictionary<string, object> Vars = new Dictionary<string, object>();
            public readonly Dictionary<string, string> Types = new Dictionary<string, string>();
            public int RowCount;
            public readonly Outcome Out = new Outcome();
        }

        private static void Exec(Ctx x, Node node)
        {
            if (node is Block b)
                foreach (var item in b.Items) Exec(x, item);
            else if (node is If f)
            {
                if (Cond(x, f.Cond)) Exec(x, f.Then);
                else if (f.Else != null) Exec(x, f.Else);
            }
            else if (node is Declare d)
                foreach (var part in SplitCommas(d.T, 0, d.T.Count))
                {
                    int s = part[0], e = part[1], p = s + 1;
                    if (p < e && IsW(d.T[p], "as")) p++;
                    int eq = p;
                    while (eq < e && d.T[eq].Text != "=") eq++;
                    var type = new StringBuilder();
                    for (int i = p; i < eq; i++) type.Append(d.T[i].Low);
                    x.Types[d.T[s].Low] = type.ToString();
                    x.Vars[d.T[s].Low] = eq < e ? FromSqlite(Eval(x, d.T.GetRange(eq + 1, e - eq - 1)), type.ToString(), false) : DBNull.Value;
                }
            else if (node is SetVar sv)
            {
                x.Vars[sv.Name] = FromSqlite(Eval(x, sv.Expr), TypeOf(x, sv.Name), false);
                x.RowCount = 1;
            }
            else if (node is Tran t)
            {
                if (t.Op == "begin") BeginTran(x.C);
                else if (t.Op == "commit") CommitTran(x.C, false);
                else RollbackTran(x.C);
                x.RowCount = 0;
            }
            else if (node is Stmt st)
                ExecStatement(x, new List<Tok>(st.T));
        }

        private static string TypeOf(Ctx x, string name)
        {
            string type;
            if (!x.Types.TryGetValue(name, out type))
                throw new InvalidOperationException("Must declare the scalar variable \"" + name + "\".");
            return type;
        }

        private static void ExecStatement(Ctx x, List<Tok> t)
        {
            var kind = t[0].Kind == K.Word ? t[0].Low : "";
            if (kind == "select" && t.Count > 2 && t[1].Kind == K.Var && t[2].Text == "=")
            {
                SelectAssign(x, t);
                return;
            }
            if (kind == "select" && IndexOfWord(t, "from", 1) == t.Count && SplitCommas(t, 1, t.Count).TrueForAll(p => p[1] - p[0] == 1 && (t[p[0]].Kind == K.Var || t[p[0]].Kind == K.SysVar)))
            {
                // select @v, @@identity...: the values keep their types
                var parts = SplitCommas(t, 1, t.Count);
                var set = new ResultSet { Names = new string[parts.Count] };
                var row = new object[parts.Count];
                for (int i = 0; i < parts.Count; i++)
                {
                    set.Names[i] = "";
                    row[i] = Lookup(x, t[parts[i][0]]) ?? DBNull.Value;
                }
                set.Rows.Add(row);
                AddResult(x, set);
                return;
            }

            Rewrite(t);
            string idColumn = null, table = null;
            if (kind == "insert")
                FillIdentity(x, t, out idColumn, out table);
            var names = new HashSet<string>();
            var sql = Emit(t, names);
            if (kind == "select")
            {
                AddResult(x, Query(x, sql, names, CountColumns(t)));
                return;
            }

            int n;
            using (var cmd = Command(x, sql, names))
                n = Run(sql, () => cmd.ExecuteNonQuery());
            if (kind == "insert" || kind == "update" || kind == "delete")
            {
                x.RowCount = n;
                x.Out.RowsAffected = Math.Max(0, x.Out.RowsAffected) + n;
            }
            else
                x.RowCount = 0;
            if (kind == "insert")
                x.C.LastIdentity = idColumn == null ? (object)DBNull.Value
                    : Convert.ToDecimal(Query(x, "select [" + idColumn + "] from [" + table + "] where rowid = last_insert_rowid()", new HashSet<string>(), null).Rows[0][0]);
        }

        private static void AddResult(Ctx x, ResultSet set)
        {
            // Later result sets only update @@rowcount and are then dropped. A reader therefore
            // sees only the first set, unlike SqlClient, whose NextResult moves on to later ones.
            if (x.Out.First == null) x.Out.First = set;
            x.RowCount = set.Rows.Count;
        }

        /// <summary>select @a = expr, @b = expr from ...: each row assigns in turn, so the last row wins; no row leaves them.</summary>
        private static void SelectAssign(Ctx x, List<Tok> t)
        {
            int from = IndexOfWord(t, "from", 1);
            var targets = new List<string>();
            var q = new List<Tok> { t[0] };
            foreach (var part in SplitCommas(t, 1, from))
            {
                if (part[1] - part[0] < 3 || t[part[0]].Kind != K.Var || t[part[0] + 1].Text != "=")
                    throw new InvalidOperationException("A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
                targets.Add(t[part[0]].Low);
                if (q.Count > 1) q.Add(RawTok(","));
                q.AddRange(t.GetRange(part[0] + 2, part[1] - part[0] - 2));
            }
            q.AddRange(t.GetRange(from, t.Count - from));
            Rewrite(q);
            var names = new HashSet<string>();
            var sql = Emit(q, names);
            var set = Query(x, sql, names, null);
            foreach (var row in set.Rows)
                for (int i = 0; i < targets.Count; i++)
                    x.Vars[targets[i]] = FromSqlite(row[i], TypeOf(x, targets[i]), false);
            x.RowCount = set.Rows.Count;
        }

        private static object Eval(Ctx x, List<Tok> expr)
        {
            if (expr.Count == 1 && (expr[0].Kind == K.Var || expr[0].Kind == K.SysVar))
                return Lookup(x, expr[0]) ?? DBNull.Value;
            var t = new List<Tok>(expr);
            Rewrite(t);
            var names = new HashSet<string>();
            var sql = "select " + Emit(t, names);
            return Query(x, sql, names, null).Rows[0][0];
        }

        private static bool Cond(Ctx x, List<Tok> cond)
        {
            var t = new List<Tok>(cond);
            Rewrite(t);
            var names = new HashSet<string>();
            var sql = "select case when " + Emit(t, names) + " then 1 else 0 end";
            return Convert.ToInt64(Query(x, sql, names, null).Rows[0][0]) == 1;
        }

        /// <summary>Value of a variable, @@ function or command parameter, as .NET holds it.</summary>
        private static object Lookup(Ctx x, Tok t)
        {
            var name = t.Kind == K.SysVar ? t.Low : t.Low.StartsWith("@__") ? "@@" + t.Low.Substring(3) : t.Low;
            switch (name)
            {
                case "@@rowcount": return x.RowCount;
                case "@@identity": return x.C.LastIdentity;
            }
            // Only @@rowcount and @@identity exist here. Others that SQL Server answers, such as
            // @@trancount or @@error, throw instead.
            if (name.StartsWith("@@"))
                throw new NotSupportedException(name + " is not supported by the SQLite stand-in.");
            object value;
            if (x.Vars.TryGetValue(name, out value))
                return value;
            var p = x.Cmd.Parameters.Find(name);
            if (p == null)
                throw new InvalidOperationException("Must declare the scalar variable \"" + name + "\".");
            if (p.Value == null)
                throw new InvalidOperationException("The parameterized query expects the parameter '" + p.ParameterName + "', which was not supplied.");
            return p.Value;
        }

        private static SqliteCommand Command(Ctx x, string sql, HashSet<string> names)
        {
            var cmd = x.C.Db.CreateCommand();
            cmd.CommandText = sql;
            foreach (var name in names)
            {
                var p = x.Vars.ContainsKey(name) ? null : x.Cmd.Parameters.Find(name);
                cmd.Parameters.Add(new SqliteParameter(name, ToSqlite(Lookup(x, new Tok { Kind = K.Var, Low = name }), p != null && p.HasType ? p.SqlDbType : (SqlDbType?)null)));
            }
            return cmd;
        }

        private static T Run<T>(string sql, Func<T> run)
        {
            try
            {
                return run();
            }
            catch (SqliteException ex)
            {
                // SQLite errors come out as InvalidOperationException carrying the rewritten SQL,
                // not as SqlException, so code catching SqlException does not see them.
                throw new InvalidOperationException(ex.Message.Replace("\n", " ") + " [SQLite: " + sql + "]", ex);
            }
        }

        private static ResultSet Query(Ctx x, string sql, HashSet<string> names, bool[] counts)
        {
            using (var cmd = Command(x, sql, names))
                return Run(sql, () =>
                {
                    using (var r = cmd.ExecuteReader())
                    {
                        var set = new ResultSet { Names = new string[r.FieldCount] };
                        for (int i = 0; i < set.Names.Length; i++)
                            set.Names[i] = r.GetName(i);
                        while (r.Read())
                        {
                            var row = new object[set.Names.Length];
                            for (int i = 0; i < row.Length; i++)
                                row[i] = FromSqlite(r.GetValue(i), r.GetDataTypeName(i), counts != null && i < counts.Length && counts[i]);
                            set.Rows.Add(row);
                        }
                        return set;
                    }
                });
        }

        /// <summary>For each item of the outer select list, whether it is a count(...); null when the list has a *.</summary>
        private static bool[] CountColumns(List<Tok> t)
        {
            int start = 1;
            while (start < t.Count && (IsW(t[start], "distinct") || IsW(t[start], "all"))) start++;
            var parts = SplitCommas(t, start, IndexOfWord(t, "from", start));
            var counts = new bool[parts.Count];
            for (int i = 0; i < parts.Count; i++)
            {
                int s = parts[i][0], e = parts[i][1];
                if (t[e - 1].Text == "*" && (e - s == 1 || t[e - 2].Text == "."))
                    return null;
                counts[i] = IsW(t[s], "count") && s + 1 < e && t[s + 1].Text == "(";
            }
            return counts;
        }

        #endregion

        #region Rewrites

        private static readonly HashSet<string> Hints = new HashSet<string>
        {
            "nolock", "readuncommitted", "readcommitted", "repeatableread", "serializable", "holdlock", "updlock",
            "rowlock", "paglock", "tablock", "tablockx", "xlock", "nowait", "readpast"
        };

        /// <summary>Drops table hints and turns top N into limit N.</summary>
        private static void Rewrite(List<Tok> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].Text != "(" || i + 1 >= t.Count || t[i + 1].Kind != K.Word || !Hints.Contains(t[i + 1].Low))
                    continue;
                int close = Match(t, i);
                bool onlyHints = true;
                for (int j = i + 1; j < close; j++)
                    onlyHints &= t[j].Text == "," || t[j].Kind == K.Word && Hints.Contains(t[j].Low);
                if (!onlyHints) continue;
                int from = i > 0 && IsW(t[i - 1], "with") ? i - 1 : i;
                t.RemoveRange(from, close - from + 1);
                i = from - 1;
            }

            for (int i = 1; i < t.Count - 1; i++)
            {
                if (!IsW(t[i], "top") || !(IsW(t[i - 1], "select") || IsW(t[i - 1], "distinct") && i > 1 && IsW(t[i - 2], "select")))
                    continue;
                int end = t[i + 1].Text == "(" ? Match(t, i + 1) : i + 1;
                var limit = t.GetRange(i + 1, end - i);
                limit.Insert(0, RawTok("limit"));
                t.RemoveRange(i, end - i + 1);
                int depth = 0, j = i;
                for (; j < t.Count; j++)
                {
                    if (t[j].Text == "(") depth++;
                    else if (t[j].Text == ")" && depth-- == 0) break;
                }
                t.InsertRange(j, limit);
            }
        }

        /// <summary>insert into T (cols) values (...) without T's identity column: the column gets max + 1.</summary>
        private static void FillIdentity(Ctx x, List<Tok> t, out string column, out string table)
        {
            int p = t.Count > 1 && IsW(t[1], "into") ? 2 : 1;
            column = null;
            table = p < t.Count ? t[p].Low : null;
            if (table == null || t[p].Kind != K.Word && t[p].Kind != K.Name) return;
            column = IdentityColumn(x.C, table);
            if (column == null || p + 1 >= t.Count || t[p + 1].Text != "(") return;
            int close = Match(t, p + 1);
            for (int i = p + 2; i < close; i++)
                if (t[i].Low == column) return;
            // Only the values form gets an identity value; insert ... select leaves the column
            // without one.
            if (close + 2 < t.Count && IsW(t[close + 1], "values") && t[close + 2].Text == "(")
            {
                // The new value is max + 1, or 1 on an empty table, whatever seed and increment
                // the column declares. For example, after rows 1 to 5 and a delete of row 5, the
                // next insert gets 5 again, where a SQL Server identity would go on to 6.
                t.Insert(close + 3, RawTok("(select ifnull(max([" + column + "]), 0) + 1 from [" + table + "]),"));
                t.Insert(p + 2, RawTok("[" + column + "],"));
            }
        }

        private static string IdentityColumn(SqlConnection c, string table)
        {
            var key = c.DataSource + "|" + table;
            lock (IdentityColumns)
            {
                string column;
                if (IdentityColumns.TryGetValue(key, out column))
                    return column;
                using (var cmd = c.Db.CreateCommand())
                {
                    cmd.CommandText = "pragma table_info([" + table + "])";
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            if (column == null && Convert.ToString(r["type"], Inv).ToLowerInvariant().Contains("identity"))
                                column = Convert.ToString(r["name"], Inv).ToLowerInvariant();
                }
                IdentityColumns[key] = column;
                return column;
            }
        }

        private static readonly Dictionary<string, string> DateParts = new Dictionary<string, string>
        {
            { "year", "1 years" }, { "yy", "1 years" }, { "yyyy", "1 years" }, { "quarter", "3 months" }, { "qq", "3 months" }, { "q", "3 months" },
            { "month", "1 months" }, { "mm", "1 months" }, { "m", "1 months" }, { "week", "7 days" }, { "wk", "7 days" }, { "ww", "7 days" },
            { "day", "1 days" }, { "dd", "1 days" }, { "d", "1 days" }, { "dayofyear", "1 days" }, { "dy", "1 days" }, { "y", "1 days" },
            { "hour", "1 hours" }, { "hh", "1 hours" }, { "minute", "1 minutes" }, { "mi", "1 minutes" }, { "n", "1 minutes" },
            { "second", "1 seconds" }, { "ss", "1 seconds" }, { "s", "1 seconds" }, { "millisecond", "0.001 seconds" }, { "ms", "0.001 seconds" }
        };

        private static string Emit(List<Tok> t, HashSet<string> names)
        {
            var sb = new StringBuilder();
            Emit(t, 0, t.Count, sb, names);
            return sb.ToString();
        }

        private static void Emit(List<Tok> t, int from, int to, StringBuilder sb, HashSet<string> names)
        {
            for (int i = from; i < to; i++)
            {
                var k = t[i];
                if (k.Kind == K.Word && i + 1 < to && t[i + 1].Text == "(")
                {
                    int close = Match(t, i + 1);
                    string part;
                    switch (k.Low)
                    {
                        case "getutcdate":
                            Append(sb, "strftime('%Y-%m-%d %H:%M:%f','now')");
                            i = close;
                            continue;
                        case "getdate":
                            Append(sb, "strftime('%Y-%m-%d %H:%M:%f','now','localtime')");
                            i = close;
                            continue;
                        case "isnull":
                            Append(sb, "ifnull");
                            continue;
                        case "len":
                            // T-SQL LEN ignores trailing spaces, while SQLite length counts them,
                            // so len('ab  ') gives 4 here where SQL Server gives 2.
                            Append(sb, "length");
                            continue;
                        case "dateadd":
                            var args = SplitCommas(t, i + 2, close);
                            if (args.Count != 3 || !DateParts.TryGetValue(t[args[0][0]].Low, out part))
                                throw new NotSupportedException("dateadd form not supported by the SQLite stand-in.");
                            // SQLite month and year modifiers carry overflow into the next month.
                            // For example, adding 1 month to the 31st of January lands in early
                            // March, where SQL Server DATEADD gives the last day of February.
                            var unit = part.Split(' ');
                            Append(sb, "strftime('%Y-%m-%d %H:%M:%f',");
                            Emit(t, args[2][0], args[2][1], sb, names);
                            Append(sb, ",((");
                            Emit(t, args[1][0], args[1][1], sb, names);
                            Append(sb, ")*" + unit[0] + ")||' " + unit[1] + "')");
                            i = close;
                            continue;
                    }
                }
                switch (k.Kind)
                {
                    case K.Var:
                        names.Add(k.Low);
                        Append(sb, k.Low);
                        break;
                    case K.SysVar:
                        var name = "@__" + k.Low.Substring(2);
                        names.Add(name);
                        Append(sb, name);
                        break;
                    case K.Word:
                        Append(sb, k.Low == "limit" ? "[limit]" : k.Text); // a column: T-SQL has no LIMIT
                        break;
                    default:
                        Append(sb, k.Text);
                        break;
                }
            }
        }

        private static void Append(StringBuilder sb, string text)
        {
            if (sb.Length > 0 && text != "." && sb[sb.Length - 1] != '.')
                sb.Append(' ');
            sb.Append(text);
        }

        #endregion

        #region Values

        /// <summary>The value SQLite stores: dates as sortable text, bool and enums as integers, decimals as reals.</summary>
        private static object ToSqlite(object v, SqlDbType? type)
        {
            if (v == null || v is DBNull) return DBNull.Value;
            if (v is DateTime) return (type == SqlDbType.Date ? ((DateTime)v).Date : (DateTime)v).ToString(DateFormat, Inv);
            // Days and fractional seconds are dropped, so 01:02:03.5 is stored as 01:02:03, unlike
            // a SQL Server time column, which keeps fractions.
            if (v is TimeSpan) return ((TimeSpan)v).ToString(@"hh\:mm\:ss", Inv);
            if (v is bool) return (bool)v ? 1L : 0L;
            if (v is Enum) return Convert.ToInt64(v, Inv);
            if (v is string || v is byte[]) return v;
            if (v is char || v is Guid) return v.ToString();
            // Decimals pass through double, so values beyond about 15 significant digits lose
            // precision, which SQL Server's exact decimal and money types do not.
            if (v is float || v is double || v is decimal) return Convert.ToDouble(v, Inv);
            return Convert.ToInt64(v, Inv);
        }

        /// <summary>A value typed as SQL Server gives it for the declared type (a column's or a variable's).</summary>
        private static object FromSqlite(object v, string declared, bool count)
        {
            if (v == null || v is DBNull) return DBNull.Value;
            var d = (declared ?? "").ToLowerInvariant();
            // A column or expression with no declared type keeps SQLite's own .NET value, so
            // select 1 gives a long here where SQL Server gives an int. Only count(...) is
            // narrowed to int.
            if (d.Length == 0) return count ? Convert.ToInt32(v, Inv) : v;
            if (d.StartsWith("bigint")) return Convert.ToInt64(v, Inv);
            if (d.StartsWith("int")) return Convert.ToInt32(v, Inv);
            if (d.StartsWith("smallint")) return Convert.ToInt16(v, Inv);
            if (d.StartsWith("tinyint")) return Convert.ToByte(v, Inv);
            if (d.StartsWith("bit")) return v is string ? (string)v == "1" || ((string)v).Equals("true", StringComparison.OrdinalIgnoreCase) : Convert.ToBoolean(v, Inv);
            if (d.Contains("date")) return v is DateTime ? v : DateTime.Parse(Convert.ToString(v, Inv), Inv);
            if (d.StartsWith("time")) return v is DateTime ? ((DateTime)v).TimeOfDay : v is TimeSpan ? v : TimeSpan.Parse(Convert.ToString(v, Inv), Inv);
            if (d.StartsWith("money") || d.StartsWith("smallmoney") || d.StartsWith("decimal") || d.StartsWith("numeric")) return Convert.ToDecimal(v, Inv);
            if (d.StartsWith("float")) return Convert.ToDouble(v, Inv);
            if (d.StartsWith("real")) return Convert.ToSingle(v, Inv);
            if (d.Contains("char") || d.Contains("text")) return v as string ?? Convert.ToString(v, Inv);
            return v;
        }

        #endregion
    }
}
