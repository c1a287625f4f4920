/*
 * Static helpers that each work on the current Excel selection or active sheet and return how many
 * items they changed. They divide numbers by 10000, insert SUM subtotal rows at page breaks,
 * delete rows labelled as subtotals or totals, split rounded amounts into banknote counts, and
 * copy the values at typed addresses to a new sheet. The selection-based methods throw
 * InvalidOperationException when the selection is not a range. The methods that insert or delete
 * rows work from the bottom up, so row numbers still to be handled stay valid. They also restore
 * the Excel alert and screen-update settings they switch off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    public static class FinancialToolboxService
    {
        // 1. 元转万元
        public static int ConvertToWan(Excel.Application excelApp)
        {
            // The "as" cast yields null when the selection is a shape or chart rather than cells.
            var selection = excelApp.Selection as Excel.Range;
            if (selection == null) throw new InvalidOperationException("请先选中要转换的区域");

            int processedCount = 0;
            int rows = selection.Rows.Count;
            int cols = selection.Columns.Count;

            for (int r = 1; r <= rows; r++)
            {
                for (int c = 1; c <= cols; c++)
                {
                    Excel.Range cell = (Excel.Range)selection.Cells[r, c];
                    if (cell.Value2 != null)
                    {
                        string valStr = cell.Value2.ToString();
                        // Text that does not parse is left alone. A parsed value, even one read
                        // from a formula, is written back as a constant; for example 123456
                        // becomes 12.3456.
                        if (!string.IsNullOrWhiteSpace(valStr) && double.TryParse(valStr, out double val))
                        {
                            cell.Value2 = val / 10000.0;
                            processedCount++;
                        }
                    }
                }
            }
            return processedCount;
        }

        // 2. 分页小计
        public static int InsertPageSubtotals(Excel.Application excelApp)
        {
            var selection = excelApp.Selection as Excel.Range;
            if (selection == null) throw new InvalidOperationException("请先选中要分页小计的区域");

            var ws = (Excel.Worksheet)excelApp.ActiveSheet;
            // These are absolute sheet coordinates, not offsets within the selection.
            int startRow = selection.Row;
            int endRow = selection.Row + selection.Rows.Count - 1;
            int startCol = selection.Column;
            int endCol = selection.Column + selection.Columns.Count - 1;

            // 获取已有分页符
            List<int> breaks = new List<int>();
            // Because the loop runs top to bottom, the recorded break rows are in ascending order,
            // which the lastBreak search below relies on.
            for (int r = startRow; r <= endRow; r++)
            {
                Excel.Range rowRange = (Excel.Range)ws.Rows[r];
                if (rowRange.PageBreak != (int)Excel.XlPageBreak.xlPageBreakNone)
                {
                    breaks.Add(r);
                }
            }

            // 构造插入点（从大到小倒序插入）
            List<int> insertRows = new List<int>();
            foreach (int r in breaks) insertRows.Add(r + 1);
            insertRows.Add(endRow + 1);
            insertRows.Sort();
            // Insertion points are one row past each break plus one past the selection's end. They
            // are sorted descending so that inserting a row never shifts the positions of the
            // points still to be handled; for example, breaks at 10 and 20 in rows 2 to 30 give
            // 31, 21 and 11.
            insertRows.Reverse();

            int insertedCount = 0;
            bool prevDisplayAlerts = excelApp.DisplayAlerts;
            bool prevScreenUpdating = excelApp.ScreenUpdating;

            try
            {
                excelApp.DisplayAlerts = false;
                excelApp.ScreenUpdating = false;

                foreach (int insRow in insertRows)
                {
                    // Finds the largest break whose following row is at or before this insertion
                    // point. The ascending order lets the loop stop at the first break that is too
                    // far down.
                    int lastBreak = -1;
                    foreach (int b in breaks)
                    {
                        if (b + 1 <= insRow)
                            lastBreak = b;
                        else
                            break;
                    }

                    // The block to sum starts just after that break, or at the selection's first
                    // row when no break qualifies, and ends just above the new row.
                    int sumStart = (lastBreak == -1) ? startRow : lastBreak + 1;
                    int sumEnd = insRow - 1;

                    // A point whose block would be empty gets no inserted row and is not counted.
                    if (sumStart > sumEnd) continue;

                    // 插入行
                    Excel.Range insRange = (Excel.Range)ws.Rows[insRow];
                    // Inserts a whole sheet row, pushing rows down and taking the formatting from
                    // the row above.
                    insRange.Insert(Excel.XlInsertShiftDirection.xlShiftDown, Excel.XlInsertFormatOrigin.xlFormatFromLeftOrAbove);

                    // 写入小计文本
                    Excel.Range labelCell = (Excel.Range)ws.Cells[insRow, startCol];
                    labelCell.Value2 = "小计";
                    labelCell.Font.Bold = true;

                    // 计算每列
                    for (int c = startCol + 1; c <= endCol; c++)
                    {
                        // The label column is skipped; a SUM formula goes only into columns whose
                        // first block row holds a number.
                        Excel.Range testCell = (Excel.Range)ws.Cells[sumStart, c];
                        // 判断起始行是否是数字
                        if (testCell.Value2 != null && double.TryParse(testCell.Value2.ToString(), out _))
                        {
                            string col = GetColLetter(c);
                            Excel.Range sumCell = (Excel.Range)ws.Cells[insRow, c];
                            // The summed range lies entirely above the inserted row, so this
                            // insert does not move it.
                            sumCell.Formula = $"=SUM({col}{sumStart}:{col}{sumEnd})";
                            sumCell.Font.Bold = true;
                        }
                    }

                    insertedCount++;
                }
            }
            finally
            {
                // Restored in finally so that a COM failure partway through still gives back the
                // user's settings.
                excelApp.DisplayAlerts = prevDisplayAlerts;
                excelApp.ScreenUpdating = prevScreenUpdating;
            }

            return insertedCount;
        }

        // 3. 删除小计 (包含"小计"或"合计"的行)
        public static int DeleteSubtotals(Excel.Application excelApp)
        {
            var selection = excelApp.Selection as Excel.Range;
            if (selection == null) throw new InvalidOperationException("请先选中要删除小计的区域");

            var ws = (Excel.Worksheet)excelApp.ActiveSheet;
            int startCol = selection.Column;
            int startRow = selection.Row;
            int endRow = selection.Row + selection.Rows.Count - 1;

            List<int> delRows = new List<int>();
            // Only the selection's first column is tested, by exact match after trimming. Scanning
            // bottom up makes the list descending, so each deletion leaves the lower-numbered rows
            // still to delete in place.
            for (int r = endRow; r >= startRow; r--)
            {
                Excel.Range cell = (Excel.Range)ws.Cells[r, startCol];
                if (cell.Value2 != null)
                {
                    string valStr = cell.Value2.ToString()?.Trim();
                    if (valStr == "小计" || valStr == "合计")
                    {
                        delRows.Add(r);
                    }
                }
            }

            bool prevDisplayAlerts = excelApp.DisplayAlerts;
            try
            {
                excelApp.DisplayAlerts = false;
                foreach (int r in delRows)
                {
                    Excel.Range rowRange = (Excel.Range)ws.Rows[r];
                    rowRange.Delete(Excel.XlDeleteShiftDirection.xlShiftUp);
                }
            }
            finally
            {
                excelApp.DisplayAlerts = prevDisplayAlerts;
            }

            return delRows.Count;
        }

        // 4. 分配人民币面额
        public static int CalculateChange(Excel.Application excelApp)
        {
            var selection = excelApp.Selection as Excel.Range;
            if (selection == null) throw new InvalidOperationException("请先选中工资列");

            // Largest denomination first, so the split below is greedy.
            int[] specs = { 100, 50, 20, 10, 5, 1 };
            int rows = selection.Rows.Count;
            int startRow = selection.Row;
            int col = selection.Column;

            var ws = (Excel.Worksheet)excelApp.ActiveSheet;

            // 写入表头
            int headerRow = startRow - 1;
            // The header goes one row above the selection, in the columns just right of it, only
            // when such a row exists.
            if (headerRow >= 1)
            {
                for (int s = 0; s < specs.Length; s++)
                {
                    ws.Cells[headerRow, col + 1 + s].Value2 = specs[s].ToString() + "元";
                }
            }

            int processedCount = 0;
            for (int r = 1; r <= rows; r++)
            {
                Excel.Range cell = (Excel.Range)selection.Cells[r, 1];
                if (cell.Value2 != null && double.TryParse(cell.Value2.ToString(), out double val))
                {
                    // Math.Round uses banker's rounding, so 2.5 becomes 2. For example, 386.6
                    // rounds to 387, giving 3, 1, 1, 1, 1 and 2 notes of 100, 50, 20, 10, 5 and 1.
                    int amount = (int)Math.Round(val);
                    for (int s = 0; s < specs.Length; s++)
                    {
                        int count = amount / specs[s];
                        amount = amount % specs[s];
                        // Selection-relative column 2+s is the same sheet column as the header's
                        // col+1+s.
                        selection.Cells[r, 2 + s].Value2 = count;
                    }
                    processedCount++;
                }
            }

            return processedCount;
        }

        // 5. 提取单元格值 (根据地址)
        public static int ExtractCellValuesToNewSheet(Excel.Application excelApp, string addressList)
        {
            if (string.IsNullOrWhiteSpace(addressList))
                throw new ArgumentException("请输入单元格地址");

            Excel.Workbook wb = excelApp.ActiveWorkbook;
            // The source sheet is captured before Worksheets.Add, because adding a sheet makes the
            // new one active.
            Excel.Worksheet sourceWs = (Excel.Worksheet)excelApp.ActiveSheet;

            // 按照逗号、分号、换行符分割
            string[] addresses = addressList.Split(new[] { ',', ';', '，', '；', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);

            // 创建新 Sheet
            Excel.Worksheet resultWs = (Excel.Worksheet)wb.Worksheets.Add();
            // Renaming can throw, for example when a sheet with that name already exists. The
            // error is ignored and Excel's default name stays.
            try { resultWs.Name = "提取结果_" + DateTime.Now.ToString("HHmmss"); } catch { }

            resultWs.Cells[1, 1] = "地址";
            resultWs.Cells[1, 2] = "值";

            int writtenRow = 0;
            for (int i = 0; i < addresses.Length; i++)
            {
                string addr = addresses[i].Trim();
                if (string.IsNullOrEmpty(addr)) continue;

                try
                {
                    object val = sourceWs.Range[addr].Value2;
                    // The output row comes from the index in the split array, so entries skipped
                    // as blank leave empty rows.
                    resultWs.Cells[i + 2, 1] = addr;
                    resultWs.Cells[i + 2, 2] = val;
                    writtenRow++;
                }
                catch
                {
                    // An unreadable address is still listed, marked as invalid, but is not
                    // counted.
                    resultWs.Cells[i + 2, 1] = addr;
                    resultWs.Cells[i + 2, 2] = "(无效地址)";
                }
            }

            return writtenRow;
        }

        // Excel 列号转字母
        private static string GetColLetter(int colNum)
        {
            string alpha = "";
            while (colNum > 0)
            {
                // Bijective base 26 with no zero digit: 28 gives remainder 1, "B", then 1 gives
                // remainder 0, "A", so the result is "AB".
                int remainder = (colNum - 1) % 26;
                alpha = Convert.ToChar('A' + remainder) + alpha;
                colNum = (colNum - 1) / 26;
            }
            return alpha;
        }
    }
}
