/*
 * Two dialogs for moving data between Excel and SQL. SqlQueryForm runs typed SQL against either a
 * stored connection or a SQLite file named by DbPath, shows the rows in a grid and exposes them as
 * ResultData. ExcelToSqlForm copies a block of cell values into a DataTable. Its Generate method
 * turns that table into SQL text: column names come from the header row or Col1..ColN, and each
 * column type is guessed from its values. It writes one INSERT or UPDATE per data row and reruns
 * whenever the action, the header option or the regenerate button changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Excel = Microsoft.Office.Interop.Excel;
using ExcelDna.Integration;

namespace ExcelMergePlugin
{
    internal class SqlQueryForm : Form
    {
        /// <summary>
        /// When this holds a non-empty path, ExecuteSql opens a SQLite file at this path instead of
        /// the selected stored connection.
        /// </summary>
        public string DbPath { get; set; }
        /// <summary>
        /// Holds the table from the last successful query and stays null until one succeeds.
        /// </summary>
        public DataTable ResultData { get; private set; }
        private ComboBox _cmbConn;
        private Button _btnConnEdit;
        private TextBox _txtSql;
        private Button _btnExecute;
        private DataGridView _gridResult;
        private Label _lblStatus;

        public SqlQueryForm()
        {
            Initialize();
        }

        private void Initialize()
        {
            Text = "SQL 查询"; StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(950, 650);
            Font = new Font("微软雅黑", 9f);
            MinimumSize = new Size(750, 500);
            // Starts as Cancel so that closing the window without a successful query reports
            // Cancel; ExecuteSql switches it to OK.
            DialogResult = DialogResult.Cancel;

            var lblConn = new Label { Text = "连接:", AutoSize = true, Location = new Point(12, 16) };
            _cmbConn = new ComboBox { Location = new Point(56, 12), Width = 340, DropDownStyle = ComboBoxStyle.DropDownList };
            _btnConnEdit = new Button { Text = "管理", Location = new Point(404, 10), Width = 60, Height = 26 };
            // After the management dialog closes, the combo box is rebuilt so that added, removed
            // or re-defaulted connections show up.
            _btnConnEdit.Click += (s, e) => { new SqlConnConfigForm().ShowDialog(); RefreshConnections(); };

            var lblSql = new Label { Text = "SQL:", AutoSize = true, Location = new Point(12, 48) };
            _txtSql = new TextBox
            {
                Location = new Point(12, 68), Width = 910, Height = 160,
                Multiline = true, Font = new Font("Consolas", 10),
                ScrollBars = ScrollBars.Both, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                AcceptsReturn = true, AcceptsTab = true, WordWrap = false
            };

            _btnExecute = new Button { Text = "执行 (Ctrl+Enter)", Location = new Point(12, 234), Width = 130, Height = 30, BackColor = Color.FromArgb(0, 120, 80), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            _btnExecute.FlatAppearance.BorderSize = 0;
            _btnExecute.Click += (s, e) => ExecuteSql();

            _gridResult = new DataGridView
            {
                Location = new Point(12, 270), Width = 910, Height = 330,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, ReadOnly = true,
                BackgroundColor = Color.White, AutoGenerateColumns = true
            };

            _lblStatus = new Label { Text = "就绪", AutoSize = true, Location = new Point(150, 241), ForeColor = Color.FromArgb(100, 100, 100) };

            // Ctrl+Enter runs the query without leaving the SQL text box.
            _txtSql.KeyDown += (s, e) => { if (e.Control && e.KeyCode == Keys.Return) { ExecuteSql(); e.Handled = true; } };

            Controls.AddRange(new Control[] { lblConn, _cmbConn, _btnConnEdit, lblSql, _txtSql, _btnExecute, _lblStatus, _gridResult });

            RefreshConnections();
            ScreenHelper.Adapt(this);
        }

        private void RefreshConnections()
        {
            _cmbConn.Items.Clear();
            var conns = SqlConnStore.Load();
            foreach (var c in conns)
                _cmbConn.Items.Add(new ConnWrapper { Info = c });
            _cmbConn.DisplayMember = "Display";
            // default select
            var def = conns.FirstOrDefault(x => x.IsDefault);
            // Prefers the entry flagged IsDefault, located among the wrappers by Id. With no
            // default the first entry is chosen, and with an empty store nothing is selected.
            if (def != null) _cmbConn.SelectedIndex = _cmbConn.Items.Cast<ConnWrapper>().ToList().FindIndex(w => w.Info.Id == def.Id);
            else if (_cmbConn.Items.Count > 0) _cmbConn.SelectedIndex = 0;
        }

        private class ConnWrapper { public SqlConnInfo Info; public string Display => Info.Name + " (" + SqlDbFactory.DisplayName(Info.DbType) + ")"; }

        private void ExecuteSql()
        {
            // The trimmed text is what runs; blank or whitespace-only input stops with a prompt
            // before any connection is created.
            var sql = _txtSql.Text?.Trim();
            if (string.IsNullOrEmpty(sql)) { MessageBox.Show("请输入SQL语句", "提示"); return; }

            try
            {
                IDbConnection conn;
                // A stored connection is used only when one is selected and DbPath is empty;
                // otherwise a SQLite version 3 connection string is built from DbPath.
                if (_cmbConn.SelectedItem is ConnWrapper w && string.IsNullOrEmpty(DbPath))
                    conn = SqlDbFactory.Create(w.Info);
                else
                    conn = new System.Data.SQLite.SQLiteConnection("Data Source=" + DbPath + ";Version=3;");
                _lblStatus.Text = "执行中...";
                // The using block disposes the connection whichever branch created it, including
                // when Open or the reader throws.
                using (conn)
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        var dt = new DataTable();
                        using (var reader = cmd.ExecuteReader())
                        {
                            // DataTable.Load reads every result row and builds the columns from
                            // the reader's schema.
                            dt.Load(reader);
                        }
                        _gridResult.DataSource = dt;
                        ResultData = dt;
                        _lblStatus.Text = $"执行成功：{dt.Rows.Count} 行";
                        // Setting DialogResult on a form shown with ShowDialog closes it, so a
                        // successful query ends the dialog and the caller can read ResultData.
                        DialogResult = DialogResult.OK;
                    }
                }
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "执行失败";
                // Errors from connecting or executing are reported with the unwrapped exception
                // message, and ResultData and DialogResult keep their earlier values.
                MessageBox.Show("执行失败：" + ExceptionHelper.Unwrap(ex).Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }


    internal class ExcelToSqlForm : Form
    {
        private TextBox _txtOutput;
        private ComboBox _cmbAction;
        private CheckBox _chkIncludeHeader;
        private TextBox _txtTableName;
        private Button _btnGenerate;
        private Button _btnCopy;
        private Label _lblInfo;
        private DataTable _sourceData;

        /// <summary>
        /// Copies the cells into columns Col1..ColN one row at a time, so rangeData must cover the
        /// zero-based indices 0..rows-1 and 0..cols-1. It then builds the first preview.
        /// </summary>
        public ExcelToSqlForm(object[,] rangeData, int rows, int cols)
        {
            Initialize();
            _sourceData = new DataTable();
            for (int c = 0; c < cols; c++) _sourceData.Columns.Add($"Col{c + 1}");
            for (int r = 0; r < rows; r++)
            {
                var row = _sourceData.NewRow();
                for (int c = 0; c < cols; c++) row[c] = rangeData[r, c];
                _sourceData.Rows.Add(row);
            }
            _lblInfo.Text = $"已读取 {rows} 行 × {cols} 列";
            Generate();
        }

        private void Initialize()
        {
            Text = "Excel 选区 → SQL 生成器"; StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(780, 560); Font = new Font("微软雅黑", 9f); MinimumSize = new Size(600, 450);

            var lblAction = new Label { Text = "操作类型:", AutoSize = true, Location = new Point(12, 16) };
            _cmbAction = new ComboBox { Location = new Point(84, 12), Width = 140, DropDownStyle = ComboBoxStyle.DropDownList,
                Items = { "INSERT", "CREATE TABLE + INSERT", "UPDATE (第一列=主键)", "DELETE + INSERT" } };
            // Index 1 starts the form on CREATE TABLE + INSERT, and it is set before the change
            // handler is attached.
            _cmbAction.SelectedIndex = 1;
            _cmbAction.SelectedIndexChanged += (s, e) => Generate();

            _chkIncludeHeader = new CheckBox { Text = "第一行为表头(用作列名)", Location = new Point(240, 14), Checked = true };
            _chkIncludeHeader.CheckedChanged += (s, e) => Generate();

            var lblTable = new Label { Text = "表名:", AutoSize = true, Location = new Point(420, 16) };
            _txtTableName = new TextBox { Location = new Point(462, 12), Width = 140, Text = "MyTable" };

            _btnGenerate = new Button { Text = "重新生成", Location = new Point(612, 10), Width = 80, Height = 26 };
            _btnGenerate.Click += (s, e) => Generate();

            _lblInfo = new Label { Text = "就绪", AutoSize = true, Location = new Point(12, 48), ForeColor = Color.FromArgb(100,100,100) };

            _txtOutput = new TextBox
            {
                Location = new Point(12, 68), Width = 744, Height = 380,
                Multiline = true, Font = new Font("Consolas", 10),
                ScrollBars = ScrollBars.Both, Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                WordWrap = false
            };

            _btnCopy = new Button { Text = "复制SQL到剪贴板", Location = new Point(600, 454), Width = 156, Height = 30, BackColor = Color.FromArgb(0, 120, 80), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            _btnCopy.FlatAppearance.BorderSize = 0;
            _btnCopy.Click += (s, e) => { Clipboard.SetText(_txtOutput.Text); MessageBox.Show("已复制！"); };

            Controls.AddRange(new Control[] { lblAction, _cmbAction, _chkIncludeHeader, lblTable, _txtTableName, _btnGenerate, _lblInfo, _txtOutput, _btnCopy });
            ScreenHelper.Adapt(this);
        }

        private void Generate()
        {
            // A selection with zero rows leaves the output empty; the info label still shows the
            // read count.
            if (_sourceData == null || _sourceData.Rows.Count == 0)
            {
                _txtOutput.Text = "";
                return;
            }

            var tableName = (_txtTableName.Text ?? "MyTable").Trim();
            var dt = _sourceData;
            var includeHeader = _chkIncludeHeader.Checked;
            // With a header row, row 0 only supplies names and data begins at index 1; without it,
            // every row is data.
            int dataStart = includeHeader ? 1 : 0;

            // column names
            var colNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var sqlCols = new string[dt.Columns.Count];
            for (int c = 0; c < dt.Columns.Count; c++)
            {
                string name;
                // A blank header cell falls back to its position name, so a blank third header
                // becomes Col3.
                if (includeHeader && dt.Rows.Count > 0 && !string.IsNullOrWhiteSpace(dt.Rows[0][c]?.ToString()))
                    name = SanitizeCol(dt.Rows[0][c].ToString());
                else
                    name = $"Col{c + 1}";
                // Names are compared case-insensitively, and a clash takes the first free numeric
                // suffix. Headers Name, name and NAME become Name, name_2 and NAME_3, because
                // NAME_2 collides with name_2.
                if (!colNames.Add(name))
                {
                    string orig = name;
                    int suffix = 2;
                    while (!colNames.Add(orig + "_" + suffix)) suffix++;
                    name = orig + "_" + suffix;
                }
                sqlCols[c] = name;
            }

            // Detect SQL type for each column (int/decimal/text)
            var colTypes = new string[dt.Columns.Count];
            for (int c = 0; c < dt.Columns.Count; c++)
            {
                bool allInt = true, allDec = true;
                // The header row is skipped and empty cells are ignored, so a column with no
                // values stays BIGINT. For example, 1, 2.5 and a blank give DECIMAL(20,4), while
                // any non-numeric text gives NVARCHAR(255). Parsing uses the current culture.
                for (int r = dataStart; r < dt.Rows.Count; r++)
                {
                    var v = dt.Rows[r][c]?.ToString()?.Trim();
                    if (string.IsNullOrEmpty(v)) continue;
                    if (!long.TryParse(v, out _)) allInt = false;
                    if (!double.TryParse(v, out _)) allDec = false;
                }
                colTypes[c] = allInt ? "BIGINT" : allDec ? "DECIMAL(20,4)" : "NVARCHAR(255)";
            }

            var sb = new StringBuilder();
            int generated = 0;

            // With no selection this falls back to INSERT, and every action other than the UPDATE
            // string takes the INSERT branch below.
            var action = _cmbAction.SelectedItem?.ToString() ?? "INSERT";

            // Both table-building actions write a CREATE TABLE IF NOT EXISTS block whose first
            // column is declared PRIMARY KEY; DELETE + INSERT also writes a DELETE of the whole
            // table ahead of it.
            if (action == "CREATE TABLE + INSERT" || action == "DELETE + INSERT")
            {
                if (action == "DELETE + INSERT")
                    sb.AppendLine($"DELETE FROM {tableName};");
                sb.AppendLine($"CREATE TABLE IF NOT EXISTS {tableName} (");
                for (int c = 0; c < sqlCols.Length; c++)
                {
                    sb.Append($"  {sqlCols[c]} {colTypes[c]}");
                    if (c == 0) sb.Append(" PRIMARY KEY");
                    if (c < sqlCols.Length - 1) sb.Append(",");
                    sb.AppendLine();
                }
                sb.AppendLine(");");
                sb.AppendLine();
            }

            // generate INSERT rows
            for (int r = dataStart; r < dt.Rows.Count; r++)
            {
                // Values are rendered once per row in column order, so index 0 is the first column
                // in both the UPDATE and INSERT forms.
                var cols = new List<string>();
                var values = new List<string>();
                for (int c = 0; c < sqlCols.Length; c++)
                {
                    cols.Add(sqlCols[c]);
                    values.Add(ToSqlLiteral(dt.Rows[r][c], colTypes[c]));
                }

                // UPDATE assigns every column after the first and matches the row on the first
                // column's value; with a single column the SET list has no entries.
                if (action == "UPDATE (第一列=主键)")
                {
                    sb.AppendLine($"UPDATE {tableName} SET");
                    for (int c = 1; c < sqlCols.Length; c++)
                    {
                        sb.Append($"  {sqlCols[c]} = {values[c]}");
                        if (c < sqlCols.Length - 1) sb.Append(",");
                        sb.AppendLine();
                    }
                    sb.AppendLine($"WHERE {sqlCols[0]} = {values[0]};");
                }
                else
                {
                    // INSERT (or after DELETE+INSERT/CREATE)
                    if (sqlCols.Length > 8)
                    {
                        // multi-line
                        sb.AppendLine($"INSERT INTO {tableName} (");
                        for (int c = 0; c < cols.Count; c++)
                        {
                            sb.Append($"  {cols[c]}");
                            if (c < cols.Count - 1) sb.Append(",");
                            sb.AppendLine();
                        }
                        sb.AppendLine(") VALUES (");
                        for (int c = 0; c < values.Count; c++)
                        {
                            sb.Append($"  {values[c]}");
                            if (c < values.Count - 1) sb.Append(",");
                            sb.AppendLine();
                        }
                        sb.AppendLine(");");
                    }
                    else
                    {
                        sb.Append($"INSERT INTO {tableName} ({string.Join(", ", cols.Select(c => c))}) VALUES (");
                        sb.Append(string.Join(", ", values));
                        sb.AppendLine(");");
                    }
                }
                sb.AppendLine();
                // Counts one for each data row, whichever statement form was written.
                generated++;
            }

            // TrimEnd drops the blank line appended after the last statement.
            _txtOutput.Text = sb.ToString().TrimEnd();
            _lblInfo.Text = $"生成 {generated} 条INSERT";
        }

        private static string SanitizeCol(string s)
        {
            // Whitespace-only input yields Col. The listed punctuation becomes underscores, outer
            // underscores are trimmed and a leading digit gets an underscore prefix: '1st Qty.'
            // becomes 1st_Qty_, then 1st_Qty, then _1st_Qty. Other characters pass through
            // unchanged.
            if (string.IsNullOrWhiteSpace(s)) return "Col";
            s = s.Trim();
            foreach (var c in new[] { ' ', '-', '.', ',', ';', '(', ')', '[', ']', '!' })
                s = s.Replace(c.ToString(), "_");
            s = s.Trim('_');
            if (s.Length == 0) s = "Col";
            if (char.IsDigit(s[0])) s = "_" + s;
            return s;
        }

        private static string ToSqlLiteral(object v, string colType)
        {
            // Null, or a value whose text is empty, becomes NULL. A cell holding only spaces is
            // not empty here, so it trims to nothing and comes out as a quoted empty string.
            if (v == null || string.IsNullOrEmpty(v.ToString())) return "NULL";
            var str = v.ToString().Trim();
            if (colType.Contains("INT") || colType.Contains("DECIMAL"))
            {
                // In numeric columns, the trimmed text is emitted unquoted when it parses as a
                // long or a double; anything that fails falls through to a quoted string.
                if (long.TryParse(str, out _) || double.TryParse(str, out _))
                    return str;
            }
            // Single quotes are doubled inside the literal, so it's becomes 'it''s'.
            return "'" + str.Replace("'", "''") + "'";
        }
    }
}
