/*
 * Drives database maintenance jobs through the main window and checks their effects on the files
 * and the server catalog. Each test builds a fresh database with NewDb and opens a licensed,
 * connected Driver on it. It then starts a job by posting a click handler or calling a method by
 * name, and answers the message boxes the job raises, in the order they appear. Damage writes
 * straight into the .mdf file to create corruption, and a later scan, backup or repair then meets
 * the damaged bytes. Results are read back from the window's grid and log, or queried directly
 * through Driver.Exec.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace DataRepairPro.Tests
{
    /// <summary>Database file and maintenance jobs through the main window, on the SQL Server stand-in's files.</summary>
    public class MaintenanceTests
    {
        /// <summary>
        /// Big gets its rows from NewDb. Small keeps two fixed rows, and the tests use it as the
        /// table that must come through scans and repairs unchanged.
        /// </summary>
        private const string Data = @"
CREATE TABLE [Big] ([Id] INT IDENTITY(1,1) PRIMARY KEY, [Note] NVARCHAR(400));
CREATE TABLE [Small] ([Id] INT PRIMARY KEY, [Name] NVARCHAR(20));
INSERT INTO [Small] VALUES (1, N'one'), (2, N'two');";

        /// <summary>
        /// Returns the new database's name after filling Big, which tests later expect to hold
        /// exactly 300 rows.
        /// </summary>
        private static string NewDb()
        {
            string db = Driver.NewDatabase(Data);
            // Six batches of 50 rows give the 300. Each Note is 300 copies of one letter, cycling
            // a..z by n % 26 (n = 27 gives 'b'), so Big holds about 90,000 characters of text, far
            // more than one 4096-byte page.
            for (int i = 0; i < 6; i++)
                Driver.Exec(db, "INSERT INTO [Big] ([Note]) VALUES " + string.Join(", ", Enumerable.Range(0, 50).Select(n => $"(N'{new string((char)('a' + n % 26), 300)}')")));
            return db;
        }

        /// <summary>
        /// The log file sits next to it as &lt;db&gt;_log.ldf in the same sql folder; later tests
        /// build that path by hand.
        /// </summary>
        private static string Mdf(string db) { return Path.Combine(Driver.Home, "sql", db + ".mdf"); }

        /// <summary>Overwrites a page of the file, with every connection to it closed first.</summary>
        private static void Damage(string db, long page, int length = 4096)
        {
            // Pooled connections are closed first so that no open connection still holds the file
            // while it is rewritten.
            SqlConnection.ClearAllPools();
            using (var f = new FileStream(Mdf(db), FileMode.Open, FileAccess.Write))
            {
                // Pages are numbered from 1 and are 4096 bytes each, so page 1 starts at byte 0
                // and page 3 at byte 8192.
                f.Seek((page - 1) * 4096, SeekOrigin.Begin);
                // By default the whole page is overwritten. With length 16, only the first 16
                // bytes of the page change, which the tests use on page 1 to spoil the file
                // header.
                f.Write(Enumerable.Repeat((byte)0x5A, length).ToArray(), 0, length);
            }
        }

        /// <summary>
        /// Reads the table's root page number from sqlite_master. The table name here has no schema
        /// prefix, for example "Big" rather than "dbo.Big".
        /// </summary>
        private static long RootPage(string db, string table) { return Convert.ToInt64(Driver.Exec(db, $"SELECT rootpage FROM sqlite_master WHERE name = '{table}'")); }

        /// <summary>
        /// The caller owns the returned Driver and disposes it through a using block.
        /// </summary>
        private static Driver Open(string db)
        {
            var d = new Driver();
            d.License();
            d.Connect(db);
            return d;
        }

        private static string Status(Driver d, string table)
        {
            // Runs on the UI thread. It finds the dgvLiveTables row whose first cell is tagged
            // with the schema-qualified name and returns the status text in the second cell; First
            // throws if the table is not listed.
            return Driver.OnUi(() => (string)Driver.Get<DataGridView>(d.Form, "dgvLiveTables").Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Tag == table).Cells[1].Value);
        }

        private static void Scan(Driver d)
        {
            // The log length is noted before the click so that only text written after it is
            // searched. Without this, a second scan would be satisfied by the first scan's
            // completion line.
            int from = d.Log.Length;
            // Post queues the click instead of running it inline, so this thread is free to poll
            // the log while the scan runs.
            Driver.Post(() => d.Invoke("BtnSqlScanCorruption_Click", null, EventArgs.Empty));
            Driver.WaitUntil(() => d.Log.Substring(from).Contains("Corruption scan complete"), "scan");
        }

        [Fact]
        public void ScanDatabaseMarksOnlyTheDamagedTableCorrupt()
        {
            string db = NewDb();
            using (var d = Open(db))
            {
                // A first scan of the undamaged file must mark both tables Healthy. This makes the
                // CORRUPT status after the Damage call attributable to that single overwritten
                // root page.
                Scan(d);
                Assert.Equal("Healthy", Status(d, "dbo.Big"));
                Assert.Equal("Healthy", Status(d, "dbo.Small"));
                Damage(db, RootPage(db, "Big"));
                Scan(d);
                Assert.StartsWith("CORRUPT:", Status(d, "dbo.Big"));
                Assert.Contains("consistency errors in table 'Big'", Status(d, "dbo.Big"));
                // Small stays Healthy, so the scan reports damage per table rather than for the
                // whole database.
                Assert.Equal("Healthy", Status(d, "dbo.Small"));
            }
        }

        [Fact]
        public void ScanTableReportsHealthyAndDamagedTables()
        {
            string db = NewDb();
            using (var d = Open(db))
            {
                d.SelectTable("dbo.Small");
                d.Call("RunSingleTableScan");
                // Answer waits for the message box with this text. The damage is written only
                // after this healthy result has been confirmed.
                Driver.Answer("Table [dbo.Small] is healthy");
                Damage(db, RootPage(db, "Big"));
                d.SelectTable("dbo.Big");
                d.Call("RunSingleTableScan");
                Assert.Contains("consistency errors in table 'Big'", Driver.Answer("Scan failed"));
            }
        }

        [Fact]
        public void BackupThenRestoreIntoANewNameAndOverAnExistingDatabase()
        {
            string db = NewDb();
            string bak = Path.Combine(Driver.Home, db + ".bak");
            using (var d = Open(db))
            {
                Driver.Post(() => d.Invoke("BtnBackupDb_Click", null, EventArgs.Empty));
                Driver.ChooseFile(bak);
                Assert.Contains("File : " + bak, Driver.Answer("Backup completed successfully!"));
                // A successful backup leaves the progress bar full.
                Assert.True(Driver.Get<ProgressBar>(d.Form, "prgRepair").Value == 100);

                // Restores first into a new database name and then over the source database
                // itself.
                foreach (string target in new[] { db + "_copy", db })
                {
                    // Row 2 is deleted from the live source before each restore. A count of 2
                    // afterwards therefore proves the rows came from the backup and not from the
                    // current data.
                    Driver.Exec(db, "DELETE FROM Small WHERE Id = 2");
                    Driver.Post(() => d.Invoke("BtnRestoreDb_Click", null, EventArgs.Empty));
                    Driver.ChooseFile(bak);
                    var ask = Driver.WaitForm(f => f.Text == "Restore Into Database", "restore target");
                    Driver.Type(ask, t => true, target);
                    Driver.Click(ask, "Start Restore");
                    // The restore runs only after this Yes.
                    Driver.Answer($"Restore backup into database [{target}]?", "Yes");
                    Driver.Answer("Restore completed successfully!");
                    Assert.Equal(2, Driver.Exec(target, "SELECT COUNT(*) FROM Small"));
                    Assert.Equal(300, Driver.Exec(target, "SELECT COUNT(*) FROM Big"));
                }
                // Restoring over the source must not leave it in single-user access.
                Assert.Equal("MULTI_USER", Driver.Exec("master", $"SELECT user_access_desc FROM sys.databases WHERE name = N'{db}'"));

                string junk = Path.Combine(Driver.Home, db + "_junk.bak");
                // A text file stands in the place of a backup; the restore has to refuse it with
                // an "incorrectly formed" message.
                File.WriteAllText(junk, "not a backup");
                Driver.Post(() => d.Invoke("BtnRestoreDb_Click", null, EventArgs.Empty));
                Driver.ChooseFile(junk);
                var target2 = Driver.WaitForm(f => f.Text == "Restore Into Database", "restore target");
                Driver.Type(target2, t => true, db + "_junk");
                Driver.Click(target2, "Start Restore");
                Driver.Answer($"Restore backup into database [{db}_junk]?", "Yes");
                Assert.Contains("incorrectly formed", Driver.Answer("Restore failed"));

                // With the header spoiled, the backup is taken again to the same .bak path. The
                // existing file brings an "already exists" prompt, answered OK, and the backup
                // itself must then fail.
                Damage(db, 1, 16);
                Driver.Post(() => d.Invoke("BtnBackupDb_Click", null, EventArgs.Empty));
                Driver.ChooseFile(bak);
                Driver.Answer("already exists", "OK");
                Driver.Answer("Backup failed");
            }
        }

        [Fact]
        public void RepairSequenceRunsEveryStepAndLeavesMultiUser()
        {
            string db = NewDb();
            using (var d = Open(db))
            {
                // A first run on the healthy database must pass the integrity check, do only
                // REPAIR_REBUILD, and never reach REPAIR_ALLOW_DATA_LOSS.
                Driver.Post(() => d.Invoke("BtnExecuteMaint_Click", null, EventArgs.Empty));
                Driver.Answer("Start full automated repair sequence", "Yes");
                Driver.Answer("Full automated database repair completed successfully!");
                Assert.Contains("Integrity check passed.", d.Log);
                Assert.Contains("Standard repair (REPAIR_REBUILD) executed successfully.", d.Log);
                Assert.DoesNotContain("REPAIR_ALLOW_DATA_LOSS", d.Log);

                // File length divided by 4096 gives the number of the last whole page; for a
                // 40960-byte file that is page 10. The assertions below expect that page to hold
                // rows of Big.
                Damage(db, new FileInfo(Mdf(db)).Length / 4096);
                Driver.Post(() => d.Invoke("BtnExecuteMaint_Click", null, EventArgs.Empty));
                Driver.Answer("Start full automated repair sequence", "Yes");
                Driver.Answer("Full automated database repair completed successfully!");
                string log = d.Log;
                // Checks that each step of the full sequence wrote its log line; Contains does not
                // check their order.
                foreach (var step in new[] { "DBCC CHECKDB Output:", "Indexes rebuilt successfully.", "Database statistics updated.", "Running REPAIR_ALLOW_DATA_LOSS", "REPAIR_ALLOW_DATA_LOSS completed.", "Database returned to MULTI_USER mode.", "Database shrink complete." })
                    Assert.Contains(step, log);
                Assert.Equal("MULTI_USER", Driver.Exec("master", $"SELECT user_access_desc FROM sys.databases WHERE name = N'{db}'"));
                Assert.Equal(2, Driver.Exec(db, "SELECT COUNT(*) FROM Small"));
                // Small keeps both rows, while Big must lose some rows but not all: between 1 and
                // 299 of the 300.
                Assert.InRange(Convert.ToInt32(Driver.Exec(db, "SELECT COUNT(*) FROM Big")), 1, 299);
            }
        }

        /// <summary>
        /// Fills the attach form's text boxes by position: database name, then data file, then log
        /// file. This relies on Driver.All returning the boxes in that order.
        /// </summary>
        private static void Attach(Driver d, string name, string mdf, string ldf)
        {
            d.Call("AttachMdfFile");
            var f = Driver.WaitForm(x => x.Text == "Attach .mdf File", "attach form");
            Driver.OnUi(() => { var boxes = Driver.All(f).OfType<TextBox>().ToList(); boxes[0].Text = name; boxes[1].Text = mdf; boxes[2].Text = ldf; });
            Driver.Click(f, "Attach");
            Driver.Answer($"Database [{name}] attached successfully.");
        }

        [Fact]
        public void DetachThenAttachWithItsLogWithoutItAndWithAnotherDatabasesLog()
        {
            // Two databases are made so that the second one's data file can later be attached with
            // the first one's log.
            string db = NewDb(), other = NewDb();
            using (var d = Open(db))
            {
                // Each database is detached through the name prompt and its confirmation. After
                // the loop, neither name may remain in sys.databases.
                foreach (var name in new[] { db, other })
                {
                    d.Call("DetachDatabase");
                    Driver.Click(Prompt(name), "OK");
                    Driver.Answer($"Detach database [{name}]?", "Yes");
                    Driver.Answer($"Database [{name}] detached.");
                }
                Assert.Equal(0, Driver.Exec("master", $"SELECT COUNT(*) FROM sys.databases WHERE name IN (N'{db}', N'{other}')"));
                string ldf = Path.Combine(Driver.Home, "sql", db + "_log.ldf"), otherLdf = Path.Combine(Driver.Home, "sql", other + "_log.ldf");
                // Detaching must leave both of db's files on disk.
                Assert.True(File.Exists(Mdf(db)) && File.Exists(ldf));

                Attach(d, "withlog_" + db, Mdf(db), ldf);
                Assert.Equal(300, Driver.Exec("withlog_" + db, "SELECT COUNT(*) FROM Big"));
                // The database attached with its own log reports the SIMPLE recovery model.
                Assert.Equal("SIMPLE", Driver.Exec("master", $"SELECT recovery_model_desc FROM sys.databases WHERE name = N'withlog_{db}'"));

                // Keeps the log's content so it can be compared after the mismatched attach.
                string chosenLog = File.ReadAllText(ldf);
                Attach(d, "mismatch_" + other, Mdf(other), ldf);
                // Attaching other's data file with db's log moves that log aside to ldf + ".old",
                // unchanged.
                Assert.Equal(chosenLog, File.ReadAllText(ldf + ".old"));
                // The log path must not end up holding a copy of other's own log.
                Assert.False(File.Exists(ldf) && File.ReadAllText(ldf) == File.ReadAllText(otherLdf));
                Assert.Equal(2, Driver.Exec("mismatch_" + other, "SELECT COUNT(*) FROM Small"));
            }
        }

        private static Form Prompt(string value)
        {
            // Takes the first open form that has a text box and an OK button, whatever its title.
            // The filter passed to Type accepts every text box.
            var f = Driver.WaitForm(x => x.Controls.OfType<TextBox>().Any() && x.Controls.OfType<Button>().Any(b => b.Text == "OK"), "prompt");
            Driver.Type(f, t => true, value);
            return f;
        }

        [Fact]
        public void ChangeRecoveryModelShrinkLogAndFileSizes()
        {
            string db = NewDb();
            using (var d = Open(db))
            {
                d.Call("ChangeRecoveryModel");
                var f = Driver.WaitForm(x => x.Text.StartsWith("Change Recovery Model"), "recovery form");
                // Index 1 in the first combo box is the choice that the asserted FULL model comes
                // from.
                Driver.OnUi(() => Driver.All(f).OfType<ComboBox>().First().SelectedIndex = 1);
                Driver.Click(f, "Apply");
                Driver.Answer("Recovery model set to FULL.");
                Assert.Equal("FULL", Driver.Exec("master", $"SELECT recovery_model_desc FROM sys.databases WHERE name = N'{db}'"));

                // 40000 characters are appended to the log so that the shrink has something to
                // remove; afterwards the file must be under 100 bytes.
                File.AppendAllText(Path.Combine(Driver.Home, "sql", db + "_log.ldf"), new string('x', 40000));
                d.Call("ShrinkLogFile");
                Driver.Answer("Shrink the transaction log file", "Yes");
                Driver.Answer("Log file shrunk successfully.");
                Assert.True(new FileInfo(Path.Combine(Driver.Home, "sql", db + "_log.ldf")).Length < 100);

                d.Call("ViewDatabaseFiles");
                var grid = Driver.WaitForm(x => x.Text.StartsWith("Database File Sizes"), "file sizes");
                var rows = Driver.OnUi(() => Driver.All(grid).OfType<DataGridView>().First().Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + "|" + r.Cells[1].Value + "|" + r.Cells[2].Value).ToList());
                // The grid lists exactly two files, in this order: the data file as ROWS and
                // <db>_log as LOG, each with its full path.
                Assert.Equal(new[] { $"{db}|ROWS|{Mdf(db)}", $"{db}_log|LOG|{Path.Combine(Driver.Home, "sql", db + "_log.ldf")}" }, rows);
            }
        }

        [Fact]
        public void EmergencyRecoveryBringsASuspectDatabaseBackOnline()
        {
            string db = NewDb();
            // The header is spoiled before any Driver connects, and the server then reports the
            // database as SUSPECT.
            Damage(db, 1, 16);
            Assert.Equal("SUSPECT", Driver.Exec("master", $"SELECT state_desc FROM sys.databases WHERE name = N'{db}'"));
            using (var d = new Driver())
            {
                d.License();
                // Connect gets no database name here, since the suspect one cannot be opened. The
                // name is supplied in the recovery prompt instead.
                d.Connect();
                d.Call("EmergencyRecovery");
                Driver.Click(Prompt(db), "OK");
                Driver.Answer($"EMERGENCY RECOVERY on [{db}]", "Yes");
                // The result box must mention the rebuilt header, the database must return ONLINE,
                // and Small must still hold its two rows.
                Assert.Contains("the database file header has been rebuilt", Driver.Answer($"Emergency recovery on [{db}] reported"));
                Assert.Equal("ONLINE", Driver.Exec("master", $"SELECT state_desc FROM sys.databases WHERE name = N'{db}'"));
                Assert.Equal(2, Driver.Exec(db, "SELECT COUNT(*) FROM Small"));
            }
        }

        [Fact]
        public void RepairNeedsSingleUserAndAttachRefusesBadFiles()
        {
            string db = NewDb();
            // Runs SQL directly without the window. A rebuild repair is refused while the database
            // is not in single-user mode, with a set error number.
            var e = Assert.Throws<SqlException>(() => Driver.Exec("master", $"DBCC CHECKDB (N'{db}', REPAIR_REBUILD)"));
            Assert.Equal(7919, e.Number);
            string junk = Path.Combine(Driver.Home, "junk.mdf");
            File.WriteAllText(junk, "not a database file at all, just some text to fill a header of a hundred bytes or so ......");
            // Attaching a text file, a missing file and a database whose name already exists, and
            // listing files from a non-backup, each fail with their own SqlException number.
            Assert.Equal(5172, Assert.Throws<SqlException>(() => Driver.Exec("master", $"CREATE DATABASE [j] ON (FILENAME = N'{junk}') FOR ATTACH_REBUILD_LOG")).Number);
            Assert.Equal(5120, Assert.Throws<SqlException>(() => Driver.Exec("master", $"CREATE DATABASE [j] ON (FILENAME = N'{junk}.missing') FOR ATTACH_REBUILD_LOG")).Number);
            Assert.Equal(1801, Assert.Throws<SqlException>(() => Driver.Exec("master", $"CREATE DATABASE [{db}] ON (FILENAME = N'{Mdf(db)}') FOR ATTACH_REBUILD_LOG")).Number);
            Assert.Equal(3241, Assert.Throws<SqlException>(() => Driver.Exec("master", $"RESTORE FILELISTONLY FROM DISK = N'{junk}'")).Number);
        }
    }
}
