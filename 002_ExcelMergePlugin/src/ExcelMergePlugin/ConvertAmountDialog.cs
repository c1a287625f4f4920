/*
 * Shows a fixed-size, always-on-top dialog with two radio-button groups, one for conversion
 * direction and one for where results go. On confirm it maps the two choices to
 * DataProcessingService enums, runs ConvertAmount against the running Excel application, and
 * reports the returned cell count.
 */
using System;
using System.Windows.Forms;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;
using ExcelMergePlugin;
using System.Diagnostics;

namespace ExcelMergePlugin
{
    public class ConvertAmountDialog : Form
    {
        private RadioButton rbLowerToUpper;
        private RadioButton rbUpperToLower;
        private RadioButton rbOriginalCell;
        private RadioButton rbRightColumn;

        public ConvertAmountDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "金额大小写转换";
            this.ClientSize = new System.Drawing.Size(460, 450);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.TopMost = true;
            this.Font = new System.Drawing.Font("Microsoft YaHei UI", 10F);

            Label lblTitle = new Label()
            {
                Text = "金额大小写转换",
                Location = new System.Drawing.Point(0, 20),
                Size = new System.Drawing.Size(this.ClientSize.Width, 35),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 14F, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(66, 139, 202),
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter
            };
            this.Controls.Add(lblTitle);

            GroupBox grpDirection = new GroupBox()
            {
                Text = "转换方向",
                Location = new System.Drawing.Point(40, 75),
                Size = new System.Drawing.Size(380, 105),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 10F)
            };

            rbLowerToUpper = new RadioButton()
            {
                Text = "小写转大写",
                Location = new System.Drawing.Point(30, 30),
                Size = new System.Drawing.Size(300, 28),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 10F),
                Checked = true
            };
            grpDirection.Controls.Add(rbLowerToUpper);

            rbUpperToLower = new RadioButton()
            {
                Text = "大写转小写",
                Location = new System.Drawing.Point(30, 63),
                Size = new System.Drawing.Size(300, 28),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 10F)
            };
            grpDirection.Controls.Add(rbUpperToLower);
            this.Controls.Add(grpDirection);

            GroupBox grpStorage = new GroupBox()
            {
                Text = "存放位置",
                Location = new System.Drawing.Point(40, 200),
                Size = new System.Drawing.Size(380, 105),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 10F)
            };

            rbOriginalCell = new RadioButton()
            {
                Text = "原单元格",
                Location = new System.Drawing.Point(30, 30),
                Size = new System.Drawing.Size(300, 28),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 10F),
                Checked = true
            };
            grpStorage.Controls.Add(rbOriginalCell);

            rbRightColumn = new RadioButton()
            {
                Text = "单元格右边",
                Location = new System.Drawing.Point(30, 63),
                Size = new System.Drawing.Size(300, 28),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 10F)
            };
            grpStorage.Controls.Add(rbRightColumn);
            this.Controls.Add(grpStorage);

            int btnWidth = 130;
            int btnHeight = 38;
            int btnY = 330;
            int spacing = 20;
            int totalBtnWidth = btnWidth * 2 + spacing;
            int startX = (this.ClientSize.Width - totalBtnWidth) / 2;

            Button btnConvert = new Button()
            {
                Text = "确定转换",
                Location = new System.Drawing.Point(startX, btnY),
                Size = new System.Drawing.Size(btnWidth, btnHeight),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 10F),
                BackColor = System.Drawing.Color.FromArgb(66, 139, 202),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnConvert.FlatAppearance.BorderSize = 0;
            btnConvert.Click += BtnConvert_Click;
            this.Controls.Add(btnConvert);

            Button btnClose = new Button()
            {
                Text = "关闭",
                Location = new System.Drawing.Point(startX + btnWidth + spacing, btnY),
                Size = new System.Drawing.Size(btnWidth, btnHeight),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 10F),
                BackColor = System.Drawing.Color.White,
                ForeColor = System.Drawing.Color.Black,
                FlatStyle = FlatStyle.Flat
            };
            btnClose.FlatAppearance.BorderSize = 1;
            btnClose.FlatAppearance.BorderColor = System.Drawing.Color.Gray;
            btnClose.Click += (s, e) => this.Close();
            this.Controls.Add(btnClose);

            LinkLabel lnkVideo = new LinkLabel()
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new System.Drawing.Point(14, 415),
                Font = new System.Drawing.Font("微软雅黑", 9F),
                LinkColor = System.Drawing.Color.FromArgb(0, 120, 215),
                ActiveLinkColor = System.Drawing.Color.FromArgb(0, 90, 170),
                VisitedLinkColor = System.Drawing.Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand
            };
            lnkVideo.LinkClicked += (s, e) =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo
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
            this.Controls.Add(lnkVideo);

            ScreenHelper.Adapt(this);
        }

        private void BtnConvert_Click(object sender, EventArgs e)
        {
            try
            {
                // Each group holds exactly one pair of buttons, so when the first button is
                // unchecked the second must be; the defaults are lower-to-upper and original cell.
                var mode = rbLowerToUpper.Checked ? DataProcessingService.AmountConvertMode.LowerToUpper
                                                  : DataProcessingService.AmountConvertMode.UpperToLower;
                var location = rbOriginalCell.Checked ? DataProcessingService.StorageLocation.OriginalCell
                                                      : DataProcessingService.StorageLocation.RightColumn;
                int count = DataProcessingService.ConvertAmount((Excel.Application)ExcelDnaUtil.Application, mode, location);
                
                MessageBox.Show($"执行成功！共转换了 {count} 个单元格。", "提示", 
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Reports the type name and message of the unwrapped exception, not the outer one.
                MessageBox.Show(ExceptionHelper.Unwrap(ex).GetType().Name + ": " + ExceptionHelper.Unwrap(ex).Message, "错误",
                                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
