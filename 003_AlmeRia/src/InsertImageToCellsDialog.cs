/*
 * Collects the target picture size and the centring options for inserting pictures into the
 * selected cells, and exposes them as properties once OK passes validation. Width and height are
 * each optional, but at least one must be a positive number. Cancel leaves every property at its
 * default, null or false.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AlmeRia
{
    /// <summary>
    /// “向选中单元格批量插入图片”对话框。
    /// 用户设置：目标宽度（厘米）、目标高度（厘米）、是否左右居中、是否上下居中。
    /// </summary>
    internal class InsertImageToCellsDialog : Form
    {
        private TextBox _txtWidth;
        private TextBox _txtHeight;
        private CheckBox _chkCenterH;
        private CheckBox _chkCenterV;
        private Button _btnOK;
        private Button _btnCancel;

        /// <summary>用户设置的目标图片宽度（厘米），为空表示不指定宽度（由高度按比例决定）。</summary>
        public double? WidthCm { get; private set; }
        /// <summary>用户设置的目标图片高度（厘米），为空表示不指定高度（由宽度按比例决定）。</summary>
        public double? HeightCm { get; private set; }
        public bool CenterH { get; private set; }
        public bool CenterV { get; private set; }

        public InsertImageToCellsDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            var font = new Font("Microsoft YaHei UI", 9f);
            var boldFont = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
            var sub = Color.FromArgb(96, 106, 116);

            Text = "向选中单元格批量插入图片";
            ClientSize = new Size(300, 210);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Font = font;
            BackColor = Color.FromArgb(245, 247, 250);

            // ---- 图片宽度（厘米）----
            Controls.Add(new Label
            {
                Text = "宽度：", Location = new Point(24, 24), Size = new Size(46, 22),
                Font = font, TextAlign = ContentAlignment.MiddleLeft
            });
            _txtWidth = new TextBox { Location = new Point(74, 22), Size = new Size(150, 24), Font = font };
            Controls.Add(_txtWidth);
            Controls.Add(new Label
            {
                Text = "厘米", Location = new Point(230, 24), Size = new Size(34, 22),
                Font = font, ForeColor = sub, TextAlign = ContentAlignment.MiddleLeft
            });

            // ---- 图片高度（厘米）----
            Controls.Add(new Label
            {
                Text = "高度：", Location = new Point(24, 60), Size = new Size(46, 22),
                Font = font, TextAlign = ContentAlignment.MiddleLeft
            });
            _txtHeight = new TextBox { Location = new Point(74, 58), Size = new Size(150, 24), Font = font };
            Controls.Add(_txtHeight);
            Controls.Add(new Label
            {
                Text = "厘米", Location = new Point(230, 60), Size = new Size(34, 22),
                Font = font, ForeColor = sub, TextAlign = ContentAlignment.MiddleLeft
            });

            // ---- 左右居中 ----
            _chkCenterH = new CheckBox
            {
                Text = "图片左右居中", Location = new Point(24, 98),
                Size = new Size(160, 22), Checked = true, Font = font
            };
            Controls.Add(_chkCenterH);

            // ---- 上下居中 ----
            _chkCenterV = new CheckBox
            {
                Text = "图片上下居中", Location = new Point(24, 124),
                Size = new Size(160, 22), Checked = true, Font = font
            };
            Controls.Add(_chkCenterV);

            // ---- 分隔线 ----
            Controls.Add(new Panel
            {
                Location = new Point(0, 152), Size = new Size(300, 1),
                BackColor = Color.FromArgb(224, 228, 232)
            });

            // ---- 底部按钮 ----
            _btnOK = new Button
            {
                Text = "确定", Location = new Point(61, 166), Size = new Size(84, 30),
                BackColor = Color.FromArgb(0, 120, 215), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = boldFont, Cursor = Cursors.Hand
            };
            _btnOK.FlatAppearance.BorderSize = 0;
            _btnOK.Click += BtnOK_Click;
            Controls.Add(_btnOK);

            _btnCancel = new Button
            {
                Text = "取消", Location = new Point(165, 166), Size = new Size(84, 30),
                BackColor = Color.White, FlatStyle = FlatStyle.Flat,
                Font = font, Cursor = Cursors.Hand, DialogResult = DialogResult.Cancel
            };
            _btnCancel.FlatAppearance.BorderColor = Color.FromArgb(205, 210, 216);
            Controls.Add(_btnCancel);

            AcceptButton = _btnOK;
            CancelButton = _btnCancel;
        }

        /// <summary>
        /// Validates both boxes before writing any property, so a rejected entry leaves the dialog
        /// open and the properties unchanged. Example: width 5 with a blank height yields WidthCm 5
        /// and HeightCm null, while 0, -2 or text is rejected and focus returns to that box.
        /// </summary>
        private void BtnOK_Click(object sender, EventArgs e)
        {
            string wText = _txtWidth.Text.Trim();
            string hText = _txtHeight.Text.Trim();

            // 宽度与高度至少要填写一个
            if (wText.Length == 0 && hText.Length == 0)
            {
                MessageBox.Show("宽度和高度不能两者都保持空白，请至少指定其中一项。", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtWidth.Focus();
                return;
            }

            double? width = null;
            double? height = null;

            if (wText.Length > 0)
            {
                double v;
                // TryParse uses the current culture's number format, so the decimal separator
                // follows the system settings.
                if (!double.TryParse(wText, out v) || v <= 0)
                {
                    MessageBox.Show("宽度请输入大于 0 的数字（单位：厘米）。", "提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _txtWidth.Focus();
                    return;
                }
                width = v;
            }

            if (hText.Length > 0)
            {
                double v;
                if (!double.TryParse(hText, out v) || v <= 0)
                {
                    MessageBox.Show("高度请输入大于 0 的数字（单位：厘米）。", "提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    _txtHeight.Focus();
                    return;
                }
                height = v;
            }

            WidthCm = width;
            HeightCm = height;
            CenterH = _chkCenterH.Checked;
            CenterV = _chkCenterV.Checked;
            // Setting DialogResult to OK gives callers of ShowDialog the value they test, and
            // Close then ends the modal loop.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
