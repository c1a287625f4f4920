/*
 * A modal WinForms dialog that collects reminder settings for the active Excel workbook: a date
 * column, a result column, a positive day count and an alert mode. The constructor builds the
 * controls and then fills them from whatever ReminderService.TryLoadSettings returns for the
 * active workbook. The clear button and saved-settings hint appear only when that load succeeds.
 * The two pick buttons hand the selection to Excel's InputBox and write the chosen range's address
 * into a read-only text box. BtnOK_Click reduces those addresses to column letters, validates
 * them, and only then sets the public properties, which the caller reads after the dialog closes
 * with OK.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    public class ReminderDialog : Form
    {
        private TextBox _txtDateColumn;
        private TextBox _txtResultColumn;
        private ComboBox _cmbDays;
        private RadioButton _rbColor;
        private RadioButton _rbPopup;
        private Button _btnClearSettings;
        private Label _lblSavedHint;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int dwProcessId);

        /// <summary>
        /// These stay unset (null, 0, Color) unless BtnOK_Click passes every check.
        /// </summary>
        public string DateColumn { get; private set; }
        public string ResultColumn { get; private set; }
        public int DaysBefore { get; private set; }
        public ReminderAlertMode AlertMode { get; private set; }

        public ReminderDialog()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because it writes into controls created there.
            LoadExistingSettings();
        }

        private void InitializeComponent()
        {
            Text = "到期提醒";
            ClientSize = new Size(530, 505);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.FromArgb(248, 248, 250);
            Font = new Font("Microsoft YaHei UI", 9F);

            int pad = 30, boxW = ClientSize.Width - pad * 2;

            // ===== 标题 =====
            var lblTitle = new Label
            {
                Text = "到期提醒",
                Location = new Point(pad, 12),
                Size = new Size(150, 24),
                Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold),
                ForeColor = Color.FromArgb(210, 80, 60),
            };
            Controls.Add(lblTitle);

            var lblHintTop = new Label
            {
                Text = "颜色模式：即时标记。弹窗模式：设置后保存，每次打开工作簿自动弹窗提醒。",
                Location = new Point(pad, 40),
                Size = new Size(boxW, 24),
                Font = new Font("Microsoft YaHei UI", 8F),
                ForeColor = Color.FromArgb(100, 100, 100),
            };
            Controls.Add(lblHintTop);

            // ===== 列选择 =====
            var grpColumns = new GroupBox
            {
                Text = "列选择",
                Location = new Point(pad, 70),
                Size = new Size(boxW, 72),
                Font = new Font("Microsoft YaHei UI", 9F),
                ForeColor = Color.FromArgb(80, 80, 80),
            };
            Controls.Add(grpColumns);

            _txtDateColumn = new TextBox
            {
                Location = new Point(12, 24),
                Size = new Size(220, 24),
                Font = new Font("Microsoft YaHei UI", 9F),
                TextAlign = HorizontalAlignment.Left,
                ReadOnly = true,
                BackColor = Color.FromArgb(255, 255, 230),
                BorderStyle = BorderStyle.FixedSingle,
            };
            grpColumns.Controls.Add(_txtDateColumn);

            var btnPickDate = new Button
            {
                Text = "获取选区",
                Location = new Point(245, 22),
                Size = new Size(100, 28),
                Font = new Font("Microsoft YaHei UI", 9F),
                BackColor = Color.FromArgb(50, 120, 190),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
            };
            btnPickDate.FlatAppearance.BorderSize = 0;
            btnPickDate.Click += BtnPickDateCol_Click;
            grpColumns.Controls.Add(btnPickDate);

            var grpResult = new GroupBox
            {
                Text = "存放列选择",
                Location = new Point(pad, 152),
                Size = new Size(boxW, 72),
                Font = new Font("Microsoft YaHei UI", 9F),
                ForeColor = Color.FromArgb(80, 80, 80),
            };
            Controls.Add(grpResult);

            _txtResultColumn = new TextBox
            {
                Location = new Point(12, 24),
                Size = new Size(220, 24),
                Font = new Font("Microsoft YaHei UI", 9F),
                TextAlign = HorizontalAlignment.Left,
                ReadOnly = true,
                BackColor = Color.FromArgb(255, 255, 230),
                BorderStyle = BorderStyle.FixedSingle,
            };
            grpResult.Controls.Add(_txtResultColumn);

            var btnPickResult = new Button
            {
                Text = "获取选区",
                Location = new Point(245, 22),
                Size = new Size(100, 28),
                Font = new Font("Microsoft YaHei UI", 9F),
                BackColor = Color.FromArgb(50, 120, 190),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
            };
            btnPickResult.FlatAppearance.BorderSize = 0;
            btnPickResult.Click += BtnPickResultCol_Click;
            grpResult.Controls.Add(btnPickResult);

            // ===== 提醒设置 =====
            var grpSettings = new GroupBox
            {
                Text = "提醒设置",
                Location = new Point(pad, 234),
                Size = new Size(boxW, 115),
                Font = new Font("Microsoft YaHei UI", 9F),
                ForeColor = Color.FromArgb(80, 80, 80),
            };
            Controls.Add(grpSettings);

            var lblDays = new Label
            {
                Text = "提前（天）：",
                Location = new Point(14, 20),
                Size = new Size(95, 22),
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(40, 100, 180),
            };
            grpSettings.Controls.Add(lblDays);

            _cmbDays = new ComboBox
            {
                Location = new Point(112, 18),
                Size = new Size(80, 24),
                Font = new Font("Microsoft YaHei UI", 9F),
                DropDownStyle = ComboBoxStyle.DropDown,
            };
            _cmbDays.Items.AddRange(new object[] { "1", "3", "5", "7", "10", "15", "30", "60", "90" });
            _cmbDays.Text = "7";
            grpSettings.Controls.Add(_cmbDays);

            var lblDaysHint = new Label
            {
                Text = "可手动输入任意天数",
                Location = new Point(200, 20),
                Size = new Size(240, 22),
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Microsoft YaHei UI", 8F),
                ForeColor = Color.FromArgb(130, 130, 130),
            };
            grpSettings.Controls.Add(lblDaysHint);

            var lblMode = new Label
            {
                Text = "提醒方式：",
                Location = new Point(14, 52),
                Size = new Size(95, 22),
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(40, 100, 180),
            };
            grpSettings.Controls.Add(lblMode);

            _rbColor = new RadioButton
            {
                Text = "颜色突出显示",
                Location = new Point(112, 50),
                Size = new Size(150, 22),
                Font = new Font("Microsoft YaHei UI", 9F),
                Checked = true,
            };
            grpSettings.Controls.Add(_rbColor);

            _rbPopup = new RadioButton
            {
                Text = "弹窗提醒",
                Location = new Point(112, 76),
                Size = new Size(150, 22),
                Font = new Font("Microsoft YaHei UI", 9F),
            };
            grpSettings.Controls.Add(_rbPopup);

            _lblSavedHint = new Label
            {
                Text = "",
                Location = new Point(pad, 358),
                Size = new Size(boxW, 22),
                Font = new Font("Microsoft YaHei UI", 9F),
                ForeColor = Color.FromArgb(0, 150, 80),
                Visible = false,
            };
            Controls.Add(_lblSavedHint);

            // ===== 底部按钮 =====
            const int btnW = 130, btnH = 38;
            const int gap = 12;
            int totalBtnW = btnW * 3 + gap * 2;
            int startX = (ClientSize.Width - totalBtnW) / 2;
            const int btnY = 390;

            var btnOk = new Button
            {
                Text = "执行提醒检查",
                Location = new Point(startX, btnY),
                Size = new Size(btnW, btnH),
                Font = new Font("Microsoft YaHei UI", 9F),
                BackColor = Color.FromArgb(210, 80, 60),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.OK,
            };
            btnOk.FlatAppearance.BorderSize = 0;
            btnOk.Click += BtnOK_Click;
            Controls.Add(btnOk);

            _btnClearSettings = new Button
            {
                Text = "清除弹窗设置",
                Location = new Point(startX + btnW + gap, btnY),
                Size = new Size(btnW, btnH),
                Font = new Font("Microsoft YaHei UI", 9F),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(200, 80, 60),
                FlatStyle = FlatStyle.Flat,
            };
            _btnClearSettings.FlatAppearance.BorderSize = 1;
            _btnClearSettings.FlatAppearance.BorderColor = Color.FromArgb(200, 80, 60);
            _btnClearSettings.Click += BtnClearSettings_Click;
            _btnClearSettings.Visible = false;
            Controls.Add(_btnClearSettings);

            var btnCancel = new Button
            {
                Text = "关闭",
                Location = new Point(startX + btnW * 2 + gap * 2, btnY),
                Size = new Size(btnW, btnH),
                Font = new Font("Microsoft YaHei UI", 9F),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(80, 80, 80),
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.Cancel,
            };
            btnCancel.FlatAppearance.BorderSize = 1;
            btnCancel.FlatAppearance.BorderColor = Color.FromArgb(180, 180, 180);
            Controls.Add(btnCancel);

            AcceptButton = btnOk;
            CancelButton = btnCancel;

            // ===== 视频教程链接 =====
            var lblVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new Point(14, 470),
                Font = new Font("微软雅黑", 9F),
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(0, 90, 170),
                VisitedLinkColor = Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand,
            };
            lblVideo.LinkClicked += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://videos.example/reminder-demo",
                        UseShellExecute = true,
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://videos.example/reminder-demo", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            Controls.Add(lblVideo);

            ScreenHelper.Adapt(this);
        }

        /// <summary>
        /// Any exception is swallowed, so the dialog still opens with its defaults of 7 days and
        /// color mode.
        /// </summary>
        private void LoadExistingSettings()
        {
            try
            {
                var wb = ((Excel.Application)ExcelDnaUtil.Application).ActiveWorkbook;
                if (wb == null) return;

                string storedSheet, storedDate, storedResult;
                int storedDays;
                string storedMode;
                if (ReminderService.TryLoadSettings(wb, out storedSheet, out storedDate, out storedResult, out storedDays, out storedMode))
                {
                    _txtDateColumn.Text = storedDate;
                    _txtResultColumn.Text = storedResult;
                    _cmbDays.Text = storedDays.ToString();
                    // Any stored mode other than "Popup" leaves the color radio button checked.
                    if (storedMode == "Popup")
                    {
                        _rbPopup.Checked = true;
                        _rbColor.Checked = false;
                    }
                    _lblSavedHint.Text = string.Format("当前工作簿已保存弹窗提醒设置：日期列={0}，结果列={1}，提前{2}天", storedDate, storedResult, storedDays);
                    _lblSavedHint.Visible = true;
                    _btnClearSettings.Visible = true;
                }
            }
            catch { }
        }

        private void BtnPickDateCol_Click(object sender, EventArgs e)
        {
            PickColumnFromExcel("请选择日期列所在的任意单元格", _txtDateColumn);
        }

        private void BtnPickResultCol_Click(object sender, EventArgs e)
        {
            PickColumnFromExcel("请选择结果存放列所在的任意单元格", _txtResultColumn);
        }

        private void PickColumnFromExcel(string prompt, TextBox targetTextBox)
        {
            try
            {
                // Minimizing and pausing briefly moves the dialog out of the way so the user can
                // click cells in the Excel window.
                WindowState = FormWindowState.Minimized;
                Thread.Sleep(300);

                var xlApp = (Excel.Application)ExcelDnaUtil.Application;
                try
                {
                    IntPtr excelHwnd = new IntPtr(xlApp.Hwnd);
                    AllowSetForegroundWindow(System.Diagnostics.Process.GetCurrentProcess().Id);
                    SetForegroundWindow(excelHwnd);
                }
                catch { }

                // Type 8 makes InputBox return a Range. On cancel it returns a non-Range value, so
                // the type check skips it and the text box keeps its old text.
                object result = xlApp.InputBox(prompt, "选择列", Type: 8);
                if (result != null && result is Excel.Range range)
                {
                    // Passing false, false gives a relative address, e.g. "C2:C40" instead of
                    // "$C$2:$C$40".
                    string addr = range.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                    targetTextBox.Text = addr;
                }
            }
            catch { }
            finally
            {
                // This is in finally so the dialog is restored even when picking throws.
                WindowState = FormWindowState.Normal;
                Show();
                Activate();
            }
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            string dateAddr = _txtDateColumn.Text.Trim().ToUpper();
            string resultAddr = _txtResultColumn.Text.Trim().ToUpper();
            DateColumn = ExtractColumnLetter(dateAddr);
            ResultColumn = ExtractColumnLetter(resultAddr);

            if (string.IsNullOrEmpty(DateColumn))
            {
                MessageBox.Show("请通过「获取选区」按钮选择日期列。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Resetting DialogResult to None cancels the automatic close from the OK button's
                // DialogResult, so the dialog stays open for correction.
                DialogResult = DialogResult.None;
                return;
            }
            if (string.IsNullOrEmpty(ResultColumn))
            {
                MessageBox.Show("请通过「获取选区」按钮选择结果存放列。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }

            int days;
            // This rejects zero, negative numbers and non-numeric text such as "abc".
            if (!int.TryParse(_cmbDays.Text.Trim(), out days) || days <= 0)
            {
                MessageBox.Show("请输入有效的提前提醒天数（正整数）。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                DialogResult = DialogResult.None;
                return;
            }

            DaysBefore = days;
            AlertMode = _rbPopup.Checked ? ReminderAlertMode.Popup : ReminderAlertMode.Color;
        }

        /// <summary>
        /// Collects the leading uppercase letters, skipping '$', and stops at the first digit or
        /// colon. For example, "$AB$12:$AB$40" gives "AB" and "D:D" gives "D". Other characters,
        /// including lowercase, are ignored, which is why the caller uppercases first.
        /// </summary>
        private static string ExtractColumnLetter(string address)
        {
            if (string.IsNullOrEmpty(address)) return "";
            string letter = "";
            foreach (char c in address)
            {
                if (c >= 'A' && c <= 'Z')
                    letter += c;
                else if (c == '$')
                    continue;
                else if (c == ':' || (c >= '0' && c <= '9'))
                    break;
            }
            return letter;
        }

        private void BtnClearSettings_Click(object sender, EventArgs e)
        {
            var result = MessageBox.Show(
                "确定要清除当前工作簿的弹窗提醒设置吗？\n清除后，打开工作簿时将不再自动弹窗提醒。",
                "清除弹窗设置",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            // Any answer other than Yes leaves the settings untouched.
            if (result != DialogResult.Yes) return;

            try
            {
                var wb = ((Excel.Application)ExcelDnaUtil.Application).ActiveWorkbook;
                // With no active workbook nothing is cleared and no message is shown.
                if (wb != null)
                {
                    ReminderService.ClearSettings(wb);
                    _lblSavedHint.Visible = false;
                    _btnClearSettings.Visible = false;
                    MessageBox.Show("弹窗提醒设置已清除。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("清除失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
