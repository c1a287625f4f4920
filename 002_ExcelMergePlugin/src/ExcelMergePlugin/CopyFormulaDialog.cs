/*
 * Copies formulas from one Excel range to another with their text unchanged, through a small
 * Windows Forms dialog. The source button reads the current Excel selection and records its sheet,
 * address, size and a 2-D array of its formula strings. The target button records only the sheet
 * and top-left cell of the current selection, and both picks refresh the status label. The copy
 * button finds the target sheet by name in the active workbook, builds a range the size of the
 * source there and assigns the stored array to its Formula property, while a 200 ms timer polls
 * the selection as long as the dialog is open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 复制公式对话框：先选择单元格源区域，再选择目标起始位置。
    /// 公式按原文写入，引用复制到哪里都不变。
    /// </summary>
    public class CopyFormulaDialog : Form
    {
        /// <summary>
        /// The Excel instance whose Selection and ActiveWorkbook every pick, tick and copy reads.
        /// </summary>
        private readonly Excel.Application _excelApp;
        /// <summary>
        /// Polls the selection every 200 ms; it is stopped and disposed when the form closes so its
        /// ticks no longer call into Excel after that.
        /// </summary>
        private readonly System.Windows.Forms.Timer _updateTimer;

        private TextBox _txtSource;
        private TextBox _txtTarget;
        private Button _btnPickSource;
        private Button _btnPickTarget;
        private Button _btnCopy;
        private Button _btnCancel;
        private Label _lblSourceSize;
        private Label _lblStatus;

        /// <summary>
        /// Size of the source selection, used by DoCopy to size the destination block and shown in
        /// the size label and the success message.
        /// </summary>
        private int _sourceRows;
        private int _sourceCols;
        /// <summary>
        /// Formula strings captured in PickSource; null until a source is picked, which
        /// UpdateStatus and DoCopy treat as having no source.
        /// </summary>
        private object[,] _sourceFormulas;
        private string _sourceSheetName = "";
        private string _sourceAddress = "";

        /// <summary>
        /// Sheet-qualified address of the first selected cell, refreshed by the timer and assigned
        /// only when it differs from the stored one.
        /// </summary>
        private string _lastLiveAddress = "";
        private string _targetAddress = "";
        private string _targetSheetName = "";

        public CopyFormulaDialog(Excel.Application excelApp)
        {
            _excelApp = excelApp;
            InitializeComponent();

            // A Windows Forms timer ticks on the UI thread, so its ticks never run at the same
            // time as the button handlers.
            _updateTimer = new System.Windows.Forms.Timer { Interval = 200 };
            _updateTimer.Tick += (s, e) => { UpdateLiveAddress(); };
            _updateTimer.Start();

            FormClosing += (s, e) =>
            {
                _updateTimer?.Stop();
                _updateTimer?.Dispose();
            };
        }

        /// <summary>
        /// Builds the fixed-size layout in code; TopMost keeps the dialog in front while the user
        /// clicks cells in Excel between picks, and ScreenHelper.Adapt runs last, after every
        /// control has been added.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "复制公式";
            this.ClientSize = new Size(480, 250);
            this.TopMost = true;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.Font = new Font("Microsoft YaHei UI", 9F);
            this.BackColor = Color.White;

            // ---- 顶部说明 ----
            var lblTitle = new Label
            {
                Text = "复制单元格公式（保留原始引用不变）",
                Location = new Point(15, 12), AutoSize = true,
                Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 80, 140)
            };
            this.Controls.Add(lblTitle);

            var lblHint = new Label
            {
                Text = "（先在Excel中选中单元格，再点击对应选取按钮）",
                Location = new Point(15, 32), AutoSize = true,
                ForeColor = Color.Gray, Font = new Font("Microsoft YaHei UI", 8F)
            };
            this.Controls.Add(lblHint);

            // ---- 选区面板 ----
            var panel = new Panel
            {
                Location = new Point(15, 60), Size = new Size(450, 100),
                BackColor = Color.FromArgb(248, 250, 252), BorderStyle = BorderStyle.FixedSingle
            };
            this.Controls.Add(panel);

            // 源区域
            var lblSourceLabel = new Label
            {
                Text = "源区域：", Location = new Point(15, 18), AutoSize = true,
                ForeColor = Color.FromArgb(60, 60, 60), Font = new Font("Microsoft YaHei UI", 9F)
            };
            panel.Controls.Add(lblSourceLabel);

            _txtSource = new TextBox
            {
                Location = new Point(85, 15), Size = new Size(240, 23), ReadOnly = true,
                BackColor = Color.FromArgb(245, 245, 245),
                Font = new Font("Consolas", 8.5F), ForeColor = Color.Gray
            };
            panel.Controls.Add(_txtSource);

            _btnPickSource = new Button
            {
                Text = "选取源", Location = new Point(335, 13), Size = new Size(75, 26),
                BackColor = Color.FromArgb(100, 160, 220), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei UI", 8.5F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnPickSource.FlatAppearance.BorderSize = 0;
            _btnPickSource.Click += (s, e) => PickSource();
            panel.Controls.Add(_btnPickSource);

            _lblSourceSize = new Label
            {
                Text = "", Location = new Point(85, 42), AutoSize = true,
                ForeColor = Color.FromArgb(0, 120, 80), Font = new Font("Microsoft YaHei UI", 8F)
            };
            panel.Controls.Add(_lblSourceSize);

            // 目标位置
            var lblTargetLabel = new Label
            {
                Text = "目标起始：", Location = new Point(15, 65), AutoSize = true,
                ForeColor = Color.FromArgb(60, 60, 60), Font = new Font("Microsoft YaHei UI", 9F)
            };
            panel.Controls.Add(lblTargetLabel);

            _txtTarget = new TextBox
            {
                Location = new Point(85, 62), Size = new Size(240, 23), ReadOnly = true,
                BackColor = Color.FromArgb(245, 245, 245),
                Font = new Font("Consolas", 8.5F), ForeColor = Color.Gray
            };
            panel.Controls.Add(_txtTarget);

            _btnPickTarget = new Button
            {
                Text = "选取目标", Location = new Point(335, 60), Size = new Size(75, 26),
                BackColor = Color.FromArgb(80, 180, 120), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei UI", 8.5F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnPickTarget.FlatAppearance.BorderSize = 0;
            _btnPickTarget.Click += (s, e) => PickTarget();
            panel.Controls.Add(_btnPickTarget);

            // 状态栏
            _lblStatus = new Label
            {
                Text = "请选择源区域和目标起始单元格", Location = new Point(15, 170), AutoSize = true,
                ForeColor = Color.FromArgb(120, 120, 120), Font = new Font("Microsoft YaHei UI", 8.5F)
            };
            this.Controls.Add(_lblStatus);

            // ---- 底部按钮 ----
            _btnCopy = new Button
            {
                Text = "复制公式", Location = new Point(260, 175), Size = new Size(100, 30),
                BackColor = Color.FromArgb(0, 150, 100), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnCopy.FlatAppearance.BorderSize = 0;
            _btnCopy.Click += (s, e) => DoCopy();
            this.Controls.Add(_btnCopy);

            _btnCancel = new Button
            {
                Text = "取消", Location = new Point(370, 175), Size = new Size(80, 30),
                BackColor = Color.FromArgb(160, 160, 160), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnCancel.FlatAppearance.BorderSize = 0;
            _btnCancel.Click += (s, e) => Close();
            this.Controls.Add(_btnCancel);

            // 视频链接
            var lnkVideo = new LinkLabel
            {
                Text = "查看操作视频演示", AutoSize = true,
                Location = new Point(14, 215),
                Font = new Font("微软雅黑", 9F),
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(0, 90, 170),
                VisitedLinkColor = Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand
            };
            lnkVideo.LinkClicked += (s, e) =>
            {
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://video.example/demo", UseShellExecute = true }); }
                catch { System.Windows.Forms.MessageBox.Show("无法打开浏览器，请手动访问：https://video.example/demo", "提示", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information); }
            };
            this.Controls.Add(lnkVideo);

            ScreenHelper.Adapt(this);
        }

        // ==================================================
        // 实时显示Excel选区
        // ==================================================
        private void UpdateLiveAddress()
        {
            // Any COM failure during a tick is swallowed, so polling never raises an error dialog.
            try
            {
                // The cast gives null when the selection is not a range, such as a chart or shape,
                // and the tick then simply returns.
                var sel = _excelApp.Selection as Excel.Range;
                if (sel == null || sel.Cells.Count == 0) return;
                var ws = sel.Worksheet;
                // Only the top-left cell is named; the two false arguments give a relative address
                // such as B3 rather than $B$3.
                var firstCell = (Excel.Range)sel.Cells[1, 1];
                string addr = ws.Name + "!" +
                    firstCell.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                if (addr != _lastLiveAddress)
                {
                    _lastLiveAddress = addr;
                }
            }
            catch { }
        }

        // ==================================================
        // 选取源区域 —— 读取Excel选区，保存引用和公式
        // ==================================================
        private void PickSource()
        {
            try
            {
                var sel = _excelApp.Selection as Excel.Range;
                if (sel == null || sel.Cells.Count == 0)
                {
                    MessageBox.Show("请先在 Excel 中选择源单元格区域。", "提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var ws = sel.Worksheet;
                _sourceSheetName = ws.Name;
                // The full relative address, e.g. A1:C4, is kept for display and as the "source
                // picked" flag; the formulas are read right here, so later edits to the source
                // cells do not change what gets copied.
                _sourceAddress = sel.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                _sourceRows = sel.Rows.Count;
                _sourceCols = sel.Columns.Count;

                // 读取公式（保留原样，引用不变）
                object formulas = sel.Formula;
                // A multi-cell range returns a 2-D array but a single cell returns a lone value,
                // so the latter is wrapped in a 1x1 array to give DoCopy one shape to assign.
                _sourceFormulas = formulas as object[,] ?? new object[,] { { formulas } };

                string sourceDisplay = $"{ws.Name}!{_sourceAddress}";
                _txtSource.Text = sourceDisplay;
                _txtSource.ForeColor = Color.FromArgb(0, 100, 160);
                _lblSourceSize.Text = $"{_sourceRows} 行 × {_sourceCols} 列";

                UpdateStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show("选取源区域失败: " + ex.Message, "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ==================================================
        // 选取目标位置 —— Excel选区左上角即为目标起始格
        // ==================================================
        private void PickTarget()
        {
            try
            {
                var sel = _excelApp.Selection as Excel.Range;
                if (sel == null || sel.Cells.Count == 0)
                {
                    MessageBox.Show("请先在 Excel 中选择目标起始单元格。", "提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var ws = sel.Worksheet;
                // Only the first cell of the selection is kept; the destination always extends
                // from it by the source size, however many cells are selected.
                var topLeftCell = (Excel.Range)sel.Cells[1, 1];
                _targetSheetName = ws.Name;
                _targetAddress = topLeftCell.get_Address(false, false, Excel.XlReferenceStyle.xlA1);

                string targetDisplay = $"{ws.Name}!{_targetAddress}";
                _txtTarget.Text = targetDisplay;
                _txtTarget.ForeColor = Color.FromArgb(0, 100, 160);

                UpdateStatus();
            }
            catch (Exception ex)
            {
                MessageBox.Show("选取目标位置失败: " + ex.Message, "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ==================================================
        // 状态栏更新
        // ==================================================
        private void UpdateStatus()
        {
            // A source counts only when both its address and its formula array are set; the target
            // needs only its address.
            bool hasSource = !string.IsNullOrEmpty(_sourceAddress) && _sourceFormulas != null;
            bool hasTarget = !string.IsNullOrEmpty(_targetAddress);

            if (hasSource && hasTarget)
            {
                _lblStatus.Text = "就绪：点击「复制公式」开始复制";
                _lblStatus.ForeColor = Color.FromArgb(0, 150, 80);
            }
            else if (hasSource)
            {
                _lblStatus.Text = "请选择目标起始单元格";
                _lblStatus.ForeColor = Color.FromArgb(200, 120, 0);
            }
            else if (hasTarget)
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

        // ==================================================
        // 执行复制公式
        // ==================================================
        private void DoCopy()
        {
            try
            {
                if (_sourceFormulas == null || string.IsNullOrEmpty(_sourceAddress))
                {
                    MessageBox.Show("请先选择源单元格区域。", "提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (string.IsNullOrEmpty(_targetAddress))
                {
                    MessageBox.Show("请先选择目标起始单元格。", "提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The target sheet is looked up by name in whichever workbook is active at copy
                // time, so after switching workbooks the write goes to a same-named sheet there,
                // or the missing-sheet message appears.
                var workbook = _excelApp.ActiveWorkbook;
                if (workbook == null)
                {
                    MessageBox.Show("没有打开的工作簿。", "提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // 获取目标工作表
                Excel.Worksheet targetWs = null;
                foreach (Excel.Worksheet w in workbook.Worksheets)
                {
                    if (w.Name == _targetSheetName)
                    {
                        targetWs = w;
                        break;
                    }
                }
                if (targetWs == null)
                {
                    MessageBox.Show("目标工作表不存在。", "错误",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // 解析目标行列号
                var targetRange = targetWs.get_Range(_targetAddress);
                // Row and Column give the 1-based position of the target cell, which the Cells
                // indexing below needs.
                int startRow = targetRange.Row;
                int startCol = targetRange.Column;

                // 写入公式
                bool originalUpdateState = _excelApp.ScreenUpdating;
                _excelApp.ScreenUpdating = false;
                try
                {
                    // The block spans the source size from the start cell: for a 3-row, 2-column
                    // source and target C5 it runs from Cells[5,3] to Cells[7,4], that is C5:D7.
                    var rngDest = targetWs.get_Range(
                        targetWs.Cells[startRow, startCol],
                        targetWs.Cells[startRow + _sourceRows - 1, startCol + _sourceCols - 1]);

                    // Assigning the array writes each string as literal formula text, so =A1
                    // copied to D7 stays =A1 instead of shifting as a normal paste would; constant
                    // values in the array are written as constants.
                    rngDest.Formula = _sourceFormulas;

                    // Restored before the message box so the sheet redraws with the new formulas
                    // while the message is shown; the finally block restores it again when the
                    // write throws.
                    _excelApp.ScreenUpdating = originalUpdateState;

                    MessageBox.Show(
                        $"公式复制完成！共 {_sourceRows} 行 × {_sourceCols} 列。",
                        "复制成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                finally
                {
                    _excelApp.ScreenUpdating = originalUpdateState;
                }
            }
            catch (Exception ex)
            {
                // Reports COM errors from the lookup or the write, for example a block that runs
                // past the sheet's last row or column.
                MessageBox.Show("复制公式失败: " + ex.Message, "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
