// SQL Server stand-in, its SQL side: the server's database list, T-SQL as the program writes it
// turned into SQLite's dialect, and the catalog views computed from the SQLite files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Keeps a SQL Server-like list of databases in a tab-separated file, decides whether a session
    /// may open a database, and runs T-SQL batches against one SQLite file per database. A batch is
    /// split at top-level semicolons and its statements are handled in turn. Database, rename and
    /// table-drop commands are handled directly. Queries are tokenised, rewritten into SQLite's
    /// dialect with the named catalog views built first, then run, and their rows are written
    /// through a TdsWriter. Result column types come from declared types or else from the returned
    /// values, and SQLite errors are turned into SQL Server error numbers and messages.
    /// </summary>
    internal class DbInfo
    {
        public string Name, Mdf, Ldf, State = "ONLINE", Access = "MULTI_USER", Recovery = "SIMPLE", DataName, LogName;
        public int Id;
        /// <summary>
        /// State names other than the five listed all give 6, so RECOVERY_PENDING reads as 6 here,
        /// whereas SQL Server's sys.databases reports 3 for it.
        /// </summary>
        public int StateCode => State == "ONLINE" ? 0 : State == "RESTORING" ? 1 : State == "RECOVERING" ? 2 : State == "SUSPECT" ? 4 : State == "EMERGENCY" ? 5 : 6;
    }

    internal class SqlError : Exception
    {
        public readonly int Number, Severity;
        public SqlError(int number, string message, int severity = 16) : base(message) { Number = number; Severity = severity; }
    }

    public partial class Server
    {
        internal readonly List<DbInfo> Databases = new List<DbInfo>();
        internal readonly List<string[]> ErrorLog = new List<string[]>();
        private string CatalogFile => Path.Combine(DataFolder, "databases.tsv");

        private void LoadCatalog()
        {
            if (File.Exists(CatalogFile))
                foreach (var l in File.ReadAllLines(CatalogFile).Where(l => l.Length > 0))
                {
                    var f = l.Split('\t');
                    Databases.Add(new DbInfo { Id = int.Parse(f[0]), Name = f[1], Mdf = f[2], Ldf = f[3], State = f[4], Access = f[5], Recovery = f[6], DataName = f.Length > 8 ? f[7] : f[1], LogName = f.Length > 8 ? f[8] : f[1] + "_log" });
                }
            int id = 1;
            foreach (var sys in new[] { "master", "tempdb", "model", "msdb" })
            {
                if (Find(sys) == null) Databases.Add(new DbInfo { Id = id, Name = sys, Mdf = Path.Combine(DataFolder, sys + ".mdf"), Ldf = Path.Combine(DataFolder, sys + "_log.ldf"), DataName = sys, LogName = sys + "_log" });
                id++;
            }
            Databases.Sort((a, b) => a.Id.CompareTo(b.Id));
            SaveCatalog();
            Log("Server", "SQL Server is starting. This is an informational message only; no user action is required.");
        }

        internal void SaveCatalog()
        {
            lock (Databases)
                File.WriteAllLines(CatalogFile, Databases.Select(d => string.Join("\t", d.Id, d.Name, d.Mdf, d.Ldf, d.State, d.Access, d.Recovery, d.DataName, d.LogName)));
        }

        internal DbInfo Find(string name)
        {
            lock (Databases) return Databases.FirstOrDefault(d => d.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        internal void Log(string source, string text)
        {
            lock (ErrorLog) ErrorLog.Add(new[] { DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), source, text });
        }

        internal bool CheckLogin(string login, string password)
        {
            lock (Logins) return Logins.TryGetValue(login, out var l) && l[0] == password;
        }

        internal IEnumerable<Session> SessionsIn(string db)
        {
            lock (Sessions) return Sessions.Where(s => s.Database.Equals(db, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        /// <summary>Null when the session may use the database, else SQL Server's message and number.</summary>
        internal string CanUse(Session s, string name, out int number)
        {
            var db = Find(name);
            number = 4060;
            if (db == null) return $"Cannot open database \"{name}\" requested by the login. The login failed.";
            number = 926;
            if (!Check(db)) return $"Database '{db.Name}' cannot be opened. It has been marked SUSPECT by recovery. See the SQL Server errorlog for more information.";
            number = 924;
            if (db.Access == "SINGLE_USER" && SessionsIn(db.Name).Any(o => o != s))
                return $"Database '{db.Name}' is already open and can only have one user at a time.";
            number = 0;
            return null;
        }
    }

    internal partial class Session
    {
        private SqliteConnection conn;
        internal readonly Dictionary<string, object> Vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        [ThreadStatic] internal static Session Current;
        internal List<string> Tables = new List<string>();

        internal DbInfo FindDb(string name) { return server.Find(name); }
        internal string DataFolder => server.DataFolder;
        internal DbInfo FindDb(int id) { lock (server.Databases) return server.Databases.FirstOrDefault(d => d.Id == id); }

        internal void OpenDb()
        {
            CloseDb();
            var db = server.Find(Database);
            bool fresh = !File.Exists(db.Mdf);
            conn = new SqliteConnection("Data Source=" + db.Mdf + ";Default Timeout=30");
            conn.Open();
            Exec("PRAGMA foreign_keys=ON");
            if (fresh) { Exec("PRAGMA user_version=" + new Random().Next(1, int.MaxValue)); WriteLog(db); }
        }

        internal void CloseDb() { conn?.Dispose(); conn = null; }

        private int Exec(string sql)
        {
            using (var c = new SqliteCommand(sql, conn)) return c.ExecuteNonQuery();
        }

        /// <summary>Runs one batch (or sp_executesql's statement) and writes its results.</summary>
        internal void Batch(string sql, Dictionary<string, object> args, TdsWriter w, bool rpc)
        {
            Current = this;
            CurrentSql = sql;
            RequestStart = DateTime.Now;
            if (args != null) foreach (var a in args) Vars[a.Key] = a.Value;
            try
            {
                Run(sql, w, rpc);
                if (rpc) { w.B(0x79); w.U32(0); }
                w.Done(rpc ? 0xFE : 0xFD, 0, 0);
            }
            catch (Exception x)
            {
                // Here an error in any statement ends the whole batch, whereas in SQL Server many
                // statement-level errors still let the following statements of the batch run.
                // Exceptions that are neither SqlError nor SqliteException come back as error
                // 50000, the number SQL Server gives user-raised errors.
                var e = x as SqlError ?? (x is SqliteException se ? Map(se, sql) : new SqlError(50000, x.Message));
                w.Message(true, e.Number, e.Severity, e.Message);
                if (rpc) { w.B(0x79); w.U32(0); }
                w.Done(rpc ? 0xFE : 0xFD, 0x02, 0);
            }
            finally { Vars.Clear(); CurrentSql = null; }
        }

        private void Run(string sql, TdsWriter w, bool rpc)
        {
            foreach (var stmt in Split(sql))
                Statement(stmt, w, rpc);
        }

        /// <summary>Splits a batch at top-level semicolons.</summary>
        internal static List<string> Split(string sql)
        {
            var parts = new List<string>();
            var sb = new StringBuilder();
            foreach (var t in Tokenize(sql))
            {
                if (t.Kind == 'p' && t.Text == ";") { parts.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(t.Text);
            }
            parts.Add(sb.ToString());
            // A lone GO between semicolons is silently dropped here. SQL Server itself does not
            // recognise GO, which is a client-side batch separator, and fails on it.
            return parts.Select(p => p.Trim()).Where(p => p.Length > 0 && !p.Equals("GO", StringComparison.OrdinalIgnoreCase)).ToList();
        }

        private void Done(TdsWriter w, bool rpc, long? count, int command = 0xC1)
        {
            w.Done(rpc ? 0xFF : 0xFD, 0x01 | (count.HasValue ? 0x10 : 0), count ?? 0, command);
        }

        private static readonly RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        private string Arg(string a)
        {
            a = a.Trim();
            if (a.StartsWith("@")) return Convert.ToString(Vars.TryGetValue(a, out var v) ? v : null);
            var m = Regex.Match(a, @"^N?'(.*)'$", I);
            return m.Success ? m.Groups[1].Value.Replace("''", "'") : a;
        }

        private static string Unstring(string n)
        {
            n = n.Trim();
            var m = Regex.Match(n, @"^N?'(.*)'$", I);
            return m.Success ? m.Groups[1].Value.Replace("''", "'") : n;
        }

        private static string Unbracket(string n)
        {
            n = Unstring(n);
            return n.StartsWith("[") && n.EndsWith("]") ? n.Substring(1, n.Length - 2).Replace("]]", "]") : n;
        }

        /// <summary>Table name without schema or brackets: [dbo].[T], dbo.T, T give T.</summary>
        internal static string TableName(string n)
        {
            n = Unstring(n);
            var parts = Tokenize(n).Where(t => t.Kind == 'i' || t.Kind == 'q').Select(t => t.Value).ToList();
            return parts.Count == 0 ? n : parts.Last();
        }

        private void Statement(string s, TdsWriter w, bool rpc)
        {
            Match m;
            if (Maintenance(s, w, rpc) || Diagnostics(s, w, rpc)) return;
            if ((m = Regex.Match(s, @"^USE\s+(.+)$", I)).Success)
            {
                string name = Unbracket(m.Groups[1].Value);
                string why = server.CanUse(this, name, out int number);
                if (why != null) throw new SqlError(number == 4060 ? 911 : number, number == 4060 ? $"Database '{name}' does not exist. Make sure that the name is entered correctly." : why);
                string old = Database;
                Database = server.Find(name).Name;
                OpenDb();
                w.EnvChange(1, Database, old);
                w.Message(false, 5701, 0, $"Changed database context to '{Database}'.");
                return;
            }
            // Only one variable per DECLARE is accepted, and the declared type is not applied to
            // the stored value. SQL Server also allows a comma-separated list, which this pattern
            // does not match.
            if ((m = Regex.Match(s, @"^DECLARE\s+(@\w+)\s+[\w()]+(?:\s*=\s*(.+))?$", I)).Success)
            {
                Vars[m.Groups[1].Value] = m.Groups[2].Success ? Scalar("SELECT " + m.Groups[2].Value) : null;
                return;
            }
            if ((m = Regex.Match(s, @"^SELECT\s+(@\w+)\s*(\+?=)\s*(.+)$", I)).Success)
            {
                var rows = Query("SELECT " + m.Groups[3].Value, out _);
                object v = Vars.TryGetValue(m.Groups[1].Value, out var cur) ? cur : null;
                foreach (var r in rows) v = m.Groups[2].Value == "+=" ? (v == null || r[0] == null || r[0] is DBNull ? null : Convert.ToString(v) + Convert.ToString(r[0])) : r[0];
                Vars[m.Groups[1].Value] = v;
                Done(w, rpc, rows.Count);
                return;
            }
            if ((m = Regex.Match(s, @"^EXEC(?:UTE)?\s+sp_executesql\s+(.+)$", I)).Success)
            {
                Run(Arg(m.Groups[1].Value), w, true);
                return;
            }
            if ((m = Regex.Match(s, @"^EXEC(?:UTE)?\s+sp_rename\s+([^,]+),\s*([^,]+)$", I)).Success)
            {
                string from = TableName(Arg(m.Groups[1].Value)), to = Arg(m.Groups[2].Value);
                RefreshTables();
                if (!Tables.Contains(from, StringComparer.OrdinalIgnoreCase))
                    throw new SqlError(15248, "Either the parameter @objname is ambiguous or the claimed @objtype (OBJECT) is wrong.");
                Exec($"ALTER TABLE {Q(from)} RENAME TO {Q(to)}");
                w.Message(false, 15477, 10, "Caution: Changing any part of an object name could break scripts and stored procedures.");
                Done(w, rpc, null);
                return;
            }
            if ((m = Regex.Match(s, @"^CREATE\s+DATABASE\s+(\[[^\]]*(?:\]\][^\]]*)*\]|\w+)\s*$", I)).Success)
            {
                string name = Unbracket(m.Groups[1].Value);
                if (server.Find(name) != null) throw new SqlError(1801, $"Database '{name}' already exists. Choose a different database name.");
                var db = AddDatabase(name, Path.Combine(server.DataFolder, name + ".mdf"), Path.Combine(server.DataFolder, name + "_log.ldf"));
                using (var c = new SqliteConnection("Data Source=" + db.Mdf)) { c.Open(); using (var cmd = new SqliteCommand("PRAGMA user_version=" + new Random().Next(1, int.MaxValue), c)) cmd.ExecuteNonQuery(); }
                WriteLog(db);
                server.Log("spid" + Spid, $"Starting up database '{name}'.");
                Done(w, rpc, null);
                return;
            }
            if ((m = Regex.Match(s, @"^DROP\s+DATABASE\s+(.+)$", I)).Success)
            {
                string name = Unbracket(m.Groups[1].Value);
                var db = server.Find(name);
                if (db == null) throw new SqlError(3701, $"Cannot drop the database '{name}', because it does not exist or you do not have permission.");
                if (db.Id <= 4) throw new SqlError(3708, $"Cannot drop the database '{db.Name}' because it is a system database.");
                if (server.SessionsIn(db.Name).Any()) throw new SqlError(3702, $"Cannot drop database \"{db.Name}\" because it is currently in use.");
                lock (server.Databases) server.Databases.Remove(db);
                server.SaveCatalog();
                SqliteConnection.ClearAllPools();
                File.Delete(db.Mdf); File.Delete(db.Ldf);
                server.Log("spid" + Spid, $"Database '{db.Name}' was dropped.");
                Done(w, rpc, null);
                return;
            }
            if ((m = Regex.Match(s, @"^ALTER\s+DATABASE\s+(.+?)\s+SET\s+(SINGLE_USER|MULTI_USER)(\s+WITH\s+ROLLBACK\s+IMMEDIATE)?$", I)).Success)
            {
                var db = server.Find(Unbracket(m.Groups[1].Value)) ?? throw new SqlError(5011, $"User does not have permission to alter database '{Unbracket(m.Groups[1].Value)}', the database does not exist, or the database is not in a state that allows access checks.");
                if (m.Groups[2].Value.ToUpper() == "SINGLE_USER")
                {
                    var others = server.SessionsIn(db.Name).Where(o => o != this).ToList();
                    // Without WITH ROLLBACK IMMEDIATE this fails at once with 5064 when other
                    // sessions are connected, whereas SQL Server's ALTER DATABASE with no
                    // termination clause waits for them.
                    if (others.Any() && !m.Groups[3].Success) throw new SqlError(5064, $"Changes to the state or options of database '{db.Name}' cannot be made at this time. The database is in single-user mode, and a user is currently connected to it.");
                    foreach (var o in others) o.Kill();
                    if (others.Any()) w.Message(false, 5060, 10, "Nonqualified transactions are being rolled back. Estimated rollback completion: 100%.");
                }
                db.Access = m.Groups[2].Value.ToUpper();
                server.SaveCatalog();
                server.Log("spid" + Spid, $"Setting database option {db.Access} to ON for database '{db.Name}'.");
                Done(w, rpc, null);
                return;
            }
            if ((m = Regex.Match(s, @"^TRUNCATE\s+TABLE\s+(.+)$", I)).Success)
            {
                string t = TableName(m.Groups[1].Value);
                RequireTable(t);
                Exec($"DELETE FROM {Q(t)}");
                try { Exec($"DELETE FROM sqlite_sequence WHERE name='{t.Replace("'", "''")}'"); } catch (SqliteException) { }
                Done(w, rpc, null);
                return;
            }
            if ((m = Regex.Match(s, @"^DROP\s+TABLE\s+(.+)$", I)).Success)
            {
                string t = TableName(m.Groups[1].Value);
                RequireTable(t);
                var fk = ForeignKeys().FirstOrDefault(f => f.RefTable.Equals(t, StringComparison.OrdinalIgnoreCase) && !f.Table.Equals(t, StringComparison.OrdinalIgnoreCase));
                if (fk != null) throw new SqlError(3726, $"Could not drop object 'dbo.{t}' because it is referenced by a FOREIGN KEY constraint.");
                Exec("PRAGMA foreign_keys=OFF");
                try { Exec($"DROP TABLE {Q(t)}"); } finally { Exec("PRAGMA foreign_keys=ON"); }
                Done(w, rpc, null);
                return;
            }
            if ((m = Regex.Match(s, @"^ALTER\s+TABLE\s+(.+?)\s+DROP\s+CONSTRAINT\s+(.+)$", I)).Success)
            {
                DropConstraint(TableName(m.Groups[1].Value), Unbracket(m.Groups[2].Value));
                Done(w, rpc, null);
                return;
            }
            if (Regex.IsMatch(s, @"^(SELECT|INSERT|UPDATE|DELETE|CREATE\s+TABLE|WITH)\b", I))
            {
                bool write = Regex.IsMatch(s, @"^(INSERT|UPDATE|DELETE)\b", I);
                if (write && server.SessionsIn(Database).Any(o => o != this && o.InTransaction)) WaitType = "LCK_M_X";
                List<object[]> rows;
                List<Column> cols;
                long affected;
                try { rows = Query(s, out cols, out affected); } finally { WaitType = null; }
                NoteScans(s);
                if (cols.Count > 0)
                {
                    w.Columns(cols);
                    foreach (var r in rows) w.Row(cols, r);
                    Done(w, rpc, rows.Count);
                }
                else if (write) Done(w, rpc, affected, 0xC3);
                else Done(w, rpc, null);
                return;
            }
            throw new SqlError(102, $"Incorrect syntax near '{s.Split(' ', '\r', '\n', '\t')[0]}'.", 15);
        }

        private DbInfo AddDatabase(string name, string mdf, string ldf)
        {
            lock (server.Databases)
            {
                var db = new DbInfo { Name = name, Mdf = mdf, Ldf = ldf, Id = server.Databases.Max(d => d.Id) + 1, DataName = name, LogName = name + "_log" };
                server.Databases.Add(db);
                server.SaveCatalog();
                return db;
            }
        }

        internal static string Q(string name) { return "\"" + name.Replace("\"", "\"\"") + "\""; }

        private void RequireTable(string t)
        {
            RefreshTables();
            if (!Tables.Contains(t, StringComparer.OrdinalIgnoreCase)) throw new SqlError(4902, $"Cannot find the object \"{t}\" because it does not exist or you do not have permissions.");
        }

        internal void RefreshTables()
        {
            Tables = new List<string>();
            using (var c = new SqliteCommand("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' AND substr(name, 1, 6) <> '__sys_' ORDER BY name", conn))
            using (var r = c.ExecuteReader()) while (r.Read()) Tables.Add(r.GetString(0));
        }

        /// <summary>
        /// Object ids here are a hash of the lower-cased name, so a table gets the same id again
        /// after it is dropped and recreated, and a rename changes its id. SQL Server assigns ids
        /// when objects are created.
        /// </summary>
        internal static int ObjectId(string table) { int h = 17; foreach (char ch in table.ToLowerInvariant()) h = unchecked(h * 31 + ch); return (h & 0x3FFFFFFF) + 1000; }

        private object Scalar(string sql)
        {
            var rows = Query(sql, out _);
            return rows.Count > 0 ? rows[0][0] : null;
        }

        private List<object[]> Query(string sql, out List<Column> cols) { return Query(sql, out cols, out _); }

        /// <summary>Translates one statement to SQLite, runs it and returns its rows and column types.</summary>
        private List<object[]> Query(string tsql, out List<Column> cols, out long affected)
        {
            RefreshTables();
            string sql = Translate(tsql, out var catalog, out var vars);
            foreach (var view in catalog) BuildCatalog(view);
            cols = new List<Column>();
            var rows = new List<object[]>();
            try
            {
                using (var c = new SqliteCommand(sql, conn))
                {
                    foreach (var v in vars) c.Parameters.AddWithValue(v, Vars.TryGetValue(v, out var val) ? val ?? DBNull.Value : DBNull.Value);
                    using (var r = c.ExecuteReader())
                    {
                        var decl = new string[r.FieldCount];
                        // Column names containing characters other than letters, digits, _, @, #,
                        // $ and space come back empty here, so an alias such as [a-b] is lost. SQL
                        // Server returns such aliases as written.
                        for (int i = 0; i < r.FieldCount; i++) { decl[i] = DeclType(r, i); cols.Add(new Column { Name = Regex.IsMatch(r.GetName(i), @"^[\w@#$ ]+$") ? r.GetName(i) : "" }); }
                        while (r.Read())
                        {
                            var row = new object[r.FieldCount];
                            for (int i = 0; i < row.Length; i++)
                            {
                                try { row[i] = r.GetValue(i); }
                                catch (Exception) { row[i] = r.IsDBNull(i) ? null : Convert.ToString(((SqliteDataReader)r)[i]); }
                            }
                            rows.Add(row);
                        }
                        r.Close();
                        affected = r.RecordsAffected;
                        for (int i = 0; i < cols.Count; i++) TypeColumn(cols[i], decl[i], rows.Select(x => x[i]));
                    }
                }
            }
            catch (SqliteException e) { throw Map(e, tsql); }
            return rows;
        }

        private static string DeclType(SqliteDataReader r, int i)
        {
            try { return r.GetDataTypeName(i) ?? ""; } catch { return ""; }
        }

        /// <summary>The TDS type of a result column: from its declared T-SQL type, else from its values.</summary>
        internal static void TypeColumn(Column c, string decl, IEnumerable<object> values)
        {
            var m = Regex.Match(decl ?? "", @"^\s*(\w+)\s*(?:\(\s*(-?\d+)\s*(?:,\s*(\d+))?\s*\))?", I);
            string t = m.Success ? m.Groups[1].Value.ToLowerInvariant() : "";
            var vals = values.Where(v => v != null && !(v is DBNull)).ToList();
            if (t == "" || t == "numeric" && !m.Groups[2].Success)
            {
                if (vals.Count > 0 && vals.All(v => v is long || v is int)) t = vals.All(v => Convert.ToInt64(v) >= int.MinValue && Convert.ToInt64(v) <= int.MaxValue) ? "int" : "bigint";
                else if (vals.Count > 0 && vals.All(v => v is double || v is long || v is decimal)) t = "float";
                else if (vals.Count > 0 && vals.All(v => v is DateTime)) t = "datetime";
                else if (vals.Count > 0 && vals.All(v => v is byte[])) t = "varbinary";
                else t = "nvarchar";
            }
            switch (t)
            {
                case "int": case "integer": c.Type = 0x26; c.Size = 4; break;
                case "bigint": c.Type = 0x26; c.Size = 8; break;
                case "smallint": c.Type = 0x26; c.Size = 2; break;
                case "tinyint": c.Type = 0x26; c.Size = 1; break;
                case "bit": case "boolean": c.Type = 0x68; c.Size = 1; break;
                case "float": case "real": case "double": c.Type = 0x6D; c.Size = 8; break;
                case "datetime": case "datetime2": case "smalldatetime": case "date": c.Type = 0x6F; c.Size = 8; break;
                case "decimal": case "numeric": case "money": case "smallmoney":
                    c.Type = 0x6A;
                    c.Precision = t.EndsWith("money") ? 19 : m.Groups[2].Success ? Math.Min(38, int.Parse(m.Groups[2].Value)) : 18;
                    c.Scale = t.EndsWith("money") ? 4 : m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 0;
                    break;
                case "varbinary": case "binary": case "image": case "blob": c.Type = 0xA5; break;
                default: c.Type = 0xE7; break;
            }
            if (c.Type == 0xA5 && vals.Any(v => !(v is byte[]))) c.Type = 0xE7;
            if (c.Type == 0x6F && vals.Any(v => !(v is DateTime) && !DateTime.TryParse(Convert.ToString(v), out _))) c.Type = 0xE7;
            if ((c.Type == 0x26 || c.Type == 0x6D || c.Type == 0x6A) && vals.Any(v => !(v is long || v is int || v is double || v is decimal || v is bool) && !double.TryParse(Convert.ToString(v), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _))) c.Type = 0xE7;
        }

        private static SqlError Map(SqliteException e, string sql)
        {
            string msg = e.Message;
            Match m;
            if ((m = Regex.Match(msg, @"no such table: (?:\w+\.)?(.+)")).Success) return new SqlError(208, $"Invalid object name '{m.Groups[1].Value.Trim()}'.");
            if ((m = Regex.Match(msg, @"no such column: (.+)")).Success) return new SqlError(207, $"Invalid column name '{m.Groups[1].Value.Trim()}'.");
            if ((m = Regex.Match(msg, @"table (.+) already exists")).Success) return new SqlError(2714, $"There is already an object named '{m.Groups[1].Value.Trim('"')}' in the database.");
            if ((m = Regex.Match(msg, @"NOT NULL constraint failed: (\w+)\.(\w+)")).Success) return new SqlError(515, $"Cannot insert the value NULL into column '{m.Groups[2].Value}', table '{m.Groups[1].Value}'; column does not allow nulls. INSERT fails.");
            if (msg.Contains("UNIQUE constraint failed")) return new SqlError(2627, "Violation of PRIMARY KEY or UNIQUE KEY constraint. Cannot insert duplicate key. The statement has been terminated.", 14);
            if (msg.Contains("FOREIGN KEY constraint failed")) return new SqlError(547, "The statement conflicted with a FOREIGN KEY constraint. The statement has been terminated.");
            if ((m = Regex.Match(msg, "near \"(.*?)\": syntax error")).Success) return new SqlError(102, $"Incorrect syntax near '{m.Groups[1].Value}'.", 15);
            if (msg.Contains("syntax error")) return new SqlError(102, "Incorrect syntax near the end of the statement.", 15);
            if (msg.Contains("database disk image is malformed") || msg.Contains("file is not a database")) return new SqlError(824, "SQL Server detected a logical consistency-based I/O error: " + msg);
            // SQLite messages with no mapping come back as error 50000 with SQLite's own text,
            // instead of the specific number SQL Server would raise.
            return new SqlError(50000, msg.Replace("\r", " ").Replace("\n", " "));
        }

        // ---- T-SQL to SQLite ----

        internal struct Tok { public char Kind; public string Text, Value; }

        /// <summary>Tokens: s string, q quoted name, i word, v @variable, n number, w space/comment, p punctuation.</summary>
        internal static List<Tok> Tokenize(string sql)
        {
            var list = new List<Tok>();
            int i = 0;
            while (i < sql.Length)
            {
                char ch = sql[i];
                int start = i;
                char kind; string value = null;
                if (char.IsWhiteSpace(ch)) { while (i < sql.Length && char.IsWhiteSpace(sql[i])) i++; kind = 'w'; }
                else if (ch == '-' && i + 1 < sql.Length && sql[i + 1] == '-') { while (i < sql.Length && sql[i] != '\n') i++; kind = 'w'; }
                else if (ch == '/' && i + 1 < sql.Length && sql[i + 1] == '*') { int e = sql.IndexOf("*/", i + 2); i = e < 0 ? sql.Length : e + 2; kind = 'w'; }
                else if (ch == '\'' || ((ch == 'N' || ch == 'n') && i + 1 < sql.Length && sql[i + 1] == '\''))
                {
                    i = sql.IndexOf('\'', i) + 1;
                    var sb = new StringBuilder();
                    while (i < sql.Length) { if (sql[i] == '\'') { if (i + 1 < sql.Length && sql[i + 1] == '\'') { sb.Append('\''); i += 2; continue; } i++; break; } sb.Append(sql[i++]); }
                    kind = 's'; value = sb.ToString();
                }
                else if (ch == '[' || ch == '"')
                {
                    char close = ch == '[' ? ']' : '"';
                    i++;
                    var sb = new StringBuilder();
                    while (i < sql.Length) { if (sql[i] == close) { if (i + 1 < sql.Length && sql[i + 1] == close) { sb.Append(close); i += 2; continue; } i++; break; } sb.Append(sql[i++]); }
                    kind = 'q'; value = sb.ToString();
                }
                else if (ch == '@' || char.IsLetter(ch) || ch == '_' || ch == '#')
                {
                    i++;
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '$' || sql[i] == '#')) i++;
                    kind = ch == '@' ? 'v' : 'i';
                }
                else if (ch == '0' && i + 1 < sql.Length && char.ToUpperInvariant(sql[i + 1]) == 'X') { i += 2; while (i < sql.Length && Uri.IsHexDigit(sql[i])) i++; kind = 'n'; }
                else if (char.IsDigit(ch)) { while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++; kind = 'n'; }
                else { i++; if ((ch == '+' || ch == '<' || ch == '>' || ch == '!') && i < sql.Length && (sql[i] == '=' || sql[i] == '>')) i++; kind = 'p'; }
                string text = sql.Substring(start, i - start);
                list.Add(new Tok { Kind = kind, Text = text, Value = value ?? text });
            }
            return list;
        }

        private static readonly Dictionary<string, string> Renames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "ISNULL", "IFNULL" }, { "LEN", "LENGTH" }, { "SUBSTRING", "SUBSTR" }, { "CEILING", "CEIL" }
        };

        /// <summary>Rewrites T-SQL in SQLite's dialect; names the catalog views and variables it uses.</summary>
        internal string Translate(string tsql, out List<string> catalog, out List<string> vars)
        {
            var t = Tokenize(tsql);
            catalog = new List<string>(); vars = new List<string>();
            var o = new List<Tok>();
            string top = null;
            bool createTable = Regex.IsMatch(tsql, @"^\s*CREATE\s+TABLE", I);
            Func<int, int> next = k => { k++; while (k < t.Count && t[k].Kind == 'w') k++; return k; };
            for (int k = 0; k < t.Count; k++)
            {
                var x = t[k];
                string up = x.Kind == 'i' ? x.Text.ToUpperInvariant() : null;
                int n1 = next(k), n2 = n1 < t.Count ? next(n1) : t.Count;
                // multi-part names: schema (and database) prefixes go; sys.* and INFORMATION_SCHEMA.* are catalog views
                if ((x.Kind == 'i' || x.Kind == 'q') && n1 < t.Count && t[n1].Text == "." && n2 < t.Count && (t[n2].Kind == 'i' || t[n2].Kind == 'q'))
                {
                    string schema = x.Value;
                    if (schema.Equals("sys", StringComparison.OrdinalIgnoreCase) || schema.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase))
                    {
                        string view = schema.ToLowerInvariant() == "sys" ? "sys." + t[n2].Value.ToLowerInvariant() : "INFORMATION_SCHEMA." + t[n2].Value.ToUpperInvariant();
                        catalog.Add(view);
                        o.Add(new Tok { Kind = 'q', Text = Q(view) });
                        k = n2;
                        continue;
                    }
                    int n3 = next(n2);
                    bool isTable = !(n3 < t.Count && t[n3].Text == "(") || createTable;
                    if (schema.Equals("dbo", StringComparison.OrdinalIgnoreCase) || (n3 < t.Count && t[n3].Text == "." && isTable))
                    {
                        k = n1; // drop the prefix and its dot
                        continue;
                    }
                }
                if (x.Kind == 's') { o.Add(new Tok { Kind = 's', Text = "'" + x.Value.Replace("'", "''") + "'" }); continue; }
                if (x.Kind == 'q') { o.Add(new Tok { Kind = 'q', Text = Q(x.Value) }); continue; }
                if (x.Kind == 'v')
                {
                    string v = x.Text;
                    if (v.StartsWith("@@"))
                    {
                        // Only @@SPID, @@SERVERNAME and @@VERSION have values here. Any other @@
                        // function, such as @@ROWCOUNT or @@IDENTITY, reads as NULL, unlike SQL
                        // Server.
                        string val = v.ToUpperInvariant() == "@@SPID" ? Spid.ToString() : v.ToUpperInvariant() == "@@SERVERNAME" ? "'" + Environment.MachineName + "\\SQLEXPRESS'" : v.ToUpperInvariant() == "@@VERSION" ? "'Microsoft SQL Server 2022 (stand-in over SQLite) Express Edition'" : "NULL";
                        o.Add(new Tok { Kind = 'n', Text = val });
                        continue;
                    }
                    if (!vars.Contains(v, StringComparer.OrdinalIgnoreCase)) vars.Add(v);
                    o.Add(x);
                    continue;
                }
                if (up == "TOP" && n1 < t.Count)
                {
                    int e = n1;
                    if (t[n1].Text == "(") { e = next(n1); top = t[e].Text; e = next(e); }
                    else top = t[n1].Text;
                    k = e;
                    continue;
                }
                if (up == "GETDATE" || up == "SYSDATETIME" || up == "CURRENT_TIMESTAMP")
                {
                    if (up != "CURRENT_TIMESTAMP") k = next(n1);
                    o.Add(new Tok { Kind = 'i', Text = "(strftime('%Y-%m-%d %H:%M:%f','now','localtime'))" });
                    continue;
                }
                if (up == "DATEDIFF" && n1 < t.Count && t[n1].Text == "(")
                {
                    o.Add(x); o.Add(t[n1]); o.Add(new Tok { Kind = 's', Text = "'" + t[n2].Value + "'" });
                    k = n2;
                    continue;
                }
                if (up != null && Renames.TryGetValue(x.Text, out var rn) && n1 < t.Count && t[n1].Text == "(") { o.Add(new Tok { Kind = 'i', Text = rn }); continue; }
                if (up == "MAX" && o.Count > 0 && o.Last().Text == "(" && n1 < t.Count && t[n1].Text == ")" && o.Count > 1 && o[o.Count - 2].Kind == 'i' && Regex.IsMatch(o[o.Count - 2].Text, "char|binary", RegexOptions.IgnoreCase))
                {
                    o.Add(new Tok { Kind = 'n', Text = "-1" });
                    continue;
                }
                if (createTable && up == "IDENTITY")
                {
                    // INT IDENTITY(1,1) becomes SQLite's INTEGER PRIMARY KEY AUTOINCREMENT
                    int e = n1;
                    if (e < t.Count && t[e].Text == "(") { while (t[e].Text != ")") e++; }
                    k = e;
                    for (int b = o.Count - 1; b >= 0; b--) if (o[b].Kind == 'i') { o[b] = new Tok { Kind = 'i', Text = "INTEGER" }; break; }
                    o.Add(new Tok { Kind = 'i', Text = " PRIMARY KEY AUTOINCREMENT" });
                    // drop a later PRIMARY KEY [CLUSTERED] on the same column
                    int j = next(k);
                    while (j < t.Count && t[j].Text != "," && t[j].Text != ")")
                    {
                        if (t[j].Text.Equals("PRIMARY", StringComparison.OrdinalIgnoreCase))
                        {
                            int kk = next(j), after = next(kk);
                            if (after < t.Count && Regex.IsMatch(t[after].Text, "^(NON)?CLUSTERED$", RegexOptions.IgnoreCase)) kk = after;
                            for (int z = j; z <= kk; z++) t[z] = new Tok { Kind = 'w', Text = " " };
                            break;
                        }
                        j = next(j);
                    }
                    continue;
                }
                if (createTable && (up == "CLUSTERED" || up == "NONCLUSTERED")) continue;
                if (createTable && up == "FOREIGN")
                {
                    int kw = next(n1);
                    if (kw < t.Count && t[kw].Text.Equals("REFERENCES", StringComparison.OrdinalIgnoreCase)) { k = n1; continue; }
                }
                // a binary literal 0x0102FF is SQLite's blob X'0102FF'
                if (x.Kind == 'n' && x.Text.Length > 1 && char.ToUpperInvariant(x.Text[1]) == 'X') { string hex = x.Text.Substring(2); o.Add(new Tok { Kind = 'n', Text = "X'" + (hex.Length % 2 == 1 ? "0" : "") + hex + "'" }); continue; }
                if (x.Text == "+" && x.Kind == 'p' && IsConcat(t, k)) { o.Add(new Tok { Kind = 'p', Text = "||" }); continue; }
                o.Add(x);
            }
            string sql = string.Concat(o.Select(z => z.Text));
            // table-valued catalog functions: CROSS APPLY becomes a join on the handle; arguments of the others go
            sql = Regex.Replace(sql, @"CROSS\s+APPLY\s+(""sys\.dm_exec_sql_text"")\s*\(([^)]*)\)\s+(\w+)", "JOIN $1 $3 ON $3.handle = $2", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"(""sys\.dm_db_index_physical_stats"")\s*\((?:[^()]|\([^()]*\))*\)", "$1");
            // TOP becomes a single LIMIT appended to the end of the whole statement. As a result,
            // TOP n PERCENT, WITH TIES and TOP inside a subquery do not behave as they do in SQL
            // Server.
            if (top != null) sql = sql.TrimEnd() + " LIMIT " + top;
            return sql;
        }

        /// <summary>A + joins strings when an operand next to it, or next to a + chained to it, is a string literal.</summary>
        private static bool IsConcat(List<Tok> t, int k)
        {
            for (int dir = -1; dir <= 1; dir += 2)
            {
                int j = k;
                while (true)
                {
                    j += dir;
                    while (j >= 0 && j < t.Count && t[j].Kind == 'w') j += dir;
                    if (j < 0 || j >= t.Count) break;
                    if (t[j].Kind == 's') return true;
                    // skip one operand: a name, number, variable, or parenthesised group (with its function name)
                    if (t[j].Text == (dir < 0 ? ")" : "("))
                    {
                        int depth = 0;
                        for (; j >= 0 && j < t.Count; j += dir) { if (t[j].Text == "(") depth += dir > 0 ? 1 : -1; if (t[j].Text == ")") depth += dir > 0 ? -1 : 1; if (depth == 0) break; }
                        if (dir < 0) { int f = j - 1; while (f >= 0 && t[f].Kind == 'w') f--; if (f >= 0 && t[f].Kind == 'i') j = f; }
                    }
                    else if (t[j].Kind == 'i' || t[j].Kind == 'q' || t[j].Kind == 'n' || t[j].Kind == 'v')
                    {
                        if (dir > 0) { int f = j + 1; while (f < t.Count && t[f].Kind == 'w') f++; if (f < t.Count && t[f].Text == "(") { int depth = 0; for (j = f; j < t.Count; j++) { if (t[j].Text == "(") depth++; if (t[j].Text == ")" && --depth == 0) break; } } }
                    }
                    else break;
                    int n = j + dir;
                    while (n >= 0 && n < t.Count && t[n].Kind == 'w') n += dir;
                    if (n < 0 || n >= t.Count || t[n].Text != "+") break;
                    j = n;
                }
            }
            return false;
        }
    }
}
