/*
 * Hosts the application under test in-process. The static constructor moves per-user folders into
 * a temporary home, starts the local payment, SQL and download servers, writes their addresses
 * into app settings, and starts one STA thread running a message loop. All UI access goes through
 * a control created on that thread, either synchronously with OnUi or posted with Post for calls
 * that open modal dialogs. Posted failures are collected and rethrown by the next wait or by
 * Dispose. Tests find forms by polling Application.OpenForms, click buttons, answer message boxes
 * and read private fields by reflection.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Data.SqlClient;
using CashfreeStandIn;
using SqlServerStandIn;
using DatabaseRecoverySuite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataRepairPro.Tests
{
    /// <summary>
    /// Runs the real MainForm on one UI thread shared by the whole run, calls its handlers as the
    /// menus do, and answers the dialogs they open as a user would. Per-user files live in a
    /// temporary home; the stand-ins' addresses go into DataRepairPro.local.config.
    /// </summary>
    public sealed class Driver : IDisposable
    {
        /// <summary>
        /// This control is created on the UI thread, so Invoke and BeginInvoke on it run work on
        /// that thread's message loop.
        /// </summary>
        private static Control marshal;
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "drp-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly CashfreeServer Cashfree;
        public static readonly Server Sql;
        /// <summary>The folder the download host serves; the download URL settings point into it.</summary>
        public static readonly string Downloads = Path.Combine(Home, "downloads");
        /// <summary>
        /// Counter behind database names, so each NewDatabase call in a run gets a new name: db1,
        /// db2 and so on.
        /// </summary>
        private static int databases;
        /// <summary>
        /// Holds every setting written so far; the whole config file is rebuilt from it on each
        /// Setting call.
        /// </summary>
        private static readonly Dictionary<string, string> settings = new Dictionary<string, string>();
        /// <summary>
        /// Collects exceptions thrown by posted UI work, guarded by locking the list itself.
        /// </summary>
        private static readonly List<Exception> errors = new List<Exception>();
        /// <summary>
        /// Counts posted actions not yet finished. It is raised before BeginInvoke and lowered in
        /// finally.
        /// </summary>
        private static int pending;

        public MainForm Form { get; private set; }

        /// <summary>MainForm's licence file, read after the temporary home is set.</summary>
        public static string LicenseFile => (string)typeof(MainForm).GetField("LicenseFile", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

        /// <summary>
        /// Runs once, before any Driver member is used. The environment must be redirected before
        /// the application reads per-user folders, which the ApplicationData check below confirms.
        /// </summary>
        static Driver()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Home, "registry"));
            Environment.SetEnvironmentVariable("USB_PRINTERS", Path.Combine(Home, "usb-printers.tsv"));
            // Walks up from the test binaries to the first folder holding a stubs directory. Its
            // printer commands go first on PATH so they are found ahead of any system ones.
            var repo = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(repo.FullName, "stubs"))) repo = repo.Parent;
            Environment.SetEnvironmentVariable("PATH", Path.Combine(repo.FullName, "stubs", "Printers", "commands") + ":" + Environment.GetEnvironmentVariable("PATH"));
            Directory.CreateDirectory(Path.Combine(Home, "config"));
            if (!Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).StartsWith(Home)) throw new InvalidOperationException("per-user files would leave the temporary home");
            int port = FreePort();
            Cashfree = new CashfreeServer(port);
            Setting("CashfreeApiBase", "http://127.0.0.1:" + port + "/pg");
            Sql = new Server(FreePort(), Path.Combine(Home, "sql"), "master@123", false);
            Directory.CreateDirectory(Downloads);
            port = FreePort();
            new DownloadHost.FileHost(port, Downloads);
            Setting("SqlServerDownloadUrl", $"http://127.0.0.1:{port}/SqlExpressSetup.exe");
            Setting("SsmsDownloadUrl", $"http://127.0.0.1:{port}/SsmsSetup.exe");
            // The UI thread signals once the marshal control has a handle, so Invoke works from
            // the first call. Application.Run with no form keeps the loop alive for the whole run,
            // and the background flag lets the process exit while the loop still runs.
            var ready = new ManualResetEventSlim();
            Control c = null;
            var ui = new Thread(() =>
            {
                c = new Control();
                c.CreateControl();
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.Wait();
            marshal = c;
        }

        /// <summary>Starts a main window and answers its start-up SQL Server prompt with No.</summary>
        public Driver()
        {
            // The form is built on the UI thread so it belongs to that thread. It is shown through
            // Post because showing it leads to the modal start-up prompt, which would block a
            // synchronous call.
            Form = OnUi(() => new MainForm());
            Post(() => Form.Show());
            Answer("SQL Server Express", "No");
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick a free loopback port, which is read and then released
        /// for a server to take.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// The file sits next to the test host's configuration file and is rebuilt from all
        /// settings each time. RefreshSection makes ConfigurationManager re-read appSettings on its
        /// next access. Values go in unescaped, so they must not contain quotes or XML-special
        /// characters.
        /// </summary>
        public static void Setting(string key, string value)
        {
            settings[key] = value;
            string dir = Path.GetDirectoryName(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            File.WriteAllText(Path.Combine(dir, "DataRepairPro.local.config"),
                "<appSettings>" + string.Concat(settings.Select(s => $"<add key=\"{s.Key}\" value=\"{s.Value}\" />")) + "</appSettings>");
            ConfigurationManager.RefreshSection("appSettings");
        }

        /// <summary>
        /// Invoke blocks until the UI thread has run the delegate and rethrows the delegate's
        /// exception in the caller.
        /// </summary>
        public static T OnUi<T>(Func<T> f) { return (T)marshal.Invoke(f); }
        public static void OnUi(Action a) { marshal.Invoke(a); }

        /// <summary>Runs on the UI thread without waiting, for work that opens modal dialogs.</summary>
        public static void Post(Action a)
        {
            Interlocked.Increment(ref pending);
            // Nothing waits on a posted call, so its exception is stored for WaitUntil and Dispose
            // to rethrow instead of being thrown here.
            marshal.BeginInvoke(new Action(() => { try { a(); } catch (Exception ex) { lock (errors) errors.Add(ex); } finally { Interlocked.Decrement(ref pending); } }));
        }

        /// <summary>Calls one of MainForm's own handlers, as its menu item or button does.</summary>
        public void Call(string method, params object[] args)
        {
            // Non-public handlers are found too. The args must match the handler's parameters, for
            // example sender and EventArgs for event handlers.
            var m = typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            Post(() => m.Invoke(Form, args));
        }

        /// <summary>Calls a MainForm method on the UI thread and waits for it.</summary>
        public object Invoke(string method, params object[] args)
        {
            return typeof(MainForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(Form, args);
        }


        /// <summary>
        /// Walks up the base types because GetField does not return private fields declared on a
        /// base class. The value is read on the UI thread.
        /// </summary>
        public static T Get<T>(object o, string field)
        {
            var t = o.GetType();
            FieldInfo f = null;
            while (f == null && t != null) { f = t.GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public); t = t.BaseType; }
            return OnUi(() => (T)f.GetValue(o));
        }

        /// <summary>
        /// Polls every 100 ms, evaluating the condition on the UI thread. A stored UI failure is
        /// rethrown first, and on timeout the message lists the open windows to show where the run
        /// stopped.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, string what, int ms = 30000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (!OnUi(condition))
            {
                lock (errors) if (errors.Count > 0) throw new Exception("UI thread failed", errors[0]);
                if (DateTime.UtcNow > end) throw new TimeoutException("Timed out waiting for " + what + "; open: " + OpenWindows());
                Thread.Sleep(100);
            }
        }

        public static string OpenWindows()
        {
            // Lists each window as type:title:message text, for timeout messages.
            return OnUi(() => string.Join(" | ", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + ":" + f.Text + ":" + MessageText(f))));
        }

        public static Form WaitForm(Func<Form, bool> match, string what)
        {
            Form found = null;
            // LastOrDefault picks the most recently opened visible match, so a dialog opened over
            // an older one of the same kind is the one found.
            WaitUntil(() => (found = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && match(f))) != null, what);
            return found;
        }

        public static T WaitFor<T>() where T : Form { return (T)WaitForm(f => f is T, typeof(T).Name); }

        /// <summary>
        /// Reads the message box form's private msgbox_text field; any other form gives an empty
        /// string.
        /// </summary>
        public static string MessageText(Form f)
        {
            var field = f.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
            return field == null ? "" : (string)field.GetValue(f);
        }

        /// <summary>Waits for a message box holding the text and returns its whole text.</summary>
        public static string WaitMessage(string contains)
        {
            return MessageText(WaitForm(f => f.GetType().Name == "MessageBoxForm" && MessageText(f).Contains(contains), "message \"" + contains + "\""));
        }

        /// <summary>Waits for a message box holding the text, clicks its button and returns its text.</summary>
        public static string Answer(string contains, string button = "OK")
        {
            var box = WaitForm(f => f.GetType().Name == "MessageBoxForm" && MessageText(f).Contains(contains), "message \"" + contains + "\"");
            string text = MessageText(box);
            Click(box, button);
            // Waiting for the box to leave OpenForms keeps a following wait from matching the same
            // box again.
            WaitUntil(() => !Application.OpenForms.Cast<Form>().Contains(box), "message to close");
            return text;
        }

        public static IEnumerable<Control> All(Control c)
        {
            // Enumerates depth-first, each parent before its children. Enumeration is lazy, so
            // callers must run it on the UI thread.
            foreach (Control child in c.Controls) { yield return child; foreach (var d in All(child)) yield return d; }
        }

        public static void Click(Form f, string text)
        {
            Post(() =>
            {
                // Buttons that are not child controls, as in the message box form, come from its
                // private buttons array. Ampersands are stripped because they mark access keys,
                // and the first button whose text contains the given text is clicked, so a short
                // text picks by order.
                var buttons = All(f).OfType<Button>().Concat((Button[])f.GetType().GetField("buttons", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(f) ?? new Button[0]);
                buttons.First(b => b != null && b.Text.Replace("&", "").Contains(text)).PerformClick();
            });
        }

        public static void Type(Form f, Func<TextBox, bool> which, string text)
        {
            // Sets the Text of the first matching TextBox directly, which raises TextChanged as
            // typing would.
            OnUi(() => All(f).OfType<TextBox>().First(which).Text = text);
        }

        /// <summary>Answers an open or save file dialog with the path.</summary>
        public static void ChooseFile(string path)
        {
            // Fills the file-name box of the dialog's owning FileDialog through private fields and
            // presses its open/save button, as typing a path and confirming would.
            var dlg = WaitForm(f => f.GetType().Name == "DialogForm", "file dialog");
            Post(() =>
            {
                object owner = dlg.GetType().GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dlg);
                ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner)).Text = path;
                ((Button)typeof(FileDialog).GetField("openSaveButton", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner)).PerformClick();
            });
        }

        /// <summary>Pays in the open PaymentForm: Verify answers unpaid until the stand-in marks the order paid.</summary>
        public static void Pay(string orderId)
        {
            var pay = WaitFor<PaymentForm>();
            Type(pay, t => true, orderId);
            // The order is marked paid on the payment server before Verify is clicked, so the
            // first verification succeeds.
            Cashfree.MarkPaid(orderId);
            Click(pay, "Verify Payment");
        }

        /// <summary>Licenses this main window the way a user does: the licence label, then payment.</summary>
        public void License()
        {
            // A window that already loaded a licence is left as it is.
            if (Get<bool>(Form, "isDatabaseLicensed")) return;
            // Post is used because clicking the licence label opens the modal payment form.
            Post(() => Get<Label>(Form, "lblLicenseStatus").PerformClickLabel());
            // A new order id each time ensures no earlier order is reused.
            Pay("order-" + Guid.NewGuid().ToString("N"));
            WaitUntil(() => Get<bool>(Form, "isDatabaseLicensed"), "licence");
        }

        /// <summary>
        /// SqlClient takes host and port in the form host,port.
        /// </summary>
        public static string SqlAddress => "127.0.0.1," + Sql.Port;

        /// <summary>Runs the test's own SQL against the stand-in as sa.</summary>
        public static object Exec(string db, string sql)
        {
            // Pooling is off so the session really ends on dispose. The call returns the first
            // column of the first row, or null when there is none.
            using (var c = new SqlConnection($"Data Source={SqlAddress};Initial Catalog={db};User ID=sa;Password=master@123;Pooling=false"))
            {
                c.Open();
                return new SqlCommand(sql, c).ExecuteScalar();
            }
        }

        /// <summary>A new database made by the test, with the given SQL run in it.</summary>
        public static string NewDatabase(string sql = null)
        {
            string name = "db" + Interlocked.Increment(ref databases);
            Exec("master", $"CREATE DATABASE [{name}]");
            if (sql != null) Exec(name, sql);
            return name;
        }

        /// <summary>Fills the connection fields, clicks Connect and, given a database, selects it and waits for its tables.</summary>
        public void Connect(string db = null, string password = "master@123")
        {
            OnUi(() =>
            {
                Get<TextBox>(Form, "txtSqlServer").Text = SqlAddress;
                Get<ComboBox>(Form, "cmbSqlAuth").SelectedIndex = 1;
                Get<TextBox>(Form, "txtSqlUser").Text = "sa";
                Get<TextBox>(Form, "txtSqlPass").Text = password;
            });
            // Only log text written after this point counts, so lines from earlier connections
            // cannot satisfy the waits.
            int from = Log.Length;
            Call("BtnSqlConnect_Click", null, EventArgs.Empty);
            // A different password is expected to fail, so the caller deals with what follows.
            if (password != "master@123") return;
            WaitUntil(() => Log.Substring(from).Contains("Connected successfully"), "connection");
            // Connecting selects the first database and loads its tables; that load ends first.
            WaitUntil(() => Log.Substring(from).Contains("Loaded ") || Log.Substring(from).Contains("Error loading tables"), "tables of the first database");
            // The database is switched only when the first one selected is not the requested one.
            if (db != null && OnUi(() => (string)Get<ComboBox>(Form, "cmbSqlDb").SelectedItem) != db) UseDatabase(db);
        }

        public void UseDatabase(string db)
        {
            int from = Log.Length;
            // Selecting the database starts its table load, which a new "Loaded " line in the log
            // confirms.
            OnUi(() => Get<ComboBox>(Form, "cmbSqlDb").SelectedItem = db);
            WaitUntil(() => Log.Substring(from).Contains("Loaded "), "tables of " + db);
        }

        /// <summary>
        /// The first cell's Tag in each row holds the table name that SelectTable matches on.
        /// </summary>
        public List<string> Tables => OnUi(() => Get<DataGridView>(Form, "dgvLiveTables").Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells[0].Tag).ToList());

        public void SelectTable(string table)
        {
            OnUi(() =>
            {
                var grid = Get<DataGridView>(Form, "dgvLiveTables");
                grid.ClearSelection();
                grid.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Tag == table).Selected = true;
            });
        }

        public string Log => OnUi(() => Get<RichTextBox>(Form, "txtLogs").Text);

        public void WaitLog(string contains) { WaitUntil(() => Log.Contains(contains), "log \"" + contains + "\""); }

        public void Dispose()
        {
            // A handler still finishing after its last dialog closed is let finish first.
            for (int i = 0; i < 30 && pending > 0; i++) Thread.Sleep(100);
            // Closes every open form newest first, so dialogs close before their owners. It then
            // waits for none to remain and rethrows the first UI error of the test, clearing the
            // list for the next one.
            Post(() => { foreach (var f in Application.OpenForms.Cast<Form>().Reverse().ToList()) f.Close(); });
            WaitUntil(() => Application.OpenForms.Count == 0, "windows to close");
            lock (errors) { var e = errors.ToList(); errors.Clear(); if (e.Count > 0) throw new Exception("UI thread failed", e[0]); }
        }
    }

    internal static class LabelClick
    {
        /// <summary>
        /// Raises Click as a mouse click would, calling the protected OnClick through reflection
        /// because Label has no PerformClick.
        /// </summary>
        public static void PerformClickLabel(this Label l)
        {
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(l, new object[] { EventArgs.Empty });
        }
    }
}
