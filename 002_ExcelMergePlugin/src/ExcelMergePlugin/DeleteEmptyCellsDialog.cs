/*
 * Dialog whose execute button takes the running Excel application from Excel-DNA and passes it to
 * DataProcessingService.DeleteEmptyCells. It then shows the returned count in both a label and a
 * message box. On failure, the label shows the outer exception's message, while the message box
 * shows the type and message of whatever ExceptionHelper.Unwrap returns.
 */
using System;
using System.Windows.Forms;
using ExcelApp = Microsoft.Office.Interop.Excel.Application;
using ApplicationExcel = Microsoft.Office.Interop.Excel.Application;

namespace ExcelMergePlugin
{
    // 删除空单元格对话框
    public class DeleteEmptyCellsDialog : Form
    {
        private Button _btnExecute;
        private Label _lblResult;

        public DeleteEmptyCellsDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "删除空单元格";
            this.ClientSize = new System.Drawing.Size(480, 200);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.TopMost = true;

            // 说明文本
            Label lblInfo = new Label
            {
                Text = "功能说明：\r\n删除选中区域内所有空白单元格，下方的非空单元格会自动上移填补空缺。\r\n\r\n操作步骤：\r\n1. 在Excel中选中要处理的区域\r\n2. 点击下方【执行】按钮",
                Location = new System.Drawing.Point(20, 20),
                Size = new System.Drawing.Size(440, 100),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 10F),
                ForeColor = System.Drawing.Color.FromArgb(80, 80, 80)
            };
            this.Controls.Add(lblInfo);

            // 执行按钮
            _btnExecute = new Button
            {
                Text = "执  行",
                Location = new System.Drawing.Point(20, 130),
                Size = new System.Drawing.Size(140, 45),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 11F, System.Drawing.FontStyle.Bold),
                BackColor = System.Drawing.Color.FromArgb(0, 120, 215),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _btnExecute.FlatAppearance.BorderSize = 0;
            _btnExecute.Click += BtnExecute_Click;
            this.Controls.Add(_btnExecute);

            // 结果标签
            _lblResult = new Label
            {
                Text = "",
                Location = new System.Drawing.Point(175, 140),
                Size = new System.Drawing.Size(285, 30),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 10F),
                ForeColor = System.Drawing.Color.FromArgb(0, 140, 80)
            };
            this.Controls.Add(_lblResult);

            // 应用屏幕自适应
            ScreenHelper.Adapt(this);
        }

        private void BtnExecute_Click(object sender, EventArgs e)
        {
            try
            {
                ApplicationExcel excelApp = ExcelDna.Integration.ExcelDnaUtil.Application as ApplicationExcel;
                // The count shown comes straight from the service's return value; which range gets
                // processed is decided inside that service, not here.
                int deletedCount = DataProcessingService.DeleteEmptyCells(excelApp);
                _lblResult.Text = $"成功删除了 {deletedCount} 个空单元格";
                _lblResult.ForeColor = System.Drawing.Color.Green;

                // 弹出成功提示
                MessageBox.Show(
                    $"执行成功！共删除了 {deletedCount} 个空单元格。",
                    "提示",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                var realEx = ExceptionHelper.Unwrap(ex);
                _lblResult.Text = "执行失败：" + ex.Message;
                _lblResult.ForeColor = System.Drawing.Color.Red;

                MessageBox.Show(
                    $"{realEx.GetType().Name}: {realEx.Message}",
                    "错误",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
    }
}
