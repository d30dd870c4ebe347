/*
 * Main window of a database repair tool. It holds the connection settings, license flag and the
 * SQL Server setup status labels. The constructor builds the controls, loads the logo and icon,
 * writes start-up hints to the log and loads the license. Once the window is first shown, it
 * starts a background check of SQL Server Express and SSMS and asks the user to install or upgrade
 * them. The install dialog only opens through the ShowFreeAdAndProceed callback, and a successful
 * run pre-fills the connection fields.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using System.Management;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace DatabaseRecoverySuite
{
    public partial class MainForm : Form
    {
        // UI Elements
        private PictureBox picLogo;
        private TextBox txtSqlServer;
        private ComboBox cmbSqlAuth;
        private Label lblSqlUser;
        private TextBox txtSqlUser;
        private Label lblSqlPass;
        private TextBox txtSqlPass;
        private Button btnSqlConnect;
        private Label lblSqlDb;
        private ComboBox cmbSqlDb;
        private DataGridView dgvLiveTables;
        private Button btnSqlScanCorruption;
        private Button btnSqlDropTable;
        private Button btnSqlForceDrop;
        private ProgressBar prgRepair;
        private Label lblMaintWarn;
        private Button btnExecuteMaint;
        private Button btnBackupDb;
        private Button btnRestoreDb;
        private GroupBox grpMaintenance;
        private GroupBox grpConversion;
        private Button btnSqlToAccess;
        private Button btnAccessToSql;
        private RichTextBox txtLogs;

        // License
        private bool isDatabaseLicensed = false;
        private const long LICENSE_DAYS = 30;
        private Label lblLicenseStatus;

        // SQL Server Setup Status
        private Label _lblSqlExpressStatus;
        private Label _lblSsmsStatus;

        // DB-dependent panels
        private Panel pnlConnFields;
        private Panel pnlDbSection_;
        private Panel pnlRepairSection_;
        private Panel pnlConvSection_;

        // Logo click detection
        private int _logoClickCount = 0;
        private long _logoClickFirst = 0;

        // Admin bypass key
        private const string ADMIN_BYPASS_KEY = "ADMIN_BYPASS_KEY_PLACEHOLDER";

        // Data & State
        private string sqlServerName = ".\\SQLEXPRESS";
        private string sqlAuth = "Windows Authentication";
        private string sqlUser = "sa";
        private string sqlPass = "";
        private string sqlActiveDb = "";
        private List<string> liveTables = new List<string>();

        public MainForm()
        {
            // The controls must exist before LoadAssets, the log calls and the setup handlers
            // touch them.
            InitializeComponent();
            LoadAssets();
            AddLog("Data Repair Pro initialized.", false);
            AddLog("HOW TO REPAIR: 1) Enter SQL Server Name  2) Click 'Connect to SQL Server'  3) Select Database", false);
            LoadLicense();
            // Shown fires after the window is first displayed, so the prompts appear over a
            // visible form. By then its handle exists, which RefreshSetupStatus needs before it
            // can Invoke.
            this.Shown += MainForm_Shown;
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            // Step 1: background status update (fast WMI/registry checks)
            ThreadPool.QueueUserWorkItem(_ => RefreshSetupStatus());

            // Step 2: offer setup dialog on startup
            if (!SqlServerDetector.IsSqlExpressInstalled())
            {
                // Detection runs here on the UI thread, separately from the background check
                // queued above, so the two results are not shared.
                var install = MessageBox.Show(
                    "SQL Server Express was not found on this machine.\n\n" +
                    "Would you like to install SQL Server Express 2025 and SSMS automatically?\n\n" +
                    "This may take 15–20 minutes depending on your internet speed.",
                    "SQL Server Not Found — Install?",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                // Only Yes opens the dialog. No leaves the form unchanged.
                if (install == DialogResult.Yes)
                    ShowSqlSetupDialog(upgradeMode: false);
            }
            else
            {
                // SQL Express already exists — offer upgrade + auto-fill credentials
                AutoFillSqlExpressCredentials();

                // Credentials are filled before this prompt, so they stay in place even if the
                // upgrade is declined.
                var upgrade = MessageBox.Show(
                    "SQL Server Express is already installed on this machine.\n\n" +
                    "Would you like to upgrade or reinstall SQL Server Express and SSMS?\n\n" +
                    "Click No to skip and continue using the existing installation.",
                    "SQL Server Found — Upgrade?",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                if (upgrade == DialogResult.Yes)
                    ShowSqlSetupDialog(upgradeMode: true);
            }
        }

        private void ShowSqlSetupDialog(bool upgradeMode)
        {
            // The dialog runs inside a callback, so whether and when it opens depends on
            // ShowFreeAdAndProceed. The string names the action being unlocked.
            ShowFreeAdAndProceed(() =>
            {
                // The using block disposes the modal dialog once it closes. Passing this as owner
                // keeps the form blocked meanwhile.
                using (var dlg = new SqlServerInstallDialog(upgradeMode))
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        // Fields are refilled only after an OK result. A cancelled or failed setup
                        // leaves them as they were.
                        AutoFillSqlExpressCredentials();
                        if (dlg.SsmsRestartRequired)
                            MessageBox.Show(
                                "SSMS installed successfully.\nA system restart is recommended.",
                                "Restart Recommended", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                // This sits outside the using block, so the status labels refresh after the dialog
                // whatever its result.
                ThreadPool.QueueUserWorkItem(_ => RefreshSetupStatus());
            }, "Install / Upgrade SQL Server + SSMS");
        }

        private void AutoFillSqlExpressCredentials()
        {
            // Whatever the user had typed is overwritten. SelectedIndex 1 needs the combo box to
            // hold at least two items, or setting it throws.
            txtSqlServer.Text = ".\\SQLEXPRESS";
            cmbSqlAuth.SelectedIndex = 1; // Custom Login
            txtSqlUser.Text = "sa";
            // AppSettings returns null when the key is missing. Assigning null to a TextBox's Text
            // leaves it empty rather than throwing.
            txtSqlPass.Text = System.Configuration.ConfigurationManager.AppSettings["SaPassword"];
            AddLog("SQL Server Express detected — credentials pre-filled. Click 'Connect to SQL Server' to connect.", false);
        }

        private void RefreshSetupStatus()
        {
            // Both checks run on the worker thread so the UI stays responsive. The results are
            // captured as locals before being marshalled.
            bool sqlOk  = SqlServerDetector.IsSqlExpressInstalled();
            bool ssmsOk = SqlServerDetector.IsSsmsInstalled();
            // Runs on a thread-pool thread, so the labels are updated through Invoke on the UI
            // thread. Invoke throws if the window handle does not exist yet, and it blocks this
            // worker until the UI thread has applied the text. If the window closed meanwhile,
            // Invoke throws and the update is dropped.
            if (this.IsHandleCreated)
                try { this.Invoke(new Action(() =>
                {
                    // The padding spaces line this text up with the SSMS label below. Colour
                    // depends only on the bool.
                    _lblSqlExpressStatus.Text = "SQL Server Express:  " + (sqlOk  ? "✓ Installed" : "✗ Not installed");
                    _lblSqlExpressStatus.ForeColor = sqlOk  ? Color.FromArgb(0x10, 0x7C, 0x41) : Color.FromArgb(0xB4, 0x00, 0x00);
                    _lblSsmsStatus.Text = "SSMS:                      " + (ssmsOk ? "✓ Installed" : "✗ Not installed");
                    _lblSsmsStatus.ForeColor = ssmsOk ? Color.FromArgb(0x10, 0x7C, 0x41) : Color.FromArgb(0xB4, 0x00, 0x00);
                })); } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// The logo and icon are optional files in the application folder. A missing file is
        /// skipped, and any load error is swallowed, keeping the designer defaults.
        /// </summary>
        private void LoadAssets()
        {
            try
            {
                string appFolder   = AppDomain.CurrentDomain.BaseDirectory;
                string logoPath    = Path.Combine(appFolder, "logo.png");
                string iconPath    = Path.Combine(appFolder, "app.ico");

                // picLogo is null-checked in case the designer did not create it. The icon has no
                // such guard because it is set on the form itself.
                if (File.Exists(logoPath) && picLogo != null)
                    picLogo.Image = Image.FromFile(logoPath);
                if (File.Exists(iconPath))
                    this.Icon = new Icon(iconPath);
            }
            catch { }
        }
    }
}
