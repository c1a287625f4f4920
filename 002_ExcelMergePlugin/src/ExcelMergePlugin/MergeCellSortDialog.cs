/*
 * Sorts the rows of a chosen Excel data block by one key column while keeping rows joined by
 * vertical merges together. The dialog fills two read-only boxes with relative A1 addresses taken
 * from the current Excel selection, and the user picks a direction; the OK button runs
 * ExecuteSort. ExecuteSort groups rows that merges tie together and scores each group by summing
 * the key-column numbers that ParseNumericValue reads from cell text. It then rebuilds the block
 * on two temporary sheets: copy, unmerge and fill via UnmergeAndFill, reorder the rows, re-merge,
 * and copy back. Screen updating, calculation and alert settings are switched off during the sort
 * and restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// Modal-style tool window over the given Excel application; all sorting works on the
    /// application's active workbook and sheet at the moment OK is pressed.
    /// </summary>
    public class MergeCellSortDialog : Form
    {
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int dwProcessId);

        /// <summary>
        /// Every range lookup, selection read and setting change goes through this instance.
        /// </summary>
        private readonly Excel.Application _excelApp;

        private Label _lblRange;
        /// <summary>
        /// Holds an address without dollar signs (for example "B3:F20"), resolved later against
        /// whichever sheet is active, not the sheet it was picked on.
        /// </summary>
        private TextBox _txtRange;
        private Button _btnPickRange;

        private Label _lblSortCol;
        private TextBox _txtSortCol;
        private Button _btnPickSortCol;

        private Label _lblSortType;
        private RadioButton _rbAsc;
        private RadioButton _rbDesc;

        private Button _btnOk;
        private Button _btnExit;

        /// <summary>
        /// Prefills the data range from whatever is selected when the dialog opens; any COM error
        /// is ignored and the box stays empty.
        /// </summary>
        public MergeCellSortDialog(Excel.Application excelApp)
        {
            _excelApp = excelApp;
            InitializeComponent();

            try
            {
                var sel = _excelApp.Selection as Excel.Range;
                if (sel != null)
                {
                    _txtRange.Text = sel.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                }
            }
            catch { }
        }

        /// <summary>
        /// Lays out the controls in three label rows plus buttons. OK always sets DialogResult.OK
        /// and closes after ExecuteSort returns, even if the sort silently did nothing; Exit closes
        /// without setting a result. The link at the bottom opens a demo page through the shell and
        /// falls back to a message box if that launch throws.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "合并单元格排序";
            this.ClientSize = new Size(430, 430);
            this.TopMost = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Font = new System.Drawing.Font("Microsoft YaHei UI", 10f);
            int leftPad = 20;
            int txtW = 100;
            int pickW = 90;
            int txtH = 40;
            int row1Y = 30;
            int row2Y = 120;
            int row3Y = 210;

            _lblRange = new System.Windows.Forms.Label();
            _lblRange.Text = "数据区域（不含标题行）：";
            _lblRange.Location = new System.Drawing.Point(leftPad, row1Y + 8);
            _lblRange.AutoSize = true;
            this.Controls.Add(_lblRange);

            int txtRangeX = _lblRange.Right + 8;
            _txtRange = new System.Windows.Forms.TextBox();
            _txtRange.Location = new System.Drawing.Point(txtRangeX, row1Y);
            _txtRange.Size = new System.Drawing.Size(txtW, txtH);
            _txtRange.ReadOnly = true;
            _txtRange.BackColor = System.Drawing.Color.White;
            this.Controls.Add(_txtRange);

            _btnPickRange = new System.Windows.Forms.Button();
            _btnPickRange.Text = "选取区域";
            _btnPickRange.Location = new System.Drawing.Point(txtRangeX + txtW + 10, row1Y);
            _btnPickRange.Size = new System.Drawing.Size(pickW, 28);
            _btnPickRange.Click += (s, e) => PickRange(_txtRange, "请选择数据区域（不含标题行）：");
            this.Controls.Add(_btnPickRange);

            _lblSortCol = new System.Windows.Forms.Label();
            _lblSortCol.Text = "排序列：";
            _lblSortCol.Location = new System.Drawing.Point(leftPad, row2Y + 8);
            _lblSortCol.AutoSize = true;
            this.Controls.Add(_lblSortCol);

            _txtSortCol = new System.Windows.Forms.TextBox();
            _txtSortCol.Location = new System.Drawing.Point(txtRangeX, row2Y);
            _txtSortCol.Size = new System.Drawing.Size(txtW, txtH);
            _txtSortCol.ReadOnly = true;
            _txtSortCol.BackColor = System.Drawing.Color.White;
            this.Controls.Add(_txtSortCol);

            _btnPickSortCol = new System.Windows.Forms.Button();
            _btnPickSortCol.Text = "选取列";
            _btnPickSortCol.Location = new System.Drawing.Point(txtRangeX + txtW + 10, row2Y);
            _btnPickSortCol.Size = new System.Drawing.Size(pickW, 28);
            _btnPickSortCol.Click += (s, e) => PickRange(_txtSortCol, "请选择排序列：");
            this.Controls.Add(_btnPickSortCol);

            _lblSortType = new System.Windows.Forms.Label();
            _lblSortType.Text = "排序类型：";
            _lblSortType.Location = new System.Drawing.Point(leftPad, row3Y + 8);
            _lblSortType.AutoSize = true;
            this.Controls.Add(_lblSortType);

            _rbAsc = new System.Windows.Forms.RadioButton();
            _rbAsc.Text = "升序排序";
            _rbAsc.Location = new System.Drawing.Point(txtRangeX, row3Y + 6);
            _rbAsc.AutoSize = true;
            _rbAsc.Checked = true;
            this.Controls.Add(_rbAsc);

            _rbDesc = new System.Windows.Forms.RadioButton();
            _rbDesc.Text = "降序排序";
            _rbDesc.Location = new System.Drawing.Point(txtRangeX + 120, row3Y + 6);
            _rbDesc.AutoSize = true;
            this.Controls.Add(_rbDesc);

            _btnOk = new System.Windows.Forms.Button();
            _btnOk.Text = "确定";
            _btnOk.Location = new System.Drawing.Point(45, 310);
            _btnOk.Size = new System.Drawing.Size(150, 46);
            _btnOk.BackColor = System.Drawing.Color.FromArgb(30, 130, 76);
            _btnOk.ForeColor = System.Drawing.Color.White;
            _btnOk.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            _btnOk.FlatAppearance.BorderSize = 0;
            _btnOk.Click += (s, e) => 
            {
                ExecuteSort();
                this.DialogResult = System.Windows.Forms.DialogResult.OK;
                this.Close();
            };
            this.Controls.Add(_btnOk);

            _btnExit = new System.Windows.Forms.Button();
            _btnExit.Text = "退出";
            _btnExit.Location = new System.Drawing.Point(235, 310);
            _btnExit.Size = new System.Drawing.Size(150, 46);
            _btnExit.Click += (s, e) => this.Close();
            this.Controls.Add(_btnExit);

            // ===== 底部视频链接 =====
            var lnkVideo = new System.Windows.Forms.LinkLabel();
            lnkVideo.Text = "查看操作视频演示";
            lnkVideo.AutoSize = true;
            lnkVideo.Location = new System.Drawing.Point(14, 366);
            lnkVideo.Font = new System.Drawing.Font("微软雅黑", 9f);
            lnkVideo.LinkColor = System.Drawing.Color.FromArgb(0, 120, 215);
            lnkVideo.ActiveLinkColor = System.Drawing.Color.FromArgb(0, 90, 170);
            lnkVideo.VisitedLinkColor = System.Drawing.Color.FromArgb(100, 100, 100);
            lnkVideo.Cursor = System.Windows.Forms.Cursors.Hand;
            lnkVideo.LinkClicked += (s, e) => {
                try {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
                        FileName = "https://video.example/demo",
                        UseShellExecute = true,
                    });
                } catch {
                    System.Windows.Forms.MessageBox.Show("无法打开浏览器，请手动访问：https://video.example/demo",
                        "提示", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                }
            };
            this.Controls.Add(lnkVideo);

            // ===== 自适应字体 =====
            ScreenHelper.Adapt(this);
        }

        /// <summary>
        /// Copies the address of the current Excel selection into the given box; the prompt
        /// argument is not shown. A null selection or a COM failure is reported in a message box
        /// and leaves the box unchanged.
        /// </summary>
        private void PickRange(TextBox target, string prompt)
        {
            try
            {
                var sel = _excelApp.Selection as Excel.Range;
                if (sel == null) { MessageBox.Show(this, "请先在 Excel 中选择单元格区域。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                target.Text = sel.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
            }
            catch (Exception ex) { MessageBox.Show(this, "无法获取选区: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Runs the whole sort in place. Missing input, an unresolved address, or a key column
        /// outside the data block ends it early with no message, and any later exception is
        /// swallowed by the outer catch.
        /// </summary>
        private void ExecuteSort()
        {
            Excel.Worksheet tmpWs = null;
            Excel.Range fullRange = null;
            Excel.Range colRange = null;
            try
            {
                if (string.IsNullOrWhiteSpace(_txtRange.Text)) return;
                if (string.IsNullOrWhiteSpace(_txtSortCol.Text)) return;

                Excel.Workbook wb = _excelApp.ActiveWorkbook;
                if (wb == null) return;
                Excel.Worksheet ws = _excelApp.ActiveSheet as Excel.Worksheet;
                if (ws == null) return;

                try
                {
                    fullRange = ws.get_Range(_txtRange.Text, Type.Missing);
                    colRange = ws.get_Range(_txtSortCol.Text, Type.Missing);
                }
                catch { return; }

                // Only the top-left cell of the key selection is tested, so a key range may extend
                // past the data block as long as its first cell lies inside it.
                if (colRange.Column < fullRange.Column || colRange.Column > fullRange.Column + fullRange.Columns.Count - 1
                    || colRange.Row < fullRange.Row || colRange.Row > fullRange.Row + fullRange.Rows.Count - 1)
                {
                    return;
                }

                int firstRow = fullRange.Row;
                int lastRow = fullRange.Row + fullRange.Rows.Count - 1;
                int firstCol = fullRange.Column;
                int numCols = fullRange.Columns.Count;
                // Only the first column of the key selection is used as the sort key.
                int keyCol = colRange.Column;
                int totalRows = lastRow - firstRow + 1;
                bool ascending = _rbAsc.Checked;

                bool oldSU = _excelApp.ScreenUpdating;
                _excelApp.ScreenUpdating = false;
                Excel.XlCalculation oldCalc = _excelApp.Calculation;
                _excelApp.Calculation = Excel.XlCalculation.xlCalculationManual;
                bool oldAlerts = _excelApp.DisplayAlerts;
                // Suppressing alerts also stops Excel from asking for confirmation when the
                // temporary sheets are deleted.
                _excelApp.DisplayAlerts = false;

                try
                {
                    // ===== 1. 收集合并单元格区域 =====
                    var mergeAreas = new List<MergeAreaInfo>();
                    // Touches every cell through COM, so cost grows with rows times columns.
                    for (int r = firstRow; r <= lastRow; r++)
                    {
                        for (int c = firstCol; c < firstCol + numCols; c++)
                        {
                            Excel.Range cell = ws.Cells[r, c] as Excel.Range;
                            if ((bool)cell.MergeCells)
                            {
                                Excel.Range ma = cell.MergeArea;
                                // Records each merge area once, at its top-left cell; areas whose
                                // top-left lies outside the block are never recorded.
                                if (ma.Row == r && ma.Column == c)
                                {
                                    int maEndR = ma.Row + ma.Rows.Count - 1;
                                    int maEndC = ma.Column + ma.Columns.Count - 1;
                                    // Trims the area to the block, e.g. a merge over rows 8-12
                                    // with lastRow 10 is stored as rows 8-10.
                                    int sr = Math.Max(ma.Row, firstRow);
                                    int er = Math.Min(maEndR, lastRow);
                                    int sc = Math.Max(ma.Column, firstCol);
                                    int ec = Math.Min(maEndC, firstCol + numCols - 1);
                                    if (sr <= er && sc <= ec)
                                    {
                                        mergeAreas.Add(new MergeAreaInfo
                                        {
                                            StartRow = sr, EndRow = er,
                                            StartCol = sc, EndCol = ec,
                                            Value = (cell.Text ?? "").ToString()
                                        });
                                    }
                                }
                            }
                        }
                    }

                    // ===== 2. 并查集：合并区域内行合并为一个大行 =====
                    int[] parent = new int[lastRow + 1];
                    // Indexed by actual sheet row number; slots below firstRow are unused. Each
                    // row starts as its own label.
                    for (int i = firstRow; i <= lastRow; i++) parent[i] = i;

                    // For each merge area, every row carrying any label found in the area is
                    // relabelled to the smallest such label. Example: areas over rows 5-7 and 7-9
                    // leave rows 5 to 9 all labelled 5, while rows 10-11 merged separately keep
                    // label 10.
                    foreach (var area in mergeAreas)
                    {
                        int root = parent[area.StartRow];
                        for (int row = area.StartRow; row <= area.EndRow; row++)
                            if (parent[row] < root) root = parent[row];
                        for (int row = area.StartRow; row <= area.EndRow; row++)
                        {
                            int p = parent[row];
                            if (p != root)
                                { for (int j = firstRow; j <= lastRow; j++) if (parent[j] == p) parent[j] = root; }
                        }
                    }

                    // Renumbers labels to 0, 1, 2… in order of first appearance, so parent now
                    // holds compact group ids.
                    var rootDict = new Dictionary<int, int>();
                    int nextG = 0;
                    for (int row = firstRow; row <= lastRow; row++)
                    {
                        int root = parent[row];
                        if (!rootDict.ContainsKey(root)) rootDict[root] = nextG++;
                        parent[row] = rootDict[root];
                    }

                    // Splits the rows into runs of equal id; since merges span consecutive rows,
                    // each id forms one run, and an unmerged row is a run of one.
                    var groups = new List<MergeGroup>();
                    int gi = firstRow;
                    while (gi <= lastRow)
                    {
                        int g = parent[gi];
                        int ge = gi;
                        while (ge < lastRow && parent[ge + 1] == g) ge++;
                        groups.Add(new MergeGroup { StartRow = gi, EndRow = ge });
                        gi = ge + 1;
                    }

                    // ===== 3. 预计算每组合并行键列求和 =====
                    var groupSums = new Dictionary<int, double>();
                    var groupFirstVal = new Dictionary<int, double>();
                    // A group's score is the sum of its key cells' numbers. Cells covered by a
                    // merge other than its top-left read as empty text and add 0, so a merged key
                    // cell showing 30 over rows 5-7 gives sum 30.
                    for (int gIdx = 0; gIdx < groups.Count; gIdx++)
                    {
                        double sum = 0;
                        var g = groups[gIdx];
                        bool first = false;
                        for (int row = g.StartRow; row <= g.EndRow; row++)
                        {
                            Excel.Range kCell = ws.Cells[row, keyCol] as Excel.Range;
                            double val = ParseNumericValue((kCell.Text ?? "").ToString());
                            sum += val;
                            if (!first) { groupFirstVal[gIdx] = val; first = true; }
                        }
                        groupSums[gIdx] = sum;
                    }

                    // ===== 4. 构建排序数据：每行所属组 + 组求和 + 行键列数值，然后排序 =====
                    var rowToGroup = new Dictionary<int, int>();
                    for (int gIdx = 0; gIdx < groups.Count; gIdx++)
                        for (int r = groups[gIdx].StartRow; r <= groups[gIdx].EndRow; r++)
                            rowToGroup[r] = gIdx;

                    var rowSortData = new List<RowSortData>();
                    for (int row = firstRow; row <= lastRow; row++)
                    {
                        int groupIdx = rowToGroup.ContainsKey(row) ? rowToGroup[row] : 0;
                        double sum = groupSums.ContainsKey(groupIdx) ? groupSums[groupIdx] : 0;
                        Excel.Range kCell = ws.Cells[row, keyCol] as Excel.Range;
                        double val = ParseNumericValue((kCell.Text ?? "").ToString());
                        rowSortData.Add(new RowSortData
                        {
                            OrigRow = row,
                            GroupIndex = groupIdx,
                            GroupSum = sum,
                            CellValue = val
                        });
                    }

                    // Orders by group sum, then by the group's first key value, both following the
                    // chosen direction.
                    rowSortData.Sort((a, b) =>
                    {
                        // 主键：合并单元格组求和
                        int c = a.GroupSum.CompareTo(b.GroupSum);
                        if (c != 0) return ascending ? c : -c;
                        // 次键：组内首行键列数值
                        double aFirst = groupFirstVal.ContainsKey(a.GroupIndex) ? groupFirstVal[a.GroupIndex] : 0;
                        double bFirst = groupFirstVal.ContainsKey(b.GroupIndex) ? groupFirstVal[b.GroupIndex] : 0;
                        c = aFirst.CompareTo(bFirst);
                        if (c != 0) return ascending ? c : -c;
                        // 三次键：组序保证合并行分配到同组
                        c = a.GroupIndex.CompareTo(b.GroupIndex);
                        // Group index is compared in fixed ascending order, whatever the
                        // direction, so two groups tied on both scores are not interleaved.
                        if (c != 0) return c;
                        // 四次键：行键列数值
                        c = a.CellValue.CompareTo(b.CellValue);
                        // Within one group, rows are ordered by their own key value in the chosen
                        // direction.
                        return ascending ? c : -c;
                    });

                    var sortedOrigRows = new List<int>();
                    foreach (var d in rowSortData) sortedOrigRows.Add(d.OrigRow);

                    // ===== 5. 复制数据区到临时表 → 清合并 + 填充 → 恢复格式 =====
                    tmpWs = wb.Worksheets.Add(Type.Missing, ws, Type.Missing, Type.Missing) as Excel.Worksheet;

                    // The temporary block starts at A1 and has the same size as the data block, so
                    // temp row 1 maps to sheet row firstRow.
                    Excel.Range tmpDest = tmpWs.get_Range(
                        tmpWs.Cells[1, 1],
                        tmpWs.Cells[totalRows, numCols]);
                    fullRange.Copy(tmpDest);
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(tmpDest);

                    Excel.Range tmpFill = tmpWs.get_Range(
                        tmpWs.Cells[1, 1],
                        tmpWs.Cells[totalRows, numCols]);
                    // After this every former merged cell holds the merge's displayed text, so
                    // each row can be moved on its own.
                    UnmergeAndFill(tmpFill);

                    // 用 Copy+PasteSpecial xlPasteFormats 恢复格式
                    fullRange.Copy(Type.Missing);
                    // Reapplies the source formatting over the filled copy; Copy with no
                    // destination puts the source range on the clipboard first.
                    tmpFill.PasteSpecial(
                        Excel.XlPasteType.xlPasteFormats,
                        Excel.XlPasteSpecialOperation.xlPasteSpecialOperationNone,
                        false, false);
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(tmpFill);

                    // ===== 6. 在第二个临时表重排行，然后合并 =====
                    Excel.Worksheet tmpWs2 = null;
                    try
                    {
                        // Rows are rebuilt on a second sheet so that copying never overwrites rows
                        // still waiting to be read.
                        tmpWs2 = wb.Worksheets.Add(Type.Missing, tmpWs, Type.Missing, Type.Missing) as Excel.Worksheet;

                        // Converts sheet rows to temp rows; with firstRow 5, original row 8 is
                        // read from temp row 4 and written to row i+1.
                        for (int i = 0; i < sortedOrigRows.Count; i++)
                        {
                            int tmpRow = sortedOrigRows[i] - firstRow + 1;
                            Excel.Range src = tmpWs.get_Range(tmpWs.Cells[tmpRow, 1], tmpWs.Cells[tmpRow, numCols]);
                            Excel.Range dst = tmpWs2.get_Range(tmpWs2.Cells[i + 1, 1], tmpWs2.Cells[i + 1, numCols]);
                            src.Copy(dst);
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(src);
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(dst);
                        }

                        // Finds where each recorded area's rows ended up after sorting.
                        foreach (var area in mergeAreas)
                        {
                            var newRows = new List<int>();
                            for (int i = 0; i < sortedOrigRows.Count; i++)
                            {
                                int orig = sortedOrigRows[i];
                                if (orig >= area.StartRow && orig <= area.EndRow)
                                    newRows.Add(i + 1);
                            }
                            // Merges again only if the area's rows are more than one and still
                            // consecutive; single-row areas and areas whose rows were split stay
                            // unmerged, holding the filled values.
                            if (newRows.Count > 1)
                            {
                                newRows.Sort();
                                bool c = true;
                                for (int i = 1; i < newRows.Count; i++)
                                    if (newRows[i] != newRows[i - 1] + 1) { c = false; break; }
                                if (c)
                                {
                                    // Only the area's first column is re-merged, e.g. StartCol 3
                                    // with firstCol 2 gives block column 2, and the merged cell is
                                    // centred.
                                    int cc = area.StartCol - firstCol + 1;
                                    Excel.Range mr = tmpWs2.get_Range(tmpWs2.Cells[newRows[0], cc], tmpWs2.Cells[newRows[newRows.Count - 1], cc]);
                                    mr.Merge(Type.Missing);
                                    mr.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;
                                    System.Runtime.InteropServices.Marshal.ReleaseComObject(mr);
                                }
                            }
                        }

                        // Writes the finished block back over the original range, values and
                        // formats together.
                        Excel.Range fin = tmpWs2.get_Range(tmpWs2.Cells[1, 1], tmpWs2.Cells[totalRows, numCols]);
                        fin.Copy(fullRange);
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(fin);

                        // Adding worksheets makes the new sheet active, so the user's sheet is
                        // reactivated; clearing CutCopyMode ends the copy marquee.
                        ws.Activate();
                        _excelApp.CutCopyMode = 0;
                    }
                    finally
                    {
                        // Deletes both temporary sheets whether or not reordering succeeded; tmpWs
                        // is cleared so the outer cleanup does not delete it again.
                        if (tmpWs2 != null)
                        {
                            try { tmpWs2.Delete(); } catch { }
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(tmpWs2);
                        }
                        if (tmpWs != null)
                        {
                            try { tmpWs.Delete(); } catch { }
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(tmpWs);
                            tmpWs = null;
                        }
                    }
                }
                finally
                {
                    // Restores the three application settings saved before the work began,
                    // including after an exception.
                    _excelApp.ScreenUpdating = oldSU;
                    _excelApp.Calculation = oldCalc;
                    _excelApp.DisplayAlerts = oldAlerts;
                }
            }
            catch { }
            finally
            {
                // Releases the COM references to the resolved ranges.
                if (tmpWs != null) { try { tmpWs.Delete(); } catch { } System.Runtime.InteropServices.Marshal.ReleaseComObject(tmpWs); }
                if (fullRange != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(fullRange);
                if (colRange != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(colRange);
            }
        }

        // ✨ 智能解析数值（含单位清洗）
        private double ParseNumericValue(string raw)
        {
            // Turns displayed text into a number, with 0 for empty or unreadable text. A result of
            // 0 moves on to the next attempt, so text that is really "0" passes through all three
            // and still yields 0.
            double val = 0;
            if (!string.IsNullOrEmpty(raw))
            {
                // NumberStyles.Any accepts signs, thousands separators, parentheses and exponents,
                // e.g. "(1,200)" gives -1200.
                double.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out val);
                // Second attempt with the current culture's separators and symbols.
                if (val == 0) double.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out val);
                if (val == 0)
                {
                    // Last resort takes the first digit run, e.g. "12.5kg" fails both parses above
                    // and gives 12.5 from the match "12.5", parsed with the current culture.
                    var match = System.Text.RegularExpressions.Regex.Match(raw, @"[-+]?\d+\.?\d*");
                    if (match.Success) double.TryParse(match.Value, out val);
                }
            }
            return val;
        }

        // 拆分合并单元格并以原值填充整个区域
        private void UnmergeAndFill(Excel.Range range)
        {
            // Records each merge area inside the range once, at its top-left cell, together with
            // its displayed text; then unmerges and writes that text into every cell of the area.
            // Bounds are not trimmed to the range, and errors are swallowed.
            try
            {
                var merges = new List<MergeInfo>();
                int firstRow = range.Row;
                int lastRow = range.Row + range.Rows.Count - 1;
                int firstCol = range.Column;
                int lastCol = range.Column + range.Columns.Count - 1;
                Excel.Worksheet sheet = range.Worksheet;

                for (int r = firstRow; r <= lastRow; r++)
                {
                    for (int c = firstCol; c <= lastCol; c++)
                    {
                        Excel.Range cell = sheet.Cells[r, c] as Excel.Range;
                        if ((bool)cell.MergeCells)
                        {
                            Excel.Range ma = cell.MergeArea;
                            if (ma.Row == r && ma.Column == c)
                            {
                                merges.Add(new MergeInfo
                                {
                                    StartRow = ma.Row, EndRow = ma.Row + ma.Rows.Count - 1,
                                    StartCol = ma.Column, EndCol = ma.Column + ma.Columns.Count - 1,
                                    Value = (cell.Text ?? "").ToString()
                                });
                            }
                        }
                    }
                }

                // Areas must be recorded before this call, because afterwards the cells no longer
                // report their merge extents.
                range.UnMerge();

                foreach (var info in merges)
                {
                    Excel.Range area = sheet.get_Range(sheet.Cells[info.StartRow, info.StartCol], sheet.Cells[info.EndRow, info.EndCol]);
                    // Writes the formatted display text, not the underlying value or formula.
                    area.set_Value(Type.Missing, info.Value);
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(area);
                }
            }
            catch { }
        }

        // 并查集组
        private class MergeGroup
        {
            /// <summary>
            /// Inclusive sheet-row bounds of one run of rows that must move as a unit.
            /// </summary>
            public int StartRow, EndRow;
            public int SortRowCount => EndRow - StartRow + 1;
        }

        // 合并单元格区域
        private class MergeAreaInfo
        {
            /// <summary>
            /// Inclusive sheet coordinates of a merge area, already trimmed to the data block.
            /// </summary>
            public int StartRow, EndRow, StartCol, EndCol;
            public string Value;
        }

        // 排序数据
        private class RowSortData
        {
            /// <summary>
            /// Sheet row number before sorting; used later to locate the row's copy on the first
            /// temporary sheet.
            /// </summary>
            public int OrigRow;
            public int GroupIndex;
            public double GroupSum;
            public double CellValue;  // 本行键列数值（用于四次键排序）
        }

        // 合并区域（用于拆分填充）
        private class MergeInfo
        {
            /// <summary>
            /// Inclusive, untrimmed bounds of a merge area plus the text to fill it with.
            /// </summary>
            public int StartRow, EndRow, StartCol, EndCol;
            public string Value;
        }
    }
}
