/*
 * Exercises the main window's SQL Server maintenance tools. Each test prepares a database directly
 * over SqlClient, often with a second session or user, calls the handler the menu would call, then
 * reads the grid form or message it opens. The helpers find the newest visible form by title
 * prefix, turn its first DataGridView into dictionaries from column name to text, and select a row
 * by cell value so the form's action buttons act on it. Several tests act, run the tool again and
 * expect its all-clear message.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace DataRepairPro.Tests
{
    /// <summary>Diagnostics and the session and user jobs, through the main window, on the SQL Server stand-in.</summary>
    public class DiagnosticsTests
    {
        /// <summary>
        /// Opens a separate session with pooling off, so disposing it closes the connection and a
        /// killed session is never handed back from a pool. The caller owns the connection and
        /// disposes it.
        /// </summary>
        private static SqlConnection Login(string db, string user = "sa", string password = "master@123")
        {
            var c = new SqlConnection($"Data Source={Driver.SqlAddress};Initial Catalog={db};User ID={user};Password={password};Pooling=false");
            c.Open();
            return c;
        }

        private static Driver Open(string db)
        {
            var d = new Driver();
            d.License();
            d.Connect(db);
            return d;
        }

        /// <summary>
        /// Matches on a title prefix, so a title with more text after it still matches; WaitForm
        /// returns the newest visible match.
        /// </summary>
        private static Form Grid(string title) { return Driver.WaitForm(f => f.Text.StartsWith(title), title); }

        /// <summary>
        /// Only the form's first grid is read. Each row becomes a map from column Name, not header
        /// text, to the cell value through Convert.ToString, so null cells become empty strings.
        /// </summary>
        private static List<Dictionary<string, string>> Rows(Form f)
        {
            return Driver.OnUi(() =>
            {
                var g = Driver.All(f).OfType<DataGridView>().First();
                return g.Rows.Cast<DataGridViewRow>().Select(r => g.Columns.Cast<DataGridViewColumn>().ToDictionary(c => c.Name, c => Convert.ToString(r.Cells[c.Index].Value))).ToList();
            });
        }

        /// <summary>
        /// Clears the selection first so only the matching row is selected. First throws when no
        /// row has that value, which fails the test.
        /// </summary>
        private static void Select(Form f, string column, string value)
        {
            Driver.OnUi(() =>
            {
                var g = Driver.All(f).OfType<DataGridView>().First();
                g.ClearSelection();
                g.Rows.Cast<DataGridViewRow>().First(r => Convert.ToString(r.Cells[column].Value) == value).Selected = true;
            });
        }

        [Fact]
        public void KillActiveConnectionsEndsTheChosenSession()
        {
            string db = Driver.NewDatabase("CREATE TABLE T (X INT)");
            using (var other = Login(db))
            using (var d = Open(db))
            {
                // The @@SPID of the second session is the session id the Active Connections grid
                // should list.
                string spid = Convert.ToString(new SqlCommand("SELECT @@SPID", other).ExecuteScalar());
                d.Call("KillConnections");
                var grid = Grid($"Active Connections — [{db}]");
                Assert.Contains(Rows(grid), r => r["spid"] == spid && r["Login"] == "sa" && r["Database_"] == db);
                Select(grid, "spid", spid);
                Driver.Click(grid, "Kill Selected");
                // Answering Yes must report exactly one connection killed, after which any command
                // on the killed session throws.
                Driver.Answer("Kill 1 connection(s)?", "Yes");
                Driver.Answer("1 connection(s) killed.");
                Assert.ThrowsAny<Exception>(() => new SqlCommand("SELECT 1", other).ExecuteScalar());
            }
        }

        [Fact]
        public void ErrorLogListsEventsNewestFirst()
        {
            string db = Driver.NewDatabase();
            // A wrong password makes Open throw before Dispose is reached, and it puts a "Login
            // failed" entry in the error log after the database's start-up entry.
            Assert.Throws<SqlException>(() => Login(db, "sa", "wrong").Dispose());
            using (var d = Open(db))
            {
                d.Call("ViewErrorLog");
                var rows = Rows(Grid("SQL Server Error Log"));
                // Newest first means the later login failure sits above the earlier start-up line.
                // For example, failed at 0 and started at 3 passes; started at 0 gives the empty
                // range 0..-1 and fails, as does a missing entry at -1.
                int failed = rows.FindIndex(r => r["Text"].StartsWith("Login failed for user 'sa'."));
                int started = rows.FindIndex(r => r["Text"] == $"Starting up database '{db}'.");
                Assert.InRange(failed, 0, started - 1);
                Assert.True(DateTime.Parse(rows[0]["LogDate"]) >= DateTime.Parse(rows[rows.Count - 1]["LogDate"]));
            }
        }

        [Fact]
        public void IndexFragmentationReportsAFragmentedIndexUntilRebuilt()
        {
            // The 20 batches of 100 rows insert 2000 random seven-digit keys, each padded with 250
            // 'w' characters, in random order into IX_Words_Word. The test relies on this to leave
            // the index fragmented and over 50 pages; seed 7 makes the data the same on every run.
            string db = Driver.NewDatabase("CREATE TABLE Words (Id INT IDENTITY(1,1) PRIMARY KEY, Word NVARCHAR(200)); CREATE INDEX IX_Words_Word ON Words (Word)");
            var random = new Random(7);
            for (int batch = 0; batch < 20; batch++)
                Driver.Exec(db, "INSERT INTO Words (Word) VALUES " + string.Join(", ", Enumerable.Range(0, 100).Select(_ => $"(N'{random.Next(1000000):D7}{new string('w', 250)}')")));
            using (var d = Open(db))
            {
                d.Call("ViewIndexFragmentation");
                var row = Rows(Grid("Index Fragmentation")).Single(r => r["IndexName"] == "IX_Words_Word");
                Assert.Equal("Words", row["TableName"]);
                Assert.True(int.Parse(row["Pages"]) > 50);
                Assert.StartsWith("REBUILD", row["Recommendation"]);
                Driver.Click(Grid("Index Fragmentation"), "Close");

                // Rebuilding every index of every table, run from master through USE, must bring
                // the index back to an OK recommendation.
                Driver.Exec("master", $"USE [{db}]; EXEC sp_MSforeachtable 'ALTER INDEX ALL ON ? REBUILD WITH (ONLINE=OFF)'");
                d.Call("ViewIndexFragmentation");
                Assert.Equal("OK", Rows(Grid("Index Fragmentation")).Single(r => r["IndexName"] == "IX_Words_Word")["Recommendation"]);
            }
        }

        [Fact]
        public void MissingIndexSuggestionGoesOnceTheIndexExists()
        {
            string db = Driver.NewDatabase("CREATE TABLE Orders (Id INT IDENTITY(1,1) PRIMARY KEY, CustomerId INT, Total DECIMAL(10,2)); INSERT INTO Orders (CustomerId, Total) VALUES (1, 5), (2, 7)");
            // Three identical queries filtering on the unindexed CustomerId column are what the
            // grid is expected to report as 3 seeks.
            using (var c = Login(db))
                for (int i = 0; i < 3; i++) new SqlCommand("SELECT * FROM dbo.Orders WHERE CustomerId = 2", c).ExecuteScalar();
            using (var d = Open(db))
            {
                d.Call("ViewMissingIndexes");
                var grid = Grid("Missing Index Suggestions");
                var row = Rows(grid).Single();
                Assert.Equal("Orders", row["TableName"]);
                Assert.Equal("3", row["Seeks"]);
                // The index name has a generated part. Splitting "CREATE INDEX [IX_missing_X] ON
                // ..." on '_' and ']' gives "CREATE INDEX [IX", "missing", "X", so piece 2 is that
                // part, and the rest of the statement must match exactly.
                Assert.Equal($"CREATE INDEX [IX_missing_{row["CreateSQL"].Split('_', ']')[2]}] ON [{db}].[dbo].[Orders]([CustomerId])", row["CreateSQL"]);
                Driver.Click(grid, "Close");
                // Running the suggested statement creates the index, after which the tool must
                // report no results.
                Driver.Exec(db, row["CreateSQL"]);
                d.Call("ViewMissingIndexes");
                Driver.Answer("No results returned.");
            }
        }

        [Fact]
        public void ActiveLongQueryIsListedAndKilledThenAllClear()
        {
            string db = Driver.NewDatabase();
            var other = Login(db);
            string spid = Convert.ToString(new SqlCommand("SELECT @@SPID", other).ExecuteScalar());
            // The second session runs a 30-second WAITFOR in the background under a 60-second
            // command timeout, so it is still running when the tool looks and ends early only if
            // it is killed.
            var waiting = Task.Run(() => new SqlCommand("WAITFOR DELAY '00:00:30'", other) { CommandTimeout = 60 }.ExecuteNonQuery());
            using (var d = Open(db))
            {
                // A short pause lets the WAITFOR reach the server before the tool queries it.
                System.Threading.Thread.Sleep(300);
                d.Call("ViewActiveBlocking");
                var grid = Grid("Active Blocking & Long Queries");
                var row = Rows(grid).Single(r => r["SPID"] == spid);
                Assert.Equal("WAITFOR", row["WaitType"]);
                Assert.Equal("WAITFOR DELAY '00:00:30'", row["SQLText"]);
                Select(grid, "SPID", spid);
                Driver.Click(grid, "Kill Selected SPID");
                Driver.Answer($"Kill SPID {spid}?", "Yes");
                d.WaitLog($"Killed SPID {spid}");
                // Killing the session makes the background command fail, so waiting on the task
                // throws within 10 seconds; a task still running would return false instead, and
                // the assertion would fail.
                Assert.ThrowsAny<Exception>(() => waiting.Wait(10000));
                Driver.Click(grid, "Close");
                d.Call("ViewActiveBlocking");
                Driver.Answer("No active long-running or blocking queries.");
            }
        }

        [Fact]
        public void OrphanedUserIsListedAndAutoFixedOnceItsLoginExistsAgain()
        {
            // A random suffix keeps the login name unique, because logins live at server level and
            // outlive the test database.
            string user = "clerk" + Guid.NewGuid().ToString("N").Substring(0, 6);
            Driver.Exec("master", $"CREATE LOGIN [{user}] WITH PASSWORD = 'Pa55word!'");
            string db = Driver.NewDatabase($"CREATE USER [{user}] FOR LOGIN [{user}]");
            using (Login(db, user, "Pa55word!")) { }
            // Dropping the login leaves the database user without a login, which the tool lists as
            // ORPHANED.
            Driver.Exec("master", $"DROP LOGIN [{user}]");
            using (var d = Open(db))
            {
                d.Call("FixOrphanedUsers");
                var grid = Grid($"Orphaned Users in [{db}]");
                Assert.Equal("ORPHANED", Rows(grid).Single(r => r["DBUser"] == user)["Status"]);
                // Recreating a login with the same name, under a different password, gives
                // Auto-Fix a login to map the user back to.
                Driver.Exec("master", $"CREATE LOGIN [{user}] WITH PASSWORD = 'Other1!'");
                Select(grid, "DBUser", user);
                Driver.Click(grid, "Auto-Fix Selected");
                Driver.Answer("1 user(s) fixed.");
                Driver.Click(grid, "Close");
                d.Call("FixOrphanedUsers");
                Driver.Answer($"No orphaned users found in [{db}].");
            }
        }

        [Fact]
        public void KillAndAutoFixRefuseWhatIsNotThere()
        {
            string db = Driver.NewDatabase("CREATE USER [ghost] WITHOUT LOGIN");
            // Both statements fail on a target that does not exist: KILL of a session id no
            // session holds, and AUTO_FIX of a user created WITHOUT LOGIN when no login of that
            // name exists. The test pins the SqlException numbers the server returns.
            Assert.Equal(6106, Assert.Throws<SqlException>(() => Driver.Exec("master", "KILL 32000")).Number);
            Assert.Equal(15291, Assert.Throws<SqlException>(() => Driver.Exec(db, "EXEC sp_change_users_login 'AUTO_FIX', N'ghost'")).Number);
        }
    }
}
