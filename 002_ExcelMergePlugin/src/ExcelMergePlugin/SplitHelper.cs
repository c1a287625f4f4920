/*
 * Splits a worksheet into new sheets, one per distinct value in a chosen column, and copies any
 * header rows to the top of each. SplitWorksheetByColumn reads the used range into arrays and
 * groups row offsets by trimmed cell text, keeping the order in which values first appear. It then
 * deletes same-named sheets left by earlier runs and writes each group as a single array block.
 * Sheet names pass through SanitizeSheetName and then MakeUniqueSheetName. Screen updating,
 * calculation, alerts and events are switched off for the run and restored in finally.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 按列拆分工作表控制器
    /// </summary>
    public static class SplitHelper
    {
        /// <summary>
        /// 按指定列拆分当前工作表：相同列值的行复制到新工作表
        /// </summary>
        /// <param name="excelApp">Excel应用程序对象</param>
        /// <param name="ws">要拆分的工作表</param>
        /// <param name="colLetter">用于分组的列字母(如"A")</param>
        /// <param name="headerRange">表头范围(如"A1:D1")，为空则无表头</param>
        /// <returns>拆分出的工作表数量</returns>
        public static int SplitWorksheetByColumn(
            Excel.Application excelApp,
            Excel.Worksheet ws,
            string colLetter,
            string headerRange)
        {
            // 获取数据范围
            Excel.Range used = ws.UsedRange;
            // The used range need not start at A1, and colLetter is counted from firstCol: with
            // the range starting in column C, "A" selects sheet column C.
            int totalRows = used.Rows.Count;
            int totalCols = used.Columns.Count;
            int firstRow = used.Row;
            int firstCol = used.Column;

            // 转换列字母为数值索引(相对于数据区域)
            int colIndex = GetColumnIndex(colLetter);

            // 关闭 Excel 优化
            bool oldScreenUpdating = excelApp.ScreenUpdating;
            var oldCalc = excelApp.Calculation;
            bool oldAlerts = excelApp.DisplayAlerts;
            excelApp.ScreenUpdating = false;
            excelApp.Calculation = Excel.XlCalculation.xlCalculationManual;
            excelApp.DisplayAlerts = false;
            bool oldEvents = excelApp.EnableEvents;
            excelApp.EnableEvents = false;

            try
            {
                // 确定表头覆盖的行范围
                int dataStartRow = firstRow; // 数据从这一行开始
                // The last used row, for example 10 when the used range covers rows 1 to 10.
                int dataEndRow = firstRow + totalRows - 1; // 数据到这一行结束
                bool hasHeader = false;
                int headerRowCount = 0;

                // Data starts on the row after the header's last row, so "A1:D2" gives two header
                // rows and data from row 3. An address that cannot be resolved throws and falls
                // back to no header.
                if (!string.IsNullOrWhiteSpace(headerRange))
                {
                    try
                    {
                        Excel.Range hdrRange = ws.Range[headerRange];
                        headerRowCount = hdrRange.Rows.Count;
                        dataStartRow = hdrRange.Row + headerRowCount;
                        hasHeader = true;
                    }
                    catch { hasHeader = false; headerRowCount = 0; }
                }

                // 分组列是工作表的第 (firstCol + colIndex) 列
                int groupCol = firstCol + colIndex;

                // 收集每一行的分组键值
                // 数据从 dataStartRow 到 dataEndRow，共 (dataEndRow - dataStartRow + 1) 行
                int actualDataRows = dataEndRow - dataStartRow + 1;
                // This happens when the header reaches or passes the last used row.
                if (actualDataRows <= 0)
                {
                    MessageBox.Show("没有可拆分的数据行。", "提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // This return still runs the finally block, so the Excel settings are restored
                    // even though no sheets are created.
                    return 0;
                }

                // 读取分组列的值
                Excel.Range groupRange = ws.Range[
                    ws.Cells[dataStartRow, groupCol],
                    ws.Cells[dataEndRow, groupCol]];
                object groupValObj = groupRange.Value;

                // 按组值分组
                Dictionary<string, List<int>> groups = new Dictionary<string, List<int>>();
                List<string> groupOrder = new List<string>();

                object[,] groupVals = groupValObj as object[,];
                int gValCount = groupVals?.GetLength(0) ?? 0;

                for (int i = 0; i < gValCount; i++)
                {
                    // Range.Value arrays are 1-based, hence i + 1. Blank or null cells share the
                    // "(空值)" group. The dictionary compares keys case-sensitively, so "a" and "A"
                    // form separate groups.
                    string key = groupVals[i + 1, 1]?.ToString()?.Trim() ?? "";
                    if (string.IsNullOrEmpty(key))
                        key = "(空值)";

                    if (!groups.ContainsKey(key))
                    {
                        groups[key] = new List<int>();
                        groupOrder.Add(key);
                    }
                    // Offset i maps to sheet row dataStartRow + i and to row i + 1 of allValues,
                    // because both arrays cover the same rows.
                    groups[key].Add(i); // 存储相对于数据起始行的偏移
                }

                // 获取所有数据值
                Excel.Range allRange = ws.Range[
                    ws.Cells[dataStartRow, firstCol],
                    ws.Cells[dataEndRow, firstCol + totalCols - 1]];
                object[,] allValues = allRange.Value as object[,];

                // 读取表头值（如果有）
                object[,] hdrValues = null;
                if (hasHeader)
                {
                    try
                    {
                        object hdrValObj = ws.Range[headerRange].Value;
                        object[,] hdrArr = hdrValObj as object[,];
                        // A single-cell header returns a scalar, so it is wrapped in a 1-based 1x1
                        // array to allow the same [r + 1, c + 1] indexing.
                        if (hdrArr != null) hdrValues = hdrArr;
                        else { hdrValues = (object[,])Array.CreateInstance(typeof(object), new[] { 1, 1 }, new[] { 1, 1 }); hdrValues[1, 1] = hdrValObj; }
                    }
                    catch { hdrValues = null; }
                }

                // 清理之前可能存在的同名拆分表（不删除当前表）
                string oldName = ws.Name;
                var wb = ws.Parent as Excel.Workbook;
                // Removes sheets whose names match a group's sanitized name so that reruns replace
                // their output. The source sheet is spared. A failed lookup for a name that does
                // not exist is ignored, and with DisplayAlerts off, Delete does not prompt.
                foreach (string name in groupOrder)
                {
                    string newName = SanitizeSheetName(name);
                    try
                    {
                        Excel.Worksheet existing = wb.Sheets[newName] as Excel.Worksheet;
                        if (existing != null && newName != oldName)
                            existing.Delete();
                    }
                    catch { }
                }

                int sheetCount = 0;

                // 为每个分组创建新表
                foreach (string key in groupOrder)
                {
                    List<int> rowIndices = groups[key];
                    // Header rows plus matching rows: two header rows and three matches give a
                    // 5-row block.
                    int totalInGroup = (hasHeader ? headerRowCount : 0) + rowIndices.Count;

                    // 确定新表名
                    string newSheetName = SanitizeSheetName(key);

                    // 创建新工作表
                    Excel.Worksheet newSheet = wb.Sheets.Add() as Excel.Worksheet;
                    // The new sheet already exists under a default name when uniqueness is
                    // checked. A group whose name equals the source sheet's name therefore gets a
                    // suffix such as "_1". If the rename fails, the sheet keeps its default name.
                    newSheetName = MakeUniqueSheetName(wb, newSheetName);
                    try { newSheet.Name = newSheetName; } catch { }

                    // 写入数据
                    object[,] newData = new object[totalInGroup, totalCols];

                    int writePos = 0;

                    // 如果有表头，复制表头行
                    if (hasHeader && hdrValues != null)
                    {
                        for (int r = 0; r < headerRowCount; r++)
                        {
                            // Header width is capped at the used-range width. If the header is
                            // narrower, the remaining cells in those rows stay null.
                            for (int c = 0; c < totalCols && c < hdrValues.GetLength(1); c++)
                            {
                                newData[writePos, c] = hdrValues[r + 1, c + 1];
                            }
                            writePos++;
                        }
                    }

                    // 复制数据行
                    foreach (int offset in rowIndices)
                    {
                        // offset 是从数据起始行(dataStartRow)算起的偏移
                        // 对应 allValues 的行号 = offset + 1
                        for (int c = 0; c < totalCols; c++)
                        {
                            newData[writePos, c] = allValues[offset + 1, c + 1];
                        }
                        writePos++;
                    }

                    // 写入新表
                    newSheet.Range[
                        newSheet.Cells[1, 1],
                        newSheet.Cells[totalInGroup, totalCols]].Value = newData;

                    sheetCount++;
                }

                // Counts only the sheets created. Sheets deleted in the cleanup pass are not
                // subtracted.
                return sheetCount;
            }
            finally
            {
                // Restores the four Excel settings saved before the try block, whether the method
                // returns or throws.
                excelApp.ScreenUpdating = oldScreenUpdating;
                excelApp.Calculation = oldCalc;
                excelApp.DisplayAlerts = oldAlerts;
                excelApp.EnableEvents = oldEvents;
            }
        }

        /// <summary>
        /// 将列字母转换为0基索引
        /// </summary>
        private static int GetColumnIndex(string colLetter)
        {
            // Base-26 conversion with no zero digit. "AB" gives 1 * 26 + 2 = 28, returned as 27.
            // ToUpper makes lowercase input work.
            colLetter = colLetter.ToUpper();
            int index = 0;
            for (int i = 0; i < colLetter.Length; i++)
            {
                index = index * 26 + (colLetter[i] - 'A' + 1);
            }
            return index - 1; // 转为0基
        }

        /// <summary>
        /// 清理工作表名称中的非法字符
        /// </summary>
        private static string SanitizeSheetName(string name)
        {
            // These are the characters Excel rejects in sheet names. Blank names become "未命名", and
            // names are cut to Excel's 31-character limit.
            char[] invalid = { '\\', '/', '?', '*', '[', ']', ':' };
            foreach (char c in invalid)
                name = name.Replace(c, '_');
            if (string.IsNullOrWhiteSpace(name))
                name = "未命名";
            // Excel 最大工作表名长度 31
            if (name.Length > 31)
                name = name.Substring(0, 31);
            return name;
        }

        /// <summary>
        /// 确保工作表名唯一（如果已存在则加序号）
        /// </summary>
        private static string MakeUniqueSheetName(Excel.Workbook wb, string baseName)
        {
            if (!SheetNameExists(wb, baseName))
                return baseName;

            int suffix = 1;
            string candidate;
            while (true)
            {
                string suffixStr = "_" + suffix;
                // The suffix length is subtracted so the candidate still fits in 31 characters.
                // "_12" leaves 28 characters for the base.
                int maxBase = 31 - suffixStr.Length;
                string basePart = baseName.Length > maxBase
                    ? baseName.Substring(0, maxBase) : baseName;
                candidate = basePart + suffixStr;
                if (!SheetNameExists(wb, candidate))
                    return candidate;
                suffix++;
            }
        }

        private static bool SheetNameExists(Excel.Workbook wb, string name)
        {
            foreach (Excel.Worksheet existing in wb.Worksheets)
            {
                // The comparison ignores case, as Excel does for sheet names, so "Data" collides
                // with "data".
                if (string.Equals(existing.Name, name, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
