/*
 * Collects the options for locking or unlocking formula cells. The OK handler is the only place
 * the four properties are copied from the controls, so after Cancel they keep their defaults of
 * false and null.
 */
using System.Windows.Forms;
using System.Drawing;

namespace ExcelMergePlugin
{
    public class LockFormulaDialog : Form
    {
        private RadioButton _rbCurrentSheet;
        private RadioButton _rbAllSheets;
        private TextBox _txtPassword;
        private CheckBox _chkHideFormulas;
        private CheckBox _chkUnlock;
        private Button _btnOK;
        private Button _btnCancel;

        public bool AllSheets { get; private set; }
        public string Password { get; private set; }
        public bool HideFormulas { get; private set; }
        public bool Unlock { get; private set; }

        public LockFormulaDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "批量锁定公式区域";
            this.ClientSize = new Size(310, 340);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.TopMost = true;
            this.Font = new Font("Microsoft YaHei UI", 9F);

            int y = 10;
            int x = 15;

            var grpRange = new GroupBox
            {
                Text = "应用范围",
                Location = new Point(x, y),
                Size = new Size(290, 55)
            };
            this.Controls.Add(grpRange);

            _rbCurrentSheet = new RadioButton { Text = "当前工作表", Location = new Point(15, 22), AutoSize = true, Checked = true };
            grpRange.Controls.Add(_rbCurrentSheet);

            _rbAllSheets = new RadioButton { Text = "所有工作表", Location = new Point(150, 22), AutoSize = true };
            grpRange.Controls.Add(_rbAllSheets);

            y += 70;

            var lblPwd = new Label { Text = "保护密码:", Location = new Point(x, y + 4), AutoSize = true };
            this.Controls.Add(lblPwd);

            _txtPassword = new TextBox
            {
                Location = new Point(80, y),
                Size = new Size(110, 25),
                PasswordChar = '●'
            };
            this.Controls.Add(_txtPassword);

            var lblPwdHint = new Label { Text = "（留空则不设密码）", Location = new Point(195, y + 4), AutoSize = true, ForeColor = Color.Gray };
            this.Controls.Add(lblPwdHint);

            y += 40;

            _chkHideFormulas = new CheckBox
            {
                Text = "隐藏公式（公式不显示在编辑栏中）",
                Location = new Point(x, y),
                AutoSize = true
            };
            this.Controls.Add(_chkHideFormulas);

            y += 30;

            _chkUnlock = new CheckBox
            {
                Text = "解除锁定（恢复公式单元格可编辑状态）",
                Location = new Point(x, y),
                AutoSize = true
            };
            _chkUnlock.CheckedChanged += (s, e) =>
            {
                _chkHideFormulas.Enabled = !_chkUnlock.Checked;
            };
            this.Controls.Add(_chkUnlock);

            y += 30;

            var lblTip = new Label
            {
                Text = "说明: 自动识别工作表中的公式单元格，\r\n将其锁定保护，禁止修改公式内容。\r\n如需解密请勾选「解除锁定」再输入密码即可。",
                Location = new Point(x + 5, y),
                Size = new Size(270, 60),
                ForeColor = Color.FromArgb(100, 100, 100)
            };
            this.Controls.Add(lblTip);

            int btnY = 250;
            int btnW = 90;
            int btnGap = 20;
            int totalBtnW = btnW * 2 + btnGap;
            int btnX = (this.ClientSize.Width - totalBtnW) / 2;

            _btnOK = new Button
            {
                Text = "确定",
                Location = new Point(btnX, btnY),
                Size = new Size(btnW, 36),
                BackColor = Color.FromArgb(0, 122, 204),
                ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold)
            };
            _btnOK.Click += (s, e) =>
            {
                AllSheets = _rbAllSheets.Checked;
                Password = _txtPassword.Text;
                HideFormulas = _chkHideFormulas.Checked;
                Unlock = _chkUnlock.Checked;
                this.DialogResult = DialogResult.OK;
                this.Close();
            };
            this.Controls.Add(_btnOK);

            _btnCancel = new Button
            {
                Text = "取消",
                Location = new Point(btnX + btnW + btnGap, btnY),
                Size = new Size(btnW, 36),
                Font = new Font("Microsoft YaHei UI", 9F)
            };
            _btnCancel.Click += (s, e) =>
            {
                this.DialogResult = DialogResult.Cancel;
                this.Close();
            };
            this.Controls.Add(_btnCancel);

            var lnkVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new Point(14, 296),
                Font = new Font("微软雅黑", 9F),
                LinkColor = System.Drawing.Color.FromArgb(0, 120, 215),
                ActiveLinkColor = System.Drawing.Color.FromArgb(0, 90, 170),
                VisitedLinkColor = System.Drawing.Color.FromArgb(100, 100, 100),
                Cursor = System.Windows.Forms.Cursors.Hand
            };
            lnkVideo.LinkClicked += (s, e) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://video.example/lock-formula-demo", UseShellExecute = true }); } catch { MessageBox.Show("无法打开浏览器，请手动访问：https://video.example/lock-formula-demo", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); } };
            this.Controls.Add(lnkVideo);

            ScreenHelper.Adapt(this);
        }
    }
}
