/*
 * Dialog that gathers a deletion position, a character count and a start index for the selected
 * cells. Callers read PositionType, DeleteCount and DeleteIndex after it closes with OK. That
 * happens only when the user accepts the delete button's confirmation box. The index controls are
 * shown only while the middle option is checked.
 */
using System.Drawing;
using System.Windows.Forms;

using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    public class DeleteDialog : Form
    {
        private RadioButton _rbFront, _rbBack, _rbMiddle;
        private NumericUpDown _nudCount, _nudIndex;
        private Label _lblIndex;

        /// <summary>0=前方, 1=后方, 2=中间</summary>
        public int PositionType
        {
            // Any state other than front or back maps to 2, so middle is the fallback value.
            get
            {
                if (_rbFront.Checked) return 0;
                if (_rbBack.Checked) return 1;
                return 2;
            }
        }

        public int DeleteCount => (int)_nudCount.Value;
        public int DeleteIndex => (int)_nudIndex.Value;

        public DeleteDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "删除 - 批量删除单元格内容";
            this.ClientSize = new System.Drawing.Size(510, 410);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Font = new System.Drawing.Font("Microsoft YaHei UI", 9F);

            var margin = 25;
            var innerWidth = ClientSize.Width - margin * 2;

            // 标题
            var titleLabel = new Label
            {
                Text = "删除 - 批量删除单元格中指定内容",
                Location = new System.Drawing.Point(margin, 12),
                Size = new System.Drawing.Size(innerWidth, 24),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 10F, FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(200, 50, 50),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(titleLabel);

            var infoLabel = new Label
            {
                Text = "对已选中的单元格区域，按指定位置和数量删除字符内容。",
                Location = new System.Drawing.Point(margin, 42),
                Size = new System.Drawing.Size(innerWidth, 22),
                ForeColor = System.Drawing.Color.Gray,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9F)
            };
            this.Controls.Add(infoLabel);

            var groupW = innerWidth;

            // ---- 删除位置 ----
            var grpPos = new GroupBox
            {
                Text = "删除位置",
                Location = new System.Drawing.Point(margin, 72),
                Size = new System.Drawing.Size(groupW, 135)
            };

            _rbFront = new RadioButton
            {
                Text = "前方（从开头删除）",
                Location = new System.Drawing.Point(20, 20),
                Size = new System.Drawing.Size(200, 22),
                Checked = true
            };
            _rbFront.CheckedChanged += (s, e) => UpdatePositionControls();
            grpPos.Controls.Add(_rbFront);

            _rbBack = new RadioButton
            {
                Text = "后方（从末尾删除）",
                Location = new System.Drawing.Point(20, 48),
                Size = new System.Drawing.Size(200, 22)
            };
            _rbBack.CheckedChanged += (s, e) => UpdatePositionControls();
            grpPos.Controls.Add(_rbBack);

            _rbMiddle = new RadioButton
            {
                Text = "中间指定位置（从指定索引开始删除）",
                Location = new System.Drawing.Point(20, 76),
                Size = new System.Drawing.Size(280, 22)
            };
            _rbMiddle.CheckedChanged += (s, e) => UpdatePositionControls();
            grpPos.Controls.Add(_rbMiddle);

            _lblIndex = new Label
            {
                Text = "起始索引（从0开始）：",
                Location = new System.Drawing.Point(45, 104),
                Size = new System.Drawing.Size(160, 22),
                TextAlign = ContentAlignment.MiddleLeft,
                Visible = false
            };
            grpPos.Controls.Add(_lblIndex);

            _nudIndex = new NumericUpDown
            {
                Location = new System.Drawing.Point(210, 104),
                Size = new System.Drawing.Size(70, 24),
                Minimum = 0,
                Maximum = 9999,
                Value = 0,
                Visible = false
            };
            grpPos.Controls.Add(_nudIndex);

            this.Controls.Add(grpPos);

            // ---- 删除设置 ----
            var grpCount = new GroupBox
            {
                Text = "删除设置",
                Location = new System.Drawing.Point(margin, 218),
                Size = new System.Drawing.Size(groupW, 70)
            };

            var lblCount = new Label
            {
                Text = "删除字符数量：",
                Location = new System.Drawing.Point(20, 22),
                Size = new System.Drawing.Size(120, 22),
                TextAlign = ContentAlignment.MiddleLeft
            };
            grpCount.Controls.Add(lblCount);

            _nudCount = new NumericUpDown
            {
                Location = new System.Drawing.Point(145, 22),
                Size = new System.Drawing.Size(70, 24),
                Minimum = 0,
                Maximum = 9999,
                Value = 1
            };
            grpCount.Controls.Add(_nudCount);

            var lblHint = new Label
            {
                Text = "（超出内容长度时自动删除全部）",
                Location = new System.Drawing.Point(230, 24),
                Size = new System.Drawing.Size(210, 20),
                ForeColor = System.Drawing.Color.Gray,
                Font = new System.Drawing.Font("Microsoft YaHei UI", 8F)
            };
            grpCount.Controls.Add(lblHint);

            this.Controls.Add(grpCount);

            // ---- 按钮 ----
            var btnWidth = 120;
            var btnHeight = 36;
            var btnMargin = 20;
            var btnCenter = (ClientSize.Width - btnWidth * 2 - btnMargin) / 2;
            var btnY = 305;

            var deleteBtn = new Button
            {
                Text = "开始删除",
                Location = new System.Drawing.Point(btnCenter, btnY),
                Size = new System.Drawing.Size(btnWidth, btnHeight),
                BackColor = System.Drawing.Color.FromArgb(200, 50, 50),
                ForeColor = System.Drawing.Color.White,
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
                FlatStyle = FlatStyle.Flat
            };
            deleteBtn.FlatAppearance.BorderSize = 0;
            deleteBtn.Click += (s, e) =>
            {
                var confirm = MessageBox.Show(
                    "将对选中区域执行以下操作：\n\n" +
                    "删除位置：" + GetPositionText() + "\n" +
                    $"删除数量：{DeleteCount} 个字符\n\n" +
                    "确定要继续吗？", "确认删除", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                if (confirm == DialogResult.OK)
                    DialogResult = DialogResult.OK;
            };
            this.Controls.Add(deleteBtn);

            var cancelBtn = new Button
            {
                Text = "关闭",
                Location = new System.Drawing.Point(btnCenter + btnWidth + btnMargin, btnY),
                Size = new System.Drawing.Size(btnWidth, btnHeight),
                DialogResult = DialogResult.Cancel
            };
            this.Controls.Add(cancelBtn);

            // 视频演示链接
            var lnkVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new System.Drawing.Point(14, 375),
                Font = new System.Drawing.Font("微软雅黑", 9f),
                LinkColor = System.Drawing.Color.FromArgb(0, 120, 215),
                ActiveLinkColor = System.Drawing.Color.FromArgb(0, 90, 170),
                VisitedLinkColor = System.Drawing.Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand,
            };
            lnkVideo.LinkClicked += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://videos.example/demo/batch-delete",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://videos.example/demo/batch-delete", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            this.Controls.Add(lnkVideo);

            // 4K/DPI 自适应
            ScreenHelper.Adapt(this);
        }

        private string GetPositionText()
        {
            if (_rbFront.Checked) return "前方（开头）";
            if (_rbBack.Checked) return "后方（末尾）";
            return "中间（索引 " + DeleteIndex + "）";
        }

        /// <summary>索引输入框仅在选择"中间位置"时显示</summary>
        private void UpdatePositionControls()
        {
            bool inMiddle = _rbMiddle.Checked;
            _lblIndex.Visible = inMiddle;
            _nudIndex.Visible = inMiddle;
        }
    }
}
