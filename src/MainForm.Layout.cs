/*
 * Builds the main window: header, menus, collapsible log, connection sidebar and table grid.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DatabaseRecoverySuite
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Controls are docked in order, and the split is brought to the front last so it fills
        /// only the leftover space.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "Data Repair Pro — SQL Server Repair & Diagnostic Tool";
            this.Size = new Size(1280, 800);
            this.MinimumSize = new Size(960, 700);
            this.StartPosition = FormStartPosition.CenterScreen;

            Color bgLight = Color.FromArgb(240, 243, 246), bgCard = Color.White, bgHeader = Color.FromArgb(224, 230, 242);
            Color fgText = Color.FromArgb(33, 37, 41), clrAccent = Color.FromArgb(0, 120, 215), clrSuccess = Color.FromArgb(13, 110, 68), clrWarn = Color.FromArgb(150, 60, 0), clrBlueLnk = Color.FromArgb(0, 90, 158), clrGray = Color.FromArgb(200, 208, 224);

            this.BackColor = bgLight;
            this.ForeColor = fgText;
            this.Font = new Font("Segoe UI", 9F);

            Panel pnlHeader = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = bgHeader, Padding = new Padding(10, 8, 10, 8) };
            picLogo = new PictureBox { Location = new Point(10, 6), Size = new Size(60, 60), SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
            picLogo.Click += PicLogo_HiddenClick;
            pnlHeader.Controls.Add(picLogo);
            Label lblAppTitle = new Label { Text = "DATA REPAIR PRO", Location = new Point(78, 8), AutoSize = true, Font = new Font("Segoe UI", 15, FontStyle.Bold), ForeColor = clrBlueLnk };
            Label lblTagline = new Label { Text = "RESTORE  ·  RECOVER  ·  REBUILD", Location = new Point(80, 38), AutoSize = true, Font = new Font("Segoe UI", 8, FontStyle.Regular), ForeColor = Color.FromArgb(90, 110, 150) };
            pnlHeader.Controls.Add(lblAppTitle); pnlHeader.Controls.Add(lblTagline);
            lblLicenseStatus = new Label 
            { 
                Text = "🔒 Not Licensed", 
                Anchor = AnchorStyles.Top | AnchorStyles.Right, 
                Size = new Size(270, 38), 
                Location = new Point(900, 17), 
                TextAlign = ContentAlignment.MiddleRight, 
                Font = new Font("Segoe UI", 9F, FontStyle.Bold), 
                ForeColor = clrWarn, 
                Cursor = Cursors.Default, 
                BackColor = Color.Transparent 
            };
            pnlHeader.Controls.Add(lblLicenseStatus);
            pnlHeader.Resize += (s, e) => 
            {
                lblLicenseStatus.Left = pnlHeader.Width - lblLicenseStatus.Width - 15;
            };
            this.Controls.Add(pnlHeader);

            MenuStrip menuStrip = new MenuStrip { BackColor = Color.FromArgb(232, 236, 240), ForeColor = fgText, Font = new Font("Segoe UI", 9F), Padding = new Padding(4, 2, 0, 2) };

            ToolStripMenuItem mnuDatabase = new ToolStripMenuItem("🗄  Database");
            mnuDatabase.DropDownItems.AddRange(new ToolStripItem[] {
                new ToolStripMenuItem("➕ Create Database", null, (s, e) => CreateDatabase()),
                new ToolStripMenuItem("🗑 Drop Database", null, (s, e) => DropDatabase()),
                new ToolStripSeparator(),
                new ToolStripMenuItem("📎 Attach .mdf File", null, (s, e) => AttachMdfFile()),
                new ToolStripMenuItem("📤 Detach Database", null, (s, e) => DetachDatabase()),
                new ToolStripSeparator(),
                new ToolStripMenuItem("🔄 Change Recovery Model", null, (s, e) => ChangeRecoveryModel()),
                new ToolStripMenuItem("📉 Shrink Log File", null, (s, e) => ShrinkLogFile())
            });

            ToolStripMenuItem mnuRecovery = new ToolStripMenuItem("🚑  Recovery");
            mnuRecovery.DropDownItems.AddRange(new ToolStripItem[] {
                new ToolStripMenuItem("🚨 Emergency Mode Recovery (SUSPECT DB)", null, (s, e) => EmergencyRecovery()),
                new ToolStripMenuItem("👤 Fix Orphaned Users", null, (s, e) => FixOrphanedUsers()),
                new ToolStripMenuItem("💀 Kill Active Connections", null, (s, e) => KillConnections()),
                new ToolStripSeparator(),
                new ToolStripMenuItem("🗃\uFE0F Offline MDF / NDF Repair (Deep Scan)", null, (s, e) => OpenOfflineRecovery()),
                new ToolStripMenuItem("🔧 Repair Access Database (.mdb/.accdb)", null, (s, e) => RepairAccessDatabase())
            });

            ToolStripMenuItem mnuDiagnostics = new ToolStripMenuItem("🔎  Diagnostics");
            mnuDiagnostics.DropDownItems.AddRange(new ToolStripItem[] {
                new ToolStripMenuItem("📋 SQL Server Error Log", null, (s, e) => ViewErrorLog()),
                new ToolStripMenuItem("💾 Database File Sizes", null, (s, e) => ViewDatabaseFiles()),
                new ToolStripMenuItem("📊 Index Fragmentation Report", null, (s, e) => ViewIndexFragmentation()),
                new ToolStripMenuItem("💡 Missing Index Suggestions", null, (s, e) => ViewMissingIndexes()),
                new ToolStripMenuItem("⏳ Active Blocking && Long Queries", null, (s, e) => ViewActiveBlocking())
            });

            ToolStripMenuItem mnuDataTools = new ToolStripMenuItem("📊  Data Tools");
            mnuDataTools.DropDownItems.AddRange(new ToolStripItem[] {
                new ToolStripMenuItem("▶ SQL Query Runner", null, (s, e) => OpenQueryRunner()),
                new ToolStripSeparator(),
                new ToolStripMenuItem("📥 Import from CSV", null, (s, e) => ImportFromCsv()),
                new ToolStripMenuItem("📜 Generate INSERT Scripts (.sql)", null, (s, e) => GenerateInsertScripts()),
                new ToolStripMenuItem("📄 Generate CREATE TABLE Script", null, (s, e) => GenerateCreateTableScript()),
                new ToolStripMenuItem("{ } Export Table to JSON", null, (s, e) => ExportToJson()),
                new ToolStripSeparator(),
                new ToolStripMenuItem("🔍 Find && Replace in Column Data", null, (s, e) => FindReplaceInData()),
                new ToolStripMenuItem("🔁 Detect Duplicate Rows", null, (s, e) => DetectDuplicateRows()),
                new ToolStripSeparator(),
                new ToolStripMenuItem("📈 Database Advanced Analytics Suite", null, (s, e) => OpenBusinessAnalyzer())
            });

            ToolStripMenuItem mnuPrinter = new ToolStripMenuItem("🖨  Printer");
            mnuPrinter.DropDownItems.AddRange(new ToolStripItem[] {
                new ToolStripMenuItem("🔌 Auto Printer Issue Resolver (USB Auto-Install)", null, (s, e) => OpenPrinterResolver())
            });

            ToolStripMenuItem mnuHelp = new ToolStripMenuItem("❓  Help");
            mnuHelp.DropDownItems.AddRange(new ToolStripItem[] {
                new ToolStripMenuItem("📖 User Guide / Instructions", null, (s, e) => OpenUserGuide())
            });

            menuStrip.Items.AddRange(new ToolStripItem[] { mnuDatabase, mnuRecovery, mnuDiagnostics, mnuDataTools, mnuPrinter, mnuHelp });
            this.Controls.Add(menuStrip);



            // ── Log panel (docked bottom, hidden by default, toggles on click) ──
            Panel pnlLogStrip = new Panel { Dock = DockStyle.Bottom, Height = 26, BackColor = bgHeader, Cursor = Cursors.Hand };
            Label lblLogToggle = new Label { Text = "▲  DIAGNOSTIC LOG  —  click to expand", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), ForeColor = clrBlueLnk, Padding = new Padding(12, 0, 0, 0), Cursor = Cursors.Hand };
            Label lblLogArrow = new Label { Text = "▲", Dock = DockStyle.Right, Width = 30, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 9F, FontStyle.Bold), ForeColor = clrBlueLnk, Cursor = Cursors.Hand };
            pnlLogStrip.Controls.Add(lblLogToggle);
            pnlLogStrip.Controls.Add(lblLogArrow);
            this.Controls.Add(pnlLogStrip);

            Panel pnlBottom = new Panel { Dock = DockStyle.Bottom, Height = 160, BackColor = Color.White, Padding = new Padding(10, 4, 10, 6), Visible = false };
            txtLogs = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.White, ForeColor = fgText, Font = new Font("Consolas", 9.5F), ScrollBars = RichTextBoxScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle, WordWrap = false };
            pnlBottom.Controls.Add(txtLogs);
            this.Controls.Add(pnlBottom);

            EventHandler toggleLogPanel = (s, e) =>
            {
                pnlBottom.Visible = !pnlBottom.Visible;
                if (pnlBottom.Visible)
                {
                    lblLogToggle.Text = "▼  DIAGNOSTIC LOG  —  click to collapse";
                    lblLogArrow.Text = "▼";
                    txtLogs.SelectionStart = txtLogs.TextLength;
                    txtLogs.ScrollToCaret();
                }
                else
                {
                    lblLogToggle.Text = "▲  DIAGNOSTIC LOG  —  click to expand";
                    lblLogArrow.Text = "▲";
                }
            };
            pnlLogStrip.Click += toggleLogPanel;
            lblLogToggle.Click += toggleLogPanel;
            lblLogArrow.Click += toggleLogPanel;

            // ── SPLIT: left sidebar + right tables ──
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, SplitterWidth = 4, BackColor = bgLight, BorderStyle = BorderStyle.None };
            split.Panel1.BackColor = Color.FromArgb(232, 236, 240);   // sidebar: LightFog
            split.Panel2.BackColor = bgLight;
            split.Panel1.AutoScroll = false;
            split.Panel1.Padding = new Padding(0);

            int colBtnW = 146;

            // ── OUTER PANEL ──
            Panel pnlLeftOuter = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(232, 236, 240) };

            // ── LEFT SIDEBAR: connection fields (width set when the outer panel resizes) ──
            FlowLayoutPanel flpConn = new FlowLayoutPanel
            {
                Location = new Point(0, 0),
                Width = 380,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = false,
                Padding = new Padding(31, 20, 31, 12),
                BackColor = Color.FromArgb(232, 236, 240)
            };

            pnlConnFields = new Panel { Width = 1, Height = 1, Visible = false };

            // SQL Server simple connection
            Label lblSqlServer = new Label { Text = "SQL Server / Instance Name:", Size = new Size(318, 16), Margin = new Padding(0, 0, 0, 4), ForeColor = Color.FromArgb(70, 80, 95), Font = new Font("Segoe UI", 8.5F, FontStyle.Bold) };
            txtSqlServer = new TextBox { Text = ".\\SQLEXPRESS", Size = new Size(318, 22), Margin = new Padding(0, 0, 0, 8), BackColor = Color.White, ForeColor = Color.Black, BorderStyle = BorderStyle.FixedSingle };

            Label lblSqlAuth = new Label { Text = "Authentication:", Size = new Size(318, 16), Margin = new Padding(0, 0, 0, 4), ForeColor = Color.FromArgb(70, 80, 95), Font = new Font("Segoe UI", 8.5F, FontStyle.Bold) };
            cmbSqlAuth = new ComboBox { Size = new Size(318, 22), Margin = new Padding(0, 0, 0, 8), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.White, ForeColor = Color.Black };
            cmbSqlAuth.Items.AddRange(new object[] { "Windows Authentication", "SQL Server Authentication" });
            cmbSqlAuth.SelectedIndex = 0;

            lblSqlUser = new Label { Text = "Login Username:", Size = new Size(318, 16), Margin = new Padding(0, 0, 0, 4), ForeColor = Color.FromArgb(70, 80, 95), Visible = false, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold) };
            txtSqlUser = new TextBox { Text = "sa", Size = new Size(318, 22), Margin = new Padding(0, 0, 0, 8), BackColor = Color.White, ForeColor = Color.Black, BorderStyle = BorderStyle.FixedSingle, Visible = false };
            lblSqlPass = new Label { Text = "Login Password:", Size = new Size(318, 16), Margin = new Padding(0, 0, 0, 4), ForeColor = Color.FromArgb(70, 80, 95), Visible = false, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold) };
            txtSqlPass = new TextBox { Size = new Size(318, 22), Margin = new Padding(0, 0, 0, 8), BackColor = Color.White, ForeColor = Color.Black, BorderStyle = BorderStyle.FixedSingle, PasswordChar = '*', Visible = false };

            btnSqlConnect = new Button { Text = "🔌 Connect to SQL Server", Size = new Size(318, 34), Margin = new Padding(0, 0, 0, 8), FlatStyle = FlatStyle.Flat, BackColor = clrAccent, ForeColor = Color.White, Font = new Font("Segoe UI", 9.5F, FontStyle.Bold) };
            btnSqlConnect.FlatAppearance.BorderSize = 0;

            Panel separator1 = new Panel { Size = new Size(318, 1), BackColor = Color.FromArgb(200, 210, 225), Margin = new Padding(0, 0, 0, 6) };

            lblSqlDb = new Label { Text = "Select Active Database:", Size = new Size(318, 16), Margin = new Padding(0, 0, 0, 4), ForeColor = Color.FromArgb(70, 80, 95), Enabled = false, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold) };
            cmbSqlDb = new ComboBox { Size = new Size(318, 22), Margin = new Padding(0, 0, 0, 10), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.White, ForeColor = Color.Black, Enabled = false };

            grpMaintenance = new GroupBox { Text = "Database Repair && Backup", Size = new Size(318, 158), Margin = new Padding(0, 0, 0, 10), ForeColor = clrBlueLnk, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold) };
            btnExecuteMaint = new Button { Text = "🔧 Execute Database Repair", Location = new Point(10, 18), Size = new Size(296, 30), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(92, 45, 145), ForeColor = Color.White, Enabled = false, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
            btnExecuteMaint.FlatAppearance.BorderSize = 0;
            prgRepair = new ProgressBar { Location = new Point(10, 52), Size = new Size(296, 12), Minimum = 0, Maximum = 100, Value = 0, Visible = false };
            lblMaintWarn = new Label { Text = "⚠ SINGLE_USER mode — drops all connections.", Location = new Point(10, 52), Size = new Size(296, 18), ForeColor = Color.FromArgb(190, 110, 0), Font = new Font("Segoe UI", 7.5F, FontStyle.Italic), TextAlign = ContentAlignment.MiddleCenter };
            prgRepair.VisibleChanged += (s, e2) => { if (lblMaintWarn != null) lblMaintWarn.Visible = !prgRepair.Visible; };
            Panel sepBackup = new Panel { Location = new Point(10, 76), Size = new Size(296, 1), BackColor = Color.FromArgb(200, 210, 225) };
            Label lblBackupSec = new Label { Text = "BACKUP  /  RESTORE", Location = new Point(10, 80), Size = new Size(296, 14), ForeColor = Color.FromArgb(100, 130, 170), Font = new Font("Segoe UI", 7.5F, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
            btnBackupDb = new Button { Text = "💾 Backup DB", Location = new Point(10, 98), Size = new Size(colBtnW, 32), FlatStyle = FlatStyle.Flat, BackColor = clrSuccess, ForeColor = Color.White, Enabled = false, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold) };
            btnBackupDb.FlatAppearance.BorderSize = 0;
            btnRestoreDb = new Button { Text = "📂 Restore DB", Location = new Point(14 + colBtnW, 98), Size = new Size(colBtnW, 32), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(13, 71, 161), ForeColor = Color.White, Enabled = false, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold) };
            btnRestoreDb.FlatAppearance.BorderSize = 0;
            grpMaintenance.Controls.Add(btnExecuteMaint);
            grpMaintenance.Controls.Add(prgRepair);
            grpMaintenance.Controls.Add(lblMaintWarn);
            grpMaintenance.Controls.Add(sepBackup);
            grpMaintenance.Controls.Add(lblBackupSec);
            grpMaintenance.Controls.Add(btnBackupDb);
            grpMaintenance.Controls.Add(btnRestoreDb);

            // ── CONVERSION GROUP BOX ──
            grpConversion = new GroupBox { Text = "Data Conversion", Size = new Size(318, 76), Margin = new Padding(0, 0, 0, 0), ForeColor = clrBlueLnk, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold) };
            btnSqlToAccess = new Button { Text = "📤 SQL → Access (.mdb)", Location = new Point(8, 18), Size = new Size(colBtnW, 46), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(1, 87, 155), ForeColor = Color.White, Font = new Font("Segoe UI", 8F, FontStyle.Bold) };
            btnSqlToAccess.FlatAppearance.BorderSize = 0;
            btnAccessToSql = new Button { Text = "📥 Access → SQL Server", Location = new Point(12 + colBtnW, 18), Size = new Size(colBtnW, 46), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(38, 120, 75), ForeColor = Color.White, Font = new Font("Segoe UI", 8F, FontStyle.Bold) };
            btnAccessToSql.FlatAppearance.BorderSize = 0;
            grpConversion.Controls.Add(btnSqlToAccess);
            grpConversion.Controls.Add(btnAccessToSql);

            // Top spacer panel
            Panel pnlCenterSpacer = new Panel { Size = new Size(318, 100), BackColor = Color.FromArgb(232, 236, 240), Margin = new Padding(0) };
            flpConn.Controls.Add(pnlCenterSpacer);

            flpConn.Controls.Add(lblSqlServer);
            flpConn.Controls.Add(txtSqlServer);
            flpConn.Controls.Add(lblSqlAuth);
            flpConn.Controls.Add(cmbSqlAuth);
            flpConn.Controls.Add(lblSqlUser);
            flpConn.Controls.Add(txtSqlUser);
            flpConn.Controls.Add(lblSqlPass);
            flpConn.Controls.Add(txtSqlPass);
            flpConn.Controls.Add(btnSqlConnect);
            flpConn.Controls.Add(separator1);
            flpConn.Controls.Add(lblSqlDb);
            flpConn.Controls.Add(cmbSqlDb);
            flpConn.Controls.Add(grpMaintenance);
            flpConn.Controls.Add(grpConversion);

            // ── SQL Server Setup ──
            GroupBox grpSqlSetup = new GroupBox { Text = "SQL Server Setup", Size = new Size(318, 120), Margin = new Padding(0, 10, 0, 0), ForeColor = clrBlueLnk, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold) };
            _lblSqlExpressStatus = new Label { Text = "SQL Server Express:  checking...", Location = new Point(10, 20), Size = new Size(296, 18), ForeColor = Color.FromArgb(90, 90, 90), Font = new Font("Segoe UI", 8.5F) };
            _lblSsmsStatus = new Label { Text = "SSMS:                      checking...", Location = new Point(10, 40), Size = new Size(296, 18), ForeColor = Color.FromArgb(90, 90, 90), Font = new Font("Segoe UI", 8.5F) };
            var btnInstallSql = new Button { Text = "⬇  Install / Upgrade SQL Server + SSMS", Location = new Point(10, 66), Size = new Size(296, 34), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(194, 65, 12), ForeColor = Color.White, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold) };
            btnInstallSql.FlatAppearance.BorderSize = 0;
            btnInstallSql.Click += (s, e) => ShowSqlSetupDialog(true);
            ApplyHoverEffect(btnInstallSql);
            grpSqlSetup.Controls.Add(_lblSqlExpressStatus);
            grpSqlSetup.Controls.Add(_lblSsmsStatus);
            grpSqlSetup.Controls.Add(btnInstallSql);

            flpConn.Controls.Add(grpSqlSetup);

            pnlLeftOuter.Controls.Add(flpConn);
            split.Panel1.Controls.Add(pnlLeftOuter);

            // Keep the sidebar content horizontally centred
            pnlLeftOuter.Resize += (s, e) =>
            {
                int outerWidth = pnlLeftOuter.ClientSize.Width;
                flpConn.Width = outerWidth;
                int sidePad = Math.Max(8, (outerWidth - 318) / 2);
                flpConn.Padding = new Padding(sidePad, 12, sidePad, 12);
            };

            // Reset the sidebar scroll position once the form is idle after showing
            this.Shown += (s, e) =>
            {
                EventHandler idleHandler = null;
                idleHandler = (si, ei) =>
                {
                    System.Windows.Forms.Application.Idle -= idleHandler;
                    pnlLeftOuter.AutoScrollPosition = new Point(0, 0);
                };
                System.Windows.Forms.Application.Idle += idleHandler;
            };

            // ── RIGHT PANEL: tables grid ──
            Panel pnlRight = new Panel { Dock = DockStyle.Fill, Padding = new Padding(15), BackColor = bgLight };
            Label lblTablesTitle = new Label { Text = "Database Tables Diagnostics", Height = 30, Dock = DockStyle.Top, Font = new Font("Segoe UI", 11, FontStyle.Bold), ForeColor = fgText };

            Panel pnlTablesToolbar = new Panel { Height = 45, Dock = DockStyle.Bottom, BackColor = bgLight, Padding = new Padding(0, 5, 0, 8) };
            TableLayoutPanel tblrepairToolbar = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Padding = new Padding(0), Margin = new Padding(0) };
            tblrepairToolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
            tblrepairToolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 22F));
            tblrepairToolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33F));

            btnSqlScanCorruption = new Button { Text = "🔍 Scan Database for Corruption (DBCC)", Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, BackColor = bgHeader, ForeColor = clrBlueLnk, Enabled = false, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Margin = new Padding(0, 0, 8, 0) };
            btnSqlScanCorruption.FlatAppearance.BorderColor = clrBlueLnk;
            btnSqlDropTable = new Button { Text = "🗑 Drop Table", Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(220, 53, 69), ForeColor = Color.White, Enabled = false, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Margin = new Padding(0, 0, 8, 0) };
            btnSqlDropTable.FlatAppearance.BorderSize = 0;
            btnSqlForceDrop = new Button { Text = "⚡ Force Drop Table", Dock = DockStyle.Fill, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(170, 0, 0), ForeColor = Color.White, Enabled = false, Font = new Font("Segoe UI", 9F, FontStyle.Bold), Margin = new Padding(0) };
            btnSqlForceDrop.FlatAppearance.BorderSize = 0;

            tblrepairToolbar.Controls.Add(btnSqlScanCorruption, 0, 0);
            tblrepairToolbar.Controls.Add(btnSqlDropTable, 1, 0);
            tblrepairToolbar.Controls.Add(btnSqlForceDrop, 2, 0);
            pnlTablesToolbar.Controls.Add(tblrepairToolbar);

            dgvLiveTables = new DataGridView { Dock = DockStyle.Fill, BackgroundColor = bgCard, ForeColor = fgText, GridColor = clrGray, AllowUserToAddRows = false, AllowUserToDeleteRows = false, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BorderStyle = BorderStyle.FixedSingle };
            dgvLiveTables.DefaultCellStyle.BackColor = Color.White;
            dgvLiveTables.DefaultCellStyle.ForeColor = fgText;
            dgvLiveTables.DefaultCellStyle.SelectionBackColor = clrAccent;
            dgvLiveTables.DefaultCellStyle.SelectionForeColor = Color.White;
            dgvLiveTables.ColumnHeadersDefaultCellStyle.BackColor = bgHeader;
            dgvLiveTables.ColumnHeadersDefaultCellStyle.ForeColor = fgText;
            dgvLiveTables.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9, FontStyle.Bold);
            dgvLiveTables.EnableHeadersVisualStyles = false;
            dgvLiveTables.RowTemplate.Height = 26;

            // ── Build and attach Context Menu to DataGridView ──
            ContextMenuStrip tableContextMenu = new ContextMenuStrip();
            var ctxScan = new ToolStripMenuItem("🔍 Scan Table for Corruption", null, (s, e) => RunSingleTableScan());
            var ctxDrop = new ToolStripMenuItem("🗑 Drop Table (Standard)", null, BtnSqlDropTable_Click);
            var ctxForceDrop = new ToolStripMenuItem("⚡ Force Drop Table (Drop Foreign Keys)", null, BtnSqlForceDrop_Click);
            var ctxTruncate = new ToolStripMenuItem("🧹 Truncate Table (Clear Rows)", null, (s, e) => TruncateSelectedTable());
            var ctxRowCount = new ToolStripMenuItem("📋 View Row Count", null, (s, e) => ViewSelectedTableRowCount());
            var ctxColumns = new ToolStripMenuItem("ℹ\uFE0F View Column Details", null, (s, e) => ViewSelectedTableColumns());
            var ctxRename = new ToolStripMenuItem("✏\uFE0F Rename Table", null, (s, e) => RenameSelectedTable());
            var ctxExport = new ToolStripMenuItem("📤 Export Table Data to CSV", null, (s, e) => ExportTableToCsv());

            tableContextMenu.Items.AddRange(new ToolStripItem[] {
                ctxScan,
                new ToolStripSeparator(),
                ctxRowCount,
                ctxColumns,
                ctxExport,
                new ToolStripSeparator(),
                ctxRename,
                ctxTruncate,
                new ToolStripSeparator(),
                ctxDrop,
                ctxForceDrop
            });
            dgvLiveTables.ContextMenuStrip = tableContextMenu;

            pnlRight.Controls.Add(dgvLiveTables);
            pnlRight.Controls.Add(pnlTablesToolbar);
            pnlRight.Controls.Add(lblTablesTitle);
            split.Panel2.Controls.Add(pnlRight);

            this.Controls.Add(split);
            // Docked last, so the Fill split takes only the space the header, menu and log leave.
            split.BringToFront();
            split.SplitterDistance = 380;


            // ── Hover colour pairs (normal, hover) for themed action buttons ──
            btnSqlConnect.Tag = new[] { clrAccent, clrBlueLnk };                            // SkyBlue -> Royal
            btnExecuteMaint.Tag = new[] { Color.FromArgb(92, 45, 145), Color.FromArgb(70, 30, 115) };       // Purple -> Dark Purple

            btnSqlScanCorruption.Tag = new[] { bgHeader, Color.FromArgb(200, 215, 235) }; // NeutralGray
            btnSqlDropTable.Tag = new[] { Color.FromArgb(220, 53, 69), Color.FromArgb(190, 40, 55) };          // Rose
            btnSqlForceDrop.Tag = new[] { Color.FromArgb(170, 0, 0), Color.FromArgb(130, 0, 0) };              // BurgundyRed

            btnBackupDb.Tag = new[] { clrSuccess, Color.FromArgb(10, 85, 52) };              // Pure Forest Green
            btnRestoreDb.Tag = new[] { Color.FromArgb(13, 71, 161), Color.FromArgb(10, 55, 130) };           // Deep Indigo
            btnSqlToAccess.Tag = new[] { Color.FromArgb(1, 87, 155), Color.FromArgb(1, 65, 120) };            // Midnight Sky Blue
            btnAccessToSql.Tag = new[] { Color.FromArgb(38, 120, 75), Color.FromArgb(28, 95, 58) };           // Leaf Green
            


            // Apply universal customized hover to all themed action buttons
            ApplyHoverEffect(btnSqlConnect);
            ApplyHoverEffect(btnExecuteMaint);
            ApplyHoverEffect(btnSqlScanCorruption);
            ApplyHoverEffect(btnSqlDropTable);
            ApplyHoverEffect(btnSqlForceDrop);
            ApplyHoverEffect(btnBackupDb);
            ApplyHoverEffect(btnRestoreDb);
            ApplyHoverEffect(btnSqlToAccess);
            ApplyHoverEffect(btnAccessToSql);
            
                        
            // Hook interactive events

            cmbSqlAuth.SelectedIndexChanged += CmbSqlAuth_SelectedIndexChanged;
            btnSqlConnect.Click += BtnSqlConnect_Click;
            cmbSqlDb.SelectedIndexChanged += CmbSqlDb_SelectedIndexChanged;
            btnSqlScanCorruption.Click += BtnSqlScanCorruption_Click;
            btnSqlDropTable.Click += BtnSqlDropTable_Click;
            btnSqlForceDrop.Click += BtnSqlForceDrop_Click;
            btnExecuteMaint.Click += BtnExecuteMaint_Click;
            btnBackupDb.Click += BtnBackupDb_Click;
            btnRestoreDb.Click += BtnRestoreDb_Click;
            btnSqlToAccess.Click += BtnSqlToAccess_Click;
            btnAccessToSql.Click += BtnAccessToSql_Click;
        }
    }
}
