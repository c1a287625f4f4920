/*
 * Dialog that turns the active sheet's used range into a salary-slip layout on a new worksheet.
 * For each data row it pastes the header block and then that row, optionally followed by a spacer
 * row of user-set height. The generate handler first checks the sheet and row counts. It then
 * turns off screen updating, alerts and automatic calculation, and restores all three in a finally
 * block.
 */
using System;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using ExcelApp = Microsoft.Office.Interop.Excel.Application;
using ApplicationExcel = Microsoft.Office.Interop.Excel.Application;
using Application = System.Windows.Forms.Application;
using Button = System.Windows.Forms.Button;
using Label = System.Windows.Forms.Label;
using GroupBox = System.Windows.Forms.GroupBox;

namespace ExcelMergePlugin
{
    // 制作工资条对话框
    public class SalarySlipDialog : System.Windows.Forms.Form
    {
        /// <summary>
        /// Number of header rows, from 1 to 10, taken from the top of the used range.
        /// </summary>
        private NumericUpDown _numHeaderRows;
        /// <summary>
        /// Spacer row height in points, from 0 to 200; 0 removes the spacer row from every group.
        /// </summary>
        private NumericUpDown _numSpacerHeight;
        private Label _lblStatus;
        private Button _btnGenerate;

        public SalarySlipDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Layout values are halved by S, so 1120 wide becomes 560 and the client area is 560 by
        /// 370 (330 plus 40). The buttons are centred from ClientSize.Width: 140 + 15 + 140 = 295,
        /// so startX is 132. That is why ClientSize must be set before they are placed.
        /// </summary>
        private void InitializeComponent()
        {
            // 所有数值乘以0.5
            Func<int, int> S = v => (int)Math.Round(v * 0.5);
            this.Text = "制作工资条";
            this.ClientSize = new System.Drawing.Size(S(1120), S(660) + 40);  // 窗口再高40
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = System.Drawing.Color.FromArgb(248, 248, 250);

            // 标题
            Label lblTitle = new Label
            {
                Text = "制作工资条",
                Location = new System.Drawing.Point(S(80), S(40)),
                Size = new System.Drawing.Size(S(300), S(40)),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 13F, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(50, 120, 190)
            };
            this.Controls.Add(lblTitle);

            // 说明
            Label lblInfo = new Label
            {
                Text = "将工资表转换为工资条格式，每条数据前插入表头，数据之间插入空白分隔行。",
                Location = new System.Drawing.Point(S(80), S(100)),
                Size = new System.Drawing.Size(S(1120 - 160), S(30)),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 10F),
                ForeColor = System.Drawing.Color.FromArgb(100, 100, 100)
            };
            this.Controls.Add(lblInfo);

            // 参数区
            GroupBox grpParams = new GroupBox
            {
                Text = "参数设置",
                Location = new System.Drawing.Point(S(80), S(160)),
                Size = new System.Drawing.Size(S(1120 - 160), S(180)),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 10F),
                ForeColor = System.Drawing.Color.FromArgb(80, 80, 80)
            };
            this.Controls.Add(grpParams);

            int paramY = S(44);
            Label lbl1 = new Label
            {
                Text = "表头行数：",
                Location = new System.Drawing.Point(S(40), paramY),
                Size = new System.Drawing.Size(S(120), S(32)),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 10F),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            grpParams.Controls.Add(lbl1);
            _numHeaderRows = new NumericUpDown
            {
                Location = new System.Drawing.Point(S(170), paramY + S(2)),
                Size = new System.Drawing.Size(S(100), S(32)),
                Minimum = 1,
                Maximum = 10,
                Value = 1,
                Font = new System.Drawing.Font("Microsoft YaHei UI", 10F)
            };
            grpParams.Controls.Add(_numHeaderRows);
            Label lblH1 = new Label
            {
                Text = "工资表中作为标题的行数",
                Location = new System.Drawing.Point(S(300), paramY + S(3)),
                Size = new System.Drawing.Size(S(300), S(30)),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9F),
                ForeColor = System.Drawing.Color.FromArgb(150, 150, 150),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            grpParams.Controls.Add(lblH1);

