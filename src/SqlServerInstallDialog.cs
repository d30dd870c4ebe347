/*
 * Runs SQL Server Express setup and then SQL Server Management Studio setup. The work happens on a
 * worker thread started in OnShown. RunInstallation drives both phases in order, using
 * SqlServerDetector and the two installer classes. It sends every label, bar and button change
 * back to the UI thread through Invoke-based helpers. The Skip and Reinstall buttons only set
 * flags that the worker reads at fixed points. Done appears after success or after a phase 1
 * failure, and clicking it sets DialogResult to OK.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace DatabaseRecoverySuite
{
    // ══════════════════════════════════════════════════════════════════════════════
    //  SqlServerInstallDialog
    //
    //  Two phases, run on a background thread once the dialog is shown:
    //    Phase 1  — SQL Server Express: install if missing, or (upgrade mode)
    //               re-verify the SA login and firewall port.
    //    Phase 2  — SQL Server Management Studio: install, reinstall or skip.
    //
    //  When everything has finished the Done button appears.
    // ══════════════════════════════════════════════════════════════════════════════

    internal class SqlServerInstallDialog : Form
    {
        private Label _lblHeader;
        private Label _lblPhase1Title;
        private ProgressBar _pbPhase1;
        private Label _lblPhase1Status;
        private Label _lblPhase2Title;
        private ProgressBar _pbPhase2;
        private Label _lblPhase2Status;
        private Label _lblOverallStatus;
        private Button _btnSkipSsms;
        private Button _btnReinstallSsms;
        private Button _btnDone;
        /// <summary>
        /// Set by the Skip click handler on the UI thread and read by RunInstallation on the worker
        /// thread. Nothing ever clears it once it is true.
        /// </summary>
        private bool _skipSsms;
        /// <summary>
        /// Set by the Reinstall click handler. The button is only made visible during the
        /// upgrade-mode wait for an existing SSMS, so only that path can set this flag.
        /// </summary>
        private bool _reinstallSsms;
        /// <summary>
        /// Chooses the title and header text. It also decides whether an existing Express install
        /// gets its SA login and firewall port reapplied, and whether an existing SSMS offers the
        /// reinstall prompt.
        /// </summary>
        private readonly bool _upgradeMode;

        /// <summary>
        /// True only when the SSMS installer ran and reported a restart. It stays false if SSMS was
        /// skipped or kept, so read it after the dialog closes.
        /// </summary>
        public bool SsmsRestartRequired { get; private set; }

        public SqlServerInstallDialog(bool upgradeMode = false)
        {
            _upgradeMode = upgradeMode;
            BuildUi();
        }

        private void BuildUi()
        {
            Text   = _upgradeMode
                ? "SQL Server Setup — Upgrade / Verify"
                : "SQL Server Setup — First-Time Installation";
            Size   = new Size(560, 400);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox     = false;
            MinimizeBox     = false;
            // With no control box, the user can't close the dialog until the worker reveals Done.
            ControlBox      = false;
            StartPosition   = FormStartPosition.CenterScreen;
            BackColor       = Color.FromArgb(240, 243, 246);
            Font            = new Font("Segoe UI", 9f);

            // Controls are stacked by advancing top after each one. Tracing the increments from 16
            // gives 66, 86, 110, 136, 156, 180, 210, and finally 244 for the button row.
            int left  = 24;
            int top   = 16;
            int width = 500;

            string header = _upgradeMode
                ? "Verifying and upgrading SQL Server components.\nSA login will be re-verified. Missing components will be installed."
                : "SQL Server Express was not found on this machine.\nSetting it up automatically — this may take 15–20 minutes.";

            _lblHeader = MakeLabel(header, left, top, width, 40, true, Color.FromArgb(33, 37, 41));
            top += 50;

            _lblPhase1Title = MakeLabel("[Phase 1 of 2]  SQL Server Express 2025", left, top, width, 18, true, Color.FromArgb(0, 90, 158));
            top += 20;
            _pbPhase1 = MakeBar(left, top, width);
            top += 24;
            _lblPhase1Status = MakeLabel("Waiting...", left, top, width, 18, false, Color.FromArgb(100, 100, 100));
            top += 26;

            _lblPhase2Title = MakeLabel("[Phase 2 of 2]  SQL Server Management Studio", left, top, width, 18, false, Color.FromArgb(160, 160, 160));
            top += 20;
            _pbPhase2 = MakeBar(left, top, width);
            _pbPhase2.Enabled = false;
            top += 24;
            _lblPhase2Status = MakeLabel("Waiting...", left, top, width, 18, false, Color.FromArgb(100, 100, 100));
            top += 30;

            _lblOverallStatus = MakeLabel("Initializing...", left, top, width, 20, true, Color.FromArgb(0, 90, 158));
            top += 34;

            _btnSkipSsms = MakeButton("Skip SSMS", left, top, 110, Color.FromArgb(100, 100, 100));
            _btnSkipSsms.Enabled = false;
            // The button is enabled only once phase 1 ends, and disabling it after one click keeps
            // the flag one-way.
            _btnSkipSsms.Click += (s, e) => { _skipSsms = true; _btnSkipSsms.Enabled = false; };

            _btnReinstallSsms = MakeButton("Reinstall SSMS", left + 118, top, 130, Color.FromArgb(0, 90, 158));
            _btnReinstallSsms.Visible = false;
            _btnReinstallSsms.Click += (s, e) => { _reinstallSsms = true; _btnReinstallSsms.Visible = false; };

            // x = 24 + 500 - 90 = 434, so the right edge lines up with the 524-pixel right edge of
            // the labels and bars.
            _btnDone = MakeButton("Done", left + width - 90, top, 90, Color.FromArgb(16, 124, 65));
            _btnDone.Visible = false;
            // Setting DialogResult closes the form when it was opened with ShowDialog.
            _btnDone.Click += (s, e) => { DialogResult = DialogResult.OK; };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Starting the worker here rather than in the constructor means the window handle
            // exists before the worker calls Invoke. IsBackground lets the process exit without
            // waiting for the thread.
            new Thread(RunInstallation) { IsBackground = true }.Start();
        }

        // ── Background installation ───────────────────────────────────────────

        private void RunInstallation()
        {
            // Both setup paths sit in the temp folder. They are deleted at the end whether or not
            // they were downloaded, because TryDelete checks that each file exists first.
            string tempDir   = Path.GetTempPath();
            string sqlSetup  = Path.Combine(tempDir, "SqlExpressSetup.exe");
            string ssmsSetup = Path.Combine(tempDir, "SsmsSetup.exe");

            SetOverall("Working...");
            SetPhase1Status("Checking...");

            // There are three cases. If Express is missing, it is downloaded, installed and
            // configured. If it is present in upgrade mode, only the SA login and firewall rule
            // are reapplied. Otherwise phase 1 is simply marked done.
            if (!SqlServerDetector.IsSqlExpressInstalled())
            {
                var installer = new SqlServerInstaller();
                installer.StatusChanged   += msg => SetPhase1Status(msg);
                installer.ProgressChanged += pct => SetBar(_pbPhase1, pct);

                SetPhase1Status("Downloading SQL Server Express 2025...");
                installer.Download(sqlSetup);
                SetBar(_pbPhase1, 100);

                SetPhase1Status("Installing (3–5 minutes)...");
                // On failure the worker shows a modal error, reveals Done and returns, so phase 2
                // never starts.
                if (!installer.Install(sqlSetup))
                {
                    SetPhase1Status("Installation failed.");
                    ShowError("SQL Server Express installation failed.\nPlease install SQL Server Express 2025 manually, then restart this application.");
                    SetOverall("Setup failed.");
                    ShowDone();
                    return;
                }

                // SA login and firewall setup run only after a successful install, and their
                // results are not checked here.
                installer.ConfigureSaLogin();
                installer.OpenFirewallPort();
                SetPhase1Status("✓ Installed and configured (sa / <SA_PASSWORD>).");
                SetBar(_pbPhase1, 100);
            }
            else if (_upgradeMode)
            {
                SetPhase1Status("SQL Server Express found. Verifying SA login...");
                // The bar is set to a fixed 50 because this path attaches no ProgressChanged
                // handler.
                SetBar(_pbPhase1, 50);

                var installer = new SqlServerInstaller();
                installer.StatusChanged += msg => SetPhase1Status(msg);
                installer.ConfigureSaLogin();
                installer.OpenFirewallPort();

                SetPhase1Status("✓ Already installed — SA login verified (sa / <SA_PASSWORD>).");
                SetBar(_pbPhase1, 100);
            }
            else
            {
                SetPhase1Status("✓ Already installed.");
                SetBar(_pbPhase1, 100);
            }

            ActivatePhase2();
            // Skip is enabled only now, so clicks during phase 1 can't set _skipSsms.
            Invoke((Action)(() => { _btnSkipSsms.Enabled = true; }));

            bool ssmsInstalled = SqlServerDetector.IsSsmsInstalled();
            bool phase2Finished = false;

            // Only upgrade mode asks about an existing SSMS. In first-time mode an existing SSMS
            // falls through to the plain already-installed message below.
            if (ssmsInstalled && _upgradeMode && !_skipSsms)
            {
                SetPhase2Status("SSMS is already installed.");
                SetBar(_pbPhase2, 100);
                SetOverall("SSMS already installed — click 'Reinstall SSMS' to force reinstall, or Done to finish.");
                Invoke((Action)(() => { _btnReinstallSsms.Visible = true; }));

                // Polls the flags every 100 ms for at most 300 rounds, about 30 seconds. With no
                // click the loop ends and the existing install is kept.
                for (int i = 0; i < 300 && !_reinstallSsms && !_skipSsms; i++)
                    Thread.Sleep(100);

                // A timeout and a Skip click both end here as skipped, since only _reinstallSsms
                // leads to a reinstall.
                if (!_reinstallSsms)
                {
                    SetPhase2Status("✓ SSMS already installed — skipped.");
                    phase2Finished = true;
                }
                else
                {
                    // Skip is turned off so that a late click can't interrupt the reinstall that
                    // follows.
                    Invoke((Action)(() => { _btnSkipSsms.Enabled = false; }));
                }
            }

            if (!phase2Finished)
            {
                // Installs when SSMS is missing or a reinstall was requested, unless Skip was
                // clicked. For example, first-time mode with SSMS present and no Skip reaches the
                // last branch.
                if (!_skipSsms && (!ssmsInstalled || _reinstallSsms))
                {
                    var ssms = new SsmsInstaller();
                    ssms.StatusChanged   += msg => SetPhase2Status(msg);
                    ssms.ProgressChanged += pct => SetBar(_pbPhase2, pct);

                    SetPhase2Status("Downloading SSMS (~650 MB)...");
                    ssms.Download(ssmsSetup);
                    SetBar(_pbPhase2, 100);

                    SetPhase2Status("Installing SSMS (5–10 minutes)...");
                    bool restartRequired;
                    bool ok = ssms.Install(ssmsSetup, out restartRequired);
                    // Recorded before ok is checked, so the property carries the installer's out
                    // value even when the install failed.
                    SsmsRestartRequired = restartRequired;

                    if (!ok)
                        SetPhase2Status("SSMS installation had an issue — install manually if needed.");
                    else if (restartRequired)
                        SetPhase2Status("✓ SSMS installed. Restart recommended to complete setup.");
                    else
                        SetPhase2Status("✓ SSMS installed successfully.");
                }
                else if (_skipSsms)
                {
                    SetPhase2Status("Skipped by user.");
                }
                else
                {
                    SetPhase2Status("✓ SSMS already installed.");
                    SetBar(_pbPhase2, 100);
                }
            }

            // Deletion runs after both phases, so the Express setup file stays available through
            // phase 2.
            TryDelete(sqlSetup);
            TryDelete(ssmsSetup);
            SetOverall("Setup complete — click Done to continue.");
            ShowDone();
        }

        // ── UI updates, safe to call from any thread ──────────────────────────

        private void SetOverall(string msg)
        {
            // Invoke blocks the worker until the UI thread has applied the text, so status changes
            // appear in call order.
            Invoke((Action)(() => { _lblOverallStatus.Text = msg; }));
        }

        private void SetPhase1Status(string msg)
        {
            Invoke((Action)(() => { _lblPhase1Status.Text = msg; }));
        }

        private void SetPhase2Status(string msg)
        {
            Invoke((Action)(() => { _lblPhase2Status.Text = msg; }));
        }

        /// <summary>A negative percentage switches the bar to marquee mode.</summary>
        private void SetBar(ProgressBar pb, int pct)
        {
            Invoke((Action)(() =>
            {
                // A negative value switches the bar to marquee and leaves Value untouched. Any
                // other value is clamped, so 150 becomes 100 and 42 stays 42.
                pb.Style = pct < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
                if (pct >= 0)
                    pb.Value = Math.Max(0, Math.Min(100, pct));
            }));
        }

        private void ActivatePhase2()
        {
            Invoke((Action)(() =>
            {
                // Gives the phase 2 title the same colour and bold font as the phase 1 title,
                // replacing the grey it was built with.
                _lblPhase2Title.ForeColor = Color.FromArgb(0, 90, 158);
                _lblPhase2Title.Font      = new Font("Segoe UI", 9f, FontStyle.Bold);
                _pbPhase2.Enabled         = true;
            }));
        }

        private void ShowDone()
        {
            Invoke((Action)(() =>
            {
                // Called on both the success and failure paths, so it also withdraws the SSMS
                // choices that no longer apply.
                _btnSkipSsms.Enabled      = false;
                _btnReinstallSsms.Visible = false;
                _btnDone.Visible          = true;
            }));
        }

        private void ShowError(string msg)
        {
            Invoke((Action)(() =>
            {
                // Because the box is modal and shown inside Invoke, the worker thread waits until
                // the user clicks OK.
                MessageBox.Show(msg, "Installation Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }));
        }

        private static void TryDelete(string path)
        {
            try
            {
                // Any error from the check or the delete is swallowed, so a leftover setup file
                // never stops the dialog from finishing.
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }

        // ── Control factories ─────────────────────────────────────────────────

        private Label MakeLabel(string text, int x, int y, int width, int height, bool bold = false, Color? color = null)
        {
            var label = new Label
            {
                Text     = text,
                Location = new Point(x, y),
                Size     = new Size(width, height),
            };
            label.Font      = bold ? new Font("Segoe UI", 9f, FontStyle.Bold) : new Font("Segoe UI", 9f);
            // A null colour falls back to the form's own ForeColor.
            label.ForeColor = color ?? ForeColor;
            Controls.Add(label);
            return label;
        }

        private ProgressBar MakeBar(int x, int y, int width)
        {
            var bar = new ProgressBar
            {
                Location = new Point(x, y),
                Size     = new Size(width, 18),
                Style    = ProgressBarStyle.Continuous,
                Minimum  = 0,
                Maximum  = 100,
            };
            // The 0–100 range matches the clamping done in SetBar.
            Controls.Add(bar);
            return bar;
        }

        private Button MakeButton(string text, int x, int y, int width, Color back)
        {
            var button = new Button
            {
                Text      = text,
                Location  = new Point(x, y),
                Size      = new Size(width, 30),
                FlatStyle = FlatStyle.Flat,
                BackColor = back,
                ForeColor = Color.White,
                Font      = new Font("Segoe UI", 8.5f, FontStyle.Bold),
            };
            // Removing the flat border leaves only the back colour to outline the button.
            button.FlatAppearance.BorderSize = 0;
            Controls.Add(button);
            return button;
        }
    }
}
