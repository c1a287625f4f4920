/*
 * A modal dialog that collects the inputs for aggregating Excel cells by background colour: a
 * source range, a result cell, a colour sampled from a cell, and one of five statistics. Both
 * address boxes are read-only and get their text from the current Excel selection, once at
 * construction and again through PickSelectionTo when a "获取选区" button is clicked. Colour picking
 * hides the dialog, brings Excel forward and asks for a cell through InputBox. When the dialog
 * closes with OK, OnFormClosing checks the choices and copies them into the public properties, so
 * callers should read those properties only after DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 按颜色统计对话框 - 合并了数据源区域选择和颜色统计功能
    /// </summary>
    public class CountByColorDialog : Form
    {
        private RadioButton _rbSum, _rbCount, _rbAverage, _rbMax, _rbMin;
        private Panel _pnlColorPreview;
        private TextBox _txtSourceRange, _txtResultRange;
        /// <summary>
        /// Used for reading the selection, for Excel's window handle and for the cell-picking
        /// InputBox.
        /// </summary>
        private readonly Excel.Application _excelApp;

        /// <summary>
        /// Brings Excel's window forward before the cell InputBox is shown, while this dialog is
        /// hidden.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// 统计类型
        /// </summary>
        public enum StatType
        {
            Sum,        // 求和
            Count,      // 计数
            Average,    // 平均值
            Max,        // 最大值
            Min         // 最小值
        }

        /// <summary>
        /// 获取选择的统计类型
        /// </summary>
        public StatType SelectedStatType { get; private set; }

        /// <summary>
        /// 获取选择的颜色
        /// </summary>
        public Color PickedColor { get; private set; }

        /// <summary>
        /// 数据源区域地址
        /// </summary>
        public string SourceRange { get; private set; }

        /// <summary>
        /// 结果存放位置地址
        /// </summary>
        public string ResultRange { get; private set; }

        /// <summary>
        /// 是否已取色
        /// </summary>
        public bool ColorPicked { get; private set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="excelApp">Excel应用程序对象</param>
        public CountByColorDialog(Excel.Application excelApp)
        {
            _excelApp = excelApp;
            // Sum matches the radio button that starts checked, so the property and the UI agree
            // before OK is pressed.
            SelectedStatType = StatType.Sum;
            // Stays false until a cell with a colour other than 16777215 or 0 is picked, and OK is
            // refused while it is false.
            ColorPicked = false;
            InitializeComponent();
        }

        /// <summary>
        /// 初始化组件
        /// </summary>
        private void InitializeComponent()
        {
            // 窗体基础设置
            this.Text = "按颜色统计";
            this.ClientSize = new Size(500, 350);
            this.TopMost = true;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.Font = new Font("Microsoft YaHei UI", 9f);

            // 布局常量
            int labelX = 15;
            int labelW = 85;
            int btnW = 100;
            int btnH = 28;
            int gap = 8;
            int textX = labelX + labelW + gap;
            int textW = ClientSize.Width - labelX - textX - gap - btnW - labelX;
            int btnX = textX + textW + gap;

            int y = 14;

            // ==================== 数据源区域 ====================
            Label lblData = new Label
            {
                Text = "数据源区域：",
                Location = new Point(labelX, y + 4),
                AutoSize = true
            };
            this.Controls.Add(lblData);

            _txtSourceRange = new TextBox
            {
                Location = new Point(textX, y),
                Size = new Size(textW, btnH),
                ReadOnly = true,
                BackColor = Color.White
            };

            // 获取当前选区
            try
            {
                var selection = _excelApp.Selection as Excel.Range;
                if (selection != null)
                {
                    _txtSourceRange.Text = selection.get_Address(
                        RowAbsolute: false,
                        ColumnAbsolute: false,
                        ReferenceStyle: Excel.XlReferenceStyle.xlA1);
                }
            }
            catch { }
            this.Controls.Add(_txtSourceRange);

            Button btnDataSelect = new Button
            {
                Text = "获取选区",
                Location = new Point(btnX, y),
                Size = new Size(btnW, btnH)
            };
            btnDataSelect.Click += (s, e) => PickSelectionTo(_txtSourceRange);
            this.Controls.Add(btnDataSelect);

            y += btnH + 12;

            // ==================== 结果存放位置 ====================
            Label lblResult = new Label
            {
                Text = "结果存放位置：",
                Location = new Point(labelX, y + 4),
                AutoSize = true
            };
            this.Controls.Add(lblResult);

            _txtResultRange = new TextBox
            {
                Location = new Point(textX, y),
                Size = new Size(textW, btnH),
                ReadOnly = true,
                BackColor = Color.White
            };

            // 默认结果存放位置为选区左上角
            try
            {
                var selection = _excelApp.Selection as Excel.Range;
                if (selection != null)
                {
                    _txtResultRange.Text = ((Excel.Range)selection.Cells[1, 1]).get_Address(
                        RowAbsolute: false,
                        ColumnAbsolute: false,
                        ReferenceStyle: Excel.XlReferenceStyle.xlA1);
                }
            }
            catch { }
            this.Controls.Add(_txtResultRange);

            Button btnResultSelect = new Button
            {
                Text = "获取选区",
                Location = new Point(btnX, y),
                Size = new Size(btnW, btnH)
            };
            btnResultSelect.Click += (s, e) => PickSelectionTo(_txtResultRange);
            this.Controls.Add(btnResultSelect);

            y += btnH + 16;

            // ==================== 统计颜色 ====================
            Label lblColor = new Label
            {
                Text = "统计颜色：",
                Location = new Point(labelX, y),
                AutoSize = true
            };
            this.Controls.Add(lblColor);

            _pnlColorPreview = new Panel
            {
                Location = new Point(labelX, y + 25),
                Size = new Size(50, 50),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.LightGray
            };
            this.Controls.Add(_pnlColorPreview);

            Button btnPickColor = new Button
            {
                Text = "取色",
                Location = new Point(labelX + 60, y + 33),
                Size = new Size(80, 30)
            };
            btnPickColor.Click += (s, e) =>
            {
                this.Hide();
                System.Threading.Thread.Sleep(200);
                try
                {
                    SetForegroundWindow(new IntPtr(_excelApp.Hwnd));
                    object result = _excelApp.InputBox(
                        Prompt: "请点击一个带颜色的单元格取色",
                        Title: "取色",
                        Default: Type.Missing,
                        Left: Type.Missing,
                        Top: Type.Missing,
                        HelpFile: Type.Missing,
                        HelpContextID: Type.Missing,
                        Type: 8);

                    if (result != null && result is Excel.Range cell)
                    {
                        double colorValue = Convert.ToDouble(cell.Interior.Color);
                        if (colorValue != 16777215 && colorValue != 0)
                        {
                            PickedColor = ColorTranslator.FromOle((int)colorValue);
                            _pnlColorPreview.BackColor = PickedColor;
                            ColorPicked = true;
                        }
                        else
                        {
                            MessageBox.Show("该单元格没有背景颜色。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                }
                catch { }
                this.Show();
            };
            this.Controls.Add(btnPickColor);

            y += 90;

            // ==================== 统计方式 ====================
            Label lblStatType = new Label
            {
                Text = "统计方式：",
                Location = new Point(labelX, y),
                AutoSize = true
            };
            this.Controls.Add(lblStatType);

            // 统计方式：均匀分散
            int yStat = y + 25;
            int statRbH = 28;
            string[] statTexts = { "求和", "计数", "平均值", "最大值", "最小值" };
            RadioButton[] statRbs = new RadioButton[]
            {
                _rbSum, _rbCount, _rbAverage, _rbMax, _rbMin
            };
            for (int i = 0; i < statTexts.Length; i++)
            {
                statRbs[i] = new RadioButton
                {
                    Text = statTexts[i],
                    AutoSize = true,
                    Checked = (i == 0)
                };
            }
            _rbSum = statRbs[0];
            _rbCount = statRbs[1];
            _rbAverage = statRbs[2];
            _rbMax = statRbs[3];
            _rbMin = statRbs[4];
            int statTotalW = 0;
            foreach (var rb in statRbs) statTotalW += rb.PreferredSize.Width;
            int statGap = (ClientSize.Width - labelX - statTotalW) / 4;
            if (statGap < 8) statGap = 8;
            int statX = labelX;
            foreach (var rb in statRbs)
            {
                rb.Location = new Point(statX, yStat);
                this.Controls.Add(rb);
                statX += rb.PreferredSize.Width + statGap;
            }

            // Y 移动到按钮行
            y = yStat + statRbH + 10;

            // ==================== 确定/取消按钮 ====================
            int btnActW = 90;
            int btnActH = 32;
            int btnGap = 15;
            int btnStartX = (ClientSize.Width - (btnActW * 2 + btnGap)) / 2;

            Button btnOk = new Button
            {
                Text = "确定",
                Location = new Point(btnStartX, y),
                Size = new Size(btnActW, btnActH),
                DialogResult = DialogResult.OK
            };
            this.Controls.Add(btnOk);

            Button btnCancel = new Button
            {
                Text = "取消",
                Location = new Point(btnStartX + btnActW + btnGap, y),
                Size = new Size(btnActW, btnActH),
                DialogResult = DialogResult.Cancel
            };
            btnCancel.Click += (s, e) => this.Close();
            this.Controls.Add(btnCancel);

            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;
            // 视频教程链接
            LinkLabel linkVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new Point(14, 315),
                Font = new Font("微软雅黑", 9f),
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(0, 90, 170),
                VisitedLinkColor = Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand
            };
            linkVideo.LinkClicked += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://video.example/tutorial",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://video.example/tutorial", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            this.Controls.Add(linkVideo);


            // 自适配150%缩放
            ScreenHelper.Adapt(this);
        }

        /// <summary>
        /// 从选区获取地址写入文本框
        /// </summary>
        private void PickSelectionTo(TextBox box)
        {
            // COM failures are swallowed and leave the box's text unchanged; a non-range selection
            // such as a chart casts to null and also changes nothing.
            try
            {
                var selection = _excelApp.Selection as Excel.Range;
                if (selection != null)
                {
                    // Relative A1 form, e.g. "B2:D10" rather than "$B$2:$D$10".
                    box.Text = selection.get_Address(
                        RowAbsolute: false,
                        ColumnAbsolute: false,
                        ReferenceStyle: Excel.XlReferenceStyle.xlA1);
                }
            }
            catch { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only OK is checked; Cancel or the close box skip all checks and leave the properties
            // unchanged.
            if (this.DialogResult == DialogResult.OK)
            {
                if (!ColorPicked)
                {
                    MessageBox.Show("请先点击「取色」按钮选择一个带颜色的单元格。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Cancelling the close keeps the dialog open so the user can fix the input and
                    // press OK again.
                    e.Cancel = true;
                    return;
                }

                SourceRange = _txtSourceRange.Text.Trim();
                if (string.IsNullOrEmpty(SourceRange))
                {
                    MessageBox.Show("请先选择数据源区域。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    e.Cancel = true;
                    return;
                }

                ResultRange = _txtResultRange.Text.Trim();
                if (string.IsNullOrEmpty(ResultRange))
                {
                    MessageBox.Show("请先选择结果存放位置。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    e.Cancel = true;
                    return;
                }

                // Any state that does not match the first four buttons falls through to Min.
                if (_rbSum.Checked)
                    SelectedStatType = StatType.Sum;
                else if (_rbCount.Checked)
                    SelectedStatType = StatType.Count;
                else if (_rbAverage.Checked)
                    SelectedStatType = StatType.Average;
                else if (_rbMax.Checked)
                    SelectedStatType = StatType.Max;
                else
                    SelectedStatType = StatType.Min;
            }
            // Runs even when the close was cancelled, so FormClosing handlers see e.Cancel.
            base.OnFormClosing(e);
        }
    }
}
