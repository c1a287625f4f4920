/*
 * Collects column-print layout settings for the active Excel worksheet and passes them to
 * ColumnPrintEngine.Apply. The constructor builds the controls first. InitDefaultValues then fills
 * the row range from the sheet's used range, or from a multi-row selection if there is one.
 * Clicking OK checks the row range, gathers the control values and the selection's first column
 * into a ColumnPrintSettings, and reports the page count that Apply returns. ColumnPrintFeature
 * keeps at most one form open through a static field, and brings that form forward instead of
 * opening a second one.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 分栏打印对话框
    /// </summary>
    public class ColumnPrintForm : Form
    {
        private readonly Excel.Application _excelApp;

        // 控件
        private NumericUpDown _numColumnsPerPage;
        private NumericUpDown _numDataColumns;
        private NumericUpDown _numRowsPerPage;
        private NumericUpDown _numStartRow;
        private NumericUpDown _numEndRow;
        private RadioButton _radNewSheet;
        private RadioButton _radCurrentSheet;
        private RadioButton _radLinkSheet;
        private Button _btnOK;
        private Button _btnCancel;

        public ColumnPrintForm(Excel.Application excelApp)
        {
            _excelApp = excelApp;
            InitializeComponent();
            // Must run after InitializeComponent, because it writes into the NumericUpDown fields
            // that method creates.
            InitDefaultValues();
        }

        private void InitializeComponent()
        {
            this.Text = "分栏打印";
            this.Width = 360;
            this.Height = 550;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("微软雅黑", 9f);
            ShowInTaskbar = false;
            TopMost = true;

            int y = 20, labelW = 90, inputX = 110, inputW = 60;

            // 每页栏数
            Controls.Add(new Label
            {
                Text = "每页栏数：",
                Left = 20,
                Top = y + 3,
                Width = labelW,
                TextAlign = ContentAlignment.MiddleRight
            });

            _numColumnsPerPage = new NumericUpDown
            {
                Left = inputX, Top = y, Width = inputW,
                Minimum = 1, Maximum = 40, Value = 2
            };
            Controls.Add(_numColumnsPerPage);

            y += 42;

            // 每栏列数
            Controls.Add(new Label
            {
                Text = "每栏列数：",
                Left = 20,
                Top = y + 3,
                Width = labelW,
                TextAlign = ContentAlignment.MiddleRight
            });

            _numDataColumns = new NumericUpDown
            {
                Left = inputX, Top = y, Width = inputW,
                Minimum = 1, Maximum = 20, Value = 1
            };
            Controls.Add(_numDataColumns);

            y += 42;

            // 每页行数
            Controls.Add(new Label
            {
                Text = "每页行数：",
                Left = 20,
                Top = y + 3,
                Width = labelW,
                TextAlign = ContentAlignment.MiddleRight
            });

            _numRowsPerPage = new NumericUpDown
            {
                Left = inputX, Top = y, Width = inputW,
                Minimum = 1, Maximum = 1000, Value = 40
            };
            Controls.Add(_numRowsPerPage);

            y += 42;

                        // 起始行号
            Controls.Add(new Label
            {
                Text = "起始行号：",
                Left = 20,
                Top = y + 3,
                Width = labelW,
                TextAlign = ContentAlignment.MiddleRight
            });

            _numStartRow = new NumericUpDown
            {
                Left = inputX, Top = y, Width = inputW,
                Minimum = 1, Maximum = 1048576, Value = 1
            };
            Controls.Add(_numStartRow);

            y += 42;

            // 终止行号
            Controls.Add(new Label
            {
                Text = "终止行号：",
                Left = 20,
                Top = y + 3,
                Width = labelW,
                TextAlign = ContentAlignment.MiddleRight
            });

            _numEndRow = new NumericUpDown
            {
                Left = inputX, Top = y, Width = inputW,
                Minimum = 1, Maximum = 1048576, Value = 100
            };
            Controls.Add(_numEndRow);

            y += 40;

            // 输出方式 GroupBox
            var grpTarget = new GroupBox
            {
                Text = "输出方式",
                Left = 25,
                Top = y,
                Width = 300,
                Height = 120
            };
            Controls.Add(grpTarget);

            _radNewSheet = new RadioButton
            {
                Text = "产生在新表",
                Left = 15, Top = 25, Width = 120,
                Checked = true
            };
            grpTarget.Controls.Add(_radNewSheet);

            _radCurrentSheet = new RadioButton
            {
                Text = "产生在当前表",
                Left = 15, Top = 50, Width = 120
            };
            grpTarget.Controls.Add(_radCurrentSheet);

            _radLinkSheet = new RadioButton
            {
                Text = "与原表建立链接",
                Left = 15, Top = 75, Width = 140
            };
            grpTarget.Controls.Add(_radLinkSheet);

            y += 140;

            // 确定 / 取消 按钮
            _btnOK = new Button
            {
                Left = 80, Top = y, Width = 90, Height = 32,
                Text = "确定"
            };
            _btnOK.Click += OnOK;
            Controls.Add(_btnOK);

            _btnCancel = new Button
            {
                Left = 190, Top = y, Width = 90, Height = 32,
                Text = "取消"
            };
            _btnCancel.Click += (s, e) => Close();
            Controls.Add(_btnCancel);

            // 视频演示链接
            var lnk = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new System.Drawing.Point(14, 475),
                Font = new System.Drawing.Font("微软雅黑", 9f),
                LinkColor = System.Drawing.Color.FromArgb(0, 120, 215),
                ActiveLinkColor = System.Drawing.Color.FromArgb(0, 90, 170),
                VisitedLinkColor = System.Drawing.Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand,
            };
            lnk.LinkClicked += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://videos.example/demo/column-print",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://videos.example/demo/column-print", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            Controls.Add(lnk);

            // 4K/DPI 自适应
            ScreenHelper.Adapt(this);
        }

        private void InitDefaultValues()
        {
            // Any COM failure here is swallowed, leaving the control defaults of start 1 and end
            // 100 in place.
            try
            {
                var sheet = _excelApp.ActiveSheet as Excel.Worksheet;
                if (sheet == null) return;

                var used = sheet.UsedRange;
                if (used != null)
                {
                    // The used range need not begin at row 1, so its last row is first row plus
                    // row count minus one: a used range covering rows 3 to 10 gives 3 + 8 - 1 =
                    // 10.
                    int lastRow = used.Row + used.Rows.Count - 1;
                    int startRow = used.Row;
                    int lastCol = used.Column;

                    _numStartRow.Value = startRow;
                    _numEndRow.Value = Math.Max(lastRow, startRow);

                    // A selection spanning several rows overrides the used-range defaults, while a
                    // single-row selection keeps them.
                    var selection = _excelApp.Selection as Excel.Range;
                    if (selection != null && selection.Rows.Count > 1)
                    {
                        _numStartRow.Value = selection.Row;
                        _numEndRow.Value = selection.Row + selection.Rows.Count - 1;
                    }
                }
            }
            catch { }
        }

        private void OnOK(object sender, EventArgs e)
        {
            try
            {
                // Rejecting an inverted range keeps the form open so the user can correct the
                // numbers.
                if (_numStartRow.Value > _numEndRow.Value)
                {
                    MessageBox.Show("起始行号不能大于终止行号！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Target falls through to LinkSheet whenever neither the new-sheet nor the
                // current-sheet radio button is checked.
                var settings = new ColumnPrintSettings
                {
                    ColumnsPerPage = (int)_numColumnsPerPage.Value,
                    DataColumnsPerColumn = (int)_numDataColumns.Value,
                    RowsPerPage = (int)_numRowsPerPage.Value,
                    StartRow = (int)_numStartRow.Value,
                    EndRow = (int)_numEndRow.Value,
                    StartColumn = GetStartColumn(),
                    Target = _radNewSheet.Checked ? ColumnPrintTarget.NewSheet :
                             _radCurrentSheet.Checked ? ColumnPrintTarget.CurrentSheet :
                             ColumnPrintTarget.LinkSheet
                };

                var sheet = _excelApp.ActiveSheet as Excel.Worksheet;
                if (sheet == null) return;

                int pageCount = ColumnPrintEngine.Apply(sheet, settings);

                // A page count of zero or less skips the summary message, but the form still
                // closes.
                if (pageCount > 0)
                {
                    MessageBox.Show(
                        $"分栏打印设置完成！\r\n\r\n" +
                        $"共生成 {pageCount} 页内容\r\n" +
                        $"每页 {settings.ColumnsPerPage} 栏，每栏 {settings.RowsPerPage} 行",
                        "完成",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information
                    );
                }

                Close();
            }
            catch (Exception ex)
            {
                // On an exception the form is not closed, so the user can adjust the settings and
                // try again.
                MessageBox.Show("操作失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Prefers the first column of the current selection, then the used range's first column,
        /// and falls back to column 1 when neither is available or a COM call throws.
        /// </summary>
        private int GetStartColumn()
        {
            try
            {
                var selection = _excelApp.Selection as Excel.Range;
                if (selection != null) return selection.Column;

                var sheet = _excelApp.ActiveSheet as Excel.Worksheet;
                if (sheet != null && sheet.UsedRange != null)
                    return sheet.UsedRange.Column;
            }
            catch { }
            return 1;
        }

    }

    /// <summary>
    /// 分栏打印功能入口
    /// </summary>
    public static class ColumnPrintFeature
    {
        /// <summary>
        /// Holds the single open form. The FormClosed handler resets it to null, so the next call
        /// creates a fresh form.
        /// </summary>
        private static ColumnPrintForm _instance;

        public static void ShowDialog(Excel.Application excelApp)
        {
            if (excelApp == null || excelApp.ActiveSheet == null)
            {
                MessageBox.Show("请先打开一个工作簿。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // A second request while the form is still live restores and focuses the existing form
            // instead of creating another.
            if (_instance != null && !_instance.IsDisposed)
            {
                _instance.WindowState = FormWindowState.Normal;
                _instance.BringToFront();
                _instance.Activate();
                return;
            }

            _instance = new ColumnPrintForm(excelApp);
            _instance.FormClosed += (s, e) => _instance = null;
            // Show is modeless, so Excel stays usable while the form is open.
            _instance.Show();
        }
    }
}
