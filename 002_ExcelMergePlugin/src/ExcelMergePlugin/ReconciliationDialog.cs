/*
 * Collects two data ranges and an output start cell as A1-style text, and each field can be filled
 * from the current Excel selection. The dialog does no comparison itself. BtnOK_Click trims and
 * upper-cases the entries into Col1Address, Col2Address and OutputAddress for a caller to read
 * once the dialog returns OK. An empty entry shows a warning and resets DialogResult to None, so
 * the form stays open. The close button sets None before closing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// "对账" 对话框。
    /// 对比两列数据的差异，用黄色标记不一致的单元格，并将差异明细输出到指定位置。
    /// </summary>
    public class ReconciliationDialog : Form
    {
        private TextBox _txtCol1;
        private TextBox _txtCol2;
        private TextBox _txtOutput;

        /// <summary>点击"开始对账"时回传数据区域（如 A2:A500）</summary>
        public string Col1Address { get; private set; }
        /// <summary>点击"开始对账"时回传数据区域（如 B2:B500）</summary>
        public string Col2Address { get; private set; }
        /// <summary>点击"开始对账"时回传输出起始单元格（如 D2）</summary>
        public string OutputAddress { get; private set; }

        public ReconciliationDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "对账";
            this.ClientSize = new Size(640, 570);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.FromArgb(248, 248, 250);
            this.TopMost = true;
            this.Font = new System.Drawing.Font("Microsoft YaHei UI", 9F);

            int left = 40;
            int contentWidth = this.ClientSize.Width - left * 2;

            // 标题
            var lblTitle = new Label()
            {
                Text = "对账",
                Location = new Point(left, 18),
                Size = new Size(200, 28),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(40, 100, 180)
            };
            this.Controls.Add(lblTitle);

            var lblDesc = new Label()
            {
                Text = "比较两列数据的差异，在原数据上用黄色标记差异单元格，并将差异明细输出到指定位置。",
                Location = new Point(left, 50),
                Size = new Size(contentWidth, 28),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9F),
                ForeColor = Color.FromArgb(100, 100, 100)
            };
            this.Controls.Add(lblDesc);

            // 第一列
            var grp1 = new GroupBox()
            {
                Text = "第一列",
                Location = new Point(left, 90),
                Size = new Size(contentWidth, 90),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9F),
                ForeColor = Color.FromArgb(80, 80, 80)
            };
            this.Controls.Add(grp1);

            var lbl1 = new Label()
            {
                Text = "数据区域：",
                Location = new Point(15, 22),
                Size = new Size(85, 24),
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9F)
            };
            grp1.Controls.Add(lbl1);

            _txtCol1 = new TextBox()
            {
                Location = new Point(105, 20),
                Size = new Size(180, 26),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9F),
                CharacterCasing = CharacterCasing.Upper,
                MaxLength = 20
            };
            grp1.Controls.Add(_txtCol1);

            var btnPick1 = new Button()
            {
                Text = "获取选区",
                Location = new Point(300, 18),
                Size = new Size(110, 28),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9F),
                BackColor = Color.FromArgb(50, 120, 190),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnPick1.FlatAppearance.BorderSize = 0;
            btnPick1.Click += (s, e) => PickSelectionTo(_txtCol1);
            grp1.Controls.Add(btnPick1);

            var hint1 = new Label()
            {
                Text = "例如 A2:A500，自动识别最后非空行",
                Location = new Point(15, 54),
                Size = new Size(480, 22),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 8F),
                ForeColor = Color.FromArgb(130, 130, 130)
            };
            grp1.Controls.Add(hint1);

            // 第二列
            var grp2 = new GroupBox()
            {
                Text = "第二列",
                Location = new Point(left, 195),
                Size = new Size(contentWidth, 90),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9F),
                ForeColor = Color.FromArgb(80, 80, 80)
            };
            this.Controls.Add(grp2);

            var lbl2 = new Label()
            {
                Text = "数据区域：",
                Location = new Point(15, 22),
                Size = new Size(85, 24),
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9F)
            };
            grp2.Controls.Add(lbl2);

            _txtCol2 = new TextBox()
            {
                Location = new Point(105, 20),
                Size = new Size(180, 26),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9F),
                CharacterCasing = CharacterCasing.Upper,
                MaxLength = 20
            };
            grp2.Controls.Add(_txtCol2);

            var btnPick2 = new Button()
            {
                Text = "获取选区",
                Location = new Point(300, 18),
                Size = new Size(110, 28),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9F),
                BackColor = Color.FromArgb(50, 120, 190),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnPick2.FlatAppearance.BorderSize = 0;
            btnPick2.Click += (s, e) => PickSelectionTo(_txtCol2);
            grp2.Controls.Add(btnPick2);

            var hint2 = new Label()
            {
                Text = "例如 B2:B500，自动识别最后非空行",
                Location = new Point(15, 54),
                Size = new Size(480, 22),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 8F),
                ForeColor = Color.FromArgb(130, 130, 130)
            };
            grp2.Controls.Add(hint2);

            // 结果输出
            var grpOut = new GroupBox()
            {
                Text = "结果输出",
                Location = new Point(left, 300),
                Size = new Size(contentWidth, 90),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9F),
                ForeColor = Color.FromArgb(80, 80, 80)
            };
            this.Controls.Add(grpOut);

            var lblOut = new Label()
            {
                Text = "起始单元格：",
                Location = new Point(15, 22),
                Size = new Size(105, 24),
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9F)
            };
            grpOut.Controls.Add(lblOut);

            _txtOutput = new TextBox()
            {
                Location = new Point(125, 20),
                Size = new Size(160, 26),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9F),
                CharacterCasing = CharacterCasing.Upper,
                MaxLength = 10
            };
            grpOut.Controls.Add(_txtOutput);

            var btnPick3 = new Button()
            {
                Text = "获取选区",
                Location = new Point(300, 18),
                Size = new Size(110, 28),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9F),
                BackColor = Color.FromArgb(50, 120, 190),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnPick3.FlatAppearance.BorderSize = 0;
            btnPick3.Click += (s, e) => PickSelectionTo(_txtOutput);
            grpOut.Controls.Add(btnPick3);

            var hintOut = new Label()
            {
                Text = "差异明细将输出两列：「仅第一列」和「仅第二列」，从此单元格开始写入",
                Location = new Point(15, 54),
                Size = new Size(520, 22),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 8F),
                ForeColor = Color.FromArgb(130, 130, 130)
            };
            grpOut.Controls.Add(hintOut);

            // 确定 / 取消 按钮
            int btnWidth = 160;
            int btnHeight = 42;
            int btnGap = 20;
            int btnY = 410;
            int totalBtnWidth = btnWidth * 2 + btnGap;
            int btnLeft = (this.ClientSize.Width - totalBtnWidth) / 2;

            var btnOK = new Button()
            {
                Text = "开始对账",
                Location = new Point(btnLeft, btnY),
                Size = new Size(btnWidth, btnHeight),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 10F),
                BackColor = Color.FromArgb(40, 100, 180),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.OK
            };
            btnOK.FlatAppearance.BorderSize = 0;
            btnOK.Click += new EventHandler(this.BtnOK_Click);
            this.Controls.Add(btnOK);

            var btnCancel = new Button()
            {
                Text = "关闭",
                Location = new Point(btnLeft + btnWidth + btnGap, btnY),
                Size = new Size(btnWidth, btnHeight),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 10F),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(80, 80, 80),
                FlatStyle = FlatStyle.Flat
            };
            btnCancel.FlatAppearance.BorderSize = 1;
            btnCancel.FlatAppearance.BorderColor = Color.FromArgb(180, 180, 180);
            btnCancel.Click += (s, ev) => { this.DialogResult = DialogResult.None; this.Close(); };
            this.Controls.Add(btnCancel);

            this.AcceptButton = btnOK;
            this.CancelButton = btnCancel;

            // ── 底部：操作视频链接 ──────────────────────────────
            var linkLabel = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new Point(14, 535),
                Font = new Font("微软雅黑", 9F),
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(0, 90, 170),
                VisitedLinkColor = Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand
            };
            linkLabel.LinkClicked += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://video.example/reconciliation-demo",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://video.example/reconciliation-demo",
                        "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            this.Controls.Add(linkLabel);

            ScreenHelper.Adapt(this);
        }

        /// <summary>
        /// Writes the selection as a relative address such as A2:A500, without dollar signs. A
        /// selection that is not a Range leaves the box unchanged, and any exception is swallowed.
        /// </summary>
        private void PickSelectionTo(TextBox box)
        {
            try
            {
                var app = (Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application;
                var sel = app.Selection as Excel.Range;
                if (sel != null)
                    box.Text = sel.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
            }
            catch { }
        }

        /// <summary>
        /// Because btnOK carries DialogResult.OK, the form closes after this handler unless a check
        /// sets None. The checks run in order, so only the first empty field is reported, and the
        /// text is not checked as a valid address.
        /// </summary>
        private void BtnOK_Click(object sender, EventArgs e)
        {
            Col1Address = _txtCol1.Text.Trim().ToUpper();
            Col2Address = _txtCol2.Text.Trim().ToUpper();
            OutputAddress = _txtOutput.Text.Trim().ToUpper();

            if (string.IsNullOrEmpty(Col1Address))
            {
                MessageBox.Show("请选择或输入第一列数据区域。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }
            if (string.IsNullOrEmpty(Col2Address))
            {
                MessageBox.Show("请选择或输入第二列数据区域。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }
            if (string.IsNullOrEmpty(OutputAddress))
            {
                MessageBox.Show("请选择或输入结果输出起始单元格。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }
        }
    }
}
