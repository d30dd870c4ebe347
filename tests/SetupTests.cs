/*
 * Runs the SQL Server and SSMS setup dialog end to end. It uses setup programs copied into
 * Driver.Downloads and the registry keys that record what is installed. The static constructor
 * writes SetupStandIn.exe there as SsmsSetup.exe once for the class, while Serve writes the SQL
 * Express setup separately for each test. Unregister deletes the keys so that the dialog sees a
 * first install. Each test opens the dialog through ShowSqlSetupDialog with a flag, waits for its
 * Done button, and reads its labels.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace DataRepairPro.Tests
{
    /// <summary>Install / Upgrade SQL Server + SSMS against the download host and setup stand-ins.</summary>
    public class SetupTests
    {
        private static readonly string Folder = Driver.Downloads;
        /// <summary>
        /// Read once from the test output folder; the same bytes serve as both setup programs.
        /// </summary>
        private static readonly byte[] SetupProgram = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SetupStandIn.exe"));

        static SetupTests() { File.WriteAllBytes(Path.Combine(Folder, "SsmsSetup.exe"), SetupProgram); }

        private static void Serve(byte[] sqlSetup) { File.WriteAllBytes(Path.Combine(Folder, "SqlExpressSetup.exe"), sqlSetup); }

        /// <summary>
        /// The false argument means a key that is already absent is not an error.
        /// </summary>
        private static void Unregister()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Microsoft SQL Server", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\SSMS", false);
        }

        /// <summary>
        /// Matched by type name, since the dialog type is never referenced here.
        /// </summary>
        private static Form Dialog() { return Driver.WaitForm(f => f.GetType().Name == "SqlServerInstallDialog", "setup dialog"); }

        private static string Labels(Form f) { return Driver.OnUi(() => string.Join("\n", Driver.All(f).OfType<Label>().Select(l => l.Text))); }

        private static void WaitDone(Form f)
        {
            // Installs are slow, so this waits 90000 instead of WaitUntil's default.
            Driver.WaitUntil(() => Driver.All(f).OfType<Button>().Any(b => b.Text == "Done" && b.Visible), "Done button", 90000);
        }

        [Fact]
        public void FirstInstallDownloadsAndInstallsBoth()
        {
            Unregister();
            Serve(SetupProgram);
            using (var d = new Driver())
            {
                d.License();
                d.Call("ShowSqlSetupDialog", false);
                var dlg = Dialog();
                WaitDone(dlg);
                string text = Labels(dlg);
                Assert.Contains("✓ Installed and configured", text);
                Assert.Contains("✓ SSMS installed successfully.", text);
                Driver.Click(dlg, "Done");
                // The main window's status labels update only after Done is clicked, so they are
                // polled.
                Driver.WaitUntil(() => Driver.Get<Label>(d.Form, "_lblSsmsStatus").Text.Contains("✓ Installed")
                    && Driver.Get<Label>(d.Form, "_lblSqlExpressStatus").Text.Contains("✓ Installed"), "setup status");
                // After a first install, the user box is filled with sa.
                Assert.Equal("sa", Driver.Get<TextBox>(d.Form, "txtSqlUser").Text);
            }
        }

        [Fact]
        public void UpgradeVerifiesSaAndOffersSsmsReinstallOrSkip()
        {
            Serve(SetupProgram);
            // Both setups are run in-process first, with install arguments, so that both are
            // registered as installed before the dialog opens in upgrade mode.
            SetupStandIn.Setup.Main(new[] { "/IACCEPTSQLSERVERLICENSETERMS", "/ACTION=Install" });
            SetupStandIn.Setup.Main(new[] { "/install", "/quiet" });
            using (var d = new Driver())
            {
                d.License();
                d.Call("ShowSqlSetupDialog", true);
                var dlg = Dialog();
                // In upgrade mode the dialog checks the SA login and then offers to reinstall or
                // skip SSMS.
                Driver.WaitUntil(() => Driver.All(dlg).OfType<Button>().Any(b => b.Text == "Reinstall SSMS" && b.Visible), "Reinstall SSMS", 60000);
                Assert.Contains("SA login verified", Labels(dlg));
                Driver.Click(dlg, "Skip SSMS");
                WaitDone(dlg);
                Assert.Contains("✓ SSMS already installed — skipped.", Labels(dlg));
                Driver.Click(dlg, "Done");
            }
        }

        [Fact]
        public void FailedSqlServerSetupShowsTheInstallationError()
        {
            Unregister();
            // a setup cut short in download: the runtime refuses it and it exits non-zero
            Serve(SetupProgram.Take(1024).ToArray());
            using (var d = new Driver())
            {
                d.License();
                d.Call("ShowSqlSetupDialog", false);
                var dlg = Dialog();
                // The error box comes before the dialog finishes, so it is answered first.
                Driver.Answer("SQL Server Express installation failed.");
                WaitDone(dlg);
                Assert.Contains("Setup failed.", Labels(dlg));
                Driver.Click(dlg, "Done");
            }
        }
    }
}
