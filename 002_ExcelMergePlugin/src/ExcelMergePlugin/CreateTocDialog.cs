/*
 * Dialog whose create or remove button closes it with OK and records the choice in Create or
 * Remove; cancel leaves both false.
 */
using System.Drawing;
using System.Windows.Forms;

using Excel = Microsoft.Office.Interop.Excel;
namespace ExcelMergePlugin
{
    public class CreateTocDialog : Form
    {
        public bool Create { get; private set; }
        public bool Remove { get; private set; }

        public CreateTocDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "创建目录";
            this.ClientSize = new Size(420, 240);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Font = new Font("Microsoft YaHei UI", 9F);
            this.BackColor = Color.FromArgb(250, 250, 250);

            // ===== 顶部标题栏 =====
            var headerPanel = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(420, 52),
                BackColor = Color.White
            };

            var iconLabel = new Label
            {
                Text = "📄",
                Location = new Point(18, 12),
                Size = new Size(28, 28),
                Font = new Font("Microsoft YaHei UI", 16F)
            };
            headerPanel.Controls.Add(iconLabel);

            var titleLabel = new Label
            {
                Text = "目录管理",
                Location = new Point(52, 10),
                Size = new Size(200, 22),
                Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Bold),
                ForeColor = Color.FromArgb(30, 30, 30)
            };
            headerPanel.Controls.Add(titleLabel);

            var descLabel = new Label
            {
                Text = "新建「目录」工作表，列出所有工作表名称并添加返回链接",
                Location = new Point(52, 32),
                Size = new Size(340, 16),
                Font = new Font("Microsoft YaHei UI", 8F),
                ForeColor = Color.FromArgb(140, 140, 140)
            };
            headerPanel.Controls.Add(descLabel);

            // 分隔线
            var divider = new Panel
            {
                Location = new Point(18, 50),
                Size = new Size(384, 1),
                BackColor = Color.FromArgb(230, 230, 230)
            };
            headerPanel.Controls.Add(divider);

            this.Controls.Add(headerPanel);

            // ===== 按钮区域 =====
            var btnWidth = 115;
            var btnHeight = 40;
            var btnY = 72;

            var btnCenter = (420 - btnWidth * 3 - 24) / 2; // 3个按钮 + 12px间距
            var createBtn = new Button
            {
                Text = "✔  创建目录",
                Location = new Point(btnCenter, btnY),
                Size = new Size(btnWidth, btnHeight),
                Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                DialogResult = DialogResult.OK
            };
            createBtn.Click += (s, e) => { Create = true; Remove = false; };
            createBtn.FlatAppearance.BorderSize = 0;
            createBtn.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 100, 190);
            createBtn.FlatAppearance.MouseDownBackColor = Color.FromArgb(0, 80, 170);
            this.Controls.Add(createBtn);

            var removeBtn = new Button
            {
                Text = "✖  清除目录",
                Location = new Point(btnCenter + btnWidth + 12, btnY),
                Size = new Size(btnWidth, btnHeight),
                Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold),
                BackColor = Color.FromArgb(220, 70, 50),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                DialogResult = DialogResult.OK
            };
            removeBtn.Click += (s, e) => { Create = false; Remove = true; };
            removeBtn.FlatAppearance.BorderSize = 0;
            removeBtn.FlatAppearance.MouseOverBackColor = Color.FromArgb(195, 60, 43);
            removeBtn.FlatAppearance.MouseDownBackColor = Color.FromArgb(170, 50, 35);
            this.Controls.Add(removeBtn);

            var cancelBtn = new Button
            {
                Text = "取消",
                Location = new Point(btnCenter + (btnWidth + 12) * 2, btnY),
                Size = new Size(btnWidth, btnHeight),
                Font = new Font("Microsoft YaHei UI", 10F),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(80, 80, 80),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand,
                DialogResult = DialogResult.Cancel
            };
            cancelBtn.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
            cancelBtn.FlatAppearance.BorderSize = 1;
            cancelBtn.FlatAppearance.MouseOverBackColor = Color.FromArgb(245, 245, 245);
            this.Controls.Add(cancelBtn);

            // ===== 底部提示区域 =====
            var infoPanel = new Panel
            {
                Location = new Point(18, 130),
                Size = new Size(384, 62),
                BackColor = Color.FromArgb(240, 245, 250)
            };

            var hintLabel1 = new Label
            {
                Text = "1. 新建「目录」工作表，列出所有工作表名称",
                Location = new Point(14, 10),
                Size = new Size(330, 16),
                Font = new Font("Microsoft YaHei UI", 8F),
                ForeColor = Color.FromArgb(80, 80, 80)
            };
            infoPanel.Controls.Add(hintLabel1);

            var hintLabel2 = new Label
            {
                Text = "2. 在每个工作表左上角生成「返回目录」超链接",
                Location = new Point(14, 29),
                Size = new Size(330, 16),
                Font = new Font("Microsoft YaHei UI", 8F),
                ForeColor = Color.FromArgb(80, 80, 80)
            };
            infoPanel.Controls.Add(hintLabel2);
            this.Controls.Add(infoPanel);

            // ===== 视频演示链接 =====
            var videoLink = new LinkLabel
            {
                Text = "▶ 查看操作视频演示",
                Location = new Point(18, 205),
                AutoSize = true,
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(0, 80, 180),
                Font = new Font("Microsoft YaHei UI", 8F, FontStyle.Underline),
            };
            videoLink.LinkClicked += (s, e) =>
            {
                System.Diagnostics.Process.Start("https://videos.example/demo/create-toc");
            };
            this.Controls.Add(videoLink);

            // 4K/DPI 自适应
            ScreenHelper.Adapt(this);
        }
    }
}
