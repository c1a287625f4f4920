/*
 * Splits vertical merged cells in one column of a worksheet at Excel's horizontal page breaks, so
 * that each printed page gets its own merged block that repeats the value. It can also undo the
 * split. Apply records each merge it splits in a static dictionary keyed by workbook path and
 * sheet name. It then unmerges and writes the value into the top cell of every page segment. Next
 * it borders the used range, re-merges the segments with the captured format and thickens borders
 * next to each break. Restore reads that dictionary to merge the original spans again, and the
 * presence of a key is what marks a sheet as applied.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 合并打印布局模块
    /// 功能：将选区中指定列的同值合并单元格，按原始横向分页符拆分
    ///       使合并区域在分页边界处断开，防止跨页打印
    /// 打印预览为真实打印布局，确保屏幕效果 = 打印效果
    /// </summary>
    public static class MergePrintLayout
    {
        // 进入合并打印布局前的原始合并状态备份（按工作表名）
        private static Dictionary<string, List<OriginalMergeInfo>> _backup
            = new Dictionary<string, List<OriginalMergeInfo>>();

        #region 公共接口

        /// <summary>
        /// 查询当前工作表是否已处于合并打印布局状态
        /// </summary>
        public static bool IsApplied(Worksheet ws)
        {
            // The backup dictionary is static, so it lasts only as long as the loaded add-in and
            // is not saved with the workbook.
            string key = GetSheetKey(ws);
            return _backup.ContainsKey(key);
        }

        /// <summary>
        /// 获取工作表唯一标识键（工作簿路径 + 工作表名）
        /// </summary>
        private static string GetSheetKey(Worksheet ws)
        {
            // FullName changes when the workbook is saved to another path and Name changes when
            // the sheet is renamed; after either change, the stored backup is no longer found for
            // this sheet.
            var wb = ws.Parent as Workbook;
            return wb.FullName + "|" + ws.Name;
        }

        /// <summary>
        /// 执行合并打印布局
        /// 只处理选中列中的垂直合并区域：跨分页的区域按分页符拆分后分段重新合并
        /// </summary>
        public static int Apply(Worksheet ws, int colIndex)
        {
            // Returns how many original merges were split, which is 0 when the sheet has no
            // horizontal page breaks or no merge in the column spans a break.
            string key = GetSheetKey(ws);
            var app = ws.Application;
            // Screen updating and calculation mode are saved here and put back in the finally
            // block, even when a COM call throws midway.
            bool origScreenUpdating = app.ScreenUpdating;
            XlCalculation origCalc = app.Calculation;

            try
            {
                app.ScreenUpdating = false;
                app.Calculation = XlCalculation.xlCalculationManual;

                // Applying twice first restores the original merges, so page breaks are matched
                // against the full spans and the backup is not replaced by already-split segments.
                if (_backup.ContainsKey(key))
                    Restore(ws, colIndex);

                var pageBreakRows = GetHorizontalPageBreakRows(ws);
                // If there are no breaks, the sheet stays in the restored state from the step
                // above, and nothing is stored.
                if (pageBreakRows.Count == 0) return 0;

                var mergeAreas = FindVerticalMergeAreas(ws, colIndex);

                var originalInfos = new List<OriginalMergeInfo>();
                var newMergeBounds = new List<Tuple<int, int, MergeAreaData>>();

                foreach (var ma in mergeAreas)
                {
                    // Location.Row is the first row of the next page, so a break crosses a merge
                    // when it lies after its first row and no later than its last; for a merge
                    // over rows 5–12, a break at 9 qualifies, while breaks at 5 or 13 do not.
                    var crossingRows = pageBreakRows
                        .Where(pb => pb > ma.StartRow && pb <= ma.EndRow)
                        .OrderBy(pb => pb)
                        .ToList();

                    if (crossingRows.Count == 0) continue;

                    // Each field is copied by hand, so a new format field must be added to both
                    // data classes, to this copy, to CaptureFormat and to both format-writing
                    // methods.
                    originalInfos.Add(new OriginalMergeInfo
                    {
                        StartRow = ma.StartRow, EndRow = ma.EndRow, Col = ma.Col,
                        Value = ma.Value,
                        FontName = ma.FontName, FontSize = ma.FontSize,
                        FontBold = ma.FontBold, FontColor = ma.FontColor,
                        InteriorColor = ma.InteriorColor,
                        HAlign = ma.HAlign, VAlign = ma.VAlign,
                        TopBorderStyle = ma.TopBorderStyle,
                        BottomBorderStyle = ma.BottomBorderStyle,
                        LeftBorderStyle = ma.LeftBorderStyle,
                        RightBorderStyle = ma.RightBorderStyle,
                        TopBorderColor = ma.TopBorderColor,
                        BottomBorderColor = ma.BottomBorderColor,
                        LeftBorderColor = ma.LeftBorderColor,
                        RightBorderColor = ma.RightBorderColor,
                    });

                    // After unmerging, only the top cell of the old span still holds the value,
                    // and the other cells are empty.
                    ws.Range[ws.Cells[ma.StartRow, ma.Col], ws.Cells[ma.EndRow, ma.Col]].UnMerge();

                    // Segments run from currentStart to the row before each break. For a merge
                    // over rows 5–12 with breaks 9 and 11, this gives 5–8 and 9–10, and the tail
                    // 11–12 is added below; each segment's top cell gets the value so every page
                    // shows it.
                    int currentStart = ma.StartRow;
                    foreach (int crossRow in crossingRows)
                    {
                        int splitAt = crossRow - 1;
                        if (splitAt < currentStart) { currentStart = crossRow; continue; }

                        ((Range)ws.Cells[currentStart, ma.Col]).Value = ma.Value;
                        newMergeBounds.Add(Tuple.Create(currentStart, splitAt, ma));
                        currentStart = crossRow;
                    }

                    // This tail case also covers a break on the last row: for 5–12 with a break at
                    // 12, the tail is the single row 12–12.
                    if (currentStart <= ma.EndRow)
                    {
                        ((Range)ws.Cells[currentStart, ma.Col]).Value = ma.Value;
                        newMergeBounds.Add(Tuple.Create(currentStart, ma.EndRow, ma));
                    }
                }

                // The backup is written only when at least one merge was split, so IsApplied stays
                // false for sheets that needed no change.
                if (originalInfos.Count > 0)
                {
                    _backup[key] = originalInfos;
                    // Borders go on every cell while the column is still unmerged; ApplyCellFormat
                    // later removes the inner horizontal lines of each re-merged segment, so only
                    // its outline remains.
                    ApplyBorders(ws);
                    foreach (var bounds in newMergeBounds)
                    {
                        // A failed merge or format step for one segment is ignored, and the
                        // remaining segments are still processed.
                        try
                        {
                            var rng = ws.Range[ws.Cells[bounds.Item1, bounds.Item3.Col],
                                               ws.Cells[bounds.Item2, bounds.Item3.Col]];
                            rng.Merge();
                            ApplyCellFormat(rng, bounds.Item3);
                        }
                        catch { }
                    }
                    // This runs after re-merging, so merged segments at a break are bordered as
                    // whole merge areas.
                    ReinforcePageBoundaries(ws, pageBreakRows);
                }

                // The count covers split merges, not the number of new segments.
                return originalInfos.Count;
            }
            finally
            {
                // Both settings are restored on every exit path, including the early return for no
                // page breaks.
                app.ScreenUpdating = origScreenUpdating;
                app.Calculation = origCalc;
            }
        }

        /// <summary>
        /// 为所有数据区域添加黑色实线边框
        /// </summary>
        private static void ApplyBorders(Worksheet ws)
        {
            // Walks every cell of the used range, which can be slow on large sheets since each
            // cell is a separate COM call; a failure on one cell is ignored.
            var used = ws.UsedRange;
            int firstCol = used.Column;
            int lastCol = used.Column + used.Columns.Count - 1;
            int firstRow = used.Row;
            int lastRow = used.Row + used.Rows.Count - 1;

            for (int r = firstRow; r <= lastRow; r++)
            {
                for (int c = firstCol; c <= lastCol; c++)
                {
                    try
                    {
                        var cell = ws.Cells[r, c];
                        ApplyBorderAround(cell);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// 在分页边界处强化边框：为每个分页位置上下两行的非空单元格添加黑色细实线边框
        /// 确保打印/预览时每页边界处都有明确的边框
        /// </summary>
        private static void ReinforcePageBoundaries(Worksheet ws, List<int> pageBreakRows)
        {
            // For each break, the last row of the page above and the first row of the page below
            // are bordered, but only when they lie inside the used range.
            var used = ws.UsedRange;
            int firstCol = used.Column;
            int lastCol = used.Column + used.Columns.Count - 1;
            int firstRow = used.Row;
            int lastRow = used.Row + used.Rows.Count - 1;

            foreach (var pbRow in pageBreakRows)
            {
                // belowRow holds pbRow - 1, the last row before the break.
                int belowRow = pbRow - 1;
                if (belowRow >= firstRow)
                    ApplyBordersToRow(ws, belowRow, firstCol, lastCol);
                if (pbRow <= lastRow)
                    ApplyBordersToRow(ws, pbRow, firstCol, lastCol);
            }
        }

        /// <summary>
        /// Sets thin continuous borders with color index 1 on every non-empty cell of the row, or
        /// on the whole merge area when the cell is merged.
        /// </summary>
        private static void ApplyBordersToRow(Worksheet ws, int row, int dataStartCol, int dataEndCol)
        {
            for (int c = dataStartCol; c <= dataEndCol; c++)
            {
                try
                {
                    var cell = (Range)ws.Cells[row, c];
                    // Cells whose value is null or converts to an empty string are skipped, so
                    // empty cells at a break get no extra border.
                    if (cell.Value == null || string.IsNullOrEmpty(cell.Value?.ToString())) continue;
                    bool isMerged = cell.MergeCells is bool b && b;
                    if (isMerged)
                    {
                        Range ma = cell.MergeArea;
                        // A merged cell is only treated when the row is the first or last row of
                        // its merge area; rows strictly inside a merge are skipped.
                        bool isBottomOfMerge = (ma.Row + ma.Rows.Count - 1) == row;
                        bool isTopOfMerge = (ma.Row == row);
                        if (!isBottomOfMerge && !isTopOfMerge) continue;
                        var b2 = ma.Borders;
                        b2.LineStyle = XlLineStyle.xlContinuous;
                        b2.Weight = XlBorderWeight.xlThin;
                        b2.ColorIndex = 1;
                    }
                    else
                    {
                        var b2 = cell.Borders;
                        b2.LineStyle = XlLineStyle.xlContinuous;
                        b2.Weight = XlBorderWeight.xlThin;
                        b2.ColorIndex = 1;
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Draws a thin outline around a single cell, or around its whole merge area, and sets each
        /// of the four edges to color index 1.
        /// </summary>
        private static void ApplyBorderAround(Range cell)
        {
            bool isMerged = cell.MergeCells is bool b && b;
            if (isMerged)
            {
                Range ma = cell.MergeArea;
                // Only the top-left cell of a merge area draws the outline, so a merge met several
                // times during the cell walk is outlined once.
                if (ma.Row != cell.Row || ma.Column != cell.Column) return;
                cell = ma;
            }
            cell.BorderAround(XlLineStyle.xlContinuous, XlBorderWeight.xlThin, XlColorIndex.xlColorIndexAutomatic);
            // BorderAround is given the automatic color, and each edge is then set to color index
            // 1 explicitly.
            cell.Borders[XlBordersIndex.xlEdgeLeft].ColorIndex = 1;
            cell.Borders[XlBordersIndex.xlEdgeTop].ColorIndex = 1;
            cell.Borders[XlBordersIndex.xlEdgeBottom].ColorIndex = 1;
            cell.Borders[XlBordersIndex.xlEdgeRight].ColorIndex = 1;
        }

        /// <summary>
        /// 撤销合并打印布局，恢复原始合并状态
        /// </summary>
        public static int Restore(Worksheet ws, int colIndex)
        {
            // The column argument is not read; the spans come from the backup, and 0 is returned
            // when this sheet has no backup.
            string key = GetSheetKey(ws);
            if (!_backup.ContainsKey(key)) return 0;

            var originals = _backup[key];
            foreach (var orig in originals)
            {
                var rng = ws.Range[ws.Cells[orig.StartRow, orig.Col],
                                   ws.Cells[orig.EndRow, orig.Col]];
                // UnMerge over the original span undoes all the page segments inside it, and
                // clearing the values removes the copies written into each segment's top cell.
                try { rng.UnMerge(); } catch { }
                try { rng.Value = null; } catch { }
                // Merge sits outside any try, so a failure here ends the loop, with this sheet's
                // backup still kept.
                rng.Merge();
                RestoreCellFormat(rng, orig);
            }

            // Removing the key is what makes IsApplied return false again.
            _backup.Remove(key);
            return originals.Count;
        }

        #endregion

        #region 内部实现

        /// <summary>
        /// 获取工作表的所有水平分页位置（在该行上方分页）
        /// 切换到分页预览视图以获取准确的 WYSIWYG 分页信息
        /// 精确返回 HPageBreaks 的 Location.Row（该行上方分页 = 本行顶部边界）
        /// </summary>
        private static List<int> GetHorizontalPageBreakRows(Worksheet ws)
        {
            // Every step is wrapped in its own try, so the method returns whatever breaks it could
            // read, possibly none, and never throws.
            var result = new List<int>();
            try
            {
                // 切换到分页预览视图以获取准确的 WYSIWYG 分页信息
                int origView = -1;
                try
                {
                    // The view is read from and set on the application's active window, and the
                    // breaks are read while that window is in page-break preview.
                    origView = (int)ws.Application.ActiveWindow.View;
                    if (origView != (int)XlWindowView.xlPageBreakPreview)
                        ws.Application.ActiveWindow.View = XlWindowView.xlPageBreakPreview;
                }
                catch { }

                // 精确返回 HPageBreaks 的 Location.Row（Excel 约定：该行上方分页）
                // 这对应分页符在行间的边界，表示页面底部
                try
                {
                    var hbreaks = ws.HPageBreaks;
                    for (int i = 1; i <= hbreaks.Count; i++)
                    {
                        try
                        {
                            // Duplicate rows are skipped, and order follows the HPageBreaks
                            // collection; Apply sorts the rows it uses.
                            int breakRow = hbreaks[i].Location.Row;
                            if (!result.Contains(breakRow)) result.Add(breakRow);
                        }
                        catch { }
                    }
                }
                catch { }

                // 恢复原始视图
                try
                {
                    // The view is set back only if it was read successfully and was changed.
                    if (origView >= 0 && origView != (int)XlWindowView.xlPageBreakPreview)
                        ws.Application.ActiveWindow.View = (XlWindowView)origView;
                }
                catch { }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// 查找指定列中所有跨行的单列合并区域
        /// 逐行扫描指定列，找出所有合并区域
        /// </summary>
        private static List<MergeAreaData> FindVerticalMergeAreas(Worksheet ws, int colIndex)
        {
            // Scans the given column across the used range and returns the merges in it that are
            // exactly one column wide and at least two rows tall; an exception stops the scan and
            // returns the areas found so far.
            var areas = new List<MergeAreaData>();
            var processedRows = new HashSet<int>();
            try
            {
                var used = ws.UsedRange;
                int firstRow = used.Row;
                int lastRow = used.Row + used.Rows.Count - 1;

                // 逐行扫描指定列，找出所有合并区域
                for (int row = firstRow; row <= lastRow; row++)
                {
                    // Once a merge is met, all its rows are marked, so each merge, including wider
                    // ones that are rejected, is looked at only from its first row, whose cell
                    // holds the value.
                    if (processedRows.Contains(row)) continue;

                    Range cell = (Range)ws.Cells[row, colIndex];
                    bool isMerged = cell.MergeCells is bool merged && merged;

                    if (!isMerged) continue;

                    Range ma = cell.MergeArea;
                    int startRow = ma.Row;
                    int endRow = ma.Row + ma.Rows.Count - 1;
                    int startCol = ma.Column;
                    int endCol = ma.Column + ma.Columns.Count - 1;

                    // 只处理跨行（垂直）且单列的合并区域
                    if (startCol == colIndex && endCol == colIndex && endRow > startRow)
                    {
                        // The value and format are taken from the cell at the merge's top row,
                        // which is where the value of a merge is kept.
                        var merge = new MergeAreaData
                        {
                            StartRow = startRow, EndRow = endRow, Col = colIndex,
                            Value = cell.Value
                        };
                        CaptureFormat(cell, merge);
                        areas.Add(merge);
                    }

                    // 标记已处理的行
                    for (int r = startRow; r <= endRow; r++)
                        processedRows.Add(r);
                }
            }
            catch { }
            return areas;
        }

        /// <summary>
        /// 捕获合并区域的格式信息
        /// </summary>
        private static void CaptureFormat(Range cell, MergeAreaData data)
        {
            // Format values are kept as object and written back as read; if one read throws, that
            // field and all fields after it keep their defaults of null or false.
            try
            {
                data.FontName = Convert.ToString(cell.Font.Name);
                data.FontSize = cell.Font.Size;
                data.FontBold = cell.Font.Bold is bool b && b;
                data.FontColor = cell.Font.Color;
                data.InteriorColor = cell.Interior.Color;
                data.HAlign = cell.HorizontalAlignment;
                data.VAlign = cell.VerticalAlignment;
                data.TopBorderStyle = cell.Borders[XlBordersIndex.xlEdgeTop].LineStyle;
                data.BottomBorderStyle = cell.Borders[XlBordersIndex.xlEdgeBottom].LineStyle;
                data.LeftBorderStyle = cell.Borders[XlBordersIndex.xlEdgeLeft].LineStyle;
                data.RightBorderStyle = cell.Borders[XlBordersIndex.xlEdgeRight].LineStyle;
                data.TopBorderColor = cell.Borders[XlBordersIndex.xlEdgeTop].Color;
                data.BottomBorderColor = cell.Borders[XlBordersIndex.xlEdgeBottom].Color;
                data.LeftBorderColor = cell.Borders[XlBordersIndex.xlEdgeLeft].Color;
                data.RightBorderColor = cell.Borders[XlBordersIndex.xlEdgeRight].Color;
            }
            catch { }
        }

        /// <summary>
        /// 将格式应用到合并后的单元格区域
        /// </summary>
        private static void ApplyCellFormat(Range rng, MergeAreaData data)
        {
            // Null fields are left as they are, but Bold is always written; borders are not set
            // here, apart from removing inner horizontal lines on segments taller than one row.
            try
            {
                if (data.FontName != null)  rng.Font.Name = data.FontName;
                if (data.FontSize != null)  rng.Font.Size = data.FontSize;
                rng.Font.Bold = data.FontBold;
                if (data.FontColor != null) rng.Font.Color = data.FontColor;
                if (data.InteriorColor != null) rng.Interior.Color = data.InteriorColor;
                if (data.HAlign != null)    rng.HorizontalAlignment = data.HAlign;
                if (data.VAlign != null)    rng.VerticalAlignment = data.VAlign;
                // A single-row segment has no inner horizontal border, so that step only runs for
                // taller ranges.
                if (rng.Rows.Count > 1)
                {
                    try { rng.Borders[XlBordersIndex.xlInsideHorizontal].LineStyle =
                        XlLineStyle.xlLineStyleNone; } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// 恢复合并区域的格式
        /// </summary>
        private static void RestoreCellFormat(Range rng, OriginalMergeInfo info)
        {
            // The value is written before the formatting, and border styles and colors are written
            // without null checks; any failure skips all later steps for this range.
            try
            {
                rng.Value = info.Value;
                if (info.FontName != null)  rng.Font.Name = info.FontName;
                if (info.FontSize != null)  rng.Font.Size = info.FontSize;
                rng.Font.Bold = info.FontBold;
                if (info.FontColor != null) rng.Font.Color = info.FontColor;
                if (info.InteriorColor != null) rng.Interior.Color = info.InteriorColor;
                if (info.HAlign != null)    rng.HorizontalAlignment = info.HAlign;
                if (info.VAlign != null)    rng.VerticalAlignment = info.VAlign;
                rng.Borders[XlBordersIndex.xlEdgeTop].LineStyle = info.TopBorderStyle;
                rng.Borders[XlBordersIndex.xlEdgeBottom].LineStyle = info.BottomBorderStyle;
                rng.Borders[XlBordersIndex.xlEdgeLeft].LineStyle = info.LeftBorderStyle;
                rng.Borders[XlBordersIndex.xlEdgeRight].LineStyle = info.RightBorderStyle;
                rng.Borders[XlBordersIndex.xlEdgeTop].Color = info.TopBorderColor;
                rng.Borders[XlBordersIndex.xlEdgeBottom].Color = info.BottomBorderColor;
                rng.Borders[XlBordersIndex.xlEdgeLeft].Color = info.LeftBorderColor;
                rng.Borders[XlBordersIndex.xlEdgeRight].Color = info.RightBorderColor;
            }
            catch { }
        }

        /// <summary>
        /// 打开系统原生打印预览窗口
        /// 使用 Worksheet.PrintPreview 在 Excel 主程序中打开预览
        /// </summary>
        public static void ShowPrintPreview(Worksheet ws)
        {
            // Opens Excel's own print preview for the sheet, and reports any failure in a message
            // box with the exception's message instead of throwing.
            try
            {
                ws.PrintPreview(Type.Missing);
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("打开打印预览失败：" + ex.Message, "错误",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        #endregion
    }

    /// <summary>
    /// 合并区域数据结构，保存合并单元格的格式信息
    /// </summary>
    internal class MergeAreaData
    {
        /// <summary>
        /// Holds one merge found by FindVerticalMergeAreas: its row span, column, value and the
        /// formatting read from its top cell.
        /// </summary>
        public int StartRow { get; set; }
        public int EndRow { get; set; }
        public int Col { get; set; }
        public object Value { get; set; }
        public string FontName { get; set; }
        public object FontSize { get; set; }
        public bool FontBold { get; set; }
        public object FontColor { get; set; }
        public object InteriorColor { get; set; }
        public object HAlign { get; set; }
        public object VAlign { get; set; }
        public object TopBorderStyle { get; set; }
        public object BottomBorderStyle { get; set; }
        public object LeftBorderStyle { get; set; }
        public object RightBorderStyle { get; set; }
        public object TopBorderColor { get; set; }
        public object BottomBorderColor { get; set; }
        public object LeftBorderColor { get; set; }
        public object RightBorderColor { get; set; }
    }

    /// <summary>
    /// 原始合并备份信息，用于撤销合并打印布局
    /// </summary>
    internal class OriginalMergeInfo
    {
        /// <summary>
        /// Holds the same fields as MergeAreaData, copied in Apply, and is the per-merge record
        /// that Restore uses to rebuild the original span.
        /// </summary>
        public int StartRow { get; set; }
        public int EndRow { get; set; }
        public int Col { get; set; }
        public object Value { get; set; }
        public string FontName { get; set; }
        public object FontSize { get; set; }
        public bool FontBold { get; set; }
        public object FontColor { get; set; }
        public object InteriorColor { get; set; }
        public object HAlign { get; set; }
        public object VAlign { get; set; }
        public object TopBorderStyle { get; set; }
        public object BottomBorderStyle { get; set; }
        public object LeftBorderStyle { get; set; }
        public object RightBorderStyle { get; set; }
        public object TopBorderColor { get; set; }
        public object BottomBorderColor { get; set; }
        public object LeftBorderColor { get; set; }
        public object RightBorderColor { get; set; }
    }
}
