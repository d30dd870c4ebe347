/*
 * Adds table-level data tools to the main form: a streaming JSON export, a column
 * find-and-replace, a duplicate-group report and a launcher for an analytics window. It also
 * defines a panel that paints a QR-style square. Each table tool takes the table name from the
 * current selection or, if nothing is selected, from a prompt. It then builds a bracketed
 * schema.table identifier by doubling any ']' before splicing it into SQL, while user values
 * travel as parameters. Export and find-and-replace run inside CheckPaymentAndProceed; duplicate
 * detection and the analyzer call CheckLicense first. Export does its database work on a
 * background thread and sends progress and completion back through Invoke, while the other tools
 * run on the UI thread.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Collections.Generic;
using System.Management;
using System.Diagnostics;
using System.ServiceProcess;
namespace DatabaseRecoverySuite
{
    public partial class MainForm : Form
    {
        // ---------------------------------------------------------
        // JSON EXPORT
        // ---------------------------------------------------------
        private void ExportToJson()
        {
            CheckPaymentAndProceed(delegate
            {
                string tbl = GetSelectedTableName();
                // With nothing selected, a database must be active before a name is asked for, and
                // cancelling the prompt (null) abandons the export.
                if (tbl == null) { if (!RequireDb()) return; tbl = PromptInput("Table name to export:", "Export to JSON", ""); if (tbl == null) return; }

                // The suggested file name drops the schema part, so 'sales.Orders' suggests
                // 'Orders.json'.
                using (var savf = new SaveFileDialog { Title = "Save JSON File", Filter = "JSON File (*.json)|*.json", FileName = (tbl.Contains(".") ? tbl.Split('.')[1] : tbl) + ".json", DefaultExt = "json" })
                {
                    if (savf.ShowDialog() != DialogResult.OK) return;
                    string savePath = savf.FileName;
                    // The bar is reset and shown here on the UI thread, because the worker touches
                    // it only through Invoke.
                    prgRepair.Value = 0; prgRepair.Visible = true;
                    // As a background thread, the worker does not keep the process alive if the
                    // application exits during an export.
                    new Thread(delegate()
                    {
                        try
                        {
                            long rows = 0;
                            string[] parts = tbl.Split('.');
                            // Two-part names become [schema].[table] and anything else is wrapped
                            // whole, so 'my]tbl' becomes [my]]tbl]. Doubling ']' keeps the name
                            // inside its brackets.
                            string safeTbl = parts.Length == 2 ? "[" + parts[0].Replace("]", "]]") + "].[" + parts[1].Replace("]", "]]") + "]" : "[" + tbl.Replace("]", "]]") + "]";
                            // The writer overwrites any existing file (append is false) and writes
                            // UTF-8 with a byte-order mark.
                            using (SqlConnection conn = GetSqlConnection(sqlActiveDb))
                            using (StreamWriter sw = new StreamWriter(savePath, false, new System.Text.UTF8Encoding(true)))
                            {
                                conn.Open();
                                // Rows are written as they are read, so the table is never held in
                                // memory. An empty table yields "[\n]".
                                sw.Write("[");
                                bool first = true;
                                using (SqlCommand cmd = LongCmd("SELECT * FROM " + safeTbl, conn))
                                using (SqlDataReader rd = cmd.ExecuteReader())
                                {
                                    // Column names are read once, before the loop, and reused as
                                    // the object keys for every row.
                                    int colCount = rd.FieldCount;
                                    string[] colNames = new string[colCount];
                                    for (int c = 0; c < colCount; c++) colNames[c] = rd.GetName(c);
                                    while (rd.Read())
                                    {
                                        // The comma is written before every object except the
                                        // first, so no comma follows the last row.
                                        if (!first) sw.Write(",");
                                        sw.Write("\n  {");
                                        for (int c = 0; c < colCount; c++)
                                        {
                                            if (c > 0) sw.Write(", ");
                                            sw.Write("\"" + JsonEscape(colNames[c]) + "\": ");
                                            // SQL NULL becomes JSON null and booleans become true
                                            // or false. Numeric CLR types are written bare with
                                            // the invariant culture, so decimal 1234.5 stays
                                            // 1234.5 rather than 1234,5. Every other type is
                                            // written quoted, as its escaped ToString().
                                            if (rd.IsDBNull(c)) sw.Write("null");
                                            else { Type t = rd.GetFieldType(c); if (t == typeof(bool)) sw.Write((bool)rd.GetValue(c) ? "true" : "false"); else if (t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte) || t == typeof(decimal) || t == typeof(float) || t == typeof(double)) sw.Write(Convert.ToString(rd.GetValue(c), System.Globalization.CultureInfo.InvariantCulture)); else sw.Write("\"" + JsonEscape(rd.GetValue(c).ToString()) + "\""); }
                                        }
                                        sw.Write("}"); first = false;
                                        // Progress updates every 1,000 rows and is rows/100 capped
                                        // at 95. At 5,000 rows the bar shows 50, and from 9,500
                                        // rows on it holds at 95 until completion sets 100. Invoke
                                        // blocks the worker until the UI thread applies the
                                        // update.
                                        if (++rows % 1000 == 0) { this.Invoke(new Action(delegate { prgRepair.Value = Math.Min(95, (int)(rows / 100)); })); }
                                    }
                                }
                                sw.Write("\n]");
                            }
                            // This runs after both usings have closed, so the file is flushed and
                            // FileInfo sees its final size. The size is whole KB, so a 900-byte
                            // file reports 0 KB.
                            this.Invoke(new Action(delegate
                            {
                                prgRepair.Value = 100; prgRepair.Visible = false;
                                long sz = new System.IO.FileInfo(savePath).Length / 1024;
                                AddLog(string.Format("JSON export: {0:N0} rows → {1} ({2} KB)", rows, savePath, sz), false);
                                // Answering Yes passes the path to Process.Start, which opens the
                                // file with the program the shell associates with .json.
                                if (MessageBox.Show(string.Format("✅ Exported {0:N0} rows to JSON.\n\nOpen file?", rows), "Done", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                                    Process.Start(savePath);
                            }));
                        }
                        catch (Exception ex) { this.Invoke(new Action(delegate { prgRepair.Visible = false; ShowError(ex, "JSON export failed"); })); }
                    }) { IsBackground = true }.Start();
                }
            }, "Export to JSON");
        }

        /// <summary>
        /// Backslash is replaced first so that the backslashes added for quotes and control
        /// characters are not doubled again. Only these five characters are rewritten. Callers pass
        /// column names or ToString() of non-null values.
        /// </summary>
        private static string JsonEscape(string s) { return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t"); }

        // ---------------------------------------------------------
        // FIND & REPLACE IN DATA
        // ---------------------------------------------------------
        private void FindReplaceInData()
        {
            CheckPaymentAndProceed(delegate
            {
                string tbl = GetSelectedTableName();
                // Same resolution as the export: a database is required only when the name has to
                // be typed, and a cancelled prompt stops here.
                if (tbl == null) { if (!RequireDb()) return; tbl = PromptInput("Table name:", "Find & Replace", ""); if (tbl == null) return; }

                var textCols = new System.Collections.Generic.List<string>();
                try
                {
                    using (SqlConnection conn = GetSqlConnection(sqlActiveDb))
                    {
                        conn.Open();
                        var parts = tbl.Split('.');
                        // Only character column types are listed, so the chosen column is always
                        // one the REPLACE in Apply is run against; text and ntext are cast to
                        // NVARCHAR(MAX) there, since REPLACE rejects them.
                        SqlCommand cmd = new SqlCommand("SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA=@s AND TABLE_NAME=@t AND DATA_TYPE IN ('varchar','nvarchar','char','nchar','text','ntext') ORDER BY ORDINAL_POSITION", conn);
                        // A name with no dot is looked up in the dbo schema, and the given text is
                        // compared as the table name.
                        cmd.Parameters.AddWithValue("@s", parts.Length == 2 ? parts[0] : "dbo"); cmd.Parameters.AddWithValue("@t", parts.Length == 2 ? parts[1] : tbl);
                        using (SqlDataReader rd = cmd.ExecuteReader()) while (rd.Read()) textCols.Add(rd.GetString(0));
                    }
                }
                catch (Exception ex) { ShowError(ex, ""); return; }
                // An empty list covers both a table without character columns and a name that
                // matched nothing, and it stops before the dialog is built.
                if (textCols.Count == 0) { MessageBox.Show("No text columns found in [" + tbl + "].", "No Text Columns"); return; }

                Form dlg = new Form { Text = "Find && Replace — [" + tbl + "]", Size = new Size(440, 250), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, MaximizeBox = false, BackColor = Color.FromArgb(240, 243, 246), Font = new Font("Segoe UI", 9F) };
                dlg.Controls.Add(new Label { Text = "Column:", Location = new Point(14, 14), AutoSize = true });
                // The list holds at least one item at this point, so index 0 is valid and
                // SelectedItem is non-null in both click handlers.
                ComboBox cmbCol = new ComboBox { Location = new Point(14, 34), Size = new Size(400, 24), DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Color.White }; cmbCol.Items.AddRange(textCols.ToArray()); cmbCol.SelectedIndex = 0; dlg.Controls.Add(cmbCol);
                dlg.Controls.Add(new Label { Text = "Find (exact text):", Location = new Point(14, 68), AutoSize = true });
                TextBox txtFind = new TextBox { Location = new Point(14, 88), Size = new Size(400, 24), BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle }; dlg.Controls.Add(txtFind);
                dlg.Controls.Add(new Label { Text = "Replace with:", Location = new Point(14, 122), AutoSize = true });
                TextBox txtReplace = new TextBox { Location = new Point(14, 142), Size = new Size(400, 24), BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle }; dlg.Controls.Add(txtReplace);
                Button btnPreview = new Button { Text = "Preview Count", Location = new Point(14, 180), Size = new Size(130, 32), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(224, 230, 242), ForeColor = Color.FromArgb(0, 90, 158) }; btnPreview.FlatAppearance.BorderSize = 0;
                Button btnApply = new Button { Text = "Apply Replace", Location = new Point(152, 180), Size = new Size(130, 32), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(0, 120, 215), ForeColor = Color.White }; btnApply.FlatAppearance.BorderSize = 0;
                // Setting DialogResult lets this button close the modal dialog without a click
                // handler.
                Button btnCancel = new Button { Text = "Cancel", Location = new Point(290, 180), Size = new Size(124, 32), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(108, 117, 125), ForeColor = Color.White, DialogResult = DialogResult.Cancel }; btnCancel.FlatAppearance.BorderSize = 0;
                dlg.Controls.AddRange(new Control[] { btnPreview, btnApply, btnCancel });

                btnPreview.Click += delegate(object s, EventArgs e)
                {
                    // An empty search does nothing, since the pattern '%%' would match every
                    // non-null value.
                    if (string.IsNullOrEmpty(txtFind.Text)) return;
                    string col = cmbCol.SelectedItem.ToString();
                    string[] parts = tbl.Split('.'); string safeTbl = parts.Length == 2 ? "[" + parts[0].Replace("]", "]]") + "].[" + parts[1].Replace("]", "]]") + "]" : "[" + tbl.Replace("]", "]]") + "]";
                    // The text is LIKE-escaped and wrapped in %, so 'a_b' counts only values that
                    // contain the literal 'a_b' anywhere. COUNT(*) returns int, so the cast holds.
                    try { using (SqlConnection conn = GetSqlConnection(sqlActiveDb)) { conn.Open(); SqlCommand cmd = new SqlCommand("SELECT COUNT(*) FROM " + safeTbl + " WHERE [" + col.Replace("]", "]]") + "] LIKE @pat ESCAPE '\\'", conn); cmd.Parameters.AddWithValue("@pat", "%" + LikeEscape(txtFind.Text) + "%"); int cnt = (int)cmd.ExecuteScalar(); MessageBox.Show(cnt + " row(s) contain '" + txtFind.Text + "' in [" + col + "].", "Preview Count"); } }
                    catch (Exception ex) { ShowError(ex, ""); }
                };
                btnApply.Click += delegate(object s, EventArgs e)
                {
                    if (string.IsNullOrEmpty(txtFind.Text)) return;
                    string col = cmbCol.SelectedItem.ToString();
                    // Nothing is written unless the user confirms. Declining leaves the dialog
                    // open.
                    if (MessageBox.Show(string.Format("UPDATE [{0}] in all matching rows of [{1}]?", col, tbl), "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                    string[] parts = tbl.Split('.'); string safeTbl = parts.Length == 2 ? "[" + parts[0].Replace("]", "]]") + "].[" + parts[1].Replace("]", "]]") + "]" : "[" + tbl.Replace("]", "]]") + "]";
                    try
                    {
                        int affected = 0;
                        // The WHERE clause uses the escaped pattern, while REPLACE gets the raw
                        // find text, so both look for the same literal string. Only rows that
                        // already contain it are rewritten, and ExecuteNonQuery returns how many.
                        using (SqlConnection conn = GetSqlConnection(sqlActiveDb)) { conn.Open(); SqlCommand cmd = new SqlCommand("UPDATE " + safeTbl + " SET [" + col.Replace("]", "]]") + "] = REPLACE(CAST([" + col.Replace("]", "]]") + "] AS NVARCHAR(MAX)), @find, @replace) WHERE [" + col.Replace("]", "]]") + "] LIKE @pat ESCAPE '\\'", conn); cmd.Parameters.AddWithValue("@pat", "%" + LikeEscape(txtFind.Text) + "%"); cmd.Parameters.AddWithValue("@find", txtFind.Text); cmd.Parameters.AddWithValue("@replace", txtReplace.Text); affected = cmd.ExecuteNonQuery(); }
                        AddLog(string.Format("Find & Replace: {0} rows updated in [{1}].[{2}].", affected, tbl, col), false);
                        MessageBox.Show("✅ " + affected + " row(s) updated.", "Done", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // After a successful update the dialog closes with OK. After an error it
                        // stays open, so the user can change the inputs and retry.
                        dlg.DialogResult = DialogResult.OK; dlg.Close();
                    }
                    catch (Exception ex) { ShowError(ex, ""); }
                };
                // The using disposes the dialog and its controls once ShowDialog returns,
                // whichever button closed it.
                using (dlg) dlg.ShowDialog(this);
            }, "Find & Replace");
        }

        /// <summary>Makes %, _, [ and the escape character itself match literally in LIKE ... ESCAPE '\'.</summary>
        private static string LikeEscape(string s) { return s.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_").Replace("[", "\\["); }

        // ---------------------------------------------------------
        // DETECT DUPLICATE RECORDS
        // ---------------------------------------------------------
        private void DetectDuplicateRows()
        {
            // The license is checked before the active database, so an unlicensed user is stopped
            // before any database prompt.
            if (!CheckLicense("Detect Duplicate Rows")) return;
            if (!RequireDb()) return;
            string tbl = GetSelectedTableName();
            if (tbl == null) { tbl = PromptInput("Table name:", "Detect Duplicates", ""); if (tbl == null) return; }

            var cols = new System.Collections.Generic.List<string>();
            // All columns are listed in ordinal order here, not only text columns, since any type
            // can be grouped. A name without a dot uses the dbo schema.
            try { using (SqlConnection conn = GetSqlConnection(sqlActiveDb)) { conn.Open(); var parts = tbl.Split('.'); SqlCommand c = new SqlCommand("SELECT COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA=@s AND TABLE_NAME=@t ORDER BY ORDINAL_POSITION", conn); c.Parameters.AddWithValue("@s", parts.Length == 2 ? parts[0] : "dbo"); c.Parameters.AddWithValue("@t", parts.Length == 2 ? parts[1] : tbl); using (SqlDataReader rd = c.ExecuteReader()) while (rd.Read()) cols.Add(rd.GetString(0)); } }
            catch (Exception ex) { ShowError(ex, ""); return; }

            // The user picks a subset of the columns, and a cancelled or empty choice ends without
            // querying.
            var selected = ShowTableSelectionDialog(cols, "Select columns to check for duplicates");
            if (selected == null || selected.Count == 0) return;

            try
            {
                DataTable dt = new DataTable();
                using (SqlConnection conn = GetSqlConnection(sqlActiveDb))
                {
                    conn.Open(); var parts = tbl.Split('.');
                    string safeTbl = parts.Length == 2 ? "[" + parts[0].Replace("]", "]]") + "].[" + parts[1].Replace("]", "]]") + "]" : "[" + tbl.Replace("]", "]]") + "]";
                    // Each chosen column is bracketed with ']' doubled. The same list is used in
                    // both SELECT and GROUP BY, so the two always agree.
                    string safeCols = string.Join(", ", selected.ConvertAll(col => "[" + col.Replace("]", "]]") + "]").ToArray());
                    // Rows are grouped on the chosen columns, and only groups with more than one
                    // row are kept, largest first. For example, three rows sharing ('Ann', 'NY')
                    // give one result row with DuplicateCount 3. GROUP BY puts NULLs together, so
                    // rows with NULL in the same grouped columns count as duplicates.
                    using (SqlDataAdapter ada = new SqlDataAdapter("SELECT " + safeCols + ", COUNT(*) AS DuplicateCount FROM " + safeTbl + " GROUP BY " + safeCols + " HAVING COUNT(*) > 1 ORDER BY COUNT(*) DESC", conn)) ada.Fill(dt);
                }
                if (dt.Rows.Count == 0) { MessageBox.Show("✅ No duplicate rows found in [" + tbl + "] for the selected columns.", "No Duplicates", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // The logged figure counts value groups, not individual duplicate rows.
                AddLog(string.Format("Found {0} duplicate value groups in [{1}].", dt.Rows.Count, tbl), false);
                ShowResultGrid("Duplicate Rows in [" + tbl + "]", dt, 900, 500, null);
            }
            catch (Exception ex) { ShowError(ex, "Duplicate detection failed"); }
        }

        // ---------------------------------------------------------
        // BUSINESS ANALYZER
        // ---------------------------------------------------------
        private void OpenBusinessAnalyzer()
        {
            if (!CheckLicense("Database Analytics Suite")) return;
            if (!RequireDb()) return;
            // The analytics form receives the current server, credentials and active database, and
            // is disposed when its modal session ends.
            using (var w = new DatabaseAnalyticsForm(sqlServerName, sqlUser, sqlPass, sqlActiveDb))
                w.ShowDialog(this);
        }

        /// <summary>
        /// The path is resolved once, when the class is initialized, under the current user's
        /// roaming application-data folder.
        /// </summary>
        private static readonly string LicenseFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DataRepairPro", "license.dat");

    }

    /// <summary>
    /// Panel that paints a QR-style square: three corner finder squares, a scatter of black cells
    /// and a central box labelled UPI. The cells come from a generator with a constant seed, so the
    /// picture depends only on the panel size.
    /// </summary>
    public class QrCodePanel : Panel
    {
        public QrCodePanel()
        {
            // Double buffering draws each paint off-screen first, so repaints do not flicker.
            this.DoubleBuffered = true;
            this.BackColor = Color.White;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (Pen border = new Pen(Color.FromArgb(220, 224, 230), 1))
                g.DrawRectangle(border, 0, 0, this.Width - 1, this.Height - 1);

            // The square leaves a margin of at least 15 pixels on each side. For example, a
            // 200×180 panel gives qrSize 150 placed at (25, 15).
            int qrSize = Math.Min(this.Width, this.Height) - 30;
            int qrX = (this.Width - qrSize) / 2;
            int qrY = (this.Height - qrSize) / 2;

            g.FillRectangle(Brushes.White, qrX, qrY, qrSize, qrSize);
            // Finders take a quarter of the side, while the grid skips 7×7 cells at three corners.
            // With qrSize 150, finders are 37 pixels and the skipped corners 49, which leaves a
            // white gap around each finder.
            int finder = qrSize / 4;
            DrawFinderPattern(g, qrX, qrY, finder);
            DrawFinderPattern(g, qrX + qrSize - finder, qrY, finder);
            DrawFinderPattern(g, qrX, qrY + qrSize - finder, finder);

            // Integer division can leave up to 20 pixels of the square without cells. With qrSize
            // 150 the cell is 7, so the grid covers 147 pixels.
            int cells = 21; int cell = qrSize / cells;
            // The fixed seed gives the same sequence on every paint, so repaints reproduce the
            // same cells instead of a new layout each time.
            Random rnd = new Random(42);
            for (int r = 0; r < cells; r++)
            for (int c = 0; c < cells; c++)
            {
                // These three checks skip the top-left, top-right and bottom-left 7×7 corners,
                // where the finder squares are drawn.
                if (r < 7 && c < 7) continue;
                if (r < 7 && c >= cells - 7) continue;
                if (r >= cells - 7 && c < 7) continue;
                // This skips the centre 5×5 cells (rows and columns 8 to 12 of 21), where the logo
                // box is drawn.
                if (r >= cells/2-2 && r <= cells/2+2 && c >= cells/2-2 && c <= cells/2+2) continue;
                // About 45 of every 100 remaining cells are filled black.
                if (rnd.Next(100) < 45) g.FillRectangle(Brushes.Black, qrX + c * cell, qrY + r * cell, cell, cell);
            }
            // The logo box is five cells wide and centred on the square. It is drawn after the
            // cells, so it covers anything beneath it.
            int logo = cell * 5;
            int logoX = qrX + (qrSize - logo) / 2;
            int logoY = qrY + (qrSize - logo) / 2;
            g.FillRectangle(Brushes.White, logoX, logoY, logo, logo);
            using (Pen lp = new Pen(Color.FromArgb(0, 120, 215), 1.5f))
                g.DrawRectangle(lp, logoX, logoY, logo-1, logo-1);
            using (Font f = new Font("Segoe UI", 8.5f, FontStyle.Bold))
            {
                using (StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString("UPI", f, Brushes.Black, new RectangleF(logoX, logoY, logo, logo), sf);
            }
        }
        /// <summary>
        /// Draws three nested squares: a black outer square, a white square inset by size/7 and a
        /// black core inset by twice that. With size 37 the inset is 5, giving squares of 37, 27
        /// and 17 pixels.
        /// </summary>
        private void DrawFinderPattern(Graphics g, int x, int y, int size)
        {
            g.FillRectangle(Brushes.Black, x, y, size, size);
            int inner = size / 7;
            g.FillRectangle(Brushes.White, x + inner, y + inner, size - 2 * inner, size - 2 * inner);
            int center = 2 * inner;
            g.FillRectangle(Brushes.Black, x + center, y + center, size - 4 * inner, size - 4 * inner);
        }
    }
}
