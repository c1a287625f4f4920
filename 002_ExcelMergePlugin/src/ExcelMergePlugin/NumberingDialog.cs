/*
 * Collects the settings for a numbering run: the data and output range addresses, the
 * consecutive-numbering and alternate-fill flags, and the two fill colors. The range and flag
 * properties are filled when the OK button is clicked, while the colors change as soon as one is
 * picked in a ColorDialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using ExcelDna.Integration;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 编号设置对话框
    /// </summary>
    public class NumberingDialog : Form
    {
        private TextBox _txtDataRange;
        private TextBox _txtOutputRange;
        private CheckBox _chkConsecutive;
        private CheckBox _chkAltFill;
        private Panel _pnlColorA;
        private Panel _pnlColorB;

        public string DataRange { get; private set; }

        public string OutputRange { get; private set; }

        public bool ConsecutiveNumbering { get; private set; }

        public bool EnableAltFill { get; private set; }

        public Color AltColorA { get; private set; } = Color.FromArgb(200, 230, 255);

        public Color AltColorB { get; private set; } = Color.FromArgb(255, 255, 200);

        public NumberingDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            Text = "编号";
            ClientSize = new Size(500, 420);
            StartPosition = FormStartPosition.Manual;
            Location = new Point((Screen.PrimaryScreen.WorkingArea.Width - 500) / 2, 40);
            TopMost = true;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(248, 248, 250);
            Font = new Font("Microsoft YaHei UI", 9f);

            // === 数据区域 ===
            int panelX = 35;
            int panelW = 430;
            int inputW = 210;
            int inputH = 24;
            int btnGap = 10;
            int btnW = 90;
            int btnH = 28;

            GroupBox grpData = new GroupBox
            {
                Text = "数据区域",
                Location = new Point(panelX, 18),
                Size = new Size(panelW, 58),
                ForeColor = Color.FromArgb(80, 80, 80)
            };
            Controls.Add(grpData);

            _txtDataRange = new TextBox
            {
                Location = new Point(btnGap, 16),
                Size = new Size(inputW, inputH),
                Font = new Font("Microsoft YaHei UI", 9f),
                CharacterCasing = CharacterCasing.Upper,
                MaxLength = 50
            };
            grpData.Controls.Add(_txtDataRange);

            Button btnDataPick = new Button
            {
                Text = "获取选区",
                Location = new Point(btnGap + inputW + btnGap, 14),
                Size = new Size(btnW, btnH),
                Font = new Font("Microsoft YaHei UI", 9f),
                BackColor = Color.FromArgb(50, 120, 190),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnDataPick.FlatAppearance.BorderSize = 0;
            btnDataPick.Click += (s, e) => PickSelectionTo(_txtDataRange);
            grpData.Controls.Add(btnDataPick);

            // === 编号存放区域 ===
            GroupBox grpOutput = new GroupBox
            {
                Text = "编号存放区域",
                Location = new Point(panelX, 84),
                Size = new Size(panelW, 52),
                ForeColor = Color.FromArgb(80, 80, 80)
            };
            Controls.Add(grpOutput);

            _txtOutputRange = new TextBox
            {
                Location = new Point(btnGap, 14),
                Size = new Size(inputW, inputH),
                Font = new Font("Microsoft YaHei UI", 9f),
                CharacterCasing = CharacterCasing.Upper,
                MaxLength = 50
            };
            grpOutput.Controls.Add(_txtOutputRange);

            Button btnOutputPick = new Button
            {
                Text = "获取选区",
                Location = new Point(btnGap + inputW + btnGap, 12),
                Size = new Size(btnW, btnH),
                Font = new Font("Microsoft YaHei UI", 9f),
                BackColor = Color.FromArgb(50, 120, 190),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnOutputPick.FlatAppearance.BorderSize = 0;
            btnOutputPick.Click += (s, e) => PickSelectionTo(_txtOutputRange);
            grpOutput.Controls.Add(btnOutputPick);

            // === 连续编号选项 ===
            _chkConsecutive = new CheckBox
            {
                Text = "重复内容重复编号（跨组连续递增，如 1,2,2,3,3,3...）",
                Location = new Point(panelX, 148),
                AutoSize = true,
                ForeColor = Color.FromArgb(80, 80, 80)
            };
            Controls.Add(_chkConsecutive);

            // === 交替底色选项 ===
            _chkAltFill = new CheckBox
            {
                Text = "交替填充行颜色（按分组交替底色）",
                Location = new Point(panelX, 178),
                AutoSize = true,
                ForeColor = Color.FromArgb(80, 80, 80)
            };
            Controls.Add(_chkAltFill);

            // === 颜色选择行 ===
            int colorY = 215;
            int colorLw = 55;
            int colorPanelSize = 32;
            int colorPanelH = 20;
            int colorBtnW = 80;
            int colorBtnH = 26;
            int colorAx = panelX;
            int colorBx = 230;  // 确保足够宽，避免颜色A控件和按钮重叠

            // 颜色 A 标签
            Label lblColorA = new Label
            {
                Text = "颜色A：",
                Location = new Point(colorAx, colorY),
                Size = new Size(colorLw, colorBtnH),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(80, 80, 80)
            };
            Controls.Add(lblColorA);

            _pnlColorA = new Panel
            {
                Location = new Point(colorAx + colorLw, colorY + 3),
                Size = new Size(colorPanelSize, colorPanelH),
                BackColor = AltColorA,
                BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(_pnlColorA);

            Button btnColorA = new Button
            {
                Text = "选择",
                Location = new Point(colorAx + colorLw + colorPanelSize + 6, colorY - 1),
                Size = new Size(colorBtnW, colorBtnH),
                Font = new Font("Microsoft YaHei UI", 9f),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(80, 80, 80),
                FlatStyle = FlatStyle.Flat
            };
            btnColorA.FlatAppearance.BorderSize = 1;
            btnColorA.FlatAppearance.BorderColor = Color.FromArgb(180, 180, 180);
            btnColorA.Click += (s, e) =>
            {
                using (var colorDlg = new ColorDialog())
                {
                    colorDlg.Color = AltColorA;
                    if (colorDlg.ShowDialog() == DialogResult.OK)
                    {
                        AltColorA = colorDlg.Color;
                        _pnlColorA.BackColor = AltColorA;
                    }
                }
            };
            Controls.Add(btnColorA);

            // 颜色 B 标签
            Label lblColorB = new Label
            {
                Text = "颜色B：",
                Location = new Point(colorBx, colorY),
                Size = new Size(colorLw, colorBtnH),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(80, 80, 80)
            };
            Controls.Add(lblColorB);

            _pnlColorB = new Panel
            {
                Location = new Point(colorBx + colorLw, colorY + 3),
                Size = new Size(colorPanelSize, colorPanelH),
                BackColor = AltColorB,
                BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(_pnlColorB);

            Button btnColorB = new Button
            {
                Text = "选择",
                Location = new Point(colorBx + colorLw + colorPanelSize + 6, colorY - 1),
                Size = new Size(colorBtnW, colorBtnH),
                Font = new Font("Microsoft YaHei UI", 9f),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(80, 80, 80),
                FlatStyle = FlatStyle.Flat
            };
            btnColorB.FlatAppearance.BorderSize = 1;
            btnColorB.FlatAppearance.BorderColor = Color.FromArgb(180, 180, 180);
            btnColorB.Click += (s, e) =>
            {
                using (var colorDlg = new ColorDialog())
                {
                    colorDlg.Color = AltColorB;
                    if (colorDlg.ShowDialog() == DialogResult.OK)
                    {
                        AltColorB = colorDlg.Color;
                        _pnlColorB.BackColor = AltColorB;
                    }
                }
            };
            Controls.Add(btnColorB);

            // === 底部按钮（居中） ===
            int btnBottomW = 130;
            int btnBottomH = 36;
            int btnBottomGap = 20;
            int btnBottomY = 270;
            int totalBtnW = btnBottomW * 2 + btnBottomGap;
            int btnBottomStartX = (ClientSize.Width - totalBtnW) / 2;

            Button btnOK = new Button
            {
                Text = "开始编号",
                Location = new Point(btnBottomStartX, btnBottomY),
                Size = new Size(btnBottomW, btnBottomH),
                Font = new Font("Microsoft YaHei UI", 9f),
                BackColor = Color.FromArgb(40, 100, 180),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.OK
            };
            btnOK.FlatAppearance.BorderSize = 0;
            btnOK.Click += BtnOK_Click;
            Controls.Add(btnOK);

            Button btnCancel = new Button
            {
                Text = "关闭",
                Location = new Point(btnBottomStartX + btnBottomW + btnBottomGap, btnBottomY),
                Size = new Size(btnBottomW, btnBottomH),
                Font = new Font("Microsoft YaHei UI", 9f),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(80, 80, 80),
                FlatStyle = FlatStyle.Flat
            };
            btnCancel.FlatAppearance.BorderSize = 1;
            btnCancel.FlatAppearance.BorderColor = Color.FromArgb(180, 180, 180);
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.None; Close(); };
            Controls.Add(btnCancel);

            AcceptButton = btnOK;
            CancelButton = btnCancel;

            // 视频演示链接
            LinkLabel lnkVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true, Location = new Point(14, 385),
                Font = new Font("微软雅黑", 9F),
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(0, 90, 170),
                VisitedLinkColor = Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand
            };
            lnkVideo.LinkClicked += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://video.example/sph/numbering-demo",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://video.example/sph/numbering-demo",
                        "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            Controls.Add(lnkVideo);

            ScreenHelper.Adapt(this);
        }

        /// <summary>
        /// Reads the selection through ExcelDnaUtil.Application and writes its address without
        /// dollar signs; a null application, a non-range selection or any COM error leaves the box
        /// unchanged.
        /// </summary>
        private void PickSelectionTo(TextBox box)
        {
            try
            {
                Excel.Application app = ExcelDnaUtil.Application as Excel.Application;
                if (app == null) return;
                Excel.Range sel = app.Selection as Excel.Range;
                if (sel != null)
                {
                    box.Text = sel.get_Address(false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                }
            }
            catch { }
        }

        /// <summary>
        /// The OK button's DialogResult closes the form on click, and resetting it to None when an
        /// address is missing keeps the dialog open. The properties are assigned before the checks,
        /// so they hold the trimmed uppercase text even then.
        /// </summary>
        private void BtnOK_Click(object sender, EventArgs e)
        {
            DataRange = _txtDataRange.Text.Trim().ToUpper();
            OutputRange = _txtOutputRange.Text.Trim().ToUpper();
            ConsecutiveNumbering = _chkConsecutive.Checked;
            EnableAltFill = _chkAltFill.Checked;

            if (string.IsNullOrEmpty(DataRange))
            {
                MessageBox.Show("请选择或输入数据区域。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }
            if (string.IsNullOrEmpty(OutputRange))
            {
                MessageBox.Show("请选择或输入编号存放区域。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }
        }
    }
}
