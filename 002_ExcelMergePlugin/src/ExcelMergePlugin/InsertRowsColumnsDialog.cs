/*
 * Shows a topmost dialog that inserts a chosen number of whole rows or columns beside the current
 * Excel selection. A 200 ms timer polls the selection to keep the address label current, and the
 * FormClosing handler stops and disposes it. The row/column choice drives UpdateUI, which relabels
 * the position options and the unit. Confirm runs DoInsert, which computes an anchor from the
 * selection and inserts the rows or columns there with screen updating suspended, then closes the
 * dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    public class InsertRowsColumnsDialog : Form
    {
        private readonly Excel.Application _excelApp;
        private RadioButton _rdoRow;
        private RadioButton _rdoColumn;
        private RadioButton _rdoBefore;
        private RadioButton _rdoAfter;
        private NumericUpDown _numCount;
        private Label _lblUnit;
        private Label _lblAddress;
        private Button _btnConfirm;
        private Timer _updateTimer;
        /// <summary>
        /// Last address the timer wrote; it starts empty, so the first tick rewrites the label even
        /// though it already shows the address.
        /// </summary>
        private string _lastAddress = "";

        public InsertRowsColumnsDialog(Excel.Application excelApp)
        {
            _excelApp = excelApp;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            Text = "插入多行、多列"; ClientSize = new Size(380, 210); TopMost = true; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen; AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Microsoft YaHei UI", 9F);
            BackColor = Color.White;

            // 插入行或列
            var grpType = new GroupBox { Text = "插入行或列", Location = new Point(12, 10), Size = new Size(140, 60), Font = new Font("Microsoft YaHei UI", 9F), ForeColor = Color.FromArgb(60, 60, 60) };
            Controls.Add(grpType);
            _rdoRow = new RadioButton { Text = "行", Location = new Point(15, 22), AutoSize = true, Checked = true, Font = new Font("Microsoft YaHei UI", 9F) };
            _rdoRow.CheckedChanged += (s, e) => UpdateUI();
            grpType.Controls.Add(_rdoRow);
            _rdoColumn = new RadioButton { Text = "列", Location = new Point(65, 22), AutoSize = true, Font = new Font("Microsoft YaHei UI", 9F) };
            grpType.Controls.Add(_rdoColumn);

            // 插入方式
            var grpMode = new GroupBox { Text = "插入方式", Location = new Point(170, 10), Size = new Size(200, 60), Font = new Font("Microsoft YaHei UI", 9F), ForeColor = Color.FromArgb(60, 60, 60) };
            Controls.Add(grpMode);
            _rdoBefore = new RadioButton { Text = "插入到上方", Location = new Point(15, 22), AutoSize = true, Checked = true, Font = new Font("Microsoft YaHei UI", 9F) };
            grpMode.Controls.Add(_rdoBefore);
            _rdoAfter = new RadioButton { Text = "插入到下方", Location = new Point(100, 22), AutoSize = true, Font = new Font("Microsoft YaHei UI", 9F) };
            grpMode.Controls.Add(_rdoAfter);

            // 单元格地址
            var lblCellLabel = new Label { Text = "当前单元格：", Location = new Point(12, 83), AutoSize = true, ForeColor = Color.FromArgb(80, 80, 80), Font = new Font("Microsoft YaHei UI", 9F) };
            Controls.Add(lblCellLabel);
            _lblAddress = new Label { Text = GetCurrentAddress(), Location = new Point(95, 83), AutoSize = true, ForeColor = Color.FromArgb(0, 100, 160), Font = new Font("Consolas", 9F, FontStyle.Bold) };
            Controls.Add(_lblAddress);

            // 插入数量
            var lblCount = new Label { Text = "一次插入", Location = new Point(12, 115), AutoSize = true, ForeColor = Color.FromArgb(60, 60, 60), Font = new Font("Microsoft YaHei UI", 9F) };
            Controls.Add(lblCount);
            _numCount = new NumericUpDown { Location = new Point(75, 112), Size = new Size(80, 23), Minimum = 1, Maximum = 10000, Value = 2, Font = new Font("Microsoft YaHei UI", 9F) };
            Controls.Add(_numCount);
            _lblUnit = new Label { Text = "行", Location = new Point(160, 115), AutoSize = true, ForeColor = Color.FromArgb(60, 60, 60), Font = new Font("Microsoft YaHei UI", 9F) };
            Controls.Add(_lblUnit);

            _btnConfirm = new Button { Text = "确定", Location = new Point(280, 110), Size = new Size(80, 28), BackColor = Color.FromArgb(0, 120, 200), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold), Cursor = Cursors.Hand };
            _btnConfirm.FlatAppearance.BorderSize = 0;
            _btnConfirm.Click += (s, e) => DoInsert();
            Controls.Add(_btnConfirm);

            var linkVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new System.Drawing.Point(14, 148),
                Font = new System.Drawing.Font("微软雅黑", 9f),
                LinkColor = System.Drawing.Color.FromArgb(0, 120, 215),
                ActiveLinkColor = System.Drawing.Color.FromArgb(0, 90, 170),
                VisitedLinkColor = System.Drawing.Color.FromArgb(100, 100, 100),
                Cursor = System.Windows.Forms.Cursors.Hand,
            };
            linkVideo.LinkClicked += (s, e) =>
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://videos.example/insert-rows-demo", UseShellExecute = true }); }
                catch { System.Windows.Forms.MessageBox.Show("无法打开浏览器，请手动访问：https://videos.example/insert-rows-demo", "提示", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information); }
            };
            Controls.Add(linkVideo);

            // 定时更新选中的单元格地址
            _updateTimer = new Timer();
            _updateTimer.Interval = 200;
            _updateTimer.Tick += (s, e) => UpdateAddress();
            _updateTimer.Start();
            FormClosing += (s, e) => { if (_updateTimer != null) { _updateTimer.Stop(); _updateTimer.Dispose(); } };
            ScreenHelper.Adapt(this);
        }

        private void UpdateUI()
        {
            // Only _rdoRow has a CheckedChanged handler, but the two buttons share a group, so
            // choosing the column option unchecks it and still fires this.
            if (_rdoRow.Checked)
            {
                _rdoBefore.Text = "插入到上方";
                _rdoAfter.Text = "插入到下方";
                _lblUnit.Text = "行";
            }
            else
            {
                _rdoBefore.Text = "插入到左侧";
                _rdoAfter.Text = "插入到右侧";
                _lblUnit.Text = "列";
            }
        }

        private void UpdateAddress()
        {
            try
            {
                var addr = GetCurrentAddress();
                if (addr != _lastAddress)
                {
                    _lastAddress = addr;
                    _lblAddress.Text = addr;
                }
            }
            catch { }
        }

        private string GetCurrentAddress()
        {
            try
            {
                var sel = _excelApp.Selection as Excel.Range;
                // A non-range selection, such as a shape, fails the cast and yields the
                // placeholder text.
                if (sel == null || sel.Cells.Count == 0) return "未选择";
                var ws = sel.Worksheet;
                // Only the top-left cell is shown, without $ signs: a selection of B2:D5 on Sheet1
                // gives "Sheet1!B2".
                var first = (Excel.Range)sel.Cells[1, 1];
                return ws.Name + "!" + first.get_Address(false, false);
            }
            catch { return "未选择"; }
        }

        private void DoInsert()
        {
            try
            {
                var ws = (Excel.Worksheet)_excelApp.ActiveSheet;
                if (ws == null) { MessageBox.Show("没有活动的工作表。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                var sel = _excelApp.Selection as Excel.Range;
                if (sel == null || sel.Cells.Count == 0) { MessageBox.Show("请先选择单元格，再执行插入操作。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

                int count = (int)_numCount.Value;
                bool isRow = _rdoRow.Checked;
                bool isBefore = _rdoBefore.Checked;

                // Restored in the finally block even when the insert throws.
                var oldScreen = _excelApp.ScreenUpdating;
                _excelApp.ScreenUpdating = false;
                try
                {
                    if (isRow)
                    {
                        // After-mode anchors one past the selection's last row: rows 3–5 give Row
                        // 3 and Rows.Count 3; with count 2, the anchor is 6 and rows 6–7 are
                        // inserted. Before-mode inserts rows 3–4 instead.
                        int anchorRow = isBefore ? sel.Row : sel.Row + sel.Rows.Count;
                        var target = ws.get_Range(ws.Cells[anchorRow, 1], ws.Cells[anchorRow + count - 1, 1]);
                        target.EntireRow.Insert(Excel.XlInsertShiftDirection.xlShiftDown);
                    }
                    else
                    {
                        // Same anchor rule for columns; the row 1 cells only serve to span count
                        // columns.
                        int anchorCol = isBefore ? sel.Column : sel.Column + sel.Columns.Count;
                        var target = ws.get_Range(ws.Cells[1, anchorCol], ws.Cells[1, anchorCol + count - 1]);
                        target.EntireColumn.Insert(Excel.XlInsertShiftDirection.xlShiftToRight);
                    }
                    // Closing raises FormClosing, which stops the polling timer.
                    Close();
                }
                finally { _excelApp.ScreenUpdating = oldScreen; }
            }
            catch (Exception ex) { MessageBox.Show("插入失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
}
