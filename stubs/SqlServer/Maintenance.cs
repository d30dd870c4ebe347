// SQL Server stand-in: database files and maintenance (backup, restore, attach, detach, DBCC checks
// and repairs, recovery model, states, shrink, sys.database_files), done on the SQLite files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public partial class Server
    {
        internal static readonly byte[] Magic = Encoding.ASCII.GetBytes("SQLite format 3\0");

        /// <summary>Opens an ONLINE database's file as recovery would; one that can't be read becomes SUSPECT.</summary>
        internal bool Check(DbInfo db)
        {
            if (db.State == "SUSPECT") return false;
            if (db.State != "ONLINE" || (db.Id <= 4 && !File.Exists(db.Mdf)) || Readable(db.Mdf)) return true;
            db.State = "SUSPECT";
            SaveCatalog();
            Log("spid" + 0, $"Database '{db.Name}' cannot be opened due to inaccessible files or insufficient memory or disk space. The database is marked SUSPECT.");
            return false;
        }

        internal static bool Readable(string mdf)
        {
            try
            {
                using (var f = File.OpenRead(mdf))
                {
                    var head = new byte[16];
                    if (f.Length > 0 && (f.Read(head, 0, 16) < 16 || !head.SequenceEqual(Magic))) return false;
                }
                using (var c = new SqliteConnection("Data Source=" + mdf + ";FailIfMissing=True"))
                {
                    c.Open();
                    using (var cmd = new SqliteCommand("SELECT count(*) FROM sqlite_master", c)) cmd.ExecuteScalar();
                }
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    internal partial class Session
    {
        private const string BackupMark = "SQLSTANDIN-BACKUP 1";

        internal static long Pages(string file) { return File.Exists(file) ? Math.Max(1, (new FileInfo(file).Length + 8191) / 8192) : 0; }

        /// <summary>The log file holds the identity of its data file, so a log of another database is refused.</summary>
        internal static void WriteLog(DbInfo db)
        {
            File.WriteAllText(db.Ldf, "SQLSTANDIN-LOG " + Identity(db.Mdf) + "\n");
        }

        private static long Identity(string mdf)
        {
            using (var c = new SqliteConnection("Data Source=" + mdf + ";FailIfMissing=True"))
            {
                c.Open();
                using (var cmd = new SqliteCommand("PRAGMA user_version", c)) return Convert.ToInt64(cmd.ExecuteScalar());
            }
        }

        private DbInfo Db(string name)
        {
            return server.Find(Unbracket(name)) ?? throw new SqlError(911, $"Database '{Unbracket(name)}' does not exist. Make sure that the name is entered correctly.");
        }

        /// <summary>
        /// All percent messages go out at once after the work is done, and rpc is not used, whereas
        /// SQL Server sends them as the operation runs. STATS=25 gives 25, 50, 75 and 100.
        /// </summary>
        private static void Progress(TdsWriter w, bool rpc, int stats)
        {
            for (int p = stats; p <= 100; p += stats) w.Message(false, 3211, 10, $"{p} percent processed.");
        }

        private bool Maintenance(string s, TdsWriter w, bool rpc)
        {
            Match m;
            if ((m = Regex.Match(s, @"^IF\s+DB_ID\s*\((.+?)\)\s+IS\s+(NOT\s+)?NULL\s+(.+)$", I)).Success)
            {
                if ((server.Find(Unbracket(m.Groups[1].Value)) != null) == m.Groups[2].Success) Statement(m.Groups[3].Value, w, rpc);
                return true;
            }
            // CHECKPOINT only sends the done token here, whereas SQL Server writes the database's
            // dirty pages to disk.
            if (Regex.IsMatch(s, @"^CHECKPOINT$", I)) { Done(w, rpc, null); return true; }
            if ((m = Regex.Match(s, @"^ALTER\s+DATABASE\s+(.+?)\s+SET\s+(RECOVERY\s+(SIMPLE|FULL|BULK_LOGGED)|EMERGENCY|ONLINE|OFFLINE)(\s+WITH\s+ROLLBACK\s+IMMEDIATE)?$", I)).Success)
            {
                var db = Db(m.Groups[1].Value);
                string what = m.Groups[2].Value.ToUpperInvariant();
                // Only the recovery model name is stored; nothing in this method acts on it,
                // whereas in SQL Server, SIMPLE truncates the log at checkpoints.
                if (m.Groups[3].Success) db.Recovery = m.Groups[3].Value.ToUpperInvariant();
                else if (what == "ONLINE")
                {
                    if (!Server.Readable(db.Mdf)) { db.State = "SUSPECT"; server.SaveCatalog(); throw new SqlError(926, $"Database '{db.Name}' cannot be opened. It has been marked SUSPECT by recovery."); }
                    db.State = "ONLINE";
                }
                else
                {
                    // Other sessions are killed whether or not WITH ROLLBACK IMMEDIATE was given,
                    // whereas SQL Server without a termination clause waits for them to finish.
                    foreach (var o in server.SessionsIn(db.Name).Where(o => o != this)) o.Kill();
                    db.State = what;
                }
                server.SaveCatalog();
                server.Log("spid" + Spid, $"Setting database option {what} for database '{db.Name}'.");
                Done(w, rpc, null);
                return true;
            }
            if ((m = Regex.Match(s, @"^BACKUP\s+DATABASE\s+(.+?)\s+TO\s+DISK\s*=\s*(\S+)\s+WITH\s+(.*)$", I)).Success)
            {
                var db = Db(m.Groups[1].Value);
                string path = Arg(m.Groups[2].Value);
                string tmp = Path.Combine(server.DataFolder, Guid.NewGuid().ToString("N") + ".tmp");
                try
                {
                    using (var c = new SqliteConnection("Data Source=" + db.Mdf + ";FailIfMissing=True"))
                    {
                        c.Open();
                        using (var cmd = new SqliteCommand("VACUUM INTO @f", c)) { cmd.Parameters.AddWithValue("@f", tmp); cmd.ExecuteNonQuery(); }
                    }
                    byte[] data = File.ReadAllBytes(tmp);
                    using (var f = File.Create(path))
                    {
                        byte[] head = Encoding.UTF8.GetBytes($"{BackupMark}\n{db.Name}\t{db.DataName}\t{db.LogName}\t{data.Length}\n");
                        f.Write(head, 0, head.Length);
                        f.Write(data, 0, data.Length);
                    }
                }
                catch (SqliteException e) { throw new SqlError(3013, "BACKUP DATABASE is terminating abnormally. " + e.Message); }
                catch (IOException e) { throw new SqlError(3201, $"Cannot open backup device '{path}'. Operating system error: {e.Message}"); }
                finally { File.Delete(tmp); }
                var st = Regex.Match(m.Groups[3].Value, @"STATS\s*=\s*(\d+)", I);
                if (st.Success) Progress(w, rpc, int.Parse(st.Groups[1].Value));
                long pages = Pages(path);
                w.Message(false, 4035, 10, $"Processed {pages} pages for database '{db.Name}', file '{db.DataName}' on file 1.");
                // The elapsed time is a fixed 0.010 seconds, so the rate is pages*8/1024/0.01,
                // whereas SQL Server reports the measured time.
                w.Message(false, 3014, 10, $"BACKUP DATABASE successfully processed {pages} pages in 0.010 seconds ({pages * 8 / 1024.0 / 0.01:0.000} MB/sec).");
                server.Log("Backup", $"Database backed up. Database: {db.Name}, pages dumped: {pages}, backup device: '{path}'.");
                Done(w, rpc, null);
                return true;
            }
            if ((m = Regex.Match(s, @"^RESTORE\s+FILELISTONLY\s+FROM\s+DISK\s*=\s*(\S+)$", I)).Success)
            {
                var head = ReadBackup(Arg(m.Groups[1].Value), out _);
                var cols = new List<Column>();
                // Only seven columns are returned, whereas SQL Server's FILELISTONLY result has
                // many more. MaxSize and the log file's Size are fixed values here.
                foreach (var n in new[] { "LogicalName", "PhysicalName", "Type", "FileGroupName" }) cols.Add(new Column { Name = n });
                cols.Add(new Column { Name = "Size", Type = 0x26, Size = 8 });
                cols.Add(new Column { Name = "MaxSize", Type = 0x26, Size = 8 });
                cols.Add(new Column { Name = "FileId", Type = 0x26, Size = 8 });
                w.Columns(cols);
                w.Row(cols, new object[] { head[1], Path.Combine(server.DataFolder, head[0] + ".mdf"), "D", "PRIMARY", long.Parse(head[3]), 35184372080640L, 1L });
                w.Row(cols, new object[] { head[2], Path.Combine(server.DataFolder, head[0] + "_log.ldf"), "L", null, 8192L, 2199023255552L, 2L });
                Done(w, rpc, 2);
                return true;
            }
            if ((m = Regex.Match(s, @"^RESTORE\s+DATABASE\s+(.+?)\s+FROM\s+DISK\s*=\s*(\S+)\s+WITH\s+(.*)$", I)).Success)
            {
                string name = Unbracket(m.Groups[1].Value), path = Arg(m.Groups[2].Value), opts = m.Groups[3].Value;
                var head = ReadBackup(path, out byte[] data);
                var db = server.Find(name);
                if (db != null && server.SessionsIn(db.Name).Any(o => o != this))
                    throw new SqlError(3101, "Exclusive access could not be obtained because the database is in use.");
                if (db != null && !Regex.IsMatch(opts, @"\bREPLACE\b", I) && !db.Name.Equals(head[0], StringComparison.OrdinalIgnoreCase))
                    throw new SqlError(3154, "The backup set holds a backup of a database other than the existing '" + db.Name + "' database.");
                string mdf = db?.Mdf ?? Path.Combine(server.DataFolder, name + ".mdf"), ldf = db?.Ldf ?? Path.Combine(server.DataFolder, name + "_log.ldf");
                foreach (Match mv in Regex.Matches(opts, @"MOVE\s+(\S+)\s+TO\s+([^,]+)", I))
                {
                    string logical = Arg(mv.Groups[1].Value), target = Arg(mv.Groups[2].Value);
                    if (logical.Equals(head[1], StringComparison.OrdinalIgnoreCase)) mdf = target;
                    else if (logical.Equals(head[2], StringComparison.OrdinalIgnoreCase)) ldf = target;
                }
                SqliteConnection.ClearAllPools();
                if (db != null && db.Mdf != mdf && File.Exists(db.Mdf)) File.Delete(db.Mdf);
                File.WriteAllBytes(mdf, data);
                if (db == null) db = AddDatabase(name, mdf, ldf);
                db.Mdf = mdf; db.Ldf = ldf; db.DataName = head[1]; db.LogName = head[2]; db.State = "ONLINE";
                WriteLog(db);
                server.SaveCatalog();
                var st = Regex.Match(opts, @"STATS\s*=\s*(\d+)", I);
                if (st.Success) Progress(w, rpc, int.Parse(st.Groups[1].Value));
                // The time is fixed here too, and the error log line gives the first and last LSN
                // as 1, whereas SQL Server reports the real values.
                w.Message(false, 3014, 10, $"RESTORE DATABASE successfully processed {Pages(mdf)} pages in 0.010 seconds.");
                server.Log("Backup", $"Database was restored: Database: {db.Name}, creation date(time), first LSN: 1, last LSN: 1, backup device: '{path}'.");
                Done(w, rpc, null);
                return true;
            }
            if ((m = Regex.Match(s, @"^CREATE\s+DATABASE\s+(.+?)\s+ON\s+\(\s*FILENAME\s*=\s*(N?'(?:[^']|'')*')\s*\)(?:\s*,\s*\(\s*FILENAME\s*=\s*(N?'(?:[^']|'')*')\s*\))?\s+FOR\s+(ATTACH_REBUILD_LOG|ATTACH)$", I)).Success)
            {
                string name = Unbracket(m.Groups[1].Value), mdf = Arg(m.Groups[2].Value), ldf = m.Groups[3].Success ? Arg(m.Groups[3].Value) : null;
                if (server.Find(name) != null) throw new SqlError(1801, $"Database '{name}' already exists. Choose a different database name.");
                if (!File.Exists(mdf)) throw new SqlError(5120, $"Unable to open the physical file \"{mdf}\". Operating system error 2: \"2(The system cannot find the file specified.)\".");
                if (!Server.Readable(mdf)) throw new SqlError(5172, $"The header for file '{mdf}' is not a valid database file header. The FILE SIZE property is incorrect.");
                bool rebuild = m.Groups[4].Value.ToUpperInvariant() == "ATTACH_REBUILD_LOG" || ldf == null;
                if (!rebuild)
                {
                    if (!File.Exists(ldf)) throw new SqlError(5120, $"Unable to open the physical file \"{ldf}\". Operating system error 2: \"2(The system cannot find the file specified.)\".");
                    if (File.ReadAllText(ldf).Trim() != "SQLSTANDIN-LOG " + Identity(mdf))
                        throw new SqlError(9003, $"The log scan number passed to log scan in database '{name}' is not valid. This error may indicate data corruption or that the log file (.ldf) does not match the data file (.mdf).");
                }
                var db = AddDatabase(name, mdf, ldf ?? Path.Combine(Path.GetDirectoryName(mdf), Path.GetFileNameWithoutExtension(mdf) + "_log.ldf"));
                if (rebuild)
                {
                    WriteLog(db);
                    w.Message(false, 5105, 10, $"New log file '{db.Ldf}' was created.");
                }
                server.Log("spid" + Spid, $"Database '{name}' was attached from '{mdf}'.");
                Done(w, rpc, null);
                return true;
            }
            // Anything after the database name, such as @skipchecks, is matched and ignored here.
            if ((m = Regex.Match(s, @"^EXEC(?:UTE)?\s+sp_detach_db\s+(?:@dbname\s*=\s*)?(N?'(?:[^']|'')*'|\[[^\]]+\]|\w+)(?:\s*,.*)?$", I)).Success)
            {
                var db = Db(m.Groups[1].Value);
                if (db.Id <= 4) throw new SqlError(7940, "System databases master, model, msdb, and tempdb cannot be detached.");
                if (server.SessionsIn(db.Name).Any()) throw new SqlError(3703, $"Cannot detach the database '{db.Name}' because it is currently in use.");
                lock (server.Databases) server.Databases.Remove(db);
                server.SaveCatalog();
                SqliteConnection.ClearAllPools();
                server.Log("spid" + Spid, $"Database '{db.Name}' was detached; its files stay on disk.");
                Done(w, rpc, null);
                return true;
            }
            // Only this command text is accepted, and whatever follows REBUILD, WITH options
            // included, is ignored. Each table gets a SQLite REINDEX, then the whole file a
            // VACUUM.
            if ((m = Regex.Match(s, @"^EXEC(?:UTE)?\s+sp_MSforeachtable\s+N?'ALTER INDEX ALL ON \? REBUILD.*'$", I)).Success)
            {
                RefreshTables();
                foreach (var t in Tables) Exec("REINDEX " + Q(t));
                // the rebuilt indexes are laid out in order, as a rebuild does; a damaged file keeps its layout
                try { Exec("VACUUM"); } catch (SqliteException) { }
                Done(w, rpc, null);
                return true;
            }
            if (Regex.IsMatch(s, @"^EXEC(?:UTE)?\s+sp_updatestats$", I))
            {
                RefreshTables();
                foreach (var t in Tables)
                {
                    try { Exec("ANALYZE " + Q(t)); w.Message(false, 15651, 10, $"Updating [dbo].[{t}]"); }
                    catch (SqliteException) { w.Message(false, 15651, 10, $"Updating [dbo].[{t}] could not read the table; its statistics were not updated."); }
                }
                w.Message(false, 15005, 10, "Statistics for all tables have been updated.");
                Done(w, rpc, null);
                return true;
            }
            // The target percent is accepted and ignored; the whole file is vacuumed rather than
            // shrunk toward a target.
            if ((m = Regex.Match(s, @"^DBCC\s+SHRINKDATABASE\s*\(\s*(.+?)\s*(?:,\s*\d+\s*)?\)$", I)).Success)
            {
                Vacuum(Db(m.Groups[1].Value));
                Done(w, rpc, null);
                return true;
            }
            // The target size is ignored. Shrinking the log rewrites it to its one identity line,
            // and shrinking the data file vacuums it.
            if ((m = Regex.Match(s, @"^DBCC\s+SHRINKFILE\s*\(\s*(.+?)\s*(?:,\s*\d+\s*)?\)$", I)).Success)
            {
                string logical = Unbracket(m.Groups[1].Value);
                var db = server.Find(Database);
                if (logical.Equals(db.LogName, StringComparison.OrdinalIgnoreCase)) WriteLog(db);
                else if (logical.Equals(db.DataName, StringComparison.OrdinalIgnoreCase)) Vacuum(db);
                else throw new SqlError(8985, $"Could not locate file '{logical}' for database '{db.Name}' in sys.database_files. The file either does not exist, or was dropped.");
                Done(w, rpc, null);
                return true;
            }
            if ((m = Regex.Match(s, @"^DBCC\s+(CHECKTABLE|CHECKDB)\s*\(\s*([^,)]+?)\s*(?:,\s*(REPAIR_REBUILD|REPAIR_ALLOW_DATA_LOSS)\s*)?\)\s*(?:WITH\s+(.*))?$", I)).Success)
            {
                bool table = m.Groups[1].Value.ToUpperInvariant() == "CHECKTABLE";
                // NO_INFOMSGS is the only WITH option that has any effect; others are accepted and
                // ignored.
                bool quiet = Regex.IsMatch(m.Groups[4].Value, "NO_INFOMSGS", I);
                if (table) CheckTable(TableName(m.Groups[2].Value), w, quiet);
                else CheckDb(Db(m.Groups[2].Value), m.Groups[3].Value.ToUpperInvariant(), w, quiet);
                Done(w, rpc, null);
                return true;
            }
            return false;
        }

        private string[] ReadBackup(string path, out byte[] data)
        {
            byte[] all;
            try { all = File.ReadAllBytes(path); }
            catch (Exception) { throw new SqlError(3201, $"Cannot open backup device '{path}'. Operating system error 2(The system cannot find the file specified.)."); }
            int nl1 = Array.IndexOf(all, (byte)'\n'), nl2 = nl1 < 0 ? -1 : Array.IndexOf(all, (byte)'\n', nl1 + 1);
            if (nl2 < 0 || Encoding.UTF8.GetString(all, 0, nl1) != BackupMark)
                throw new SqlError(3241, $"The media family on device '{path}' is incorrectly formed. SQL Server cannot process this media family.");
            var head = Encoding.UTF8.GetString(all, nl1 + 1, nl2 - nl1 - 1).Split('\t');
            data = all.Skip(nl2 + 1).ToArray();
            return head;
        }

        private void Vacuum(DbInfo db)
        {
            bool mine = db.Name.Equals(Database, StringComparison.OrdinalIgnoreCase);
            if (mine) { Exec("VACUUM"); return; }
            using (var c = new SqliteConnection("Data Source=" + db.Mdf + ";FailIfMissing=True"))
            {
                c.Open();
                using (var cmd = new SqliteCommand("VACUUM", c)) cmd.ExecuteNonQuery();
            }
        }

        /// <summary>SQLite's integrity check of one table and its indexes; findings as they would read in SQL Server.</summary>
        private static List<string> Findings(SqliteConnection c, string table)
        {
            var found = new List<string>();
            try
            {
                using (var cmd = new SqliteCommand($"PRAGMA integrity_check({Q(table)})", c))
                using (var r = cmd.ExecuteReader())
                    while (r.Read()) if (r.GetString(0) != "ok") found.Add(r.GetString(0));
                using (var cmd = new SqliteCommand($"SELECT count(*) FROM {Q(table)}", c)) cmd.ExecuteScalar();
            }
            catch (SqliteException e) { found.Add(e.Message.Replace("\r", " ").Replace("\n", " ")); }
            return found;
        }

        private static long RowCount(SqliteConnection c, string table)
        {
            try { using (var cmd = new SqliteCommand($"SELECT count(*) FROM {Q(table)}", c)) return Convert.ToInt64(cmd.ExecuteScalar()); }
            catch (SqliteException) { return 0; }
        }

        private static void Report(TdsWriter w, string check, string table, List<string> found, long rows, bool quiet)
        {
            if (found.Count == 0)
            {
                if (quiet) return;
                w.Message(false, 2536, 10, $"DBCC results for '{table}'.");
                // The page count is estimated as rows/50, at least 1, rather than read from
                // storage; 120 rows give 2 pages.
                w.Message(false, 2593, 10, $"There are {rows} rows in {Math.Max(1, rows / 50)} pages for object \"{table}\".");
                return;
            }
            foreach (var f in found) w.Message(true, 8928, 16, $"Object ID {ObjectId(table)}, index ID 0, partition ID 1, alloc unit ID 1 (type In-row data): Page could not be processed. See other errors for details. {f}");
            w.Message(true, 8990, 16, $"{check} found 0 allocation errors and {found.Count} consistency errors in table '{table}' (object ID {ObjectId(table)}).");
        }

        private void CheckTable(string table, TdsWriter w, bool quiet)
        {
            RequireTable(table);
            var found = Findings(conn, table);
            Report(w, "CHECKTABLE", table, found, RowCount(conn, table), quiet);
            if (found.Count > 0) server.Log("spid" + Spid, $"DBCC CHECKTABLE ({Database}.dbo.{table}) found {found.Count} errors.");
            if (!quiet) w.Message(false, 2528, 10, "DBCC execution completed. If DBCC printed error messages, contact your system administrator.");
        }

        private void CheckDb(DbInfo db, string repair, TdsWriter w, bool quiet)
        {
            if (repair != "" && db.Access != "SINGLE_USER" && db.State != "EMERGENCY")
                throw new SqlError(7919, "Repair statement not processed. Database needs to be in single user mode.");
            if (db.State == "SUSPECT") throw new SqlError(926, $"Database '{db.Name}' cannot be opened. It has been marked SUSPECT by recovery.");
            bool mine = db.Name.Equals(Database, StringComparison.OrdinalIgnoreCase);
            if (repair == "REPAIR_ALLOW_DATA_LOSS") { if (mine) CloseDb(); Rebuild(db, w); if (mine) OpenDb(); }
            int errors = 0;
            using (var c = new SqliteConnection("Data Source=" + db.Mdf + ";FailIfMissing=True"))
            {
                c.Open();
                if (repair == "REPAIR_REBUILD") using (var cmd = new SqliteCommand("REINDEX", c)) try { cmd.ExecuteNonQuery(); } catch (SqliteException) { }
                var tables = new List<string>();
                try
                {
                    using (var cmd = new SqliteCommand("SELECT name FROM sqlite_master WHERE type='table' AND name NOT LIKE 'sqlite_%' ORDER BY name", c))
                    using (var r = cmd.ExecuteReader()) while (r.Read()) tables.Add(r.GetString(0));
                }
                catch (SqliteException e) { errors++; w.Message(true, 8921, 16, "Check terminated. A failure was detected while collecting facts. " + e.Message); }
                if (!quiet) w.Message(false, 2536, 10, $"DBCC results for '{db.Name}'.");
                foreach (var t in tables)
                {
                    var found = Findings(c, t);
                    errors += found.Count;
                    Report(w, "CHECKDB", t, found, RowCount(c, t), quiet);
                }
            }
            if (errors > 0)
            {
                // Allocation errors are always reported as 0 here, and the log says 0 errors
                // repaired even after a repair option ran, whereas SQL Server counts both.
                w.Message(true, 8989, 16, $"CHECKDB found 0 allocation errors and {errors} consistency errors in database '{db.Name}'.");
                w.Message(true, 8958, 16, "repair_allow_data_loss is the minimum repair level for the errors found by DBCC CHECKDB.");
                server.Log("spid" + Spid, $"DBCC CHECKDB ({db.Name}) found {errors} errors and repaired 0 errors.");
            }
            else if (!quiet) w.Message(false, 8989, 10, $"CHECKDB found 0 allocation errors and 0 consistency errors in database '{db.Name}'.");
            if (!quiet) w.Message(false, 2528, 10, "DBCC execution completed. If DBCC printed error messages, contact your system administrator.");
        }

        /// <summary>REPAIR_ALLOW_DATA_LOSS: a new file from the schema and every row that can still be read; the rest is dropped and reported.</summary>
        private void Rebuild(DbInfo db, TdsWriter w)
        {
            SqliteConnection.ClearAllPools();
            using (var f = new FileStream(db.Mdf, FileMode.Open, FileAccess.ReadWrite))
                if (f.Length >= 100) { f.Write(Server.Magic, 0, 16); w.Message(false, 8945, 10, "Repair: the database file header has been rebuilt."); }
            string fresh = db.Mdf + ".repair";
            File.Delete(fresh);
            using (var src = new SqliteConnection("Data Source=" + db.Mdf + ";FailIfMissing=True"))
            using (var dst = new SqliteConnection("Data Source=" + fresh))
            {
                src.Open(); dst.Open();
                long identity = 0;
                try { using (var cmd = new SqliteCommand("PRAGMA user_version", src)) identity = Convert.ToInt64(cmd.ExecuteScalar()); } catch (SqliteException) { }
                using (var cmd = new SqliteCommand("PRAGMA user_version=" + identity, dst)) cmd.ExecuteNonQuery();
                var schema = new List<string[]>();
                try
                {
                    using (var cmd = new SqliteCommand("SELECT type, name, sql FROM sqlite_master WHERE sql IS NOT NULL AND name NOT LIKE 'sqlite_%' ORDER BY type DESC", src))
                    using (var r = cmd.ExecuteReader()) while (r.Read()) schema.Add(new[] { r.GetString(0), r.GetString(1), r.GetString(2) });
                }
                catch (SqliteException e) { w.Message(false, 8945, 10, "Repair: the schema could not be read and was lost. " + e.Message); }
                foreach (var obj in schema.Where(o => o[0] == "table"))
                {
                    using (var cmd = new SqliteCommand(obj[2], dst)) cmd.ExecuteNonQuery();
                    var cols = new List<string>();
                    using (var cmd = new SqliteCommand($"PRAGMA table_info({Q(obj[1])})", dst))
                    using (var r = cmd.ExecuteReader()) while (r.Read()) cols.Add(Q(r.GetString(1)));
                    string list = string.Join(",", cols);
                    long kept = 0, lost = 0, max = 0;
                    try { using (var cmd = new SqliteCommand($"SELECT max(rowid) FROM {Q(obj[1])}", src)) { var top = cmd.ExecuteScalar(); max = top is DBNull ? 0 : Convert.ToInt64(top); } }
                    catch (SqliteException) { max = 100000; }
                    using (var tx = dst.BeginTransaction())
                    {
                        long misses = 0;
                        for (long id = 1; id <= max && misses < 5000; id++)
                        {
                            try
                            {
                                using (var sel = new SqliteCommand($"SELECT rowid,{list} FROM {Q(obj[1])} WHERE rowid=@id", src))
                                {
                                    sel.Parameters.AddWithValue("@id", id);
                                    using (var r = sel.ExecuteReader())
                                    {
                                        if (!r.Read()) { misses++; continue; }
                                        misses = 0;
                                        using (var ins = new SqliteCommand($"INSERT INTO {Q(obj[1])} (rowid,{list}) VALUES ({string.Join(",", Enumerable.Range(0, cols.Count + 1).Select(i => "@v" + i))})", dst))
                                        {
                                            for (int i = 0; i <= cols.Count; i++) ins.Parameters.AddWithValue("@v" + i, r.GetValue(i));
                                            ins.ExecuteNonQuery();
                                        }
                                        kept++;
                                    }
                                }
                            }
                            catch (SqliteException) { lost++; }
                        }
                        tx.Commit();
                    }
                    if (lost > 0 || max == 100000) w.Message(false, 8945, 10, $"Repair: {(max == 100000 ? "rows" : lost.ToString())} rows that could not be read from table '{obj[1]}' were dropped; {kept} rows kept.");
                }
                foreach (var obj in schema.Where(o => o[0] != "table"))
                    try { using (var cmd = new SqliteCommand(obj[2], dst)) cmd.ExecuteNonQuery(); } catch (SqliteException) { }
            }
            SqliteConnection.ClearAllPools();
            File.Copy(fresh, db.Mdf, true);
            File.Delete(fresh);
            WriteLog(db);
            server.Log("spid" + Spid, $"DBCC CHECKDB ({db.Name}, REPAIR_ALLOW_DATA_LOSS) rebuilt the database from its readable rows.");
        }
    }
}
