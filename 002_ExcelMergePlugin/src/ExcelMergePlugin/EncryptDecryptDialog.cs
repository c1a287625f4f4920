/*
 * A dialog that takes a password and an encrypt or decrypt choice, then passes both with the
 * running Excel application to DataProcessingService.EncryptDecrypt. Its controls are built in
 * code. The Execute button shows the returned cell count, or the error, in a label and a message
 * box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 指定区域加密解密对话框
    /// 支持8位英文或数字密码
    /// </summary>
    public class EncryptDecryptDialog : Form
    {
        private Button btnExecute;
        private Label lblResult;
        private TextBox txtPassword;
        private CheckBox chkEncrypt;

        public EncryptDecryptDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            // 设置窗体属性
            this.Text = "指定区域加密解密";
            this.ClientSize = new System.Drawing.Size(460, 315);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.TopMost = true;
            this.Font = new Font("Microsoft YaHei UI", 9F);

            int x = 20, y = 15;

            // 说明文字
            Label infoLabel = new Label
            {
                Text = "对选中区域的字符进行加密或解密。支持8位英文或数字密码。",
                Location = new Point(x, y),
                Size = new Size(420, 55),
                Font = new Font("Microsoft YaHei UI", 9F),
                ForeColor = Color.FromArgb(80, 80, 80)
            };
            this.Controls.Add(infoLabel);

            // 密码输入
            y += 75;
            Label pwdLabel = new Label
            {
                Text = "密码：",
                Location = new Point(x, y),
                Size = new Size(50, 26),
                Font = new Font("Microsoft YaHei UI", 9F),
                TextAlign = ContentAlignment.MiddleRight
            };
            this.Controls.Add(pwdLabel);

            txtPassword = new TextBox
            {
                Location = new Point(x + 55, y - 2),
                Size = new Size(240, 26),
                Font = new Font("Microsoft YaHei UI", 9F),
                PasswordChar = '*'
            };
            this.Controls.Add(txtPassword);

            y += 37;
            // 模式选择
            chkEncrypt = new CheckBox
            {
                Text = "加密模式（取消勾选则为解密）",
                Location = new Point(x + 55, y),
                Size = new Size(300, 26),
                Font = new Font("Microsoft YaHei UI", 9F),
                Checked = true
            };
            this.Controls.Add(chkEncrypt);

            y += 40;
            // 按钮
            int btnWidth = 115;
            int btnHeight = 32;
            int btnGap = 15;
            int totalBtnWidth = btnWidth * 2 + btnGap;
            int btnStartX = (this.ClientSize.Width - totalBtnWidth) / 2;

            btnExecute = new Button
            {
                Text = "执  行",
                Location = new Point(btnStartX, y),
                Size = new Size(btnWidth, btnHeight),
                Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnExecute.FlatAppearance.BorderSize = 0;
            btnExecute.Click += BtnExecute_Click;
            this.Controls.Add(btnExecute);

            Button btnClose = new Button
            {
                Text = "关闭",
                Location = new Point(btnStartX + btnWidth + btnGap, y),
                Size = new Size(btnWidth, btnHeight),
                Font = new Font("Microsoft YaHei UI", 10F),
                BackColor = Color.White,
                ForeColor = Color.Black,
                FlatStyle = FlatStyle.Flat
            };
            btnClose.FlatAppearance.BorderSize = 1;
            btnClose.FlatAppearance.BorderColor = Color.Gray;
            btnClose.Click += (s, e) => this.Close();
            this.Controls.Add(btnClose);

            y += btnHeight + 10;
            // 结果显示
            lblResult = new Label
            {
                Text = "",
                Location = new Point(0, y),
                Size = new Size(this.ClientSize.Width, 26),
                Font = new Font("Microsoft YaHei UI", 9F),
                ForeColor = Color.FromArgb(0, 140, 80),
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(lblResult);

            this.AcceptButton = btnExecute;
            this.CancelButton = btnClose;

            // 视频链接
            LinkLabel linkVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new Point(14, 280),
                Font = new Font("微软雅黑", 9F),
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

            // 屏幕自适应
            ScreenHelper.Adapt(this);
        }

        private void BtnExecute_Click(object sender, EventArgs e)
        {
            try
            {
                // An empty password stops here, before Excel is touched.
                if (string.IsNullOrEmpty(txtPassword.Text))
                {
                    MessageBox.Show("请输入密码", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                Excel.Application app = (Excel.Application)ExcelDnaUtil.Application;
                // A checked box means encrypt and an unchecked one means decrypt.
                int count = DataProcessingService.EncryptDecrypt(app, txtPassword.Text, chkEncrypt.Checked);
                
                lblResult.Text = $"成功处理了 {count} 个单元格";
                lblResult.ForeColor = Color.Green;

                MessageBox.Show($"执行成功！共处理了 {count} 个单元格。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                lblResult.Text = $"执行失败：{ex.Message}";
                lblResult.ForeColor = Color.Red;
                // The label keeps the outer message, while the message box reports the type and
                // message of the unwrapped exception.
                var ex2 = ExceptionHelper.Unwrap(ex);
                MessageBox.Show(ex2.GetType().Name + ": " + ex2.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


    }
}
