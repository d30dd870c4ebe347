/*
 * Drives the table and data jobs of the main window against a fresh database built from the Shop
 * script. Open creates that database and returns a licensed, connected Driver. Each test selects a
 * table, starts a job by method or click-handler name, fills any prompt, picks a file where one is
 * asked for, and answers the message boxes. It then checks the window, the written file or the
 * database through Driver.Exec. Shop gives two tables linked by a foreign key from Orders to
 * Customers, three customers of which two share Name and City, and two orders.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DatabaseRecoverySuite;
using Xunit;

namespace DataRepairPro.Tests
{
    /// <summary>The table and data jobs, through the main window, against the SQL Server stand-in.</summary>
    public class SqlJobTests
    {
        /// <summary>
        /// City is NVARCHAR(MAX) with a default, for the column and script tests. The foreign key
        /// from Orders blocks a plain drop of Customers.
        /// </summary>
        private const string Shop = @"
CREATE TABLE [dbo].[Customers] ([Id] INT IDENTITY(1,1) PRIMARY KEY, [Name] NVARCHAR(50) NOT NULL, [City] NVARCHAR(MAX) NULL DEFAULT N'Pune');
CREATE TABLE [dbo].[Orders] ([Id] INT IDENTITY(1,1) PRIMARY KEY, [CustomerId] INT FOREIGN KEY REFERENCES [Customers]([Id]), [Total] DECIMAL(10,2));
INSERT INTO [dbo].[Customers] ([Name], [City]) VALUES (N'Asha', N'Pune'), (N'Ravi', N'Delhi'), (N'Asha', N'Pune');
INSERT INTO [dbo].[Orders] ([CustomerId], [Total]) VALUES (1, 99.50), (2, 10);";

        /// <summary>
        /// The database name is returned so that tests can query it directly.
        /// </summary>
        private static Driver Open(out string db)
        {
            db = Driver.NewDatabase(Shop);
            var d = new Driver();
            d.License();
            d.Connect(db);
            return d;
        }

        private static Form Prompt(string title, string value)
        {
            // Waits for the form with exactly this title; every text box on it receives the value.
            var f = Driver.WaitForm(x => x.Text == title, title);
            Driver.Type(f, t => true, value);
            return f;
        }

        [Fact]
        public void ConnectListsDatabasesAndSelectingOneListsItsTables()
        {
            using (var d = Open(out string db))
            {
                Assert.Contains(db, Driver.OnUi(() => Driver.Get<ComboBox>(d.Form, "cmbSqlDb").Items.Cast<string>().ToList()));
                // Tables are listed with their schema, in name order.
                Assert.Equal(new[] { "dbo.Customers", "dbo.Orders" }, d.Tables);
                d.WaitLog("Loaded 2 tables. Database status: ONLINE");
            }
        }

        [Fact]
        public void WrongPasswordShowsTheConnectionError()
        {
            using (var d = new Driver())
            {
                // No License call is made here; the connection error alone is checked.
                d.Connect(password: "wrong");
                Assert.Contains("Login failed for user 'sa'.", Driver.Answer("Failed to connect to SQL Server"));
            }
        }

        [Fact]
        public void RowCountAndColumnDetails()
        {
            using (var d = Open(out _))
            {
                d.SelectTable("dbo.Customers");
                d.Call("ViewSelectedTableRowCount");
                Assert.Contains("contains 3 rows", Driver.Answer("rows."));
                d.Call("ViewSelectedTableColumns");
                string cols = Driver.Answer("Columns for table");
                Assert.Contains("Name  nvarchar(50)  NOT NULL", cols);
                // NVARCHAR(MAX) is reported with length -1.
                Assert.Contains("City  nvarchar(-1)  NULL", cols);
                Assert.Contains("Id  int  NOT NULL", cols);
            }
        }

        [Fact]
        public void DropTableIsRefusedWhileReferencedThenDropsTheReferencingTable()
        {
            using (var d = Open(out _))
            {
                d.SelectTable("dbo.Customers");
                Driver.Post(() => d.Invoke("BtnSqlDropTable_Click", null, EventArgs.Empty));
                Driver.Answer("Are you sure you want to drop table", "Yes");
                // Customers is refused because Orders still refers to it. Once Orders is dropped,
                // only Customers remains in the list.
                Assert.Contains("referenced by a FOREIGN KEY constraint", Driver.Answer("Failed to drop table"));
                d.SelectTable("dbo.Orders");
                Driver.Post(() => d.Invoke("BtnSqlDropTable_Click", null, EventArgs.Empty));
                Driver.Answer("Are you sure you want to drop table", "Yes");
                Driver.WaitUntil(() => d.Tables.SequenceEqual(new[] { "dbo.Customers" }), "table list without Orders");
            }
        }

        [Fact]
        public void ForceDropRemovesReferencingKeysAndTheTable()
        {
            using (var d = Open(out string db))
            {
                d.SelectTable("dbo.Customers");
                Driver.Post(() => d.Invoke("BtnSqlForceDrop_Click", null, EventArgs.Empty));
                Driver.Answer("FORCE DROP table", "Yes");
                Driver.WaitUntil(() => d.Tables.SequenceEqual(new[] { "dbo.Orders" }), "table list without Customers");
                // Force drop removes the foreign keys that refer to the table, and Orders keeps
                // its two rows.
                Assert.Equal(0, Driver.Exec(db, "SELECT COUNT(*) FROM sys.foreign_keys"));
                Assert.Equal(2, Driver.Exec(db, "SELECT COUNT(*) FROM Orders"));
            }
        }

        [Fact]
        public void TruncateEmptiesTheTable()
        {
            using (var d = Open(out string db))
            {
                d.SelectTable("dbo.Orders");
                d.Call("TruncateSelectedTable");
                Driver.Answer("Truncate table [dbo.Orders]?", "Yes");
                Driver.Answer("Table successfully truncated!");
                Assert.Equal(0, Driver.Exec(db, "SELECT COUNT(*) FROM Orders"));
            }
        }

        [Fact]
        public void RenameKeepsTheSchema()
        {
            using (var d = Open(out _))
            {
                d.SelectTable("dbo.Orders");
                d.Call("RenameSelectedTable");
                Driver.Click(Prompt("Rename Table", "Sales"), "Rename");
                // The renamed table keeps the dbo schema.
                Driver.WaitUntil(() => d.Tables.SequenceEqual(new[] { "dbo.Customers", "dbo.Sales" }), "renamed table");
            }
        }

        [Fact]
        public void ExportTableToCsvWritesHeaderAndRows()
        {
            using (var d = Open(out _))
            {
                string file = Path.Combine(Driver.Home, Guid.NewGuid() + ".csv");
                d.SelectTable("dbo.Customers");
                d.Call("ExportTableToCsv");
                Driver.ChooseFile(file);
                // The follow-up question on the completion box is answered No.
                Assert.Contains("Rows   : 3", Driver.Answer("Export complete!", "No"));
                // The CSV has a header line followed by the rows in Id order.
                Assert.Equal(new[] { "Id,Name,City", "1,Asha,Pune", "2,Ravi,Delhi", "3,Asha,Pune" }, File.ReadAllLines(file));
            }
        }

        [Fact]
        public void CreateAndDropDatabase()
        {
            using (var d = new Driver())
            {
                d.License();
                // Connects without a database, since these jobs work at server level.
                d.Connect();
                // A random name keeps repeated runs from colliding.
                string name = "made" + Guid.NewGuid().ToString("N").Substring(0, 6);
                d.Call("CreateDatabase");
                Driver.Click(Prompt("Create Database", name), "OK");
                Driver.Answer("created.");
                Driver.WaitUntil(() => Driver.Get<ComboBox>(d.Form, "cmbSqlDb").Items.Contains(name), "new database in the list");

                d.Call("DropDatabase");
                Driver.Click(Prompt("Drop Database", name), "OK");
                Driver.Answer("Permanently DROP database", "Yes");
                Driver.Answer("dropped.");
                Assert.Equal(0, Driver.Exec("master", $"SELECT COUNT(*) FROM sys.databases WHERE name = N'{name}'"));
            }
        }

        private static Form QueryRunner(Driver d)
        {
            d.Call("OpenQueryRunner");
            return Driver.WaitForm(f => f.Text.Contains("SQL Query Runner"), "query runner");
        }

        private static void Execute(Form runner, string sql)
        {
            // The SQL goes into the runner's first rich text box, and Execute is then clicked.
            Driver.OnUi(() => Driver.All(runner).OfType<RichTextBox>().First().Text = sql);
            Driver.Click(runner, "Execute");
        }

        [Fact]
        public void QueryRunnerShowsRowsAffectedCountsAndErrors()
        {
            using (var d = Open(out string db))
            {
                var runner = QueryRunner(d);
                Func<string, string> run = sql =>
                {
                    Execute(runner, sql);
                    string status = null;
                    // Polls the labels until one starts with the success or the error mark, and
                    // returns that text.
                    Driver.WaitUntil(() => (status = Driver.All(runner).OfType<Label>().Select(l => l.Text).FirstOrDefault(t => t.StartsWith("✅") || t.StartsWith("❌"))) != null, "query status");
                    return status;
                };
                // TOP 5 finds only the 3 rows that exist.
                Assert.StartsWith("✅ 3 rows", run("SELECT TOP 5 [Name] + N' / ' + [City] AS Who FROM dbo.Customers ORDER BY Id"));
                Assert.Equal("Asha / Pune", Driver.OnUi(() => Driver.All(runner).OfType<DataGridView>().First().Rows[0].Cells[0].Value));
                // Two customers share the matched name, so two rows change.
                Assert.StartsWith("✅ 2 row(s) affected", run("UPDATE dbo.Customers SET City = N'Mumbai' WHERE Name = N'Asha'"));
                // The batch inserts a row and then fails on a missing table. The error is shown,
                // and the count below shows the insert still took effect.
                Execute(runner, "INSERT INTO dbo.Customers ([Name]) VALUES (N'Once'); SELECT * FROM dbo.Nowhere");
                Assert.Contains("Invalid object name 'Nowhere'.", Driver.Answer("Invalid object"));
                Assert.Equal(1, Driver.Exec(db, "SELECT COUNT(*) FROM dbo.Customers WHERE Name = N'Once'"));
            }
        }

        [Fact]
        public void QueryRunnerRunsInTheDatabaseItShowsWhenTheActiveOneIsOffline()
        {
            using (var d = Open(out string db))
            {
                // The active database is taken offline before the runner opens.
                Driver.Exec("master", $"ALTER DATABASE [{db}] SET OFFLINE");
                var runner = QueryRunner(d);
                Execute(runner, "SELECT DB_NAME() AS Db");
                Driver.WaitUntil(() => Driver.All(runner).OfType<DataGridView>().First().Rows.Count == 1, "query result");
                // The query must run in the database shown in the runner's combo box: DB_NAME()
                // has to match its selected item.
                Assert.Equal(Driver.OnUi(() => Driver.All(runner).OfType<ComboBox>().First().SelectedItem), Driver.OnUi(() => Driver.All(runner).OfType<DataGridView>().First().Rows[0].Cells[0].Value));
                // Brought back online so that later use of the database still works.
                Driver.Exec("master", $"ALTER DATABASE [{db}] SET ONLINE");
            }
        }
    
        [Fact]
        public void ImportCsvCreatesATableThenAppendsToIt()
        {
            using (var d = Open(out string db))
            {
                string csv = Path.Combine(Driver.Home, "people.csv");
                // The quoted field contains a comma and must arrive as one value.
                File.WriteAllLines(csv, new[] { "Name,Note", "Mira,\"likes, commas\"", "Dev,plain" });
                // The first round creates People and the second appends to it, giving 4 rows.
                for (int round = 1; round <= 2; round++)
                {
                    d.Call("ImportFromCsv");
                    Driver.ChooseFile(csv);
                    Driver.Click(Prompt("Import CSV", "People"), "OK");
                    Assert.Contains("Inserted : 2 rows", Driver.Answer("Import complete!"));
                }
                Assert.Equal(4, Driver.Exec(db, "SELECT COUNT(*) FROM People"));
                Assert.Equal("likes, commas", Driver.Exec(db, "SELECT TOP 1 Note FROM People WHERE Name = N'Mira'"));
            }
        }

        [Fact]
        public void InsertScriptsQuoteTextAndKeepNumbers()
        {
            string db = Driver.NewDatabase(Shop + "CREATE TABLE [Scans] ([At] DATETIME, [Data] VARBINARY(10), [Ratio] FLOAT); INSERT INTO [Scans] VALUES ('2026-12-13 15:30:45.123', 0x0102FF, 2.5);");
            using (var d = new Driver())
            {
                d.License();
                d.Connect(db);
                // A German culture is set for new threads to check that scripted numbers keep '.'
                // as the decimal sign; the previous culture is restored in finally.
                var culture = System.Globalization.CultureInfo.DefaultThreadCurrentCulture;
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("de-DE");
                try
                {
                    foreach (var table in new[] { "dbo.Orders", "dbo.Scans" })
                    {
                        string file = Path.Combine(Driver.Home, Guid.NewGuid() + ".sql");
                        d.SelectTable(table);
                        d.Call("GenerateInsertScripts");
                        Driver.ChooseFile(file);
                        Driver.Answer("INSERT statements written.", "No");
                        // Text and dates are quoted with N'...', dates in T-separated form, binary
                        // is written as a hex literal, and decimals keep their scale.
                        Assert.Contains(table == "dbo.Orders" ? "INSERT INTO [dbo].[Orders] ([Id], [CustomerId], [Total]) VALUES (1, 1, 99.50);"
                            : "INSERT INTO [dbo].[Scans] ([At], [Data], [Ratio]) VALUES (N'2026-12-13T15:30:45.123', 0x0102FF, 2.5);", File.ReadAllLines(file));
                    }
                }
                finally { System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture; }
            }
        }

        [Fact]
        public void CreateTableScriptHasIdentityDefaultAndPrimaryKey()
        {
            using (var d = Open(out _))
            {
                string file = Path.Combine(Driver.Home, Guid.NewGuid() + ".sql");
                d.SelectTable("dbo.Customers");
                d.Call("GenerateCreateTableScript");
                Driver.ChooseFile(file);
                Driver.Answer("Script saved.", "No");
                string sql = File.ReadAllText(file);
                Assert.Contains("[Id] INT IDENTITY(1,1) NOT NULL", sql);
                Assert.Contains("[Name] NVARCHAR(50) NOT NULL", sql);
                // The default is scripted in parentheses.
                Assert.Contains("[City] NVARCHAR(MAX) NULL DEFAULT ('Pune')", sql);
                Assert.Contains("PRIMARY KEY ([Id])", sql);
            }
        }

        [Fact]
        public void ExportToJsonWritesTypedValues()
        {
            using (var d = Open(out _))
            {
                string file = Path.Combine(Driver.Home, Guid.NewGuid() + ".json");
                d.SelectTable("dbo.Orders");
                d.Call("ExportToJson");
                Driver.ChooseFile(file);
                Driver.Answer("Exported 2 rows to JSON.", "No");
                // Numbers are written unquoted, and the decimal keeps two places.
                Assert.Contains("{\"Id\": 1, \"CustomerId\": 1, \"Total\": 99.50}", File.ReadAllText(file));
            }
        }

        [Fact]
        public void FindAndReplacePreviewsThenUpdates()
        {
            using (var d = Open(out string db))
            {
                d.SelectTable("dbo.Customers");
                d.Call("FindReplaceInData");
                var dlg = Driver.WaitForm(f => f.Text.StartsWith("Find && Replace"), "find and replace");
                Driver.OnUi(() =>
                {
                    Driver.All(dlg).OfType<ComboBox>().First().SelectedItem = "City";
                    var boxes = Driver.All(dlg).OfType<TextBox>().ToList();
                    // The first text box takes the search text and the second takes the
                    // replacement.
                    boxes[0].Text = "Pune"; boxes[1].Text = "Pune City";
                });
                Driver.Click(dlg, "Preview Count");
                // Preview only counts the matches; nothing is updated until Apply Replace is
                // confirmed.
                Assert.StartsWith("2 row(s) contain 'Pune' in [City].", Driver.Answer("row(s) contain"));
                Driver.Click(dlg, "Apply Replace");
                Driver.Answer("UPDATE [City] in all matching rows", "Yes");
                Assert.Contains("2 row(s) updated.", Driver.Answer("row(s) updated."));
                Assert.Equal(2, Driver.Exec(db, "SELECT COUNT(*) FROM Customers WHERE City = N'Pune City'"));
            }
        }

        [Fact]
        public void DetectDuplicatesGroupsEqualRows()
        {
            using (var d = Open(out _))
            {
                d.SelectTable("dbo.Customers");
                d.Call("DetectDuplicateRows");
                var pick = Driver.WaitForm(f => f.Text == "Select columns to check for duplicates", "column choice");
                // Unchecking the first column, Id, makes rows compare on Name and City only.
                Driver.OnUi(() => { var list = Driver.All(pick).OfType<CheckedListBox>().First(); list.SetItemChecked(0, false); });
                Driver.Click(pick, "Start Conversion");
                var grid = Driver.WaitForm(f => f.Text.StartsWith("Duplicate Rows in [dbo.Customers]"), "duplicates grid");
                var row = Driver.OnUi(() => Driver.All(grid).OfType<DataGridView>().First().Rows.Cast<DataGridViewRow>().Select(r => string.Join("|", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))).ToList());
                // One group, the two equal customers, with its count of 2.
                Assert.Equal(new[] { "Asha|Pune|2" }, row);
            }
        }
    }
}
