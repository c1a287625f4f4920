/*
 * A topmost dialog that copies a block of cells, with its values, formulas and formatting, from a
 * captured source range to a chosen top-left target cell. The user selects cells in Excel and
 * presses a pick button. PickSource stores the whole selection as a range object with its row and
 * column counts. PickTarget stores only the first cell and its sheet name. UpdateStatus reflects
 * which of the two are set, and DoCopy needs both before it pastes three times into a block the
 * size of the source. A 200 ms timer polls the selection for its whole lifetime and is stopped and
 * disposed when the form closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    public class CopyWithFormatDialog : Form
    {
        /// <summary>
        /// Excel instance whose Selection, ActiveWorkbook, ScreenUpdating and CutCopyMode the
        /// dialog reads and changes.
        /// </summary>
        private readonly Excel.Application _excelApp;
        private readonly Timer _updateTimer;

        private TextBox _txtSource;
        private TextBox _txtTarget;
        private Button _btnPickSource;
        private Button _btnPickTarget;
        private Button _btnCopy;
        private Button _btnCancel;
        private Label _lblSourceSize;
        private Label _lblStatus;

        /// <summary>
        /// Source size used to size the destination block; a 3 × 2 source pasted at C5 fills C5:D7.
        /// </summary>
        private int _sourceRows;
        private int _sourceCols;
        /// <summary>
        /// Range object kept from PickSource; DoCopy copies from this object directly rather than
        /// re-resolving _sourceAddress.
        /// </summary>
        private Excel.Range _sourceRange;
        private string _sourceSheetName = "";
        private string _sourceAddress = "";
        /// <summary>
        /// Last seen "Sheet!A1" of the selection's first cell, written only by UpdateLiveAddress.
        /// </summary>
        private string _lastLiveAddress = "";

        /// <summary>
        /// Relative address of the target's top-left cell without the sheet, e.g. "C5"; the sheet
        /// is resolved by name from _targetSheetName in DoCopy.
        /// </summary>
        private string _targetAddress = "";
        private string _targetSheetName = "";

        /// <summary>
        /// The timer starts here, so polling begins as soon as the dialog is constructed, before it
        /// is shown.
        /// </summary>
        public CopyWithFormatDialog(Excel.Application excelApp)
        {
            _excelApp = excelApp;
            InitializeComponent();
            _updateTimer = new Timer { Interval = 200 };
            _updateTimer.Tick += delegate { UpdateLiveAddress(); };
            _updateTimer.Start();
            FormClosing += delegate
            {
                _updateTimer?.Stop();
                _updateTimer?.Dispose();
            };
        }

        private void InitializeComponent()
        {
            this.Text = "带格式复制";
            this.ClientSize = new Size(480, 270);
            this.TopMost = true;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.Font = new Font("Microsoft YaHei UI", 9F);
            this.BackColor = Color.White;

            var lblDesc = new Label
            {
                Text = "带格式复制（完整保留所有格式信息）",
                Location = new Point(15, 12),
                AutoSize = true,
                Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 80, 140)
            };
            this.Controls.Add(lblDesc);

            var lblDesc2 = new Label
            {
                Text = "（先在Excel中选中单元格，再点击对应选取按钮）",
                Location = new Point(15, 32),
                AutoSize = true,
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", 8F)
            };
            this.Controls.Add(lblDesc2);

            var pnl = new Panel
            {
                Location = new Point(15, 60),
                Size = new Size(450, 120),
                BackColor = Color.FromArgb(248, 250, 252),
                BorderStyle = BorderStyle.FixedSingle
            };
            this.Controls.Add(pnl);

            var lblSrc = new Label { Text = "源区域：", Location = new Point(15, 18), AutoSize = true, ForeColor = Color.FromArgb(60,60,60), Font = new Font("Microsoft YaHei UI", 9F) };
            pnl.Controls.Add(lblSrc);

            _txtSource = new TextBox { Location = new Point(85, 15), Size = new Size(240, 23), ReadOnly = true, BackColor = Color.FromArgb(245,245,245), Font = new Font("Consolas", 8.5F), ForeColor = Color.Gray };
            pnl.Controls.Add(_txtSource);

            _btnPickSource = new Button { Text = "选取源", Location = new Point(335, 13), Size = new Size(75, 26), BackColor = Color.FromArgb(100,160,220), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei UI", 8.5F, FontStyle.Bold), Cursor = Cursors.Hand };
            _btnPickSource.FlatAppearance.BorderSize = 0;
            _btnPickSource.Click += delegate { PickSource(); };
            pnl.Controls.Add(_btnPickSource);

            _lblSourceSize = new Label { Text = "", Location = new Point(85, 42), AutoSize = true, ForeColor = Color.FromArgb(0,120,80), Font = new Font("Microsoft YaHei UI", 8F) };
            pnl.Controls.Add(_lblSourceSize);

            var lblNoteSrc = new Label { Text = "复制内容：数据、公式、格式（字体、颜色、边框、对齐、数字格式等）", Location = new Point(85, 58), AutoSize = true, ForeColor = Color.FromArgb(100,100,100), Font = new Font("Microsoft YaHei UI", 7.5F) };
            pnl.Controls.Add(lblNoteSrc);

            var lblTgt = new Label { Text = "目标起始：", Location = new Point(15, 88), AutoSize = true, ForeColor = Color.FromArgb(60,60,60), Font = new Font("Microsoft YaHei UI", 9F) };
            pnl.Controls.Add(lblTgt);

            _txtTarget = new TextBox { Location = new Point(85, 85), Size = new Size(240, 23), ReadOnly = true, BackColor = Color.FromArgb(245,245,245), Font = new Font("Consolas", 8.5F), ForeColor = Color.Gray };
            pnl.Controls.Add(_txtTarget);

            _btnPickTarget = new Button { Text = "选取目标", Location = new Point(335, 83), Size = new Size(75, 26), BackColor = Color.FromArgb(80,180,120), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei UI", 8.5F, FontStyle.Bold), Cursor = Cursors.Hand };
            _btnPickTarget.FlatAppearance.BorderSize = 0;
            _btnPickTarget.Click += delegate { PickTarget(); };
            pnl.Controls.Add(_btnPickTarget);

            _lblStatus = new Label { Text = "请选择源区域和目标起始单元格", Location = new Point(15, 195), AutoSize = true, ForeColor = Color.FromArgb(120,120,120), Font = new Font("Microsoft YaHei UI", 8.5F) };
            this.Controls.Add(_lblStatus);

            _btnCopy = new Button { Text = "带格式复制", Location = new Point(240, 190), Size = new Size(120, 30), BackColor = Color.FromArgb(0,150,100), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold), Cursor = Cursors.Hand };
            _btnCopy.FlatAppearance.BorderSize = 0;
            _btnCopy.Click += delegate { DoCopy(); };
            this.Controls.Add(_btnCopy);

            _btnCancel = new Button { Text = "取消", Location = new Point(370, 190), Size = new Size(80, 30), BackColor = Color.FromArgb(160,160,160), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold), Cursor = Cursors.Hand };
            _btnCancel.FlatAppearance.BorderSize = 0;
            _btnCancel.Click += delegate { Close(); };
            this.Controls.Add(_btnCancel);

            // 短视频演示链接
            var linkVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new Point(14, 230),
                Font = new Font("微软雅黑", 9F),
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(0, 90, 170),
                VisitedLinkColor = Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand
            };
            linkVideo.LinkClicked += delegate
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://videos.example/demo",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://videos.example/demo",
                        "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            this.Controls.Add(linkVideo);

            ScreenHelper.Adapt(this);
        }

        /// <summary>
        /// Formats the selection's first cell as sheet name plus relative address, e.g.
        /// "Sheet1!B2". Returns quietly when the selection is not a range. Swallows COM errors so
        /// the timer keeps ticking.
        /// </summary>
        private void UpdateLiveAddress()
        {
            try
            {
                var sel = _excelApp.Selection as Excel.Range;
                if (sel == null || sel.Cells.Count == 0) return;
                Excel.Worksheet sheet = sel.Worksheet;
                var firstCell = (Excel.Range)sel.Cells[1, 1];
                string liveAddr = sheet.Name + "!" + firstCell.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                if (liveAddr != _lastLiveAddress)
                    _lastLiveAddress = liveAddr;
            }
            catch { }
        }

        /// <summary>
        /// Captures the full current selection (sheet name, relative address such as "A1:C4", the
        /// range itself, and its row and column counts) and then refreshes the status line.
        /// </summary>
        private void PickSource()
        {
            try
            {
                var sel = _excelApp.Selection as Excel.Range;
                if (sel == null || sel.Cells.Count == 0)
                {
                    MessageBox.Show("请先在 Excel 中选择源单元格区域。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Excel.Worksheet sheet = sel.Worksheet;
                _sourceSheetName = sheet.Name;
                _sourceAddress = sel.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                _sourceRange = sel;
                _sourceRows = sel.Rows.Count;
                _sourceCols = sel.Columns.Count;

                string displayText = sheet.Name + "!" + _sourceAddress;
                _txtSource.Text = displayText;
                _txtSource.ForeColor = Color.FromArgb(0, 100, 160);
                _lblSourceSize.Text = _sourceRows + " 行 × " + _sourceCols + " 列";

                UpdateStatus();
            }
            catch (Exception ex)
            {
                // Any COM failure while reading the selection leaves earlier source fields as they
                // were and only reports the message.
                MessageBox.Show($"选取源区域失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Keeps only the selection's first cell, so selecting B2:D9 stores "B2". The paste size
        /// always comes from the source.
        /// </summary>
        private void PickTarget()
        {
            try
            {
                var sel = _excelApp.Selection as Excel.Range;
                if (sel == null || sel.Cells.Count == 0)
                {
                    MessageBox.Show("请先在 Excel 中选择目标起始单元格。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Excel.Range firstCell = (Excel.Range)sel.Cells[1, 1];
                Excel.Worksheet sheet = firstCell.Worksheet;
                _targetSheetName = sheet.Name;
                _targetAddress = firstCell.get_Address(false, false, Excel.XlReferenceStyle.xlA1);

                string displayText = sheet.Name + "!" + _targetAddress;
                _txtTarget.Text = displayText;
                _txtTarget.ForeColor = Color.FromArgb(0, 100, 160);

                UpdateStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"选取目标位置失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The source counts as set only when both the address and the range object are present.
        /// The four branches cover both set, only source, only target, and neither.
        /// </summary>
        private void UpdateStatus()
        {
            bool hasSrc = !string.IsNullOrEmpty(_sourceAddress) && _sourceRange != null;
            bool hasTgt = !string.IsNullOrEmpty(_targetAddress);

            if (hasSrc && hasTgt)
            {
                _lblStatus.Text = "就绪：点击「带格式复制」开始复制";
                _lblStatus.ForeColor = Color.FromArgb(0, 150, 80);
            }
            else if (hasSrc)
            {
                _lblStatus.Text = "请选择目标起始单元格";
                _lblStatus.ForeColor = Color.FromArgb(200, 120, 0);
            }
            else if (hasTgt)
            {
                _lblStatus.Text = "请选择源单元格区域";
                _lblStatus.ForeColor = Color.FromArgb(200, 120, 0);
            }
            else
            {
                _lblStatus.Text = "请选择源区域和目标起始单元格";
                _lblStatus.ForeColor = Color.FromArgb(120, 120, 120);
            }
        }

        private void DoCopy()
        {
            try
            {
                // Guards both pieces of state PickSource sets, so a copy can't run before a source
                // is captured.
                if (_sourceRange == null || string.IsNullOrEmpty(_sourceAddress))
                {
                    MessageBox.Show("请先选择源单元格区域。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (string.IsNullOrEmpty(_targetAddress))
                {
                    MessageBox.Show("请先选择目标起始单元格。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The target sheet is looked up in whichever workbook is active now, so a sheet
                // picked in another workbook leads to the "sheet does not exist" message.
                var wb = _excelApp.ActiveWorkbook;
                if (wb == null)
                {
                    MessageBox.Show("没有打开的工作簿。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Excel.Worksheet targetSheet = null;
                // Exact, case-sensitive name match; the first match wins.
                foreach (Excel.Worksheet ws in wb.Worksheets)
                {
                    if (ws.Name == _targetSheetName) { targetSheet = ws; break; }
                }
                if (targetSheet == null)
                {
                    MessageBox.Show("目标工作表不存在。", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                var tgtRange = targetSheet.get_Range(_targetAddress);
                int tgtRow = tgtRange.Row;
                int tgtCol = tgtRange.Column;

                // Saved so the finally block can restore screen updating even if a paste throws.
                bool originalScreenUpdating = _excelApp.ScreenUpdating;
                _excelApp.ScreenUpdating = false;
                // The destination spans the source's dimensions from the target cell: 4 rows × 3
                // columns at B2 gives B2:D5.
                try
                {
                    // 使用 PasteSpecial 三次：先全部，再列宽，最后格式
                    var destRange = targetSheet.get_Range(
                        targetSheet.Cells[tgtRow, tgtCol],
                        targetSheet.Cells[tgtRow + _sourceRows - 1, tgtCol + _sourceCols - 1]);
                        
                    // Copy is called before each PasteSpecial so the clipboard holds the source
                    // for every pass: all content first, then column widths, then formats.
                    _sourceRange.Copy();
                    destRange.PasteSpecial(Excel.XlPasteType.xlPasteAll, Excel.XlPasteSpecialOperation.xlPasteSpecialOperationNone);

                    _sourceRange.Copy();
                    // Copies the widths of the source columns onto the destination columns, which
                    // the xlPasteAll pass leaves unchanged.
                    destRange.PasteSpecial(Excel.XlPasteType.xlPasteColumnWidths, Excel.XlPasteSpecialOperation.xlPasteSpecialOperationNone);

                    _sourceRange.Copy();
                    destRange.PasteSpecial(Excel.XlPasteType.xlPasteFormats, Excel.XlPasteSpecialOperation.xlPasteSpecialOperationNone);

                    _excelApp.ScreenUpdating = originalScreenUpdating;

                    MessageBox.Show(
                        $"带格式复制完成！共 {_sourceRows} 行 × {_sourceCols} 列。",
                        "复制成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                finally
                {
                    // Sets CutCopyMode to the enum's zero value to leave copy mode. Failures there
                    // are ignored so they cannot mask the result.
                    _excelApp.ScreenUpdating = originalScreenUpdating;
                    try { _excelApp.CutCopyMode = default(Excel.XlCutCopyMode); } catch { }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the sheet lookup, range building or pasting ends up here and
                // is shown with its message.
                MessageBox.Show($"带格式复制失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
