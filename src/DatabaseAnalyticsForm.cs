/*
 * Runs an external analytics engine against one chosen database, then turns this same window into
 * a viewer for the dashboard the engine produced. The constructor builds a small status layout and
 * hooks Load to RunAnalysisAsync. On a worker thread, that method writes a connection config
 * beside the assembly and runs the engine twice, first with "analyze" and then with "html". It
 * returns either the generated HTML path or a string that begins with "ERROR". Back on the UI
 * thread, the result either fills the status labels or goes to ShowDashboardInline, which places a
 * WebView2 over the form and opens the default browser if that fails.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DatabaseRecoverySuite
{
    // ── Standalone Analytics Form ────────────────────────────────────────────
    // Opens once, runs the engine, then switches INTO dashboard mode
    // by replacing its own content — no second window ever opens
    public class DatabaseAnalyticsForm : Form
    {
        private Label _lblStatus;
        private Label _lblSub;
        private ProgressBar _progressBar;
        /// <summary>
        /// Created only when the analysis succeeds, so it stays null on every error path.
        /// </summary>
        private WebView2 _web;
        /// <summary>
        /// Connection values captured once in the constructor. The worker reads them to build the
        /// engine config, and _activeDb also names the window in both its modes.
        /// </summary>
        private string _server, _user, _pass, _activeDb;

        public DatabaseAnalyticsForm(string server, string user, string pass, string db)
        {
            _server   = server;
            _user     = user;
            _pass     = pass;
            _activeDb = db;

            Text            = "Database Analytics Engine - " + db;
            Size            = new Size(600, 300);
            StartPosition   = FormStartPosition.CenterParent;
            BackColor       = Color.FromArgb(9, 11, 19);

            _lblStatus = new Label {
                Text = "⏳  Running Analytics...",
                Font = new Font("Segoe UI", 16f, FontStyle.Bold),
                ForeColor = Color.White, AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top, Height = 60
            };
            _lblSub = new Label {
                Text = "Connecting to database...",
                Font = new Font("Segoe UI", 9f),
                ForeColor = Color.FromArgb(156,163,175), AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top, Height = 80
            };
            _progressBar = new ProgressBar {
                Style = ProgressBarStyle.Marquee,
                Dock = DockStyle.Top, Height = 8,
                MarqueeAnimationSpeed = 30
            };
            // Top-docked controls are laid out from the last-added to the first-added. So the
            // reversed array order shows the status headline at the very top, the detail label
            // under it, and the progress bar beneath both.
            Controls.AddRange(new Control[] { _progressBar, _lblSub, _lblStatus });

            // Starting on Load rather than in the constructor lets the status layout paint first.
            // The handler gives control back at the first await, so the window stays responsive
            // while the engine runs.
            Load += async (s, e) => await RunAnalysisAsync();
        }

        private async Task RunAnalysisAsync()
        {
            _lblSub.Text = $"Selected Database: {_activeDb}\nServer: {_server}\n\nQuerying all 21 modules...";

            // File and process work runs on a pool thread so the marquee keeps animating. The
            // continuation after the await resumes on the UI thread, which is what allows the
            // label updates below.
            string result = await Task.Run(() =>
            {
                try
                {
                    // All files the engine reads or writes sit in the folder of the running
                    // assembly. The same folder is passed as the engine's working directory below.
                    string dir    = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    string config = Path.Combine(dir, "db_config.json");
                    string html   = Path.Combine(dir, "restaurant_dashboard.html");
                    string json   = Path.Combine(dir, "bi_results.json");
                    string exe    = Path.Combine(dir, "DataRepairProEngine.exe");

                    // Success is judged later only by whether these files exist. Deleting
                    // leftovers from an earlier run first keeps an old dashboard from being
                    // reported as a new success.
                    if (File.Exists(json)) File.Delete(json);
                    if (File.Exists(html)) File.Delete(html);

                    // Normalize server name for local SQL Server instances
                    string normalizedServer = _server;
                    // A bare local alias becomes the machine name. For example, "." or "LOCALHOST"
                    // both become the value of Environment.MachineName.
                    if (normalizedServer == "." || 
                        string.Equals(normalizedServer, "localhost", StringComparison.OrdinalIgnoreCase) || 
                        string.Equals(normalizedServer, "(local)", StringComparison.OrdinalIgnoreCase))
                    {
                        normalizedServer = Environment.MachineName;
                    }
                    // Substring(1) drops only the dot and keeps the separator. For example,
                    // ".\SQLEXPRESS" becomes the machine name followed by "\SQLEXPRESS".
                    if (normalizedServer.StartsWith(@".\") || normalizedServer.StartsWith("./"))
                    {
                        normalizedServer = Environment.MachineName + normalizedServer.Substring(1);
                    }
                    // "localhost" is nine characters long, so Substring(9) keeps the separator and
                    // the instance name. For example, "localhost\SQLEXPRESS" becomes the machine
                    // name followed by "\SQLEXPRESS".
                    if (normalizedServer.ToLower().StartsWith(@"localhost\") || normalizedServer.ToLower().StartsWith("localhost/"))
                    {
                        normalizedServer = Environment.MachineName + normalizedServer.Substring(9);
                    }

                    // Backslashes are doubled before quotes are escaped, so a quote's added
                    // backslash is not doubled again. For example, MYPC\SQLEXPRESS is written into
                    // the JSON as MYPC\\SQLEXPRESS, and null is written as an empty string.
                    Func<string, string> jsonEscape = (s) => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
                    string cfg = $@"{{""server"": ""{jsonEscape(normalizedServer)}"", ""database"": ""{jsonEscape(_activeDb)}"", ""user"": ""{jsonEscape(_user)}"", ""password"": ""{jsonEscape(_pass)}"", ""label"": ""{jsonEscape(_activeDb)}""}}";
                    // Overwrites any config left over from an earlier run.
                    File.WriteAllText(config, cfg);

                    // The config holds the password, so it is deleted as soon as the engine has
                    // read it, and at once when the engine is missing.
                    if (!File.Exists(exe))
                    {
                        File.Delete(config);
                        return "ERROR: DataRepairProEngine.exe not found at:\n" + exe + "\n\nPlease rebuild the project so the engine is copied to the output directory.";
                    }

                    // Step 1: Run analysis → writes bi_results.json
                    var psi1 = new ProcessStartInfo {
                        FileName = exe, Arguments = "analyze",
                        WorkingDirectory = dir, CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true, RedirectStandardError = true
                    };
                    var p1 = Process.Start(psi1);
                    // Both pipes are drained at the same time, before WaitForExit. If either
                    // pipe's buffer filled while nobody was reading it, the child process would
                    // block on its write and WaitForExit would never return.
                    var outTask1 = p1.StandardOutput.ReadToEndAsync();
                    var errTask1 = p1.StandardError.ReadToEndAsync();
                    p1.WaitForExit();
                    File.Delete(config);
                    string output1 = outTask1.Result;
                    string error1  = errTask1.Result;
                    p1.Dispose();

                    // The exit code is not checked. The missing results file is the only failure
                    // signal, and the captured stdout and stderr are passed on so the user sees
                    // why.
                    if (!File.Exists(json))
                        return "ERROR: Analysis failed. Engine output:\n" + output1 + "\n" + error1;

                    // Step 2: Run html mode → builds the dashboard HTML
                    var psi2 = new ProcessStartInfo {
                        FileName = exe, Arguments = "html",
                        WorkingDirectory = dir, CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardOutput = true, RedirectStandardError = true
                    };
                    // The second run starts only after the results JSON exists, and it has the
                    // same working directory and hidden window.
                    var p2 = Process.Start(psi2);
                    var outTask2 = p2.StandardOutput.ReadToEndAsync();
                    var errTask2 = p2.StandardError.ReadToEndAsync();
                    p2.WaitForExit();
                    string output2 = outTask2.Result;
                    string error2  = errTask2.Result;
                    p2.Dispose();

                    // As with step 1, the presence of the HTML file is what decides success.
                    if (!System.IO.File.Exists(html))
                        return "ERROR: HTML build failed. Engine output:\n" + output2 + "\n" + error2;

                    // The success value is an absolute file path, so the caller tells it apart
                    // from the error strings only by the "ERROR" prefix.
                    return html; // success — return HTML path
                }
                catch (Exception ex)
                {
                    // Any exception, including one from a failed Process.Start or a file access,
                    // becomes an error string. This way the UI handles every failure through one
                    // branch.
                    return "ERROR: " + ex.Message + "\n" + ex.StackTrace;
                }
            });

            if (result.StartsWith("ERROR"))
            {
                _lblStatus.Text      = "❌  Analysis Failed";
                _lblStatus.ForeColor = Color.FromArgb(239, 68, 68);
                _progressBar.Visible = false;
                // Long engine output is cut so the label stays readable. A 450-character message
                // shows its first 300 characters plus "...".
                _lblSub.Text         = result.Length > 300 ? result.Substring(0, 300) + "..." : result;
                _lblSub.ForeColor    = Color.FromArgb(239, 68, 68);
                // The label is made taller so that multi-line error text, such as a stack trace
                // start, has room.
                _lblSub.Height       = 120;
            }
            else
            {
                _lblStatus.Text      = "✅  Dashboard Ready!";
                _lblStatus.ForeColor = Color.FromArgb(34, 197, 94);
                _progressBar.Visible = false;
                _lblSub.Text         = "Rendering 21-module dashboard...";
                
                // Show dashboard inside this same form — no new window
                await ShowDashboardInline(result);
            }
        }

        // Replace this form's content with the WebView2 dashboard
        // Same form, same window, switches mode
        private async Task ShowDashboardInline(string htmlPath)
        {
            // Any failure while creating or loading the WebView2 falls through to the browser
            // fallback below.
            try
            {
                // Transform this window into the dashboard window
                Text            = "Analytics Dashboard - " + _activeDb;
                // The window grows from the small status size to full screen before the viewer is
                // added.
                WindowState     = FormWindowState.Maximized;

                // Create WebView2 covering the entire form
                _web = new WebView2 { Dock = DockStyle.Fill };
                Controls.Add(_web);
                // BringToFront puts the viewer first in the z-order, so it is docked after the
                // top-docked labels and fills the space they leave. Once they are hidden below, it
                // covers the whole client area.
                _web.BringToFront();

                // Gives WebView2 a per-user folder under LocalAppData for its profile data,
                // instead of its default location beside the executable. CreateDirectory does
                // nothing if the folder already exists.
                string userData = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DataRepairPro", "WebView2");
                Directory.CreateDirectory(userData);

                // A null browser folder means the installed WebView2 runtime is used.
                // Initialization must finish before Source is set.
                var wvEnv = await CoreWebView2Environment.CreateAsync(null, userData, null);
                await _web.EnsureCoreWebView2Async(wvEnv);
                _web.Source = new Uri(htmlPath);

                // Hide status labels — dashboard is showing now
                _progressBar.Visible = false;
                // The labels are hidden only after loading has started, so if initialization
                // throws, they are still there to show the fallback message.
                _lblStatus.Visible   = false;
                _lblSub.Visible      = false;
            }
            catch (Exception wvEx)
            {
                // WebView2 failed — fall back to browser
                _lblStatus.Text  = "⚠️  Inline view unavailable — opening in browser";
                // The exception text replaces the "Rendering" message, so the user sees why the
                // inline view failed.
                _lblSub.Text     = wvEx.Message;
                _lblSub.Visible  = true;
                // Shell execution opens the HTML file with whatever program is associated with it.
                // Any error here is ignored, and the warning text stays on screen.
                try { Process.Start(new ProcessStartInfo { FileName = htmlPath, UseShellExecute = true }); } catch { }
            }
        }
    }
}
