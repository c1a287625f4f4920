/*
 * A standalone window for browsing a SQLite file. Opening a file lists its tables from
 * sqlite_master. Selecting a table shows its column info in the text pane and up to 100 rows in
 * the grid. Each action opens its own short-lived connection from _dbPath, so no connection stays
 * open between clicks. The query button runs SqlQueryForm and can replace the grid contents with
 * its result. The export button copies whatever DataTable the grid holds into a new workbook in
 * the Excel instance reached through Excel-DNA.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Windows.Forms;

namespace ExcelMergePlugin
{
    internal class SqliteBrowserForm : Form
    {
        /// <summary>
        /// Null until a file is chosen. Loading tables, loading table data and the query dialog all
        /// check it first.
        /// </summary>
        private string _dbPath;
        private ListBox _listTables;
        private TextBox _txtData;
        private DataGridView _gridData;
        private Label _lblStatus;

        public SqliteBrowserForm()
        {
            Initialize();
        }

        private void Initialize()
        {
            Text = "SQLite 数据库浏览器";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(900, 600);
            Font = new Font("微软雅黑", 9F);
            MinimumSize = new Size(700, 500);

            var btnOpen = new Button { Text = "打开数据库", Location = new Point(12, 12), Width = 100, Height = 28 };
            btnOpen.Click += (s, e) => OpenDatabase();

            var btnQuery = new Button { Text = "执行SQL查询", Location = new Point(120, 12), Width = 100, Height = 28 };
            btnQuery.Click += (s, e) => ShowQueryDialog();

            var btnExport = new Button { Text = "导出数据到Excel", Location = new Point(228, 12), Width = 120, Height = 28 };
            btnExport.Click += (s, e) => ExportSelectedToExcel();

            _lblStatus = new Label
            {
                Text = "请打开 .db 或 .sqlite 文件",
                AutoSize = true,
                Location = new Point(360, 17),
                ForeColor = Color.FromArgb(100, 100, 100)
            };

            _listTables = new ListBox
            {
                Location = new Point(12, 48),
                Size = new Size(220, 510),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left
            };
            // Each selection change reruns both queries for the newly selected table.
            _listTables.SelectedIndexChanged += (s, e) => LoadTableData();

            var split = new SplitContainer
            {
                Location = new Point(240, 48),
                Size = new Size(640, 510),
                Dock = DockStyle.None,
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Panel1MinSize = 200,
                Panel2MinSize = 200,
                SplitterDistance = 300
            };

            _gridData = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                BackgroundColor = Color.White,
                AlternatingRowsDefaultCellStyle = { BackColor = Color.FromArgb(248, 248, 248) },
                AutoGenerateColumns = true
            };
            split.Panel1.Controls.Add(_gridData);

            _txtData = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ReadOnly = true,
                WordWrap = false,
                ScrollBars = ScrollBars.Both,
                Font = new Font("Consolas", 9F),
                BackColor = Color.FromArgb(250, 250, 250)
            };
            split.Panel2.Controls.Add(_txtData);

            Controls.AddRange(new Control[] { btnOpen, btnQuery, btnExport, _lblStatus, _listTables, split });
            ScreenHelper.Adapt(this);
        }

        private void OpenDatabase()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = "SQLite数据库|*.db;*.sqlite;*.db3|所有文件|*.*";
                dialog.Title = "选择SQLite数据库文件";
                if (dialog.ShowDialog() != DialogResult.OK) return;
                _dbPath = dialog.FileName;
                _lblStatus.Text = _dbPath;
                LoadTables();
            }
        }

        private void LoadTables()
        {
            // The list is cleared before reading, so a failed open leaves it empty instead of
            // showing tables from the previous file.
            _listTables.Items.Clear();
            if (string.IsNullOrEmpty(_dbPath)) return;
            try
            {
                using (var conn = new SQLiteConnection("Data Source=" + _dbPath + ";Version=3;"))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table' ORDER BY name";
                        using (var r = cmd.ExecuteReader())
                            while (r.Read()) _listTables.Items.Add(r.GetString(0));
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void LoadTableData()
        {
            // The grid and text are cleared first, so a failed load shows nothing instead of stale
            // data.
            _gridData.DataSource = null;
            _txtData.Clear();
            if (_listTables.SelectedItem == null || string.IsNullOrEmpty(_dbPath)) return;
            // Doubles any double quote so the name stays one quoted identifier. For example, a"b
            // becomes "a""b" in the statements below.
            string tblName = (_listTables.SelectedItem as string).Replace("\"", "\"\"");
            try
            {
                using (var conn = new SQLiteConnection("Data Source=" + _dbPath + ";Version=3;"))
                {
                    conn.Open();
                    using (var cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "PRAGMA table_info(\"" + tblName + "\")";
                        var dt = new DataTable();
                        // Each table_info row supplies the name, type, notnull and pk columns
                        // printed here.
                        dt.Load(cmd.ExecuteReader());
                        _txtData.Text = "=== 表结构 ===\r\n";
                        foreach (DataRow row in dt.Rows)
                            _txtData.Text += string.Format("  {0}  ({1})  nullable={2}  pk={3}\r\n",
                                row["name"], row["type"], row["notnull"], row["pk"]);
                        _txtData.Text += "\r\n=== 前100行数据 ===\r\n";

                        using (var cmdData = conn.CreateCommand())
                        {
                            // The row count shown afterwards is therefore at most 100, not the
                            // table's total.
                            cmdData.CommandText = "SELECT * FROM \"" + tblName + "\" LIMIT 100";
                            var dat = new DataTable();
                            dat.Load(cmdData.ExecuteReader());
                            _gridData.DataSource = dat;
                            _txtData.Text += string.Format("共 {0}  行（显示前100行）\r\n", dat.Rows.Count);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取表数据失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ShowQueryDialog()
        {
            if (string.IsNullOrEmpty(_dbPath))
            {
                MessageBox.Show("请先打开数据库文件", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            using (var qForm = new SqlQueryForm { DbPath = _dbPath })
            {
                // The grid is replaced only when the dialog closes with OK and returned a table,
                // and the text pane then shows only the result row count.
                if (qForm.ShowDialog() == DialogResult.OK && qForm.ResultData != null)
                {
                    _gridData.DataSource = qForm.ResultData;
                    _txtData.Text = string.Format("SQL查询结果：{0} 行", qForm.ResultData.Rows.Count);
                }
            }
        }

        private void ExportSelectedToExcel()
        {
            // Exports whatever the grid last received, either a table preview or a query result.
            // Anything other than a non-empty DataTable counts as nothing to export.
            var dt = _gridData.DataSource as DataTable;
            if (dt == null || dt.Rows.Count == 0)
            {
                MessageBox.Show("没有数据可导出", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                dynamic xlApp = ExcelDna.Integration.ExcelDnaUtil.Application;
                dynamic wb = xlApp.Workbooks.Add(Type.Missing);
                dynamic ws = wb.Worksheets[1];

                // Headers go in row 1 and data starts in row 2.
                for (int c = 0; c < dt.Columns.Count; c++)
                    ws.Cells[1, c + 1] = dt.Columns[c].ColumnName;

                // All values are filled into one 2-D array so they can be written to Excel in a
                // single range assignment.
                object[,] arr = new object[dt.Rows.Count, dt.Columns.Count];
                for (int r = 0; r < dt.Rows.Count; r++)
                    for (int c = 0; c < dt.Columns.Count; c++)
                        arr[r, c] = dt.Rows[r][c] ?? "";

                dynamic dest = ws.Cells[2, 1];
                // For example, 3 rows and 2 columns give Cells[2,1] to Cells[4,2], which is A2:B4
                // under the header row.
                dynamic end = ws.Cells[1 + dt.Rows.Count, dt.Columns.Count];
                ws.Range[dest, end].Value2 = arr;
                ws.Columns.AutoFit();

                // Named after the selected table, cut to Excel's 31-character sheet-name limit, or
                // "Sheet1" when no table is selected. The name follows the list selection even
                // when the grid shows a query result.
                ws.Name = (_listTables.SelectedItem as string)?.Substring(0,
                    Math.Min(31, (_listTables.SelectedItem as string)?.Length ?? 31)) ?? "Sheet1";
                // Shows Excel so the new workbook is visible to the user.
                xlApp.Visible = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
