/*
 * Shows a fixed HTML user guide in a window filled by a WebBrowser control. The constructor sets
 * up the window, docks the browser across the whole client area, and builds the page as one
 * verbatim string. It then attaches a Navigating handler before loading that string, so the page's
 * table-of-contents links scroll within the loaded document instead of navigating away from it.
 * The form has no other state or methods, and every guide change is an edit to the HTML string.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DatabaseRecoverySuite
{
    /// <summary>
    /// Holds no fields of its own. The browser control exists only as a local in the constructor
    /// and is kept alive by the form's Controls collection.
    /// </summary>
    public class UserGuideForm : Form
    {
        /// <summary>
        /// Each new instance rebuilds the whole page from the string. Nothing is cached between
        /// openings of the guide.
        /// </summary>
        public UserGuideForm()
        {
            Text             = "Data Repair Pro — Comprehensive User Guide";
            Size             = new Size(850, 700);
            // CenterParent takes effect when the form is shown with an owner, for example through
            // ShowDialog from the main window.
            StartPosition    = FormStartPosition.CenterParent;
            // With the icon hidden, the title bar shows only the guide's title text.
            ShowIcon         = false;

            // Fill docking makes the browser take the whole client area, so the 850 by 700 size
            // above is what sets the visible page width. The context menu is turned off, so
            // right-clicking the page offers no browser commands such as view source or refresh.
            var browser = new WebBrowser { Dock = DockStyle.Fill, IsWebBrowserContextMenuEnabled = false };
            Controls.Add(browser);

            // The page is one verbatim string, and every HTML attribute uses single quotes, so the
            // string needs no doubled double quotes. The meta charset tag lets emoji and symbols
            // in the text render, and ampersands and quote marks are written as HTML entities. The
            // style block defines the classes the body uses for use-case notes, step boxes, tips
            // and the final alert. Each of the ten section headings carries an id from s1 to s10,
            // and the table-of-contents links point at exactly those ids. Renaming one side alone
            // breaks that jump.
            string html = @"
<!DOCTYPE html>
<html>
<head>
<meta charset='utf-8'>
<style>
    * { box-sizing: border-box; }
    body { font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif; line-height: 1.65; color: #222; margin: 0; padding: 0; background: #f0f4f8; }
    .container { max-width: 820px; margin: 24px auto; background: #fff; padding: 32px 36px; border-radius: 10px; box-shadow: 0 4px 18px rgba(0,0,0,.1); }
    h1 { color: #0a3d7a; border-bottom: 3px solid #0078d7; padding-bottom: 12px; margin-top: 0; font-size: 1.45rem; }
    .version-row { display:flex; gap:10px; align-items:center; margin-bottom: 24px; flex-wrap:wrap; }
    .badge { font-size:.72rem; font-weight:700; padding:3px 10px; border-radius:12px; }
    .badge-v { background:#e8f0fe; color:#1a5fd4; }
    .badge-new { background:#dcfce7; color:#166534; }
    .badge-free { background:#f3e5f5; color:#6a1b9a; }
    .toc { background:#f7f9fc; border:1px solid #dde3ec; border-radius:8px; padding:14px 20px; margin-bottom:28px; }
    .toc p { margin:0 0 8px; font-weight:700; color:#0a3d7a; }
    .toc a { display:inline-block; color:#0078d7; text-decoration:none; margin:2px 10px 2px 0; font-size:.88rem; }
    .toc a:hover { text-decoration:underline; }
    h2 { color:#0060b0; margin-top:32px; margin-bottom:4px; border-bottom:1px solid #e2e8f0; padding-bottom:6px; font-size:1.08rem; }
    h3 { color:#1e3a5f; margin:12px 0 4px; font-size:.95rem; }
    p { margin:6px 0 10px; }
    .uc { font-style:italic; color:#5a5a5a; background:#f5f7fa; padding:5px 10px; border-radius:4px; border-left:3px solid #0078d7; margin:8px 0 10px; font-size:.88rem; }
    .step { background:#eef5fd; border-left:4px solid #0078d7; padding:10px 15px; margin:10px 0 14px; border-radius:0 6px 6px 0; }
    .step strong { color:#004a8f; }
    code { background:#f1f1f1; padding:2px 6px; border-radius:4px; font-family:Consolas,monospace; color:#c0392b; font-size:.88rem; }
    ul { margin:6px 0 10px 0; padding-left:22px; }
    li { margin-bottom:6px; }
    .alert { background:#fff8e1; color:#7d5a00; padding:14px 18px; border-left:4px solid #f5c518; margin-top:28px; border-radius:0 6px 6px 0; }
    .alert strong { color:#5a3e00; }
    .tip  { background:#e8f5e9; color:#1b5e20; padding:10px 14px; border-left:4px solid #43a047; border-radius:0 6px 6px 0; margin:8px 0; font-size:.88rem; }
    hr { border:none; border-top:1px solid #e2e8f0; margin:30px 0; }
</style>
</head>
<body>
<div class='container'>
    <h1>📖 Data Repair Pro — Comprehensive User Guide</h1>
    <div class='version-row'>
        <span class='badge badge-v'>v1.3</span>
        <span class='badge badge-new'>NEW: SQL Server Auto-Install</span>
        <span class='badge badge-new'>NEW: Printer Resolver</span>
        <span class='badge badge-free'>Free trial available</span>
    </div>

    <div class='toc'>
        <p>Quick Jump</p>
        <a href='#s1'>1. Connection</a>
        <a href='#s2'>2. Main Dashboard</a>
        <a href='#s3'>3. Database Menu</a>
        <a href='#s4'>4. Recovery Menu</a>
        <a href='#s5'>5. Diagnostics Menu</a>
        <a href='#s6'>6. Data Tools Menu</a>
        <a href='#s7'>7. Analytics Dashboard</a>
        <a href='#s8'>8. SQL Server Auto-Install</a>
        <a href='#s9'>9. Printer Resolver</a>
        <a href='#s10'>10. Licensing</a>
    </div>

    <h2 id='s1'>1. Connection &amp; Setup</h2>
    <div class='uc'>Use Case: Connecting to your local or remote SQL Server to begin administration.</div>
    <div class='step'>
        <strong>Step 1:</strong> Enter the SQL Server instance name — e.g. <code>.\SQLEXPRESS</code>, <code>localhost</code>, or <code>192.168.1.10,1433</code>.<br>
        <strong>Step 2:</strong> Select <em>Windows Authentication</em> (current user) or <em>SQL Server Auth</em> (enter username &amp; password).<br>
        <strong>Step 3:</strong> Click <strong>Connect / Reconnect</strong>. All databases load into the dropdown instantly.
    </div>
    <div class='tip'>💡 If SQL Server is not installed on this PC, use <strong>Database → Install / Upgrade SQL Server + SSMS</strong> to set it up automatically.</div>

    <h2 id='s2'>2. Main Dashboard (Live Repair)</h2>
    <div class='uc'>Use Case: Fixing corruption on a database that is currently running.</div>
    <ul>
        <li><strong>Scan for Corruption:</strong> Runs <code>DBCC CHECKDB</code> across all tables and reports allocation errors, structural damage, and orphaned rows.</li>
        <li><strong>Execute Database Repair:</strong> Full automated sequence — <code>REPAIR_REBUILD</code> escalating to <code>REPAIR_ALLOW_DATA_LOSS</code>, index rebuild, stats update, and shrink. The DB is switched to <code>SINGLE_USER</code> mode automatically and restored afterward.</li>
        <li><strong>Force Drop Table:</strong> Removes a fully corrupted table that resists normal <code>DROP TABLE</code> by bypassing foreign-key constraints.</li>
        <li><strong>Truncate Table:</strong> Clears all data from a table instantly while keeping its structure.</li>
        <li><strong>Right-click any table</strong> in the tree for per-table actions: Scan, Row Count, Column Details, Export CSV/JSON, Rename, Truncate, Drop, Force Drop, SQL→Access, Backup, Restore.</li>
    </ul>

    <h2 id='s3'>3. Database Management (🗄 Database Menu)</h2>
    <div class='uc'>Use Case: Routine management tasks that normally require complex T-SQL.</div>
    <ul>
        <li><strong>Create / Drop Database:</strong> Spin up or permanently delete a database.</li>
        <li><strong>Attach .mdf File (with/without .ldf):</strong> Attach an orphaned MDF from disk directly into SQL Server — the LDF file is optional.</li>
        <li><strong>Detach Database:</strong> Take a database offline to copy or move its physical files.</li>
        <li><strong>Change Recovery Model:</strong> Switch between FULL (point-in-time restores) and SIMPLE (prevents log growth).</li>
        <li><strong>Shrink Log File:</strong> <span class='uc' style='display:inline'>Use Case: LDF grew to 100 GB and filled your disk.</span> Forces the log file back to 1 MB.</li>
        <li><strong>Install / Upgrade SQL Server + SSMS:</strong> See Section 8 below.</li>
    </ul>

    <h2 id='s4'>4. Advanced Recovery (🚑 Recovery Menu)</h2>
    <div class='uc'>Use Case: Disaster scenarios where databases won't open at all.</div>
    <ul>
        <li><strong>Emergency Mode Recovery (SUSPECT DB):</strong> <span class='uc' style='display:inline'>The database shows as SUSPECT after a server crash or power cut.</span> Forces EMERGENCY mode, patches torn pages with <code>REPAIR_ALLOW_DATA_LOSS</code>, and brings the DB back ONLINE.</li>
        <li><strong>Offline MDF / NDF Repair (Deep Scan):</strong> <span class='uc' style='display:inline'>SQL Server is broken or the MDF was encrypted by ransomware.</span> Reads raw binary data directly from the file — no SQL Server required — and extracts all readable text data.</li>
        <li><strong>Fix Orphaned Users:</strong> <span class='uc' style='display:inline'>Restored a database to a new server; users can't log in.</span> Re-maps DB users to server logins.</li>
        <li><strong>Kill Active Connections:</strong> <span class='uc' style='display:inline'>Can&apos;t drop or restore a database because it says &lsquo;Database is in use&rsquo;.</span> Disconnects all sessions immediately.</li>
    </ul>

    <h2 id='s5'>5. Diagnostics &amp; Health (🔎 Diagnostics Menu)</h2>
    <div class='uc'>Use Case: Troubleshooting slow queries, disk space issues, or server errors.</div>
    <ul>
        <li><strong>SQL Server Error Log:</strong> Displays the most recent critical engine errors.</li>
        <li><strong>Database File Sizes:</strong> Shows exactly how much space each MDF and LDF is using.</li>
        <li><strong>Index Fragmentation Report:</strong> <span class='uc' style='display:inline'>The application is running slowly.</span> Lists fragmented indexes with REBUILD/REORGANIZE recommendations.</li>
        <li><strong>Missing Index Suggestions:</strong> Reads SQL Server's query optimizer history and recommends new indexes to add.</li>
        <li><strong>Active Blocking &amp; Long Queries:</strong> <span class='uc' style='display:inline'>The server is completely frozen.</span> Shows which SPID is blocking others so you can kill it.</li>
    </ul>

    <h2 id='s6'>6. Data Tools &amp; Migration (📊 Data Tools Menu)</h2>
    <div class='uc'>Use Case: Moving data, scripting tables, and cleaning messy data.</div>
    <ul>
        <li><strong>SQL Query Runner:</strong> Built-in editor (F5 to run). SELECT returns a live results grid; DML shows rows affected.</li>
        <li><strong>Analytics Dashboard:</strong> See Section 7 below.</li>
        <li><strong>Import from CSV:</strong> Bulk-load a CSV file into a new or existing SQL table.</li>
        <li><strong>Generate INSERT Scripts (.sql):</strong> Exports a table's data as <code>INSERT INTO …</code> statements — useful for migrating to another server.</li>
        <li><strong>Generate CREATE TABLE Script:</strong> Reverse-engineers the DDL (column types, identity, defaults, PKs).</li>
        <li><strong>Export Table to JSON:</strong> Dumps table data as a JSON array — ready for web APIs.</li>
        <li><strong>Find &amp; Replace in Column Data:</strong> <span class='uc' style='display:inline'>Need to rename a domain across 50,000 email rows.</span> Replaces text in any column with a single click.</li>
        <li><strong>Detect Duplicate Rows:</strong> Finds exact duplicate records so you can clean the data.</li>
        <li><strong>SQL → Access / Access → SQL &amp; CSV / JSON export:</strong> Available from the right-click table context menu.</li>
    </ul>

    <h2 id='s7'>7. Database Analytics Dashboard 📈</h2>
    <div class='uc'>Use Case: Instantly view business KPIs and trends from any connected database — no BI tool required.</div>
    <div class='step'>
        <strong>Step 1:</strong> Connect to SQL Server and select a database from the dropdown.<br>
        <strong>Step 2:</strong> Click <strong>Data Tools → Analytics Dashboard</strong>.<br>
        <strong>Step 3:</strong> The engine queries all 21 analytical modules and renders an interactive Chart.js dashboard inline.
    </div>
    <p>The dashboard shows revenue trends, order channels, top items, area/zone performance, customer analytics, and KPI summary cards. Data and branding automatically reflect the connected database.</p>
    <div class='tip'>💡 If the dashboard shows partial data for a module, the relevant table may be named differently in your database. The engine discovers table structures automatically via <code>INFORMATION_SCHEMA</code>.</div>

    <h2 id='s8'>8. SQL Server Express Auto-Install 🆕 v1.3</h2>
    <div class='uc'>Use Case: SQL Server is not installed on this PC and you need to set it up from scratch.</div>
    <p>On first launch, Data Repair Pro checks whether SQL Server Express is installed. If not, it offers to set everything up for you automatically.</p>
    <div class='step'>
        <strong>Step 1:</strong> A dialog appears asking if you want to install SQL Server Express 2025. Click <strong>Yes</strong>.<br>
        <strong>Step 2:</strong> The installer downloads SQL Server Express and SSMS silently in the background (~15–20 min).<br>
        <strong>Step 3:</strong> When complete, the app connects automatically using <code>sa / master@123</code> with mixed-mode auth and TCP enabled.
    </div>
    <p>You can also trigger this manually at any time from <strong>Database → Install / Upgrade SQL Server + SSMS</strong>. If SQL Server is already installed, only SSMS is offered for upgrade.</p>

    <h2 id='s9'>9. Auto Printer Issue Resolver 🖨 🆕 v1.3</h2>
    <div class='uc'>Use Case: Installing a USB printer without searching for drivers, or fixing a printer that stopped working.</div>
    <div class='step'>
        <strong>Step 1:</strong> Plug the USB printer cable into the PC and power the printer on.<br>
        <strong>Step 2:</strong> Open <strong>Printer → Auto Printer Issue Resolver (USB Auto-Install)</strong>.<br>
        <strong>Step 3:</strong> Click <strong>🔌 Detect &amp; Auto-Install USB Printer</strong>. The app detects the active USB device and installs the generic Windows driver automatically.<br>
        <strong>Step 4:</strong> The printer appears in the <em>Installed Printers</em> list. Select it to use the per-printer actions below.
    </div>
    <h3>Per-Printer Actions</h3>
    <ul>
        <li><strong>🖨 Test Print:</strong> Sends a test page to confirm the printer is working.</li>
        <li><strong>⭐ Set Default:</strong> Makes this printer the Windows default.</li>
        <li><strong>▶ Set Online / Resume:</strong> Takes a paused or offline printer back online.</li>
        <li><strong>🧹 Clear This Queue:</strong> Cancels all stuck jobs in the print queue.</li>
        <li><strong>🔧 Auto-Fix Problems:</strong> Runs a full diagnostic — restarts the spooler, clears the queue, sets the printer online, and reports what was fixed.</li>
        <li><strong>🗑 Remove Printer:</strong> Uninstalls the selected printer from Windows.</li>
    </ul>
    <h3>Global Actions (Toolbar)</h3>
    <ul>
        <li><strong>♻ Restart Print Spooler:</strong> <span class='uc' style='display:inline'>Print jobs are stuck and nothing will print.</span> Stops and restarts the Windows Print Spooler service.</li>
        <li><strong>🔄 Rescan Devices:</strong> Forces Windows to re-enumerate connected USB devices — useful if you plugged in the cable after opening the form.</li>
        <li><strong>⟳ Refresh List:</strong> Reloads the installed printers grid and USB device list.</li>
    </ul>
    <div class='tip'>💡 Only currently-plugged-in USB printers are shown in the <em>Detected USB Printers</em> panel. Historical printers from old connections are filtered out.</div>

    <hr>

    <h2 id='s10'>10. Licensing &amp; Premium Features</h2>
    <div class='alert'>
        <strong>⚠️ Premium License Required for advanced tools.</strong> The free tier lets you connect, browse, and run SELECT queries with no time limit. The following features require a <strong>30-day license (₹1,199)</strong>:
        <ul style='margin-top:8px;'>
            <li>Corruption scan &amp; repair (DBCC CHECKDB, REPAIR_ALLOW_DATA_LOSS)</li>
            <li>Emergency Mode Recovery (SUSPECT databases)</li>
            <li>Drop / Attach / Detach database</li>
            <li>Backup &amp; Restore (.bak)</li>
            <li>Data conversion — Access / CSV / JSON</li>
            <li>Diagnostics (index reports, error log, blocking queries)</li>
            <li>Script generation &amp; data tools</li>
            <li>Kill connections · Fix orphaned users</li>
            <li>Analytics Dashboard</li>
            <li>Auto Printer Issue Resolver (USB install &amp; troubleshooting)</li>
        </ul>
        Payment is via <strong>Cashfree</strong> (UPI, credit/debit cards, net banking). After paying, enter your Order ID inside the app to activate your license instantly.
    </div>
</div>
</body>
</html>";
            // Setting DocumentText loads the string as a document in the control. The links in the
            // table of contents would navigate to about:blank#id, so they scroll to the heading
            // within that same document instead.
            browser.Navigating += (s, e) =>
            {
                // Only in-page anchor links match this check. Loading DocumentText itself goes to
                // about:blank with no fragment, so it fails the check and the document loads
                // normally.
                if (e.Url.AbsoluteUri.StartsWith("about:blank#"))
                {
                    // Cancelling stops the control from reloading about:blank, which would replace
                    // the guide with an empty page.
                    e.Cancel = true;
                    // Fragment includes the leading '#', so Substring(1) strips it, turning "#s7"
                    // into "s7" for the lookup. If no element has that id, the null-conditional
                    // skips the scroll. Passing true aligns the heading with the top of the
                    // visible area.
                    browser.Document.GetElementById(e.Url.Fragment.Substring(1))?.ScrollIntoView(true);
                }
            };
            // The handler is attached before this assignment so it is already in place when the
            // first link is clicked. Assigning the string makes the control load it as its
            // document.
            browser.DocumentText = html;
        }
    }
}
