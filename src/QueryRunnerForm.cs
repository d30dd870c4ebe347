/*
 * Two WinForms dialogs: one runs ad-hoc SQL against a chosen database, the other scans a database
 * file's raw bytes for runs of printable text. QueryRunnerForm fills its database list from master
 * when it is built and keeps the chosen name in _activeDb. On Execute or F5 it runs the selection
 * or the whole editor text, shows either a result grid or a row count, and reports the outcome
 * through the log callback. OfflineRecoveryForm takes a file and a scan mode, then runs
 * PerformScan on a worker task. The worker reads 1MB chunks, sends progress and batches of grid
 * rows to the UI thread with Invoke, and checks a cancellation token once per chunk.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DatabaseRecoverySuite
{
    /// <summary>
    /// Keeps no connection open between actions: listing the databases and each query run get a
    /// fresh connection from the factory and dispose of it.
    /// </summary>
    internal class QueryRunnerForm : Form
    {
        /// <summary>
        /// Factory that takes a database name and returns a connection; the code here opens it and
        /// disposes of it in a using block.
        /// </summary>
        private readonly Func<string, SqlConnection> _getConn;
        /// <summary>
        /// Database the next query runs against: set by the caller, replaced by the dropdown, and
        /// left unchanged when the list is empty, in which case RunQuery uses master if it is null.
        /// </summary>
        private string _activeDb;
        /// <summary>
        /// Log sink whose flag is false on the success paths and true on the error path.
        /// </summary>
        private readonly Action<string, bool> _log;
        private RichTextBox txtSql;
        private DataGridView gridResults;
        private Label lblStatus;
        private ComboBox cmbDb;

        public QueryRunnerForm(Form owner, Func<string, SqlConnection> getConn, string activeDb, Action<string, bool> log)
        {
            this._getConn = getConn;
            this._activeDb = activeDb;
            this._log = log;
            this.Owner = owner;
            this.Text = "▶ SQL Query Runner";
            this.Size = new Size(1100, 680);
            this.MinimumSize = new Size(800, 500);
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.White;
            this.Font = new Font("Segoe UI", 9f);

            Panel toolbar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 44,
                BackColor = Color.FromArgb(232, 236, 240),
                Padding = new Padding(8, 6, 8, 6)
            };

            // Toolbar children sit at fixed pixel positions in one row, so moving one means
            // shifting the X of those after it; for example, Clear starts at 156, which is Run's 8
            // plus its 140 width plus an 8px gap.
            Button btnRun = new Button
            {
                Text = "▶ Execute (F5)",
                Location = new Point(8, 8),
                Size = new Size(140, 28),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            btnRun.FlatAppearance.BorderSize = 0;

            Button btnClear = new Button
            {
                Text = "✕ Clear",
                Location = new Point(156, 8),
                Size = new Size(80, 28),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(108, 117, 125),
                ForeColor = Color.White
            };
            btnClear.FlatAppearance.BorderSize = 0;

            Button btnSave = new Button
            {
                Text = "💾 Save SQL",
                Location = new Point(244, 8),
                Size = new Size(100, 28),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(40, 120, 80),
                ForeColor = Color.White
            };
            btnSave.FlatAppearance.BorderSize = 0;

            Label lblDbTitle = new Label
            {
                Text = "Database:",
                Location = new Point(360, 13),
                AutoSize = true
            };

            this.cmbDb = new ComboBox
            {
                Location = new Point(428, 10),
                Size = new Size(180, 24),
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Color.White
            };

            this.lblStatus = new Label
            {
                Location = new Point(620, 13),
                AutoSize = true,
                ForeColor = Color.FromArgb(80, 100, 120)
            };

            toolbar.Controls.AddRange(new Control[] { btnRun, btnClear, btnSave, lblDbTitle, this.cmbDb, this.lblStatus });

            // Top-docked editor of fixed 240px height; the starting text ends after FROM so the
            // user only has to type a table name.
            this.txtSql = new RichTextBox
            {
                Dock = DockStyle.Top,
                Height = 240,
                Font = new Font("Consolas", 11f),
                BackColor = Color.FromArgb(250, 252, 255),
                ForeColor = Color.FromArgb(30, 40, 55),
                BorderStyle = BorderStyle.FixedSingle,
                AcceptsTab = true,
                WordWrap = false,
                ScrollBars = RichTextBoxScrollBars.Both,
                Text = "-- Enter your SQL query here\nSELECT TOP 100 * FROM "
            };

            this.gridResults = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(224, 230, 242),
                    ForeColor = Color.FromArgb(33, 37, 41),
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold)
                },
                EnableHeadersVisualStyles = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText
            };
            gridResults.RowTemplate.Height = 24;
            gridResults.Font = new Font("Consolas", 9f);

            // Docking lays out the last-added control first, so this order puts the toolbar at the
            // very top and the editor under it, and leaves the rest to the grid; adding them in
            // another order would change how they stack.
            this.Controls.Add(gridResults);
            this.Controls.Add(txtSql);
            this.Controls.Add(toolbar);

            // Populate DB dropdown
            try
            {
                // The list is read through master, whatever database was active; state=0 keeps
                // only online databases. Any failure is swallowed and leaves the dropdown empty.
                using (SqlConnection conn = this._getConn("master"))
                {
                    conn.Open();
                    string q = "SELECT name FROM sys.databases WHERE state=0 ORDER BY name";
                    using (SqlDataReader r = new SqlCommand(q, conn).ExecuteReader())
                    {
                        while (r.Read()) cmbDb.Items.Add(r.GetString(0));
                    }
                }
            }
            catch { }
            // Prefer the caller's database if the server listed it; otherwise take the first name
            // and record it so _activeDb matches what the dropdown shows.
            if (!string.IsNullOrEmpty(this._activeDb) && cmbDb.Items.Contains(this._activeDb))
                cmbDb.SelectedItem = this._activeDb;
            else if (cmbDb.Items.Count > 0)
            {
                cmbDb.SelectedIndex = 0;
                this._activeDb = cmbDb.SelectedItem.ToString();
            }

            // Subscribed after the initial selection, so that selection does not fire it; the
            // fallback branch above stores the name by hand instead.
            cmbDb.SelectedIndexChanged += (s, e) =>
            {
                if (cmbDb.SelectedItem != null) this._activeDb = cmbDb.SelectedItem.ToString();
            };

            btnRun.Click += (s, e) => RunQuery();
            // Clear resets the editor, the grid and the status but keeps the chosen database.
            btnClear.Click += (s, e) => { txtSql.Clear(); gridResults.DataSource = null; lblStatus.Text = ""; };
            btnSave.Click += (s, e) =>
            {
                using (SaveFileDialog sfd = new SaveFileDialog { Filter = "SQL File (*.sql)|*.sql", DefaultExt = "sql" })
                    if (sfd.ShowDialog() == DialogResult.OK) File.WriteAllText(sfd.FileName, txtSql.Text, System.Text.Encoding.UTF8);
            };
            // KeyPreview lets the form see F5 even while the RichTextBox has focus.
            this.KeyPreview = true;
            this.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.F5) RunQuery();
            };
        }

        /// <summary>
        /// Runs one batch on a fresh connection and shows either a grid of its first result or a
        /// row count; every outcome updates the status label and the log.
        /// </summary>
        private void RunQuery()
        {
            // Highlighted text wins, so part of a script can run alone; otherwise the whole editor
            // text, trimmed. Input that is only whitespace returns without touching the status.
            string sql = txtSql.SelectedText.Length > 0 ? txtSql.SelectedText : txtSql.Text.Trim();
            if (string.IsNullOrWhiteSpace(sql)) return;
            lblStatus.Text = "Running…";
            lblStatus.ForeColor = Color.FromArgb(0, 90, 158);
            gridResults.DataSource = null;
            // Pumps pending messages so the cleared grid and the Running label paint before the
            // synchronous query blocks the UI thread.
            Application.DoEvents();

            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                // A null _activeDb, which happens when no list was loaded and the caller passed
                // none, runs the query in master.
                using (SqlConnection conn = this._getConn(this._activeDb ?? "master"))
                {
                    conn.Open();
                    // CommandTimeout 0 lifts the time limit, so a long query keeps the form
                    // blocked until the server finishes.
                    using (SqlCommand cmd = new SqlCommand(sql, conn) { CommandTimeout = 0 })
                    {
                        // Detect whether it's a SELECT or non-query
                        DataTable dt = new DataTable();
                        try
                        {
                            // A statement that returns no columns (INSERT, UPDATE, CREATE …) has run
                            // once here, so its row count is shown rather than an empty grid.
                            int affected;
                            // RecordsAffected is read while the reader is still open, right after
                            // Load has consumed it.
                            using (SqlDataReader rdr = cmd.ExecuteReader()) { dt.Load(rdr); affected = rdr.RecordsAffected; }
                            sw.Stop();
                            // No columns means the batch produced no result set; an UPDATE
                            // touching 3 rows, for example, shows 3 row(s) affected.
                            if (dt.Columns.Count == 0)
                            {
                                lblStatus.Text = string.Format("✅ {0} row(s) affected · {1}ms", affected, sw.ElapsedMilliseconds);
                                lblStatus.ForeColor = Color.FromArgb(16, 100, 50);
                                _log(string.Format("Non-query OK: {0} rows affected in {1}ms", affected, sw.ElapsedMilliseconds), false);
                                return;
                            }
                            gridResults.DataSource = dt;
                            // Auto-fit columns to content, capped at 300px so wide columns don't break the layout
                            foreach (DataGridViewColumn col in gridResults.Columns)
                            {
                                // Switching to AllCells measures the content width, and switching
                                // back to None fixes it at no more than 300px: a column measuring
                                // 450 becomes 300, while one of 120 stays 120. The user can resize
                                // afterwards.
                                col.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                                int w = col.Width;
                                col.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                                col.Width = Math.Min(w, 300);
                            }
                            lblStatus.Text = string.Format("✅ {0} rows · {1}ms", dt.Rows.Count, sw.ElapsedMilliseconds);
                            lblStatus.ForeColor = Color.FromArgb(16, 100, 50);
                            _log(string.Format("Query OK: {0} rows in {1}ms", dt.Rows.Count, sw.ElapsedMilliseconds), false);
                        }
                        catch (Exception ex) when (!(ex is SqlException))
                        {
                            // The reader failed: the statement runs once more as a non-query, and an
                            // error it raises again reaches the outer catch. A server error skips
                            // this and reaches the outer catch as raised, so the statements the
                            // batch already ran are not run again.
                            using (SqlCommand cmd2 = new SqlCommand(sql, conn) { CommandTimeout = 0 })
                            {
                                // Status and log here use the same wording as the non-query branch
                                // above, so both paths look alike to the user.
                                int affected = cmd2.ExecuteNonQuery();
                                sw.Stop();
                                lblStatus.Text = string.Format("✅ {0} row(s) affected · {1}ms", affected, sw.ElapsedMilliseconds);
                                lblStatus.ForeColor = Color.FromArgb(16, 100, 50);
                                _log(string.Format("Non-query OK: {0} rows affected in {1}ms", affected, sw.ElapsedMilliseconds), false);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure ends here, from opening the connection to the non-query retry: the
                // status turns red, and the message goes to the log as an error and to a modal
                // box.
                sw.Stop();
                lblStatus.Text = "❌ Error — see log";
                lblStatus.ForeColor = Color.FromArgb(180, 0, 0);
                _log("Query error: " + ex.Message, true);
                MessageBox.Show(ex.Message, "Query Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }
    }

    /// <summary>
    /// Needs no server: it reads the file itself and lists every printable run long enough for the
    /// chosen mode.
    /// </summary>
    public class OfflineRecoveryForm : Form
    {
        private TextBox txtFilePath;
        private Button btnBrowse;
        private RadioButton rbQuickScan;
        private RadioButton rbDeepScan;
        private Button btnStartScan;
        private ProgressBar pbScan;
        private Label lblStatus;
        private DataGridView dgvResults;
        /// <summary>
        /// Cancellation source for the running scan; a new one is made at each start, and the Stop
        /// click cancels it.
        /// </summary>
        private System.Threading.CancellationTokenSource cts;

        public OfflineRecoveryForm()
        {
            this.Text = "Offline MDF/NDF Data Extraction (Raw Scan)";
            this.Size = new Size(900, 600);
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.FromArgb(240, 243, 246);
            this.Font = new Font("Segoe UI", 9f);

            Label lblTitle = new Label
            {
                Text = "Raw Data Extractor (Offline Mode)",
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                Location = new Point(15, 15),
                AutoSize = true,
                ForeColor = Color.FromArgb(0, 90, 158)
            };
            this.Controls.Add(lblTitle);

            Label lblDesc = new Label
            {
                Text = "Extracts surviving text data directly from corrupted binary .mdf/.ndf files without requiring SQL Server.",
                Location = new Point(15, 45),
                AutoSize = true,
                ForeColor = Color.DimGray
            };
            this.Controls.Add(lblDesc);

            Label lblFile = new Label { Text = "Database File:", Location = new Point(15, 80), AutoSize = true };
            this.Controls.Add(lblFile);

            // Read-only, so the path can only come from the Browse dialog.
            txtFilePath = new TextBox { Location = new Point(110, 77), Size = new Size(580, 25), ReadOnly = true };
            this.Controls.Add(txtFilePath);

            btnBrowse = new Button
            {
                Text = "Browse...",
                Location = new Point(700, 75),
                Size = new Size(80, 27),
                BackColor = Color.FromArgb(224, 230, 242),
                FlatStyle = FlatStyle.Flat
            };
            btnBrowse.FlatAppearance.BorderSize = 0;
            btnBrowse.Click += BtnBrowse_Click;
            this.Controls.Add(btnBrowse);

            rbQuickScan = new RadioButton { Text = "Quick Scan", Location = new Point(110, 115), AutoSize = true, Checked = true };
            rbDeepScan = new RadioButton { Text = "Deep Scan (Thorough)", Location = new Point(220, 115), AutoSize = true };
            this.Controls.Add(rbQuickScan);
            this.Controls.Add(rbDeepScan);

            btnStartScan = new Button
            {
                Text = "Start Scan",
                Location = new Point(15, 150),
                Size = new Size(120, 35),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI", 9f, FontStyle.Bold)
            };
            btnStartScan.FlatAppearance.BorderSize = 0;
            btnStartScan.Click += BtnStartScan_Click;
            this.Controls.Add(btnStartScan);

            pbScan = new ProgressBar
            {
                Location = new Point(150, 155),
                Size = new Size(500, 25),
                Style = ProgressBarStyle.Continuous
            };
            this.Controls.Add(pbScan);

            lblStatus = new Label
            {
                Text = "Ready",
                Location = new Point(660, 160),
                AutoSize = true,
                ForeColor = Color.DimGray
            };
            this.Controls.Add(lblStatus);

            dgvResults = new DataGridView
            {
                Location = new Point(15, 200),
                Size = new Size(850, 340),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AllowUserToAddRows = false,
                ReadOnly = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = Color.White,
                RowHeadersVisible = false,
                AllowUserToResizeRows = false
            };
            // Configure columns
            dgvResults.Columns.Add("Offset", "Hex Offset");
            dgvResults.Columns.Add("Length", "Length");
            dgvResults.Columns.Add("Data", "Extracted Text Data");
            dgvResults.Columns[0].Width = 120;
            dgvResults.Columns[1].Width = 80;
            dgvResults.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

            this.Controls.Add(dgvResults);
        }

        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog ofd = new OpenFileDialog())
            {
                ofd.Filter = "SQL Server Database Files (*.mdf;*.ndf)|*.mdf;*.ndf|All Files (*.*)|*.*";
                ofd.Title = "Select Corrupted Database File";
                if (ofd.ShowDialog() == DialogResult.OK)
                {
                    txtFilePath.Text = ofd.FileName;
                }
            }
        }

        /// <summary>
        /// The button caption doubles as the running flag. While it reads Stop Scan, a click
        /// cancels the token and disables the button, and the finally block re-enables it once the
        /// worker returns.
        /// </summary>
        private async void BtnStartScan_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtFilePath.Text) || !System.IO.File.Exists(txtFilePath.Text))
            {
                MessageBox.Show("Please select a valid file to scan.", "File Not Found", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            if (btnStartScan.Text == "Stop Scan")
            {
                cts?.Cancel();
                btnStartScan.Enabled = false;
                return;
            }

            // Old results are cleared and the mode controls are locked, so the settings cannot
            // change while the worker is using them.
            dgvResults.Rows.Clear();
            btnStartScan.Text = "Stop Scan";
            btnStartScan.BackColor = Color.FromArgb(200, 50, 50);
            btnBrowse.Enabled = false;
            rbQuickScan.Enabled = false;
            rbDeepScan.Enabled = false;
            pbScan.Value = 0;
            lblStatus.Text = "Scanning...";
            
            cts = new System.Threading.CancellationTokenSource();
            // The path and mode are copied into locals before the work moves off the UI thread, so
            // the worker reads no controls.
            string filePath = txtFilePath.Text;
            bool deepScan = rbDeepScan.Checked;

            try
            {
                // PerformScan runs on a pool thread; an exception it throws is rethrown at this
                // await and lands in the catch below.
                await System.Threading.Tasks.Task.Run(() => PerformScan(filePath, deepScan, cts.Token));
                
                // The worker leaves its loop on cancellation rather than throwing, so the token,
                // not an exception, tells a stopped scan from a finished one.
                if (cts.Token.IsCancellationRequested)
                    lblStatus.Text = "Scan stopped by user.";
                else
                    lblStatus.Text = "Scan complete.";
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error during scan: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                lblStatus.Text = "Scan error.";
            }
            finally
            {
                btnStartScan.Text = "Start Scan";
                btnStartScan.BackColor = Color.FromArgb(0, 120, 215);
                btnStartScan.Enabled = true;
                btnBrowse.Enabled = true;
                rbQuickScan.Enabled = true;
                rbDeepScan.Enabled = true;
                // The bar is set to full on every exit, including stop and error.
                pbScan.Value = 100;
            }
        }

        /// <summary>
        /// Walks the file chunk by chunk, collects runs of printable bytes as grid rows, and hands
        /// them to the UI in batches through Invoke.
        /// </summary>
        private void PerformScan(string filePath, bool deepScan, System.Threading.CancellationToken token)
        {
            FileInfo fi = new FileInfo(filePath);
            long totalLength = fi.Length;
            int bufferSize = 1024 * 1024; // 1MB chunks
            byte[] buffer = new byte[bufferSize];
            long totalRead = 0;
            
            // Minimum length of strings to extract
            int minLength = deepScan ? 5 : 12;

            // FileShare.ReadWrite allows opening a file that another process still holds open for
            // writing.
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                int bytesRead;
                System.Collections.Generic.List<DataGridViewRow> pendingRows = new System.Collections.Generic.List<DataGridViewRow>();
                
                while ((bytesRead = fs.Read(buffer, 0, bufferSize)) > 0)
                {
                    // Cancellation is seen once per chunk, so a stop takes effect after at most
                    // one more 1MB read.
                    if (token.IsCancellationRequested) break;

                    // Update progress every chunk
                    int progress = (int)((totalRead * 100) / totalLength);
                    // Invoke blocks this worker until the UI thread has applied the update.
                    this.Invoke(new Action(() => {
                        pbScan.Value = progress;
                        lblStatus.Text = $"Scanning... {progress}%";
                    }));

                    // Extract ASCII strings
                    int runStart = -1;
                    // The run start and builder are reset for each chunk, so a run never carries
                    // over into the next chunk.
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();

                    // One step past the chunk ends a pending run, so a run at the end of the
                    // chunk or of the file is listed too.
                    for (int i = 0; i <= bytesRead; i++)
                    {
                        // The sentinel 1 is neither printable nor zero, so it closes any open run.
                        byte b = i < bytesRead ? buffer[i] : (byte)1;
                        // Standard ASCII printable characters (32 to 126)
                        if (b >= 32 && b <= 126)
                        {
                            if (runStart == -1) runStart = i;
                            sb.Append((char)b);
                        }
                        // Null bytes are skipped without ending the current run
                        else if (b != 0 && runStart != -1)
                        {
                            // Nulls are not appended, so the length counts printable characters
                            // only; UTF-16 text such as H\0e\0l\0l\0o\0 gives Hello with length 5,
                            // which deep scan keeps and quick scan drops.
                            if (sb.Length >= minLength)
                            {
                                // File offset of the run's first printable byte: index 0x10 in the
                                // chunk that starts at 3MB (0x300000) gives 0x00300010.
                                long absoluteOffset = totalRead + runStart;
                                string str = sb.ToString();
                                
                                // Add to buffer
                                DataGridViewRow row = new DataGridViewRow();
                                // CreateCells takes the cell types from the grid's three columns,
                                // so the values follow their order: offset, length, text.
                                row.CreateCells(dgvResults, $"0x{absoluteOffset:X8}", str.Length.ToString(), str);
                                pendingRows.Add(row);
                                
                                // Flush buffer to UI every 200 rows to keep UI responsive
                                if (pendingRows.Count >= 200)
                                {
                                    // The batch is copied to an array before the list is cleared,
                                    // so the invoked lambda still adds the full batch while the
                                    // list starts empty for the next rows.
                                    var toAdd = pendingRows.ToArray();
                                    pendingRows.Clear();
                                    this.Invoke(new Action(() => dgvResults.Rows.AddRange(toAdd)));
                                }
                            }
                            runStart = -1;
                            sb.Clear();
                        }
                    }

                    // Flush remaining rows
                    if (pendingRows.Count > 0)
                    {
                        // Rows left over at the end of each chunk are sent before the next read,
                        // so the grid is up to date whenever the progress moves.
                        var toAdd = pendingRows.ToArray();
                        pendingRows.Clear();
                        this.Invoke(new Action(() => dgvResults.Rows.AddRange(toAdd)));
                    }

                    // totalRead is advanced only after the chunk is processed, because the offsets
                    // above depend on the chunk's start position.
                    totalRead += bytesRead;
                    
                    // Sample optimization: after each 1MB chunk read, skip the next two if not deep scan and file is very large (> 50MB)
                    if (!deepScan && totalLength > 50 * 1024 * 1024)
                    {
                        // Seeking 2MB ahead and adding the same 2MB to totalRead keeps later
                        // offsets and progress matched to file positions. In a 60MB file, for
                        // example, chunks start at 0, 3MB, 6MB and so on, so about a third of the
                        // file is read.
                        fs.Seek(bufferSize * 2, SeekOrigin.Current);
                        totalRead += (bufferSize * 2);
                    }
                }
            }
        }
    }
}
