/*
 * Runs table-level maintenance on the active SQL Server database from the main form. It covers
 * integrity scans with DBCC CHECKTABLE (across all listed tables or the selected one), drop, force
 * drop, truncate, rename, row count, column listing, CSV export, and a full .bak backup. Most
 * handlers read the first cell of the selected grid row as a table name, bracket-quote it, open a
 * fresh connection from GetSqlConnection(sqlActiveDb) and run one command. Scans, export and
 * backup run on background threads that route every control update through Invoke. The handlers
 * share sqlActiveDb, liveTables, dgvLiveTables and prgRepair, and they call LoadLiveTables after
 * changes that alter the table list.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;




namespace DatabaseRecoverySuite
{
    public partial class MainForm : Form
    {
        // ----------------------------------------------------------------
        // Database Backup & Corruption Scanning Features
        // ----------------------------------------------------------------
        private void BtnSqlScanCorruption_Click(object sender, EventArgs e)
        {
            // The scan is passed as a delegate to CheckPaymentAndProceed, with the label shown
            // below. Nothing here runs unless that method invokes it.
            CheckPaymentAndProceed(() =>
            {
                // Returns silently when no database is active or no tables are listed. The empty
                // check also keeps total above zero for the percentage computed per table.
                if (string.IsNullOrEmpty(sqlActiveDb) || liveTables.Count == 0) return;

            AddLog("Scanning database [" + sqlActiveDb + "] tables for integrity errors...");
            // The button stays disabled for the whole scan. Both the success path and the outer
            // catch restore its enabled state and text.
            btnSqlScanCorruption.Enabled = false;
            btnSqlScanCorruption.Text = "Scanning [DBCC]...";

            // The background thread iterates this snapshot, so a reload of liveTables on the UI
            // thread during the scan does not change the list being checked.
            var tablesToScan = new List<string>(liveTables);
            // One connection is opened and reused for every table. Per-table state (the message
            // handler and the error flag) must therefore be attached and detached around each
            // command.
            var thread = new System.Threading.Thread(() =>
            {
                var statusMap = new Dictionary<string, string>();
                // done counts tables started. corrupted counts both tables reported corrupt and
                // tables whose check threw. For example, with 10 tables, 2 corrupt and 1 failing,
                // the log reads "7 healthy, 3 corrupted/errored".
                int total = tablesToScan.Count, done = 0, corrupted = 0;
                try
                {
                    using (SqlConnection conn = GetSqlConnection(sqlActiveDb))
                    {
                        conn.Open();
                        foreach (string table in tablesToScan)
                        {
                            done++;
                            // Invoke blocks the worker until the UI thread has applied the update,
                            // so the lambda sees the current done. For done=3 and total=8, 3/8*100
                            // = 37.5 truncates to 37. The bar counts tables started, so it reads
                            // 100 before the last table is checked.
                            this.Invoke(new Action(() =>
                            {
                                btnSqlScanCorruption.Text = string.Format("Scanning {0}/{1}...", done, total);
                                prgRepair.Visible = true;
                                prgRepair.Value = (int)((double)done / total * 100);
                            }));
                            try
                            {
                                // Splitting on dots decides the quoting below: exactly two parts
                                // become schema and table, and anything else is bracketed whole.
                                string[] tparts = table.Split('.');
                                // Each part is bracketed with any "]" doubled, so "sales.Orders"
                                // becomes [sales].[Orders]. "Orders" becomes [Orders], and "a.b.c"
                                // becomes the single identifier [a.b.c].
                                string schTStr = tparts.Length == 2 ? string.Format("[{0}].[{1}]", tparts[0].Replace("]", "]]"), tparts[1].Replace("]", "]]")) : string.Format("[{0}]", table.Replace("]", "]]"));

                                // The output is collected afresh per table, so messages from one
                                // table never count against the next.
                                string dbccOutput = "";
                                // Every message text from the command is appended with a newline.
                                // The joined text is what the keyword test below inspects.
                                SqlInfoMessageEventHandler infoHandler = (s_conn, ev) => { dbccOutput += ev.Message + "\n"; };
                                // With this flag set, errors of severity 16 or lower are delivered
                                // to InfoMessage instead of raising SqlException. DBCC's
                                // corruption reports are then collected as text rather than ending
                                // the command.
                                conn.FireInfoMessageEventOnUserErrors = true;
                                conn.InfoMessage += infoHandler;
                                try
                                {
                                    // The bracketed name sits inside an N'...' literal, so single
                                    // quotes are doubled on top of the bracket escaping. For
                                    // example, [dbo].[O'Brien] becomes N'[dbo].[O''Brien]'.
                                    // ALL_ERRORMSGS asks for every error rather than a limited
                                    // number per object.
                                    string dbccSql = string.Format(@"DBCC CHECKTABLE (N'{0}') WITH ALL_ERRORMSGS, NO_INFOMSGS", schTStr.Replace("'", "''"));
                                    // The command from LongCmd runs on the shared open connection.
                                    // Its messages arrive through the handler while it executes.
                                    LongCmd(dbccSql, conn).ExecuteNonQuery();
                                }
                                finally
                                {
                                    // Detaching in finally, even when the command throws, keeps a
                                    // stale handler off the reused connection. Clearing the flag
                                    // returns it to default before the next table or the
                                    // connection's disposal.
                                    conn.InfoMessage -= infoHandler;
                                    conn.FireInfoMessageEventOnUserErrors = false;
                                }

                                // A table is marked corrupt when any message text contains "error"
                                // or "corrupt", compared case-insensitively. No other part of the
                                // message is examined. NO_INFOMSGS keeps out the summary lines that
                                // a healthy table also prints, which speak of "0 errors".
                                bool isCorrupt = dbccOutput.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                                 dbccOutput.IndexOf("corrupt", StringComparison.OrdinalIgnoreCase) >= 0;
                                // Keys are the original name strings from liveTables. Values are
                                // "Healthy" or "CORRUPT: " followed by the trimmed collected
                                // messages.
                                statusMap[table] = isCorrupt ? "CORRUPT: " + dbccOutput.Trim() : "Healthy";
                                if (isCorrupt) corrupted++;
                            }
                            catch (Exception ex) { statusMap[table] = "ERROR: " + ex.Message; corrupted++; }
                        }
                    }

                    // Reached only when the connection opened. A failure on one table is recorded
                    // in statusMap and does not stop the loop.
                    this.Invoke(new Action(() =>
                    {
                        AddLog(string.Format("Corruption scan complete — {0} healthy, {1} corrupted/errored.", total - corrupted, corrupted));
                        btnSqlScanCorruption.Enabled = true;
                        btnSqlScanCorruption.Text = "🔍 Scan Database for Corruption (DBCC)";
                        prgRepair.Visible = false;
                        // The per-table results go to UpdateLiveTablesGrid only on this path.
                        // After a connection failure the grid keeps its previous state.
                        UpdateLiveTablesGrid(statusMap);
                    }));
                }
                catch (Exception ex)
                {
                    // Handles failures outside the per-table try, such as the connection failing
                    // to open. It restores the button and hides the bar, but reports only through
                    // the log.
                    this.Invoke(new Action(() =>
                    {
                        btnSqlScanCorruption.Enabled = true;
                        btnSqlScanCorruption.Text = "🔍 Scan Database for Corruption (DBCC)";
                        prgRepair.Visible = false;
                        AddLog("Scan failed: " + ex.Message, true);
                    }));
                }
            });
            // A background thread does not keep the process alive if the form closes mid-scan.
            thread.IsBackground = true; thread.Start();
            }, "Scan Database for Corruption");
        }

        // ----------------------------------------------------------------
        // Table Options: Drop, Truncate, Rename, View
        // ----------------------------------------------------------------
        private void BtnSqlDropTable_Click(object sender, EventArgs e)
        {
            CheckPaymentAndProceed(() =>
            {
                if (dgvLiveTables.SelectedRows.Count == 0) return;
                // The cell's Tag is used when it holds a string; otherwise the displayed value is
                // used. The same lookup recurs in every table action below.
                string tableName = dgvLiveTables.SelectedRows[0].Cells[0].Tag as string ?? dgvLiveTables.SelectedRows[0].Cells[0].Value.ToString();

                var result = MessageBox.Show(
                    string.Format("Are you sure you want to drop table [{0}] from SQL Server database [{1}]?\n\nThis will permanently delete the table and all its data.", tableName, sqlActiveDb),
                    "Confirm Drop Table", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                // Any answer other than Yes leaves the table untouched with no message.
                if (result == DialogResult.Yes)
                {
                    try
                    {
                        using (SqlConnection conn = GetSqlConnection(sqlActiveDb))
                        {
                            conn.Open();
                            string[] parts = tableName.Split('.');
                            // Uses the same dot-split bracket quoting as the scan. For example,
                            // "dbo.Orders" becomes [dbo].[Orders].
                            string schT = parts.Length == 2 ? string.Format("[{0}].[{1}]", parts[0].Replace("]", "]]"), parts[1].Replace("]", "]]")) : string.Format("[{0}]", tableName.Replace("]", "]]"));
                            // SQL Server refuses to drop a table that a foreign key references.
                            // That error reaches the catch below, and the force-drop handler
                            // exists for that case.
                            new SqlCommand(string.Format("DROP TABLE {0}", schT), conn).ExecuteNonQuery();
                            AddLog("Dropped table [" + tableName + "] from database [" + sqlActiveDb + "]");
                            // Reached only after a successful drop, so the grid is reloaded only
                            // when the table list really changed.
                            LoadLiveTables();
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Failed to drop table:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }, "Drop Table");
        }

        private void BtnSqlForceDrop_Click(object sender, EventArgs e)
        {
            CheckPaymentAndProceed(() =>
            {
                if (dgvLiveTables.SelectedRows.Count == 0) return;
                string tableName = dgvLiveTables.SelectedRows[0].Cells[0].Tag as string ?? dgvLiveTables.SelectedRows[0].Cells[0].Value.ToString();

                var result = MessageBox.Show(
                    string.Format("FORCE DROP table [{0}]?\n\nThis will drop all foreign key constraints referencing this table, then drop the table itself. This cannot be undone.", tableName),
                    "Confirm Force Drop Table", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                if (result == DialogResult.Yes)
                {
                    try
                    {
                        using (SqlConnection conn = GetSqlConnection(sqlActiveDb))
                        {
                            conn.Open();
                            string[] parts = tableName.Split('.');
                            string schT = parts.Length == 2 ? string.Format("[{0}].[{1}]", parts[0].Replace("]", "]]"), parts[1].Replace("]", "]]")) : string.Format("[{0}]", tableName.Replace("]", "]]"));
                            // Builds one ALTER TABLE ... DROP CONSTRAINT per row of
                            // sys.foreign_keys that references this table, executes them via
                            // sp_executesql, then drops the table. {0} is the bracketed
                            // identifier. {1} is the same text with quotes doubled because it sits
                            // inside the OBJECT_ID literal: [dbo].[O'Brien] becomes
                            // '[dbo].[O''Brien]'. @sql stays an empty string when no constraint
                            // references the table.
                            string dropSql = string.Format(@"
                                DECLARE @sql NVARCHAR(MAX) = N'';
                                SELECT @sql += 'ALTER TABLE [' + OBJECT_SCHEMA_NAME(parent_object_id) + '].[' + OBJECT_NAME(parent_object_id) + '] DROP CONSTRAINT [' + name + '];' + CHAR(13)
                                FROM sys.foreign_keys
                                WHERE referenced_object_id = OBJECT_ID('{1}');
                                EXEC sp_executesql @sql;
                                DROP TABLE {0};", schT, schT.Replace("'", "''"));
                            // The whole batch is one command, and no transaction is opened here.
                            // Constraint drops that succeeded stay in effect if the final DROP
                            // TABLE fails.
                            new SqlCommand(dropSql, conn).ExecuteNonQuery();
                            AddLog("Force dropped table [" + tableName + "] and its referencing constraints.");
                            // Refreshes the grid only after the batch completes without an
                            // exception.
                            LoadLiveTables();
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Failed to force drop table:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }, "Force Drop Table");
        }

        private void TruncateSelectedTable()
        {
            CheckPaymentAndProceed(() =>
            {
                if (dgvLiveTables.SelectedRows.Count == 0) return;
                string tableName = dgvLiveTables.SelectedRows[0].Cells[0].Tag as string ?? dgvLiveTables.SelectedRows[0].Cells[0].Value.ToString();

                var result = MessageBox.Show(
                    string.Format("Truncate table [{0}]? This will delete all rows in the table but keep the table structure.", tableName),
                    "Confirm Truncate", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                if (result == DialogResult.Yes)
                {
                    try
                    {
                        using (SqlConnection conn = GetSqlConnection(sqlActiveDb))
                        {
                            conn.Open();
                            string[] parts = tableName.Split('.');
                            string schT = parts.Length == 2 ? string.Format("[{0}].[{1}]", parts[0].Replace("]", "]]"), parts[1].Replace("]", "]]")) : string.Format("[{0}]", tableName.Replace("]", "]]"));
                            // TRUNCATE removes every row but keeps the table. SQL Server rejects
                            // it for a table that a foreign key references, and that error is
                            // shown by the catch.
                            new SqlCommand(string.Format(@"TRUNCATE TABLE {0}", schT), conn).ExecuteNonQuery();
                            AddLog("Truncated table [" + tableName + "] (cleared all data).");
                            // The grid is not reloaded, since the table list is unchanged.
                            MessageBox.Show("Table successfully truncated!", "Truncate Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Failed to truncate table:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }, "Truncate Table");
        }

        /// <summary>
        /// Unlike most actions here, this is not routed through CheckPaymentAndProceed. It also
        /// runs on the UI thread, so the form waits until the count returns.
        /// </summary>
        private void ViewSelectedTableRowCount()
        {
            if (dgvLiveTables.SelectedRows.Count == 0) return;
            string tableName = dgvLiveTables.SelectedRows[0].Cells[0].Tag as string ?? dgvLiveTables.SelectedRows[0].Cells[0].Value.ToString();

            try
            {
                using (SqlConnection conn = GetSqlConnection(sqlActiveDb))
                {
                    conn.Open();
                    string[] parts = tableName.Split('.');
                    string schT = parts.Length == 2 ? string.Format("[{0}].[{1}]", parts[0].Replace("]", "]]"), parts[1].Replace("]", "]]")) : string.Format("[{0}]", tableName.Replace("]", "]]"));
                    SqlCommand cmd = new SqlCommand(string.Format("SELECT COUNT(*) FROM {0}", schT), conn);
                    // COUNT(*) yields an int scalar, which is converted for display and logging.
                    int rowCount = Convert.ToInt32(cmd.ExecuteScalar());
                    AddLog("Table [" + tableName + "] row count: " + rowCount);
                    MessageBox.Show(string.Format("Table [{0}] contains {1} rows.", tableName, rowCount), "Row Count", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to get row count:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ViewSelectedTableColumns()
        {
            if (dgvLiveTables.SelectedRows.Count == 0) return;
            string tableName = dgvLiveTables.SelectedRows[0].Cells[0].Tag as string ?? dgvLiveTables.SelectedRows[0].Cells[0].Value.ToString();

            try
            {
                using (SqlConnection conn = GetSqlConnection(sqlActiveDb))
                {
                    conn.Open();
                    // The name is split into raw schema and table text for matching
                    // INFORMATION_SCHEMA, without brackets. "sales.Orders" gives @s='sales' and
                    // @t='Orders'. A name without exactly one dot gives @s='dbo' and the whole
                    // name as @t.
                    string schemaPart = tableName.Split('.').Length == 2 ? tableName.Split('.')[0] : "dbo";
                    string tablePart = tableName.Split('.').Length == 2 ? tableName.Split('.')[1] : tableName;
                    SqlCommand cmd = new SqlCommand(string.Format(
                        @"SELECT COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, IS_NULLABLE 
                          FROM INFORMATION_SCHEMA.COLUMNS 
                          WHERE TABLE_SCHEMA = @s AND TABLE_NAME = @t 
                          ORDER BY ORDINAL_POSITION"), conn);
                    // Parameters carry the names, so no quote or bracket escaping is needed for
                    // this query.
                    cmd.Parameters.AddWithValue("@s", schemaPart);
                    cmd.Parameters.AddWithValue("@t", tablePart);

                    StringBuilder sb = new StringBuilder();
                    // The embedded "\n" plus AppendLine leaves a blank line between the heading
                    // and the column list.
                    sb.AppendLine(string.Format("Columns for table [{0}]:\n", tableName));
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string colName = reader.GetString(0);
                            string dataType = reader.GetString(1);
                            // CHARACTER_MAXIMUM_LENGTH is NULL for non-character types, which adds
                            // no suffix. It is -1 for the max types, which shows as "(-1)".
                            string maxLen = reader.IsDBNull(2) ? "" : "(" + reader.GetInt32(2) + ")";
                            // IS_NULLABLE holds "YES" or "NO". A row might render as "  Name
                            // nvarchar(50)  NOT NULL".
                            string nullable = reader.GetString(3) == "YES" ? "  NULL" : "  NOT NULL";
                            sb.AppendLine(string.Format("  {0}  {1}{2}{3}", colName, dataType, maxLen, nullable));
                        }
                    }
                    MessageBox.Show(sb.ToString(), "Column Details", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to view column details:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ExportTableToCsv()
        {
            CheckPaymentAndProceed(() =>
            {
                if (dgvLiveTables.SelectedRows.Count == 0) return;
                string tableName = dgvLiveTables.SelectedRows[0].Cells[0].Tag as string
                    ?? dgvLiveTables.SelectedRows[0].Cells[0].Value.ToString();

                using (SaveFileDialog dlg = new SaveFileDialog())
                {
                    dlg.Title = "Export Table Data as CSV";
                    dlg.Filter = "CSV File (*.csv)|*.csv|All Files (*.*)|*.*";
                    // Suggests the part after the first dot plus a timestamp. For example,
                    // "dbo.Orders" suggests "Orders_yyyyMMdd_HHmmss.csv" with the current time
                    // filled in.
                    dlg.FileName = tableName.Contains(".")
                        ? tableName.Split('.')[1] + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv"
                        : tableName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv";
                    dlg.DefaultExt = "csv";

                    // Cancelling returns before the log, the progress bar or any connection is
                    // touched.
                    if (dlg.ShowDialog() != DialogResult.OK) return;

                    string csvPath = dlg.FileName;
                    AddLog(string.Format("Exporting [{0}] → {1}", tableName, csvPath));
                    // The bar is reset and shown on the UI thread before the worker starts, so the
                    // worker only ever raises it.
                    prgRepair.Value = 0;
                    prgRepair.Visible = true;

                    var thread = new System.Threading.Thread(() =>
                    {
                        try
                        {
                            long rows = 0;
                            using (SqlConnection conn = GetSqlConnection(sqlActiveDb))
                            {
                                conn.Open();
                                string[] parts = tableName.Split('.');
                                // Unlike the other handlers, this strips surrounding brackets from
                                // each part before quoting. Both "[dbo].[Orders]" and "dbo.Orders"
                                // yield [dbo].[Orders]. Trim affects only leading and trailing
                                // bracket characters.
                                string schT = parts.Length == 2
                                    ? "[" + parts[0].Trim('[', ']').Replace("]", "]]") + "].[" + parts[1].Trim('[', ']').Replace("]", "]]") + "]"
                                    : "[" + tableName.Trim('[', ']').Replace("]", "]]") + "]";

                                SqlCommand cmd = LongCmd("SELECT * FROM " + schT, conn);
                                using (SqlDataReader reader = cmd.ExecuteReader())
                                using (var writer = new StreamWriter(csvPath, false, new UTF8Encoding(true)))
                                {
                                    int fc = reader.FieldCount;
                                    var hdrs = new string[fc];
                                    for (int i = 0; i < fc; i++)
                                        hdrs[i] = CsvEscape(reader.GetName(i));
                                    writer.WriteLine(string.Join(",", hdrs));

                                    while (reader.Read())
                                    {
                                        var cells = new string[fc];
                                        for (int i = 0; i < fc; i++)
                                            cells[i] = reader.IsDBNull(i) ? "" : CsvEscape(reader.GetValue(i).ToString());
                                        writer.WriteLine(string.Join(",", cells));
                                        rows++;
                                        // The total row count is unknown, so progress is only
                                        // updated every 1000 rows to limit cross-thread calls.
                                        if (rows % 1000 == 0)
                                        {
                                            // The bar moves one point per 1000 rows and wraps at
                                            // 96, so it shows activity rather than a true
                                            // percentage. 42,000 rows show 42, and 97,000 rows
                                            // show 1.
                                            int pct = Math.Min(95, (int)(rows / 1000) % 96);
                                            // pct is a fresh local for each update, so the
                                            // captured value cannot change before the UI thread
                                            // reads it.
                                            this.Invoke(new Action(() => { prgRepair.Value = pct; }));
                                        }
                                    }
                                }
                            }

                            // The length is read after the writer is disposed, so it includes all
                            // flushed data. Integer division means a 1,500-byte file reports 1 KB.
                            long fileSizeKB = new FileInfo(csvPath).Length / 1024;
                            this.Invoke(new Action(() =>
                            {
                                prgRepair.Value = 100;
                                prgRepair.Visible = false;
                                AddLog(string.Format("Export complete! {0:N0} rows → {1}  ({2} KB)", rows, csvPath, fileSizeKB));
                                // The result box is shown from inside the Invoke, so the worker
                                // thread waits on it until the user answers.
                                var open = MessageBox.Show(
                                    string.Format("✅ Export complete!\n\nTable  : {0}\nRows   : {1:N0}\nFile   : {2}\nSize   : {3} KB\n\nOpen the file now?",
                                        tableName, rows, csvPath, fileSizeKB),
                                    "Export Complete", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                                if (open == DialogResult.Yes)
                                    Process.Start(csvPath);
                            }));
                        }
                        catch (Exception ex)
                        {
                            this.Invoke(new Action(() =>
                            {
                                prgRepair.Visible = false;
                                AddLog("CSV export failed: " + ex.Message, true);
                                MessageBox.Show("Export failed:\n\n" + ex.Message, "Export Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }));
                        }
                    }) { IsBackground = true };
                    thread.Start();
                }
            }, "Export Table to CSV");
        }

        /// <summary>Escape a CSV field value per RFC 4180.</summary>
        private static string CsvEscape(string value)
        {
            // A null value becomes an empty, unquoted field.
            if (value == null) return "";
            // A value is quoted only if it contains a comma, double quote, CR or LF. Inner quotes
            // are doubled, so He said "hi" becomes "He said ""hi""". Leading and trailing spaces
            // are left unquoted.
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        private void RenameSelectedTable()
        {
            CheckPaymentAndProceed(() =>
            {
                if (dgvLiveTables.SelectedRows.Count == 0) return;
                string oldName = dgvLiveTables.SelectedRows[0].Cells[0].Tag as string ?? dgvLiveTables.SelectedRows[0].Cells[0].Value.ToString();
                
                // Only the Rename button carries a DialogResult. Closing the window any other way
                // returns Cancel and skips the rename.
                Form inputForm = new Form { Width = 400, Height = 160, FormBorderStyle = FormBorderStyle.FixedDialog, Text = "Rename Table", StartPosition = FormStartPosition.CenterParent, BackColor = Color.FromArgb(240, 243, 246), ForeColor = Color.Black };
                Label lblPrompt = new Label { Left = 20, Top = 15, Text = "Enter new name for table [" + oldName + "]:", Width = 350 };
                // Prefilled with the table part after the dot, since the new name entered is a
                // bare table name.
                TextBox txtName = new TextBox { Left = 20, Top = 40, Width = 345, Text = oldName.Contains(".") ? oldName.Split('.')[1] : oldName, BackColor = Color.White, ForeColor = Color.Black, BorderStyle = BorderStyle.FixedSingle };
                Button btnOk = new Button { Text = "Rename", Left = 265, Width = 100, Top = 80, DialogResult = DialogResult.OK, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(0, 120, 215), ForeColor = Color.White };
                btnOk.FlatAppearance.BorderSize = 0;
                inputForm.Controls.Add(txtName); inputForm.Controls.Add(btnOk); inputForm.Controls.Add(lblPrompt);
                // With AcceptButton set, pressing Enter in the text box confirms the rename.
                inputForm.AcceptButton = btnOk;

                // The using block disposes the dialog and its child controls once the rename
                // attempt finishes.
                using (inputForm) if (inputForm.ShowDialog() == DialogResult.OK)
                {
                    string newName = txtName.Text.Trim();
                    // Does nothing when the entry is blank or matches the old name. With a
                    // schema-qualified old name such as "dbo.Orders", entering "Orders" also
                    // returns.
                    if (string.IsNullOrEmpty(newName) || newName == oldName || (oldName.Contains(".") && newName == oldName.Split('.')[1])) return;

                    try
                    {
                        using (SqlConnection conn = GetSqlConnection(sqlActiveDb))
                        {
                            conn.Open();
                            // sp_rename receives the old name as listed, which may be
                            // schema-qualified, and the new name as a bare name. The table stays
                            // in its current schema, and parameters remove the need for quoting.
                            SqlCommand cmd = new SqlCommand("EXEC sp_rename @old, @new", conn);
                            cmd.Parameters.AddWithValue("@old", oldName);
                            cmd.Parameters.AddWithValue("@new", newName);
                            cmd.ExecuteNonQuery();
                            AddLog("Renamed table [" + oldName + "] to [" + newName + "].");
                            // Reloads the grid only after sp_rename succeeds, so the row shows the
                            // new name.
                            LoadLiveTables();
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Failed to rename table:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }, "Rename Table");
        }

        private void RunSingleTableScan()
        {
            CheckPaymentAndProceed(() =>
            {
                if (dgvLiveTables.SelectedRows.Count == 0) return;
                string tableName = dgvLiveTables.SelectedRows[0].Cells[0].Tag as string ?? dgvLiveTables.SelectedRows[0].Cells[0].Value.ToString();

            // Logged on the UI thread before the worker starts, so the message appears even if the
            // connection later fails.
            AddLog("Scanning table [" + tableName + "] for corruption...");
            var thread = new System.Threading.Thread(() =>
            {
                try
                {
                    using (SqlConnection conn = GetSqlConnection(sqlActiveDb))
                    {
                        conn.Open();
                        // Collected message text decides the verdict: empty means healthy,
                        // anything else is reported as corruption.
                        string errors = "";
                        SqlInfoMessageEventHandler handler = (s, ev) => { errors += ev.Message + "\n"; };
                        // Only messages delivered as info messages land in errors.
                        // FireInfoMessageEventOnUserErrors is left at its default here, so errors
                        // of higher severity end the command with an exception, handled by the
                        // catch below.
                        conn.InfoMessage += handler;
                        try
                        {
                            string[] parts = tableName.Split('.');
                            string schT = parts.Length == 2 ? string.Format("[{0}].[{1}]", parts[0].Replace("]", "]]"), parts[1].Replace("]", "]]")) : string.Format("[{0}]", tableName.Replace("]", "]]"));
                            // The bracketed name is embedded in a '...' literal with single quotes
                            // doubled. It uses the same quoting as the full scan, without the N
                            // prefix.
                            new System.Data.SqlClient.SqlCommand(string.Format("DBCC CHECKTABLE ('{0}') WITH NO_INFOMSGS, ALL_ERRORMSGS", schT.Replace("'", "''")), conn).ExecuteNonQuery();

                            // The verdict is shown on the UI thread after the command returns, so
                            // errors holds every message raised during the check.
                            this.Invoke(new Action(() =>
                            {
                                if (string.IsNullOrEmpty(errors))
                                {
                                    AddLog("Table [" + tableName + "] is Healthy.");
                                    MessageBox.Show("Table [" + tableName + "] is healthy (no corruption found).", "Scan Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                }
                                else
                                {
                                    AddLog("Table [" + tableName + "] is CORRUPTED:\n" + errors, true);
                                    MessageBox.Show("Table [" + tableName + "] is CORRUPTED:\n\n" + errors, "Corruption Detected", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                }
                                // The grid is reloaded whichever verdict is reached.
                                LoadLiveTables(); // refresh grid status
                            }));
                        }
                        catch (Exception ex) { this.Invoke(new Action(() => { AddLog("Scan failed on table [" + tableName + "]: " + ex.Message, true); MessageBox.Show("Scan failed:\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); })); }
                        finally { conn.InfoMessage -= handler; }
                    }
                }
                catch (Exception ex) { this.Invoke(new Action(() => AddLog("Connection failed: " + ex.Message, true))); }
            });
            // A background thread, so an unfinished check does not keep the process running after
            // the form closes.
            thread.IsBackground = true; thread.Start();
            }, "Scan Table for Corruption");
        }

        private void BtnBackupDb_Click(object sender, EventArgs e)
        {
            // Backup goes through ShowFreeAdAndProceed rather than CheckPaymentAndProceed, and
            // nothing runs unless that method invokes the delegate.
            ShowFreeAdAndProceed(() =>
            {
                // Returns with no dialog when no database is active.
                if (string.IsNullOrEmpty(sqlActiveDb)) return;

            // Let the user pick where to save the .bak backup file
            using (SaveFileDialog saveDlg = new SaveFileDialog())
            {
                saveDlg.Title = "Choose Backup File Location";
                saveDlg.Filter = "SQL Server Backup (*.bak)|*.bak|All Files (*.*)|*.*";
                // Suggests the database name, "_backup_" and a timestamp. A database named Sales
                // gives "Sales_backup_yyyyMMdd_HHmmss.bak".
                saveDlg.FileName = string.Format("{0}_backup_{1}.bak", sqlActiveDb, DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                saveDlg.DefaultExt = "bak";

                // Cancelling returns before the button, log or progress bar change.
                if (saveDlg.ShowDialog() != DialogResult.OK) return;

                string backupPath = saveDlg.FileName;
                AddLog(string.Format("Starting backup of [{0}] → {1}", sqlActiveDb, backupPath));
                // The button stays disabled until the worker restores it on success or failure.
                btnBackupDb.Enabled = false;
                btnBackupDb.Text = "💾 Backing up...";
                prgRepair.Value = 0;
                prgRepair.Visible = true;

                var thread = new System.Threading.Thread(() =>
                {
                    try
                    {
                        // Connects to master because BACKUP DATABASE names its target explicitly.
                        // The connection also need not be opened inside the database being backed
                        // up.
                        using (SqlConnection conn = GetSqlConnection("master"))
                        {
                            conn.Open();
                            // Subscribe to progress messages
                            string failure = "";
                            // With FireInfoMessageEventOnUserErrors set, errors of severity up to
                            // 16 arrive here instead of throwing. Those above 10 are kept in
                            // failure and rethrown once the command returns. Every regex match
                            // overwrites pct, so the last number before "percent" wins. "10
                            // percent processed." gives 10, and messages without it leave 0 and
                            // skip the update.
                            SqlInfoMessageEventHandler infoHandler = (s, ev) =>
                            {
                                // SQL Server emits: "N percent processed." An error comes this way
                                // too and is raised once the command returns.
                                foreach (SqlError er in ev.Errors) if (er.Class > 10) failure += er.Message + "\n";
                                string msg = ev.Message;
                                int pct = 0;
                                foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(msg, @"(\d+)\s+percent"))
                                    int.TryParse(m.Groups[1].Value, out pct);

                                if (pct > 0)
                                    this.Invoke(new Action(() => prgRepair.Value = Math.Min(pct, 100)));
                            };
                            conn.FireInfoMessageEventOnUserErrors = true;
                            conn.InfoMessage += infoHandler;

                            // The database name appears twice. It is escaped as a bracketed
                            // identifier with "]" doubled, and as an N'...' literal with "'"
                            // doubled. FORMAT and INIT overwrite any existing backup media at that
                            // path. STATS = 5 asks for a progress message roughly every 5 percent,
                            // which feeds the handler above.
                            SqlCommand backupCmd = LongCmd(string.Format(
                                @"BACKUP DATABASE [{0}] TO DISK = @path WITH FORMAT, INIT,
                                  NAME = N'{1}-FullBackup', SKIP, NOREWIND, NOUNLOAD, STATS = 5",
                                sqlActiveDb.Replace("]", "]]"), sqlActiveDb.Replace("'", "''")), conn);
                            // The path is a parameter, so it needs no escaping. BACKUP TO DISK is
                            // written by the SQL Server service, so the path is resolved on the
                            // server's file system.
                            backupCmd.Parameters.AddWithValue("@path", backupPath);

                            try
                            {
                                backupCmd.ExecuteNonQuery();
                                // Turns collected error messages into an exception so the catch
                                // below reports the backup as failed rather than complete.
                                if (failure != "") throw new Exception(failure.Trim());
                            }
                            finally
                            {
                                // Detaching and clearing the flag in finally keeps the handler
                                // from outliving the command, even when the backup throws.
                                conn.InfoMessage -= infoHandler;
                                conn.FireInfoMessageEventOnUserErrors = false;
                            }
                        }

                        // The size is read from the same path after the connection closes. Integer
                        // division to MB means a 700 KB backup reports 0 MB.
                        long fileSizeMB = new FileInfo(backupPath).Length / (1024 * 1024);
                        this.Invoke(new Action(() =>
                        {
                            prgRepair.Value = 100;
                            prgRepair.Visible = false;
                            btnBackupDb.Enabled = true;
                            btnBackupDb.Text = "💾 Backup Database (.BAK)";
                            AddLog(string.Format("Backup complete! File: {0}  Size: {1} MB", backupPath, fileSizeMB));
                            MessageBox.Show(
                                string.Format("✅ Backup completed successfully!\n\nFile : {0}\nSize : {1} MB", backupPath, fileSizeMB),
                                "Backup Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }));
                    }
                    catch (Exception ex)
                    {
                        // Handles a failed connection, a backup error collected by the handler, or
                        // a failure reading the file size. It restores the button and hides the
                        // bar.
                        this.Invoke(new Action(() =>
                        {
                            prgRepair.Visible = false;
                            btnBackupDb.Enabled = true;
                            btnBackupDb.Text = "💾 Backup Database (.BAK)";
                            AddLog("Backup failed: " + ex.Message, true);
                            MessageBox.Show("Backup failed:\n\n" + ex.Message, "Backup Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }));
                    }
                });
                // A background thread does not keep the process alive if the form closes during a
                // long backup.
                thread.IsBackground = true;
                thread.Start();
            }
            }, "Backup Database");
        }
    }
}
