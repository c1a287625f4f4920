/*
 * Builds a fixed-size dialog with three case-conversion checkboxes, OK and cancel buttons, and a
 * link that opens a demo video in the default browser. On OK, exactly one box must be ticked; its
 * matching DataProcessingService.CaseConvertType is passed to DataProcessingService.ConvertCase
 * together with the Excel application obtained through Excel-DNA. The returned cell count is
 * reported and the dialog closes. Errors go through ExceptionHelper.Unwrap and are shown by type
 * name and message, leaving the dialog open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    public class ConvertCaseDialog : Form
    {
        private CheckBox _chkUpper;
        private CheckBox _chkLower;
        private CheckBox _chkCapitalize;

        public ConvertCaseDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "字母转换方式";
            this.ClientSize = new Size(320, 300);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.TopMost = true;
            this.Font = new Font("Microsoft YaHei UI", 10);

            int y = 30;
            int lineHeight = 35;

            _chkUpper = new CheckBox()
            {
                Text = "字母大写",
                Location = new Point(40, y),
                AutoSize = true,
                Font = new Font("Microsoft YaHei UI", 11)
            };
            this.Controls.Add(_chkUpper);

            y += lineHeight;
            _chkLower = new CheckBox()
            {
                Text = "字母小写",
                Location = new Point(40, y),
                AutoSize = true,
                Font = new Font("Microsoft YaHei UI", 11)
            };
            this.Controls.Add(_chkLower);

            y += lineHeight;
            _chkCapitalize = new CheckBox()
            {
                Text = "单词首字母大写",
                Location = new Point(40, y),
                AutoSize = true,
                Font = new Font("Microsoft YaHei UI", 11)
            };
            this.Controls.Add(_chkCapitalize);

            y += 55;

            int btnWidth = 110;
            int btnHeight = 35;
            int totalBtnWidth = btnWidth * 2 + 20;
            int btnX = (this.ClientSize.Width - totalBtnWidth) / 2;

            var btnOK = new Button()
            {
                Text = "确定",
                Location = new Point(btnX, y),
                Size = new Size(btnWidth, btnHeight),
                Font = new Font("Microsoft YaHei UI", 10),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnOK.FlatAppearance.BorderSize = 0;
            btnOK.Click += new EventHandler(this.BtnOK_Click);
            this.Controls.Add(btnOK);

            var btnCancel = new Button()
            {
                Text = "取消",
                Location = new Point(btnX + btnWidth + 20, y),
                Size = new Size(btnWidth, btnHeight),
                Font = new Font("Microsoft YaHei UI", 10),
                BackColor = Color.FromArgb(238, 238, 238),
                ForeColor = Color.Black,
                FlatStyle = FlatStyle.Flat
            };
            btnCancel.FlatAppearance.BorderSize = 1;
            btnCancel.FlatAppearance.BorderColor = Color.Gray;
            btnCancel.Click += (s, e) => Close();
            this.Controls.Add(btnCancel);

            // 底部超链接：操作视频
            var linkLabel = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new Point(14, 265),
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
                        FileName = "https://video.example/convert-case-demo",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://video.example/convert-case-demo",
                        "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            this.Controls.Add(linkLabel);

            // 应用屏幕缩放适配
            ScreenHelper.Adapt(this);
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            try
            {
                int checkedCount = 0;
                // ToUpper is only an initial value for definite assignment; the checks below
                // return before it is used unless a ticked box has set it.
                DataProcessingService.CaseConvertType convertType = DataProcessingService.CaseConvertType.ToUpper;

                if (_chkUpper.Checked) { convertType = DataProcessingService.CaseConvertType.ToUpper; checkedCount++; }
                if (_chkLower.Checked) { convertType = DataProcessingService.CaseConvertType.ToLower; checkedCount++; }
                if (_chkCapitalize.Checked) { convertType = DataProcessingService.CaseConvertType.CapitalizeFirst; checkedCount++; }

                if (checkedCount == 0)
                {
                    MessageBox.Show("请勾选一种转换方式。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // The boxes are not mutually exclusive, so ticking two (upper and lower, for
                // example) gives checkedCount 2 and is rejected here.
                if (checkedCount > 1)
                {
                    MessageBox.Show("请只勾选一种转换方式。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var app = (Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application;
                int count = DataProcessingService.ConvertCase(app, convertType);
                MessageBox.Show($"执行成功！共转换了 {count} 个单元格。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                this.Close();
            }
            catch (Exception ex)
            {
                ex = ExceptionHelper.Unwrap(ex);
                MessageBox.Show(ex.GetType().Name + ": " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
