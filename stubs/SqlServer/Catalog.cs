// SQL Server stand-in: catalog views computed from the SQLite files, foreign keys, and the T-SQL
// functions the program calls, registered with SQLite.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    internal class ForeignKey
    {
        public string Name, Table, Column, RefTable;
        public int Start, End; // token range in the table's CREATE statement
    }

    internal partial class Session
    {
        static Session()
        {
            foreach (var f in new[] { typeof(ObjectIdFn), typeof(ObjectNameFn), typeof(ObjectSchemaNameFn), typeof(DbIdFn), typeof(DbNameFn), typeof(ColumnPropertyFn), typeof(DateDiffFn), typeof(ServerPropertyFn), typeof(FilePropertyFn), typeof(DataLengthFn) })
                SqliteFunction.RegisterFunction(f);
        }

        private static readonly Dictionary<string, string> Views = new Dictionary<string, string>
        {
            { "sys.databases", "name NVARCHAR(128), database_id INT, state TINYINT, state_desc NVARCHAR(60), user_access_desc NVARCHAR(60), recovery_model_desc NVARCHAR(60)" },
            { "INFORMATION_SCHEMA.TABLES", "TABLE_CATALOG NVARCHAR(128), TABLE_SCHEMA NVARCHAR(128), TABLE_NAME NVARCHAR(128), TABLE_TYPE VARCHAR(10)" },
            { "INFORMATION_SCHEMA.COLUMNS", "TABLE_CATALOG NVARCHAR(128), TABLE_SCHEMA NVARCHAR(128), TABLE_NAME NVARCHAR(128), COLUMN_NAME NVARCHAR(128), ORDINAL_POSITION INT, COLUMN_DEFAULT NVARCHAR(4000), IS_NULLABLE VARCHAR(3), DATA_TYPE NVARCHAR(128), CHARACTER_MAXIMUM_LENGTH INT, NUMERIC_PRECISION TINYINT, NUMERIC_SCALE INT" },
            { "INFORMATION_SCHEMA.TABLE_CONSTRAINTS", "CONSTRAINT_CATALOG NVARCHAR(128), CONSTRAINT_SCHEMA NVARCHAR(128), CONSTRAINT_NAME NVARCHAR(128), TABLE_CATALOG NVARCHAR(128), TABLE_SCHEMA NVARCHAR(128), TABLE_NAME NVARCHAR(128), CONSTRAINT_TYPE VARCHAR(11)" },
            { "INFORMATION_SCHEMA.KEY_COLUMN_USAGE", "CONSTRAINT_NAME NVARCHAR(128), TABLE_SCHEMA NVARCHAR(128), TABLE_NAME NVARCHAR(128), COLUMN_NAME NVARCHAR(128), ORDINAL_POSITION INT" },
            { "sys.foreign_keys", "name NVARCHAR(128), object_id INT, parent_object_id INT, referenced_object_id INT, type CHAR(2), type_desc NVARCHAR(60)" },
            { "sys.database_files", "file_id INT, name NVARCHAR(128), type TINYINT, type_desc NVARCHAR(60), physical_name NVARCHAR(260), size INT, max_size INT, growth INT, is_percent_growth BIT" },
            { "sys.sysprocesses", "spid SMALLINT, status NCHAR(30), loginame NCHAR(128), hostname NCHAR(128), dbid SMALLINT, cmd NCHAR(32), cpu INT, login_time DATETIME" },
            { "sys.dm_exec_requests", "session_id SMALLINT, status NVARCHAR(30), blocking_session_id SMALLINT, database_id SMALLINT, total_elapsed_time INT, wait_type NVARCHAR(60), cpu_time INT, sql_handle INT, statement_start_offset INT, statement_end_offset INT" },
            { "sys.dm_exec_sql_text", "handle INT, text NVARCHAR(-1)" },
            { "sys.server_principals", "name NVARCHAR(128), principal_id INT, sid NVARCHAR(100), type CHAR(1), type_desc NVARCHAR(60)" },
            { "sys.database_principals", "name NVARCHAR(128), principal_id INT, type CHAR(1), type_desc NVARCHAR(60), sid NVARCHAR(100)" },
            { "sys.indexes", "object_id INT, index_id INT, name NVARCHAR(128), type_desc NVARCHAR(60)" },
            { "sys.dm_db_index_physical_stats", "object_id INT, index_id INT, index_type_desc NVARCHAR(60), avg_fragmentation_in_percent FLOAT, page_count BIGINT" },
            { "sys.dm_db_missing_index_details", "index_handle INT, database_id SMALLINT, object_id INT, statement NVARCHAR(4000), equality_columns NVARCHAR(4000), inequality_columns NVARCHAR(4000), included_columns NVARCHAR(4000)" },
            { "sys.dm_db_missing_index_groups", "index_group_handle INT, index_handle INT" },
            { "sys.dm_db_missing_index_group_stats", "group_handle INT, user_seeks BIGINT, user_scans BIGINT, avg_user_impact FLOAT" },
            { "sys.tables", "name NVARCHAR(128), object_id INT, schema_id INT, type CHAR(2)" },
        };

        /// <summary>Fills the temporary table that stands for a catalog view with what the files hold now.</summary>
        private void BuildCatalog(string view)
        {
            if (!Views.TryGetValue(view, out var columns)) throw new SqlError(208, $"Invalid object name '{view}'.");
            Exec($"CREATE TEMP TABLE IF NOT EXISTS {Q(view)} ({columns})");
            Exec($"DELETE FROM temp.{Q(view)}");
            var rows = new List<object[]>();
            switch (view)
            {
                case "sys.databases":
                    List<DbInfo> dbs;
                    lock (server.Databases) dbs = server.Databases.ToList();
                    foreach (var d in dbs) server.Check(d);
                    rows.AddRange(dbs.Select(d => new object[] { d.Name, d.Id, d.StateCode, d.State, d.Access, d.Recovery }));
                    break;
                case "INFORMATION_SCHEMA.TABLES":
                    rows.AddRange(Tables.Select(t => new object[] { Database, "dbo", t, "BASE TABLE" }));
                    break;
                case "sys.database_files":
                    var me = server.Find(Database);
                    rows.Add(new object[] { 1, me.DataName, 0, "ROWS", me.Mdf, Pages(me.Mdf), -1, 8192, false });
                    rows.Add(new object[] { 2, me.LogName, 1, "LOG", me.Ldf, Pages(me.Ldf), 268435456, 8192, false });
                    break;
                case "sys.sysprocesses":
                case "sys.dm_exec_requests":
                case "sys.dm_exec_sql_text":
                    List<Session> all;
                    lock (server.Sessions) all = server.Sessions.ToList();
                    foreach (var o in all)
                    {
                        string sql = o.CurrentSql;
                        int dbid = server.Find(o.Database)?.Id ?? 0;
                        if (view == "sys.sysprocesses") rows.Add(new object[] { o.Spid, sql != null ? "runnable" : "sleeping", o.Login, o.Host, dbid, sql != null ? "SELECT" : "AWAITING COMMAND", 0, o.LoginTime });
                        else if (sql == null) continue;
                        else if (view == "sys.dm_exec_sql_text") rows.Add(new object[] { o.Spid, sql });
                        else
                        {
                            int blocker = o.WaitType == "LCK_M_X" ? all.Where(b => b != o && b.InTransaction && b.Database == o.Database).Select(b => b.Spid).FirstOrDefault() : 0;
                            // The blocker is the first other session in the same database with an
                            // open transaction, where SQL Server names the session that holds the
                            // lock.
                            rows.Add(new object[] { o.Spid, o.WaitType != null ? "suspended" : "running", blocker, dbid, (int)(DateTime.Now - o.RequestStart).TotalMilliseconds, o.WaitType, 0, o.Spid, 0, -1 });
                        }
                    }
                    break;
                case "sys.server_principals":
                    lock (server.Logins) rows.AddRange(server.Logins.Select((l, i) => new object[] { l.Key, i == 0 ? 1 : 256 + i, l.Value[1], "S", "SQL_LOGIN" }));
                    break;
                case "sys.database_principals":
                    rows.Add(new object[] { "dbo", 1, "S", "SQL_USER", "0x01" });
                    rows.Add(new object[] { "guest", 2, "S", "SQL_USER", "0x00" });
                    rows.Add(new object[] { "INFORMATION_SCHEMA", 3, "S", "SQL_USER", null });
                    rows.Add(new object[] { "sys", 4, "S", "SQL_USER", null });
                    EnsureUsers();
                    using (var c = new SqliteCommand("SELECT name, principal_id, sid FROM __sys_users ORDER BY principal_id", conn))
                    using (var r = c.ExecuteReader()) while (r.Read()) rows.Add(new object[] { r.GetString(0), r.GetInt64(1), "S", "SQL_USER", r.IsDBNull(2) ? null : r.GetString(2) });
                    break;
                case "sys.indexes":
                    rows.AddRange(Indexes().Select(x => x.Take(4).ToArray()));
                    break;
                case "sys.dm_db_index_physical_stats":
                    rows.AddRange(PhysicalStats());
                    break;
                case "sys.dm_db_missing_index_details":
                case "sys.dm_db_missing_index_groups":
                case "sys.dm_db_missing_index_group_stats":
                    List<MissingIndex> missing;
                    lock (server.Missing) missing = server.Missing.Where(x => x.Database == Database && Tables.Contains(x.Table) && !Covered(x)).ToList();
                    int me2 = server.Find(Database).Id;
                    foreach (var x in missing)
                        rows.Add(view.EndsWith("details") ? new object[] { x.Handle, me2, ObjectId(x.Table), $"[{Database}].[dbo].[{x.Table}]", x.Equality == "" ? null : x.Equality, x.Inequality == "" ? null : x.Inequality, null }
                               : view.EndsWith("groups") ? new object[] { x.Handle, x.Handle }
                               : new object[] { x.Handle, x.Seeks, x.Scans, 90.0 });
                    break;
                case "sys.tables":
                    rows.AddRange(Tables.Select(t => new object[] { t, ObjectId(t), 1, "U" }));
                    break;
                case "sys.foreign_keys":
                    rows.AddRange(ForeignKeys().Select(f => new object[] { f.Name, ObjectId("fk:" + f.Name), ObjectId(f.Table), ObjectId(f.RefTable), "F", "FOREIGN_KEY_CONSTRAINT" }));
                    break;
                default:
                    var foreignKeys = view == "INFORMATION_SCHEMA.TABLE_CONSTRAINTS" ? ForeignKeys() : null;
                    foreach (var t in Tables)
                    {
                        string pkName = PrimaryKeyName(t);
                        var info = TableInfo(t);
                        foreach (var c in info)
                        {
                            if (view == "INFORMATION_SCHEMA.COLUMNS")
                            {
                                TypeParts(c.Type, out string dt, out int? len, out int? prec, out int? scale);
                                // Here a key column that is not declared NOT NULL counts as
                                // nullable unless its type is int; SQL Server reports every
                                // primary key column as NO.
                                rows.Add(new object[] { Database, "dbo", t, c.Name, c.Cid + 1, DefaultText(c.Default), c.NotNull || c.Pk > 0 && dt == "int" ? "NO" : "YES", dt, len, prec, scale });
                            }
                            else if (c.Pk > 0 && view == "INFORMATION_SCHEMA.KEY_COLUMN_USAGE")
                                rows.Add(new object[] { pkName, "dbo", t, c.Name, c.Pk });
                        }
                        if (view == "INFORMATION_SCHEMA.TABLE_CONSTRAINTS")
                        {
                            if (info.Any(c => c.Pk > 0)) rows.Add(new object[] { Database, "dbo", pkName, Database, "dbo", t, "PRIMARY KEY" });
                            foreach (var f in foreignKeys.Where(f => f.Table == t)) rows.Add(new object[] { Database, "dbo", f.Name, Database, "dbo", t, "FOREIGN KEY" });
                        }
                    }
                    break;
            }
            int n = columns.Split(',').Length;
            using (var c = new SqliteCommand($"INSERT INTO temp.{Q(view)} VALUES ({string.Join(",", Enumerable.Range(0, n).Select(i => "@c" + i))})", conn))
                foreach (var r in rows)
                {
                    c.Parameters.Clear();
                    for (int i = 0; i < n; i++) c.Parameters.AddWithValue("@c" + i, r[i] ?? DBNull.Value);
                    c.ExecuteNonQuery();
                }
        }

        internal class ColInfo { public int Cid, Pk; public string Name, Type, Default; public bool NotNull; }

        internal List<ColInfo> TableInfo(string table)
        {
            var list = new List<ColInfo>();
            using (var c = new SqliteCommand($"PRAGMA table_info({Q(table)})", conn))
            using (var r = c.ExecuteReader())
                while (r.Read())
                    list.Add(new ColInfo { Cid = Convert.ToInt32(r[0]), Name = r[1].ToString(), Type = r[2].ToString(), NotNull = Convert.ToInt32(r[3]) != 0, Default = r.IsDBNull(4) ? null : r[4].ToString(), Pk = Convert.ToInt32(r[5]) });
            return list;
        }

        internal long FreePages() { using (var c = new SqliteCommand("PRAGMA freelist_count", conn)) return Convert.ToInt64(c.ExecuteScalar()); }
        internal long PageSize() { using (var c = new SqliteCommand("PRAGMA page_size", conn)) return Convert.ToInt64(c.ExecuteScalar()); }

        internal string CreateSql(string table)
        {
            using (var c = new SqliteCommand("SELECT sql FROM sqlite_master WHERE type='table' AND name=@t COLLATE NOCASE", conn))
            {
                c.Parameters.AddWithValue("@t", table);
                return Convert.ToString(c.ExecuteScalar());
            }
        }

        private string PrimaryKeyName(string table)
        {
            var m = Regex.Match(CreateSql(table), @"CONSTRAINT\s+(""(?:[^""]|"""")*""|\w+)\s+PRIMARY\s+KEY", RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value.Trim('"').Replace("\"\"", "\"") : "PK__" + table;
        }

        /// <summary>SQL Server's DATA_TYPE and sizes for a declared type such as NVARCHAR(50), DECIMAL(10,2) or INTEGER.</summary>
        internal static void TypeParts(string decl, out string dt, out int? len, out int? prec, out int? scale)
        {
            var m = Regex.Match(decl ?? "", @"^\s*(\w+)\s*(?:\(\s*(-?\d+)\s*(?:,\s*(\d+))?\s*\))?");
            dt = m.Success ? m.Groups[1].Value.ToLowerInvariant() : "nvarchar";
            if (dt == "integer") dt = "int";
            len = prec = scale = null;
            int? a = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : (int?)null, b = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : (int?)null;
            switch (dt)
            {
                case "char": case "varchar": case "nchar": case "nvarchar": case "binary": case "varbinary": len = a ?? 1; break;
                case "text": len = int.MaxValue; break;
                case "ntext": len = 1073741823; break;
                case "int": prec = 10; scale = 0; break;
                case "bigint": prec = 19; scale = 0; break;
                case "smallint": prec = 5; scale = 0; break;
                case "tinyint": prec = 3; scale = 0; break;
                case "decimal": case "numeric": prec = a ?? 18; scale = b ?? 0; break;
                case "money": prec = 19; scale = 4; break;
                case "float": prec = 53; break;
                case "real": prec = 24; break;
            }
        }

        /// <summary>A column default as SQL Server's catalog shows it: ((0)), ('x'), (getdate()).</summary>
        private static string DefaultText(string d)
        {
            if (d == null) return null;
            if (d.Contains("'now'")) return "(getdate())";
            return Regex.IsMatch(d, @"^-?[\d.]+$") ? "((" + d + "))" : "(" + d.Trim('(', ')') + ")";
        }

        /// <summary>Foreign keys of the current database with SQL Server-style names, read from each CREATE statement.</summary>
        internal List<ForeignKey> ForeignKeys()
        {
            var list = new List<ForeignKey>();
            foreach (var table in Tables)
            {
                var t = Tokenize(CreateSql(table));
                int depth = 0, clauseStart = -1;
                for (int k = 0; k < t.Count; k++)
                {
                    if (t[k].Text == "(") { if (++depth == 1) { clauseStart = k + 1; continue; } }
                    if (t[k].Text == ")") depth--;
                    if (depth == 1 && t[k].Text == "," || depth == 0 && clauseStart >= 0 && t[k].Text == ")")
                    {
                        var fk = Clause(table, t, clauseStart, k);
                        if (fk != null) list.Add(fk);
                        clauseStart = k + 1;
                        if (depth == 0) break;
                    }
                }
            }
            return list;
        }

        private static ForeignKey Clause(string table, List<Tok> t, int a, int b)
        {
            var words = Enumerable.Range(a, b - a).Where(i => t[i].Kind != 'w').ToList();
            int refAt = words.FirstOrDefault(i => t[i].Text.Equals("REFERENCES", StringComparison.OrdinalIgnoreCase));
            if (words.Count == 0 || refAt == 0) return null;
            var fk = new ForeignKey { Table = table, RefTable = t[words[words.IndexOf(refAt) + 1]].Value };
            string first = t[words[0]].Text.ToUpperInvariant();
            if (first == "CONSTRAINT" || first == "FOREIGN")
            {
                if (first == "CONSTRAINT") fk.Name = t[words[1]].Value;
                int open = words.First(i => t[i].Text == "(");
                fk.Column = t[words[words.IndexOf(open) + 1]].Value;
                fk.Start = a > 0 && t[a - 1].Text == "," ? a - 1 : a; fk.End = b;
                if (fk.Start == a) fk.End = b + 1 < t.Count && t[b].Text == "," ? b + 1 : b;
            }
            else
            {
                fk.Column = t[words[0]].Value;
                int at = words.IndexOf(refAt);
                fk.Start = refAt;
                if (at >= 2 && t[words[at - 2]].Text.Equals("CONSTRAINT", StringComparison.OrdinalIgnoreCase)) { fk.Name = t[words[at - 1]].Value; fk.Start = words[at - 2]; }
                int e = at + 2;
                if (e < words.Count && t[words[e]].Text == "(") { while (t[words[e]].Text != ")") e++; e++; }
                while (e + 1 < words.Count && t[words[e]].Text.Equals("ON", StringComparison.OrdinalIgnoreCase))
                {
                    e += 2;
                    if (e < words.Count && Regex.IsMatch(t[words[e - 1]].Text + " " + t[words[e]].Text, "^(SET|NO) ", RegexOptions.IgnoreCase)) e++;
                }
                fk.End = e < words.Count ? words[e] : b;
            }
            if (fk.Name == null) fk.Name = "FK__" + table + "__" + fk.Column;
            return fk;
        }

        /// <summary>ALTER TABLE … DROP CONSTRAINT for a foreign key: its clause leaves the table's CREATE statement.</summary>
        private void DropConstraint(string table, string name)
        {
            RequireTable(table);
            var fk = ForeignKeys().FirstOrDefault(f => f.Table.Equals(table, StringComparison.OrdinalIgnoreCase) && f.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            // Only foreign keys can be found here, so a primary key or check constraint name also
            // gives 3728, where SQL Server drops it.
            if (fk == null) throw new SqlError(3728, $"'{name}' is not a constraint.");
            var t = Tokenize(CreateSql(table));
            string sql = string.Concat(t.Take(fk.Start).Concat(t.Skip(fk.End)).Select(x => x.Text));
            long version;
            using (var c = new SqliteCommand("PRAGMA schema_version", conn)) version = Convert.ToInt64(c.ExecuteScalar());
            Exec("PRAGMA writable_schema=ON");
            try
            {
                using (var c = new SqliteCommand("UPDATE sqlite_master SET sql=@s WHERE type='table' AND name=@t", conn))
                {
                    c.Parameters.AddWithValue("@s", sql); c.Parameters.AddWithValue("@t", fk.Table);
                    c.ExecuteNonQuery();
                }
                Exec("PRAGMA schema_version=" + (version + 1));
            }
            finally { Exec("PRAGMA writable_schema=OFF"); }
            OpenDb();
        }
    }

    [SqliteFunction(Name = "OBJECT_ID", Arguments = -1, FuncType = FunctionType.Scalar)]
    internal class ObjectIdFn : SqliteFunction
    {
        public override object Invoke(object[] a)
        {
            // Only tables resolve here, and any second argument is ignored; SQL Server's OBJECT_ID
            // also finds constraints, views and procedures.
            string t = Session.TableName(Convert.ToString(a[0]));
            return Session.Current.Tables.Contains(t, StringComparer.OrdinalIgnoreCase) ? (object)Session.ObjectId(Session.Current.Tables.First(x => x.Equals(t, StringComparison.OrdinalIgnoreCase))) : null;
        }
    }

    [SqliteFunction(Name = "OBJECT_NAME", Arguments = -1, FuncType = FunctionType.Scalar)]
    internal class ObjectNameFn : SqliteFunction
    {
        public override object Invoke(object[] a) { return Session.Current.Tables.FirstOrDefault(t => a[0] != null && !(a[0] is DBNull) && Session.ObjectId(t) == Convert.ToInt64(a[0])); }
    }

    [SqliteFunction(Name = "OBJECT_SCHEMA_NAME", Arguments = -1, FuncType = FunctionType.Scalar)]
    internal class ObjectSchemaNameFn : SqliteFunction
    {
        /// <summary>
        /// The schema is always dbo here, where SQL Server reports the object's own schema.
        /// </summary>
        public override object Invoke(object[] a) { return new ObjectNameFn().Invoke(a) == null ? null : "dbo"; }
    }

    [SqliteFunction(Name = "DB_ID", Arguments = -1, FuncType = FunctionType.Scalar)]
    internal class DbIdFn : SqliteFunction
    {
        public override object Invoke(object[] a) { return Session.Current.FindDb(a.Length == 0 ? Session.Current.Database : Convert.ToString(a[0]))?.Id; }
    }

    [SqliteFunction(Name = "DB_NAME", Arguments = -1, FuncType = FunctionType.Scalar)]
    internal class DbNameFn : SqliteFunction
    {
        public override object Invoke(object[] a) { return a.Length == 0 ? Session.Current.Database : Session.Current.FindDb(Convert.ToInt32(a[0]))?.Name; }
    }

    [SqliteFunction(Name = "COLUMNPROPERTY", Arguments = 3, FuncType = FunctionType.Scalar)]
    internal class ColumnPropertyFn : SqliteFunction
    {
        public override object Invoke(object[] a)
        {
            string table = new ObjectNameFn().Invoke(new[] { a[0] }) as string;
            // Only IsIdentity is answered; SQL Server's other properties, such as AllowsNull or
            // Precision, give null here.
            if (table == null || !Convert.ToString(a[2]).Equals("IsIdentity", StringComparison.OrdinalIgnoreCase)) return null;
            var s = Session.Current;
            var col = s.TableInfo(table).FirstOrDefault(c => c.Name.Equals(Convert.ToString(a[1]), StringComparison.OrdinalIgnoreCase));
            if (col == null) return null;
            return col.Pk > 0 && col.Type.Equals("INTEGER", StringComparison.OrdinalIgnoreCase) && s.CreateSql(table).IndexOf("AUTOINCREMENT", StringComparison.OrdinalIgnoreCase) >= 0 ? 1 : 0;
        }
    }

    [SqliteFunction(Name = "SERVERPROPERTY", Arguments = 1, FuncType = FunctionType.Scalar)]
    internal class ServerPropertyFn : SqliteFunction
    {
        public override object Invoke(object[] a)
        {
            switch (Convert.ToString(a[0]))
            {
                case "InstanceDefaultDataPath": case "InstanceDefaultLogPath": return Session.Current.DataFolder.TrimEnd('/') + "/";
                case "ProductVersion": return "16.0.1000.6";
                case "Edition": return "Express Edition (64-bit)";
                case "InstanceName": return "SQLEXPRESS";
                default: return null;
            }
        }
    }

    [SqliteFunction(Name = "FILEPROPERTY", Arguments = 2, FuncType = FunctionType.Scalar)]
    internal class FilePropertyFn : SqliteFunction
    {
        /// <summary>SpaceUsed in 8 KB pages: the data file's pages less SQLite's free list; the whole log.</summary>
        public override object Invoke(object[] a)
        {
            var s = Session.Current;
            var db = s.FindDb(s.Database);
            if (!Convert.ToString(a[1]).Equals("SpaceUsed", StringComparison.OrdinalIgnoreCase)) return null;
            if (Convert.ToString(a[0]).Equals(db.LogName, StringComparison.OrdinalIgnoreCase)) return Session.Pages(db.Ldf);
            if (!Convert.ToString(a[0]).Equals(db.DataName, StringComparison.OrdinalIgnoreCase)) return null;
            return Math.Max(1, Session.Pages(db.Mdf) - s.FreePages() * s.PageSize() / 8192);
        }
    }

    [SqliteFunction(Name = "DATALENGTH", Arguments = 1, FuncType = FunctionType.Scalar)]
    internal class DataLengthFn : SqliteFunction
    {
        /// <summary>
        /// Every string counts two bytes a character here, and other values are measured by their
        /// text: 'abc' gives 6 and the integer 5 gives 2, where SQL Server gives 3 for a varchar
        /// 'abc' and 4 for an int.
        /// </summary>
        public override object Invoke(object[] a) { return a[0] == null || a[0] is DBNull ? null : a[0] is byte[] b ? b.Length : (object)(2L * Convert.ToString(a[0]).Length); }
    }

    [SqliteFunction(Name = "DATEDIFF", Arguments = 3, FuncType = FunctionType.Scalar)]
    internal class DateDiffFn : SqliteFunction
    {
        public override object Invoke(object[] a)
        {
            if (a[1] == null || a[2] == null || a[1] is DBNull || a[2] is DBNull) return null;
            DateTime x = Convert.ToDateTime(a[1]), y = Convert.ToDateTime(a[2]);
            switch (Convert.ToString(a[0]).ToLowerInvariant())
            {
                case "year": case "yy": case "yyyy": return y.Year - x.Year;
                case "month": case "mm": case "m": return (y.Year - x.Year) * 12 + y.Month - x.Month;
                case "day": case "dd": case "d": return (long)(y.Date - x.Date).TotalDays;
                // Hours, minutes and seconds floor the elapsed time here, while SQL Server counts
                // the boundaries crossed: 10:59 to 11:01 gives 0 hours here and 1 there.
                case "hour": case "hh": return (long)Math.Floor((y - x).TotalHours);
                case "minute": case "mi": case "n": return (long)Math.Floor((y - x).TotalMinutes);
                case "second": case "ss": case "s": return (long)Math.Floor((y - x).TotalSeconds);
                // Every other datepart, week and quarter included, gives milliseconds here; SQL
                // Server counts the named unit or raises an error for an unknown one.
                default: return (long)(y - x).TotalMilliseconds;
            }
        }
    }
}
