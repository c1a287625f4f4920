/*
 * A dialog where the user types cell addresses (prefilled with A1, B1 and C1 on separate lines)
 * and then hands the raw text to FinancialToolboxService.ExtractCellValuesToNewSheet, which runs
 * against the Excel instance hosting the add-in and returns the count it reports.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 批量提取指定单元格的值对话框
    /// </summary>
    public class ExtractCellValuesDialog : Form
    {
        /// <summary>
        /// Its text goes to the service unparsed; the service splits it into addresses.
        /// </summary>
        private TextBox txtAddresses;

        public ExtractCellValuesDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "批量提取指定单元格的值";
            this.ClientSize = new Size(640, 460);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.TopMost = true;
            this.Font = new Font("Microsoft YaHei UI", 10F);

            // 说明区
            GroupBox groupTip = new GroupBox
            {
                Text = "使用说明",
                Location = new Point(20, 18),
                Size = new Size(600, 110)
            };
            Label lblTip1 = new Label
            {
                Text = "1. 在下方文本框中输入要提取的单元格地址，多个用英文逗号/分号/换行分隔",
                Location = new Point(16, 32),
                AutoSize = true,
                ForeColor = Color.DimGray
            };
            groupTip.Controls.Add(lblTip1);

            Label lblTip2 = new Label
            {
                Text = "2. 例如：A1, B5, C10  或  D2;E2;F2",
                Location = new Point(16, 60),
                AutoSize = true,
                ForeColor = Color.DimGray
            };
            groupTip.Controls.Add(lblTip2);

            Label lblTip3 = new Label
            {
                Text = "3. 点击「开始提取」会把结果保存到新建的工作表中",
                Location = new Point(16, 86),
                AutoSize = true,
                ForeColor = Color.DimGray
            };
            groupTip.Controls.Add(lblTip3);
            this.Controls.Add(groupTip);

            // 输入框标签
            Label lbl = new Label
            {
                Text = "单元格地址列表：",
                Location = new Point(20, 144),
                AutoSize = true,
                Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold)
            };
            this.Controls.Add(lbl);

            // 文本框
            txtAddresses = new TextBox
            {
                Location = new Point(20, 172),
                Size = new Size(600, 200),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Font = new Font("Consolas", 10F),
                Text = "A1\r\nB1\r\nC1"
            };
            this.Controls.Add(txtAddresses);

            // 确定按钮
            Button btnOK = new Button
            {
                Text = "开始提取",
                Location = new Point(330, 392),
                Size = new Size(140, 44),
                Font = new Font("Microsoft YaHei UI", 11F),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnOK.FlatAppearance.BorderSize = 0;
            btnOK.Click += BtnOK_Click;
            this.Controls.Add(btnOK);

            // 取消按钮
            Button btnCancel = new Button
            {
                Text = "关闭",
                Location = new Point(480, 392),
                Size = new Size(140, 44),
                Font = new Font("Microsoft YaHei UI", 11F),
                BackColor = Color.FromArgb(238, 238, 238),
                ForeColor = Color.Black,
                FlatStyle = FlatStyle.Flat
            };
            btnCancel.FlatAppearance.BorderSize = 1;
            btnCancel.FlatAppearance.BorderColor = Color.Gray;
            btnCancel.Click += (s, e) => Close();
            this.Controls.Add(btnCancel);

            // 自适配150%缩放
            ScreenHelper.Adapt(this);
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            try
            {
                // Empty or whitespace-only input is rejected before Excel is touched.
                if (string.IsNullOrWhiteSpace(txtAddresses.Text))
                {
                    MessageBox.Show("请输入要提取的单元格地址", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                Excel.Application excelApp = (Excel.Application)ExcelDnaUtil.Application;
                int count = FinancialToolboxService.ExtractCellValuesToNewSheet(excelApp, txtAddresses.Text);
                MessageBox.Show($"提取成功！共提取了 {count} 个单元格的值。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // The dialog closes only on success; after an error it stays open for editing.
                Close();
            }
            catch (Exception ex)
            {
                // Shows the unwrapped exception's type name and message.
                MessageBox.Show(ExceptionHelper.Unwrap(ex).GetType().Name + ": " + ExceptionHelper.Unwrap(ex).Message,
                    "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
