/*
 * Lets the user take a worksheet range and rearrange its cells: a single column or row is folded
 * into a matrix of chosen size, or a matrix is unrolled into one column or one row, in row-first
 * or column-first order. The dialog reads the range text against the active sheet and copies the
 * cell values into a zero-based array. TransformData builds the rearranged array, which either
 * fills a capped grid preview or is written back to the workbook. Every mode and read-order choice
 * is taken from the radio buttons at the moment of the call, so preview and write always reflect
 * the current form state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// Modeless-friendly dialog: it disposes itself when closed, so a closed instance must not be
    /// reopened.
    /// </summary>
    public class RowColTransformDialog : Form
    {
        /// <summary>
        /// Host application; may be null, in which case picking and starting are disabled and Excel
        /// calls elsewhere fall into their catch blocks.
        /// </summary>
        private readonly Excel.Application _excelApp;

        private TextBox _txtSourceRange;
        private Button _btnPickRange;
        /// <summary>
        /// The four mode buttons share the group box, so exactly one is checked at a time.
        /// </summary>
        private RadioButton _rbColToMatrix;
        private RadioButton _rbMatrixToCol;
        private RadioButton _rbRowToMatrix;
        private RadioButton _rbMatrixToRow;
        /// <summary>
        /// These live in their own panel so they form an exclusive pair separate from the mode
        /// buttons.
        /// </summary>
        private RadioButton _rbRowThenCol;
        private RadioButton _rbColThenRow;
        /// <summary>
        /// Target matrix size, used only by the two to-matrix modes; both are at least 1.
        /// </summary>
        private NumericUpDown _nudRows;
        private NumericUpDown _nudCols;
        private Label _lblValidation;
        /// <summary>
        /// Only this button has a CheckedChanged handler, which suffices because checking either
        /// output option unchecks the other and fires it.
        /// </summary>
        private RadioButton _rbOutputNewSheet;
        private RadioButton _rbOutputCurrent;
        private TextBox _txtOutputCell;
        private Button _btnPickOutput;
        private DataGridView _dgvPreview;
        private Button _btnPreview;
        private Button _btnStart;
        private Button _btnCancel;

        public RowColTransformDialog(Excel.Application excelApp)
        {
            _excelApp = excelApp;

            InitializeComponent();
            // Release the form's controls once closed instead of waiting for the caller.
            this.FormClosed += (s, e) => this.Dispose();

            if (_excelApp == null)
            {
                _btnPickRange.Enabled = false;
                _btnStart.Enabled = false;
            }
        }

        /// <summary>
        /// Lays controls out top to bottom by advancing y past each group, then calls OnModeChanged
        /// last so enabled states and the validation label match the default mode once every
        /// control exists.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "行列互转";
            this.ClientSize = new Size(690, 645);
            this.TopMost = true;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Font = new System.Drawing.Font("Microsoft YaHei UI", 9F);

            int y = 12;
            int labelX = 15;
            int contentWidth = 660;

            // --- Source Range Group ---
            var grpSource = new GroupBox
            {
                Text = "数据源区域",
                Location = new Point(labelX, y),
                Size = new Size(contentWidth, 70)
            };
            this.Controls.Add(grpSource);

            _txtSourceRange = new TextBox
            {
                Location = new Point(15, 28),
                Size = new Size(525, 26)
            };
            _txtSourceRange.TextChanged += (s, e) => UpdateValidation();
            grpSource.Controls.Add(_txtSourceRange);

            _btnPickRange = new Button
            {
                Text = "选择区域",
                Location = new Point(555, 26),
                Size = new Size(90, 30)
            };
            _btnPickRange.Click += (s, e) => PickSourceRange();
            grpSource.Controls.Add(_btnPickRange);

            y += 80;

            // --- Transform Mode Group ---
            var grpMode = new GroupBox
            {
                Text = "转换方式",
                Location = new Point(labelX, y),
                Size = new Size(contentWidth, 165)
            };
            this.Controls.Add(grpMode);

            _rbColToMatrix = new RadioButton { Text = "列转矩阵", Location = new Point(15, 22), AutoSize = true, Checked = true };
            _rbColToMatrix.CheckedChanged += OnModeChanged;
            grpMode.Controls.Add(_rbColToMatrix);

            _rbMatrixToCol = new RadioButton { Text = "矩阵转列", Location = new Point(120, 22), AutoSize = true };
            _rbMatrixToCol.CheckedChanged += OnModeChanged;
            grpMode.Controls.Add(_rbMatrixToCol);

            _rbRowToMatrix = new RadioButton { Text = "行转矩阵", Location = new Point(230, 22), AutoSize = true };
            _rbRowToMatrix.CheckedChanged += OnModeChanged;
            grpMode.Controls.Add(_rbRowToMatrix);

            _rbMatrixToRow = new RadioButton { Text = "矩阵转行", Location = new Point(340, 22), AutoSize = true };
            _rbMatrixToRow.CheckedChanged += OnModeChanged;
            grpMode.Controls.Add(_rbMatrixToRow);

            // Read order
            var lblReadOrder = new Label { Text = "读取顺序：", Location = new Point(15, 52), AutoSize = true };
            grpMode.Controls.Add(lblReadOrder);

            var pnlReadOrder = new Panel { Location = new Point(90, 50), Size = new Size(430, 24) };
            grpMode.Controls.Add(pnlReadOrder);

            _rbRowThenCol = new RadioButton { Text = "先转行后转列", Location = new Point(0, 0), AutoSize = true, Enabled = false, Checked = true };
            pnlReadOrder.Controls.Add(_rbRowThenCol);

            _rbColThenRow = new RadioButton { Text = "先转列后转行", Location = new Point(120, 0), AutoSize = true, Enabled = false };
            pnlReadOrder.Controls.Add(_rbColThenRow);

            // Rows / Cols
            var lblRows = new Label { Text = "行数：", Location = new Point(15, 85), AutoSize = true };
            grpMode.Controls.Add(lblRows);

            _nudRows = new NumericUpDown { Location = new Point(55, 81), Size = new Size(70, 26), Minimum = 1, Maximum = 99999, Value = 5 };
            _nudRows.ValueChanged += (s, e) => UpdateValidation();
            grpMode.Controls.Add(_nudRows);

            var lblCols = new Label { Text = "列数：", Location = new Point(140, 85), AutoSize = true };
            grpMode.Controls.Add(lblCols);

            _nudCols = new NumericUpDown { Location = new Point(180, 81), Size = new Size(70, 26), Minimum = 1, Maximum = 99999, Value = 1 };
            _nudCols.ValueChanged += (s, e) => UpdateValidation();
            grpMode.Controls.Add(_nudCols);

            _lblValidation = new Label
            {
                Location = new Point(15, 115),
                Size = new Size(contentWidth - 30, 40),
                ForeColor = Color.Red,
                Font = new System.Drawing.Font("Microsoft YaHei UI", 8F)
            };
            grpMode.Controls.Add(_lblValidation);

            y += 175;

            // --- Output Position Group ---
            var grpOutput = new GroupBox
            {
                Text = "输出设置",
                Location = new Point(labelX, y),
                Size = new Size(contentWidth, 70)
            };
            this.Controls.Add(grpOutput);

            _rbOutputNewSheet = new RadioButton { Text = "输出到新工作表", Location = new Point(15, 28), AutoSize = true, Checked = true };
            _rbOutputNewSheet.CheckedChanged += (s, e) =>
            {
                _txtOutputCell.Enabled = !_rbOutputNewSheet.Checked;
                _btnPickOutput.Enabled = !_rbOutputNewSheet.Checked;
            };
            grpOutput.Controls.Add(_rbOutputNewSheet);

            _rbOutputCurrent = new RadioButton { Text = "输出到当前工作表指定位置：", Location = new Point(160, 28), AutoSize = true };
            grpOutput.Controls.Add(_rbOutputCurrent);

            _txtOutputCell = new TextBox
            {
                Location = new Point(370, 26),
                Size = new Size(185, 26),
                Enabled = false,
                Text = "A1"
            };
            grpOutput.Controls.Add(_txtOutputCell);

            _btnPickOutput = new Button
            {
                Text = "选择",
                Location = new Point(565, 26),
                Size = new Size(85, 30),
                Enabled = false
            };
            _btnPickOutput.Click += (s, e) => PickOutputCell();
            grpOutput.Controls.Add(_btnPickOutput);

            y += 80;

            // --- Preview Button ---
            _btnPreview = new Button
            {
                Text = "预览转换效果",
                Location = new Point(labelX, y),
                Size = new Size(120, 30),
                BackColor = Color.FromArgb(70, 130, 180),
                ForeColor = Color.White
            };
            _btnPreview.Click += (s, e) => DoPreview();
            this.Controls.Add(_btnPreview);

            y += 38;

            // --- Preview Area ---
            _dgvPreview = new DataGridView
            {
                Location = new Point(labelX, y),
                Size = new Size(contentWidth, 160),
                ColumnHeadersVisible = false,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                ReadOnly = true,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells,
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9F),
                RowHeadersWidth = 4
            };
            this.Controls.Add(_dgvPreview);

            y += 170;

            // --- Buttons ---
            int btnW = 100;
            int btnGap = 10;
            int totalW = btnW * 2 + btnGap;
            int startX = (this.ClientSize.Width - totalW) / 2;

            _btnStart = new Button
            {
                Text = "开始转换",
                Location = new Point(startX, y),
                Size = new Size(btnW, 36),
                BackColor = Color.FromArgb(0, 122, 204),
                ForeColor = Color.White,
                Font = new System.Drawing.Font("Microsoft YaHei UI", 10F, FontStyle.Bold)
            };
            _btnStart.Click += (s, e) => DoTransform();
            this.Controls.Add(_btnStart);

            _btnCancel = new Button
            {
                Text = "退出",
                Location = new Point(startX + btnW + btnGap, y),
                Size = new Size(btnW, 36)
            };
            _btnCancel.Click += (s, e) => this.Close();
            this.Controls.Add(_btnCancel);

            var linkVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new Point(14, 601),
                Font = new System.Drawing.Font("微软雅黑", 9f),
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
                    MessageBox.Show("无法打开浏览器，请手动访问：https://video.example/demo", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            this.Controls.Add(linkVideo);

            ScreenHelper.Adapt(this);
            OnModeChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// Enables the size inputs only for the to-matrix modes and refreshes the validation text.
        /// needOrder is true whenever any mode is checked, so the read-order pair is enabled for
        /// all four modes.
        /// </summary>
        private void OnModeChanged(object sender, EventArgs e)
        {
            bool toMatrix = _rbColToMatrix.Checked || _rbRowToMatrix.Checked;
            bool needOrder = _rbColToMatrix.Checked || _rbRowToMatrix.Checked
                || _rbMatrixToCol.Checked || _rbMatrixToRow.Checked;

            _nudRows.Enabled = toMatrix;
            _nudCols.Enabled = toMatrix;
            _rbRowThenCol.Enabled = needOrder;
            _rbColThenRow.Enabled = needOrder;

            UpdateValidation();
        }

        /// <summary>
        /// Copies the current Excel selection's address, relative and in A1 style, into the source
        /// box; setting the text triggers UpdateValidation. Non-range selections are ignored and
        /// Excel errors are swallowed.
        /// </summary>
        private void PickSourceRange()
        {
            try
            {
                var sel = _excelApp.Selection as Excel.Range;
                if (sel != null)
                {
                    _txtSourceRange.Text = sel.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                }
            }
            catch { }
        }

        /// <summary>
        /// Same as PickSourceRange but fills the output start cell.
        /// </summary>
        private void PickOutputCell()
        {
            try
            {
                var sel = _excelApp.Selection as Excel.Range;
                if (sel != null)
                {
                    _txtOutputCell.Text = sel.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                }
            }
            catch { }
        }

        /// <summary>
        /// Live feedback only: it never blocks an action, and any failure to resolve the range
        /// simply leaves the label empty.
        /// </summary>
        private void UpdateValidation()
        {
            _lblValidation.Text = "";
            if (string.IsNullOrWhiteSpace(_txtSourceRange.Text))
                return;

            try
            {
                var sheet = _excelApp.ActiveSheet as Excel.Worksheet;
                if (sheet == null) return;
                var range = sheet.get_Range(_txtSourceRange.Text) as Excel.Range;
                if (range == null) return;

                int count = range.Cells.Count;
                int rows = (int)_nudRows.Value;
                int cols = (int)_nudCols.Value;

                // For to-matrix modes the matrix must hold every source cell; e.g. 5 rows × 1
                // column = 5 against a 6-cell source shows the red shortage message.
                if (_rbColToMatrix.Checked || _rbRowToMatrix.Checked)
                {
                    if (rows * cols < count)
                    {
                        _lblValidation.ForeColor = Color.Red;
                        _lblValidation.Text = $"行数({rows}) × 列数({cols}) = {rows * cols}，" +
                                              $"小于源数据单元格数({count})，空间不足";
                    }
                    else
                    {
                        _lblValidation.Text = $"匹配：{rows} 行 × {cols} 列 = {rows * cols}，可容纳 {count} 个单元格";
                        _lblValidation.ForeColor = Color.Green;
                    }
                }
                else
                {
                    // Unrolling needs no size input, so only the source dimensions are reported.
                    _lblValidation.Text = $"源区域共 {range.Rows.Count} 行 × {range.Columns.Count} 列 = {count} 个单元格";
                    _lblValidation.ForeColor = Color.Gray;
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs the same read and transform as DoTransform but only displays the result; each step
        /// shows its own message and returns null on failure.
        /// </summary>
        private void DoPreview()
        {
            try
            {
                int srcRows, srcCols;
                var source = ReadSourceData(out srcRows, out srcCols);
                if (source == null) return;

                var result = TransformData(source, srcRows, srcCols);
                if (result == null) return;

                ShowPreview(result);
            }
            catch (Exception ex)
            {
                MessageBox.Show("预览失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Returns a zero-based copy of the source values with nulls turned into empty strings, and
        /// sets rows and cols to the copy's dimensions; returns null after telling the user when
        /// the text is blank, unresolvable or unreadable.
        /// </summary>
        private object[,] ReadSourceData(out int rows, out int cols)
        {
            rows = 0; cols = 0;
            if (string.IsNullOrWhiteSpace(_txtSourceRange.Text))
            {
                MessageBox.Show("请先选择数据源区域。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return null;
            }

            try
            {
                var sheet = _excelApp.ActiveSheet as Excel.Worksheet;
                var range = sheet?.get_Range(_txtSourceRange.Text) as Excel.Range;
                if (range == null)
                {
                    MessageBox.Show("无法解析数据源区域。", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return null;
                }

                rows = range.Rows.Count;
                cols = range.Columns.Count;

                object[,] values;
                // A single cell's Value2 is a scalar, not an array, so it is wrapped by hand.
                if (rows == 1 && cols == 1)
                {
                    values = new object[1, 1];
                    values[0, 0] = (range.Value2 as object) ?? "";
                }
                else
                {
                    var raw = range.Value2 as object[,];
                    // When Value2 is not a 2-D array, a blank grid of the counted size stands in
                    // for it.
                    if (raw == null)
                    {
                        values = new object[rows, cols];
                        for (int r = 0; r < rows; r++)
                            for (int c = 0; c < cols; c++)
                                values[r, c] = "";
                    }
                    else
                    {
                        // Excel arrays are usually 1-based; subtracting the lower bounds rebases
                        // to zero, and the out sizes are taken from the array itself so later
                        // indexing matches it.
                        int actualRows = raw.GetLength(0);
                        int actualCols = raw.GetLength(1);
                        values = new object[actualRows, actualCols];
                        for (int r = raw.GetLowerBound(0); r <= raw.GetUpperBound(0); r++)
                            for (int c = raw.GetLowerBound(1); c <= raw.GetUpperBound(1); c++)
                                values[r - raw.GetLowerBound(0), c - raw.GetLowerBound(1)] = raw[r, c] ?? "";
                        rows = actualRows;
                        cols = actualCols;
                    }
                }

                return values;
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取数据失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        /// <summary>
        /// Each branch first flattens the source into one sequence, then lays it out. A 6×1 column
        /// folded into 2 rows × 3 columns gives rows (v1 v2 v3)(v4 v5 v6) for row-first, or columns
        /// (v1 v2)(v3 v4)(v5 v6) for column-first. Returns null when no mode is checked or the
        /// matrix is too small.
        /// </summary>
        private object[,] TransformData(object[,] source, int srcRows, int srcCols)
        {
            try
            {
                int totalCells = srcRows * srcCols;

                if (_rbColToMatrix.Checked)
                {
                    int outRows = (int)_nudRows.Value;
                    int outCols = (int)_nudCols.Value;
                    int outTotal = outRows * outCols;

                    if (outTotal < totalCells)
                    {
                        MessageBox.Show(
                            $"行数({outRows}) × 列数({outCols}) = {outTotal}，" +
                            $"小于源数据单元格数({totalCells})，空间不足。",
                            "参数错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return null;
                    }

                    // Column-to-matrix flattens column by column, so a multi-column source is read
                    // down each column in turn.
                    var linear = new object[totalCells];
                    int idx = 0;
                    for (int c = 0; c < srcCols; c++)
                        for (int r = 0; r < srcRows; r++)
                            linear[idx++] = source[r, c] ?? "";

                    // Pre-filling with empty strings leaves unused trailing cells blank when the
                    // matrix is larger than the source, e.g. 5 values in 2×3 leave the last cell
                    // empty.
                    var result = new object[outRows, outCols];
                    for (int r = 0; r < outRows; r++)
                        for (int c = 0; c < outCols; c++)
                            result[r, c] = "";
                    if (_rbColThenRow.Checked)
                    {
                        idx = 0;
                        // The idx bound stops placement once every source value is used.
                        for (int c = 0; c < outCols && idx < totalCells; c++)
                            for (int r = 0; r < outRows && idx < totalCells; r++)
                                result[r, c] = linear[idx++];
                    }
                    else
                    {
                        idx = 0;
                        for (int r = 0; r < outRows && idx < totalCells; r++)
                            for (int c = 0; c < outCols && idx < totalCells; c++)
                                result[r, c] = linear[idx++];
                    }
                    return result;
                }
                else if (_rbRowToMatrix.Checked)
                {
                    int outRows = (int)_nudRows.Value;
                    int outCols = (int)_nudCols.Value;
                    int outTotal = outRows * outCols;

                    if (outTotal < totalCells)
                    {
                        MessageBox.Show(
                            $"行数({outRows}) × 列数({outCols}) = {outTotal}，" +
                            $"小于源数据单元格数({totalCells})，空间不足。",
                            "参数错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return null;
                    }

                    // Row-to-matrix flattens row by row; the layout step below is the same as the
                    // column branch.
                    var linear = new object[totalCells];
                    int idx = 0;
                    for (int r = 0; r < srcRows; r++)
                        for (int c = 0; c < srcCols; c++)
                            linear[idx++] = source[r, c] ?? "";

                    var result = new object[outRows, outCols];
                    for (int r = 0; r < outRows; r++)
                        for (int c = 0; c < outCols; c++)
                            result[r, c] = "";
                    if (_rbColThenRow.Checked)
                    {
                        idx = 0;
                        for (int c = 0; c < outCols && idx < totalCells; c++)
                            for (int r = 0; r < outRows && idx < totalCells; r++)
                                result[r, c] = linear[idx++];
                    }
                    else
                    {
                        idx = 0;
                        for (int r = 0; r < outRows && idx < totalCells; r++)
                            for (int c = 0; c < outCols && idx < totalCells; c++)
                                result[r, c] = linear[idx++];
                    }
                    return result;
                }
                else if (_rbMatrixToCol.Checked)
                {
                    // Unrolling a 2×3 matrix [a b c; d e f] gives a b c d e f row-first, or a d b
                    // e c f column-first.
                    var result = new object[totalCells, 1];
                    int idx = 0;
                    if (_rbColThenRow.Checked)
                    {
                        for (int c = 0; c < srcCols; c++)
                            for (int r = 0; r < srcRows; r++)
                                result[idx++, 0] = source[r, c] ?? "";
                    }
                    else
                    {
                        for (int r = 0; r < srcRows; r++)
                            for (int c = 0; c < srcCols; c++)
                                result[idx++, 0] = source[r, c] ?? "";
                    }
                    return result;
                }
                else if (_rbMatrixToRow.Checked)
                {
                    // Same ordering as matrix-to-column, but laid out across a single row.
                    var result = new object[1, totalCells];
                    int idx = 0;
                    if (_rbColThenRow.Checked)
                    {
                        for (int c = 0; c < srcCols; c++)
                            for (int r = 0; r < srcRows; r++)
                                result[0, idx++] = source[r, c] ?? "";
                    }
                    else
                    {
                        for (int r = 0; r < srcRows; r++)
                            for (int c = 0; c < srcCols; c++)
                                result[0, idx++] = source[r, c] ?? "";
                    }
                    return result;
                }
                return null;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"数据转换失败: {ex.Message}\n\n" +
                    $"源数据: {srcRows}行×{srcCols}列\n" +
                    $"数组维度: {source.GetLength(0)}×{source.GetLength(1)}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        /// <summary>
        /// Shows at most 50 rows and 30 columns. Columns must be added before rows because Rows.Add
        /// expects one value per existing column.
        /// </summary>
        private void ShowPreview(object[,] data)
        {
            _dgvPreview.Rows.Clear();
            _dgvPreview.Columns.Clear();

            int rows = data.GetLength(0);
            int cols = data.GetLength(1);
            int displayRows = Math.Min(rows, 50);
            int displayCols = Math.Min(cols, 30);

            for (int c = 0; c < displayCols; c++)
                _dgvPreview.Columns.Add($"C{c}", "");

            for (int r = 0; r < displayRows; r++)
            {
                var values = new object[displayCols];
                for (int c = 0; c < displayCols; c++)
                    values[c] = data[r, c]?.ToString() ?? "";
                _dgvPreview.Rows.Add(values);
            }
        }

        /// <summary>
        /// Re-reads the source instead of reusing a preview, so edits made after previewing are
        /// picked up; the dialog closes only after the write returns.
        /// </summary>
        private void DoTransform()
        {
            int srcRows, srcCols;
            var source = ReadSourceData(out srcRows, out srcCols);
            if (source == null) return;

            int totalCells = srcRows * srcCols;
            // Above one million cells the user must confirm before the transform starts.
            if (totalCells > 1000000)
            {
                if (MessageBox.Show($"数据量较大（{totalCells} 个单元格），转换可能需要一些时间，是否继续？",
                    "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            }

            var result = TransformData(source, srcRows, srcCols);
            if (result == null) return;

            WriteResult(result, totalCells);
            MessageBox.Show($"转换完成！共处理 {totalCells} 个单元格。", "完成",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            this.Close();
        }

        /// <summary>
        /// Writes the array in one Value2 assignment to a range sized exactly rows × cols, then
        /// activates the target sheet and selects the written cells.
        /// </summary>
        private void WriteResult(object[,] data, int totalCells)
        {
            int rows = data.GetLength(0);
            int cols = data.GetLength(1);

            bool prevScreenUpdating = _excelApp.ScreenUpdating;
            // Screen updating is suspended during the write and restored in finally, even if the
            // write throws.
            _excelApp.ScreenUpdating = false;

            try
            {
                Excel.Worksheet targetSheet;
                Excel.Range targetRange;

                if (_rbOutputNewSheet.Checked)
                {
                    // The second argument is the After position, so the new sheet is inserted
                    // right after the active one.
                    targetSheet = _excelApp.Worksheets.Add(
                        Type.Missing,
                        _excelApp.ActiveSheet,
                        Type.Missing,
                        Type.Missing) as Excel.Worksheet;
                    targetRange = targetSheet.get_Range(
                        targetSheet.Cells[(object)1, (object)1],
                        targetSheet.Cells[(object)rows, (object)cols]);
                }
                else
                {
                    targetSheet = _excelApp.ActiveSheet as Excel.Worksheet;
                    if (string.IsNullOrWhiteSpace(_txtOutputCell.Text))
                        _txtOutputCell.Text = "A1";
                    // The range reaches rows − 1 and cols − 1 past the start cell; e.g. a 1×6
                    // result from A1 fills A1:F1 and overwrites whatever is there.
                    var startCell = targetSheet.get_Range(_txtOutputCell.Text);
                    targetRange = targetSheet.get_Range(startCell,
                        startCell.get_Offset(rows - 1, cols - 1));
                }

                targetRange.Value2 = data;
                // The sheet is activated first because Select works on the active sheet.
                targetSheet.Activate();
                targetRange.Select();
            }
            finally
            {
                _excelApp.ScreenUpdating = prevScreenUpdating;
            }
        }
    }
}
