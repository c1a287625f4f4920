/*
 * Lets the user pick a scope (the current sheet or all sheets) and one of six preset highlight
 * colors. Each swatch button is tagged with its index; clicking one stores that index and redraws
 * the borders, giving the chosen swatch a thick black border. AllSheets is copied from the radio
 * button only when the form closes with OK.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;

namespace ExcelMergePlugin
{
    public class HighlightFormulaDialog : Form
    {
        private RadioButton _rbCurrentSheet, _rbAllSheets;
        private int _selectedColorIndex;

        public bool AllSheets { get; private set; }
        /// <summary>
        /// The index starts at 0, so light yellow is returned if no swatch is clicked.
        /// </summary>
        public Color SelectedColor => Colors[_selectedColorIndex].Item2;

        public static readonly (string, Color)[] Colors = new (string, Color)[]
        {
            ("浅黄色", Color.FromArgb(255, 255, 200)),
            ("浅绿色", Color.FromArgb(200, 255, 200)),
            ("浅蓝色", Color.FromArgb(200, 220, 255)),
            ("浅橙色", Color.FromArgb(255, 230, 200)),
            ("浅紫色", Color.FromArgb(235, 210, 255)),
            ("浅红色", Color.FromArgb(255, 210, 210)),
        };

        public HighlightFormulaDialog()
        {
            AllSheets = false;
            _selectedColorIndex = 0;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "高亮公式单元格";
            this.ClientSize = new Size(620, 410);
            this.TopMost = true;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.Font = new Font("Microsoft YaHei UI", 10f);

            // ── 顶部单选框 ──
            int margin = 25;
            Label lblRange = new Label { Text = "请选择高亮范围：", Location = new Point(margin, 25), AutoSize = true };
            this.Controls.Add(lblRange);

            _rbCurrentSheet = new RadioButton
            {
                Text = "仅当前工作表",
                Location = new Point(50, 60),
                AutoSize = true,
                Checked = true
            };
            this.Controls.Add(_rbCurrentSheet);

            _rbAllSheets = new RadioButton
            {
                Text = "所有工作表",
                Location = new Point(50, 95),
                AutoSize = true
            };
            this.Controls.Add(_rbAllSheets);

            // ── 颜色区 ──
            Label lblColor = new Label { Text = "请选择高亮颜色：", Location = new Point(margin, 140), AutoSize = true };
            this.Controls.Add(lblColor);

            int btnW = 50, btnH = 56;
            int btnY = 175;
            int totalBtnsW = Colors.Length * btnW;
            int avail = ClientSize.Width - margin * 2;
            int gap = (avail - totalBtnsW) / (Colors.Length - 1);

            for (int i = 0; i < Colors.Length; i++)
            {
                int idx = i;
                int bx = margin + i * (btnW + gap);
                var btn = new Button
                {
                    Size = new Size(btnW, btnH),
                    Location = new Point(bx, btnY),
                    BackColor = Colors[i].Item2,
                    FlatStyle = FlatStyle.Flat,
                    Tag = i
                };
                btn.FlatAppearance.BorderSize = (i == _selectedColorIndex) ? 3 : 1;
                btn.FlatAppearance.BorderColor = (i == _selectedColorIndex) ? Color.Black : Color.Gray;
                btn.Click += (s, e) =>
                {
                    _selectedColorIndex = idx;
                    UpdateColorButtonBorders();
                };
                this.Controls.Add(btn);

                // 颜色名称标签（位于按钮下方）
                Label lblName = new Label
                {
                    Text = Colors[i].Item1,
                    Location = new Point(bx - 6, btnY + btnH + 4),
                    Size = new Size(btnW + 12, 24),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Microsoft YaHei UI", 9f)
                };
                this.Controls.Add(lblName);
            }

            Label lblHint = new Label
            {
                Text = "将对包含公式的单元格设置选中的背景颜色。",
                Location = new Point(margin, 275),
                AutoSize = true,
                ForeColor = Color.Gray
            };
            this.Controls.Add(lblHint);

            // ── 按钮行 ──
            int dlgBtnY = 332;
            int dlgBtnW = 80, dlgBtnH = 35;
            int dlgBtnGap = 15;
            int dlgTotal = dlgBtnW * 2 + dlgBtnGap;
            int dlgBtnX = (ClientSize.Width - dlgTotal) / 2;

            Button okBtn = new Button
            {
                Text = "确定",
                Location = new Point(dlgBtnX, dlgBtnY),
                Size = new Size(dlgBtnW, dlgBtnH),
                DialogResult = DialogResult.OK
            };
            this.Controls.Add(okBtn);

            Button cancelBtn = new Button
            {
                Text = "取消",
                Location = new Point(dlgBtnX + dlgBtnW + dlgBtnGap, dlgBtnY),
                Size = new Size(dlgBtnW, dlgBtnH),
                DialogResult = DialogResult.Cancel
            };
            this.Controls.Add(cancelBtn);

            // ── 视频演示链接 ──
            LinkLabel _lnkVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new Point(14, 377),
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
                        FileName = "https://video.example/highlight-formula",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://video.example/highlight-formula",
                        "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            this.Controls.Add(_lnkVideo);

            this.AcceptButton = okBtn;
            this.CancelButton = cancelBtn;

            ScreenHelper.Adapt(this);
        }

        /// <summary>
        /// Counts only flat buttons with an int Tag, in the order they were added. Because swatches
        /// were added in index order, the counter matches each swatch's index. The OK and Cancel
        /// buttons keep the standard style and are skipped.
        /// </summary>
        private void UpdateColorButtonBorders()
        {
            int i = 0;
            foreach (Control c in this.Controls)
            {
                if (c is Button b && b.FlatStyle == FlatStyle.Flat && b.Tag is int)
                {
                    b.FlatAppearance.BorderSize = (i == _selectedColorIndex) ? 3 : 1;
                    b.FlatAppearance.BorderColor = (i == _selectedColorIndex) ? Color.Black : Color.Gray;
                    i++;
                }
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (this.DialogResult == DialogResult.OK)
            {
                AllSheets = _rbAllSheets.Checked;
            }
            base.OnFormClosing(e);
        }
    }
}
