/*
 * Copies tables between SQL Server and an Access file over OleDb in both directions, runs a
 * multi-step repair and maintenance sequence on the active SQL database, and provides the form's
 * shared helpers: a text prompt, error reporting, a result grid window, connection guards, and
 * create and drop database commands. Each copy method first reads column metadata and maps every
 * type through one of the two mapper methods. It then issues a CREATE TABLE and streams rows
 * through one reused parameterized INSERT. The repair sequence runs on a background thread over a
 * single connection opened on master and reports through UpdateProgress, which moves itself onto
 * the UI thread. Most members depend on the shared sqlServerName and sqlActiveDb fields, and
 * GetSqlConnection supplies every SQL connection used here.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Management;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DatabaseRecoverySuite
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Creates an Access table shaped like a SQL table in the active database, then copies all
        /// of its rows over accessConn. The SQL connection is opened and disposed here; accessConn
        /// must already be open and stays owned by the caller.
        /// </summary>
        private void ExportSqlTableToAccess(string sqlTableName, OleDbConnection accessConn)
        {
            // Get column metadata from SQL
            string[] parts = sqlTableName.Split('.');
            // A two-part name splits into schema and table, so "sales.Orders" gives "sales" and
            // "Orders". Any other name keeps schema "dbo" and uses the whole text, so "Orders"
            // gives "dbo" and "Orders", and "a.b.c" gives "dbo" and "a.b.c".
            string schema  = parts.Length == 2 ? parts[0] : "dbo";
            string tname   = parts.Length == 2 ? parts[1] : sqlTableName;
            string accessTable = tname; // keep same name in Access

            // The source database is always the form's sqlActiveDb, not a parameter.
            using (var sc = GetSqlConnection(sqlActiveDb))
            {
                sc.Open();
                // Build CREATE TABLE for Access
                var colMeta = new System.Data.DataTable();
                // INFORMATION_SCHEMA returns the columns in table order, and that order becomes
                // the column order of the Access CREATE TABLE.
                using (var cm = new SqlCommand(
                    "SELECT COLUMN_NAME, DATA_TYPE, CHARACTER_MAXIMUM_LENGTH, " +
                    "NUMERIC_PRECISION, NUMERIC_SCALE, IS_NULLABLE " +
                    "FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA=@s AND TABLE_NAME=@t " +
                    "ORDER BY ORDINAL_POSITION", sc))
                {
                    cm.Parameters.AddWithValue("@s", schema);
                    cm.Parameters.AddWithValue("@t", tname);
                    using (var r = cm.ExecuteReader()) colMeta.Load(r);
                }

                var sb = new System.Text.StringBuilder();
                sb.AppendFormat("CREATE TABLE [{0}] (", accessTable.Replace("]","]]"));
                var colDefs = new System.Collections.Generic.List<string>();
                foreach (DataRow col in colMeta.Rows)
                {
                    string cn  = col["COLUMN_NAME"].ToString();
                    string ct  = col["DATA_TYPE"].ToString();
                    // Non-character columns report a NULL length, which becomes 0 here. MAX types
                    // report -1, which the mapper turns into MEMO or LONGBINARY.
                    int cLen   = col["CHARACTER_MAXIMUM_LENGTH"] == DBNull.Value ? 0
                                 : Convert.ToInt32(col["CHARACTER_MAXIMUM_LENGTH"]);
                    string accessType = MapSqlTypeToAccess(ct, cLen);
                    colDefs.Add(string.Format("[{0}] {1}", cn.Replace("]","]]"), accessType));
                }
                sb.Append(string.Join(", ", colDefs.ToArray()));
                sb.Append(")");
                // Any failure of the CREATE is ignored, so an existing Access table of that name
                // is reused as-is and the rows are appended to it.
                try { new OleDbCommand(sb.ToString(), accessConn).ExecuteNonQuery(); }
                catch { } // table may already exist

                // Copy data
                using (SqlCommand sc2 = LongCmd(
                    string.Format("SELECT * FROM [{0}].[{1}]", schema, tname), sc))
                using (SqlDataReader dr = sc2.ExecuteReader())
                {
                    // When the SQL table has no rows, the method returns after the CREATE, leaving
                    // an empty Access table.
                    if (!dr.HasRows) { return; }
                    var cols = new System.Collections.Generic.List<string>();
                    for (int i = 0; i < dr.FieldCount; i++)
                        cols.Add("[" + dr.GetName(i).Replace("]","]]") + "]");
                    // OleDb binds "?" placeholders by position, so the parameters added below must
                    // follow the same order as the column list. A table with three columns gives
                    // "?, ?, ?".
                    string ph = string.Join(", ", System.Array.ConvertAll(cols.ToArray(),
                                    _ => "?"));
                    using (var ai = new OleDbCommand(
                        string.Format("INSERT INTO [{0}] ({1}) VALUES ({2})",
                        accessTable.Replace("]","]]"), string.Join(", ", cols.ToArray()), ph),
                        accessConn))
                    {
                        // The parameters are added without types, so each one takes its type from
                        // the value assigned to it for each row.
                        for (int i = 0; i < dr.FieldCount; i++)
                            ai.Parameters.Add(new OleDbParameter());

                        while (dr.Read())
                        {
                            // The same parameter objects are refilled for each row, and SQL NULLs
                            // are passed on as DBNull.
                            for (int i = 0; i < dr.FieldCount; i++)
                                ai.Parameters[i].Value = dr.IsDBNull(i) ? DBNull.Value : dr.GetValue(i);
                            // A row that fails to insert is skipped silently, and the loop moves
                            // on to the next row.
                            try { ai.ExecuteNonQuery(); } catch { }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns false when a SQL table of that name already exists or when Access reports no
        /// columns for the table. It returns true once the table has been created, even when there
        /// are no rows to copy. Errors from the CREATE TABLE are not caught here and reach the
        /// caller.
        /// </summary>
        private bool ImportAccessTableToSql(string accessTableName,
            OleDbConnection accessConn, string targetDb)
        {
            using (var sc = GetSqlConnection(targetDb))
            {
                sc.Open();
                // Check if table already exists in SQL
                using (var checkCmd = new SqlCommand(
                    "SELECT COUNT(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME=@t", sc))
                {
                    // The check matches on the table name alone, so a table of that name in any
                    // schema of targetDb counts as existing.
                    checkCmd.Parameters.AddWithValue("@t", accessTableName);
                    if ((int)checkCmd.ExecuteScalar() > 0)
                    {
                        // Invoke runs the log call on the UI thread, so the skip message can be
                        // logged even when this method runs on a worker thread.
                        this.Invoke(new Action(() => AddLog("  Skipped [" + accessTableName +
                            "] — already exists in SQL.", true)));
                        return false;
                    }
                }

                // Read schema from Access
                System.Data.DataTable schema = accessConn.GetOleDbSchemaTable(
                    OleDbSchemaGuid.Columns, new object[] { null, null, accessTableName, null });

                // Restrictions of null, null, name and null select the columns of this one table
                // only. A missing table or a null schema ends the import before anything is
                // created in SQL Server.
                if (schema == null || schema.Rows.Count == 0) { return false; }

                // Sorting by ordinal position puts colDefs and colNames into table order, matching
                // the order of the SELECT * reader used below.
                schema.DefaultView.Sort = "ORDINAL_POSITION ASC";
                System.Data.DataTable sortedCols = schema.DefaultView.ToTable();

                // Build CREATE TABLE for SQL
                var sb = new System.Text.StringBuilder();
                sb.AppendFormat("CREATE TABLE [{0}] (", accessTableName.Replace("]","]]"));
                var colDefs = new System.Collections.Generic.List<string>();
                var colNames = new System.Collections.Generic.List<string>();

                foreach (DataRow col in sortedCols.Rows)
                {
                    string cn    = col["COLUMN_NAME"].ToString();
                    colNames.Add(cn);
                    // The DATA_TYPE column of the schema table holds the numeric OleDbType code,
                    // which is cast back to the enum for the mapper.
                    OleDbType ot = (OleDbType)(int)col["DATA_TYPE"];
                    int cLen     = col["CHARACTER_MAXIMUM_LENGTH"] == DBNull.Value ? 0
                                     : Convert.ToInt32(col["CHARACTER_MAXIMUM_LENGTH"]);
                    string sqlType = MapOleDbTypeToSql(ot, cLen);
                    // Every column is created nullable, and the new table has no keys or indexes.
                    colDefs.Add(string.Format("[{0}] {1} NULL", cn.Replace("]","]]"), sqlType));
                }

                sb.Append(string.Join(", ", colDefs.ToArray()));
                sb.Append(")");
                new SqlCommand(sb.ToString(), sc).ExecuteNonQuery();

                // Copy data
                string colList = string.Join(", ", System.Array.ConvertAll(colNames.ToArray(),
                    c => "[" + c.Replace("]","]]") + "]"));

                using (var ac = new OleDbCommand("SELECT * FROM [" + accessTableName.Replace("]","]]") + "]", accessConn))
                using (var adr = ac.ExecuteReader())
                {
                    // The SQL table now exists, so an empty source still counts as a successful
                    // import.
                    if (!adr.HasRows) { return true; } // table created, empty data

                    // Build INSERT via parameters
                    string ph = string.Join(", ", System.Array.ConvertAll(colNames.ToArray(),
                        c => "@" + System.Text.RegularExpressions.Regex.Replace(c, "[^A-Za-z0-9_]", "_")));

                    // Each placeholder is the column name with every character outside A-Z, a-z,
                    // 0-9 and underscore replaced by an underscore, so "Unit Price" becomes
                    // "@Unit_Price". The parameters below are named the same way so that they
                    // match.
                    using (var si = LongCmd(string.Format(
                        "INSERT INTO [{0}] ({1}) VALUES ({2})",
                        accessTableName.Replace("]","]]"), colList, ph), sc))
                    {
                        // Each parameter starts as NVarChar, so the text values set in the loop
                        // below are converted by SQL Server on insert.
                        for (int i = 0; i < colNames.Count; i++)
                            si.Parameters.Add(new SqlParameter(
                                "@" + System.Text.RegularExpressions.Regex.Replace(colNames[i], "[^A-Za-z0-9_]", "_"),
                                SqlDbType.NVarChar)); // Use NVarChar as safe default

                        while (adr.Read())
                        {
                            // Every value but binary data is sent as its ToString text in the
                            // current culture, and SQL Server converts it to the column type on
                            // insert; bytes go as VarBinary. Index i must mean the same column in
                            // adr and colNames. This relies on SELECT * and the sorted schema both
                            // following ordinal position.
                            for (int i = 0; i < colNames.Count; i++)
                            {
                                // A null field is passed as the DBNull it reads as, and a byte
                                // array is passed unchanged. Every other value becomes text.
                                object v = adr.GetValue(i);
                                if (v is byte[]) si.Parameters[i].SqlDbType = SqlDbType.VarBinary;
                                si.Parameters[i].Value = adr.IsDBNull(i) || v is byte[] ? v : v.ToString();
                            }
                            // A row that fails to insert, for example on a failed conversion, is
                            // skipped without logging, and the copy continues.
                            try { si.ExecuteNonQuery(); } catch { }
                        }
                    }
                }
            }
            return true;
        }

        // Type mappers
        private static string MapSqlTypeToAccess(string sqlType, int maxLen)
        {
            // Type names are compared in lower case, so "INT" and "int" both map to INTEGER.
            switch (sqlType.ToLowerInvariant())
            {
                case "int": return "INTEGER";
                // bigint is stored as an Access FLOAT, and "binary" maps to LONGBINARY whatever
                // its length.
                case "bigint": return "FLOAT";
                case "smallint": case "tinyint": return "SHORT";
                case "bit": return "YESNO";
                case "float": case "real": return "DOUBLE";
                case "decimal": case "numeric": case "money": case "smallmoney": return "CURRENCY";
                case "datetime": case "date": case "time":
                case "datetime2": case "smalldatetime": return "DATETIME";
                case "uniqueidentifier": return "TEXT(38)";
                case "xml": case "ntext": case "text": return "MEMO";
                case "binary":
                case "image": return "LONGBINARY";
                case "varbinary":
                    // Up to 510 bytes gives a sized column, so varbinary(100) becomes BINARY(100).
                    // A length of 0, -1 for MAX, or more than 510 becomes LONGBINARY.
                    return (maxLen > 0 && maxLen <= 510) ? "BINARY(" + maxLen.ToString() + ")" : "LONGBINARY";
                default:
                    // Every other type, including all character types, becomes TEXT up to 255
                    // characters. So nvarchar(50) gives TEXT(50), while varchar(300) or
                    // nvarchar(max) with length -1 gives MEMO.
                    return (maxLen > 0 && maxLen <= 255) ? "TEXT(" + maxLen.ToString() + ")" : "MEMO";
            }
        }

        /// <summary>
        /// Maps an OleDb column type from the Access schema to a SQL Server column type for the
        /// CREATE TABLE built during import.
        /// </summary>
        private static string MapOleDbTypeToSql(System.Data.OleDb.OleDbType t, int maxLen)
        {
            switch (t)
            {
                case System.Data.OleDb.OleDbType.Integer: return "INT";
                case System.Data.OleDb.OleDbType.BigInt: return "BIGINT";
                case System.Data.OleDb.OleDbType.SmallInt:
                case System.Data.OleDb.OleDbType.UnsignedSmallInt: return "SMALLINT";
                case System.Data.OleDb.OleDbType.TinyInt:
                case System.Data.OleDb.OleDbType.UnsignedTinyInt: return "TINYINT";
                case System.Data.OleDb.OleDbType.Boolean: return "BIT";
                case System.Data.OleDb.OleDbType.Single:
                case System.Data.OleDb.OleDbType.Double: return "FLOAT";
                case System.Data.OleDb.OleDbType.Currency:
                case System.Data.OleDb.OleDbType.Decimal:
                // Every exact numeric, including Currency, gets a fixed DECIMAL(18,4), whatever
                // its source precision.
                case System.Data.OleDb.OleDbType.Numeric: return "DECIMAL(18,4)";
                case System.Data.OleDb.OleDbType.Date:
                case System.Data.OleDb.OleDbType.DBDate:
                case System.Data.OleDb.OleDbType.DBTime:
                case System.Data.OleDb.OleDbType.DBTimeStamp: return "DATETIME";
                case System.Data.OleDb.OleDbType.Guid: return "UNIQUEIDENTIFIER";
                case System.Data.OleDb.OleDbType.Binary:
                case System.Data.OleDb.OleDbType.VarBinary:
                case System.Data.OleDb.OleDbType.LongVarBinary: return "VARBINARY(MAX)";
                case System.Data.OleDb.OleDbType.LongVarChar:
                case System.Data.OleDb.OleDbType.LongVarWChar: return "NVARCHAR(MAX)";
                case System.Data.OleDb.OleDbType.Char:
                case System.Data.OleDb.OleDbType.WChar:
                case System.Data.OleDb.OleDbType.VarChar:
                case System.Data.OleDb.OleDbType.VarWChar:
                    // Character columns become NVARCHAR of their own length up to 4000, so
                    // VarWChar 80 gives NVARCHAR(80). A length of 0 or anything above 4000, such
                    // as 5000, gives NVARCHAR(MAX).
                    return (maxLen > 0 && maxLen <= 4000)
                        ? "NVARCHAR(" + maxLen.ToString() + ")" : "NVARCHAR(MAX)";
                default: return "NVARCHAR(MAX)";
            }
        }
        /// <summary>
        /// Sets the repair progress bar and logs a status line. It can be called from any thread.
        /// </summary>
        private void UpdateProgress(int value, string statusMsg)
        {
            // Off the UI thread, the method calls itself again through Invoke and waits for it, so
            // the control updates below always run on the UI thread.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(() => UpdateProgress(value, statusMsg)));
                return;
            }
            // A value outside 0 to 100, such as -1, leaves the bar unchanged, so a caller can log
            // a message without moving the bar.
            if (value >= 0 && value <= 100) prgRepair.Value = value;
            // A null or empty message updates only the bar and writes nothing to the log.
            if (!string.IsNullOrEmpty(statusMsg)) AddLog(statusMsg, false);
        }

        /// <summary>
        /// Runs the whole integrity, maintenance, repair and shrink sequence on the active database
        /// after a confirmation. The work happens on a background thread so the form stays
        /// responsive.
        /// </summary>
        private void BtnExecuteMaint_Click(object sender, EventArgs e)
        {
            // The sequence is passed as a callback to CheckPaymentAndProceed along with its label,
            // and nothing runs unless that method invokes the callback.
            CheckPaymentAndProceed(() =>
            {
                // With no active database, the callback returns before any dialog or UI change.
                if (string.IsNullOrEmpty(sqlActiveDb)) return;
                if (System.Windows.Forms.MessageBox.Show(
                    $"Start full automated repair sequence on database [{sqlActiveDb}]?\n\n" +
                    "This will check integrity, rebuild indexes, update stats, run standard repairs, and shrink database files.",
                    "Confirm Full Repair",
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Exclamation) != System.Windows.Forms.DialogResult.Yes) return;

                AddLog($"Starting full automated database repair sequence for [{sqlActiveDb}].");
                // The button is disabled until the finally block on the worker thread turns it
                // back on, so a second sequence cannot start while one is running.
                btnExecuteMaint.Enabled = false;
                btnExecuteMaint.Text = "Repairing...";
                prgRepair.Value = 0;
                prgRepair.Visible = true;

                // IsBackground lets the process exit even while the sequence is still running.
                new Thread(() =>
                {
                    // Only an exception that escapes all the steps, such as a failure to open the
                    // master connection, clears this flag. Each step catches and logs its own
                    // failures, so the sequence continues past them.
                    bool success = true;
                    try
                    {
                        // 1. MAINTENANCE: Check Integrity
                        UpdateProgress(5, "Verifying database integrity (DBCC CHECKDB)...");
                        // One master connection is used for every step, and the USE statements in
                        // steps 2 and 3 leave it in the target database's context for the steps
                        // after them.
                        using (var mConn = GetSqlConnection("master"))
                        {
                            mConn.Open();
                            var checkCmd = LongCmd(
                                $@"DBCC CHECKDB (N'{sqlActiveDb.Replace("'", "''")}') WITH ALL_ERRORMSGS, NO_INFOMSGS", mConn);
                            string checkErrors = "";
                            SqlInfoMessageEventHandler checkHandler = (s, ev) => { checkErrors += ev.Message + "\n"; };
                            // With this flag set, SQL errors of lower severity arrive as
                            // InfoMessage events instead of exceptions, so the handler collects
                            // CHECKDB's findings as text.
                            mConn.FireInfoMessageEventOnUserErrors = true;
                            mConn.InfoMessage += checkHandler;
                            // An exception thrown anyway is added to the same text, so any failure
                            // also counts as detected errors.
                            try { checkCmd.ExecuteNonQuery(); }
                            catch (Exception ex) { checkErrors += ex.Message + "\n"; }
                            finally { mConn.InfoMessage -= checkHandler; mConn.FireInfoMessageEventOnUserErrors = false; }

                            // With NO_INFOMSGS only findings and errors make checkErrors
                            // non-empty. The result only changes the message; steps 2 to 7 run
                            // either way.
                            UpdateProgress(25, string.IsNullOrEmpty(checkErrors) ? "Integrity check passed." : "Integrity errors detected. Proceeding with repairs.");
                            // The collected output is trimmed and written to the log as one error
                            // entry.
                            if (!string.IsNullOrEmpty(checkErrors)) AddLog("DBCC CHECKDB Output:\n" + checkErrors.Trim(), true);

                            // 2. MAINTENANCE: Rebuild Indexes
                            UpdateProgress(35, "Rebuilding database indexes...");
                            try
                            {
                                // sp_MSforeachtable runs the ALTER INDEX once for every user
                                // table, with ? replaced by each table's name. ONLINE=OFF rebuilds
                                // each index offline.
                                LongCmd($@"USE [{sqlActiveDb.Replace("]", "]]")}]; EXEC sp_MSforeachtable 'ALTER INDEX ALL ON ? REBUILD WITH (ONLINE=OFF)'", mConn).ExecuteNonQuery();
                                AddLog("Indexes rebuilt successfully.");
                            }
                            catch (Exception ex) { AddLog("Index rebuild failed: " + ex.Message, true); }

                            // 3. MAINTENANCE: Update Statistics
                            UpdateProgress(45, "Updating database statistics...");
                            try
                            {
                                // sp_updatestats runs in the database selected by the USE
                                // statement in the same batch.
                                LongCmd($@"USE [{sqlActiveDb.Replace("]", "]]")}]; EXEC sp_updatestats", mConn).ExecuteNonQuery();
                                AddLog("Database statistics updated.");
                            }
                            catch (Exception ex) { AddLog("Statistics update failed: " + ex.Message, true); }

                            // 4. REPAIR: Set database into SINGLE_USER mode
                            UpdateProgress(55, "Placing database in SINGLE_USER mode...");
                            try
                            {
                                try
                                {
                                    // ROLLBACK IMMEDIATE rolls back other sessions' open
                                    // transactions and disconnects them, which CHECKDB repair
                                    // options require. This connection then holds the single
                                    // allowed session.
                                    new SqlCommand($@"ALTER DATABASE [{sqlActiveDb.Replace("]", "]]")}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE", mConn).ExecuteNonQuery();

                                    // 5. REPAIR: Run DBCC CHECKDB REPAIR_REBUILD
                                    UpdateProgress(60, "Running DBCC CHECKDB with REPAIR_REBUILD...");
                                    var repCmd = LongCmd(
                                        $@"DBCC CHECKDB (N'{sqlActiveDb.Replace("'", "''")}', REPAIR_REBUILD) WITH ALL_ERRORMSGS, NO_INFOMSGS", mConn);
                                    string repairErrors = "";
                                    // A new collector is attached for the repair pass, so the
                                    // escalation test below sees only messages from
                                    // REPAIR_REBUILD.
                                    SqlInfoMessageEventHandler repairHandler = (s, ev) => { repairErrors += ev.Message + "\n"; };
                                    mConn.FireInfoMessageEventOnUserErrors = true;
                                    mConn.InfoMessage += repairHandler;
                                    try
                                    {
                                        // The escalation test below only looks for the word
                                        // "error" in any message, ignoring case.
                                        repCmd.ExecuteNonQuery();

                                        // Auto-escalate to REPAIR_ALLOW_DATA_LOSS if errors and repair couldn't fix them
                                        if (repairErrors.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0)
                                        {
                                            UpdateProgress(65, "REPAIR_REBUILD incomplete — escalating to REPAIR_ALLOW_DATA_LOSS...");
                                            AddLog("Warning: REPAIR_REBUILD could not fix all errors. Running REPAIR_ALLOW_DATA_LOSS (may lose some data).", error: true);
                                            try
                                            {
                                                var allowCmd = LongCmd(
                                                    $@"DBCC CHECKDB (N'{sqlActiveDb.Replace("'", "''")}', REPAIR_ALLOW_DATA_LOSS) WITH ALL_ERRORMSGS", mConn);
                                                // This pass omits NO_INFOMSGS and keeps running
                                                // under the same repair handler until the finally
                                                // block below removes it.
                                                allowCmd.ExecuteNonQuery();
                                                AddLog("REPAIR_ALLOW_DATA_LOSS completed.");
                                            }
                                            catch (Exception allowEx) { AddLog("REPAIR_ALLOW_DATA_LOSS failed: " + allowEx.Message, error: true); }
                                        }
                                        else { AddLog("Standard repair (REPAIR_REBUILD) executed successfully."); }
                                    }
                                    catch (Exception ex) { AddLog("Standard repair failed: " + ex.Message, true); }
                                    finally { mConn.InfoMessage -= repairHandler; mConn.FireInfoMessageEventOnUserErrors = false; }
                                }
                                catch (Exception ex) { AddLog("Repair setup failed: " + ex.Message, true); }
                            }
                            finally
                            {
                                // 6. RESTORE: Reset database into MULTI_USER mode
                                UpdateProgress(70, "Restoring database to MULTI_USER mode...");
                                try
                                {
                                    // This runs in the outer finally block, so the database is set
                                    // back to multi-user even when the single-user switch or the
                                    // repair failed.
                                    LongCmd($@"ALTER DATABASE [{sqlActiveDb.Replace("]", "]]")}] SET MULTI_USER WITH ROLLBACK IMMEDIATE", mConn).ExecuteNonQuery();
                                    AddLog("Database returned to MULTI_USER mode.");
                                }
                                catch (Exception ex) { AddLog("Failed to restore MULTI_USER mode: " + ex.Message, true); }
                            }

                            // 7. OPTIMIZATION: Shrink Database
                            UpdateProgress(85, "Optimizing and shrinking database files...");
                            try
                            {
                                // The value 10 asks SQL Server to leave about ten percent free
                                // space in the database files after the shrink.
                                LongCmd($@"DBCC SHRINKDATABASE (N'{sqlActiveDb.Replace("'", "''")}', 10)", mConn).ExecuteNonQuery();
                                AddLog("Database shrink complete.");
                            }
                            catch (Exception ex) { AddLog("Database shrink failed: " + ex.Message, true); }
                        }

                        // Reaching this point sets the bar to 100 even when some steps logged
                        // failures.
                        UpdateProgress(100, "Automated database repair complete!");
                    }
                    catch (Exception ex)
                    {
                        // Failures raised outside the steps are shown in a message box on the UI
                        // thread and logged as errors.
                        success = false;
                        this.Invoke(new Action(() =>
                        {
                            System.Windows.Forms.MessageBox.Show($"Automated repair failed:\n{ex.Message}", "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                            AddLog("Automated repair sequence failed: " + ex.Message, true);
                        }));
                    }
                    finally
                    {
                        // This block runs on every path. It turns the button back on, hides the
                        // bar, shows the success box only when the flag is still set, and reloads
                        // the table list.
                        this.Invoke(new Action(() =>
                        {
                            btnExecuteMaint.Enabled = true;
                            btnExecuteMaint.Text = "Execute Database Repair";
                            prgRepair.Visible = false;

                            if (success)
                            {
                                System.Windows.Forms.MessageBox.Show("Full automated database repair completed successfully!", "Repair Complete", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                            }

                            LoadLiveTables();
                        }));
                    }
                })
                { IsBackground = true }.Start();
            }, "Database Repair Sequence");
        }


        /// <summary>
        /// Shows a modal single-line input dialog and returns the trimmed text when the user
        /// presses OK. Cancel or closing the window returns null, so null means the user backed
        /// out, while an empty string means OK was pressed on blank input.
        /// </summary>
        private string PromptInput(string prompt, string title, string defaultVal = "")
        {
            Form dlg = new Form()
            {
                Text = title, Size = new Size(400, 140),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MaximizeBox = false, MinimizeBox = false,
                BackColor = Color.FromArgb(240, 243, 246),
                Font = new Font("Segoe UI", 9f)
            };
            dlg.Controls.Add(new Label { Text = prompt, Location = new Point(14, 14), AutoSize = true });
            TextBox txt = new TextBox
            {
                Location = new Point(14, 36), Size = new Size(360, 24), Text = defaultVal,
                BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle
            };
            dlg.Controls.Add(txt);
            Button ok = new Button
            {
                Text = "OK", Location = new Point(14, 72), Size = new Size(100, 30),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White, DialogResult = DialogResult.OK
            };
            ok.FlatAppearance.BorderSize = 0;
            Button cancel = new Button
            {
                Text = "Cancel", Location = new Point(120, 72), Size = new Size(100, 30),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(108, 117, 125),
                ForeColor = Color.White, DialogResult = DialogResult.Cancel
            };
            cancel.FlatAppearance.BorderSize = 0;
            dlg.Controls.AddRange(new Control[] { ok, cancel });
            // Because OK is the AcceptButton, pressing Enter confirms. The DialogResult set on
            // each button closes the dialog when that button is clicked.
            dlg.AcceptButton = ok;
            // The using block disposes the dialog after ShowDialog returns, and the text box value
            // is read before that disposal.
            using (dlg) return dlg.ShowDialog(this) == DialogResult.OK ? txt.Text.Trim() : null;
        }

        /// <summary>
        /// Reports an exception both in a message box and in the log, with the context prepended
        /// when one is given.
        /// </summary>
        private void ShowError(Exception ex, string context = "")
        {
            System.Windows.Forms.MessageBox.Show(
                string.IsNullOrEmpty(context) ? ex.Message : context + "\n\n" + ex.Message,
                "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            // A context of "Create database failed" produces the log line "Create database failed:
            // " followed by the exception message.
            AddLog((string.IsNullOrEmpty(context) ? "" : context + ": ") + ex.Message, true);
        }

        // Result grid window
        private void ShowResultGrid(string title, System.Data.DataTable dt, int width = 900, int height = 540,
            Action<DataGridView, Button> extraSetup = null)
        {
            // A null or empty table produces an information box and no grid window.
            if (dt == null || dt.Rows.Count == 0)
            { System.Windows.Forms.MessageBox.Show("No results returned.", title,
                MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            Form dlg = new Form
            {
                Text = title + " — " + dt.Rows.Count + " rows",
                Size = new Size(width, height), StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = true, BackColor = Color.White,
                Font = new Font("Segoe UI", 9f)
            };
            DataGridView grid = new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells,
                DataSource = dt, BackgroundColor = Color.White,
                ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
                {
                    BackColor = Color.FromArgb(224, 230, 242),
                    ForeColor = Color.FromArgb(33, 37, 41),
                    Font = new Font("Segoe UI", 9f, FontStyle.Bold)
                },
                EnableHeadersVisualStyles = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect
            };
            grid.RowTemplate.Height = 24;
            Panel bar = new Panel
            {
                Height = 44, Dock = DockStyle.Bottom,
                BackColor = Color.FromArgb(240, 243, 246)
            };
            Button close = new Button
            {
                Text = "Close", Location = new Point(10, 8), Size = new Size(110, 28),
                FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(108, 117, 125),
                ForeColor = Color.White
            };
            close.FlatAppearance.BorderSize = 0;
            close.Click += (s, e) => dlg.Close();
            bar.Controls.Add(close);
            // The extra button is created only when a callback is given. The callback receives the
            // grid and a blank button to label, color and wire up before the button is added to
            // the bar.
            if (extraSetup != null)
            {
                Button extra = new Button { Location = new Point(130, 8), Size = new Size(160, 28),
                    FlatStyle = FlatStyle.Flat, ForeColor = Color.White };
                extra.FlatAppearance.BorderSize = 0;
                extraSetup(grid, extra);
                bar.Controls.Add(extra);
            }
            // The Fill grid is added before the Bottom bar, so docking places the bar first and
            // the grid fills the space left above it.
            dlg.Controls.Add(grid); dlg.Controls.Add(bar);
            // The window is modal, and the using block disposes it once it closes.
            using (dlg) dlg.ShowDialog(this);
        }

        // Safe accessor helpers
        private bool RequireConnection()
        {
            // An empty server name counts as no connection, so the caller is warned and receives
            // false.
            if (string.IsNullOrEmpty(sqlServerName))
            { System.Windows.Forms.MessageBox.Show("Connect to SQL Server first.", "Not Connected", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
            return true;
        }
        private bool RequireDb()
        {
            // The connection is checked first, so only one warning appears even when both values
            // are missing.
            if (!RequireConnection()) return false;
            if (string.IsNullOrEmpty(sqlActiveDb))
            { System.Windows.Forms.MessageBox.Show("Select an active database first.", "No Database", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
            return true;
        }
        private string GetSelectedTableName()
        {
            // Returns null when no grid row is selected. Only the first cell of the first selected
            // row is read.
            if (dgvLiveTables.SelectedRows.Count == 0) return null;
            // Tag holds the raw table name when set; otherwise the cell value is used
            object cellVal = dgvLiveTables.SelectedRows[0].Cells[0].Value;
            string rawTag  = dgvLiveTables.SelectedRows[0].Cells[0].Tag as string;
            // A string Tag takes priority over the cell value. A null cell value with no Tag gives
            // null.
            return rawTag ?? (cellVal == null ? null : cellVal.ToString());
        }

        // ============================================================
        // DATABASE OPERATIONS
        // ============================================================
        private void RefreshDbList() { BtnSqlConnect_Click(null, null); }

        /// <summary>
        /// Creates a database on the connected server from a name the user types, then reloads the
        /// database list.
        /// </summary>
        private void CreateDatabase()
        {
            if (!RequireConnection()) return;
            string name = PromptInput("New database name:", "Create Database", "NewDatabase");
            // Cancelling the prompt ends the method without contacting the server. Any error from
            // the server, including one caused by a blank name, is reported through ShowError.
            if (name == null) return;
            try
            {
                using (var conn = GetSqlConnection("master")) { conn.Open();
                    // The name is bracket-quoted with any "]" doubled, so "a]b" is sent as [a]]b].
                    LongCmd($@"CREATE DATABASE [{name.Replace("]","]]")}]", conn).ExecuteNonQuery(); }
                AddLog("Database [" + name + "] created.");
                System.Windows.Forms.MessageBox.Show("✅ Database [" + name + "] created.", "Done", MessageBoxButtons.OK, MessageBoxIcon.Information);
                RefreshDbList();
            }
            catch (Exception ex) { ShowError(ex, "Create database failed"); }
        }

        /// <summary>
        /// Drops a database the user names, defaulting to the active one, after a license check, a
        /// connection check and a confirmation.
        /// </summary>
        private void DropDatabase()
        {
            // The license check comes before anything else, so an unlicensed user sees no prompt
            // at all.
            if (!CheckLicense("Drop Database")) return;
            if (!RequireConnection()) return;
            string name = PromptInput("Database name to DROP (irreversible):", "Drop Database", sqlActiveDb);
            if (name == null) return;
            if (System.Windows.Forms.MessageBox.Show(
                $"⚠ Permanently DROP database [{name}]?\n\nAll data will be LOST. This cannot be undone.",
                "Confirm Drop", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try
            {
                using (var conn = GetSqlConnection("master")) { conn.Open();
                    // Force single-user mode first
                    LongCmd($@"ALTER DATABASE [{name.Replace("]","]]")}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE", conn).ExecuteNonQuery();
                    // The DROP follows the single-user switch on the same connection, which has
                    // already disconnected other sessions that could make the DROP fail.
                    LongCmd($@"DROP DATABASE [{name.Replace("]","]]")}]", conn).ExecuteNonQuery(); }
                AddLog("Database [" + name + "] dropped.");
                System.Windows.Forms.MessageBox.Show("✅ Database [" + name + "] dropped.", "Done", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Dropping the active database clears sqlActiveDb and the selection, so RequireDb
                // and the repair sequence no longer target it.
                if (sqlActiveDb == name) { sqlActiveDb = ""; cmbSqlDb.SelectedIndex = -1; }
                RefreshDbList();
            }
            catch (Exception ex) { ShowError(ex, "Drop database failed"); }
        }
    }
}
