/*
 * Handles three database transfers started from buttons on the main form: restoring a SQL Server
 * .bak file into a named database, exporting chosen SQL Server tables into a new Access file, and
 * importing chosen Access tables into the active SQL Server database. Each handler shows its
 * dialogs on the UI thread inside a callback given to ShowFreeAdAndProceed. It then starts one
 * background thread for the slow work and sends every progress, log and button change back through
 * Invoke. All three share the prgRepair progress bar, the sqlActiveDb field naming the current SQL
 * database, and AddLog. Table choice goes through ShowTableSelectionDialog, and Access files are
 * made by CreateAccessDatabase and opened with the string from GetAccessConnString.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DatabaseRecoverySuite
{
    public partial class MainForm : Form
    {
        // ════════════════════════════════════════════════════════════════
        //  SQL SERVER RESTORE  (.bak  →  database)
        // ════════════════════════════════════════════════════════════════
        private void BtnRestoreDb_Click(object sender, EventArgs e)
        {
            // The whole flow runs in the callback passed with the caption "Restore Database";
            // everything up to the thread start runs on the UI thread, so each dialog is modal to
            // this form.
            ShowFreeAdAndProceed(() =>
            {
                // ── Pick .bak file ─────────────────────────────────────
                using (var ofd = new OpenFileDialog())
                {
                    ofd.Title  = "Select Backup File to Restore";
                    ofd.Filter = "SQL Server Backup (*.bak)|*.bak|All Files (*.*)|*.*";
                    // Cancelling the file picker ends the flow before any connection is opened.
                    if (ofd.ShowDialog() != DialogResult.OK) return;

                    string backupPath = ofd.FileName;

                    // ── Ask for target database name ───────────────────
                    var dlg = new Form
                    {
                        Text = "Restore Into Database", Size = new Size(420, 180),
                        FormBorderStyle = FormBorderStyle.FixedDialog,
                        StartPosition = FormStartPosition.CenterParent,
                        MaximizeBox = false, MinimizeBox = false,
                        BackColor = Color.White, Font = new Font("Segoe UI", 9f)
                    };
                    dlg.Controls.Add(new Label { Text = "Restore into database name (will be created or overwritten):",
                        Location = new Point(15, 15), Size = new Size(380, 20) });
                    // The name box is prefilled with the currently selected database, or
                    // "RestoredDB" when none is selected, so accepting the default restores over
                    // the active database.
                    var txtName = new TextBox { Location = new Point(15, 42), Size = new Size(380, 24),
                        Text = string.IsNullOrEmpty(sqlActiveDb) ? "RestoredDB" : sqlActiveDb,
                        BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
                    dlg.Controls.Add(txtName);

                    var btnOk = new Button { Text = "Start Restore", Location = new Point(15, 84),
                        Size = new Size(180, 34), FlatStyle = FlatStyle.Flat,
                        BackColor = Color.FromArgb(13, 71, 161), ForeColor = Color.White,
                        Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
                    btnOk.FlatAppearance.BorderSize = 0;
                    // Setting DialogResult before Close makes the ShowDialog call below return OK;
                    // the cancel button mirrors this with Cancel, and closing from the title bar
                    // also yields Cancel.
                    btnOk.Click += (s2, e2) => { dlg.DialogResult = DialogResult.OK; dlg.Close(); };
                    dlg.Controls.Add(btnOk);

                    var btnCancel = new Button { Text = "Cancel", Location = new Point(205, 84),
                        Size = new Size(190, 34), FlatStyle = FlatStyle.Flat,
                        BackColor = Color.FromArgb(108, 117, 125), ForeColor = Color.White,
                        Font = new Font("Segoe UI", 9.5f, FontStyle.Bold) };
                    btnCancel.FlatAppearance.BorderSize = 0;
                    btnCancel.Click += (s2, e2) => { dlg.DialogResult = DialogResult.Cancel; dlg.Close(); };
                    dlg.Controls.Add(btnCancel);
                    // AcceptButton lets Enter in the name box take the same OK path as clicking
                    // Start Restore.
                    dlg.AcceptButton = btnOk;

                    bool start = dlg.ShowDialog(this) == DialogResult.OK;
                    // The text is read before Dispose on the next line because the box is disposed
                    // with the dialog; trimming means a name of only spaces counts as empty and
                    // ends the flow without a message.
                    string targetDb = txtName.Text.Trim();
                    dlg.Dispose();
                    if (!start) return;
                    if (string.IsNullOrEmpty(targetDb)) return;

                    // ── Confirm ────────────────────────────────────────
                    var confirm = MessageBox.Show(
                        $"Restore backup into database [{targetDb}]?\n\n" +
                        $"File: {backupPath}\n\n" +
                        $"⚠ If [{targetDb}] already exists it will be OVERWRITTEN. " +
                        $"All existing data will be lost.",
                        "Confirm Restore",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    // Any answer but Yes stops here, still before any server call.
                    if (confirm != DialogResult.Yes) return;

                    AddLog($"Starting restore → [{targetDb}] from {backupPath}", false);
                    // The button stays disabled for the whole run; both the success and the
                    // failure branch in the thread enable it again and put back its caption.
                    btnRestoreDb.Enabled = false;
                    btnRestoreDb.Text    = "📂 Restoring...";
                    prgRepair.Value  = 0;
                    prgRepair.Visible = true;

                    // The restore runs on a background thread so the form stays responsive, and as
                    // a background thread it does not keep the process alive after the form
                    // closes; every UI change inside it goes through Invoke.
                    new System.Threading.Thread(() =>
                    {
                        try
                        {
                            // The connection uses master because the target database may not exist
                            // yet, and this connection must not be using it while it is replaced.
                            using (var conn = GetSqlConnection("master"))
                            {
                                conn.Open();
                                // Set to SINGLE_USER first if DB exists (kicks out connections)
                                try
                                {
                                    // ALTER DATABASE takes an identifier, not a parameter, so the
                                    // name is escaped by hand: single quotes are doubled inside
                                    // the N'' literal for DB_ID, and closing brackets are doubled
                                    // inside the [] identifier. For the name O'Neil]X the literal
                                    // holds O''Neil]X and the identifier is [O'Neil]]X].
                                    var killCmd = LongCmd(
                                        $"IF DB_ID(N'{targetDb.Replace("'","''")}') IS NOT NULL " +
                                        $"ALTER DATABASE [{targetDb.Replace("]","]]")}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE", conn);
                                    killCmd.ExecuteNonQuery();
                                    this.Invoke(new Action(() =>
                                        AddLog($"Disconnected existing sessions from [{targetDb}].", false)));
                                }
                                catch { /* DB might not exist yet — fine */ }

                                // Invoke blocks this worker until UpdateProgress has run on the UI
                                // thread, so progress steps appear in order.
                                this.Invoke(new Action(() =>
                                    UpdateProgress(5, "Reading backup file structure...")));

                                // ── Step 1: get logical file names from backup ──
                                string dataLogical = "", logLogical = "";
                                // An empty default path means the matching MOVE clause is left out
                                // of the RESTORE statement built below.
                                string defData = "", defLog = "";

                                try
                                {
                                    // Get server default data/log directories
                                    var defCmd = LongCmd(
                                        "SELECT SERVERPROPERTY('InstanceDefaultDataPath'), " +
                                        "SERVERPROPERTY('InstanceDefaultLogPath')", conn);
                                    using (var dr = defCmd.ExecuteReader())
                                        if (dr.Read())
                                        {
                                            // A NULL column becomes an empty string, which later
                                            // suppresses the MOVE for that file type.
                                            defData = dr.IsDBNull(0) ? "" : dr.GetString(0);
                                            defLog  = dr.IsDBNull(1) ? "" : dr.GetString(1);
                                        }
                                }
                                catch { /* no MOVE clauses without default paths */ }

                                // Read logical names from backup file itself
                                try
                                {
                                    // FILELISTONLY returns one row per file in the backup without
                                    // restoring anything; the path is sent as a parameter rather
                                    // than placed in the SQL text.
                                    var fileCmd = LongCmd(
                                        "RESTORE FILELISTONLY FROM DISK = @path", conn);
                                    fileCmd.Parameters.AddWithValue("@path", backupPath);
                                    using (var dr = fileCmd.ExecuteReader())
                                        while (dr.Read())
                                        {
                                            string ln = dr["LogicalName"].ToString();
                                            string ft = dr["Type"].ToString(); // D=data, L=log
                                            // Only the first data file and the first log file are
                                            // kept; any further files in the backup get no MOVE
                                            // clause.
                                            if (ft == "D" && dataLogical == "")
                                                dataLogical = ln;
                                            else if (ft == "L" && logLogical == "")
                                                logLogical = ln;
                                        }
                                }
                                catch (Exception exFile)
                                {
                                    // A failed file list leaves both logical names empty, so the
                                    // restore still runs but without MOVE clauses.
                                    this.Invoke(new Action(() =>
                                        AddLog($"Warning: Could not read file list — {exFile.Message}", true)));
                                }

                                this.Invoke(new Action(() =>
                                    UpdateProgress(10, "Restoring database — this may take several minutes...")));

                                // ── Step 2: restore ──
                                string failure = "";
                                // The handler runs on this worker thread while the RESTORE command
                                // executes. It appends every message with severity above 10 to
                                // failure and turns the server's progress text into bar positions.
                                SqlInfoMessageEventHandler infoHandler =
                                    (s, ev) =>
                                    {
                                        // An error comes this way too and is raised after the
                                        // database is set back to MULTI_USER.
                                        foreach (SqlError er in ev.Errors) if (er.Class > 10) failure += er.Message + "\n";
                                        string msg = ev.Message;
                                        int pct = 0;
                                        // When one message holds several "N percent" matches, the
                                        // last one parsed wins; a failed parse sets pct to 0,
                                        // which skips the update.
                                        foreach (System.Text.RegularExpressions.Match m2 in
                                            System.Text.RegularExpressions.Regex.Matches(msg, @"(\d+)\s+percent"))
                                            int.TryParse(m2.Groups[1].Value, out pct);
                                        // Server percent 0 to 100 maps onto 10 to 95 of the bar,
                                        // leaving the ends for setup and completion: 50 percent
                                        // gives 10 + (int)42.5 = 52, and 100 percent gives 10 + 85
                                        // = 95.
                                        if (pct > 0)
                                        {
                                            this.Invoke(new Action(() =>
                                                prgRepair.Value = Math.Min(10 + (int)(pct * 0.85), 95)));
                                        }
                                    };
                                // While this is true, errors of severity 16 or lower arrive
                                // through InfoMessage instead of being raised as SqlException, so
                                // the handler keeps them for the throw after the command. The
                                // finally block sets it back so later commands on this connection
                                // raise errors again.
                                conn.FireInfoMessageEventOnUserErrors = true;
                                // The handler is attached after the error mode is switched on and
                                // detached before it is switched off, so no restore error escapes
                                // both paths.
                                conn.InfoMessage += infoHandler;
                                try
                                {
                                    // Build proper RESTORE command
                                    var sb = new StringBuilder();
                                    // REPLACE allows overwriting an existing database of that
                                    // name, RECOVERY leaves it online afterwards, and STATS = 5
                                    // makes the server send a progress message about every 5
                                    // percent for infoHandler to parse.
                                    sb.AppendFormat(
                                        "RESTORE DATABASE [{0}] FROM DISK = @path " +
                                        "WITH REPLACE, RECOVERY, STATS = 5",
                                        targetDb.Replace("]", "]]"));

                                    // A MOVE clause is added only when both the logical name and
                                    // the default directory are known; the same two tests guard
                                    // the parameters below, so every placeholder in the text gets
                                    // a matching parameter.
                                    if (!string.IsNullOrEmpty(dataLogical) && !string.IsNullOrEmpty(defData))
                                        sb.Append(", MOVE @dataLogical TO @dataFile");
                                    if (!string.IsNullOrEmpty(logLogical) && !string.IsNullOrEmpty(defLog))
                                        sb.Append(", MOVE @logLogical TO @logFile");

                                    var restoreCmd = LongCmd(sb.ToString(), conn);
                                    restoreCmd.Parameters.AddWithValue("@path", backupPath);
                                    if (!string.IsNullOrEmpty(dataLogical) && !string.IsNullOrEmpty(defData))
                                    {
                                        // The new physical files are named after the target
                                        // database: restoring into Sales with data path D:\Data
                                        // gives D:\Data\Sales.mdf, and the log becomes
                                        // Sales_log.ldf under the log path.
                                        restoreCmd.Parameters.AddWithValue("@dataLogical", dataLogical);
                                        restoreCmd.Parameters.AddWithValue("@dataFile",
                                            Path.Combine(defData, targetDb + ".mdf"));
                                    }
                                    if (!string.IsNullOrEmpty(logLogical) && !string.IsNullOrEmpty(defLog))
                                    {
                                        restoreCmd.Parameters.AddWithValue("@logLogical", logLogical);
                                        restoreCmd.Parameters.AddWithValue("@logFile",
                                            Path.Combine(defLog, targetDb + "_log.ldf"));
                                    }

                                    // With user errors routed to InfoMessage, a failing RESTORE
                                    // can return from this call normally and leave its error text
                                    // in failure.
                                    restoreCmd.ExecuteNonQuery();
                                }
                                finally
                                {
                                    conn.InfoMessage -= infoHandler;
                                    conn.FireInfoMessageEventOnUserErrors = false;
                                }

                                // Set back to MULTI_USER
                                try
                                {
                                    // This runs whether or not the restore reported errors, so a
                                    // database already put in single-user mode before the restore
                                    // is opened to all users again.
                                    LongCmd($"ALTER DATABASE [{targetDb.Replace("]","]]")}] " +
                                            $"SET MULTI_USER WITH ROLLBACK IMMEDIATE", conn)
                                        .ExecuteNonQuery();
                                }
                                catch { /* non-fatal */ }
                                // Collected server errors become one exception only after
                                // MULTI_USER is set, so the outer catch reports them as a failed
                                // restore; Trim drops the final newline.
                                if (failure != "") throw new Exception(failure.Trim());
                            }

                            // Reached only when no error was collected; the progress reset, button
                            // reset, log line and message box all run on the UI thread.
                            this.Invoke(new Action(() =>
                            {
                                prgRepair.Value   = 100;
                                prgRepair.Visible = false;
                                btnRestoreDb.Enabled = true;
                                btnRestoreDb.Text    = "📂 Restore Database (.BAK)";
                                AddLog($"Restore complete! Database [{targetDb}] is now ONLINE.", false);
                                MessageBox.Show(
                                    $"✅ Restore completed successfully!\n\n" +
                                    $"Database [{targetDb}] is online and ready.",
                                    "Restore Complete",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);

                                // Add to combo if not already there
                                if (!cmbSqlDb.Items.Contains(targetDb))
                                {
                                    cmbSqlDb.Items.Add(targetDb);
                                    cmbSqlDb.SelectedItem = targetDb;
                                }
                                else
                                    cmbSqlDb.SelectedItem = targetDb;
                            }));
                        }
                        catch (Exception ex)
                        {
                            // Any exception from connecting, the restore or the collected errors
                            // lands here; hiding the bar and resetting the button allows another
                            // attempt.
                            this.Invoke(new Action(() =>
                            {
                                prgRepair.Visible    = false;
                                btnRestoreDb.Enabled = true;
                                btnRestoreDb.Text    = "📂 Restore Database (.BAK)";
                                AddLog("Restore failed: " + ex.Message, true);
                                MessageBox.Show("Restore failed:\n\n" + ex.Message,
                                    "Restore Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }));
                        }
                    }) { IsBackground = true }.Start();
                }
            }, "Restore Database");
        }

        // ════════════════════════════════════════════════════════════════
        //  SQL SERVER TO ACCESS  (.mdb / .accdb export)
        // ════════════════════════════════════════════════════════════════
        private void BtnSqlToAccess_Click(object sender, EventArgs e)
        {
            // The checks and dialogs run on the UI thread inside the ShowFreeAdAndProceed
            // callback; only file creation and the table copy move to a worker thread.
            ShowFreeAdAndProceed(() =>
            {
                // ── 0. Must have a database selected ──────────────────
                if (string.IsNullOrEmpty(sqlActiveDb))
                {
                    MessageBox.Show(
                        "Please connect to SQL Server and select a database first.\n\n" +
                        "Enter your server name, click Connect, then choose a database " +
                        "from the dropdown.",
                        "Not Connected", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // ── 1. Pick tables ─────────────────────────────────────
                List<string> allTables;
                // Reading the table list needs a live connection to sqlActiveDb; a failure is
                // shown and ends the flow before any file is touched.
                try { allTables = GetSqlServerUserTables(); }
                catch (Exception ex2)
                {
                    MessageBox.Show("Could not read tables:\n" + ex2.Message,
                        "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                if (allTables.Count == 0)
                {
                    MessageBox.Show("No user tables found in [" + sqlActiveDb + "].",
                        "No Tables", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var selected = ShowTableSelectionDialog(allTables, "Export SQL → Access: Select Tables");
                // Null means the dialog was cancelled and an empty list means every box was
                // cleared; both end the flow.
                if (selected == null || selected.Count == 0) return;

                // ── 2. Save .mdb ───────────────────────────────────────
                using (var sfd = new SaveFileDialog())
                {
                    sfd.Title      = "Save Access Database File";
                    sfd.Filter     = "Access 2000-2003 (*.mdb)|*.mdb|Access 2007+ (*.accdb)|*.accdb";
                    // The suggested name ends in .mdb; picking another extension changes which
                    // providers CreateAccessDatabase tries.
                    sfd.FileName   = sqlActiveDb + "_export.mdb";
                    sfd.DefaultExt = "mdb";
                    if (sfd.ShowDialog() != DialogResult.OK) return;

                    string accessPath = sfd.FileName;

                    // ── 3. Export ──────────────────────────────────────
                    AddLog($"Exporting [{sqlActiveDb}] → {accessPath}  ({selected.Count} tables)", false);
                    btnSqlToAccess.Enabled = false;
                    btnSqlToAccess.Text    = "Exporting…";
                    prgRepair.Value  = 0;
                    prgRepair.Visible = true;

                    new System.Threading.Thread(() =>
                    {
                        try
                        {
                            // An existing file at the chosen path is deleted and the database
                            // recreated before the connection opens, so the export starts from an
                            // empty Access file.
                            CreateAccessDatabase(accessPath);

                            // One Access connection stays open for the whole loop and is shared by
                            // every ExportSqlTableToAccess call.
                            using (var accConn = new OleDbConnection(GetAccessConnString(accessPath)))
                            {
                                accConn.Open();

                                for (int i = 0; i < selected.Count; i++)
                                {
                                    string tbl = selected[i];
                                    // Multiplying before dividing keeps integer precision: with 4
                                    // tables the bar reads 5, 27, 50 and 72 before each table, and
                                    // 100 is set only after the loop.
                                    int pct = 5 + i * 90 / selected.Count;
                                    // Invoke blocks until the UI has run the lambda, so the
                                    // captured loop variable i still holds this pass's value when
                                    // the log line is built.
                                    this.Invoke(new Action(() =>
                                    {
                                        prgRepair.Value = pct;
                                        AddLog($"  Exporting [{tbl}] ({i + 1}/{selected.Count})…", false);
                                    }));

                                    // A table that throws stops the loop; tables already copied
                                    // stay in the file and the catch below reports the error.
                                    ExportSqlTableToAccess(tbl, accConn);
                                }
                            }

                            this.Invoke(new Action(() =>
                            {
                                prgRepair.Value    = 100;
                                prgRepair.Visible  = false;
                                btnSqlToAccess.Enabled = true;
                                btnSqlToAccess.Text    = "📤 SQL → Access (.mdb)";
                                AddLog($"Export complete! {selected.Count} tables → {accessPath}", false);

                                var openNow = MessageBox.Show(
                                    $"✅ Export complete!\n\nTables  : {selected.Count}\nFile    : {accessPath}\n\nOpen file location?",
                                    "Export Complete", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                                // The /select switch opens Explorer with the new file highlighted;
                                // the path is quoted so spaces in it survive.
                                if (openNow == DialogResult.Yes)
                                    Process.Start("explorer.exe", "/select,\"" + accessPath + "\"");
                            }));
                        }
                        catch (Exception ex)
                        {
                            this.Invoke(new Action(() =>
                            {
                                prgRepair.Visible      = false;
                                btnSqlToAccess.Enabled = true;
                                btnSqlToAccess.Text    = "📤 SQL → Access (.mdb)";
                                AddLog("Export failed: " + ex.Message, true);
                                MessageBox.Show("Export failed:\n\n" + ex.Message,
                                    "Export Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }));
                        }
                    }) { IsBackground = true }.Start();
                }
            }, "Export SQL to Access");
        }

        // ════════════════════════════════════════════════════════════════
        //  ACCESS (.mdb)  TO  SQL SERVER
        // ════════════════════════════════════════════════════════════════
        private void BtnAccessToSql_Click(object sender, EventArgs e)
        {
            // Unlike the export, this flow picks the file and tables before it checks that a SQL
            // database is selected.
            ShowFreeAdAndProceed(() =>
            {
                // ── 1. Open Access file ────────────────────────────────
                using (var ofd = new OpenFileDialog())
                {
                    ofd.Title  = "Select Access Database File";
                    ofd.Filter = "Access Database (*.mdb;*.accdb)|*.mdb;*.accdb|All Files (*.*)|*.*";
                    if (ofd.ShowDialog() != DialogResult.OK) return;

                    string accessPath = ofd.FileName;

                    // ── 2. Get Access tables ───────────────────────────
                    List<string> accessTables;
                    // Opening the file here also proves the ACE provider can be loaded; a failure
                    // ends the flow with a hint about the engine.
                    try { accessTables = GetAccessUserTables(accessPath); }
                    catch (Exception ex2)
                    {
                        MessageBox.Show("Could not open Access database:\n\n" + ex2.Message + "\n\nMake sure Microsoft Access Database Engine (ACE OLEDB) is installed.",
                            "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    if (accessTables.Count == 0)
                    {
                        MessageBox.Show("No tables found in the Access database.",
                            "No Tables", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // ── 3. Pick tables ─────────────────────────────────
                    var selected = ShowTableSelectionDialog(accessTables, "Import Access → SQL: Select Tables");
                    if (selected == null || selected.Count == 0) return;

                    // ── 4. Ensure target DB is set ─────────────────────
                    if (string.IsNullOrEmpty(sqlActiveDb))
                    {
                        MessageBox.Show("Please connect to SQL Server and select a target database first.",
                            "No Database Selected", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }

                    // The name is copied into a local before the thread starts, so the worker
                    // keeps this target even if sqlActiveDb changes during the import.
                    string targetDb = sqlActiveDb;
                    var confirm = MessageBox.Show(
                        $"Import {selected.Count} table(s) from Access into SQL database [{targetDb}]?\n\n" +
                        "Existing tables with the same name will be skipped (no overwrite).",
                        "Confirm Import", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (confirm != DialogResult.Yes) return;

                    AddLog($"Importing {selected.Count} tables from {Path.GetFileName(accessPath)} → [{targetDb}]", false);
                    btnAccessToSql.Enabled = false;
                    btnAccessToSql.Text    = "Importing…";
                    prgRepair.Value  = 0;
                    prgRepair.Visible = true;

                    new System.Threading.Thread(() =>
                    {
                        var accConnStr = GetAccessConnString(accessPath);
                        // done and skipped tally the boolean results of ImportAccessTableToSql and
                        // are read in the summary after the loop.
                        int done = 0, skipped = 0;

                        try
                        {
                            using (var accConn = new OleDbConnection(accConnStr))
                            {
                                accConn.Open();

                                for (int i = 0; i < selected.Count; i++)
                                {
                                    string tbl = selected[i];
                                    // Same progress formula as the export: with 3 tables the bar
                                    // reads 5, 35 and 65 before each one.
                                    int pct = 5 + i * 90 / selected.Count;
                                    this.Invoke(new Action(() =>
                                    {
                                        prgRepair.Value = pct;
                                        AddLog($"  Importing [{tbl}] ({i + 1}/{selected.Count})…", false);
                                    }));

                                    // A false result counts as skipped rather than failed; an
                                    // exception still aborts the tables that remain.
                                    bool ok = ImportAccessTableToSql(tbl, accConn, targetDb);
                                    if (ok) done++; else skipped++;
                                }
                            }

                            this.Invoke(new Action(() =>
                            {
                                prgRepair.Value   = 100;
                                prgRepair.Visible = false;
                                btnAccessToSql.Enabled = true;
                                btnAccessToSql.Text    = "📥 Access → SQL Server";
                                AddLog($"Import complete! {done} imported, {skipped} skipped (already existed).", false);
                                MessageBox.Show(
                                    $"✅ Import complete!\n\nImported : {done} table(s)\nSkipped  : {skipped} (table already exists in SQL)\n\nDatabase : [{targetDb}]",
                                    "Import Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                // LoadLiveTables runs on the UI thread, after the summary box has
                                // been closed.
                                LoadLiveTables();
                            }));
                        }
                        catch (Exception ex)
                        {
                            this.Invoke(new Action(() =>
                            {
                                prgRepair.Visible    = false;
                                btnAccessToSql.Enabled = true;
                                btnAccessToSql.Text  = "📥 Access → SQL Server";
                                AddLog("Import failed: " + ex.Message, true);
                                MessageBox.Show("Import failed:\n\n" + ex.Message,
                                    "Import Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }));
                        }
                    }) { IsBackground = true }.Start();
                }
            }, "Import Access to SQL");
        }

        // ════════════════════════════════════════════════════════════════
        //  HELPER: multi-table selection dialog
        // ════════════════════════════════════════════════════════════════
        private List<string> ShowTableSelectionDialog(List<string> tables, string title)
        {
            // Returns the checked names in list order, or null when the dialog closes any way
            // other than the start button; the caller's list is only read, never changed.
            var dlg = new Form
            {
                Text = title, Size = new Size(420, 530),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition   = FormStartPosition.CenterParent,
                MaximizeBox = false, MinimizeBox = false,
                BackColor = Color.White, Font = new Font("Segoe UI", 9f)
            };

            // Hint label
            var lbl = new Label
            {
                Text     = "Select tables to convert:",
                Location = new Point(14, 14), AutoSize = true,
                Font     = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            dlg.Controls.Add(lbl);

            // All / None buttons
            var btnAll  = new Button { Text = "✔ All",  Location = new Point(14, 36),
                Size = new Size(80, 26), FlatStyle = FlatStyle.Flat };
            var btnNone = new Button { Text = "✘ None", Location = new Point(100, 36),
                Size = new Size(80, 26), FlatStyle = FlatStyle.Flat };
            // Count label
            var lblCount  = new Label { Location = new Point(190,42), AutoSize = true,
                ForeColor = Color.FromArgb(80,90,110), Font = new Font("Segoe UI",8.5f) };

            // CheckedListBox
            var clb = new CheckedListBox
            {
                Location = new Point(14, 70), Size = new Size(376, 360),
                CheckOnClick = true, BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", 9f)
            };
            foreach (var t in tables) clb.Items.Add(t, true); // default all checked
            // The starting label shows only the total; it switches to the "n / total selected"
            // form on the first change.
            lblCount.Text = tables.Count + " tables";
            // ItemCheck fires before the new state is applied, so CheckedItems.Count still holds
            // the old number and adding or subtracting one gives the new one: with 5 of 8 checked,
            // unchecking one shows "4 / 8 selected".
            clb.ItemCheck += (s, ev) =>
            {
                int count = clb.CheckedItems.Count + (ev.NewValue == CheckState.Checked ? 1 : -1);
                lblCount.Text = count + " / " + tables.Count + " selected";
            };

            // After each loop the label is written directly with the full or zero count, so it
            // ends correct whatever ItemCheck wrote during the loop.
            btnAll.Click  += (s, ev) => { for (int k=0;k<clb.Items.Count;k++) clb.SetItemChecked(k,true);  lblCount.Text=tables.Count+" / "+tables.Count+" selected"; };
            btnNone.Click += (s, ev) => { for (int k=0;k<clb.Items.Count;k++) clb.SetItemChecked(k,false); lblCount.Text="0 / "+tables.Count+" selected"; };

            var btnOk = new Button { Text = "▶ Start Conversion", Location = new Point(14, 444),
                Size = new Size(190, 36), FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0,120,215), ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), DialogResult = DialogResult.OK };
            btnOk.FlatAppearance.BorderSize = 0;

            var btnCancel = new Button { Text = "Cancel", Location = new Point(212, 444),
                Size = new Size(178, 36), FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(108,117,125), ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), DialogResult = DialogResult.Cancel };
            btnCancel.FlatAppearance.BorderSize = 0;

            dlg.Controls.AddRange(new Control[] { lbl, btnAll, btnNone, lblCount, clb, btnOk, btnCancel });
            dlg.AcceptButton = btnOk;

            // The using block disposes the form and its controls on return; the checked items are
            // copied into a new list before that happens.
            using (dlg)
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return null;

                var selected = new List<string>();
                // Each entry is turned back into text with ToString, which for the string items
                // added above is the table name itself.
                foreach (var item in clb.CheckedItems)
                    selected.Add(item.ToString());
                return selected;
            }
        }

        // ════════════════════════════════════════════════════════════════
        //  WORKER: Create Access .mdb database via ADOX COM (runtime, no reference needed)
        // ════════════════════════════════════════════════════════════════
        private static void CreateAccessDatabase(string path)
        {
            // Delete existing file so we start fresh
            if (File.Exists(path)) File.Delete(path);

            // Only the extension decides the provider list: ".mdb" in any letter case tries ACE
            // and then Jet, while every other extension, .accdb included, tries ACE alone.
            bool isMdb = path.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase);
            // .mdb = ACE first, then Jet 4.0 engine (Microsoft.Jet.OLEDB.4.0)
            // .accdb = ACE engine required
            string[] providers = isMdb
                ? new[] { "Microsoft.ACE.OLEDB.12.0", "Microsoft.Jet.OLEDB.4.0" }
                : new[] { "Microsoft.ACE.OLEDB.12.0" };

            // GetTypeFromProgID returns null when ADOX.Catalog is not registered on the machine.
            Type adoxType = Type.GetTypeFromProgID("ADOX.Catalog");
            if (adoxType == null)
            {
                // The old file has already been deleted above, so this failure leaves nothing at
                // the chosen path.
                throw new InvalidOperationException(
                    "Microsoft Access Database Engine is not installed on this PC.\n\n" +
                    "Please download and install the FREE 64-bit redistributable:\n\n" +
                    "  Microsoft Access Database Engine 2016 Redistributable\n" +
                    "  https://www.microsoft.com/download/details.aspx?id=54920\n\n" +
                    "After installing, restart Data Repair Pro and try again.");
            }

            // Holds the error from the latest provider tried, so the final message explains why
            // the last fallback failed.
            Exception lastEx = null;
            foreach (string provider in providers)
            {
                // A new catalog object is created per attempt and released in finally after each
                // one, the successful one too, since return still runs the finally block.
                object adox = Activator.CreateInstance(adoxType);
                try
                {
                    string connStr = $"Provider={provider};Data Source={path};";
                    // The catalog's Create method builds the database file from the connection
                    // string; success returns at once and skips any remaining provider.
                    adoxType.InvokeMember("Create",
                        System.Reflection.BindingFlags.InvokeMethod,
                        null, adox, new object[] { connStr });
                    return;
                }
                catch (Exception ex) { lastEx = ex; continue; }
                finally { try { Marshal.ReleaseComObject(adox); } catch { } }
            }

            // Reached only after every provider in the list has thrown.
            throw new InvalidOperationException(
                "Could not create the Access database file.\n\n" +
                "Ensure 'Microsoft Access Database Engine 2016 Redistributable' (64-bit) is installed.\n" +
                "Download: https://www.microsoft.com/download/details.aspx?id=54920\n\n" +
                "Details: " + (lastEx?.Message ?? "unknown error"));
        }

        private static string GetAccessConnString(string path)
        {
            // The ACE provider is named for every path, so a .mdb that CreateAccessDatabase made
            // through Jet is still opened through ACE; the path is inserted into the string
            // unchanged.
            return $"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={path};" +
                   $"Persist Security Info=False;";
        }

        // ════════════════════════════════════════════════════════════════
        //  WORKER: Get SQL Server user tables
        // ════════════════════════════════════════════════════════════════
        private List<string> GetSqlServerUserTables()
        {
            var result = new List<string>();
            // BASE TABLE leaves out views; each entry is schema and name joined by a dot, such as
            // dbo.Orders, sorted by schema and then name.
            const string q =
                "SELECT TABLE_SCHEMA + '.' + TABLE_NAME " +
                "FROM INFORMATION_SCHEMA.TABLES " +
                "WHERE TABLE_TYPE = 'BASE TABLE' " +
                "ORDER BY TABLE_SCHEMA, TABLE_NAME";
            // Opens its own connection to sqlActiveDb and closes it on return, so nothing stays
            // open while the selection dialog is shown.
            using (var conn = GetSqlConnection(sqlActiveDb))
            {
                conn.Open();
                using (var cmd = new SqlCommand(q, conn))
                using (var dr  = cmd.ExecuteReader())
                    while (dr.Read()) result.Add(dr.GetString(0));
            }
            return result;
        }

        // ════════════════════════════════════════════════════════════════
        //  WORKER: Get Access user tables
        // ════════════════════════════════════════════════════════════════
        private List<string> GetAccessUserTables(string accessPath)
        {
            var result = new List<string>();
            string connStr = GetAccessConnString(accessPath);
            using (var conn = new OleDbConnection(connStr))
            {
                conn.Open();
                // Use OLE DB schema rowsets — no extra NuGet needed
                var dt = conn.GetOleDbSchemaTable(
                    OleDbSchemaGuid.Tables,
                    new object[] { null, null, null, "TABLE" });
                // The schema query restricts only its fourth value, table type, to TABLE, so
                // system tables and views are not in dt; each row gives a bare table name with no
                // schema part, unlike the SQL Server list.
                foreach (DataRow row in dt.Rows)
                    result.Add(row["TABLE_NAME"].ToString());
            }
            return result;
        }
    }
}
