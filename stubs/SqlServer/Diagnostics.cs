// SQL Server stand-in: sessions and KILL, WAITFOR, the error log, logins and database users,
// indexes with their physical statistics (SQLite's dbstat) and missing-index suggestions (SQLite's
// query plans).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Stands in for SQL Server's KILL, WAITFOR DELAY, transaction, error-log, login, user and
    /// index commands on a SQLite connection. Logins are kept in a tab-separated file, and users in
    /// a table in each database. SQLite query plans feed the missing-index suggestions, and dbstat
    /// pages feed the fragmentation figures.
    /// </summary>
    internal class MissingIndex
    {
        public int Handle;
        public string Database, Table, Equality, Inequality;
        public long Seeks, Scans;
    }

    public partial class Server
    {
        /// <summary>SQL logins: name → password and sid; sa's password is the setting's until ALTER LOGIN changes it.</summary>
        internal readonly Dictionary<string, string[]> Logins = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<MissingIndex> Missing = new List<MissingIndex>();
        private string LoginFile => Path.Combine(DataFolder, "logins.tsv");

        internal void LoadLogins()
        {
            Logins["sa"] = new[] { SaPassword, "0x01" };
            if (File.Exists(LoginFile))
                foreach (var f in File.ReadAllLines(LoginFile).Select(l => l.Split('\t')).Where(f => f.Length == 3)) Logins[f[0]] = new[] { f[1], f[2] };
        }

        internal void SaveLogins()
        {
            lock (Logins) File.WriteAllLines(LoginFile, Logins.Select(l => l.Key + "\t" + l.Value[0] + "\t" + l.Value[1]));
        }
    }

    internal partial class Session
    {
        internal volatile string CurrentSql;
        internal DateTime RequestStart;
        internal volatile string WaitType;
        internal bool InTransaction;

        private void EnsureUsers() { Exec("CREATE TABLE IF NOT EXISTS __sys_users (name TEXT PRIMARY KEY COLLATE NOCASE, principal_id INTEGER, sid TEXT)"); }

        private bool Diagnostics(string s, TdsWriter w, bool rpc)
        {
            Match m;
            if ((m = Regex.Match(s, @"^KILL\s+(\d+)$", I)).Success)
            {
                int spid = int.Parse(m.Groups[1].Value);
                if (spid == Spid) throw new SqlError(6104, "Cannot use KILL to kill your own process.");
                Session target;
                lock (server.Sessions) target = server.Sessions.FirstOrDefault(x => x.Spid == spid);
                if (target == null) throw new SqlError(6106, $"Process ID {spid} is not an active process ID.");
                target.Kill();
                server.Log("spid" + Spid, $"Process ID {spid} was killed by hostname {Host}, host process ID {Spid}.");
                Done(w, rpc, null);
                return true;
            }
            if ((m = Regex.Match(s, @"^WAITFOR\s+DELAY\s+'(\d+):(\d+):(\d+)(?:\.(\d+))?'$", I)).Success)
            {
                // The optional fraction after the seconds is captured but never added, so WAITFOR
                // DELAY '00:00:01.500' waits one second here, where SQL Server waits one and a
                // half.
                var until = DateTime.Now + new TimeSpan(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
                WaitType = "WAITFOR";
                while (DateTime.Now < until && !Killed) Thread.Sleep(50);
                WaitType = null;
                Done(w, rpc, null);
                return true;
            }
            if ((m = Regex.Match(s, @"^(BEGIN\s+TRAN(?:SACTION)?|COMMIT(?:\s+TRAN(?:SACTION)?)?|ROLLBACK(?:\s+TRAN(?:SACTION)?)?)$", I)).Success)
            {
                string verb = s.Split(' ')[0].ToUpperInvariant();
                // Each BEGIN issues one SQLite BEGIN IMMEDIATE, and COMMIT ends it outright. In
                // SQL Server, a nested BEGIN TRAN raises @@TRANCOUNT instead, and only the
                // outermost COMMIT commits.
                Exec(verb == "BEGIN" ? "BEGIN IMMEDIATE" : verb);
                InTransaction = verb == "BEGIN";
                Done(w, rpc, null);
                return true;
            }
            if ((m = Regex.Match(s, @"^EXEC(?:UTE)?\s+xp_readerrorlog\b.*$", I)).Success)
            {
                var cols = new List<Column> { new Column { Name = "LogDate", Type = 0x6F, Size = 8 }, new Column { Name = "ProcessInfo" }, new Column { Name = "Text" } };
                List<string[]> log;
                lock (server.ErrorLog) log = server.ErrorLog.ToList();
                // Only a 'desc' argument is honoured. The log number, log type and search-string
                // arguments, which SQL Server's xp_readerrorlog uses to pick and filter entries,
                // are ignored here.
                if (Regex.IsMatch(s, "'desc'", I)) log.Reverse();
                w.Columns(cols);
                foreach (var e in log) w.Row(cols, new object[] { DateTime.Parse(e[0]), e[1], e[2] });
                Done(w, rpc, log.Count);
                return true;
            }
            if ((m = Regex.Match(s, @"^CREATE\s+LOGIN\s+(\S+)\s+WITH\s+PASSWORD\s*=\s*N?'((?:[^']|'')*)'.*$", I)).Success)
            {
                string name = Unbracket(m.Groups[1].Value);
                lock (server.Logins)
                {
                    if (server.Logins.ContainsKey(name)) throw new SqlError(15025, $"The server principal '{name}' already exists.");
                    server.Logins[name] = new[] { m.Groups[2].Value.Replace("''", "'"), "0x" + Guid.NewGuid().ToString("N").ToUpperInvariant() };
                }
                server.SaveLogins();
                Done(w, rpc, null);
                return true;
            }
            if ((m = Regex.Match(s, @"^ALTER\s+LOGIN\s+(\S+)\s+(ENABLE|DISABLE|WITH\s+PASSWORD\s*=\s*N?'((?:[^']|'')*)'.*)$", I)).Success)
            {
                string name = Unbracket(m.Groups[1].Value);
                lock (server.Logins)
                {
                    if (!server.Logins.TryGetValue(name, out var login)) throw new SqlError(15151, $"Cannot alter the login '{name}', because it does not exist or you do not have permission.");
                    // ENABLE and DISABLE match but change nothing, because a login here keeps only
                    // its password and sid. SQL Server, by contrast, records DISABLE and refuses
                    // the login until it is enabled again.
                    if (m.Groups[3].Success) login[0] = m.Groups[3].Value.Replace("''", "'");
                }
                server.SaveLogins();
                Done(w, rpc, null);
                return true;
            }
            if ((m = Regex.Match(s, @"^DROP\s+LOGIN\s+(\S+)$", I)).Success)
            {
                string name = Unbracket(m.Groups[1].Value);
                lock (server.Logins)
                    if (name.Equals("sa", StringComparison.OrdinalIgnoreCase) || !server.Logins.Remove(name))
                        throw new SqlError(15151, $"Cannot drop the login '{name}', because it does not exist or you do not have permission.");
                server.SaveLogins();
                Done(w, rpc, null);
                return true;
            }
            if ((m = Regex.Match(s, @"^CREATE\s+USER\s+(\S+)(?:\s+(?:FOR|FROM)\s+LOGIN\s+(\S+)|\s+WITHOUT\s+LOGIN)?$", I)).Success)
            {
                string name = Unbracket(m.Groups[1].Value), login = m.Groups[2].Success ? Unbracket(m.Groups[2].Value) : null;
                string sid = null;
                if (login != null) lock (server.Logins) sid = server.Logins.TryGetValue(login, out var l) ? l[1] : throw new SqlError(15007, $"'{login}' is not a valid login or you do not have permission.");
                EnsureUsers();
                if (Convert.ToInt64(Scalar($"SELECT count(*) FROM __sys_users WHERE name = '{name.Replace("'", "''")}'")) > 0) throw new SqlError(15023, $"User, group, or role '{name}' already exists in the current database.");
                using (var c = new SqliteCommand("INSERT INTO __sys_users VALUES (@n, (SELECT ifnull(max(principal_id), 4) + 1 FROM __sys_users), @s)", conn))
                {
                    c.Parameters.AddWithValue("@n", name); c.Parameters.AddWithValue("@s", (object)sid ?? DBNull.Value);
                    c.ExecuteNonQuery();
                }
                Done(w, rpc, null);
                return true;
            }
            if ((m = Regex.Match(s, @"^DROP\s+USER\s+(\S+)$", I)).Success)
            {
                EnsureUsers();
                using (var c = new SqliteCommand("DELETE FROM __sys_users WHERE name = @n", conn))
                {
                    c.Parameters.AddWithValue("@n", Unbracket(m.Groups[1].Value));
                    if (c.ExecuteNonQuery() == 0) throw new SqlError(15151, $"Cannot drop the user '{Unbracket(m.Groups[1].Value)}', because it does not exist or you do not have permission.");
                }
                Done(w, rpc, null);
                return true;
            }
            if ((m = Regex.Match(s, @"^EXEC(?:UTE)?\s+sp_change_users_login\s+N?'AUTO_FIX'\s*,\s*(N?'(?:[^']|'')*')$", I)).Success)
            {
                string name = Unbracket(m.Groups[1].Value);
                string sid;
                lock (server.Logins) sid = server.Logins.TryGetValue(name, out var l) ? l[1] : null;
                EnsureUsers();
                if (sid == null) throw new SqlError(15291, $"Terminating this procedure. The Login name '{name}' is absent or invalid.", 16);
                using (var c = new SqliteCommand("UPDATE __sys_users SET sid = @s WHERE name = @n", conn))
                {
                    c.Parameters.AddWithValue("@s", sid); c.Parameters.AddWithValue("@n", name);
                    if (c.ExecuteNonQuery() == 0) throw new SqlError(15291, $"Terminating this procedure. The User name '{name}' is absent or invalid.");
                }
                w.Message(false, 15293, 10, $"Barring a conflict, the row for user '{name}' will be fixed by updating its link to a new login.");
                w.Message(false, 15298, 10, "The number of orphaned users fixed by updating users was 1.");
                Done(w, rpc, null);
                return true;
            }
            if ((m = Regex.Match(s, @"^CREATE\s+(UNIQUE\s+)?(?:NONCLUSTERED\s+|CLUSTERED\s+)?INDEX\s+(\S+)\s+ON\s+(.+?)\s*\(([^)]*)\)(?:\s+INCLUDE\s*\([^)]*\))?$", I)).Success)
            {
                string t = TableName(m.Groups[3].Value);
                RequireTable(t);
                var cols = Tokenize(m.Groups[4].Value).Where(x => x.Kind != 'w').Select(x => x.Kind == 'q' || x.Kind == 'i' ? Q(x.Value) : x.Text);
                // The INCLUDE list and the CLUSTERED or NONCLUSTERED word are dropped, so the
                // SQLite index holds only the key columns. SQL Server stores the included columns,
                // and CLUSTERED there makes the index the table's storage order.
                try { Exec($"CREATE {m.Groups[1].Value}INDEX {Q(Unbracket(m.Groups[2].Value))} ON {Q(t)} ({string.Join(" ", cols).Replace(" , ", ", ")})"); }
                catch (SqliteException e) { throw Map(e, s); }
                Done(w, rpc, null);
                return true;
            }
            if ((m = Regex.Match(s, @"^DROP\s+INDEX\s+(\S+)(?:\s+ON\s+\S+)?$", I)).Success)
            {
                string ix = TableName(m.Groups[1].Value);
                try { Exec($"DROP INDEX {Q(ix)}"); }
                catch (SqliteException) { throw new SqlError(3701, $"Cannot drop the index '{ix}', because it does not exist or you do not have permission."); }
                Done(w, rpc, null);
                return true;
            }
            return false;
        }

        /// <summary>A query that filters a table with a full scan (SQLite's plan says SCAN) asks for an index on its filter columns.</summary>
        private void NoteScans(string tsql)
        {
            var m = Regex.Match(tsql, @"^(?:SELECT|UPDATE|DELETE)\b.*?\b(?:FROM|UPDATE)\s+(\S+).*?\bWHERE\b(.*)$", I);
            if (!m.Success || tsql.IndexOf("sys.", StringComparison.OrdinalIgnoreCase) >= 0 || tsql.IndexOf("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase) >= 0) return;
            string table = TableName(m.Groups[1].Value);
            if (!Tables.Contains(table, StringComparer.OrdinalIgnoreCase)) return;
            var cols = TableInfo(table).Select(c => c.Name).ToList();
            var eq = new List<string>(); var ineq = new List<string>();
            var t = Tokenize(m.Groups[2].Value).Where(x => x.Kind != 'w').ToList();
            for (int k = 0; k + 1 < t.Count; k++)
            {
                string name = cols.FirstOrDefault(c => c.Equals(t[k].Value, StringComparison.OrdinalIgnoreCase) && (t[k].Kind == 'i' || t[k].Kind == 'q'));
                if (name == null) continue;
                string op = t[k + 1].Text.ToUpperInvariant();
                if (op == "=") { if (!eq.Contains(name)) eq.Add(name); }
                else if (op == "<" || op == ">" || op == "<=" || op == ">=" || op == "<>" || op == "!=" || op == "LIKE" || op == "BETWEEN") { if (!ineq.Contains(name)) ineq.Add(name); }
            }
            if (eq.Count + ineq.Count == 0) return;
            bool scan = false;
            try
            {
                string sql = Translate(tsql, out _, out var vars);
                using (var c = new SqliteCommand("EXPLAIN QUERY PLAN " + sql, conn))
                {
                    foreach (var v in vars) c.Parameters.AddWithValue(v, Vars.TryGetValue(v, out var val) ? val ?? DBNull.Value : DBNull.Value);
                    using (var r = c.ExecuteReader()) while (r.Read()) if (Regex.IsMatch(r[r.FieldCount - 1].ToString(), @"^SCAN (TABLE )?""?" + Regex.Escape(table) + @"""?( |$)", RegexOptions.IgnoreCase)) scan = true;
                }
            }
            catch (SqliteException) { return; }
            if (!scan) return;
            string e = string.Join(", ", eq.Select(c => "[" + c + "]")), i = string.Join(", ", ineq.Select(c => "[" + c + "]"));
            lock (server.Missing)
            {
                var mi = server.Missing.FirstOrDefault(x => x.Database == Database && x.Table == table && x.Equality == e && x.Inequality == i);
                if (mi == null) server.Missing.Add(mi = new MissingIndex { Handle = server.Missing.Count + 1, Database = Database, Table = table, Equality = e, Inequality = i });
                if (eq.Count > 0) mi.Seeks++; else mi.Scans++;
            }
        }

        /// <summary>True when an index of the table starts with one of the suggestion's columns.</summary>
        private bool Covered(MissingIndex mi)
        {
            var first = (mi.Equality.Length > 0 ? mi.Equality : mi.Inequality).Split(',')[0].Trim().Trim('[', ']');
            using (var c = new SqliteCommand($"SELECT name FROM pragma_index_list({Q(mi.Table).Replace("\"", "'")})", conn))
            using (var r = c.ExecuteReader())
                while (r.Read())
                    using (var c2 = new SqliteCommand($"SELECT name FROM pragma_index_info('{r.GetString(0).Replace("'", "''")}') WHERE seqno = 0", conn))
                        if (first.Equals(Convert.ToString(c2.ExecuteScalar()), StringComparison.OrdinalIgnoreCase)) return true;
            return TableInfo(mi.Table).Any(x => x.Pk == 1 && x.Name.Equals(first, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Leaf pages of each table and index in key order, from dbstat; fragmentation is the share of leaves not following the one before.</summary>
        private List<object[]> PhysicalStats()
        {
            var rows = new List<object[]>();
            foreach (var ix in Indexes())
            {
                var leaves = new List<long>();
                long pages = 0;
                using (var c = new SqliteCommand("SELECT pageno, pagetype FROM dbstat WHERE name = @n ORDER BY path", conn))
                {
                    c.Parameters.AddWithValue("@n", (string)ix[4]);
                    using (var r = c.ExecuteReader())
                        while (r.Read()) { pages++; if (r.GetString(1) == "leaf") leaves.Add(r.GetInt64(0)); }
                }
                int breaks = Enumerable.Range(1, Math.Max(0, leaves.Count - 1)).Count(k => leaves[k] != leaves[k - 1] + 1);
                rows.Add(new object[] { ix[0], ix[1], ix[3], leaves.Count > 1 ? breaks * 100.0 / leaves.Count : 0.0, pages });
            }
            return rows;
        }

        /// <summary>sys.indexes: the table's heap (0) or rowid primary key (1), then its other indexes; the SQLite b-tree name last.</summary>
        private List<object[]> Indexes()
        {
            var list = new List<object[]>();
            foreach (var t in Tables)
            {
                var key = TableInfo(t).Where(c => c.Pk > 0).ToList();
                bool rowidKey = key.Count == 1 && key[0].Type.Equals("INTEGER", StringComparison.OrdinalIgnoreCase);
                list.Add(new object[] { ObjectId(t), rowidKey ? 1 : 0, rowidKey ? PrimaryKeyName(t) : null, rowidKey ? "CLUSTERED INDEX" : "HEAP", t });
                int id = 2;
                using (var c = new SqliteCommand("SELECT name FROM sqlite_master WHERE type = 'index' AND tbl_name = @t ORDER BY name", conn))
                {
                    c.Parameters.AddWithValue("@t", t);
                    using (var r = c.ExecuteReader())
                        while (r.Read())
                        {
                            string n = r.GetString(0);
                            list.Add(new object[] { ObjectId(t), id++, n.StartsWith("sqlite_autoindex") ? PrimaryKeyName(t) : n, "NONCLUSTERED INDEX", n });
                        }
                }
            }
            return list;
        }
    }
}
