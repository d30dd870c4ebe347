/*
 * Tests the analytics dashboard end to end. A licensed, connected main window opens it, the
 * separate engine executable writes bi_results.json next to the application, and the form shows
 * the figures the engine found. Another test runs the engine process directly with bad input and
 * checks each refusal. The last test drives the free-feature ad dialog for an unlicensed user
 * through its countdown to the feature it guards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DatabaseRecoverySuite;
using Xunit;

namespace DataRepairPro.Tests
{
    /// <summary>The analytics suite with its engine, and the free-feature ad, on the WebView2 stand-in.</summary>
    public class AnalyticsTests
    {
        /// <summary>
        /// The engine and its result files sit beside the application assembly, so the JSON and
        /// config files are looked up here rather than in the temporary home.
        /// </summary>
        private static readonly string AppDir = Path.GetDirectoryName(typeof(MainForm).Assembly.Location);

        /// <summary>
        /// Joins the Text of every TextBox and Label under the control, nested ones included, one
        /// per line. It runs on the UI thread because those controls belong to it, and tests then
        /// match substrings of the result.
        /// </summary>
        private static string Shown(Control c) { return Driver.OnUi(() => string.Join("\n", Driver.All(c).Where(x => x is TextBox || x is Label).Select(x => x.Text))); }

        [Fact]
        public void AnalyticsSuiteShowsTheDashboardWithTheTablesFigures()
        {
            string db = Driver.NewDatabase(@"CREATE TABLE Dishes ([Id] INT IDENTITY(1,1) PRIMARY KEY, [Name] NVARCHAR(40), [Price] DECIMAL(8,2));
INSERT INTO Dishes ([Name], [Price]) VALUES (N'Dosa', 80), (N'Idli', 40), (N'Dosa', 90);
CREATE TABLE Tables ([No] INT);
INSERT INTO Tables ([No]) VALUES (1);");
            using (var d = new Driver())
            {
                d.License();
                d.Connect(db);
                d.Call("OpenBusinessAnalyzer");
                var w = Driver.WaitFor<DatabaseAnalyticsForm>();
                // The test waits for the title to name the database before reading the page; 60
                // seconds leaves room for the engine process to run.
                Driver.WaitUntil(() => w.Text == "Analytics Dashboard - " + db, "dashboard", 60000);
                string page = Shown(w);
                // Worked figures: Dishes has 3 rows and Tables has 1, giving 2 tables and 4 rows.
                // Dosa occurs twice and Idli once, and prices 80, 40 and 90 give min 40, max 90
                // and average 210 / 3 = 70.
                Assert.Contains("Tables: 2 · Total rows: 4", page);
                Assert.Contains("dbo.Dishes 3", page);
                Assert.Contains("top: Dosa (2), Idli (1)", page);
                Assert.Contains("Price decimal 0 3 min 40 · max 90 · avg 70", page);
                Assert.Contains("\"tablesByRows\":[{\"table\":\"dbo.Dishes\",\"rows\":3},{\"table\":\"dbo.Tables\",\"rows\":1}]", File.ReadAllText(Path.Combine(AppDir, "bi_results.json")));
                Assert.False(File.Exists(Path.Combine(AppDir, "db_config.json")), "the config with the password is deleted");
            }
        }

        [Fact]
        public void EngineFailureShowsAnalysisFailedWithItsReason()
        {
            string db = Driver.NewDatabase();
            using (var d = new Driver())
            {
                d.License();
                d.Connect(db);
                // Dropping the database after connecting leaves the window pointing at a database
                // that no longer exists, so the engine cannot open it. SINGLE_USER WITH ROLLBACK
                // IMMEDIATE ends other sessions first, because DROP DATABASE fails while any are
                // open.
                Driver.Exec("master", $"ALTER DATABASE [{db}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE [{db}]");
                d.Call("OpenBusinessAnalyzer");
                var w = Driver.WaitFor<DatabaseAnalyticsForm>();
                Driver.WaitUntil(() => Shown(w).Contains("Analysis Failed"), "failure", 60000);
                Assert.Contains($"Cannot open database \"{db}\"", Shown(w));
            }
        }

        [Fact]
        public void EngineRefusesUnknownCommandsAndMissingInputs()
        {
            // Each run gets a fresh, empty working folder, so the final check that it is still
            // empty shows that none of the three refused commands wrote a file.
            string dir = Directory.CreateDirectory(Path.Combine(Driver.Home, "engine-" + Guid.NewGuid().ToString("N"))).FullName;
            Func<string, Tuple<int, string>> run = arg =>
            {
                // Only standard error is redirected, and it is read to the end before WaitForExit
                // so a full pipe cannot stall the child.
                var p = Process.Start(new ProcessStartInfo(Path.Combine(AppDir, "DataRepairProEngine.exe"), arg) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true });
                string err = p.StandardError.ReadToEnd();
                p.WaitForExit();
                return Tuple.Create(p.ExitCode, err);
            };
            // An unknown verb gets exit code 1 and exactly the usage line. The two known verbs
            // fail on their missing input: analyze needs db_config.json and html needs
            // bi_results.json in the working folder.
            Assert.Equal(Tuple.Create(1, "Usage: DataRepairProEngine analyze|html\n"), run("report"));
            Assert.Contains("db_config.json not found", run("analyze").Item2);
            Assert.Contains("bi_results.json not found", run("html").Item2);
            Assert.Empty(Directory.GetFiles(dir));
        }

        [Fact]
        public void FreeFeatureShowsTheAdPageAndRunsAfterTheCountdown()
        {
            // With no licence file the handler takes the ad-supported route for the free feature.
            File.Delete(Driver.LicenseFile);
            using (var d = new Driver())
            {
                d.Call("ShowSqlSetupDialog", true);
                var ad = Driver.WaitForm(f => f.Text == "✅ Free Feature — Install / Upgrade SQL Server + SSMS", "ad dialog");
                Driver.WaitUntil(() => Shown(ad).Contains("stands in for the ad network's page"), "ad page");
                // Until the countdown ends, the single skip/continue button is disabled.
                Assert.False(Driver.OnUi(() => Driver.All(ad).OfType<Button>().Single(b => b.Text.Contains("Skip in") || b.Text.Contains("Continue")).Enabled));
                // The test allows up to 15 seconds for the countdown to finish and relabel the
                // button as enabled.
                Driver.WaitUntil(() => Driver.All(ad).OfType<Button>().Any(b => b.Text == "▶  Continue Free" && b.Enabled), "countdown", 15000);
                Driver.Click(ad, "Continue Free");
                Driver.WaitForm(f => f.GetType().Name == "SqlServerInstallDialog", "the feature");
            }
        }
    }
}
