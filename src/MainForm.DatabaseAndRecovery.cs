/*
 * Adds the form's database maintenance actions: attaching and detaching SQL Server databases,
 * changing the recovery model, shrinking the log, compacting Access files, forcing a suspect
 * database back online, relinking orphaned users and killing sessions. Most actions first pass
 * CheckLicense and then RequireConnection or RequireDb, and stop silently if either returns false.
 * They then build T-SQL text with brackets or quotes doubled and run it on a connection from
 * GetSqlConnection, often against master. Outcomes go to AddLog and to a message box, and errors
 * go to ShowError. The shared field sqlActiveDb supplies the default or target database, and it is
 * cleared when that database is detached. Emergency recovery runs its SQL on a background thread
 * and returns to the UI thread through Invoke.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace DatabaseRecoverySuite
{
    public partial class MainForm : Form
    {
        // ══════════════════════════════════════════════════════════════
        //  MDF/LDF MANAGEMENT METHODS
        // ══════════════════════════════════════════════════════════════

        /// <summary>
        /// Attaches standard MDF (and optionally a missing LDF) file back to the SQL Server instance.
        /// </summary>
        private void AttachMdfFile()
        {
            // Both gates must pass before the dialog is built. A false result from either ends the
            // method with nothing changed on disk or on the server.
            if (!CheckLicense("Attach .mdf File")) return;
            if (!RequireConnection()) return;

            // The dialog is built in code and disposed by the using block. Attach and Cancel close
            // it through their DialogResult values, so neither button needs a click handler.
            using (Form f = new Form())
            {
                f.Text = "Attach .mdf File"; f.Size = new Size(480, 240);
                f.FormBorderStyle = FormBorderStyle.FixedDialog; f.StartPosition = FormStartPosition.CenterParent;
                f.MaximizeBox = false; f.BackColor = Color.FromArgb(240, 243, 246); f.Font = new Font("Segoe UI", 9F);

                f.Controls.Add(new Label { Text = "Database name to attach as:", Location = new Point(14, 14), AutoSize = true });
                TextBox txtName = new TextBox { Location = new Point(14, 34), Size = new Size(440, 24), BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
                f.Controls.Add(txtName);

                f.Controls.Add(new Label { Text = "MDF file path:", Location = new Point(14, 68), AutoSize = true });
                TextBox txtMdf = new TextBox { Location = new Point(14, 88), Size = new Size(370, 24), BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
                Button btnBrowseMdf = new Button { Text = "…", Location = new Point(390, 88), Size = new Size(64, 24), FlatStyle = FlatStyle.Flat };
                // Picking an MDF also fills in the database name from the file name when the name
                // box is still empty, so choosing C:\Data\Sales.mdf suggests Sales. A name the
                // user already typed is kept.
                btnBrowseMdf.Click += (s, e) =>
                {
                    OpenFileDialog ofd = new OpenFileDialog();
                    ofd.Filter = "SQL Data File (*.mdf)|*.mdf"; ofd.Title = "Select MDF";
                    // The using statement covers only the if statement that follows, so the file
                    // dialog is disposed as soon as the user closes it.
                    using (ofd)
                    if (ofd.ShowDialog() == DialogResult.OK)
                    {
                        txtMdf.Text = ofd.FileName;
                        if (string.IsNullOrEmpty(txtName.Text))
                            txtName.Text = Path.GetFileNameWithoutExtension(ofd.FileName);
                    }
                };
                f.Controls.AddRange(new Control[] { txtMdf, btnBrowseMdf });

                // An LDF box left empty after trimming selects the rebuild-log form of the attach
                // further down, and it also sets off the renaming of stale logs beside the MDF.
                f.Controls.Add(new Label { Text = "LDF file path (optional — leave blank to auto-rebuild):", Location = new Point(14, 122), AutoSize = true });
                TextBox txtLdf = new TextBox { Location = new Point(14, 142), Size = new Size(370, 24), BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
                Button btnBrowseLdf = new Button { Text = "…", Location = new Point(390, 142), Size = new Size(64, 24), FlatStyle = FlatStyle.Flat };
                btnBrowseLdf.Click += (s, e) =>
                {
                    OpenFileDialog ofd = new OpenFileDialog();
                    ofd.Filter = "SQL Log File (*.ldf)|*.ldf"; ofd.Title = "Select LDF (optional)";
                    using (ofd)
                    if (ofd.ShowDialog() == DialogResult.OK)
                        txtLdf.Text = ofd.FileName;
                };
                f.Controls.AddRange(new Control[] { txtLdf, btnBrowseLdf });

                Button btnOK = new Button { Text = "Attach", Location = new Point(14, 178), Size = new Size(130, 32), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(0, 120, 215), ForeColor = Color.White, DialogResult = DialogResult.OK };
                btnOK.FlatAppearance.BorderSize = 0;
                Button btnCan = new Button { Text = "Cancel", Location = new Point(152, 178), Size = new Size(110, 32), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(108, 117, 125), ForeColor = Color.White, DialogResult = DialogResult.Cancel };
                btnCan.FlatAppearance.BorderSize = 0;
                f.Controls.AddRange(new Control[] { btnOK, btnCan });
                // With AcceptButton set, pressing Enter in any text box acts like clicking Attach.
                f.AcceptButton = btnOK;

                // Cancel or closing the window returns before any validation, file rename or SQL
                // takes place.
                if (f.ShowDialog(this) != DialogResult.OK) return;
                string dbName = txtName.Text.Trim();
                string mdfPath = txtMdf.Text.Trim();
                string ldfPath = txtLdf.Text.Trim();
                // Only the name and the MDF path are required, and both are checked after
                // trimming. No check is made here that the files exist; the server reports that
                // when the attach runs.
                if (string.IsNullOrEmpty(dbName) || string.IsNullOrEmpty(mdfPath)) { MessageBox.Show("Database name and MDF path are required.", "Validation", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                try
                {
                    // With no LDF given, old log files beside the MDF are moved aside before the
                    // rebuild, so a log the database still needs is kept. For C:\Data\Sales.mdf
                    // this renames C:\Data\Sales_log.ldf and C:\Data\Sales.ldf to *.ldf.old. A
                    // file that cannot be moved is left in place and the attach still goes ahead.
                    if (string.IsNullOrEmpty(ldfPath))
                    {
                        string dir = Path.GetDirectoryName(mdfPath);
                        string baseName = Path.GetFileNameWithoutExtension(mdfPath);
                        string[] staleLogs = { Path.Combine(dir, baseName + "_log.ldf"), Path.Combine(dir, baseName + ".ldf") };
                        // Each rename has its own empty catch, so a failure on the first candidate
                        // does not block the second. File.Move throws if the destination exists,
                        // so a log whose .ldf.old already exists stays under its own name.
                        foreach (string p in staleLogs) try { if (File.Exists(p)) File.Move(p, p + ".old"); } catch { }
                    }
                    // CREATE DATABASE runs from master because the target database is not yet
                    // known to the instance.
                    using (SqlConnection conn = GetSqlConnection("master"))
                    {
                        conn.Open();
                        string cmdText;
                        // Closing brackets in the name are doubled for the [ ] identifier, and
                        // single quotes in paths are doubled for the N'...' literals. A name a]b
                        // becomes [a]]b], and a path C:\O'Neil\x.mdf becomes N'C:\O''Neil\x.mdf'.
                        if (string.IsNullOrEmpty(ldfPath))
                            cmdText = string.Format("CREATE DATABASE [{0}] ON (FILENAME = N'{1}') FOR ATTACH_REBUILD_LOG", dbName.Replace("]","]]"), mdfPath.Replace("'","''"));
                        else
                            cmdText = string.Format("CREATE DATABASE [{0}] ON (FILENAME = N'{1}'), (FILENAME = N'{2}') FOR ATTACH", dbName.Replace("]","]]"), mdfPath.Replace("'","''"), ldfPath.Replace("'","''"));
                        // A plain attach that fails with one of the three listed error numbers is
                        // retried as a log rebuild from the MDF alone. Any other SqlException, or
                        // a failure of the retry itself, reaches the outer catch and is shown as
                        // Attach failed.
                        try { LongCmd(cmdText, conn).ExecuteNonQuery(); }
                        catch (SqlException ex) when (ex.Number == 9003 || ex.Number == 5170 || ex.Number == 1813)
                        {
                            // When the retry runs, the LDF the user picked is moved aside to
                            // *.ldf.old before the log is rebuilt. Only the MDF is carried over.
                            if (!string.IsNullOrEmpty(ldfPath)) { try { File.Move(ldfPath, ldfPath + ".old"); } catch { } }
                            // The retry reuses the same open master connection, with the same
                            // escaping as the first attempt.
                            LongCmd(string.Format("CREATE DATABASE [{0}] ON (FILENAME = N'{1}') FOR ATTACH_REBUILD_LOG", dbName.Replace("]","]]"), mdfPath.Replace("'","''")), conn).ExecuteNonQuery();
                        }
                    }
                    // A second connection opens on the newly attached database by name. It runs
                    // CHECKPOINT, switches the database to SIMPLE recovery and runs CHECKPOINT
                    // again. An error here is still reported as Attach failed, although the CREATE
                    // DATABASE has already succeeded.
                    using (SqlConnection dbConn = GetSqlConnection(dbName))
                    {
                        dbConn.Open();
                        string dbEsc = dbName.Replace("]", "]]");
                        // These three commands use a fixed 60-second timeout instead of going
                        // through LongCmd.
                        new SqlCommand("CHECKPOINT", dbConn) { CommandTimeout = 60 }.ExecuteNonQuery();
                        new SqlCommand("ALTER DATABASE [" + dbEsc + "] SET RECOVERY SIMPLE", dbConn) { CommandTimeout = 60 }.ExecuteNonQuery();
                        new SqlCommand("CHECKPOINT", dbConn) { CommandTimeout = 60 }.ExecuteNonQuery();
                    }
                    // The success path logs, confirms and then calls RefreshDbList. Every failure
                    // path above skips all three.
                    AddLog(string.Format("Database [{0}] attached from {1}.", dbName, mdfPath), false);
                    MessageBox.Show("✅ Database [" + dbName + "] attached successfully.", "Attached", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    RefreshDbList();
                }
                catch (Exception ex) { ShowError(ex, "Attach failed"); }
            }
        }

        /// <summary>
        /// Gracefully detaches a database from the SQL Server instance.
        /// </summary>
        private void DetachDatabase()
        {
            if (!CheckLicense("Detach Database")) return;
            if (!RequireConnection()) return;
            // The prompt is prefilled with the active database. A null answer ends the method, and
            // any other text, including an empty one, goes on to the confirmation.
            string dbName = PromptInput("Database name to detach:", "Detach Database", sqlActiveDb);
            if (dbName == null) return;
            // Nothing is sent to the server unless the user answers Yes.
            if (MessageBox.Show(string.Format("Detach database [{0}]?\n\nThe database files (.mdf/.ldf) will remain on disk but the DB will be removed from SQL Server.", dbName),
                "Confirm Detach", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                using (SqlConnection conn = GetSqlConnection("master"))
                {
                    conn.Open();
                    // Kill connections first
                    LongCmd(string.Format("ALTER DATABASE [{0}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE", dbName.Replace("]","]]")), conn).ExecuteNonQuery();
                    // The detach runs after SINGLE_USER WITH ROLLBACK IMMEDIATE, which rolls back
                    // and disconnects other sessions. The name goes into an N'...' literal here,
                    // so quotes are doubled instead of brackets. @skipchecks 'true' tells the
                    // procedure not to update statistics first.
                    LongCmd(string.Format("EXEC sp_detach_db @dbname = N'{0}', @skipchecks = 'true'", dbName.Replace("'","''")), conn).ExecuteNonQuery();
                }
                AddLog("Database [" + dbName + "] detached.", false);
                MessageBox.Show("✅ Database [" + dbName + "] detached.\n\nThe .mdf/.ldf files remain on disk.", "Detached", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The active-database field is cleared only when it named the database just
                // detached, so it never points at a database that has left the instance.
                if (sqlActiveDb == dbName) sqlActiveDb = "";
                RefreshDbList();
            }
            catch (Exception ex) { ShowError(ex, "Detach failed"); }
        }

        /// <summary>
        /// Changes the selected database's recovery model (Simple / Full / Bulk-Logged).
        /// </summary>
        private void ChangeRecoveryModel()
        {
            if (!CheckLicense("Change Recovery Model")) return;
            if (!RequireDb()) return;
            using (Form f = new Form())
            {
                // The dialog title shows the active database. RequireDb has already returned true
                // before the dialog is built.
                f.Text = "Change Recovery Model — [" + sqlActiveDb + "]"; f.Size = new Size(380, 160);
                f.FormBorderStyle = FormBorderStyle.FixedDialog; f.StartPosition = FormStartPosition.CenterParent;
                f.MaximizeBox = false; f.BackColor = Color.FromArgb(240, 243, 246); f.Font = new Font("Segoe UI", 9F);
                f.Controls.Add(new Label { Text = "Select recovery model:", Location = new Point(14, 16), AutoSize = true });
                ComboBox cboModel = new ComboBox { Location = new Point(14, 38), Size = new Size(340, 24), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.White };
                cboModel.Items.AddRange(new object[] { "SIMPLE — No transaction log backups needed (recommended for dev)", "FULL — Full transaction log, point-in-time recovery", "BULK_LOGGED — Reduced log for bulk operations" });
                cboModel.SelectedIndex = 0;
                f.Controls.Add(cboModel);
                Button btnOK = new Button { Text = "Apply", Location = new Point(14, 82), Size = new Size(120, 32), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(0, 120, 215), ForeColor = Color.White, DialogResult = DialogResult.OK };
                btnOK.FlatAppearance.BorderSize = 0;
                Button btnCan = new Button { Text = "Cancel", Location = new Point(144, 82), Size = new Size(100, 32), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(108, 117, 125), ForeColor = Color.White, DialogResult = DialogResult.Cancel };
                btnCan.FlatAppearance.BorderSize = 0;
                f.Controls.AddRange(new Control[] { cboModel, btnOK, btnCan }); f.AcceptButton = btnOK;
                if (f.ShowDialog(this) != DialogResult.OK) return;
                // Combo items map by position to the keyword: index 0 is SIMPLE, 1 is FULL and 2
                // is BULK_LOGGED. The list is DropDownList and starts at index 0, so the user can
                // only pick one of these three.
                string model = new[] { "SIMPLE", "FULL", "BULK_LOGGED" }[cboModel.SelectedIndex];
                try
                {
                    using (SqlConnection conn = GetSqlConnection("master"))
                    {
                        conn.Open();
                        // Only a keyword from that fixed array is placed into the statement
                        // unescaped. The database name has its brackets doubled.
                        LongCmd(string.Format("ALTER DATABASE [{0}] SET RECOVERY {1}", sqlActiveDb.Replace("]","]]"), model), conn).ExecuteNonQuery();
                    }
                    AddLog("[" + sqlActiveDb + "] recovery model set to " + model + ".", false);
                    MessageBox.Show("✅ Recovery model set to " + model + ".", "Done", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex) { ShowError(ex, "Change recovery model failed"); }
            }
        }

        /// <summary>
        /// Shrinks the log file of the selected database to release unused space.
        /// </summary>
        private void ShrinkLogFile()
        {
            if (!CheckLicense("Shrink Log File")) return;
            if (!RequireDb()) return;
            // The confirmation states a 1 MB target, which matches the size argument given to
            // SHRINKFILE below.
            if (MessageBox.Show(string.Format("Shrink the transaction log file of [{0}] to 1 MB?\n\nThis frees disk space. Recommended for SIMPLE recovery model databases.", sqlActiveDb),
                "Shrink Log", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                string logFileName = null;
                // The connection opens on the active database itself because sys.database_files
                // lists only the files of the current database.
                using (SqlConnection conn = GetSqlConnection(sqlActiveDb))
                {
                    conn.Open();
                    // type = 1 selects log files. If a database has several, only the first row
                    // read is shrunk.
                    using (SqlDataReader r = new SqlCommand("SELECT name FROM sys.database_files WHERE type = 1", conn).ExecuteReader())
                        if (r.Read()) logFileName = r.GetString(0);
                    // Returning inside the using closes the connection and skips both the log
                    // entry and the success message.
                    if (logFileName == null) { MessageBox.Show("No log file found.", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                    // The logical file name goes into an N'' literal with quotes doubled. The
                    // target 1 is in megabytes and is only a goal: the file can stay larger if
                    // active log sits near its end.
                    LongCmd(string.Format("DBCC SHRINKFILE (N'{0}', 1)", logFileName.Replace("'","''")), conn).ExecuteNonQuery();
                }
                AddLog("[" + sqlActiveDb + "] log file '" + logFileName + "' shrunk to 1 MB.", false);
                MessageBox.Show("✅ Log file shrunk successfully.", "Done", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex) { ShowError(ex, "Shrink log failed"); }
        }

        // ══════════════════════════════════════════════════════════════
        //  ACCESS FILE REPAIR
        // ══════════════════════════════════════════════════════════════

        /// <summary>
        /// Repairs and compacts an Microsoft Access database (.mdb / .accdb) using JRO or DAO.
        /// </summary>
        private void RepairAccessDatabase()
        {
            // The file dialog is disposed before any file work begins, and only the chosen path is
            // kept. This action has no license or connection check.
            OpenFileDialog ofd = new OpenFileDialog();
            ofd.Filter = "Access Databases (*.mdb;*.accdb)|*.mdb;*.accdb|All Files (*.*)|*.*";
            ofd.Title  = "Select Access Database to Repair";
            string srcPath;
            using (ofd)
            {
                if (ofd.ShowDialog() != DialogResult.OK) return;
                srcPath = ofd.FileName;
            }

            // For C:\Db\Shop.accdb the compacted copy is C:\Db\Shop_repaired.accdb and the backup
            // is C:\Db\Shop_backup.accdb, both beside the original with its lowercased extension.
            string ext      = Path.GetExtension(srcPath).ToLower();
            string dir      = Path.GetDirectoryName(srcPath);
            string baseName = Path.GetFileNameWithoutExtension(srcPath);
            string tmpPath  = Path.Combine(dir, baseName + "_repaired" + ext);
            string bakPath  = Path.Combine(dir, baseName + "_backup" + ext);

            // Ensure no leftover tmp file
            if (File.Exists(tmpPath)) { try { File.Delete(tmpPath); } catch { } }

            try
            {
                // .accdb selects the ACE 12.0 provider. Any other extension, including .mdb or a
                // file picked under All Files, selects Jet 4.0. Because the extension is
                // lowercased first, .ACCDB also counts.
                string provider   = (ext == ".accdb") ? "Microsoft.ACE.OLEDB.12.0"
                                                       : "Microsoft.Jet.OLEDB.4.0";
                // JRO takes full OLE DB connection strings for source and target, while the DAO
                // attempts below take bare file paths.
                string connSrc    = string.Format("Provider={0};Data Source={1};", provider, srcPath);
                string connTgt    = string.Format("Provider={0};Data Source={1};", provider, tmpPath);

                // Set to true only after a CompactDatabase call returns without throwing, and it
                // decides both the DAO fallback and the final failure.
                bool compactOk = false;

                // Try JRO (JetEngine)
                try
                {
                    // Late-bound COM lookup by ProgID. A null type means the engine is not
                    // registered, and compactOk stays false. A creation or call failure is
                    // swallowed by the empty catch.
                    Type jroType = Type.GetTypeFromProgID("JRO.JetEngine");
                    if (jroType != null)
                    {
                        object jro = Activator.CreateInstance(jroType);
                        jro.GetType().InvokeMember("CompactDatabase",
                            System.Reflection.BindingFlags.InvokeMethod,
                            null, jro, new object[] { connSrc, connTgt });
                        compactOk = true;
                    }
                }
                catch { /* JRO unavailable */ }

                // Try DAO fallback
                if (!compactOk)
                {
                    // ProgIDs are tried in the order listed, and the loop stops at the first whose
                    // CompactDatabase returns. Unregistered or throwing engines simply move the
                    // loop on to the next one.
                    foreach (string progId in new[] { "DAO.DBEngine.120", "DAO.DBEngine.36", "DAO.DBEngine" })
                    {
                        try
                        {
                            Type daoType = Type.GetTypeFromProgID(progId);
                            if (daoType == null) continue;
                            object dao = Activator.CreateInstance(daoType);
                            // DAO CompactDatabase(SrcPath, DestPath)
                            dao.GetType().InvokeMember("CompactDatabase",
                                System.Reflection.BindingFlags.InvokeMethod,
                                null, dao, new object[] { srcPath, tmpPath });
                            compactOk = true;
                            break;
                        }
                        catch { }
                    }
                }

                // If neither engine compacted, this exception reaches the catch below, which
                // deletes any partial compacted file and shows the message.
                if (!compactOk)
                    throw new Exception("No compatible Access engine found (JRO or DAO).\n\nInstall the free Microsoft Access Database Engine 2016 Redistributable and try again.\n(Search 'Access Database Engine 2016 download' on microsoft.com)");

                // Back up original, then replace with repaired copy
                File.Copy(srcPath, bakPath, true);
                // The original is deleted only after the backup copy has succeeded, and the
                // compacted file then takes the original name. An existing _backup file from an
                // earlier run is overwritten by the Copy above.
                File.Delete(srcPath);
                File.Move(tmpPath, srcPath);

                // Sizes are read after the swap: the backup holds the original bytes and srcPath
                // now holds the compacted file. For 5,242,880 bytes before and 3,145,728 after,
                // saved is 2,097,152, shown by integer division as 5,120, 3,072 and 2,048 KB.
                // saved is negative if compaction grew the file.
                long origSize   = new FileInfo(bakPath).Length;
                long repairSize = new FileInfo(srcPath).Length;
                long saved      = origSize - repairSize;
                AddLog(string.Format("Access DB repaired: {0} (saved {1:N0} bytes)", Path.GetFileName(srcPath), saved), false);

                MessageBox.Show(
                    string.Format(
                        "✅ Access database repaired and compacted successfully.\n\n" +
                        "Original size  : {0:N0} KB\n" +
                        "Repaired size  : {1:N0} KB\n" +
                        "Space reclaimed: {2:N0} KB\n\n" +
                        "Backup saved as:\n{3}",
                        origSize / 1024, repairSize / 1024, saved / 1024, bakPath),
                    "Repair Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Clean up tmp if something went wrong
                if (File.Exists(tmpPath)) { try { File.Delete(tmpPath); } catch { } }
                ShowError(ex, "Access Repair Failed");
            }
        }

        // ══════════════════════════════════════════════════════════════
        //  OFFLINE MDF/NDF REPAIR GATE
        // ══════════════════════════════════════════════════════════════

        /// <summary>
        /// Opens the Offline Recovery dashboard gated with payment.
        /// </summary>
        private void OpenOfflineRecovery()
        {
            // The dialog is created and shown only inside the callback handed to
            // CheckPaymentAndProceed, together with the feature name. Whether the callback runs is
            // decided by that method.
            CheckPaymentAndProceed(() =>
            {
                using (OfflineRecoveryForm f = new OfflineRecoveryForm())
                {
                    f.ShowDialog(this);
                }
            }, "Offline MDF / NDF Repair");
        }

        // ══════════════════════════════════════════════════════════════
        //  USER GUIDE FORM
        // ══════════════════════════════════════════════════════════════

        /// <summary>
        /// Opens the in-app User Guide.
        /// </summary>
        private void OpenUserGuide()
        {
            // The guide form is shown modally over this form and disposed when it closes.
            using (UserGuideForm f = new UserGuideForm()) { f.ShowDialog(this); }
        }

        private void OpenPrinterResolver()
        {
            // Follows the same callback pattern as the offline recovery gate, using
            // ShowFreeAdAndProceed. The resolver form receives this main form in its constructor.
            ShowFreeAdAndProceed(() =>
            {
                using (PrinterResolverForm f = new PrinterResolverForm(this))
                {
                    f.ShowDialog(this);
                }
            }, "Auto Printer Issue Resolver");
        }

        // ══════════════════════════════════════════════════════════════
        //  EMERGENCY / SUSPECT DATABASE RECOVERY
        // ══════════════════════════════════════════════════════════════

        /// <summary>
        /// Putting a suspect database online via EMERGENCY mode and REPAIR_ALLOW_DATA_LOSS.
        /// </summary>
        private void EmergencyRecovery()
        {
            if (!CheckLicense("Emergency Mode Recovery")) return;
            if (!RequireConnection()) return;
            // Prefilled with the active database. A null answer cancels, and the Yes/No warning
            // below must also be confirmed before anything runs.
            string dbName = PromptInput("SUSPECT database name to recover:", "Emergency Recovery", sqlActiveDb);
            if (dbName == null) return;
            if (MessageBox.Show("⚠ EMERGENCY RECOVERY on [" + dbName + "]\n\n" +
                "This will:\n  1. Set database to EMERGENCY mode\n  2. Run REPAIR_ALLOW_DATA_LOSS (may lose some data)\n  3. Bring database back ONLINE\n\n" +
                "Only use this on a SUSPECT or inaccessible database.\nTake a backup of the .mdf file first if possible.\n\nContinue?",
                "Confirm Emergency Recovery", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;

            // The progress bar is reset and shown on the UI thread before the worker starts. After
            // that the worker touches it only through UpdateProgress and the Invoke calls at the
            // end.
            prgRepair.Value = 0; prgRepair.Visible = true;
            AddLog("Starting emergency recovery on [" + dbName + "]...", false);
            // All SQL runs on a background thread so the form stays responsive. IsBackground lets
            // the process exit without waiting for it, and every UI change at the end goes back
            // through Invoke.
            Thread t = new Thread(() =>
            {
                try
                {
                    // Collects text from the repair and from the ONLINE and MULTI_USER steps. An
                    // empty string at the end is the only test that separates clean success from a
                    // warning.
                    string repairErrors = "";
                    using (SqlConnection conn = GetSqlConnection("master"))
                    {
                        conn.Open();
                        string dbEsc = dbName.Replace("]", "]]");
                        string dbEscSql = dbName.Replace("'", "''");

                        UpdateProgress(10, "Setting EMERGENCY mode...");
                        // A failure to enter EMERGENCY is not caught here, so it ends the whole
                        // run through the outer catch with Emergency recovery failed.
                        LongCmd(string.Format("ALTER DATABASE [{0}] SET EMERGENCY", dbEsc), conn).ExecuteNonQuery();

                        UpdateProgress(20, "Setting SINGLE_USER...");
                        // A SINGLE_USER failure is ignored and not recorded, and the repair is
                        // still attempted.
                        try { LongCmd(string.Format("ALTER DATABASE [{0}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE", dbEsc), conn).ExecuteNonQuery(); }
                        catch { }

                        UpdateProgress(35, "Running DBCC CHECKDB with REPAIR_ALLOW_DATA_LOSS...");
                        // With FireInfoMessageEventOnUserErrors on, lower-severity errors raised
                        // by DBCC arrive as InfoMessage events instead of exceptions. This lets
                        // the command run on while the handler appends each message and a newline
                        // to repairErrors.
                        conn.FireInfoMessageEventOnUserErrors = true;
                        SqlInfoMessageEventHandler inlineRepairHandler = (s, ev) => repairErrors += ev.Message + "\n";
                        conn.InfoMessage += inlineRepairHandler;
                        try
                        {
                            // The name sits in an N'' literal, so it uses the quote-doubled
                            // dbEscSql, while the ALTER statements use the bracket-escaped form.
                            // NO_INFOMSGS keeps routine informational lines out of the collected
                            // text.
                            LongCmd(string.Format("DBCC CHECKDB (N'{0}', REPAIR_ALLOW_DATA_LOSS) WITH ALL_ERRORMSGS, NO_INFOMSGS", dbEscSql), conn).ExecuteNonQuery();
                        }
                        catch (Exception dbccEx) { repairErrors += dbccEx.Message + "\n"; }
                        finally { conn.InfoMessage -= inlineRepairHandler; conn.FireInfoMessageEventOnUserErrors = false; }

                        // These two steps run whether or not the repair reported anything.
                        UpdateProgress(80, "Bringing database ONLINE...");
                        // Failures of ONLINE and MULTI_USER are collected with the repair's
                        // messages, and the completion message below shows them.
                        try { LongCmd(string.Format("ALTER DATABASE [{0}] SET ONLINE", dbEsc), conn).ExecuteNonQuery(); }
                        catch (Exception ex) { repairErrors += ex.Message + "\n"; }
                        // Returns the database to multi-user access; ROLLBACK IMMEDIATE also
                        // applies to any session that connected in the meantime.
                        try { LongCmd(string.Format("ALTER DATABASE [{0}] SET MULTI_USER WITH ROLLBACK IMMEDIATE", dbEsc), conn).ExecuteNonQuery(); }
                        catch (Exception ex) { repairErrors += ex.Message + "\n"; }
                    }
                    // Back on the UI thread, the bar is set to 100 and hidden. Collected text
                    // turns the outcome into a warning that is logged as an error and shown
                    // trimmed; an empty string gives the success message. Both branches call
                    // RefreshDbList.
                    Invoke(new Action(() => {
                        prgRepair.Value = 100; prgRepair.Visible = false;
                        if (repairErrors != "")
                        {
                            AddLog("Emergency recovery on [" + dbName + "] reported:\n" + repairErrors.Trim(), true);
                            MessageBox.Show("⚠ Emergency recovery on [" + dbName + "] reported:\n\n" + repairErrors.Trim() + "\n\nRefresh your connection and check the database state.",
                                "Recovery Finished With Messages", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            RefreshDbList();
                            return;
                        }
                        AddLog("Emergency recovery complete on [" + dbName + "].", false);
                        MessageBox.Show("✅ Emergency recovery complete!\n\nDatabase [" + dbName + "] should now be ONLINE.\n\nRefresh your connection to verify.",
                            "Recovery Complete", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        RefreshDbList();
                    }));
                }
                catch (Exception ex)
                {
                    // The failure path hides the bar without resetting it, and it shows the
                    // exception from whichever uncaught step stopped the worker.
                    Invoke(new Action(() => {
                        prgRepair.Visible = false;
                        ShowError(ex, "Emergency recovery failed");
                    }));
                }
            }) { IsBackground = true };
            t.Start();
        }

        // ══════════════════════════════════════════════════════════════
        //  USER / ORPHANED LOGIN CLEANUP
        // ══════════════════════════════════════════════════════════════

        /// <summary>
        /// Scans for database users whose login IDs no longer match server logins (orphaned users).
        /// </summary>
        private void FixOrphanedUsers()
        {
            if (!CheckLicense("Fix Orphaned Users")) return;
            if (!RequireDb()) return;
            try
            {
                DataTable dt = new DataTable();
                using (SqlConnection conn = GetSqlConnection(sqlActiveDb))
                {
                    conn.Open();
                    // The left join keeps every matching user, and a user whose SID has no server
                    // principal gets '(no matching login)' and status ORPHANED. Only SQL users,
                    // Windows users and Windows groups are scanned, with principal_id above 4 and
                    // the four built-in names excluded.
                    using (SqlDataAdapter da = new SqlDataAdapter(
                        "SELECT dp.name AS DBUser, dp.type_desc AS UserType, " +
                        "ISNULL(sp.name,'(no matching login)') AS ServerLogin, " +
                        "CASE WHEN sp.sid IS NULL THEN 'ORPHANED' ELSE 'OK' END AS Status " +
                        "FROM sys.database_principals dp " +
                        "LEFT JOIN sys.server_principals sp ON dp.sid = sp.sid " +
                        "WHERE dp.type IN ('S','U','G') AND dp.principal_id > 4 " +
                        "AND dp.name NOT IN ('dbo','guest','INFORMATION_SCHEMA','sys') " +
                        "ORDER BY Status DESC, dp.name", conn))
                        da.Fill(dt);
                }
                // The count only decides whether the grid opens. OK rows are still listed, after
                // ORPHANED ones, because Status DESC sorts ORPHANED before OK.
                int orphaned = 0;
                foreach (DataRow row in dt.Rows) if (row["Status"].ToString() == "ORPHANED") orphaned++;

                if (orphaned == 0)
                { MessageBox.Show("✅ No orphaned users found in [" + sqlActiveDb + "].", "Clean", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

                // ShowResultGrid passes its grid and a button to this callback, which relabels the
                // button and wires its click. The cell names DBUser and Status come from the query
                // aliases.
                ShowResultGrid("Orphaned Users in [" + sqlActiveDb + "]", dt, 700, 400, (grid, btn) =>
                {
                    btn.Text = "🔧 Auto-Fix Selected"; btn.BackColor = Color.FromArgb(0, 120, 215);
                    btn.Click += (s, e) =>
                    {
                        var sel = grid.SelectedRows;
                        if (sel.Count == 0) { MessageBox.Show("Select a row first."); return; }
                        int fixedCount = 0;
                        // One connection on the active database serves all selected rows. Rows not
                        // marked ORPHANED are skipped, and each fix runs in its own try, so a
                        // failure is logged as an error and the loop continues.
                        using (SqlConnection conn = GetSqlConnection(sqlActiveDb))
                        {
                            conn.Open();
                            foreach (DataGridViewRow row in sel)
                            {
                                string userName = row.Cells["DBUser"].Value.ToString();
                                if (row.Cells["Status"].Value.ToString() != "ORPHANED") continue;
                                try
                                {
                                    // Attempt auto-fix with sp_change_users_login 'AUTO_FIX'
                                    new SqlCommand(string.Format("EXEC sp_change_users_login 'AUTO_FIX', N'{0}'", userName.Replace("'","''")), conn).ExecuteNonQuery();
                                    // The count rises only when the AUTO_FIX call returned without
                                    // throwing. AUTO_FIX relinks a user to a login with the same
                                    // name.
                                    fixedCount++;
                                    AddLog("Auto-fixed orphaned user: " + userName, false);
                                }
                                catch (Exception ex2) { AddLog("Could not fix " + userName + ": " + ex2.Message, true); }
                            }
                        }
                        // Skipped and failed rows are left out of the count, so three selected
                        // rows with one OK and one failing report 1 fixed.
                        MessageBox.Show(  fixedCount + " user(s) fixed.", "Done", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    };
                });
            }
            catch (Exception ex) { ShowError(ex, "Orphaned user scan failed"); }
        }

        // ══════════════════════════════════════════════════════════════
        //  ACTIVE CONNECTIONS / KILL CONNECTIONS
        // ══════════════════════════════════════════════════════════════

        /// <summary>
        /// Lists active connections to selected DB with killing ability.
        /// </summary>
        private void KillConnections()
        {
            if (!CheckLicense("Kill Active Connections")) return;
            if (!RequireConnection()) return;
            // An active database is used without asking. Otherwise the prompt starts empty, and a
            // null answer cancels.
            string dbName = string.IsNullOrEmpty(sqlActiveDb) ? PromptInput("Database name to kill connections for:", "Kill Connections", "") : sqlActiveDb;
            if (dbName == null) return;
            try
            {
                DataTable dt = new DataTable();
                using (SqlConnection conn = GetSqlConnection("master"))
                {
                    conn.Open();
                    // Sessions are matched by DB_ID of the name, with quotes doubled, and this
                    // tool's own session is excluded by spid <> @@SPID. If the name matches no
                    // database, DB_ID is NULL, no row matches and the none-found message appears.
                    using (SqlDataAdapter da = new SqlDataAdapter(
                        string.Format("SELECT spid, status, loginame AS Login, hostname AS Host, " +
                        "DB_NAME(dbid) AS Database_, cmd AS Command, " +
                        "CAST(cpu AS VARCHAR) AS CPU_ms, " +
                        "CAST(DATEDIFF(s, login_time, GETDATE()) AS VARCHAR) AS ConnectedSec " +
                        "FROM sys.sysprocesses WHERE dbid = DB_ID(N'{0}') AND spid <> @@SPID " +
                        "ORDER BY spid", dbName.Replace("'","''")), conn))
                        da.Fill(dt);
                }
                if (dt.Rows.Count == 0)
                { MessageBox.Show("No active connections to [" + dbName + "].", "None Found", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

                // The grid shows the fetched sessions, and the callback turns its button into the
                // kill action for the selected rows.
                ShowResultGrid("Active Connections — [" + dbName + "]", dt, 860, 420, (grid, btn) =>
                {
                    btn.Text = "💀 Kill Selected"; btn.BackColor = Color.FromArgb(180, 0, 0);
                    btn.Click += (s, e) =>
                    {
                        var sel = grid.SelectedRows;
                        if (sel.Count == 0) { MessageBox.Show("Select row(s) to kill."); return; }
                        // The confirmation counts the selected grid rows, including any whose
                        // session has already ended.
                        if (MessageBox.Show("Kill " + sel.Count + " connection(s)?", "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                        int killed = 0;
                        using (SqlConnection conn = GetSqlConnection("master"))
                        {
                            conn.Open();
                            foreach (DataGridViewRow row in sel)
                            {
                                // KILL takes the spid straight from the grid cell, which came from
                                // the server as a number. Each kill runs in its own try, so one
                                // failure is logged as an error and the rest still run.
                                try { new SqlCommand("KILL " + row.Cells["spid"].Value, conn).ExecuteNonQuery(); killed++;
                                      AddLog("Killed SPID " + row.Cells["spid"].Value, false); }
                                catch (Exception ex2) { AddLog("Kill failed SPID " + row.Cells["spid"].Value + ": " + ex2.Message, true); }
                            }
                        }
                        // killed counts only the KILL statements that returned without error.
                        MessageBox.Show(killed + " connection(s) killed.", "Done", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    };
                });
            }
            catch (Exception ex) { ShowError(ex, "Kill connections failed"); }
        }

    }
}
