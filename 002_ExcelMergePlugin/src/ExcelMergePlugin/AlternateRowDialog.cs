/*
 * Shows a modal form that collects alternating-row shading settings and exposes them through
 * read-only properties. The OK and clear buttons both close with DialogResult.OK and fill the
 * properties in their Click handlers, so callers read them after ShowDialog returns OK and check
 * ClearOnly to tell the two apart. Simple mode writes fixed defaults, while config mode copies the
 * numeric boxes and the color buttons' backgrounds.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 隔行标记对话框 — 二选一模式（简易 / 设置）
    /// 窗口 640×540
    /// </summary>
    public class AlternateRowDialog : Form
    {
        public int Mode { get; private set; }           // 0=隔行标记 1=设置
        /// <summary>
        /// Only the clear button sets this; it also updates HeaderRows but leaves the other
        /// properties unchanged.
        /// </summary>
        public bool ClearOnly { get; private set; }     // true=清除模式
        public int IntervalRows { get; private set; } = 1;
        public int FillRows { get; private set; } = 1;
        public int HeaderRows { get; private set; } = 1;
        public Color Color1 { get; private set; } = Color.FromArgb(221, 235, 247);
        public Color Color2 { get; private set; } = Color.White;

        private RadioButton _rbSimple, _rbConfig;
        private WideScrollNumericUpDown _numInterval, _numFill, _numHeader;
        private Button _btnColor1, _btnColor2;
        private GroupBox _grpConfig;

        public AlternateRowDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "隔行标记";
            this.ClientSize = new Size(640, 540);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Font = new Font("Microsoft YaHei UI", 9f);

            int left = 15, width = 610;

            // === 模式选择 ===
            GroupBox grpMode = new GroupBox
            {
                Text = "选择标记模式",
                Location = new Point(left, 15),
                Size = new Size(width, 125)
            };

            _rbSimple = new RadioButton
            {
                Text = "隔行标记 - 每隔1行交替填充背景色",
                Location = new Point(15, 30),
                AutoSize = true,
                Checked = true
            };
            _rbSimple.CheckedChanged += (s, e) =>
            {
                if (_rbSimple.Checked) _grpConfig.Enabled = false;
            };
            grpMode.Controls.Add(_rbSimple);

            _rbConfig = new RadioButton
            {
                Text = "设置隔行标记 - 配置间隔行数、颜色等参数",
                Location = new Point(15, 75),
                AutoSize = true
            };
            _rbConfig.CheckedChanged += (s, e) =>
            {
                if (_rbConfig.Checked) _grpConfig.Enabled = true;
            };
            grpMode.Controls.Add(_rbConfig);
            Controls.Add(grpMode);

            // === 设置组（左右双列布局）===
            _grpConfig = new GroupBox
            {
                Text = "参数设置",
                Location = new Point(left, 150),
                Size = new Size(width, 150),
                Enabled = false
            };

            int col1X = 15, col2X = 300;
            int r1 = 32, r2 = 90;
            int lblW = 100;

            // 第一行：每隔几行 | 标示几行
            Label lblInt = new Label
            {
                Text = "每隔几行：",
                Location = new Point(col1X, r1),
                Size = new Size(lblW, 30),
                TextAlign = ContentAlignment.MiddleLeft
            };
            _grpConfig.Controls.Add(lblInt);
            _numInterval = new WideScrollNumericUpDown
            {
                Location = new Point(col1X + lblW, r1),
                Size = new Size(60, 28),
                Minimum = 1, Maximum = 100, Value = 1
            };
            _grpConfig.Controls.Add(_numInterval);

            Label lblFill = new Label
            {
                Text = "标示几行：",
                Location = new Point(col2X, r1),
                Size = new Size(lblW, 30),
                TextAlign = ContentAlignment.MiddleLeft
            };
            _grpConfig.Controls.Add(lblFill);
            _numFill = new WideScrollNumericUpDown
            {
                Location = new Point(col2X + lblW, r1),
                Size = new Size(60, 28),
                Minimum = 1, Maximum = 100, Value = 1
            };
            _grpConfig.Controls.Add(_numFill);

            // 第二行：颜色1 | 颜色2
            Label lblC1 = new Label
            {
                Text = "颜色1：",
                Location = new Point(col1X, r2),
                Size = new Size(lblW, 30),
                TextAlign = ContentAlignment.MiddleLeft
            };
            _grpConfig.Controls.Add(lblC1);
            _btnColor1 = new Button
            {
                Text = "",
                Location = new Point(col1X + lblW, r2 - 2),
                Size = new Size(60, 34),
                BackColor = Color.FromArgb(221, 235, 247),
                FlatStyle = FlatStyle.Flat
            };
            _btnColor1.Click += (s, e) =>
            {
                using (ColorDialog dlg = new ColorDialog { Color = _btnColor1.BackColor })
                {
                    if (dlg.ShowDialog() == DialogResult.OK)
                        _btnColor1.BackColor = dlg.Color;
                }
            };
            _grpConfig.Controls.Add(_btnColor1);

            Label lblC2 = new Label
            {
                Text = "颜色2：",
                Location = new Point(col2X, r2),
                Size = new Size(lblW, 30),
                TextAlign = ContentAlignment.MiddleLeft
            };
            _grpConfig.Controls.Add(lblC2);
            _btnColor2 = new Button
            {
                Text = "",
                Location = new Point(col2X + lblW, r2 - 2),
                Size = new Size(60, 34),
                BackColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _btnColor2.Click += (s, e) =>
            {
                using (ColorDialog dlg = new ColorDialog { Color = _btnColor2.BackColor })
                {
                    if (dlg.ShowDialog() == DialogResult.OK)
                        _btnColor2.BackColor = dlg.Color;
                }
            };
            _grpConfig.Controls.Add(_btnColor2);
            Controls.Add(_grpConfig);

            // === 表头设置（组内横排防重叠）===
            GroupBox grpHeader = new GroupBox
            {
                Text = "表头设置",
                Location = new Point(left, 312),
                Size = new Size(width, 70)
            };
            Label lblHeader = new Label
            {
                Text = "表头行数（不参与标记）：",
                Location = new Point(15, 24), AutoSize = true
            };
            grpHeader.Controls.Add(lblHeader);
            _numHeader = new WideScrollNumericUpDown
            {
                Location = new Point(15 + 285, 21),
                Size = new Size(60, 28),
                Minimum = 0, Maximum = 50, Value = 1
            };
            grpHeader.Controls.Add(_numHeader);
            Controls.Add(grpHeader);

            // === 按钮 ===
            int btnW = 160, btnH = 45, btnGap = 20;
            int totalW = btnW * 3 + btnGap * 2;
            int bx = (ClientSize.Width - totalW) / 2;
            int btnY = 405;

            Button btnOk = new Button
            {
                Text = "确定标记", Location = new Point(bx, btnY),
                Size = new Size(btnW, btnH), DialogResult = DialogResult.OK
            };
            Controls.Add(btnOk);

            Button btnClear = new Button
            {
                Text = "清除标记", Location = new Point(bx + btnW + btnGap, btnY),
                Size = new Size(btnW, btnH),
                BackColor = Color.FromArgb(220, 70, 50), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.OK
            };
            btnClear.Click += (s, e) =>
            {
                ClearOnly = true;
                HeaderRows = (int)_numHeader.Value;
            };
            Controls.Add(btnClear);

            Button btnCancel = new Button
            {
                Text = "取消", Location = new Point(bx + (btnW + btnGap) * 2, btnY),
                Size = new Size(btnW, btnH), DialogResult = DialogResult.Cancel
            };
            Controls.Add(btnCancel);

            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;

            // 确定按钮回调
            btnOk.Click += (s, e) =>
            {
                ClearOnly = false;
                HeaderRows = (int)_numHeader.Value;
                if (_rbSimple.Checked)
                {
                    Mode = 0;
                    IntervalRows = 1; FillRows = 1;
                    Color1 = Color.FromArgb(221, 235, 247);
                    Color2 = Color.White;
                }
                else
                {
                    Mode = 1;
                    IntervalRows = (int)_numInterval.Value;
                    FillRows = (int)_numFill.Value;
                    Color1 = _btnColor1.BackColor;
                    Color2 = _btnColor2.BackColor;
                }
            };
            // ── 视频演示链接 ──
            LinkLabel _lnkVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                // 链接放左下角，避免遮挡按钮
                Location = new Point(14, 505),
                Font = new Font("微软雅黑", 9f),
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(0, 90, 170),
                VisitedLinkColor = Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand,
            };
            _lnkVideo.LinkClicked += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://video.example/alternate-row",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://video.example/alternate-row",
                        "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            Controls.Add(_lnkVideo);

            ScreenHelper.Adapt(this);
        }
    }

    /// <summary>数值框：加宽上下调节按钮</summary>
    public class WideScrollNumericUpDown : NumericUpDown
    {
        /// <summary>
        /// Widens the spin buttons to 48 px through the private upDownButtons field; if that field
        /// is absent or reflection throws, the default width stays.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            try
            {
                var fi = typeof(NumericUpDown).GetField("upDownButtons",
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance);
                if (fi != null)
                {
                    var btns = fi.GetValue(this) as Control;
                    if (btns != null) btns.Width = 48;
                }
            }
            catch { }
        }
    }
}
