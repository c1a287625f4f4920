/*
 * A fixed-size, always-on-top dialog explains the fake-empty cleanup. Its single button runs
 * DataProcessingService.FixFakeEmptyCells on the running Excel instance. The returned count, or
 * the failure, is shown both in the result label and in a message box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ExcelDna.Integration;

namespace ExcelMergePlugin
{
    public class FixFakeEmptyDialog : Form
    {
        private Button btnExecute;
        private Label lblResult;

        public FixFakeEmptyDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            Text = "处理假空单元格";
            ClientSize = new Size(480, 200);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;

            var label = new Label
            {
                Text = "功能说明：\r\n将选中区域内看起来是空白但实际包含空格、\r\n不可见字符等的\"假空\"单元格彻底清空。\r\n\r\n操作步骤：\r\n1. 在Excel中选中要处理的区域\r\n2. 点击下方【执行】按钮",
                Location = new Point(20, 20),
                Size = new Size(440, 100),
                Font = new Font("Microsoft YaHei UI", 10),
                ForeColor = Color.FromArgb(80, 80, 80)
            };
            Controls.Add(label);

            btnExecute = new Button
            {
                Text = "执  行",
                Location = new Point(20, 130),
                Size = new Size(140, 45),
                Font = new Font("Microsoft YaHei UI", 11, FontStyle.Bold),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnExecute.FlatAppearance.BorderSize = 0;
            btnExecute.Click += BtnExecute_Click;
            Controls.Add(btnExecute);

            lblResult = new Label
            {
                Text = "",
                Location = new Point(175, 140),
                Size = new Size(285, 30),
                Font = new Font("Microsoft YaHei UI", 10),
                ForeColor = Color.FromArgb(0, 140, 80)
            };
            Controls.Add(lblResult);

            ScreenHelper.Adapt(this);
        }

        private void BtnExecute_Click(object sender, EventArgs e)
        {
            try
            {
                var app = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
                int count = DataProcessingService.FixFakeEmptyCells(app);
                lblResult.Text = $"成功处理了 {count} 个假空单元格";
                lblResult.ForeColor = Color.Green;
                MessageBox.Show($"执行成功！共处理了 {count} 个假空单元格。", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                lblResult.Text = "执行失败：" + ex.Message;
                lblResult.ForeColor = Color.Red;
                // The message box shows the unwrapped exception's type name and message, while the
                // label above keeps the outer exception's message.
                MessageBox.Show(ExceptionHelper.Unwrap(ex).GetType().Name + ": " + ExceptionHelper.Unwrap(ex).Message, "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
