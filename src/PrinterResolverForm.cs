/*
 * Provides a window for fixing printer problems and installing plugged-in USB printers, handing
 * every operation to PrinterManager and showing the results. The constructor builds a toolbar and
 * a body that holds the printer grid, the USB device list and a log. It points the static
 * PrinterManager.Log hook at AppendLog while the window is open. Each button either goes straight
 * to a PrinterManager call or goes through RunBusy, and afterwards reloads the grid and the USB
 * list so they show the new state. Grid actions use WithSelected to get the selected printer's
 * real name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DatabaseRecoverySuite
{
    /// <summary>
    /// Standalone window: resolves common printer problems and installs
    /// USB printers that have been plugged in.
    /// All logic lives in PrinterManager; this class is only the UI.
    /// </summary>
    public class PrinterResolverForm : Form
    {
        /// <summary>
        /// Shared palette: the buttons, section headers and offline rows all use these colours, so
        /// changing one restyles every control that uses it.
        /// </summary>
        private static readonly Color Accent = Color.FromArgb(0, 120, 215);
        private static readonly Color Grey = Color.FromArgb(108, 117, 125);
        private static readonly Color Green = Color.FromArgb(40, 120, 80);
        private static readonly Color Danger = Color.FromArgb(176, 40, 40);
        private static readonly Color HeaderBg = Color.FromArgb(232, 236, 240);

        /// <summary>
        /// Holds one row per installed printer; RefreshPrinters rebuilds it in full, and
        /// WithSelected reads the Name cell back out of it.
        /// </summary>
        private DataGridView _grid;
        private ListBox _usbList;
        private RichTextBox _log;
        private Label _lblUsb;

        /// <summary>
        /// The owner lets CenterParent place this window over the calling form.
        /// </summary>
        public PrinterResolverForm(Form owner)
        {
            this.Owner = owner;
            this.Text = "🖨 Auto Printer Issue Resolver";
            this.Size = new Size(1040, 720);
            this.MinimumSize = new Size(880, 600);
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.White;
            this.Font = new Font("Segoe UI", 9F);

            // PrinterManager's messages now appear in this window's log; the hook stays set until
            // FormClosed clears it.
            PrinterManager.Log = AppendLog;

            BuildToolbar();
            BuildBody();

            // The first load waits for Shown so the window is already on screen when the log lines
            // and any errors appear.
            this.Shown += (s, e) => { RefreshPrinters(); RefreshUsbDevices(); };
            // Clears the static hook so PrinterManager stops writing into a window that has
            // closed.
            this.FormClosed += (s, e) => { PrinterManager.Log = null; };
        }

        // ==================== Layout ====================
        private void BuildToolbar()
        {
            var bar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 52,
                BackColor = HeaderBg,
                Padding = new Padding(8, 8, 8, 8),
            };

            // The doubled ampersand shows as a single "&"; a single one would be read as a
            // mnemonic marker.
            var btnAuto = MakeBtn("🔌  Detect && Auto-Install USB Printer", Accent, 270);
            btnAuto.Location = new Point(8, 10);
            btnAuto.Font = new Font("Segoe UI", 9.5F, FontStyle.Bold);
            btnAuto.Click += (s, e) => DoAutoInstall();

            var btnRescan = MakeBtn("🔄  Rescan Devices", Grey, 150);
            btnRescan.Location = new Point(286, 10);
            btnRescan.Click += (s, e) =>
            {
                // RunBusy catches and logs a failed rescan, so both lists still reload afterwards.
                RunBusy("Rescanning devices…", () => PrinterManager.RescanDevices());
                RefreshUsbDevices();
                RefreshPrinters();
            };

            var btnRefresh = MakeBtn("⟳  Refresh List", Grey, 130);
            btnRefresh.Location = new Point(444, 10);
            btnRefresh.Click += (s, e) => { RefreshPrinters(); RefreshUsbDevices(); };

            var btnSpooler = MakeBtn("♻  Restart Print Spooler", Color.FromArgb(150, 90, 30), 190);
            btnSpooler.Location = new Point(582, 10);
            btnSpooler.Click += (s, e) =>
            {
                string msg;
                // The out message is not shown here; the user sees only what PrinterManager writes
                // to the log.
                RunBusy("Restarting spooler…", () => PrinterManager.RestartSpooler(out msg));
                RefreshPrinters();
            };

            bar.Controls.AddRange(new Control[] { btnAuto, btnRescan, btnRefresh, btnSpooler });
            this.Controls.Add(bar);
        }

        private void BuildBody()
        {
            var body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                BackColor = Color.White,
            };
            // Body split: the printers and USB devices take 75% of the height and the activity log
            // takes 25%.
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 75));
            body.RowStyles.Add(new RowStyle(SizeType.Percent, 25));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // ---- Top row: installed printers (left) + USB devices (right) ----
            var top = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 1,
                ColumnCount = 2,
                BackColor = Color.White,
            };
            // The installed-printer grid gets 70% of the top row's width and the USB list gets
            // 30%.
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 70));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30));
            top.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersVisible = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                EnableHeadersVisualStyles = false,
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(224, 230, 242),
                    ForeColor = Color.FromArgb(33, 37, 41),
                    Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                },
            };
            _grid.RowTemplate.Height = 26;
            _grid.Columns.Add("Name", "Printer");
            _grid.Columns.Add("Port", "Port");
            _grid.Columns.Add("Driver", "Driver");
            _grid.Columns.Add("Status", "Status");
            _grid.Columns.Add("Jobs", "Jobs");
            // The other columns keep the default FillWeight of 100, so the total is 385. Port gets
            // about 55/385 ≈ 14% of the width and Jobs about 30/385 ≈ 8%.
            _grid.Columns["Port"].FillWeight = 55;
            _grid.Columns["Jobs"].FillWeight = 30;

            var actions = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 86,
                BackColor = Color.FromArgb(248, 250, 252),
                Padding = new Padding(8),
            };
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
            };
            // Each action button goes through WithSelected, so it does nothing except warn when no
            // row is selected.
            flow.Controls.Add(ActionBtn("🖨 Test Print", Accent, () => WithSelected(n =>
            {
                string msg; PrinterManager.PrintTestPage(n, out msg);
            })));
            flow.Controls.Add(ActionBtn("⭐ Set Default", Green, () => WithSelected(n =>
            {
                string msg; PrinterManager.SetDefault(n, out msg); RefreshPrinters();
            })));
            flow.Controls.Add(ActionBtn("▶ Set Online / Resume", Green, () => WithSelected(n =>
            {
                string msg; PrinterManager.SetOnline(n, out msg); RefreshPrinters();
            })));
            flow.Controls.Add(ActionBtn("🧹 Clear This Queue", Grey, () => WithSelected(n =>
            {
                string msg; PrinterManager.CancelJobs(n, out msg); RefreshPrinters();
            })));
            flow.Controls.Add(ActionBtn("🔧 Auto-Fix Problems", Color.FromArgb(150, 90, 30), () => WithSelected(n =>
            {
                // The text that AutoResolve returns goes into the log as a normal line; any
                // exception goes through RunBusy as an error line.
                RunBusy("Auto-fixing…", () => AppendLog(PrinterManager.AutoResolve(n), false));
            })));
            flow.Controls.Add(ActionBtn("🗑 Remove Printer", Danger, () => WithSelected(n => RemovePrinter(n))));
            actions.Controls.Add(flow);

            var gridHeader = SectionHeader("📋  Installed Printers");
            var left = new Panel { Dock = DockStyle.Fill };
            // The grid is added before the bottom action panel and the top header, so it fills
            // only the space those two leave.
            left.Controls.Add(_grid);
            left.Controls.Add(actions);
            left.Controls.Add(gridHeader);
            top.Controls.Add(left, 0, 0);

            // With IntegralHeight off, the list fills its docked area exactly instead of snapping
            // to whole item rows.
            _usbList = new ListBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                Font = new Font("Segoe UI", 9F),
                IntegralHeight = false,
            };
            _lblUsb = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 56,
                ForeColor = Color.FromArgb(90, 100, 110),
                Padding = new Padding(8, 4, 8, 4),
                Text = "Plug a printer's USB cable in, power it on, then click \"Detect && Auto-Install\".",
            };

            var usbHeader = SectionHeader("🔌  Detected USB Printers");
            var rightPanel = new Panel { Dock = DockStyle.Fill };
            // The same docking order as the left panel: the list fills whatever the hint label and
            // the header leave.
            rightPanel.Controls.Add(_usbList);
            rightPanel.Controls.Add(_lblUsb);
            rightPanel.Controls.Add(usbHeader);
            top.Controls.Add(rightPanel, 1, 0);

            body.Controls.Add(top, 0, 0);

            // ---- Bottom row: activity log ----
            _log = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(24, 28, 34),
                ForeColor = Color.Gainsboro,
                Font = new Font("Consolas", 9F),
            };
            var logHeader = SectionHeader("📜  Activity Log");
            var logPanel = new Panel { Dock = DockStyle.Fill };
            logPanel.Controls.Add(_log);
            logPanel.Controls.Add(logHeader);
            body.Controls.Add(logPanel, 0, 1);

            this.Controls.Add(body);
            // Docked last, so the Fill body takes only the space the toolbar leaves.
            body.BringToFront();
        }

        // ==================== Actions ====================
        private void DoAutoInstall()
        {
            // RunBusy runs the detect-and-install step on the calling thread, so the report box
            // appears before the lists below reload.
            RunBusy("Detecting && installing USB printer(s)…", () =>
            {
                string report = PrinterManager.AutoInstallUsbPrinters();
                this.Invoke(new Action(() => MessageBox.Show(this, report, "USB Printer Setup",
                    MessageBoxButtons.OK, MessageBoxIcon.Information)));
            });
            // Reloads both lists afterwards, so newly created queues show in the grid and USB
            // items show as installed.
            RefreshPrinters();
            RefreshUsbDevices();
        }

        private void RemovePrinter(string name)
        {
            // Only an explicit Yes goes on to the removal; closing the dialog counts as a cancel.
            if (MessageBox.Show(this, "Remove printer \"" + name + "\"?", "Confirm",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            string msg;
            PrinterManager.RemovePrinter(name, out msg);
            RefreshPrinters();
        }

        // ==================== Refresh ====================
        private void RefreshPrinters()
        {
            // A failed load is logged in red rather than thrown, so a spooler error cannot close
            // the window.
            try
            {
                var list = PrinterManager.GetInstalledPrinters();
                // Clearing first means the grid shows exactly what the current query returned,
                // with no stale rows.
                _grid.Rows.Clear();
                foreach (var p in list)
                {
                    // The default printer gets a "⭐ " prefix in the Name cell, which WithSelected
                    // removes again. A job count of zero shows as a blank cell. Rows.Add returns
                    // the new row's index, which the colouring below uses.
                    int idx = _grid.Rows.Add(
                        (p.IsDefault ? "⭐ " : "") + p.Name,
                        p.PortName, p.DriverName, p.StatusText,
                        p.JobCount == 0 ? "" : p.JobCount.ToString());
                    // A printer marked work-offline, or one whose status is offline, shows its
                    // whole row in the Danger red.
                    if (p.WorkOffline || p.Status == 7) // Offline
                        _grid.Rows[idx].DefaultCellStyle.ForeColor = Danger;
                }
                AppendLog(string.Format("Loaded {0} installed printer(s).", list.Count), false);
            }
            catch (Exception ex) { AppendLog("Refresh failed: " + ex.Message, true); }
        }

        private void RefreshUsbDevices()
        {
            try
            {
                // Each device line shows its name, its port or "(no port)", and whether a print
                // queue already exists for it. Example: "HP 123  →  USB001  ✔ installed".
                var devices = PrinterManager.DetectUsbPrinterDevices();
                _usbList.Items.Clear();
                foreach (var d in devices)
                {
                    _usbList.Items.Add(string.Format("{0}  →  {1}  {2}",
                        d.FriendlyName,
                        string.IsNullOrEmpty(d.PortName) ? "(no port)" : d.PortName,
                        d.HasQueue ? "✔ installed" : "⚠ not installed"));
                }
                // The hint under the list changes with the count: with zero devices it asks the
                // user to plug in and rescan, and otherwise it states how many were found.
                _lblUsb.Text = devices.Count == 0
                    ? "No USB printer detected. Plug in the USB cable, power on the printer, then Rescan."
                    : devices.Count + " USB printer(s) detected. \"Not installed\" items will be set up on Auto-Install.";
            }
            catch (Exception ex) { AppendLog("USB refresh failed: " + ex.Message, true); }
        }

        // ==================== Helpers ====================
        private void WithSelected(Action<string> act)
        {
            // Since MultiSelect is off, at most one row can be selected, and this guard handles
            // the case of none.
            if (_grid.SelectedRows.Count == 0)
            {
                MessageBox.Show(this, "Select a printer from the list first.", "No printer selected",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // A null cell becomes "". The star prefix is removed to get back the real queue name,
            // so "⭐ Office" becomes "Office". If the result is empty, the action is skipped
            // silently.
            string name = (_grid.SelectedRows[0].Cells["Name"].Value ?? "").ToString()
                .Replace("⭐ ", "").Trim();
            if (name.Length > 0) act(name);
        }

        /// <summary>
        /// Runs the work on the calling thread and blocks it until the work ends. The wait cursor
        /// and status line are set first. DoEvents lets them paint before the block. Any exception
        /// is logged in red instead of thrown. The finally block always puts the cursor back.
        /// </summary>
        private void RunBusy(string status, Action work)
        {
            this.Cursor = Cursors.WaitCursor;
            AppendLog(status, false);
            Application.DoEvents();
            try { work(); }
            catch (Exception ex) { AppendLog("Error: " + ex.Message, true); }
            finally { this.Cursor = Cursors.Default; }
        }

        /// <summary>
        /// Base style for every button: flat, white text on the given colour, no border, and a
        /// fixed height of 32.
        /// </summary>
        private Button MakeBtn(string text, Color bg, int width)
        {
            return new Button
            {
                Text = text,
                Size = new Size(width, 32),
                FlatStyle = FlatStyle.Flat,
                BackColor = bg,
                ForeColor = Color.White,
                Font = new Font("Segoe UI", 9F),
                TextAlign = ContentAlignment.MiddleCenter,
                UseVisualStyleBackColor = false,
                FlatAppearance = { BorderSize = 0 },
            };
        }

        /// <summary>
        /// Action-row variant: a fixed 158px width, a 30px height and a 4px margin so the buttons
        /// wrap evenly in the flow panel.
        /// </summary>
        private Button ActionBtn(string text, Color bg, Action onClick)
        {
            var b = MakeBtn(text, bg, 158);
            b.Height = 30;
            b.Margin = new Padding(4);
            b.Click += (s, e) => onClick();
            return b;
        }

        private Label SectionHeader(string text)
        {
            return new Label
            {
                Dock = DockStyle.Top,
                Height = 28,
                Text = text,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(33, 37, 41),
                BackColor = HeaderBg,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
            };
        }

        /// <summary>
        /// May be called from any thread, because PrinterManager writes through the Log hook. A
        /// call from a worker thread is sent to the UI thread by Invoke, and any failure there is
        /// ignored so the message is dropped. Calls made after the log box is disposed are ignored.
        /// </summary>
        private void AppendLog(string msg, bool error)
        {
            if (_log == null || _log.IsDisposed) return;
            if (this.InvokeRequired)
            {
                try { this.Invoke(new Action(() => AppendLog(msg, error))); }
                catch { }
                return;
            }
            // Moving the selection to the end makes SelectionColor apply to the text appended
            // next. Errors are red and other lines green. Example line: "[14:03:07] Loaded 3
            // installed printer(s)."
            _log.SelectionStart = _log.TextLength;
            _log.SelectionColor = error ? Color.FromArgb(255, 120, 120) : Color.FromArgb(170, 220, 170);
            _log.AppendText(string.Format("[{0}] {1}{2}", DateTime.Now.ToString("HH:mm:ss"), msg, Environment.NewLine));
            _log.ScrollToCaret();
        }
    }
}
