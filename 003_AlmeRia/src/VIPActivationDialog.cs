/*
 * Always-on-top window that shows this computer's machine code, accepts a registration key and
 * displays the license state held by LicenseManager. The constructor builds the controls and then
 * fills them through LoadCurrentStatus, which picks one of three states: not activated, activated
 * but expired, or active. Activation passes the shown machine code and the typed key to
 * LicenseManager.ValidateKey and, on a non-null VIP type, saves it and switches the form to the
 * active look. Device replacement asks for confirmation, obtains a replacement code, deletes the
 * local activation and resets the form so a new key can be entered.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AlmeRia
{
    public class VIPActivationDialog : Form
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        /// <summary>
        /// Win32 edit-control message that sets a text box's grey placeholder (cue banner) text
        /// when sent through SendMessage with that text as lParam.
        /// </summary>
        private const int EM_SETCUEBANNER = 0x1501;

        private TextBox _txtMachineCode;
        private TextBox _txtRegKey;
        private Button _btnCopyMachineCode;
        private Button _btnActivate;
        private Label _lblStatus;
        private Label _lblVipType;
        private Label _lblActivationTime;
        private Label _lblExpiryTime;
        private TextBox _txtReplacementCode;
        private Button _btnReplaceDevice;
        private Button _btnCopyReplacementCode;

        /// <summary>
        /// InitializeComponent must run first: LoadCurrentStatus writes to the text boxes, labels
        /// and buttons it creates, which are null until then.
        /// </summary>
        public VIPActivationDialog()
        {
            InitializeComponent();
            LoadCurrentStatus();
        }

        /// <summary>
        /// Places every control at fixed pixel positions in a fixed 880 by 560 client area; the
        /// white panels have no border style and instead draw a grey rectangle in their Paint
        /// handlers, sized Width - 1 by Height - 1 so the right and bottom edges fall inside the
        /// panel and stay visible.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "VIP激活 - DZY办公方舟";
            this.ClientSize = new System.Drawing.Size(880, 560);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.TopMost = true;
            this.Font = new System.Drawing.Font("Microsoft YaHei UI", 9f);
            this.BackColor = Color.FromArgb(245, 247, 250);

            // 顶部标题栏
            Panel headerPanel = new Panel();
            headerPanel.Location = new System.Drawing.Point(0, 0);
            headerPanel.Size = new System.Drawing.Size(880, 55);
            headerPanel.BackColor = Color.FromArgb(0, 120, 215);
            this.Controls.Add(headerPanel);

            Label lblHeader = new Label();
            lblHeader.Text = "VIP 会员激活 - 激活后解锁全部高级功能";
            lblHeader.Location = new System.Drawing.Point(0, 0);
            lblHeader.Size = new System.Drawing.Size(880, 55);
            lblHeader.Font = new System.Drawing.Font("Microsoft YaHei UI", 14f, FontStyle.Bold);
            lblHeader.ForeColor = Color.White;
            lblHeader.TextAlign = ContentAlignment.MiddleCenter;
            headerPanel.Controls.Add(lblHeader);

            // 价格栏
            Panel pnlPrice = new Panel();
            pnlPrice.Location = new System.Drawing.Point(20, 70);
            pnlPrice.Size = new System.Drawing.Size(840, 70);
            pnlPrice.BackColor = Color.White;
            pnlPrice.BorderStyle = BorderStyle.None;
            pnlPrice.Paint += (s, e) =>
            {
                Rectangle r = new Rectangle(0, 0, pnlPrice.Width - 1, pnlPrice.Height - 1);
                e.Graphics.DrawRectangle(new Pen(Color.FromArgb(200, 200, 200)), r);
                e.Graphics.FillRectangle(new SolidBrush(Color.FromArgb(255, 215, 140)), new Rectangle(1, 1, pnlPrice.Width - 2, 30));
            };
            this.Controls.Add(pnlPrice);

            Label lblPriceTitle = new Label();
            lblPriceTitle.Text = "VIP 订阅价格";
            lblPriceTitle.Location = new System.Drawing.Point(0, 1);
            lblPriceTitle.Size = new System.Drawing.Size(840, 28);
            lblPriceTitle.Font = new System.Drawing.Font("Microsoft YaHei UI", 12f, FontStyle.Bold);
            lblPriceTitle.ForeColor = Color.FromArgb(160, 60, 0);
            lblPriceTitle.BackColor = Color.Transparent;
            lblPriceTitle.TextAlign = ContentAlignment.MiddleCenter;
            pnlPrice.Controls.Add(lblPriceTitle);

            Label lblPriceDay = new Label();
            lblPriceDay.Text = "月度尊享会员（月卡）：19.9";
            lblPriceDay.Location = new System.Drawing.Point(5, 34);
            lblPriceDay.Size = new System.Drawing.Size(265, 28);
            lblPriceDay.Font = new System.Drawing.Font("Microsoft YaHei UI", 10f, FontStyle.Regular);
            lblPriceDay.ForeColor = Color.FromArgb(60, 60, 60);
            lblPriceDay.TextAlign = ContentAlignment.MiddleCenter;
            lblPriceDay.BorderStyle = BorderStyle.FixedSingle;
            pnlPrice.Controls.Add(lblPriceDay);

            Label lblPriceYear = new Label();
            lblPriceYear.Text = "年度尊享会员（年卡）：128";
            lblPriceYear.Location = new System.Drawing.Point(276, 34);
            lblPriceYear.Size = new System.Drawing.Size(265, 28);
            lblPriceYear.Font = new System.Drawing.Font("Microsoft YaHei UI", 10f, FontStyle.Regular);
            lblPriceYear.ForeColor = Color.FromArgb(60, 60, 60);
            lblPriceYear.TextAlign = ContentAlignment.MiddleCenter;
            lblPriceYear.BorderStyle = BorderStyle.FixedSingle;
            pnlPrice.Controls.Add(lblPriceYear);

            Label lblPriceForever = new Label();
            lblPriceForever.Text = "长效尊享会员（到期时间2099-12-31）：200";
            lblPriceForever.Location = new System.Drawing.Point(547, 34);
            lblPriceForever.Size = new System.Drawing.Size(288, 28);
            lblPriceForever.Font = new System.Drawing.Font("Microsoft YaHei UI", 9f, FontStyle.Regular);
            lblPriceForever.ForeColor = Color.FromArgb(200, 30, 30);
            lblPriceForever.TextAlign = ContentAlignment.MiddleCenter;
            lblPriceForever.BorderStyle = BorderStyle.FixedSingle;
            pnlPrice.Controls.Add(lblPriceForever);

            // 左侧面板
            Panel pnlLeft = new Panel();
            pnlLeft.Location = new System.Drawing.Point(20, 155);
            pnlLeft.Size = new System.Drawing.Size(440, 380);
            pnlLeft.BackColor = Color.White;
            pnlLeft.BorderStyle = BorderStyle.None;
            pnlLeft.Paint += (s, e) =>
            {
                Rectangle r = new Rectangle(0, 0, pnlLeft.Width - 1, pnlLeft.Height - 1);
                e.Graphics.DrawRectangle(new Pen(Color.FromArgb(200, 200, 200)), r);
            };
            this.Controls.Add(pnlLeft);

            // 机器码
            Label lblMachine = new Label();
            lblMachine.Text = "本机机器码";
            lblMachine.Location = new System.Drawing.Point(15, 15);
            lblMachine.Size = new System.Drawing.Size(100, 24);
            lblMachine.Font = new System.Drawing.Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
            lblMachine.ForeColor = Color.FromArgb(60, 60, 60);
            pnlLeft.Controls.Add(lblMachine);

            _txtMachineCode = new TextBox();
            _txtMachineCode.Location = new System.Drawing.Point(15, 42);
            _txtMachineCode.Size = new System.Drawing.Size(320, 28);
            _txtMachineCode.ReadOnly = true;
            _txtMachineCode.BackColor = Color.FromArgb(248, 248, 248);
            _txtMachineCode.Font = new System.Drawing.Font("Consolas", 8f);
            _txtMachineCode.BorderStyle = BorderStyle.FixedSingle;
            pnlLeft.Controls.Add(_txtMachineCode);

            _btnCopyMachineCode = new Button();
            _btnCopyMachineCode.Text = "复制";
            _btnCopyMachineCode.Location = new System.Drawing.Point(340, 42);
            _btnCopyMachineCode.Size = new System.Drawing.Size(75, 28);
            _btnCopyMachineCode.Font = new System.Drawing.Font("Microsoft YaHei UI", 9f);
            _btnCopyMachineCode.BackColor = Color.FromArgb(240, 240, 240);
            _btnCopyMachineCode.FlatStyle = FlatStyle.Flat;
            _btnCopyMachineCode.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
            _btnCopyMachineCode.FlatAppearance.BorderSize = 1;
            _btnCopyMachineCode.Cursor = Cursors.Hand;
            _btnCopyMachineCode.Click += BtnCopyMachineCode_Click;
            pnlLeft.Controls.Add(_btnCopyMachineCode);

            // 注册码
            Label lblRegKey = new Label();
            lblRegKey.Text = "注册码";
            lblRegKey.Location = new System.Drawing.Point(15, 85);
            lblRegKey.Size = new System.Drawing.Size(100, 24);
            lblRegKey.Font = new System.Drawing.Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
            lblRegKey.ForeColor = Color.FromArgb(60, 60, 60);
            pnlLeft.Controls.Add(lblRegKey);

            _txtRegKey = new TextBox();
            _txtRegKey.Location = new System.Drawing.Point(15, 112);
            _txtRegKey.Size = new System.Drawing.Size(320, 28);
            _txtRegKey.Font = new System.Drawing.Font("Consolas", 9f);
            _txtRegKey.MaxLength = 50;
            _txtRegKey.CharacterCasing = CharacterCasing.Upper;
            _txtRegKey.BorderStyle = BorderStyle.FixedSingle;
            pnlLeft.Controls.Add(_txtRegKey);

            _btnActivate = new Button();
            _btnActivate.Text = "激活";
            _btnActivate.Location = new System.Drawing.Point(340, 112);
            _btnActivate.Size = new System.Drawing.Size(75, 28);
            _btnActivate.BackColor = Color.FromArgb(0, 120, 215);
            _btnActivate.ForeColor = Color.White;
            _btnActivate.FlatStyle = FlatStyle.Flat;
            _btnActivate.FlatAppearance.BorderSize = 0;
            _btnActivate.Font = new System.Drawing.Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
            _btnActivate.Cursor = Cursors.Hand;
            _btnActivate.Click += BtnActivate_Click;
            pnlLeft.Controls.Add(_btnActivate);

            // 激活状态
            _lblStatus = new Label();
            _lblStatus.Location = new System.Drawing.Point(15, 155);
            _lblStatus.Size = new System.Drawing.Size(410, 26);
            _lblStatus.TextAlign = ContentAlignment.MiddleCenter;
            _lblStatus.Font = new System.Drawing.Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
            pnlLeft.Controls.Add(_lblStatus);

            _lblVipType = new Label();
            _lblVipType.Location = new System.Drawing.Point(15, 180);
            _lblVipType.Size = new System.Drawing.Size(410, 20);
            _lblVipType.TextAlign = ContentAlignment.MiddleCenter;
            _lblVipType.Font = new System.Drawing.Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
            _lblVipType.ForeColor = Color.FromArgb(0, 100, 180);
            pnlLeft.Controls.Add(_lblVipType);

            _lblActivationTime = new Label();
            _lblActivationTime.Location = new System.Drawing.Point(15, 200);
            _lblActivationTime.Size = new System.Drawing.Size(410, 18);
            _lblActivationTime.TextAlign = ContentAlignment.MiddleCenter;
            _lblActivationTime.Font = new System.Drawing.Font("Microsoft YaHei UI", 8.5f);
            _lblActivationTime.ForeColor = Color.DimGray;
            pnlLeft.Controls.Add(_lblActivationTime);

            _lblExpiryTime = new Label();
            _lblExpiryTime.Location = new System.Drawing.Point(15, 218);
            _lblExpiryTime.Size = new System.Drawing.Size(410, 18);
            _lblExpiryTime.TextAlign = ContentAlignment.MiddleCenter;
            _lblExpiryTime.Font = new System.Drawing.Font("Microsoft YaHei UI", 8.5f);
            _lblExpiryTime.ForeColor = Color.DimGray;
            pnlLeft.Controls.Add(_lblExpiryTime);

            Label lblDividerLeft = new Label();
            lblDividerLeft.BorderStyle = BorderStyle.FixedSingle;
            lblDividerLeft.Location = new System.Drawing.Point(15, 244);
            lblDividerLeft.Size = new System.Drawing.Size(410, 1);
            lblDividerLeft.BackColor = Color.FromArgb(230, 230, 230);
            pnlLeft.Controls.Add(lblDividerLeft);

            // 更换设备
            Label lblReplace = new Label();
            lblReplace.Text = "更换设备";
            lblReplace.Location = new System.Drawing.Point(15, 258);
            lblReplace.Size = new System.Drawing.Size(100, 22);
            lblReplace.Font = new System.Drawing.Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
            lblReplace.ForeColor = Color.FromArgb(60, 60, 60);
            pnlLeft.Controls.Add(lblReplace);

            _btnReplaceDevice = new Button();
            _btnReplaceDevice.Text = "更换设备";
            _btnReplaceDevice.Location = new System.Drawing.Point(15, 285);
            _btnReplaceDevice.Size = new System.Drawing.Size(100, 28);
            _btnReplaceDevice.BackColor = Color.FromArgb(220, 100, 30);
            _btnReplaceDevice.ForeColor = Color.White;
            _btnReplaceDevice.FlatStyle = FlatStyle.Flat;
            _btnReplaceDevice.FlatAppearance.BorderSize = 0;
            _btnReplaceDevice.Font = new System.Drawing.Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
            _btnReplaceDevice.Cursor = Cursors.Hand;
            _btnReplaceDevice.Click += BtnReplaceDevice_Click;
            pnlLeft.Controls.Add(_btnReplaceDevice);

            _txtReplacementCode = new TextBox();
            _txtReplacementCode.Location = new System.Drawing.Point(125, 285);
            _txtReplacementCode.Size = new System.Drawing.Size(200, 28);
            _txtReplacementCode.ReadOnly = true;
            _txtReplacementCode.BackColor = Color.FromArgb(248, 248, 248);
            _txtReplacementCode.Font = new System.Drawing.Font("Consolas", 8f);
            _txtReplacementCode.BorderStyle = BorderStyle.FixedSingle;
            _txtReplacementCode.Text = "";
            pnlLeft.Controls.Add(_txtReplacementCode);

            _btnCopyReplacementCode = new Button();
            _btnCopyReplacementCode.Text = "复制";
            _btnCopyReplacementCode.Location = new System.Drawing.Point(335, 285);
            _btnCopyReplacementCode.Size = new System.Drawing.Size(50, 28);
            _btnCopyReplacementCode.Font = new System.Drawing.Font("Microsoft YaHei UI", 8.5f);
            _btnCopyReplacementCode.BackColor = Color.FromArgb(240, 240, 240);
            _btnCopyReplacementCode.FlatStyle = FlatStyle.Flat;
            _btnCopyReplacementCode.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
            _btnCopyReplacementCode.FlatAppearance.BorderSize = 1;
            _btnCopyReplacementCode.Cursor = Cursors.Hand;
            _btnCopyReplacementCode.Click += BtnCopyReplacementCode_Click;
            _btnCopyReplacementCode.Enabled = false;
            pnlLeft.Controls.Add(_btnCopyReplacementCode);

            // 右侧二维码面板
            Panel pnlRight = new Panel();
            pnlRight.Location = new System.Drawing.Point(460, 155);
            pnlRight.Size = new System.Drawing.Size(420, 380);
            pnlRight.BackColor = Color.White;
            pnlRight.BorderStyle = BorderStyle.None;
            pnlRight.Paint += (s, e) =>
            {
                Rectangle r = new Rectangle(0, 0, pnlRight.Width - 1, pnlRight.Height - 1);
                e.Graphics.DrawRectangle(new Pen(Color.FromArgb(200, 200, 200)), r);
            };
            this.Controls.Add(pnlRight);

            try
            {
                Stream qrStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("AlmeRia.zhangsan_dev个人微信码.png");
                if (qrStream != null)
                {
                    Bitmap qrImage = new Bitmap(Image.FromStream(qrStream));
                    PictureBox pb = new PictureBox();
                    pb.Image = qrImage;
                    pb.Location = new System.Drawing.Point(35, 30);
                    pb.Size = new System.Drawing.Size(350, 350);
                    pb.SizeMode = PictureBoxSizeMode.Zoom;
                    pb.BorderStyle = BorderStyle.None;
                    pnlRight.Controls.Add(pb);
                }
            }
            catch { }

            Label lblQrTip = new Label();
            lblQrTip.Text = "微信扫一扫 添加开发者 张三";
            lblQrTip.Location = new System.Drawing.Point(20, 385);
            lblQrTip.Size = new System.Drawing.Size(380, 30);
            lblQrTip.Font = new System.Drawing.Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
            lblQrTip.ForeColor = Color.FromArgb(200, 30, 30);
            lblQrTip.TextAlign = ContentAlignment.MiddleCenter;
            pnlRight.Controls.Add(lblQrTip);

            Label lblQqNum = new Label();
            lblQqNum.Text = "微信：zhangsan_dev";
            lblQqNum.Location = new System.Drawing.Point(20, 418);
            lblQqNum.Size = new System.Drawing.Size(380, 22);
            lblQqNum.Font = new System.Drawing.Font("Microsoft YaHei UI", 9f, FontStyle.Regular);
            lblQqNum.ForeColor = Color.FromArgb(0, 120, 215);
            lblQqNum.TextAlign = ContentAlignment.MiddleCenter;
            pnlRight.Controls.Add(lblQqNum);
        }

        /// <summary>
        /// Refreshes the form from LicenseManager; the replacement-code box and its copy button are
        /// cleared and disabled here, and only BtnReplaceDevice_Click makes them usable again.
        /// </summary>
        private void LoadCurrentStatus()
        {
            string machineCode = LicenseManager.GenerateMachineCode();
            _txtMachineCode.Text = machineCode;
            _txtReplacementCode.Text = "";
            _btnCopyReplacementCode.Enabled = false;

            if (LicenseManager.IsActivated())
            {
                string expStatus = LicenseManager.GetExpirationStatusText();
                // An expired key still counts as activated, so this branch offers re-activation
                // and blocks device replacement, while the active branch locks the key box and
                // allows replacement.
                if (LicenseManager.IsExpired())
                {
                    _lblStatus.Text = "状态：已到期 - 请重新激活";
                    _lblStatus.ForeColor = Color.OrangeRed;
                    _btnActivate.Enabled = true;
                    _btnActivate.Text = "重新激活";
                    _btnActivate.BackColor = Color.FromArgb(220, 100, 30);
                    _btnReplaceDevice.Enabled = false;
                }
                else
                {
                    _lblStatus.Text = "状态：已激活 - 已解锁全部功能";
                    _lblStatus.ForeColor = Color.Green;
                    _btnActivate.Enabled = false;
                    _btnActivate.Text = "已激活";
                    _btnActivate.BackColor = Color.FromArgb(40, 167, 69);
                    _txtRegKey.ReadOnly = true;
                    _btnReplaceDevice.Enabled = true;
                }
                _txtRegKey.Text = LicenseManager.GetSavedKey();
                // An activation without a stored VIP type shows an empty type label instead of
                // reading Value on a null result.
                _lblVipType.Text = LicenseManager.GetCurrentVipType().HasValue
                    ? LicenseManager.GetVipTypeDisplayName(LicenseManager.GetCurrentVipType().Value)
                    : "";
                _lblActivationTime.Text = "激活时间: " + LicenseManager.GetActivationTimeText();
                _lblExpiryTime.Text = "到期时间: " + LicenseManager.GetExpiryTimeText();
            }
            else
            {
                _lblStatus.Text = "状态：未激活 - 请获取注册码后激活";
                _lblStatus.ForeColor = Color.OrangeRed;
                _lblVipType.Text = "";
                _lblActivationTime.Text = "";
                _lblExpiryTime.Text = "";
                _btnReplaceDevice.Enabled = false;
            }
        }

        /// <summary>
        /// Copies only non-empty text, since Clipboard.SetText throws on a null or empty string.
        /// </summary>
        private void BtnCopyMachineCode_Click(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(_txtMachineCode.Text))
            {
                Clipboard.SetText(_txtMachineCode.Text);
                MessageBox.Show("机器码已复制到剪贴板", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Anything other than OK, including closing the message box, leaves the license untouched.
        /// </summary>
        private void BtnReplaceDevice_Click(object sender, EventArgs e)
        {
            // 二次确认
            DialogResult confirm = MessageBox.Show(
                "请将更换码复制发给开发者，每年仅可免费更换2次。",
                "确认更换设备",
                MessageBoxButtons.OKCancel,
                MessageBoxIcon.Warning);
            
            if (confirm != DialogResult.OK)
            {
                return;
            }
            
            try
            {
                // The replacement code is produced before the activation is deleted, so if
                // generating it throws, DeleteActivation is never reached and the form keeps its
                // current state; the catch below reports a failure from either call.
                string replacementCode = LicenseManager.GenerateReplacementCode();
                LicenseManager.DeleteActivation();
                _txtReplacementCode.Text = replacementCode;
                _btnCopyReplacementCode.Enabled = true;
                _lblStatus.Text = "状态：授权已作废 - 请在新设备上重新激活";
                _lblStatus.ForeColor = Color.OrangeRed;
                _btnActivate.Enabled = true;
                _btnActivate.Text = "重新激活";
                _btnActivate.BackColor = Color.FromArgb(220, 100, 30);
                // Unlocks and clears the key box so a key for the new device can be entered in
                // this same dialog.
                _txtRegKey.ReadOnly = false;
                _txtRegKey.Text = "";
                _lblVipType.Text = "";
                _lblActivationTime.Text = "";
                _lblExpiryTime.Text = "";
                _btnReplaceDevice.Enabled = false;
                MessageBox.Show(
                    "更换码已生成！\n\n" + replacementCode + "\n\n请将此更换码发送给开发者进行授权转移。",
                    "更换码生成成功",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("操作失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnCopyReplacementCode_Click(object sender, EventArgs e)
        {
            if (!string.IsNullOrEmpty(_txtReplacementCode.Text))
            {
                Clipboard.SetText(_txtReplacementCode.Text);
                MessageBox.Show("更换码已复制到剪贴板", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// The key box already uppercases input and caps it at 50 characters; trimming removes
        /// surrounding spaces from a pasted key, and a blank key stops here before validation.
        /// </summary>
        private void BtnActivate_Click(object sender, EventArgs e)
        {
            string key = _txtRegKey.Text.Trim();
            if (string.IsNullOrEmpty(key))
            {
                MessageBox.Show("请输入注册码", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The key is checked against the machine code shown in the form; a null result means
            // the key is invalid, a non-null one gives the VIP tier that is saved and displayed.
            VipType? vipType = LicenseManager.ValidateKey(_txtMachineCode.Text, key);
            if (vipType.HasValue)
            {
                LicenseManager.SaveActivation(key, vipType.Value);
                string typeName = LicenseManager.GetVipTypeDisplayName(vipType.Value);
                string expStatus = LicenseManager.GetExpirationStatusText();
                _lblStatus.Text = "状态：已激活 - 已解锁全部功能";
                _lblStatus.ForeColor = Color.Green;
                _btnActivate.Enabled = false;
                _btnActivate.Text = "已激活";
                _btnActivate.BackColor = Color.FromArgb(40, 167, 69);
                _txtRegKey.ReadOnly = true;
                _lblVipType.Text = typeName;
                // These texts are read only after SaveActivation has stored the new key and type.
                _lblActivationTime.Text = "激活时间: " + LicenseManager.GetActivationTimeText();
                _lblExpiryTime.Text = "到期时间: " + LicenseManager.GetExpiryTimeText();
                MessageBox.Show(
                    "VIP激活成功！\n类型: " + typeName + "\n激活成功，全部高级功能已解锁。\n\nExcel 与 Word 插件均同步生效。",
                    "激活成功",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            else
            {
                // The message spells out the expected key layout and the M, Y and L tier letters;
                // the form state is left as it was.
                MessageBox.Show(
                    "注册码无效，请检查后重新输入。\n\n" +
                    "请将机器码发送给开发者获取正确的注册码。\n" +
                    "注册码格式: DZYTOOLS-{M/Y/L}-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX\n" +
                    "  M=月度尊享会员  Y=年度尊享会员  L=长效尊享会员",
                    "激活失败",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
    }
}
