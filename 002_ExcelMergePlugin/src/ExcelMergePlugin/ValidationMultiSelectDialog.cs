/*
 * A modal dialog for writing several data-validation choices into Excel cells at once. It stores
 * the address of the current Excel selection and reads the validation formula of that range. The
 * formula becomes a list of option strings, taken either from the cells it references or from a
 * comma-separated literal. The options are shown as checkboxes. On execute, the checked texts are
 * joined with the chosen separator, and that single string is written into every cell of the
 * stored range. The address, the option list and the checkbox list are shared state: an address
 * must be stored before options load, and options must load before execute has anything to write.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 数据验证一次多选对话框 - 弹出窗口模式
    /// </summary>
    public class ValidationMultiSelectDialog : Form
    {
        /// <summary>
        /// Host application object; the Selection and ActiveSheet properties are read through it.
        /// </summary>
        private readonly Microsoft.Office.Interop.Excel.Application _excelApp;
        /// <summary>
        /// Relative A1 address with no sheet name, for example "B2:B10". Loading and filling both
        /// resolve it against whichever sheet is active at that moment.
        /// </summary>
        private string _targetRangeAddress;

        private Label _lblRange;
        private Button _btnPickRange;
        private ComboBox _cboSeparator;
        private Label _lblSeparator;
        private Panel _pnlOptions;
        private Button _btnSelectAll;
        private Button _btnDeselectAll;
        private Button _btnLoadOptions;
        private Button _btnExecute;
        private Button _btnCancel;
        private Label _lblStatus;

        /// <summary>
        /// Replaced wholesale on every load; RenderOptionCheckboxes builds one checkbox per entry
        /// in this order.
        /// </summary>
        private List<string> _validationOptions = new List<string>();
        /// <summary>
        /// Parallel to the option list. Each checkbox's Text is the exact value later written to
        /// the cells.
        /// </summary>
        private List<CheckBox> _optionCheckBoxes = new List<CheckBox>();

        public ValidationMultiSelectDialog(Microsoft.Office.Interop.Excel.Application excelApp)
        {
            _excelApp = excelApp;
            InitializeComponent();
            // The selection is captured as soon as the dialog opens, but options are not loaded
            // until the user asks for them.
            LoadCurrentSelection();
        }

        /// <summary>
        /// Lays out the controls top to bottom, advancing a running y offset by each block's height
        /// plus a gap. Enter triggers the fill button and Escape triggers cancel through
        /// AcceptButton and CancelButton. The form stays TopMost so it is not hidden behind the
        /// Excel window.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "数据验证一次多选";
            this.ClientSize = new System.Drawing.Size(520, 580);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Font = new System.Drawing.Font("Microsoft YaHei UI", 9f);
            this.TopMost = true;

            int y = 15;

            var grpRange = new GroupBox
            {
                Text = "选择单元格区域",
                Location = new System.Drawing.Point(18, y),
                Size = new System.Drawing.Size(484, 75)
            };
            _lblRange = new Label
            {
                Text = "未选择",
                Location = new System.Drawing.Point(15, 28),
                Size = new System.Drawing.Size(380, 28),
                ForeColor = System.Drawing.Color.Gray,
                BackColor = System.Drawing.Color.WhiteSmoke,
                BorderStyle = BorderStyle.FixedSingle,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            _btnPickRange = new Button
            {
                Text = "获取选区",
                Location = new System.Drawing.Point(400, 26),
                Size = new System.Drawing.Size(68, 32),
                FlatStyle = FlatStyle.Flat
            };
            _btnPickRange.Click += OnPickRange;
            grpRange.Controls.Add(_lblRange);
            grpRange.Controls.Add(_btnPickRange);
            this.Controls.Add(grpRange);
            y += 90;

            var grpSep = new GroupBox
            {
                Text = "多选值分隔符",
                Location = new System.Drawing.Point(18, y),
                Size = new System.Drawing.Size(484, 55)
            };
            _lblSeparator = new Label
            {
                Text = "选择多个值之间的分隔符：",
                Location = new System.Drawing.Point(15, 25),
                Size = new System.Drawing.Size(200, 24)
            };
            _cboSeparator = new ComboBox
            {
                Location = new System.Drawing.Point(230, 22),
                Size = new System.Drawing.Size(100, 28),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            _cboSeparator.Items.AddRange(new object[] { "逗号 (,)", "顿号 (、)", "分号 (;)", "竖线 (|)", "空格", "换行" });
            _cboSeparator.SelectedIndex = 0;
            grpSep.Controls.Add(_lblSeparator);
            grpSep.Controls.Add(_cboSeparator);
            this.Controls.Add(grpSep);
            y += 70;

            var lblOpt = new Label
            {
                Text = "数据验证选项（勾选需要填入的值）：",
                Location = new System.Drawing.Point(18, y),
                Size = new System.Drawing.Size(300, 24)
            };
            _btnLoadOptions = new Button
            {
                Text = "加载选项",
                Location = new System.Drawing.Point(380, y - 2),
                Size = new System.Drawing.Size(80, 28),
                FlatStyle = FlatStyle.Flat
            };
            _btnLoadOptions.Click += OnLoadOptions;
            this.Controls.Add(lblOpt);
            this.Controls.Add(_btnLoadOptions);
            y += 32;

            _pnlOptions = new Panel
            {
                Location = new System.Drawing.Point(18, y),
                Size = new System.Drawing.Size(484, 220),
                AutoScroll = true,
                BackColor = System.Drawing.Color.White
            };
            var lblEmpty = new Label
            {
                Text = "请先选择单元格区域并加载选项",
                Location = new System.Drawing.Point(10, 100),
                Size = new System.Drawing.Size(460, 24),
                ForeColor = System.Drawing.Color.Gray,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter
            };
            _pnlOptions.Controls.Add(lblEmpty);
            this.Controls.Add(_pnlOptions);
            y += 230;

            _btnSelectAll = new Button
            {
                Text = "全选",
                Location = new System.Drawing.Point(18, y),
                Size = new System.Drawing.Size(80, 28),
                FlatStyle = FlatStyle.Flat
            };
            _btnSelectAll.Click += (_, _) => SetAllCheckboxes(true);

            _btnDeselectAll = new Button
            {
                Text = "全不选",
                Location = new System.Drawing.Point(108, y),
                Size = new System.Drawing.Size(80, 28),
                FlatStyle = FlatStyle.Flat
            };
            _btnDeselectAll.Click += (_, _) => SetAllCheckboxes(false);
            this.Controls.Add(_btnSelectAll);
            this.Controls.Add(_btnDeselectAll);
            y += 40;

            _lblStatus = new Label
            {
                Text = "",
                Location = new System.Drawing.Point(18, y),
                Size = new System.Drawing.Size(484, 24),
                ForeColor = System.Drawing.Color.FromArgb(0, 120, 80)
            };
            this.Controls.Add(_lblStatus);
            y += 30;

            _btnExecute = new Button
            {
                Text = "填入单元格",
                Location = new System.Drawing.Point(220, y - 5),
                Size = new System.Drawing.Size(130, 38),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 11f, System.Drawing.FontStyle.Bold),
                BackColor = System.Drawing.Color.FromArgb(0, 120, 215),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _btnExecute.FlatAppearance.BorderSize = 0;
            _btnExecute.Click += OnExecute;

            _btnCancel = new Button
            {
                Text = "取  消",
                Location = new System.Drawing.Point(360, y - 5),
                Size = new System.Drawing.Size(100, 38),
                Font = new System.Drawing.Font("Microsoft YaHei UI", 10f),
                FlatStyle = FlatStyle.Flat
            };
            _btnCancel.Click += (_, _) => Close();

            this.Controls.Add(_btnExecute);
            this.Controls.Add(_btnCancel);
            this.AcceptButton = _btnExecute;
            this.CancelButton = _btnCancel;

            var lnkVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new System.Drawing.Point(14, 550),
                Font = new System.Drawing.Font("微软雅黑", 9f),
                LinkColor = System.Drawing.Color.FromArgb(0, 120, 215),
                ActiveLinkColor = System.Drawing.Color.FromArgb(0, 90, 170),
                VisitedLinkColor = System.Drawing.Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand
            };
            lnkVideo.LinkClicked += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "https://video.example/demo", UseShellExecute = true });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://video.example/demo", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            this.Controls.Add(lnkVideo);

            ScreenHelper.Adapt(this);
        }

        /// <summary>
        /// 加载当前选中的区域
        /// </summary>
        private void LoadCurrentSelection()
        {
            // Any interop error is swallowed, so the dialog still opens when the selection cannot
            // be read.
            try
            {
                // When something other than cells is selected, the cast yields null and the
                // previously stored address stays unchanged.
                var selection = _excelApp.Selection as Microsoft.Office.Interop.Excel.Range;
                if (selection != null)
                {
                    // The two false arguments drop the $ markers, so the stored address is
                    // relative.
                    _targetRangeAddress = selection.get_Address(false, false, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1);
                    _lblRange.Text = _targetRangeAddress;
                    _lblRange.ForeColor = System.Drawing.Color.Black;
                }
            }
            catch { }
        }

        /// <summary>
        /// Re-reads the Excel selection and loads its options in one click.
        /// </summary>
        private void OnPickRange(object sender, EventArgs e)
        {
            LoadCurrentSelection();
            // Loading is skipped when no address has ever been captured.
            if (!string.IsNullOrEmpty(_targetRangeAddress))
            {
                LoadValidationOptions();
            }
        }

        /// <summary>
        /// Loads options for the stored address without re-reading the current selection.
        /// </summary>
        private void OnLoadOptions(object sender, EventArgs e)
        {
            LoadValidationOptions();
        }

        /// <summary>
        /// 加载数据验证选项
        /// </summary>
        private void LoadValidationOptions()
        {
            // Any exception from the steps below is shown in the status label instead of escaping
            // the event handler.
            try
            {
                if (string.IsNullOrEmpty(_targetRangeAddress))
                {
                    _lblStatus.Text = "请先选择单元格区域";
                    _lblStatus.ForeColor = System.Drawing.Color.Red;
                    return;
                }

                var activeSheet = _excelApp.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                if (activeSheet == null)
                {
                    _lblStatus.Text = "无法获取当前工作表";
                    _lblStatus.ForeColor = System.Drawing.Color.Red;
                    return;
                }

                // The stored address is resolved on the active sheet, not necessarily the sheet it
                // was captured from.
                var range = activeSheet.Range[_targetRangeAddress];
                if (range == null)
                {
                    _lblStatus.Text = "无效的单元格区域";
                    _lblStatus.ForeColor = System.Drawing.Color.Red;
                    return;
                }

                // Only this assignment changes the option list; the checkboxes are rebuilt from it
                // below.
                _validationOptions = GetValidationOptions(range);

                if (_validationOptions.Count == 0)
                {
                    _lblStatus.Text = "所选区域没有下拉列表数据验证";
                    _lblStatus.ForeColor = System.Drawing.Color.Orange;
                    // The old checkboxes are removed first, so execute cannot write options left
                    // over from an earlier load.
                    ClearOptionCheckboxes();
                    AddEmptyHint("所选区域没有下拉列表数据验证");
                    return;
                }

                _lblStatus.Text = string.Format("已加载 {0} 个选项", _validationOptions.Count);
                _lblStatus.ForeColor = System.Drawing.Color.FromArgb(0, 120, 80);
                // Reached only when at least one option was found.
                RenderOptionCheckboxes();
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "加载失败：" + ex.Message;
                _lblStatus.ForeColor = System.Drawing.Color.Red;
            }
        }

        /// <summary>
        /// 获取数据验证选项
        /// </summary>
        private List<string> GetValidationOptions(Microsoft.Office.Interop.Excel.Range range)
        {
            // An empty list is returned when nothing can be read, and the caller treats that as
            // "no dropdown validation".
            var options = new List<string>();

            try
            {
                // Only the top-left cell's validation is inspected; the other cells of the range
                // are assumed to share it.
                var firstCell = range.Cells[1, 1] as Microsoft.Office.Interop.Excel.Range;
                if (firstCell == null)
                    return options;

                try
                {
                    var validation = firstCell.Validation;
                    if (validation != null)
                    {
                        // Reading Type on a cell without validation can throw. The inner catch
                        // then lets the range-level attempt below still run.
                        var validationType = (Microsoft.Office.Interop.Excel.XlDVType)validation.Type;
                        if (validationType == Microsoft.Office.Interop.Excel.XlDVType.xlValidateList ||
                            validationType == Microsoft.Office.Interop.Excel.XlDVType.xlValidateWholeNumber ||
                            validationType == Microsoft.Office.Interop.Excel.XlDVType.xlValidateDecimal ||
                            validationType == Microsoft.Office.Interop.Excel.XlDVType.xlValidateDate ||
                            validationType == Microsoft.Office.Interop.Excel.XlDVType.xlValidateTime ||
                            validationType == Microsoft.Office.Interop.Excel.XlDVType.xlValidateTextLength)
                        {
                            // Formula1 holds either "=reference" or a literal list, and
                            // ParseFormulaOptions handles both forms.
                            var formula1 = validation.Formula1;
                            if (!string.IsNullOrEmpty(formula1))
                            {
                                ParseFormulaOptions(formula1, range, options);
                            }
                        }
                    }
                }
                catch { }

                // Fallback: when the first cell gave nothing, the Validation of the whole range is
                // read instead.
                if (options.Count == 0)
                {
                    try
                    {
                        var rangeValidation = range;
                        if (rangeValidation != null)
                        {
                            // The null-conditional guards against a null Validation object before
                            // Formula1 is read.
                            var formula1 = rangeValidation.Validation?.Formula1;
                            if (!string.IsNullOrEmpty(formula1))
                            {
                                ParseFormulaOptions(formula1, range, options);
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }

            return options;
        }

        /// <summary>
        /// 解析公式选项
        /// </summary>
        private void ParseFormulaOptions(string formula, Microsoft.Office.Interop.Excel.Range range, List<string> options)
        {
            if (string.IsNullOrEmpty(formula))
                return;

            // A leading "=" marks a reference. For example, "=$A$1:$A$5" becomes "$A$1:$A$5" and
            // is resolved on the target range's own sheet.
            string f = formula.Trim();

            if (f.StartsWith("="))
            {
                string refStr = f.Substring(1).Trim();

                try
                {
                    var worksheet = range.Worksheet;
                    if (worksheet != null)
                    {
                        var refRange = worksheet.Range[refStr];
                        if (refRange != null)
                        {
                            int rows = refRange.Rows.Count;
                            int cols = refRange.Columns.Count;

                            // A single referenced cell contributes its trimmed value directly.
                            if (rows == 1 && cols == 1)
                            {
                                var value = refRange.get_Value();
                                if (value != null)
                                {
                                    string valStr = value.ToString().Trim();
                                    if (!string.IsNullOrEmpty(valStr))
                                    {
                                        options.Add(valStr);
                                    }
                                }
                            }
                            else
                            {
                                // Walks the referenced block row by row and skips blanks and
                                // repeats. For example, cells "Red", "Blue", "" and "Red" yield
                                // Red, Blue.
                                for (int r = 1; r <= rows; r++)
                                {
                                    for (int c = 1; c <= cols; c++)
                                    {
                                        var cell = refRange.Cells[r, c] as Microsoft.Office.Interop.Excel.Range;
                                        if (cell != null)
                                        {
                                            var value = cell.get_Value();
                                            if (value != null)
                                            {
                                                string valStr = value.ToString().Trim();
                                                if (!string.IsNullOrEmpty(valStr) && !options.Contains(valStr))
                                                {
                                                    options.Add(valStr);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // When the reference cannot be resolved, the whole text, including the "=", is
                    // split as an inline list.
                    ParseInlineOptions(f, options);
                }
            }
            else
            {
                ParseInlineOptions(f, options);
            }

            // Also covers a reference whose cells were all empty: the formula text is then split
            // inline instead.
            if (options.Count == 0)
            {
                ParseInlineOptions(f, options);
            }
        }

        /// <summary>
        /// 解析内联选项
        /// </summary>
        private void ParseInlineOptions(string formula, List<string> options)
        {
            if (string.IsNullOrEmpty(formula))
                return;

            // Splits on both the ASCII comma and the full-width comma. For example, "Yes,No，Maybe"
            // gives Yes, No, Maybe.
            var items = formula.Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var item in items)
            {
                // Trims whitespace, then double quotes, then single quotes. For example, " \"A\" "
                // becomes A.
                string trimmed = item.Trim().Trim('"').Trim('\'');
                if (!string.IsNullOrEmpty(trimmed) && !options.Contains(trimmed))
                {
                    options.Add(trimmed);
                }
            }
        }

        /// <summary>
        /// 渲染选项复选框
        /// </summary>
        private void RenderOptionCheckboxes()
        {
            // Also removes the initial placeholder label and any empty-state hint.
            _pnlOptions.Controls.Clear();
            _optionCheckBoxes.Clear();

            var lblTitle = new Label
            {
                Text = string.Format("共 {0} 个选项", _validationOptions.Count),
                Location = new System.Drawing.Point(10, 8),
                Size = new System.Drawing.Size(460, 20),
                ForeColor = System.Drawing.Color.Gray
            };
            _pnlOptions.Controls.Add(lblTitle);

            int y = 34;
            int index = 0;

            foreach (var opt in _validationOptions)
            {
                // Three checkboxes per row, 157 px apart horizontally and 28 px vertically, below
                // the title. For example, index 4 gives column 1 and row 1, placed at (167, 62).
                var col = index % 3;
                var row = index / 3;
                var x = 10 + col * 157;
                var rowY = y + row * 28;

                var chk = new CheckBox
                {
                    Text = opt,
                    Location = new System.Drawing.Point(x, rowY),
                    Size = new System.Drawing.Size(150, 24),
                    AutoSize = false,
                    CheckAlign = System.Drawing.ContentAlignment.MiddleLeft,
                    TextAlign = System.Drawing.ContentAlignment.MiddleLeft
                };

                // Added in option order, so the written output follows the option order, not the
                // order the boxes were checked.
                _optionCheckBoxes.Add(chk);
                _pnlOptions.Controls.Add(chk);
                index++;
            }
        }

        /// <summary>
        /// Removes both the checkboxes and the label list, so SetAllCheckboxes and OnExecute then
        /// see nothing.
        /// </summary>
        private void ClearOptionCheckboxes()
        {
            _pnlOptions.Controls.Clear();
            _optionCheckBoxes.Clear();
        }

        /// <summary>
        /// Re-creates the hint at the same position as the placeholder built in
        /// InitializeComponent.
        /// </summary>
        private void AddEmptyHint(string message)
        {
            var lblEmpty = new Label
            {
                Text = message,
                Location = new System.Drawing.Point(10, 100),
                Size = new System.Drawing.Size(460, 24),
                ForeColor = System.Drawing.Color.Gray,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter
            };
            _pnlOptions.Controls.Add(lblEmpty);
        }

        /// <summary>
        /// Has no effect before any options are loaded, because the list is then empty.
        /// </summary>
        private void SetAllCheckboxes(bool check)
        {
            foreach (var chk in _optionCheckBoxes)
            {
                chk.Checked = check;
            }
        }

        private string GetSelectedSeparator()
        {
            // The indexes follow the order of the combo box items, so reordering those items means
            // updating these cases. The default covers an index of -1.
            switch (_cboSeparator.SelectedIndex)
            {
                case 0: return ", ";
                case 1: return "、";
                case 2: return "; ";
                case 3: return " | ";
                case 4: return " ";
                case 5: return "\n";
                default: return ", ";
            }
        }

        /// <summary>
        /// 执行填入
        /// </summary>
        private void OnExecute(object sender, EventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(_targetRangeAddress))
                {
                    MessageBox.Show("请先选择单元格区域", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Reads the texts back from the checkboxes, which equal the loaded option strings.
                var selectedOptions = _optionCheckBoxes
                    .Where(chk => chk.Checked)
                    .Select(chk => chk.Text)
                    .ToList();

                if (selectedOptions.Count == 0)
                {
                    MessageBox.Show("请至少选择一个选项", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var separator = GetSelectedSeparator();
                // For example, checked A and C with separator index 1 give "A、C".
                var combinedValue = string.Join(separator, selectedOptions);

                // The target is looked up again here, so switching sheets after loading changes
                // which cells are written.
                var activeSheet = _excelApp.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                if (activeSheet == null) return;

                var range = activeSheet.Range[_targetRangeAddress];
                if (range == null) return;

                // Cells[i] indexes the range row by row. For example, B2:C3 has count 4, and
                // indexes 1 to 4 map to B2, C2, B3 and C3.
                int count = range.Cells.Count;
                int filled = 0;

                for (int i = 1; i <= count; i++)
                {
                    // A failure on one cell is ignored so the remaining cells are still filled.
                    // filled counts only the writes that succeeded.
                    try
                    {
                        var cell = range.Cells[i] as Microsoft.Office.Interop.Excel.Range;
                        if (cell != null)
                        {
                            // Type.Missing fills the optional data-type argument. The same joined
                            // string overwrites every cell's existing content.
                            cell.set_Value(Type.Missing, combinedValue);
                            filled++;
                        }
                    }
                    catch { }
                }

                // The status line and the message box below both report the number of options and
                // the number of cells actually written.
                _lblStatus.Text = string.Format("已将选中的 {0} 个选项填入 {1} 个单元格", selectedOptions.Count, filled);
                _lblStatus.ForeColor = System.Drawing.Color.FromArgb(0, 120, 80);

                MessageBox.Show(
                    "填入成功！\n\n" +
                    "选中值：" + string.Join(separator, selectedOptions) + "\n" +
                    string.Format("填入单元格数：{0}", filled),
                    "完成",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "填入失败：" + ex.Message;
                _lblStatus.ForeColor = System.Drawing.Color.Red;
                MessageBox.Show("填入失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    /// <summary>
    /// 数据验证一次多选功能入口
    /// </summary>
    public static class ValidationMultiSelectFeature
    {
        /// <summary>
        /// Blocks until the dialog closes. The using block disposes the form afterward.
        /// </summary>
        public static void ShowDialog(Microsoft.Office.Interop.Excel.Application excelApp)
        {
            using (var dialog = new ValidationMultiSelectDialog(excelApp))
            {
                dialog.ShowDialog();
            }
        }
    }
}