            paramY += S(56);
            Label lbl2 = new Label
            {
                Text = "间隔行高度：",
                Location = new System.Drawing.Point(S(40), paramY),
                Size = new System.Drawing.Size(S(120), S(32)),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 10F),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            grpParams.Controls.Add(lbl2);
            _numSpacerHeight = new NumericUpDown
            {
                Location = new System.Drawing.Point(S(170), paramY + S(2)),
                Size = new System.Drawing.Size(S(100), S(32)),
                Minimum = 0,
                Maximum = 200,
                Value = 15,
                Font = new System.Drawing.Font("Microsoft YaHei UI", 10F)
            };
            grpParams.Controls.Add(_numSpacerHeight);
            Label lblH2 = new Label
            {
                Text = "0 表示数据之间不留空行",
                Location = new System.Drawing.Point(S(300), paramY + S(3)),
                Size = new System.Drawing.Size(S(300), S(30)),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9F),
                ForeColor = System.Drawing.Color.FromArgb(150, 150, 150),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            grpParams.Controls.Add(lblH2);

            // 状态栏
            _lblStatus = new Label
            {
                Text = "准备就绪",
                Location = new System.Drawing.Point(S(80), S(400)),
                Size = new System.Drawing.Size(S(500), S(28)),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 10F),
                ForeColor = System.Drawing.Color.FromArgb(130, 130, 130)
            };
            this.Controls.Add(_lblStatus);

            // 操作按钮
            int btnWidth = S(280);
            int btnHeight = S(56);
            int spacing = S(30);
            int totalWidth = btnWidth * 2 + spacing;
            int startX = (ClientSize.Width - totalWidth) / 2;
            int btnBottomMargin = S(520);
            _btnGenerate = new Button
            {
                Text = "开始生成",
                Location = new System.Drawing.Point(startX, btnBottomMargin),
                Size = new System.Drawing.Size(btnWidth, btnHeight),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 11F),
                BackColor = System.Drawing.Color.FromArgb(50, 120, 190),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _btnGenerate.FlatAppearance.BorderSize = 0;
            _btnGenerate.Click += BtnStart_Click;
            this.Controls.Add(_btnGenerate);

            Button btnClose = new Button
            {
                Text = "取消",
                Location = new System.Drawing.Point(startX + btnWidth + spacing, btnBottomMargin),
                Size = new System.Drawing.Size(btnWidth, btnHeight),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 11F),
                FlatStyle = FlatStyle.Flat
            };
            btnClose.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(180, 180, 180);
            btnClose.FlatAppearance.BorderSize = 1;
            btnClose.DialogResult = DialogResult.Cancel;
            this.Controls.Add(btnClose);

            // 视频演示链接
            LinkLabel lnkVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new System.Drawing.Point(14, S(660) + 5),
                Font = new System.Drawing.Font("微软雅黑", 9F),
                LinkColor = System.Drawing.Color.FromArgb(0, 120, 215),
                ActiveLinkColor = System.Drawing.Color.FromArgb(0, 90, 170),
                VisitedLinkColor = System.Drawing.Color.FromArgb(100, 100, 100),
                Cursor = System.Windows.Forms.Cursors.Hand,
            };
            lnkVideo.LinkClicked += (sender, e) =>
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
            this.Controls.Add(lnkVideo);

            // 应用屏幕自适应
            ScreenHelper.Adapt(this);
        }

        private void BtnStart_Click(object sender, EventArgs e)
        {
            try
            {
                ApplicationExcel excel = ExcelDna.Integration.ExcelDnaUtil.Application as ApplicationExcel;
                Worksheet ws = excel.ActiveSheet as Worksheet;
                if (ws == null)
                {
                    MessageBox.Show("请先打开一个工作表。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                Range used = ws.UsedRange;
                // A used range of one row or fewer is rejected before the header-count check
                // below.
                if (used == null || used.Rows.Count <= 1)
                {
                    MessageBox.Show("当前工作表无有效数据。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Positions come from the used range, so the data need not start at A1; startCol
                // is reused on the new sheet so the columns stay aligned.
                int totalRows = used.Rows.Count;
                int totalCols = used.Columns.Count;
                int startRow = used.Row;
                int startCol = used.Column;
                int headerRows = (int)_numHeaderRows.Value;
                int spacerHeight = (int)_numSpacerHeight.Value;
                // At least one data row must remain below the header; for example, 3 header rows
                // need a used range of 4 or more rows.
                if (totalRows <= headerRows)
                {
                    MessageBox.Show($"数据行数不能少于表头行数（{headerRows}行）。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                _lblStatus.Text = "正在生成工资条...";
                _lblStatus.ForeColor = System.Drawing.Color.FromArgb(50, 120, 190);
                _btnGenerate.Enabled = false;
                // DoEvents lets the status text and the disabled button repaint before the copy
                // loop blocks the UI thread.
                Application.DoEvents();

                // 关闭动画/计算/刷新
                bool oldScreenUpdating = excel.ScreenUpdating;
                bool oldDisplayAlerts = excel.DisplayAlerts;
                XlCalculation oldCalc = excel.Calculation;
                excel.ScreenUpdating = false;
                excel.DisplayAlerts = false;
                excel.Calculation = XlCalculation.xlCalculationManual;

                try
                {
                    int dataRows = totalRows - headerRows;
                    // Each slip takes headerRows plus one data row, plus one spacer when
                    // spacerHeight > 0; for example, 2 header rows with a spacer give groupHeight
                    // 4.
                    int groupHeight = headerRows + 1 + (spacerHeight > 0 ? 1 : 0);

                    // 新建工作表
                    Worksheet resultWs = excel.Worksheets.Add(Type.Missing, ws, 1, XlSheetType.xlWorksheet) as Worksheet;
                    // The new sheet is passed ws as the After argument, so it lands right after
                    // the source sheet.
                    if (resultWs == null)
                    {
                        MessageBox.Show("创建工作表失败。", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        // Returning here still runs the finally block, so the Excel settings and
                        // the button are restored.
                        return;
                    }

                    // 源区域
                    Range header = ws.Range[ws.Cells[startRow, startCol], ws.Cells[startRow + headerRows - 1, startCol + totalCols - 1]];

                    for (int i = 0; i < dataRows; i++)
                    {
                        // Slips always start at row 1 of the new sheet regardless of startRow;
                        // with groupHeight 4, slip i=2 begins at row 9.
                        int destStart = i * groupHeight + 1;
                        // 复制表头
                        Range headerDest = resultWs.Range[resultWs.Cells[destStart, startCol], resultWs.Cells[destStart + headerRows - 1, startCol + totalCols - 1]];
                        // Copy followed by PasteSpecial with xlPasteAll carries values and
                        // formatting through the clipboard, so each paste needs its own Copy right
                        // before it.
                        header.Copy();
                        headerDest.PasteSpecial(XlPasteType.xlPasteAll, XlPasteSpecialOperation.xlPasteSpecialOperationNone, false, false);

                        // 复制数据行
                        int dataDest = destStart + headerRows;
                        // Source data row i sits directly below the header block inside the used
                        // range.
                        Range dataRow = ws.Range[ws.Cells[startRow + headerRows + i, startCol], ws.Cells[startRow + headerRows + i, startCol + totalCols - 1]];
                        Range dataDestRange = resultWs.Range[resultWs.Cells[dataDest, startCol], resultWs.Cells[dataDest, startCol + totalCols - 1]];
                        dataRow.Copy();
                        dataDestRange.PasteSpecial(XlPasteType.xlPasteAll, XlPasteSpecialOperation.xlPasteSpecialOperationNone, false, false);
                    }

                    // 设置分隔行高度
                    if (spacerHeight > 0)
                    {
                        for (int i = 0; i < dataRows; i++)
                        {
                            // The spacer is the last row of each group: with groupHeight 4, slips
                            // 0 and 1 get spacers at rows 4 and 8.
                            int spacerRow = (i + 1) * groupHeight;
                            resultWs.Rows[spacerRow].RowHeight = spacerHeight;
                        }
                    }

                    resultWs.Activate();

                    _lblStatus.Text = $"工资条生成完成！共 {dataRows} 条。";
                    _lblStatus.ForeColor = System.Drawing.Color.FromArgb(0, 150, 80);

                    MessageBox.Show(
                        $"工资条生成成功！\n共 {dataRows} 条记录\n结果保存在工作表「{resultWs.Name}」中。",
                        "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                finally
                {
                    excel.ScreenUpdating = oldScreenUpdating;
                    excel.DisplayAlerts = oldDisplayAlerts;
                    excel.Calculation = oldCalc;
                    _btnGenerate.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "生成失败";
                _lblStatus.ForeColor = System.Drawing.Color.FromArgb(200, 60, 60);
                // Exceptions raised outside the inner try, such as a null excel, or one raised
                // after the button is disabled but before the finally is entered, skip that
                // finally, so the button is re-enabled here too.
                _btnGenerate.Enabled = true;
                MessageBox.Show("操作失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
