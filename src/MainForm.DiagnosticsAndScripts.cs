/*
 * Runs SQL Server diagnostics and scripting tasks for the main form. Each entry point first passes
 * a license or payment gate and a connection or database check, then queries the server through
 * GetSqlConnection, using either "master" or the database in sqlActiveDb. Results go to
 * ShowResultGrid, to a SQL script file, or, for CSV import, into a table. The slow tasks run on
 * background threads and reach the UI only through Invoke. The import and the INSERT script
 * generator share the prgRepair progress bar, showing it before the thread starts and hiding it on
 * completion or failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DatabaseRecoverySuite
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Reads the current server error log through xp_readerrorlog, sorted newest first, and
        /// shows it in a grid with three columns.
        /// </summary>
        private void ViewErrorLog()
        {
            // If either guard returns false, the action ends before any connection is opened.
            if (!CheckLicense("SQL Server Error Log")) return;
            if (!RequireConnection()) return;
            try
            {
                var dt = new DataTable();
                dt.Columns.AddRange(new[] { new DataColumn("LogDate"), new DataColumn("ProcessInfo"), new DataColumn("Text") });
                // Uses "master" because the error log belongs to the server, not to sqlActiveDb.
                using (var conn = GetSqlConnection("master"))
                {
                    conn.Open();
                    // The DataTable columns are untyped string columns, so each field is converted
                    // with ToString and a DBNull value becomes an empty string.
                    using (var rdr = new SqlCommand("EXEC xp_readerrorlog 0,1,NULL,NULL,NULL,NULL,N'desc'", conn).ExecuteReader())
                        while (rdr.Read()) dt.Rows.Add(rdr[0].ToString(), rdr[1].ToString(), rdr[2].ToString());
                }
                // The last argument is the grid customisation callback, and null passes none.
                ShowResultGrid("SQL Server Error Log", dt, 1100, 580, null);
            }
            catch (Exception ex) { ShowError(ex, "Error log viewer failed"); }
        }

        /// <summary>
        /// Lists the data and log files of sqlActiveDb with their sizes. The query reads
        /// sys.database_files, so it must run inside that database.
        /// </summary>
        private void ViewDatabaseFiles()
        {
            if (!CheckLicense("Database File Sizes")) return;
            if (!RequireDb()) return;
            try
            {
                var dt = new DataTable();
                using (var conn = GetSqlConnection(sqlActiveDb))
                {
                    conn.Open();
                    // size, SpaceUsed and growth are counted in 8 KB pages. For example, 12800
                    // pages gives 12800*8.0/1024 = 100.00 MB. MaxSize and AutoGrowth use integer
                    // division, so 100 pages gives 800/1024 = 0MB. When is_percent_growth is 1,
                    // growth is a percentage, so 10 shows as "10%".
                    using (var da = new SqlDataAdapter(@"
SELECT name AS FileName, type_desc AS FileType, physical_name AS PhysicalPath,
       CAST(size * 8.0 / 1024 AS DECIMAL(10,2)) AS TotalMB,
       CAST(FILEPROPERTY(name,'SpaceUsed') * 8.0 / 1024 AS DECIMAL(10,2)) AS UsedMB,
       CAST((size - FILEPROPERTY(name,'SpaceUsed')) * 8.0 / 1024 AS DECIMAL(10,2)) AS FreeMB,
       CASE max_size WHEN -1 THEN 'Unlimited' WHEN 268435456 THEN 'Unlimited' ELSE CAST(max_size*8/1024 AS VARCHAR)+'MB' END AS MaxSize,
       CASE is_percent_growth WHEN 1 THEN CAST(growth AS VARCHAR)+'%' ELSE CAST(growth*8/1024 AS VARCHAR)+'MB' END AS AutoGrowth
FROM sys.database_files ORDER BY type", conn))
                        da.Fill(dt);
                }
                // The grid title carries the database name, which tells apart reports taken from
                // different databases.
                ShowResultGrid($"Database File Sizes — [{sqlActiveDb}]", dt, 950, 320, null);
            }
            catch (Exception ex) { ShowError(ex, "File info failed"); }
        }

        /// <summary>
        /// Reports index fragmentation for sqlActiveDb on a worker thread, because
        /// sys.dm_db_index_physical_stats can take a while even in LIMITED mode. A log line is
        /// written first so the user sees the work has started.
        /// </summary>
        private void ViewIndexFragmentation()
        {
            if (!CheckLicense("Index Fragmentation Report")) return;
            if (!RequireDb()) return;
            AddLog($"Analysing index fragmentation for [{sqlActiveDb}] — this may take a moment...", false);

            // The worker touches controls only through Invoke. IsBackground lets the application
            // exit while the query is still running.
            new Thread(() =>
            {
                try
                {
                    var dt = new DataTable();
                    using (var conn = GetSqlConnection(sqlActiveDb))
                    {
                        conn.Open();
                        // Only indexes with more than 50 pages are listed, and heaps are dropped
                        // because their sys.indexes name is NULL. At 30% or more the advice is
                        // REBUILD and at 10% or more it is REORGANIZE, so 25.0 gives REORGANIZE
                        // and 9.9 gives OK.
                        using (var da = new SqlDataAdapter(@"
SELECT OBJECT_NAME(ips.object_id) AS TableName,
       i.name AS IndexName,
       ips.index_type_desc AS IndexType,
       CAST(ips.avg_fragmentation_in_percent AS DECIMAL(5,1)) AS FragPct,
       ips.page_count AS Pages,
       CASE WHEN ips.avg_fragmentation_in_percent >= 30 THEN 'REBUILD (high)'
            WHEN ips.avg_fragmentation_in_percent >= 10 THEN 'REORGANIZE (medium)'
            ELSE 'OK' END AS Recommendation
FROM sys.dm_db_index_physical_stats(DB_ID(), NULL, NULL, NULL, 'LIMITED') ips
JOIN sys.indexes i ON ips.object_id=i.object_id AND ips.index_id=i.index_id
WHERE ips.page_count > 50 AND i.name IS NOT NULL
ORDER BY ips.avg_fragmentation_in_percent DESC", conn))
                            da.Fill(dt);
                    }
                    // Invoke is needed because ShowResultGrid creates UI, which must happen on the
                    // form's thread.
                    Invoke(new Action(() => ShowResultGrid($"Index Fragmentation — [{sqlActiveDb}]", dt, 1000, 520, null)));
                }
                catch (Exception ex) { Invoke(new Action(() => ShowError(ex, "Fragmentation analysis failed"))); }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Shows at most 25 missing-index suggestions for the current database, along with a CREATE
        /// INDEX statement for each.
        /// </summary>
        private void ViewMissingIndexes()
        {
            if (!CheckLicense("Missing Index Suggestions")) return;
            if (!RequireDb()) return;
            try
            {
                var dt = new DataTable();
                using (var conn = GetSqlConnection(sqlActiveDb))
                {
                    conn.Open();
                    // Rows are ranked by impact × (seeks+scans). Impact 80 with 10 seeks scores
                    // 800, which beats impact 90 with 5 seeks at 450. In CreateSQL a comma appears
                    // only when there are both equality and inequality columns. The INCLUDE clause
                    // drops out when included_columns is NULL, because concatenating NULL yields
                    // NULL and ISNULL then gives ''.
                    using (var da = new SqlDataAdapter(@"
SELECT TOP 25
    OBJECT_NAME(mid.object_id) AS TableName,
    CAST(migs.avg_user_impact AS INT) AS EstImprovePct,
    migs.user_seeks AS Seeks, migs.user_scans AS Scans,
    ISNULL(mid.equality_columns,'') AS EqualityCols,
    ISNULL(mid.inequality_columns,'') AS InequalityCols,
    ISNULL(mid.included_columns,'') AS IncludedCols,
    'CREATE INDEX [IX_missing_'+CAST(mid.index_handle AS VARCHAR)+'] ON '+mid.statement
    +'('+ISNULL(mid.equality_columns,'')+CASE WHEN mid.equality_columns IS NOT NULL AND mid.inequality_columns IS NOT NULL THEN ',' ELSE '' END
    +ISNULL(mid.inequality_columns,'')+')'+ISNULL(' INCLUDE ('+mid.included_columns+')','') AS CreateSQL
FROM sys.dm_db_missing_index_group_stats migs
JOIN sys.dm_db_missing_index_groups mig ON migs.group_handle=mig.index_group_handle
JOIN sys.dm_db_missing_index_details mid ON mig.index_handle=mid.index_handle
WHERE mid.database_id = DB_ID()
ORDER BY migs.avg_user_impact * (migs.user_seeks+migs.user_scans) DESC", conn))
                        da.Fill(dt);
                }
                ShowResultGrid($"Missing Index Suggestions — [{sqlActiveDb}]", dt, 1100, 500, null);
            }
            catch (Exception ex) { ShowError(ex, "Missing index query failed"); }
        }

        /// <summary>
        /// Lists the server's running requests, longest first, leaving out the tool's own session.
        /// The grid's button is turned into a kill action for the selected session.
        /// </summary>
        private void ViewActiveBlocking()
        {
            if (!CheckLicense("Active Blocking & Long Queries")) return;
            if (!RequireConnection()) return;
            try
            {
                var dt = new DataTable();
                using (var conn = GetSqlConnection("master"))
                {
                    conn.Open();
                    // Statement offsets are byte offsets into Unicode text, hence the /2 and +1.
                    // With start 20 and end 60 the text runs from character 11 for 21 characters.
                    // An end of -1 means the end of the batch. Elapsed milliseconds are divided as
                    // integers, so 4500 shows as "4s".
                    using (var da = new SqlDataAdapter(@"
SELECT r.session_id AS SPID, r.status AS Status, r.blocking_session_id AS BlockedBy,
       DB_NAME(r.database_id) AS Database_,
       CAST(r.total_elapsed_time/1000 AS VARCHAR)+'s' AS ElapsedSec,
       r.wait_type AS WaitType, CAST(r.cpu_time AS VARCHAR) AS CPU_ms,
       SUBSTRING(t.text,(r.statement_start_offset/2)+1,((CASE r.statement_end_offset WHEN -1 THEN DATALENGTH(t.text) ELSE r.statement_end_offset END-r.statement_start_offset)/2)+1) AS SQLText
FROM sys.dm_exec_requests r CROSS APPLY sys.dm_exec_sql_text(r.sql_handle) t
WHERE r.session_id > 50 AND r.session_id <> @@SPID ORDER BY r.total_elapsed_time DESC", conn))
                        da.Fill(dt);
                }
                // With no rows, a message box replaces the grid.
                if (dt.Rows.Count == 0) { MessageBox.Show("✅ No active long-running or blocking queries.", "All Clear", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // ShowResultGrid passes its grid and button to this callback, which relabels the
                // button and attaches the kill handler.
                ShowResultGrid("Active Blocking & Long Queries", dt, 1100, 500, (grid, btn) =>
                {
                    btn.Text = "💀 Kill Selected SPID";
                    btn.BackColor = Color.FromArgb(180, 0, 0);
                    btn.Click += (s, e) =>
                    {
                        // Only the first selected row is used, and with no selection the handler
                        // stops here.
                        if (grid.SelectedRows.Count == 0) { MessageBox.Show("Select a row first."); return; }
                        // "SPID" is the column alias set in the query above, so the two must stay
                        // in step.
                        string spid = grid.SelectedRows[0].Cells["SPID"].Value.ToString();
                        // Any answer other than Yes cancels without touching the server.
                        if (MessageBox.Show($"Kill SPID {spid}?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                        // Each kill opens its own connection to master. The grid is not refreshed
                        // afterwards, so the killed row stays visible.
                        try { using (var conn = GetSqlConnection("master")) { conn.Open(); new SqlCommand($"KILL {spid}", conn).ExecuteNonQuery(); } AddLog($"Killed SPID {spid}", false); }
                        catch (Exception ex) { ShowError(ex, ""); }
                    };
                });
            }
            catch (Exception ex) { ShowError(ex, "Blocking query failed"); }
        }

        /// <summary>
        /// Opens a non-modal query window. It receives GetSqlConnection and AddLog as delegates, so
        /// it opens its own connections and writes to this form's log. Only a connection is
        /// required here, with no license check.
        /// </summary>
        private void OpenQueryRunner()
        {
            if (!RequireConnection()) return;
            new QueryRunnerForm(this, GetSqlConnection, sqlActiveDb, AddLog).Show();
        }

        /// <summary>
        /// Imports a CSV file into a table in sqlActiveDb. The work runs inside
        /// CheckPaymentAndProceed. The whole file is read into memory on the UI thread, and the
        /// table creation and row inserts run on a worker thread.
        /// </summary>
        private void ImportFromCsv()
        {
            CheckPaymentAndProceed(delegate
            {
                if (!RequireDb()) return;

                using (var dlg = new OpenFileDialog())
                {
                    dlg.Title = "Select CSV File";
                    dlg.Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*";
                    if (dlg.ShowDialog() != DialogResult.OK) return;

                    string csvPath = dlg.FileName;
                    string defaultTable = System.IO.Path.GetFileNameWithoutExtension(csvPath);

                    // Read file — try UTF8 first, retry with the default reader
                    string[] lines;
                    // Both reads load every line up front, so lines.Length is known and the
                    // progress bar can use it.
                    try { lines = File.ReadAllLines(csvPath, Encoding.UTF8); }
                    catch { lines = File.ReadAllLines(csvPath); }

                    // The count includes blank lines, so a header followed by one empty line
                    // passes this check but inserts nothing.
                    if (lines.Length < 2)
                    {
                        MessageBox.Show("CSV must have at least a header row and one data row.", "Too Small");
                        return;
                    }

                    // The header fields set the column count, and every data row is fitted to that
                    // count.
                    string[] headers = ParseCsvRow(lines[0]);

                    string tableName = PromptInput(
                        "SQL table name to import into (will be CREATED if not exists):",
                        "Import CSV", defaultTable);
                    // A null result from PromptInput ends the import before anything touches the
                    // database.
                    if (tableName == null) return;

                    AddLog($"Importing {lines.Length-1} rows from {System.IO.Path.GetFileName(csvPath)} → [{sqlActiveDb}].[{tableName}]", false);
                    // The bar is reset and shown here on the UI thread. The worker later updates
                    // it only through Invoke.
                    prgRepair.Value = 0; prgRepair.Visible = true;

                    new Thread(() =>
                    {
                        try
                        {
                            using (var conn = GetSqlConnection(sqlActiveDb))
                            {
                                conn.Open();

                                // Create table if not exists
                                var chk = new SqlCommand(
                                    "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME=@t", conn);
                                // The existence check matches TABLE_NAME alone, in any schema.
                                chk.Parameters.AddWithValue("@t", tableName);
                                // COUNT(*) comes back as an int, so the cast to int unboxes it
                                // directly.
                                bool tableExists = (int)chk.ExecuteScalar() > 0;

                                if (!tableExists)
                                {
                                    var colDefs = new StringBuilder();
                                    // Doubling "]" keeps names bracket-quoted, so a header "a]b"
                                    // becomes [a]]b].
                                    colDefs.AppendFormat("CREATE TABLE [{0}] (", tableName.Replace("]","]]"));
                                    colDefs.Append(string.Join(", ",
                                        Array.ConvertAll(headers, h =>
                                            string.Format("[{0}] NVARCHAR(MAX) NULL", h.Trim().Replace("]","]]")))));
                                    colDefs.Append(")");
                                    // A new table gets one nullable NVARCHAR(MAX) column per
                                    // trimmed header. An existing table is used as it is, so rows
                                    // whose columns don't fit it fail and are counted as skipped.
                                    new SqlCommand(colDefs.ToString(), conn).ExecuteNonQuery();
                                    Invoke(new Action(() => AddLog($"Created table [{tableName}] with {headers.Length} columns.", false)));
                                }

                                // Build INSERT template
                                string cols   = string.Join(", ", Array.ConvertAll(headers, h => "[" + h.Trim().Replace("]","]]") + "]"));
                                // The parameters @p0…@pN-1 line up with the headers by position.
                                string[] pnames = new string[headers.Length];
                                for (int i=0;i<headers.Length;i++) pnames[i] = "@p"+i;
                                string ins    = $"INSERT INTO [{tableName.Replace("]","]]")}] ({cols}) VALUES ({string.Join(", ",pnames)})";

                                // One command and one parameter set are reused for every row, with
                                // only the values changing.
                                using (var cmd = new SqlCommand(ins, conn))
                                {
                                    for (int i=0;i<headers.Length;i++)
                                        cmd.Parameters.Add(new SqlParameter("@p"+i, SqlDbType.NVarChar));

                                    int inserted=0, skipped=0;
                                    for (int row=1; row<lines.Length; row++)
                                    {
                                        // Blank lines are passed over and count as neither
                                        // inserted nor skipped.
                                        if (string.IsNullOrWhiteSpace(lines[row])) continue;
                                        string[] vals = ParseCsvRow(lines[row]);
                                        // Missing trailing fields become NULL and extra fields are
                                        // ignored. With three headers, the row "x,y" sets @p2 to
                                        // DBNull.
                                        for (int i=0;i<headers.Length;i++)
                                            cmd.Parameters[i].Value = i < vals.Length ? (object)vals[i] : DBNull.Value;
                                        // A failing row is counted as skipped and the loop goes
                                        // on, so one bad row doesn't stop the import.
                                        try { cmd.ExecuteNonQuery(); inserted++; }
                                        catch { skipped++; }

                                        // Progress is updated every 500 rows and capped at 95. Row
                                        // 500 of 2001 lines gives 500*100/2001 = 24. Invoke waits
                                        // for the UI, so it reads the current row value.
                                        if (row % 500 == 0)
                                            Invoke(new Action(() => prgRepair.Value = Math.Min(95, row*100/lines.Length)));
                                    }
                                    // After the last row the bar is set to 100 and hidden, the
                                    // counts are reported, and LoadLiveTables is called.
                                    Invoke(new Action(() =>
                                    {
                                        prgRepair.Value = 100; prgRepair.Visible = false;
                                        AddLog($"CSV import done. {inserted} rows inserted, {skipped} skipped.", false);
                                        MessageBox.Show($"✅ Import complete!\n\nInserted : {inserted} rows\nSkipped  : {skipped} (errors)\nTable    : [{tableName}]",
                                            "Import Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                        LoadLiveTables();
                                    }));
                                }
                            }
                        }
                        catch (Exception ex) { Invoke(new Action(() => { prgRepair.Visible=false; ShowError(ex,"CSV import failed"); })); }
                    })
                    { IsBackground = true }.Start();
                }
            }, "Import CSV");
        }

        /// <summary>Parse a CSV line respecting quoted fields.</summary>
        private static string[] ParseCsvRow(string line)
        {
            // Splits a single line on commas that fall outside double quotes. Fields are not
            // trimmed, and the trailing field is always added, so "a," gives ["a", ""] and an
            // empty line gives one empty field.
            var fields = new List<string>();
            bool inQuotes = false;
            var cur = new StringBuilder();
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (inQuotes)
                {
                    // Inside quotes, "" stands for one literal quote, and the extra index step
                    // consumes its second character.
                    if (c == '"' && i+1 < line.Length && line[i+1]=='"') { cur.Append('"'); i++; }
                    else if (c == '"') inQuotes = false;
                    else cur.Append(c);
                }
                else
                {
                    // A quote anywhere outside quotes starts quoted mode, so ab"c,d" is read as
                    // the single field abc,d.
                    if (c == '"') inQuotes = true;
                    else if (c == ',') { fields.Add(cur.ToString()); cur.Clear(); }
                    else cur.Append(c);
                }
            }
            fields.Add(cur.ToString());
            return fields.ToArray();
        }

        /// <summary>
        /// Writes one INSERT statement per row of a table to a .sql file. The table comes from the
        /// current selection or from a prompt. Rows are streamed from a reader on a worker thread,
        /// so the whole table is never held in memory.
        /// </summary>
        private void GenerateInsertScripts()
        {
            CheckPaymentAndProceed(delegate
            {
                string table = GetSelectedTableName();
                if (table == null)
                {
                    // The database check runs only when no table is selected and one has to be
                    // typed in.
                    if (!RequireDb()) return;
                    table = PromptInput("Table name to script:", "Generate INSERT Scripts", "");
                    if (table == null) return;
                }

                using (var dlg = new SaveFileDialog())
                {
                    dlg.Title    = "Save INSERT Scripts";
                    dlg.Filter   = "SQL Script (*.sql)|*.sql";
                    // Dots in the name are replaced, so "dbo.Orders" suggests
                    // dbo_Orders_inserts.sql.
                    dlg.FileName = table.Replace(".", "_") + "_inserts.sql";
                    dlg.DefaultExt = "sql";
                    if (dlg.ShowDialog() != DialogResult.OK) return;

                    string savePath = dlg.FileName;
                    // The bar is shown before the thread starts. Both the success path and the
                    // failure path hide it again.
                    prgRepair.Value = 0; prgRepair.Visible = true;

                    new Thread(() =>
                    {
                        try
                        {
                            long rows = 0;
                            using (var conn = GetSqlConnection(sqlActiveDb))
                            using (var writer = new StreamWriter(savePath, false, new UTF8Encoding(true)))
                            {
                                conn.Open();
                                // "Sales.Orders" becomes [Sales].[Orders]. A name with no dot, or
                                // with more than one, keeps the dbo schema and uses the whole
                                // string as the table name, so "a.b.c" becomes [dbo].[a.b.c].
                                string[] parts = table.Split('.');
                                string sch  = parts.Length==2 ? parts[0] : "dbo";
                                string tbl  = parts.Length==2 ? parts[1] : table;
                                string full = $"[{sch.Replace("]","]]")}].[{tbl.Replace("]","]]")}]";

                                writer.WriteLine($"-- INSERT scripts for {full}");
                                writer.WriteLine($"-- Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                                writer.WriteLine("SET NOCOUNT ON;");
                                writer.WriteLine();

                                var cmd = LongCmd($"SELECT * FROM {full}", conn);
                                using (var rdr = cmd.ExecuteReader())
                                {
                                    int fc = rdr.FieldCount;
                                    // The column list is built once from the reader's schema and
                                    // reused for every INSERT.
                                    string colNames = string.Join(", ", Enumerable(fc, i => "[" + rdr.GetName(i).Replace("]", "]]") + "]"));

                                    while (rdr.Read())
                                    {
                                        string[] vals = new string[fc];
                                        for (int i = 0; i < fc; i++)
                                        {
                                            // DBNull values are written as the bare keyword NULL,
                                            // and the type handling below is skipped.
                                            if (rdr.IsDBNull(i)) { vals[i] = "NULL"; continue; }
                                            var t   = rdr.GetFieldType(i);
                                            object o = rdr.GetValue(i);
                                            var inv = System.Globalization.CultureInfo.InvariantCulture;
                                            // The invariant culture keeps decimal points and date
                                            // formats the same whatever the machine's regional
                                            // settings.
                                            string v = o is DateTime ? ((DateTime)o).ToString("yyyy-MM-ddTHH:mm:ss.fff", inv)
                                                : o is DateTimeOffset ? ((DateTimeOffset)o).ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", inv)
                                                : Convert.ToString(o, inv);
                                            // Text, dates, times, GUIDs and offsets are written as
                                            // N'...' literals with single quotes doubled, dates in ISO
                                            // form with milliseconds. Booleans become 1 or 0, binary
                                            // data a 0x literal, and every other type is written
                                            // unquoted in the invariant culture.
                                            if (t == typeof(string) || t == typeof(DateTime) || t == typeof(Guid) || t == typeof(DateTimeOffset) || t == typeof(TimeSpan))
                                                vals[i] = "N'" + v.Replace("'","''") + "'";
                                            else if (t == typeof(bool))
                                                vals[i] = (bool)o ? "1" : "0";
                                            else if (t == typeof(byte[]))
                                                vals[i] = "0x" + BitConverter.ToString((byte[])o).Replace("-", "");
                                            else
                                                vals[i] = v;
                                        }
                                        // Each row becomes its own INSERT statement, with no
                                        // batching or batch separators.
                                        writer.WriteLine($"INSERT INTO {full} ({colNames}) VALUES ({string.Join(", ",vals)});");
                                        // Progress does not use a total row count. It is rows/100
                                        // capped at 95, so 5000 rows shows 50 and anything from
                                        // 9500 rows shows 95.
                                        if (++rows % 1000 == 0)
                                            Invoke(new Action(() => prgRepair.Value = Math.Min(95, (int)(rows/100))));
                                    }
                                }
                            }
                            // This runs after the using blocks close the writer, so the file is
                            // flushed and complete before the user can open it.
                            Invoke(new Action(() =>
                            {
                                prgRepair.Value = 100; prgRepair.Visible = false;
                                AddLog($"INSERT script: {rows:N0} rows written → {savePath}", false);
                                if (MessageBox.Show($"✅ {rows:N0} INSERT statements written.\n\nOpen file?", "Done",
                                    MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                                    Process.Start(savePath);
                            }));
                        }
                        catch (Exception ex) { Invoke(new Action(() => { prgRepair.Visible=false; ShowError(ex,"Script generation failed"); })); }
                    })
                    { IsBackground = true }.Start();
                }
            }, "Generate INSERT Scripts");
        }

        // small LINQ-free helper used above
        private static List<T> Enumerable<T>(int count, Func<int,T> selector)
        { var list = new List<T>(count); for (int i=0;i<count;i++) list.Add(selector(i)); return list; }

        /// <summary>
        /// Builds CREATE TABLE DDL from INFORMATION_SCHEMA for one table, covering its columns and
        /// primary key. The DDL is built before the save dialog, so cancelling the dialog discards
        /// it.
        /// </summary>
        private void GenerateCreateTableScript()
        {
            if (!CheckLicense("Generate CREATE TABLE Script")) return;
            if (!RequireDb()) return;
            string table = GetSelectedTableName();
            if (table == null)
            {
                table = PromptInput("Table name to script:", "Generate CREATE TABLE", "");
                if (table == null) return;
            }
            try
            {
                // The schema and table are split the same way as in GenerateInsertScripts, with
                // dbo when the name has no dot.
                string[] parts = table.Split('.');
                string schema = parts.Length == 2 ? parts[0] : "dbo";
                string tbl    = parts.Length == 2 ? parts[1] : table;
                var ddl = new StringBuilder();
                ddl.AppendLine($"-- CREATE TABLE script for [{schema}].[{tbl}]");
                ddl.AppendLine($"-- Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                ddl.AppendLine();
                ddl.AppendLine($"CREATE TABLE [{schema}].[{tbl}] (");

                using (var conn = GetSqlConnection(sqlActiveDb))
                {
                    conn.Open();
                    var colCmd = new SqlCommand(@"
SELECT c.COLUMN_NAME, c.DATA_TYPE, c.CHARACTER_MAXIMUM_LENGTH,
       c.NUMERIC_PRECISION, c.NUMERIC_SCALE, c.IS_NULLABLE, c.COLUMN_DEFAULT,
       COLUMNPROPERTY(OBJECT_ID(c.TABLE_SCHEMA+'.'+c.TABLE_NAME), c.COLUMN_NAME,'IsIdentity') AS IsIdentity
FROM INFORMATION_SCHEMA.COLUMNS c
WHERE c.TABLE_SCHEMA=@s AND c.TABLE_NAME=@t ORDER BY c.ORDINAL_POSITION", conn);
                    colCmd.Parameters.AddWithValue("@s", schema);
                    colCmd.Parameters.AddWithValue("@t", tbl);
                    var definitions = new List<string>();
                    using (var rdr = colCmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            string cn  = rdr["COLUMN_NAME"].ToString();
                            string dt  = rdr["DATA_TYPE"].ToString().ToUpper();
                            // A CHARACTER_MAXIMUM_LENGTH of -1 marks a MAX type, so it becomes
                            // "(MAX)". An NVARCHAR column of 50 becomes NVARCHAR(50).
                            string len = rdr["CHARACTER_MAXIMUM_LENGTH"] == DBNull.Value ? "" : rdr["CHARACTER_MAXIMUM_LENGTH"].ToString();
                            string prec= rdr["NUMERIC_PRECISION"]  == DBNull.Value ? "" : rdr["NUMERIC_PRECISION"].ToString();
                            string scale=rdr["NUMERIC_SCALE"]      == DBNull.Value ? "" : rdr["NUMERIC_SCALE"].ToString();
                            bool nullable = rdr["IS_NULLABLE"].ToString() == "YES";
                            string def    = rdr["COLUMN_DEFAULT"] == DBNull.Value ? null : rdr["COLUMN_DEFAULT"].ToString();
                            // COLUMNPROPERTY returns NULL for a column it cannot resolve, which is
                            // why DBNull is checked before the int cast.
                            bool identity = rdr["IsIdentity"] != DBNull.Value && (int)rdr["IsIdentity"] == 1;
                            string typeStr = dt;
                            if (len == "-1") typeStr += "(MAX)";
                            else if (!string.IsNullOrEmpty(len)) typeStr += "(" + len + ")";
                            else if (!string.IsNullOrEmpty(prec) && !string.IsNullOrEmpty(scale))
                            { if (dt == "DECIMAL" || dt == "NUMERIC") typeStr += "(" + prec + "," + scale + ")"; }

                            string col = $"    [{cn}] {typeStr}";
                            if (identity) col += " IDENTITY(1,1)";
                            if (!nullable) col += " NOT NULL"; else col += " NULL";
                            // The default is appended exactly as the catalog stores it, so "((0))"
                            // becomes DEFAULT ((0)).
                            if (def != null) col += " DEFAULT " + def;
                            definitions.Add(col);
                        }
                    }

                    // PK
                    var pkCmd = new SqlCommand(@"
SELECT kc.CONSTRAINT_NAME, c.COLUMN_NAME
FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS kc
JOIN INFORMATION_SCHEMA.KEY_COLUMN_USAGE c ON c.CONSTRAINT_NAME=kc.CONSTRAINT_NAME
WHERE kc.TABLE_SCHEMA=@s AND kc.TABLE_NAME=@t AND kc.CONSTRAINT_TYPE='PRIMARY KEY'
ORDER BY c.ORDINAL_POSITION", conn);
                    pkCmd.Parameters.AddWithValue("@s", schema);
                    pkCmd.Parameters.AddWithValue("@t", tbl);
                    // Every row belongs to the same primary key, so pkName holds a single
                    // constraint name. The columns come in key order.
                    var pkCols = new List<string>(); string pkName=null;
                    using (var rdr = pkCmd.ExecuteReader())
                        while (rdr.Read()) { pkName=rdr.GetString(0); pkCols.Add("["+rdr.GetString(1)+"]"); }
                    if (pkCols.Count > 0)
                        definitions.Add($"    CONSTRAINT [{pkName}] PRIMARY KEY ({string.Join(", ",pkCols.ToArray())})");

                    // Joining with ",\n" leaves the last definition without a trailing comma.
                    ddl.Append(string.Join(",\n", definitions.ToArray()));
                    ddl.AppendLine();
                    ddl.AppendLine(");");
                }

                using (var dlg = new SaveFileDialog())
                {
                    dlg.Title="Save CREATE TABLE Script"; dlg.Filter="SQL Script (*.sql)|*.sql";
                    dlg.FileName=tbl+"_create.sql"; dlg.DefaultExt="sql";
                    if (dlg.ShowDialog() != DialogResult.OK) return;
                    // The file is written as UTF-8 with a byte order mark, the same as the INSERT
                    // scripts.
                    File.WriteAllText(dlg.FileName, ddl.ToString(), new UTF8Encoding(true));
                    AddLog($"CREATE TABLE script saved → {dlg.FileName}", false);
                    if (MessageBox.Show("✅ Script saved.\n\nOpen file?","Done",MessageBoxButtons.YesNo,MessageBoxIcon.Information)==DialogResult.Yes)
                        Process.Start(dlg.FileName);
                }
            }
            catch (Exception ex) { ShowError(ex, "Script generation failed"); }
        }
    }
}
