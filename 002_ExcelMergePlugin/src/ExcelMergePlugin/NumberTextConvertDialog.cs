/*
 * Converts cells in the active Excel workbook between numbers stored as text and real numbers,
 * over a chosen address, the active sheet or every sheet. The scope radio buttons enable or
 * disable the address controls through OnScopeChanged, and the address is taken from Excel's
 * current selection on open or on demand. ExecuteConvert checks the choices, then turns off screen
 * updating and switches to manual calculation. It walks cells through ConvertSheet or per-cell
 * ConvertCell, restores both settings in a finally block, shows a summary and closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// Keeps its state only in its controls; scope, mode boxes and address text are read fresh on
    /// each run.
    /// </summary>
    public class NumberTextConvertDialog : Form
    {
        private readonly Excel.Application _excelApp;

        private Label _lblRange;
        private TextBox _txtRange;
        private Button _btnPickRange;
        private RadioButton _rbRange;
        private RadioButton _rbWorksheet;
        private RadioButton _rbWorkbook;
        private CheckBox _chkTextToNumber;
        private CheckBox _chkNumberToText;
        private Button _btnStart;
        private Button _btnExit;

        public NumberTextConvertDialog(Excel.Application excelApp)
        {
            _excelApp = excelApp;
            InitializeComponent();

            // Disposes the form as soon as it closes, so an instance cannot be shown again after
            // closing.
            FormClosed += (s, e) => Dispose();
        }

        /// <summary>
        /// Worksheet scope starts checked, so OnScopeChanged runs once at the end to disable the
        /// address controls before first display. The starting address comes from the current
        /// selection; any failure reading it leaves the box empty.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "数值文本互转";
            this.ClientSize = new Size(520, 475);
            this.TopMost = true;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.Font = new Font("Microsoft YaHei UI", 11F);

            GroupBox grpScope = new GroupBox
            {
                Text = "范围",
                Location = new Point(20, 15),
                Size = new Size(480, 120)
            };
            this.Controls.Add(grpScope);

            _rbRange = new RadioButton
            {
                Text = "指定区域（手动选取单元格区域）",
                Location = new Point(20, 25),
                AutoSize = true
            };
            _rbRange.CheckedChanged += OnScopeChanged;
            grpScope.Controls.Add(_rbRange);

            _rbWorksheet = new RadioButton
            {
                Text = "当前工作表（自动识别当前工作表所有文本型数字）",
                Location = new Point(20, 55),
                AutoSize = true,
                Checked = true
            };
            _rbWorksheet.CheckedChanged += OnScopeChanged;
            grpScope.Controls.Add(_rbWorksheet);

            _rbWorkbook = new RadioButton
            {
                Text = "当前工作簿（自动识别所有工作表所有文本型数字）",
                Location = new Point(20, 85),
                AutoSize = true
            };
            _rbWorkbook.CheckedChanged += OnScopeChanged;
            grpScope.Controls.Add(_rbWorkbook);

            _lblRange = new Label
            {
                Text = "单元格区域：",
                Location = new Point(20, 150),
                AutoSize = true
            };
            this.Controls.Add(_lblRange);

            _txtRange = new TextBox
            {
                Location = new Point(130, 146),
                Size = new Size(250, 30),
                ReadOnly = true,
                BackColor = Color.White
            };
            this.Controls.Add(_txtRange);

            _btnPickRange = new Button
            {
                Text = "选取区域",
                Location = new Point(390, 143),
                Size = new Size(100, 36)
            };
            _btnPickRange.Click += (s, e) => PickRange();
            this.Controls.Add(_btnPickRange);

            GroupBox grpMode = new GroupBox
            {
                Text = "转换方式",
                Location = new Point(20, 190),
                Size = new Size(480, 110)
            };
            this.Controls.Add(grpMode);

            _chkTextToNumber = new CheckBox
            {
                Text = "将文本型的数值转换成数值型的数字（文本型 → 数值型）",
                Location = new Point(20, 32),
                AutoSize = true,
                Checked = true
            };
            grpMode.Controls.Add(_chkTextToNumber);

            _chkNumberToText = new CheckBox
            {
                Text = "将数值型的数字转换成文本型的数值（数值型 → 文本型）",
                Location = new Point(20, 68),
                AutoSize = true
            };
            grpMode.Controls.Add(_chkNumberToText);

            Label lblHint = new Label
            {
                Text = "指定区域：可选取连续或不连续区域（多行多列），对区域内所有的单元格生效。\n" +
                       "工作表/工作簿模式：自动扫描所有已使用的单元格，将文本型数字转为数值型。\n" +
                       "如果同时勾选两项，则文本型转数值型优先处理。",
                Location = new Point(20, 310),
                Size = new Size(480, 55),
                Font = new Font("Microsoft YaHei UI", 9F),
                ForeColor = Color.Gray,
                TextAlign = ContentAlignment.TopLeft
            };
            this.Controls.Add(lblHint);

            _btnStart = new Button
            {
                Text = "开始转换",
                Location = new Point(130, 380),
                Size = new Size(120, 40),
                BackColor = Color.FromArgb(30, 130, 76),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _btnStart.FlatAppearance.BorderSize = 0;
            _btnStart.Click += (s, e) => ExecuteConvert();
            this.Controls.Add(_btnStart);

            _btnExit = new Button
            {
                Text = "退出",
                Location = new Point(270, 380),
                Size = new Size(120, 40)
            };
            _btnExit.Click += (s, e) => Close();
            this.Controls.Add(_btnExit);

            var linkLabel = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new Point(14, 430),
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
                        FileName = "https://media.example/demo-video",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://media.example/demo-video", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            this.Controls.Add(linkLabel);

            try
            {
                Excel.Range selRange = _excelApp.Selection as Excel.Range;
                if (selRange != null)
                {
                    _txtRange.Text = selRange.Address[false, false, Excel.XlReferenceStyle.xlA1];
                }
            }
            catch
            {
            }

            OnScopeChanged(this, EventArgs.Empty);
            ScreenHelper.Adapt(this);
        }

        /// <summary>
        /// Runs for both the newly checked and the unchecked radio button on each change, which is
        /// harmless because it reads only _rbRange's current state.
        /// </summary>
        private void OnScopeChanged(object sender, EventArgs e)
        {
            bool isRange = _rbRange.Checked;
            _lblRange.Enabled = isRange;
            _txtRange.Enabled = isRange;
            _btnPickRange.Enabled = isRange;
            if (isRange)
            {
                _txtRange.BackColor = Color.White;
            }
            else
            {
                _txtRange.BackColor = SystemColors.Control;
            }
        }

        /// <summary>
        /// Reads the selection at click time and writes its address in A1 style without dollar
        /// signs, e.g. B2:D10. A selection that is not a range leaves the text unchanged, and
        /// errors are swallowed.
        /// </summary>
        private void PickRange()
        {
            try
            {
                Excel.Range selRange = _excelApp.Selection as Excel.Range;
                if (selRange != null)
                {
                    _txtRange.Text = selRange.Address[false, false, Excel.XlReferenceStyle.xlA1];
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Mode, workbook and sheet are checked before any application setting changes, so the
        /// early returns there need nothing restored.
        /// </summary>
        private void ExecuteConvert()
        {
            try
            {
                if (!_chkTextToNumber.Checked && !_chkNumberToText.Checked)
                {
                    ShowMessageBox("请至少选择一种转换方式。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                Excel.Workbook wb = _excelApp.ActiveWorkbook as Excel.Workbook;
                if (wb == null)
                {
                    ShowMessageBox("没有活动的工作簿。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                Excel.Worksheet ws = _excelApp.ActiveSheet as Excel.Worksheet;
                if (ws == null)
                {
                    ShowMessageBox("没有活动的工作表。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                bool isTextToNumber = _chkTextToNumber.Checked;
                bool isNumberToText = _chkNumberToText.Checked;

                // Saved so the finally block can put both settings back; every exit after this
                // point passes through that finally, including the early returns in range mode.
                bool orgScreen = _excelApp.ScreenUpdating;
                _excelApp.ScreenUpdating = false;
                Excel.XlCalculation orgCalc = _excelApp.Calculation;
                _excelApp.Calculation = Excel.XlCalculation.xlCalculationManual;

                int totalCells = 0;
                int convertedCount = 0;
                int sheetCount = 0;

                try
                {
                    if (_rbWorksheet.Checked)
                    {
                        ConvertSheet(ws, isTextToNumber, isNumberToText, ref totalCells, ref convertedCount);
                        sheetCount = 1;
                    }
                    else if (_rbWorkbook.Checked)
                    {
                        foreach (Excel.Worksheet sheet in wb.Worksheets)
                        {
                            ConvertSheet(sheet, isTextToNumber, isNumberToText, ref totalCells, ref convertedCount);
                            sheetCount++;
                        }
                    }
                    else
                    {
                        // Range mode validates its address only here, after the settings are
                        // suspended; its returns still restore them through the finally block.
                        if (string.IsNullOrWhiteSpace(_txtRange.Text))
                        {
                            ShowMessageBox("请先选取单元格区域。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }

                        Excel.Range targetRange;
                        try
                        {
                            // The address is resolved against the active sheet, not necessarily
                            // the sheet it was picked from. An address that cannot be parsed
                            // throws and is reported as invalid.
                            targetRange = ws.Range[_txtRange.Text];
                        }
                        catch
                        {
                            ShowMessageBox("指定的单元格区域无效。", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }

                        if (targetRange == null)
                        {
                            ShowMessageBox("指定的单元格区域无效。", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }

                        // Walks each area of a possibly non-contiguous address and counts areas in
                        // sheetCount. Only cells whose Value is non-null are counted and passed to
                        // ConvertCell.
                        foreach (Excel.Range area in targetRange.Areas)
                        {
                            sheetCount++;
                            foreach (Excel.Range cell in area.Cells)
                            {
                                object val = cell.Value;
                                if (val != null)
                                {
                                    totalCells++;
                                    if (ConvertCell(cell, val, isTextToNumber, isNumberToText))
                                    {
                                        convertedCount++;
                                    }
                                }
                            }
                        }
                    }
                }
                finally
                {
                    _excelApp.ScreenUpdating = orgScreen;
                    _excelApp.Calculation = orgCalc;
                }

                // When both boxes are ticked, the mode text names only text-to-number.
                string modeText = isTextToNumber ? "文本型 → 数值型" : "数值型 → 文本型";
                string scopeText = _rbWorksheet.Checked ? "当前工作表" : (_rbWorkbook.Checked ? "当前工作簿" : "指定区域");
                // The reported sheet count is sheetCount for workbook scope and 1 otherwise, so
                // range mode's area count is not shown.
                ShowMessageBox(
                    string.Format("转换完成！\n\n范围：{0}\n转换模式：{1}\n工作表数：{2} 个\n有数据的单元格：{3} 个\n成功转换：{4} 个",
                        scopeText, modeText,
                        _rbWorkbook.Checked ? sheetCount : 1,
                        totalCells,
                        convertedCount),
                    "转换完成", MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Closing is queued with BeginInvoke, so it runs after the click handler returns
                // rather than disposing the form inside its own button event.
                this.BeginInvoke((Action)(() => Close()));
            }
            catch (Exception ex)
            {
                ShowMessageBox("转换失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reads the used range as one Value2 array so it can test values without a COM call per
        /// cell, and fetches a cell object only when writing. Any exception outside the per-cell
        /// writes is swallowed, so a failing sheet adds nothing further to the counts.
        /// </summary>
        private void ConvertSheet(Excel.Worksheet sheet, bool textToNumber, bool numberToText,
            ref int totalCells, ref int convertedCount)
        {
            try
            {
                Excel.Range usedRange = sheet.UsedRange;
                if (usedRange == null) return;

                object[,] values = null;
                try
                {
                    values = usedRange.Value2 as object[,];
                }
                catch
                {
                }

                // A single-cell used range yields a scalar rather than an array, so that case
                // falls back to ConvertCell on the whole range.
                if (values == null)
                {
                    object val = usedRange.Value;
                    if (val != null)
                    {
                        totalCells++;
                        if (ConvertCell(usedRange, val, textToNumber, numberToText))
                        {
                            convertedCount++;
                        }
                    }
                    return;
                }

                int rows = values.GetLength(0);
                int cols = values.GetLength(1);
                // The array from Value2 is 1-based, so r and c index both the array and
                // usedRange.Cells directly.
                for (int r = 1; r <= rows; r++)
                {
                    for (int c = 1; c <= cols; c++)
                    {
                        object val = values[r, c];
                        if (val == null) continue;
                        totalCells++;

                        if (textToNumber)
                        {
                            // Only string values are candidates here. double.TryParse uses the
                            // current culture, so "1,234.5" parses to 1234.5 under a culture with
                            // '.' decimals and ',' grouping.
                            string strVal = val as string;
                            if (strVal != null)
                            {
                                double dVal;
                                if (double.TryParse(strVal, out dVal))
                                {
                                    try
                                    {
                                        Excel.Range cell = usedRange.Cells[r, c] as Excel.Range;
                                        if (cell != null)
                                        {
                                            cell.NumberFormat = "General";
                                            cell.Value2 = dVal;
                                            cell.HorizontalAlignment = Excel.XlHAlign.xlHAlignRight;
                                            convertedCount++;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                    // After a successful parse the cell skips the number-to-text
                                    // branch, even if the write failed, so no cell is converted
                                    // both ways in one pass.
                                    continue;
                                }
                            }
                        }
                        if (numberToText)
                        {
                            // Only these numeric CLR types qualify; strings, booleans and other
                            // values are left alone.
                            if (val is double || val is int || val is long || val is float || val is decimal)
                            {
                                try
                                {
                                    Excel.Range cell = usedRange.Cells[r, c] as Excel.Range;
                                    if (cell != null)
                                    {
                                        string numStr;
                                        if (val is double)
                                        {
                                            double dv = (double)val;
                                            // Whole doubles below 1e15 are written without a
                                            // fraction, e.g. 42.0 becomes "42". Fractions and
                                            // larger values use the round-trip format, so no
                                            // digits are lost; e.g. 3.25 becomes "3.25" under a
                                            // culture that uses '.'.
                                            if (dv == Math.Truncate(dv) && dv < 1e15)
                                            {
                                                numStr = Math.Truncate(dv).ToString();
                                            }
                                            else
                                            {
                                                numStr = dv.ToString("R");
                                            }
                                        }
                                        else
                                        {
                                            numStr = val.ToString();
                                        }
                                        // The text format is set before writing so Excel keeps the
                                        // string as text instead of reading it back as a number.
                                        cell.NumberFormat = "@";
                                        cell.Value2 = numStr;
                                        cell.HorizontalAlignment = Excel.XlHAlign.xlHAlignLeft;
                                        convertedCount++;
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Converts one cell in place and reports whether it wrote anything. Unlike ConvertSheet,
        /// it lets exceptions propagate, so in range mode an error aborts the run and
        /// ExecuteConvert shows it.
        /// </summary>
        private bool ConvertCell(Excel.Range cell, object val, bool textToNumber, bool numberToText)
        {
            if (textToNumber)
            {
                string strVal = val as string;
                if (strVal != null)
                {
                    double dVal;
                    if (double.TryParse(strVal, out dVal))
                    {
                        cell.NumberFormat = "General";
                        cell.Value2 = dVal;
                        cell.HorizontalAlignment = Excel.XlHAlign.xlHAlignRight;
                        return true;
                    }
                }
            }
            else if (numberToText)
            {
                // Reached only when text-to-number is off, so with both options ticked, numeric
                // cells stay numbers here.
                if (val is double || val is int || val is long || val is float || val is decimal)
                {
                    string numStr;
                    if (val is double)
                    {
                        double dv = (double)val;
                        if (dv == Math.Truncate(dv) && dv < 1e15)
                        {
                            numStr = Math.Truncate(dv).ToString();
                        }
                        else
                        {
                            numStr = dv.ToString("R");
                        }
                    }
                    else
                    {
                        numStr = val.ToString();
                    }
                    cell.NumberFormat = "@";
                    cell.Value2 = numStr;
                    cell.HorizontalAlignment = Excel.XlHAlign.xlHAlignLeft;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Drops TopMost while the message box is open so this always-on-top dialog does not keep
        /// the box behind it, then restores it.
        /// </summary>
        private DialogResult ShowMessageBox(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            TopMost = false;
            DialogResult result = MessageBox.Show(text, caption, buttons, icon);
            TopMost = true;
            return result;
        }
    }
}
