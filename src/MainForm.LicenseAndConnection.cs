/*
 * Shows the activity log, decides whether a feature may run (paid licence, ad-supported free use
 * or payment), keeps the licence file and its status label, and connects to SQL Server to list
 * databases and tables. Feature entry points check isDatabaseLicensed. When it is unset, the user
 * goes through PaymentForm or a timed ad dialog before the supplied action runs. The licence file
 * holds order, amount, Unix timestamp and an HMAC joined by '|'. SaveLicense and AdminUnlock write
 * it, and LoadLicense checks it against ComputeLicenseMac. Connection settings captured in
 * BtnSqlConnect_Click feed GetSqlConnection, and background threads query the server and post
 * results back to the UI thread through Invoke.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Data.SqlClient;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;

namespace DatabaseRecoverySuite
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Appends one timestamped, coloured line to the rich log box and keeps it scrolled to the
        /// end. The colour comes from the error flag first, then from case-sensitive keyword
        /// matches in msg. For example, "Connected successfully. Databases loaded: 4" turns green,
        /// while "Warning: Database [X] is in OFFLINE state!" logged with error=true turns red
        /// because the flag is tested before the keywords.
        /// </summary>
        private void AddLog(string msg, bool error = false)
        {
            // Worker threads in this file call AddLog directly. Invoke runs the same call
            // synchronously on the UI thread, and the return stops this off-thread call from
            // touching the control as well.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => AddLog(msg, error)));
                return;
            }

            string timestamp = DateTime.Now.ToString("HH:mm:ss");
            string fullMsg = $"[{timestamp}] {msg}\r\n";

            // Putting a zero-length selection at the end makes the SelectionColor set below apply
            // to the text appended next, not to existing text.
            txtLogs.SelectionStart = txtLogs.TextLength;
            txtLogs.SelectionLength = 0;

            if (error)
            {
                txtLogs.SelectionColor = Color.FromArgb(168, 0, 0);
            }
            else if (msg.Contains("successfully") || msg.Contains("Healthy") || msg.Contains("complete") || msg.Contains("dropped") || msg.Contains("Renamed") || msg.Contains("ONLINE"))
            {
                txtLogs.SelectionColor = Color.FromArgb(16, 124, 65);
            }
            else if (msg.Contains("Warning") || msg.Contains("OFFLINE") || msg.Contains("SINGLE_USER"))
            {
                txtLogs.SelectionColor = Color.FromArgb(216, 59, 1);
            }
            else
            {
                txtLogs.SelectionColor = Color.FromArgb(33, 37, 41);
            }

            txtLogs.AppendText(fullMsg);
            // Resets the selection colour after the append so the next line does not inherit this
            // line's colour before the branch above sets it.
            txtLogs.SelectionColor = txtLogs.ForeColor;
            txtLogs.SelectionStart = txtLogs.TextLength;
            txtLogs.ScrollToCaret();
        }

        /// <summary>
        /// Expects btn.Tag to hold a Color array of {normal, hover}. Entering paints index 1 and
        /// leaving paints index 0, and nothing happens while the button is disabled or the Tag
        /// holds something else. BtnSqlConnect_Click swaps the Tag array, so the hover colours
        /// follow its green or blue state without re-registering. Each call adds a new pair of
        /// handlers.
        /// </summary>
        private void ApplyHoverEffect(Button btn)
        {
            btn.MouseEnter += (s, e) =>
            {
                if (btn.Enabled && btn.Tag is Color[] cols)
                {
                    btn.BackColor = cols[1];
                }
            };

            btn.MouseLeave += (s, e) =>
            {
                if (btn.Enabled && btn.Tag is Color[] cols)
                {
                    btn.BackColor = cols[0];
                }
            };
        }

        /// <summary>
        /// Synchronous licence check for callers that need a yes/no answer. When unlicensed, the
        /// modal payment flow runs inside CheckPaymentAndProceed, and granted becomes true only if
        /// that flow reaches proceedAction, which means payment was verified.
        /// </summary>
        private bool CheckLicense(string featureName)
        {
            if (isDatabaseLicensed) return true;
            bool granted = false;
            CheckPaymentAndProceed(() => { granted = true; }, featureName);
            return granted;
        }

        /// <summary>
        /// Runs proceedAction at once when licensed. Otherwise it shows PaymentForm modally. On OK,
        /// the licence is first persisted with a fresh timestamp, then the in-memory flag and label
        /// are set to a full LICENSE_DAYS period, and only then does the action run. Cancel or any
        /// other result just logs, and the action is never run.
        /// </summary>
        private void CheckPaymentAndProceed(Action proceedAction, string actionName)
        {
            if (isDatabaseLicensed) { proceedAction(); return; }
            AddLog($"Payment required for action: '{actionName}'. Opening Secure Live Payment Gateway...");
            using (PaymentForm pay = new PaymentForm(actionName))
            {
                if (pay.ShowDialog(this) == DialogResult.OK)
                {
                    SaveLicense(pay.VerifiedOrderId, pay.VerifiedAmount);
                    isDatabaseLicensed = true;
                    AddLog($"Payment verified. Order: {pay.VerifiedOrderId}  Amount: ₹{pay.VerifiedAmount}. License valid for {LICENSE_DAYS} days.");
                    SetLicenseLabel(true, (int)LICENSE_DAYS, false);
                    proceedAction();
                }
                else AddLog("Payment cancelled or not completed. Action aborted.");
            }
        }

        // ---- FREE / PREMIUM GATING ----

        /// <summary>Shows a FREE ad (10s skip) then proceeds. Premium features are limited to 15 free uses.</summary>
        private void ShowFreeAdAndProceed(Action proceedAction, string featureName)
        {
            // Licensed users skip the ad dialog entirely.
            if (isDatabaseLicensed) { proceedAction(); return; }
            // Three features are premium, chosen by substring match on featureName, so any name
            // containing one of these phrases counts. All other features may be used through the
            // ad without limit.
            bool isPremium = featureName.Contains("Install / Upgrade SQL")
                          || featureName.Contains("SQL to Access")
                          || featureName.Contains("Access to SQL");
            // The premium counter is read before the ad is shown. With a stored count of 14 the ad
            // still appears and Continue raises it to 15, and the next premium call lands here and
            // goes straight to payment. The action then runs only if payment succeeds.
            if (isPremium && GetFreeUsageCount() >= 15)
            {
                MessageBox.Show("You have exhausted the 15 free ad-supported uses for advanced features.\n\nPlease purchase a Premium License to continue.",
                    "Free Trial Expired", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                CheckPaymentAndProceed(proceedAction, featureName);
                return;
            }
            // The whole dialog is built in code. The using block disposes it and its child
            // controls after ShowDialog returns.
            using (Form adDlg = new Form())
            {
                adDlg.Text = "✅ Free Feature — " + featureName;
                adDlg.Size = new System.Drawing.Size(540, 420);
                adDlg.StartPosition = FormStartPosition.CenterParent;
                adDlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                adDlg.MaximizeBox = false; adDlg.MinimizeBox = false;
                adDlg.BackColor = System.Drawing.Color.FromArgb(9, 11, 19);

                Label lblSupported = new Label {
                    Text = "🆓  FREE FEATURE  —  Supported by Ads",
                    ForeColor = System.Drawing.Color.FromArgb(34, 197, 94),
                    Font = new System.Drawing.Font("Segoe UI", 11F, System.Drawing.FontStyle.Bold),
                    TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                    Location = new System.Drawing.Point(0, 6),
                    Size = new System.Drawing.Size(540, 36)
                };

                // Folder of the running assembly. It is mapped below as the root of a virtual host
                // so the ad page is loaded from files shipped beside the program.
                string exeDir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

                Control adControl;
                // Per-user WebView2 data folder under LocalApplicationData. A failure to create it
                // is ignored, and any resulting problem surfaces later in the async initialisation
                // handler.
                string wv2Data = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DataRepairPro", "WebView2");
                try { System.IO.Directory.CreateDirectory(wv2Data); } catch { }
                // Only an exception while constructing the WebView2 control falls back to the
                // static panel. Failures during the asynchronous runtime setup in Load are shown
                // in a message box, and the empty browser control stays in place.
                try
                {
                    Microsoft.Web.WebView2.WinForms.WebView2 wv = new Microsoft.Web.WebView2.WinForms.WebView2
                    {
                        Location = new System.Drawing.Point(20, 48),
                        Size = new System.Drawing.Size(494, 200)
                    };
                    // CoreWebView2 setup is asynchronous, so it is deferred to the dialog's Load
                    // event. The browser then initialises while the dialog is already displayed
                    // and the skip countdown is already running.
                    adDlg.Load += async (ls, le) =>
                    {
                        try
                        {
                            var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, wv2Data, null);
                            await wv.EnsureCoreWebView2Async(env);
                            wv.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                            wv.CoreWebView2.Settings.IsStatusBarEnabled = false;
                            wv.CoreWebView2.Settings.IsScriptEnabled = true;
                            // Maps the virtual host name to exeDir with Allow access. The Navigate
                            // call that follows therefore serves a local HTML file from the
                            // program folder instead of fetching it from the network.
                            wv.CoreWebView2.SetVirtualHostNameToFolderMapping("datarepairpro.local", exeDir,
                                Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);
                            wv.CoreWebView2.Navigate("https://datarepairpro.local/adcash_ad.html");
                        }
                        catch (Exception ex2) { MessageBox.Show("Failed to load ad: " + ex2.Message, "WebView2 Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                    };
                    adControl = wv;
                }
                catch
                {
                    // Static fallback placed at the same position and size as the browser, listing
                    // premium features in place of an ad.
                    adControl = new Panel
                    {
                        BackColor = System.Drawing.Color.FromArgb(18, 24, 40),
                        Location = new System.Drawing.Point(20, 48),
                        Size = new System.Drawing.Size(494, 200),
                        BorderStyle = BorderStyle.FixedSingle,
                        Controls = {
                            new Label {
                                Text = "🚀  Upgrade to Database Recovery Suite Premium\r\n\r\n✔  Drop / Attach / Detach Database\r\n✔  Emergency Mode Recovery & Orphaned Users Fix\r\n✔  Index Fragmentation · Missing Index Reports\r\n✔  21-Module BI Analytics Dashboard\r\n✔  Generate CREATE TABLE Scripts & Duplicate Row Detector",
                                ForeColor = System.Drawing.Color.FromArgb(186, 230, 253),
                                Font = new System.Drawing.Font("Segoe UI", 9.5F),
                                Dock = DockStyle.Fill,
                                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                                Padding = new Padding(14)
                            }
                        }
                    };
                }

                Button btnBuy = new Button
                {
                    Text = "🔑  Unlock Premium — Buy License",
                    Location = new System.Drawing.Point(20, 262),
                    Size = new System.Drawing.Size(240, 42),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = System.Drawing.Color.FromArgb(79, 70, 229),
                    ForeColor = System.Drawing.Color.White,
                    Font = new System.Drawing.Font("Segoe UI", 10F, System.Drawing.FontStyle.Bold),
                    Cursor = Cursors.Hand
                };
                btnBuy.FlatAppearance.BorderSize = 0;
                // Closes the ad dialog without an OK result, then runs the payment flow with an
                // empty action. The current feature is not executed on this path, even after a
                // successful purchase, because ShowDialog below then returns a result other than
                // OK.
                btnBuy.Click += (s, ev) => {
                    adDlg.Close();
                    CheckPaymentAndProceed(() => { }, featureName); 
                };

                // DialogResult OK makes this button close the dialog with OK, which is the only
                // result that runs the feature. It starts disabled so it cannot be pressed until
                // the countdown ends.
                Button btnContinue = new Button
                {
                    Text = "▶  Skip in 10s...",
                    Location = new System.Drawing.Point(274, 262),
                    Size = new System.Drawing.Size(240, 42),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = System.Drawing.Color.FromArgb(15, 23, 42),
                    ForeColor = System.Drawing.Color.FromArgb(100, 116, 139),
                    Font = new System.Drawing.Font("Segoe UI", 10F),
                    Cursor = Cursors.Default,
                    DialogResult = DialogResult.OK,
                    Enabled = false
                };
                btnContinue.FlatAppearance.BorderSize = 0;

                // Ticks once per second, and timeLeft is decremented before the test. The first
                // tick shows "Skip in 9s...", and the tenth tick reaches 0, stops the timer and
                // enables the button, about ten seconds after Start.
                System.Windows.Forms.Timer skipTimer = new System.Windows.Forms.Timer { Interval = 1000 };
                int timeLeft = 10;
                skipTimer.Tick += (s, ev) => {
                    if (--timeLeft <= 0)
                    {
                        skipTimer.Stop();
                        btnContinue.Enabled = true;
                        btnContinue.Cursor = Cursors.Hand;
                        btnContinue.Text = "▶  Continue Free";
                        btnContinue.BackColor = System.Drawing.Color.FromArgb(30, 41, 59);
                        btnContinue.ForeColor = System.Drawing.Color.FromArgb(148, 163, 184);
                    }
                    else
                    {
                        btnContinue.Text = "▶  Skip in " + timeLeft + "s...";
                    }
                };
                // Stops the countdown when the dialog closes early, for example through Buy or the
                // close box, so the tick handler no longer updates the buttons.
                adDlg.FormClosed += (s, ev) => { skipTimer.Stop(); };
                skipTimer.Start();

                Label lblNote = new Label {
                    Text = "💡  " + featureName + " is free. Premium unlocks all advanced tools.",
                    ForeColor = System.Drawing.Color.FromArgb(100, 116, 139),
                    Font = new System.Drawing.Font("Segoe UI", 8.5F),
                    Location = new System.Drawing.Point(20, 316),
                    Size = new System.Drawing.Size(494, 22),
                    TextAlign = System.Drawing.ContentAlignment.MiddleCenter
                };

                adDlg.Controls.AddRange(new Control[] { lblSupported, adControl, btnBuy, btnContinue, lblNote });
                // Enter triggers Continue, but only after the countdown enables it. A disabled
                // AcceptButton does not fire.
                adDlg.AcceptButton = btnContinue;

                // Only Continue yields OK. The premium counter is incremented before
                // proceedAction, so the use is counted even if the action later fails.
                if (adDlg.ShowDialog(this) == DialogResult.OK)
                {
                    if (isPremium) IncrementFreeUsageCount();
                    proceedAction();
                }
            }
        }

        private string FreeUsageFile
        {
            get
            {
                // Path of a plain-text file in roaming ApplicationData holding the number of
                // ad-supported premium uses as a decimal integer.
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DatabaseRecoveryTool_FreeUses.dat");
                return dir;
            }
        }

        private int GetFreeUsageCount()
        {
            // A missing file, unreadable file or non-integer content all count as 0 uses.
            try { return System.IO.File.Exists(FreeUsageFile) ? int.Parse(System.IO.File.ReadAllText(FreeUsageFile).Trim()) : 0; }
            catch { return 0; }
        }

        private void IncrementFreeUsageCount()
        {
            // Read-increment-write of the counter. A write failure is swallowed, and the stored
            // count then stays where it was.
            try { System.IO.File.WriteAllText(FreeUsageFile, (GetFreeUsageCount() + 1).ToString()); }
            catch { }
        }

        /// <summary>
        /// Reads the licence file "order|amount|unixSeconds|mac" with an optional fifth field. A
        /// missing file, fewer than four fields, a MAC mismatch or any parse exception (caught
        /// below) all show the never-paid label and leave isDatabaseLicensed unchanged. An ADMIN
        /// fifth field is honoured only after the MAC over the first three fields matches, and it
        /// shows 9999 days without any expiry check.
        /// </summary>
        private void LoadLicense()
        {
            try
            {
                if (!File.Exists(LicenseFile)) { SetLicenseLabel(false, 0, true); return; }
                string[] parts = File.ReadAllText(LicenseFile).Trim().Split('|');
                if (parts.Length < 4) { SetLicenseLabel(false, 0, true); return; }
                string orderId = parts[0];
                string amount = parts[1];
                string ts = parts[2];
                string mac = parts[3];
                if (ComputeLicenseMac(orderId, amount, ts) != mac) { SetLicenseLabel(false, 0, true); return; }  // tampered
                if (parts.Length >= 5 && parts[4] == "ADMIN")
                {
                    isDatabaseLicensed = true;
                    SetLicenseLabel(true, 9999, false);
                    return;
                }
                // Elapsed time comes from the stored UTC Unix timestamp. With a 30-day period,
                // totalSec is 2,592,000. After 100,000 seconds, (2,592,000 − 100,000) / 86,400 ≈
                // 28.84, which rounds up to 29 days left. daysLeft is computed before the expiry
                // test but is only used on the active path.
                long paidAt = long.Parse(ts);
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                long elapsedSec = now - paidAt;
                long totalSec = LICENSE_DAYS * 24L * 3600L;
                int daysLeft = (int)Math.Ceiling((totalSec - elapsedSec) / 86400.0);
                // Expiry at or after exactly LICENSE_DAYS days shows the expired label with a
                // renewal prompt. The licensed flag is not set.
                if (elapsedSec >= totalSec)
                {
                    AddLog($"License expired (Order: {orderId}). Please renew — ₹1199 for 30 days.");
                    SetLicenseLabel(false, 0, false);
                    return;
                }
                isDatabaseLicensed = true;
                AddLog($"License active — {daysLeft} day(s) remaining. Order: {orderId}");
                SetLicenseLabel(true, daysLeft, false);
            }
            catch { SetLicenseLabel(false, 0, true); }
        }

        /// <summary>
        /// Updates the status label in three states: active, never paid and expired. It returns
        /// quietly if the label does not exist yet. Removing LicenseLabel_Renew before adding it
        /// keeps at most one subscription however often this runs, and the active state removes it
        /// so clicking does nothing. In the active state, daysLeft ≤ 5 switches to the warning icon
        /// and amber colour, and 1 gives the singular form "1 day remaining".
        /// </summary>
        private void SetLicenseLabel(bool active, int daysLeft, bool neverPaid)
        {
            if (lblLicenseStatus == null) return;
            if (active)
            {
                string emoji = daysLeft <= 5 ? "⚠ " : "✅ ";
                lblLicenseStatus.Text = $"{emoji}Licensed — {daysLeft} day{(daysLeft == 1 ? "" : "s")} remaining";
                lblLicenseStatus.ForeColor = daysLeft <= 5 ? Color.FromArgb(180, 80, 0) : Color.FromArgb(16, 100, 50);
                lblLicenseStatus.Cursor = Cursors.Default;
                lblLicenseStatus.Click -= LicenseLabel_Renew;
            }
            else if (neverPaid)
            {
                lblLicenseStatus.Text = "🔒 Not Licensed — Click to Pay";
                lblLicenseStatus.ForeColor = Color.FromArgb(150, 60, 0);
                lblLicenseStatus.Cursor = Cursors.Hand;
                lblLicenseStatus.Click -= LicenseLabel_Renew;
                lblLicenseStatus.Click += LicenseLabel_Renew;
            }
            else
            {
                lblLicenseStatus.Text = "❌ License Expired — Click to Renew";
                lblLicenseStatus.ForeColor = Color.FromArgb(180, 0, 0);
                lblLicenseStatus.Cursor = Cursors.Hand;
                lblLicenseStatus.Click -= LicenseLabel_Renew;
                lblLicenseStatus.Click += LicenseLabel_Renew;
            }
        }

        /// <summary>
        /// Click handler on the status label when not licensed. A verified payment overwrites the
        /// licence file with a new timestamp, so the period restarts from now. Unlike
        /// CheckPaymentAndProceed, no feature action follows.
        /// </summary>
        private void LicenseLabel_Renew(object sender, EventArgs e)
        {
            AddLog("Opening payment gateway for renewal...");
            using (PaymentForm pay = new PaymentForm("License Renewal"))
            {
                if (pay.ShowDialog(this) == DialogResult.OK)
                {
                    SaveLicense(pay.VerifiedOrderId, pay.VerifiedAmount);
                    isDatabaseLicensed = true;
                    AddLog($"Renewal verified. Order: {pay.VerifiedOrderId}  Amount: ₹{pay.VerifiedAmount}. License valid for {LICENSE_DAYS} days.");
                    SetLicenseLabel(true, (int)LICENSE_DAYS, false);
                }
            }
        }
        /// <summary>
        /// Stamps the current UTC time in Unix seconds and writes the four-field record that
        /// LoadLicense expects. Exceptions are swallowed. The session stays licensed through the
        /// in-memory flag, but the file then keeps its previous content or stays absent.
        /// </summary>
        private void SaveLicense(string orderId, string amount)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LicenseFile));
                long ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                string tsStr = ts.ToString();
                string mac = ComputeLicenseMac(orderId, amount, tsStr);
                File.WriteAllText(LicenseFile, $"{orderId}|{amount}|{tsStr}|{mac}");
            }
            catch { }
        }
        /// <summary>
        /// HMAC-SHA256 over "orderId|amount|ts" in UTF-8, returned as Base64. SaveLicense,
        /// AdminUnlock and LoadLicense all depend on this exact field order and separator, so
        /// changing either invalidates every existing licence file.
        /// </summary>
        private static string ComputeLicenseMac(string orderId, string amount, string ts)
        {
            using (var h = new System.Security.Cryptography.HMACSHA256(System.Text.Encoding.UTF8.GetBytes("LICENSE_HMAC_KEY_PLACEHOLDER")))
            {
                byte[] data = System.Text.Encoding.UTF8.GetBytes(orderId + "|" + amount + "|" + ts);
                return Convert.ToBase64String(h.ComputeHash(data));
            }
        }
        /// <summary>
        /// Counts clicks on the logo in whole-second timestamps. A click more than 3 seconds after
        /// the first click of the run starts a new run at 1. Clicks at seconds 0, 1, 2, 2 and 3
        /// reach five and open AdminUnlock, then both fields reset. A click at second 4 after a
        /// first click at 0 restarts the count.
        /// </summary>
        private void PicLogo_HiddenClick(object sender, EventArgs e)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (_logoClickCount == 0 || (now - _logoClickFirst) > 3)
            { _logoClickCount = 1; _logoClickFirst = now; }
            else
                _logoClickCount++;

            if (_logoClickCount >= 5)
            {
                _logoClickCount = 0; _logoClickFirst = 0;
                AdminUnlock();
            }
        }
        /// <summary>
        /// Asks for an activation key in a masked text box. On a trimmed exact match with
        /// ADMIN_BYPASS_KEY, it writes a licence record whose fifth field is ADMIN, which
        /// LoadLicense treats as non-expiring. Cancel, closing the dialog or a wrong key returns
        /// with no message. The flag and label are set even if the file write fails.
        /// </summary>
        private void AdminUnlock()
        {
            Form dlg = new Form { Text = "Activation", Size = new Size(340, 148),
                FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false, MinimizeBox = false, BackColor = Color.FromArgb(240,243,246),
                Font = new Font("Segoe UI", 9F) };
            Label lbl2 = new Label { Text = "Enter activation key:", Location = new Point(16,16), AutoSize = true };
            TextBox t = new TextBox { Location = new Point(16,38), Size = new Size(292,24), UseSystemPasswordChar = true, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
            Button ok = new Button { Text = "Activate", Location = new Point(16,74), Size = new Size(140,32), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(0,120,215), ForeColor = Color.White, Font = new Font("Segoe UI",9F,FontStyle.Bold) };
            ok.FlatAppearance.BorderSize = 0;
            Button cancel = new Button { Text = "Cancel", Location = new Point(168,74), Size = new Size(140,32), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(108,117,125), ForeColor = Color.White, Font = new Font("Segoe UI",9F,FontStyle.Bold) };
            cancel.FlatAppearance.BorderSize = 0;
            ok.Click += (s,e) => { dlg.DialogResult = DialogResult.OK; dlg.Close(); };
            cancel.Click += (s,e) => { dlg.DialogResult = DialogResult.Cancel; dlg.Close(); };
            dlg.Controls.AddRange(new Control[] { lbl2, t, ok, cancel });
            dlg.AcceptButton = ok;
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            if (t.Text.Trim() != ADMIN_BYPASS_KEY) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LicenseFile));
                string ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
                string mac = ComputeLicenseMac("ADMIN-INTERNAL", "0", ts);
                // The MAC covers only the first three fields, built the same way as SaveLicense,
                // and the trailing ADMIN marker is appended after it.
                File.WriteAllText(LicenseFile, $"{"ADMIN-INTERNAL"}|{"0"}|{ts}|{mac}|ADMIN");
            }
            catch { }
            isDatabaseLicensed = true;
            SetLicenseLabel(true, 9999, false);
            AddLog("License activated.");
        }
        /// <summary>
        /// Index 1 of the authentication box shows the SQL login fields, and any other index hides
        /// them. GetSqlConnection decides by the item text, not by this index.
        /// </summary>
        private void CmbSqlAuth_SelectedIndexChanged(object sender, EventArgs e)
        {
            bool isSqlAuth = cmbSqlAuth.SelectedIndex == 1;
            lblSqlUser.Visible = isSqlAuth;
            txtSqlUser.Visible = isSqlAuth;
            lblSqlPass.Visible = isSqlAuth;
            txtSqlPass.Visible = isSqlAuth;
        }

        /// <summary>
        /// Builds a new, unopened connection from the settings captured at the last Connect click,
        /// defaulting to master. Exactly "Windows Authentication" uses integrated security, and any
        /// other text uses the stored user and password. The server certificate is accepted without
        /// validation, and connecting waits up to 30 seconds. The caller opens and disposes the
        /// connection.
        /// </summary>
        private SqlConnection GetSqlConnection(string db = "master")
        {
            var connStr = new SqlConnectionStringBuilder
            {
                DataSource = sqlServerName,
                InitialCatalog = db,
                TrustServerCertificate = true,
                ConnectTimeout = 30
            };
            if (sqlAuth == "Windows Authentication")
            {
                connStr.IntegratedSecurity = true;
            }
            else
            {
                connStr.UserID = sqlUser;
                connStr.Password = sqlPass;
            }
            return new SqlConnection(connStr.ConnectionString);
        }

        /// <summary>
        /// Returns a command bound to conn that the client never cancels for taking too long. The
        /// caller disposes it.
        /// </summary>
        private static SqlCommand LongCmd(string sql, SqlConnection conn)
        {
            return new SqlCommand(sql, conn) { CommandTimeout = 0 }; // 0 = no timeout
        }

        /// <summary>
        /// Copies the form's values into fields before starting the worker. The thread and every
        /// later GetSqlConnection call then use this snapshot, not the live text boxes. The button
        /// stays disabled until the worker reports back, which blocks overlapping attempts.
        /// </summary>
        private void BtnSqlConnect_Click(object sender, EventArgs e)
        {
            sqlServerName = txtSqlServer.Text.Trim();
            sqlAuth = cmbSqlAuth.SelectedItem.ToString();
            sqlUser = txtSqlUser.Text.Trim();
            sqlPass = txtSqlPass.Text;

            AddLog($"Attempting connection to SQL Server: {sqlServerName}");
            btnSqlConnect.Enabled = false;
            btnSqlConnect.Text = "Connecting...";

            // Runs the query on a background thread so the window stays responsive. IsBackground
            // stops the thread from keeping the process alive on exit, and all control updates go
            // through Invoke.
            new System.Threading.Thread(() =>
            {
                try
                {
                    using (SqlConnection conn = GetSqlConnection("master"))
                    {
                        conn.Open();
                        SqlCommand cmd = new SqlCommand("SELECT name FROM sys.databases ORDER BY name", conn);
                        List<string> dbs = new List<string>();
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                dbs.Add(reader.GetString(0));
                            }
                        }

                        // Replaces the database list and turns the button green. The Tag is
                        // updated so the hover handler uses the green pair. Setting SelectedIndex
                        // to 0 raises CmbSqlDb_SelectedIndexChanged, which immediately loads the
                        // first database's tables.
                        this.Invoke(new Action(() =>
                        {
                            AddLog($"Connected successfully. Databases loaded: {dbs.Count}");
                            cmbSqlDb.Items.Clear();
                            cmbSqlDb.Items.AddRange(dbs.ToArray());
                            btnSqlConnect.Enabled = true;
                            btnSqlConnect.Text = "Connected (Reconnect)";
                            var grnBg = Color.FromArgb(16, 124, 65);
                            var grnHover = Color.FromArgb(10, 95, 48);
                            btnSqlConnect.BackColor = grnBg;
                            btnSqlConnect.Tag = new Color[] { grnBg, grnHover };
                            
                            if (dbs.Count > 0)
                            {
                                lblSqlDb.Enabled = true;
                                cmbSqlDb.Enabled = true;
                                cmbSqlDb.SelectedIndex = 0;
                            }
                            else
                            {
                                AddLog("No databases detected.");
                            }
                        }));
                    }
                }
                catch (Exception ex)
                {
                    // On any failure, restores the blue button and its hover Tag, shows the error
                    // and logs it in red. The previous database list is left as it was.
                    this.Invoke(new Action(() =>
                    {
                        btnSqlConnect.Enabled = true;
                        btnSqlConnect.Text = "🔌 Connect to SQL Server";
                        var blBg = Color.FromArgb(0, 120, 215);
                        var blHover = Color.FromArgb(0, 90, 158);
                        btnSqlConnect.BackColor = blBg;
                        btnSqlConnect.Tag = new Color[] { blBg, blHover };
                        
                        MessageBox.Show("Failed to connect to SQL Server:\n" + ex.Message,
                            "Connection Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        AddLog($"SQL Server connection failed: {ex.Message}", true);
                    }));
                }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// A null selection, such as when the list is emptied, is ignored. Otherwise the choice
        /// becomes the database used by table loading and maintenance, and the backup, restore and
        /// maintenance buttons are enabled.
        /// </summary>
        private void CmbSqlDb_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cmbSqlDb.SelectedItem == null) return;
            sqlActiveDb = cmbSqlDb.SelectedItem.ToString();
            AddLog($"Active database set to: {sqlActiveDb}");
            
            // Enable operations
            btnExecuteMaint.Enabled = true;
            btnBackupDb.Enabled = true;
            btnRestoreDb.Enabled = true;

            LoadLiveTables();
        }

        /// <summary>
        /// Disables the table buttons, then loads the state and base-table names of sqlActiveDb on
        /// a worker thread, connecting directly to that database. On success, liveTables and the
        /// grid are replaced on the UI thread. On failure, only an error is logged, and the scan
        /// button stays disabled.
        /// </summary>
        private void LoadLiveTables()
        {
            btnSqlScanCorruption.Enabled = false;
            btnSqlDropTable.Enabled = false;
            btnSqlForceDrop.Enabled = false;
            AddLog($"Loading tables for [{sqlActiveDb}]...");

            new System.Threading.Thread(() =>
            {
                try
                {
                    using (SqlConnection conn = GetSqlConnection(sqlActiveDb))
                    {
                        conn.Open();
                        // Get Database status
                        string dbStatus = "ONLINE";
                        try
                        {
                            SqlCommand stCmd = new SqlCommand("SELECT state_desc FROM sys.databases WHERE name = @db", conn);
                            stCmd.Parameters.AddWithValue("@db", sqlActiveDb);
                            object stRes = stCmd.ExecuteScalar();
                            if (stRes != null) dbStatus = stRes.ToString();
                        }
                        catch { }

                        // Fetch table names
                        SqlCommand cmd = new SqlCommand(
                            "SELECT TABLE_SCHEMA + '.' + TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE' ORDER BY TABLE_SCHEMA, TABLE_NAME", conn);
                        
                        List<string> tables = new List<string>();
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                tables.Add(reader.GetString(0));
                            }
                        }

                        // liveTables is only modified here, on the UI thread. The grid is rebuilt
                        // with no status map, so every row shows "Not Checked" until a scan
                        // supplies results.
                        this.Invoke(new Action(() =>
                        {
                            liveTables.Clear();
                            liveTables.AddRange(tables);
                            UpdateLiveTablesGrid(null);
                            btnSqlScanCorruption.Enabled = liveTables.Count > 0;
                            AddLog($"Loaded {tables.Count} tables. Database status: {dbStatus}");
                            // Any state other than exactly "ONLINE", such as OFFLINE or RESTORING,
                            // is logged in red.
                            if (dbStatus != "ONLINE")
                            {
                                AddLog($"Warning: Database [{sqlActiveDb}] is in {dbStatus} state!", true);
                            }
                        }));
                    }
                }
                catch (Exception ex)
                {
                    this.Invoke(new Action(() =>
                    {
                        AddLog($"Error loading tables: {ex.Message}", true);
                    }));
                }
            })
            { IsBackground = true }.Start();
        }

        /// <summary>
        /// Rebuilds both columns and all rows from liveTables. The dbo. prefix is hidden from
        /// display, while the cell Tag keeps the full schema.table name for later operations:
        /// "dbo.Orders" shows as "Orders", but "sales.Orders" shows unchanged. statusMap is keyed
        /// by the full name. A status starting with CORRUPT is red, exactly "Healthy" is green, any
        /// other status keeps the default colour, and a null map or missing key shows "Not
        /// Checked".
        /// </summary>
        private void UpdateLiveTablesGrid(Dictionary<string, string> statusMap)
        {
            dgvLiveTables.Columns.Clear();
            dgvLiveTables.Rows.Clear();

            dgvLiveTables.Columns.Add("TableName", "Table Name");
            dgvLiveTables.Columns.Add("Status", "Status (DBCC)");

            foreach (var table in liveTables)
            {
                int rowIndex = dgvLiveTables.Rows.Add();
                string display = table;
                if (table.StartsWith("dbo."))
                {
                    display = table.Substring(4);
                }
                dgvLiveTables.Rows[rowIndex].Cells[0].Value = display;
                dgvLiveTables.Rows[rowIndex].Cells[0].Tag = table; // store schema.table

                if (statusMap != null && statusMap.ContainsKey(table))
                {
                    string stat = statusMap[table];
                    dgvLiveTables.Rows[rowIndex].Cells[1].Value = stat;
                    if (stat.StartsWith("CORRUPT"))
                    {
                        dgvLiveTables.Rows[rowIndex].DefaultCellStyle.ForeColor = Color.FromArgb(220, 53, 69);
                    }
                    else if (stat == "Healthy")
                    {
                        dgvLiveTables.Rows[rowIndex].DefaultCellStyle.ForeColor = Color.FromArgb(40, 167, 69);
                    }
                }
                else
                {
                    dgvLiveTables.Rows[rowIndex].Cells[1].Value = "Not Checked";
                }
            }

            // The drop buttons start disabled after every rebuild and are re-enabled only by the
            // selection handler. Detaching before attaching keeps a single subscription across
            // repeated rebuilds.
            btnSqlDropTable.Enabled = false;
            btnSqlForceDrop.Enabled = false;

            dgvLiveTables.SelectionChanged -= DgvLiveTables_SelectionChanged;
            dgvLiveTables.SelectionChanged += DgvLiveTables_SelectionChanged;
        }

        /// <summary>
        /// Both drop buttons are enabled whenever at least one whole row is selected and disabled
        /// otherwise.
        /// </summary>
        private void DgvLiveTables_SelectionChanged(object sender, EventArgs e)
        {
            bool hasSel = dgvLiveTables.SelectedRows.Count > 0;
            btnSqlDropTable.Enabled = hasSel;
            btnSqlForceDrop.Enabled = hasSel;
        }
    }
}
