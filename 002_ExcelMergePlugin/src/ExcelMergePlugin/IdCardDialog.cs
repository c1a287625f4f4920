/*
 * Shows a topmost dialog that displays the A1 address of the Excel selection and lets the user
 * tick which ID-card details to output: age, gender, origin or a masked number. The chosen options
 * are passed to IdCardService.ProcessRange. The read-only range box is refreshed from Excel's
 * SheetSelectionChange event, and the handler reference is kept in a field so it can be removed
 * when the form closes. On OK, the box text is used unless it is empty or the placeholder, in
 * which case the live selection is read again. Input is checked before the service runs, and any
 * exception is shown in a message box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Application = Microsoft.Office.Interop.Excel.Application;
using Font = System.Drawing.Font;
using Point = System.Drawing.Point;
using TextBox = System.Windows.Forms.TextBox;
using CheckBox = System.Windows.Forms.CheckBox;
using GroupBox = System.Windows.Forms.GroupBox;
using Button = System.Windows.Forms.Button;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 身份证号处理对话框
    /// 用户先在 Excel 选中区域，再打开弹窗选择信息类型并执行
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public partial class IdCardDialog : Form
    {
        private readonly Application _excelApp;
        private TextBox _txtRange;
        private CheckBox _chkAge;
        private CheckBox _chkGender;
        private CheckBox _chkProvince;
        private CheckBox _chkMasked;
        /// <summary>
        /// Kept so the same delegate instance can be passed to -= on close; a new delegate would
        /// not detach the original.
        /// </summary>
        private AppEvents_SheetSelectionChangeEventHandler _selectionHandler;

        public IdCardDialog(Application excelApp)
        {
            _excelApp = excelApp;
            InitializeComponent();
            HookSelectionChange();
            RefreshSelectionDisplay();
        }

        private void UnhookSelectionChange()
        {
            try
            {
                if (_selectionHandler != null && _excelApp != null)
                    _excelApp.SheetSelectionChange -= _selectionHandler;
            }
            catch { }
        }

        private void OnSelectionChange(object sheet, Range target)
        {
            if (IsDisposed) return;
            try
            {
                if (target != null)
                {
                    string addr = target.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
                    // BeginInvoke posts the update to the form's thread, and the lambda rechecks
                    // IsDisposed because the form may close before it runs.
                    BeginInvoke(new Action(() => { if (!this.IsDisposed) _txtRange.Text = addr; }));
                }
            }
            catch { }
        }

        private void RefreshSelectionDisplay()
        {
            try
            {
                // A selection that is not a Range, such as a chart or shape, casts to null and
                // shows the placeholder.
                var sel = _excelApp.Selection as Range;
                _txtRange.Text = sel != null
                    ? sel.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing)
                    : "(请在 Excel 中选中身份证号所在区域)";
            }
            catch
            {
                _txtRange.Text = "(请在 Excel 中选中身份证号所在区域)";
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Detaching here stops Excel from calling back into a form that is gone.
            UnhookSelectionChange();
            base.OnFormClosed(e);
        }

        private void InitializeComponent()
        {
            this.Text = "身份证号处理";
            this.ClientSize = new Size(420, 380);
            this.TopMost = true;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.Font = new Font("Microsoft YaHei UI", 9F);

            int x = 12, width = this.ClientSize.Width - x * 2;

            var gbRange = new GroupBox
            {
                Text = "1. 选中身份证号所在单元格区域",
                Location = new Point(x, 14),
                Size = new Size(width, 86)
            };
            _txtRange = new TextBox
            {
                Location = new Point(12, 28),
                Size = new Size(width - 24, 27),
                ReadOnly = true,
                BackColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 10F),
                Text = "(请在 Excel 中选中身份证号所在区域)"
            };
            gbRange.Controls.Add(_txtRange);
            this.Controls.Add(gbRange);

            var gbOpts = new GroupBox
            {
                Text = "2. 选择要输出的信息（结果将写入身份证号右侧列）",
                Location = new Point(x, 110),
                Size = new Size(width, 160)
            };
            _chkAge = new CheckBox { Text = "年龄", Location = new Point(16, 30), AutoSize = true, Checked = true };
            gbOpts.Controls.Add(_chkAge);
            _chkGender = new CheckBox { Text = "性别", Location = new Point(16, 60), AutoSize = true, Checked = true };
            gbOpts.Controls.Add(_chkGender);
            _chkProvince = new CheckBox { Text = "籍贯（省市县）", Location = new Point(16, 90), AutoSize = true, Checked = true };
            gbOpts.Controls.Add(_chkProvince);
            _chkMasked = new CheckBox { Text = "脱敏身份证号（隐藏出生日期）", Location = new Point(16, 120), AutoSize = true, Checked = true };
            gbOpts.Controls.Add(_chkMasked);
            this.Controls.Add(gbOpts);

            int btnW = 110, closeBtnW = 90, btnH = 40, gap = 10, btnY = 286;
            int totalW = btnW + gap + closeBtnW;
            int bx1 = (this.ClientSize.Width - totalW) / 2;
            int bx2 = bx1 + btnW + gap;

            var btnOK = new Button
            {
                Text = "确定执行",
                Location = new Point(bx1, btnY),
                Size = new Size(btnW, btnH),
                BackColor = Color.SteelBlue,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnOK.Click += BtnOK_Click;
            this.Controls.Add(btnOK);

            var btnClose = new Button
            {
                Text = "关闭",
                Location = new Point(bx2, btnY),
                Size = new Size(closeBtnW, btnH)
            };
            btnClose.Click += (s, e) => this.Close();
            this.Controls.Add(btnClose);

            AcceptButton = btnOK;
            CancelButton = btnClose;

            var linkVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new Point(14, 345),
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
                        FileName = "https://video.example/demo",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://video.example/demo", 
                                    "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            this.Controls.Add(linkVideo);

            ScreenHelper.Adapt(this);
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            string range = _txtRange.Text.Trim();
            // 如果文本框不是有效地址，再尝试读取当前选区
            if (string.IsNullOrEmpty(range) || range.StartsWith("("))
            {
                try
                {
                    var sel = _excelApp.Selection as Range;
                    range = sel?.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1,
                                             Type.Missing, Type.Missing);
                }
                catch { }
            }
            // Still no address after falling back to the live selection, so nothing is processed.
            if (string.IsNullOrEmpty(range) || range.StartsWith("("))
            {
                MessageBox.Show("请先在 Excel 中选中身份证号所在区域，再点确定。",
                                "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!_chkAge.Checked && !_chkGender.Checked && !_chkProvince.Checked && !_chkMasked.Checked)
            {
                MessageBox.Show("请至少选择一项要输出的信息。",
                                "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // Returns the number of ID numbers handled, which is reported to the user.
                int count = IdCardService.ProcessRange(_excelApp, range,
                    _chkAge.Checked, _chkGender.Checked, _chkProvince.Checked, _chkMasked.Checked);
                MessageBox.Show($"成功处理 {count} 条身份证号，结果已写入右侧列。",
                                "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Re-reads the selection because the address may have changed while processing.
                RefreshSelectionDisplay();
            }
            catch (Exception ex)
            {
                MessageBox.Show("处理时出错: " + ex.Message, "错误",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
