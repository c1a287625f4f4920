/*
 * Applies a chosen set of clear actions, through Excel interop, to the active worksheet or to
 * every worksheet of the active workbook. Execute saves screen updating and alerts, turns both
 * off, hands each worksheet to ProcessSheet, and restores both in a finally block even when it
 * throws. ProcessSheet runs the ten actions in a fixed order, each in its own try/catch so a
 * failing action leaves the rest running, and returns how many actions reported work. Copy mode is
 * reset at the end of every sheet because the formula step copies cells.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 清除格式服务：对当前工作表或全部工作表清除各类格式
    /// </summary>
    public static class ClearFormatService
    {
        /// <summary>
        /// Each member is a distinct bit, so selections combine with | and are tested with HasFlag;
        /// None (0) means no action.
        /// </summary>
        [Flags]
        public enum ClearOptions
        {
            None = 0,
            取消筛选 = 1 << 0,      // 1
            取消组合 = 1 << 1,      // 2
            取消分类汇总 = 1 << 2,  // 4
            取消颜色 = 1 << 3,      // 8
            取消隐藏行列 = 1 << 4,  // 16
            公式粘贴文本 = 1 << 5,  // 32
            取消超链接 = 1 << 6,    // 64
            取消批注 = 1 << 7,      // 128
            取消条件格式 = 1 << 8,  // 256
            取消数据验证 = 1 << 9,  // 512
        }

        /// <summary>
        /// 执行清除格式操作
        /// </summary>
        public static int Execute(Microsoft.Office.Interop.Excel.Application excelApp, ClearOptions options, bool applyToAllSheets)
        {
            int processedCount = 0;
            // The previous values are captured before being changed so the finally block can put
            // back whatever the user had.
            bool oldScreenUpdating = excelApp.ScreenUpdating;
            bool oldDisplayAlerts = excelApp.DisplayAlerts;
            excelApp.ScreenUpdating = false;
            excelApp.DisplayAlerts = false;
            try
            {
                if (applyToAllSheets)
                {
                    var wb = excelApp.ActiveWorkbook;
                    if (wb == null) throw new InvalidOperationException("没有活动的工作簿");
                    // Sheets is a 1-based interop collection that can also hold chart sheets;
                    // those fail the Worksheet type pattern and are skipped.
                    for (int i = 1; i <= wb.Sheets.Count; i++)
                    {
                        if (wb.Sheets[i] is Worksheet ws)
                        {
                            // Each worksheet is activated in turn, so after the loop the last
                            // worksheet processed is the active one.
                            ws.Activate();
                            // Totals add across sheets; for example, three worksheets where two
                            // actions each did work give 6.
                            processedCount += ProcessSheet(excelApp, ws, options);
                        }
                    }
                }
                else
                {
                    // The cast yields null when the active sheet is not a worksheet, and that
                    // becomes an exception for the dialog to display.
                    var ws = excelApp.ActiveSheet as Worksheet;
                    if (ws == null) throw new InvalidOperationException("无法获取当前工作表");
                    processedCount += ProcessSheet(excelApp, ws, options);
                }
            }
            finally
            {
                excelApp.ScreenUpdating = oldScreenUpdating;
                excelApp.DisplayAlerts = oldDisplayAlerts;
            }
            return processedCount;
        }

        private static int ProcessSheet(Microsoft.Office.Interop.Excel.Application excelApp, Worksheet sheet, ClearOptions options)
        {
            int count = 0;

            // ── 1. 取消筛选 ──
            if (options.HasFlag(ClearOptions.取消筛选))
            {
                try
                {
                    // Counted only when the sheet currently has an AutoFilter; setting
                    // AutoFilterMode to false removes it.
                    if (sheet.AutoFilter != null)
                    {
                        sheet.AutoFilterMode = false;
                        count++;
                    }
                }
                catch { /* 没有筛选可清除，静默忽略 */ }
            }

            // ── 2. 取消组合 ──
            if (options.HasFlag(ClearOptions.取消组合))
            {
                // Row and column ungrouping have separate try blocks, so a failure on one still
                // attempts the other; the step is counted whether or not either call succeeded.
                try
                {
                    // 先取消行组
                    try { sheet.Rows.Ungroup(); } catch { }
                    // 再取消列组
                    try { sheet.Columns.Ungroup(); } catch { }
                    count++;
                }
                catch { }
            }

            // ── 3. 去掉分类汇总 ──
            if (options.HasFlag(ClearOptions.取消分类汇总))
            {
                try
                {
                    var range = sheet.UsedRange;
                    if (range != null)
                    {
                        range.RemoveSubtotal();
                        count++;
                    }
                }
                catch { }
            }

            // ── 4. 取消颜色 ──
            if (options.HasFlag(ClearOptions.取消颜色))
            {
                try
                {
                    var range = sheet.UsedRange;
                    if (range != null)
                    {
                        // Fill is removed and font color is reset to automatic, but only within
                        // the used range.
                        range.Interior.ColorIndex = XlColorIndex.xlColorIndexNone;
                        range.Font.ColorIndex = XlColorIndex.xlColorIndexAutomatic;
                        count++;
                    }
                }
                catch { }
            }

            // ── 5. 取消隐藏行/列 ──
            if (options.HasFlag(ClearOptions.取消隐藏行列))
            {
                try
                {
                    try { sheet.Cells.EntireRow.Hidden = false; } catch { }
                    try { sheet.Cells.EntireColumn.Hidden = false; } catch { }
                    count++;
                }
                catch { }
            }

            // ── 6. 公式粘贴为数值 ──
            if (options.HasFlag(ClearOptions.公式粘贴文本))
            {
                try
                {
                    var range = sheet.UsedRange;
                    if (range != null)
                    {
                        try
                        {
                            // Combining all four value types selects every formula cell whatever
                            // its result; SpecialCells throws when there are none, and the inner
                            // catch absorbs that without counting.
                            var formulaCells = range.SpecialCells(XlCellType.xlCellTypeFormulas, XlSpecialCellsValue.xlErrors | XlSpecialCellsValue.xlLogical | XlSpecialCellsValue.xlNumbers | XlSpecialCellsValue.xlTextValues);
                            formulaCells.Copy();
                            // Pasting values back onto the same cells replaces each formula with
                            // its current result.
                            formulaCells.PasteSpecial(XlPasteType.xlPasteValues, XlPasteSpecialOperation.xlPasteSpecialOperationNone);
                            count++;
                        }
                        catch { }
                    }
                }
                catch { }
            }

            // ── 7. 取消超链接 ──
            if (options.HasFlag(ClearOptions.取消超链接))
            {
                try
                {
                    var hyperlinks = sheet.Hyperlinks;
                    if (hyperlinks != null && hyperlinks.Count > 0)
                    {
                        // Deleting shifts later items down, so iterating from the end keeps each
                        // index on an undeleted item; for example, with 3 links it deletes 3, then
                        // 2, then 1.
                        for (int i = hyperlinks.Count; i >= 1; i--)
                        {
                            try { hyperlinks[i].Delete(); } catch { }
                        }
                        count++;
                    }
                }
                catch { }
            }

            // ── 8. 取消批注 ──
            if (options.HasFlag(ClearOptions.取消批注))
            {
                try
                {
                    var comments = sheet.Comments;
                    if (comments != null && comments.Count > 0)
                    {
                        // Uses the same reverse order as the hyperlink step, for the same reason;
                        // one failed delete does not stop the others.
                        for (int i = comments.Count; i >= 1; i--)
                        {
                            try { comments[i].Delete(); } catch { }
                        }
                        count++;
                    }
                }
                catch { }
            }

            // ── 9. 取消条件格式 ──
            if (options.HasFlag(ClearOptions.取消条件格式))
            {
                try
                {
                    var range = sheet.UsedRange;
                    if (range != null)
                    {
                        var conditionalFormats = range.FormatConditions;
                        if (conditionalFormats != null && conditionalFormats.Count > 0)
                        {
                            // Removes the used range's conditional formats in a single call.
                            conditionalFormats.Delete();
                            count++;
                        }
                    }
                }
                catch { }
            }

            // ── 10. 取消数据验证/有效性 ──
            if (options.HasFlag(ClearOptions.取消数据验证))
            {
                try
                {
                    try
                    {
                        var allCells = sheet.Cells;
                        if (allCells != null)
                        {
                            // Searching all cells with xlCellTypeAllValidation finds every
                            // validated cell; when none exist the call throws and the catch skips
                            // the count.
                            var validationRange = allCells.SpecialCells(XlCellType.xlCellTypeAllValidation);
                            if (validationRange != null)
                            {
                                validationRange.Validation.Delete();
                                count++;
                            }
                        }
                    }
                    catch { /* 没有任何数据验证/有效性，忽略 */ }
                }
                catch { }
            }

            // 清除剪贴板
            try { excelApp.CutCopyMode = default(XlCutCopyMode); } catch { }
            // The count is at most ten, one per action, however many cells or objects each action
            // touched.
            return count;
        }
    }
}
