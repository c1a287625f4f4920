/*
 * Shows a modeless dialog that picks a column of the active Excel worksheet and then splits its
 * vertical merged cells at page breaks, or undoes the split, through the static MergePrintLayout
 * helpers Apply, Restore, IsApplied and ShowPrintPreview. The column list is built from the used
 * range when the form opens. The checkbox and the Apply and Restore buttons all call those
 * helpers, and UpdateStatus then reads IsApplied to set the label, the button states and the
 * checkbox. The _updatingStatus flag stops the checkbox writes made by UpdateStatus from running
 * the checkbox handler. MergePrintFeature keeps at most one form open and brings it forward
 * instead of opening another.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 合并单元格打印排版
    ///
    /// 注意：应用排版后跨页的合并单元格已按分页位置拆分，如需还原请使用「恢复原状」
    /// </summary>
    public class MergePrintLayoutForm : Form
    {
        /// <summary>
        /// ActiveSheet is read again in every handler, so each action works on the sheet that is
        /// active at click time, not on the sheet active when the form opened.
        /// </summary>
        private readonly Excel.Application _excelApp;
        private ComboBox _cboColumn;
        private CheckBox _chkEnable;
        private Button _btnApply, _btnRestore, _btnPreview, _btnPickColumn, _btnClose;
        private Label _lblStatus;
        /// <summary>
        /// True only while UpdateStatus writes _chkEnable.Checked, so OnEnableChanged returns early
        /// and syncing the box does not call Apply or Restore.
        /// </summary>
        private bool _updatingStatus = false;

        public MergePrintLayoutForm(Excel.Application excelApp)
        {
            _excelApp = excelApp;
            InitializeComponent();
            // Must run after InitializeComponent, because it fills _cboColumn and UpdateStatus
            // sets the label, buttons and checkbox.
            RefreshColumnInfo();
        }

        private void InitializeComponent()
        {
            this.Text = "合并单元格打印排版";
            this.Width = 480;
            this.Height = 380;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Font = new Font("微软雅黑", 9F);
            this.ShowInTaskbar = false;
            this.TopMost = true;

            int y = 25;
            this.Controls.Add(new Label { Text = "选择列：", Left = 25, Top = y + 4, Width = 65, TextAlign = ContentAlignment.MiddleRight });
            _cboColumn = new ComboBox { Left = 95, Top = y, Width = 150, DropDownStyle = ComboBoxStyle.DropDownList };
            this.Controls.Add(_cboColumn);
            _btnPickColumn = new Button { Left = 255, Top = y - 1, Width = 75, Height = 23, Text = "选择列" };
            _btnPickColumn.Click += OnPickColumn;
            this.Controls.Add(_btnPickColumn);

            y += 45;
            _chkEnable = new CheckBox { Left = 25, Top = y + 2, Text = "启用打印排版（自动拆分跨页合并单元格）", AutoSize = true };
            _chkEnable.CheckedChanged += OnEnableChanged;
            this.Controls.Add(_chkEnable);

            y += 50;
            Panel sepPanel = new Panel { Left = 25, Top = y, Width = 410, Height = 2, BackColor = Color.FromArgb(220, 220, 220) };
            this.Controls.Add(sepPanel);

            y += 20;
            _lblStatus = new Label { Left = 25, Top = y, Width = 410, Height = 40, ForeColor = Color.Gray, Text = "状态：未启用\r\n提示：请选择包含纵向合并单元格的列，启用后自动按分页位置拆分" };
            this.Controls.Add(_lblStatus);

            y += 65;
            int buttonWidth = 390;
            int startX = (this.ClientSize.Width - buttonWidth) / 2;
            _btnApply = new Button { Left = startX, Top = y, Width = 90, Height = 32, Text = "应用排版" };
            _btnApply.Click += OnApply;
            this.Controls.Add(_btnApply);
            _btnRestore = new Button { Left = startX + 100, Top = y, Width = 90, Height = 32, Text = "恢复原状" };
            _btnRestore.Click += OnRestore;
            this.Controls.Add(_btnRestore);
            _btnPreview = new Button { Left = startX + 200, Top = y, Width = 90, Height = 32, Text = "打印预览" };
            _btnPreview.Click += OnPreview;
            this.Controls.Add(_btnPreview);
            _btnClose = new Button { Left = startX + 300, Top = y, Width = 90, Height = 32, Text = "关闭" };
            _btnClose.Click += (s, e) => Close();
            this.Controls.Add(_btnClose);

            LinkLabel videoLink = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new Point(14, 305),
                Font = new Font("微软雅黑", 9F),
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(0, 90, 170),
                VisitedLinkColor = Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand,
            };
            videoLink.LinkClicked += (s, e) =>
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://video.example/merge-print-demo", UseShellExecute = true }); }
                catch { MessageBox.Show("无法打开浏览器，请手动访问：https://video.example/merge-print-demo", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            };
            this.Controls.Add(videoLink);

            this.CancelButton = _btnClose;
            ScreenHelper.Adapt(this);
        }

        /// <summary>
        /// Adds one entry per column of the used range, labelled with its letter and the value in
        /// row 1. For example, a used range that starts at column C and is 3 columns wide yields C,
        /// D and E. Any exception is swallowed, so the list keeps whatever entries were added
        /// before it.
        /// </summary>
        private void RefreshColumnInfo()
        {
            try
            {
                Excel.Worksheet ws = _excelApp.ActiveSheet as Excel.Worksheet;
                if (ws == null) return;
                _cboColumn.Items.Clear();
                Excel.Range usedRange = ws.UsedRange;
                int startCol = usedRange.Column;
                int endCol = startCol + usedRange.Columns.Count - 1;
                for (int col = startCol; col <= endCol; col++)
                {
                    string letter = GetColumnLetter(col);
                    string header = Convert.ToString(ws.Cells[1, col].Value2) ?? "";
                    string disp = $"{letter}列 - {header}";
                    _cboColumn.Items.Add(new ColumnItem { ColIndex = col, Display = disp });
                }
                // The first used column becomes the default choice.
                if (_cboColumn.Items.Count > 0) _cboColumn.SelectedIndex = 0;
                UpdateStatus();
            }
            catch { }
        }

        /// <summary>
        /// Falls back to column 1 when nothing is selected, for example when the list stayed empty
        /// because no worksheet was active.
        /// </summary>
        private int GetSelectedColIndex()
        {
            if (_cboColumn.SelectedItem is ColumnItem ci) return ci.ColIndex;
            return 1;
        }

        /// <summary>
        /// Converts a 1-based index to letters in bijective base 26. For 28: mod is 1, giving "B",
        /// then col becomes 1 and mod is 0, giving "A", so the result is "AB". For 26: mod 25 gives
        /// "Z" and col becomes 0. Zero or a negative index returns an empty string.
        /// </summary>
        private string GetColumnLetter(int colIndex)
        {
            int col = colIndex;
            string result = "";
            while (col > 0)
            {
                int mod = (col - 1) % 26;
                result = (char)('A' + mod) + result;
                col = (col - 1) / 26;
            }
            return result;
        }

        private void OnPickColumn(object sender, EventArgs e)
        {
            try
            {
                Excel.Range sel = _excelApp.Selection as Excel.Range;
                if (sel == null) { MessageBox.Show("请先在 Excel 中选择一个单元格。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // Range.Column gives the leftmost column of the selection. If that column lies
                // outside the used range, no entry matches and the current choice stays.
                int colIdx = sel.Column;
                for (int i = 0; i < _cboColumn.Items.Count; i++)
                {
                    if (_cboColumn.Items[i] is ColumnItem ci && ci.ColIndex == colIdx)
                    { _cboColumn.SelectedIndex = i; break; }
                }
            }
            catch { }
        }

        private void OnEnableChanged(object sender, EventArgs e)
        {
            if (_updatingStatus) return;
            try
            {
                Excel.Worksheet ws = _excelApp.ActiveSheet as Excel.Worksheet;
                if (ws == null) return;

                // Checking the box applies the layout to the selected column. Unchecking it
                // restores that same column.
                if (_chkEnable.Checked)
                {
                    int colIndex = GetSelectedColIndex();
                    int count = MergePrintLayout.Apply(ws, colIndex);
                    if (count > 0)
                    {
                        UpdateStatus();
                    }
                    else
                    {
                        // Unchecks the box again so it does not show as enabled when Apply
                        // reported no cells split.
                        _chkEnable.Checked = false;
                        MessageBox.Show("所选列中没有跨页的纵向合并单元格，无需排版。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                }
                else
                {
                    int colIndex = GetSelectedColIndex();
                    MergePrintLayout.Restore(ws, colIndex);
                    UpdateStatus();
                }
            }
            catch (Exception ex)
            {
                // Sets the box back to its state before the click. The guard is off here, so this
                // write raises CheckedChanged again.
                _chkEnable.Checked = !_chkEnable.Checked;
                MessageBox.Show("操作失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The controls follow what IsApplied reports for the sheet, not the checkbox. The finally
        /// block clears the flag even when the method returns early because no worksheet is active.
        /// </summary>
        private void UpdateStatus()
        {
            _updatingStatus = true;
            try
            {
                Excel.Worksheet ws = _excelApp.ActiveSheet as Excel.Worksheet;
                if (ws == null) return;
                if (MergePrintLayout.IsApplied(ws))
                {
                    _lblStatus.Text = "状态：已启用打印排版\r\n提示：表格中的跨页合并单元格已按分页位置拆分";
                    _lblStatus.ForeColor = Color.FromArgb(91, 155, 213);
                    _btnApply.Enabled = false;
                    _btnRestore.Enabled = true;
                    _chkEnable.Checked = true;
                }
                else
                {
                    _lblStatus.Text = "状态：未启用\r\n提示：请选择包含纵向合并单元格的列，勾选后自动按分页位置拆分";
                    _lblStatus.ForeColor = Color.Gray;
                    _btnApply.Enabled = true;
                    _btnRestore.Enabled = false;
                    _chkEnable.Checked = false;
                }
            }
            finally { _updatingStatus = false; }
        }

        /// <summary>
        /// Calls the same Apply as the checkbox does, then shows how many cells were processed.
        /// </summary>
        private void OnApply(object sender, EventArgs e)
        {
            try
            {
                Excel.Worksheet ws = _excelApp.ActiveSheet as Excel.Worksheet;
                if (ws == null) { MessageBox.Show("请先打开一个工作表。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                int colIndex = GetSelectedColIndex();
                int count = MergePrintLayout.Apply(ws, colIndex);
                _chkEnable.Checked = true;
                UpdateStatus();
                MessageBox.Show($"已应用打印排版。\r\n共处理 {count} 个跨页合并单元格。\r\n\r\n" +
                    "操作说明：\r\n" +
                    "• 跨页的纵向合并单元格已按分页位置自动拆分\r\n" +
                    "• 每段均保留原始内容、格式和边框\r\n" +
                    "• 点击「打印预览」可查看效果\r\n" +
                    "• 点击「恢复原状」可还原合并状态",
                    "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("操作失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Restores the column currently selected in the list, which may differ from the column
        /// used when the layout was applied.
        /// </summary>
        private void OnRestore(object sender, EventArgs e)
        {
            try
            {
                Excel.Worksheet ws = _excelApp.ActiveSheet as Excel.Worksheet;
                if (ws == null) return;
                int colIndex = GetSelectedColIndex();
                int count = MergePrintLayout.Restore(ws, colIndex);
                _chkEnable.Checked = false;
                UpdateStatus();
                MessageBox.Show($"已恢复原状。\r\n共还原 {count} 个合并单元格。", "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("操作失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Only shows the preview; it changes no layout state and no controls.
        /// </summary>
        private void OnPreview(object sender, EventArgs e)
        {
            try
            {
                Excel.Worksheet ws = _excelApp.ActiveSheet as Excel.Worksheet;
                if (ws == null) return;
                MergePrintLayout.ShowPrintPreview(ws);
            }
            catch (Exception ex)
            {
                MessageBox.Show("操作失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// ToString returns Display so the ComboBox shows the label, while ColIndex holds the
        /// 1-based column number.
        /// </summary>
        private class ColumnItem
        {
            public int ColIndex { get; set; }
            public string Display { get; set; }
            public override string ToString() => Display;
        }
    }

    /// <summary>
    /// 合并单元格打印排版功能入口
    /// </summary>
    public static class MergePrintFeature
    {
        /// <summary>
        /// The form currently open, or null. FormClosed resets it so the next call creates a new
        /// form.
        /// </summary>
        private static MergePrintLayoutForm _instance;

        public static void ShowDialog(Excel.Application excelApp)
        {
            // A null ActiveSheet is treated as no workbook being open.
            if (excelApp == null || excelApp.ActiveSheet == null)
            {
                MessageBox.Show("请先打开一个工作簿。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // If the form is still open, it is restored from the minimized state and focused
            // instead of a second copy being created.
            if (_instance != null && !_instance.IsDisposed)
            {
                _instance.WindowState = FormWindowState.Normal;
                _instance.BringToFront();
                _instance.Activate();
                return;
            }
            _instance = new MergePrintLayoutForm(excelApp);
            _instance.FormClosed += (s, e) => _instance = null;
            // Show is modeless despite the method name, so Excel stays usable while the form is
            // open, and TopMost keeps the form above it.
            _instance.Show();
        }
    }
}
