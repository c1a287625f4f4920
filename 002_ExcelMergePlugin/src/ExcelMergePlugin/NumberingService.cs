/*
 * Writes group numbers beside a column of data on the active worksheet, where a group is a run of
 * adjacent rows whose normalized values match. Execute reads the first column of the data range in
 * one batch, drops trailing blank rows, numbers each run and writes the numbers in one block from
 * the output range's top-left cell. It can then shade the runs in alternating colors.
 * NormalizeValue decides equality in both passes, so numbering and shading agree on run
 * boundaries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 编号服务：对指定列中匹配度相同的内容进行编号
    /// </summary>
    public static class NumberingService
    {
        /// <summary>
        /// 扫描数据区域列，对相同匹配度的内容按组顺序编号，编号存入输出区域对应行
        /// </summary>
        /// <returns>编号的总组数</returns>
        public static int Execute(Excel.Application excelApp, string dataAddress, string outputAddress, bool consecutiveNumbering = false, bool enableAltFill = false, System.Drawing.Color altColorA = default, System.Drawing.Color altColorB = default)
        {
            Excel.Worksheet ws = excelApp.ActiveSheet as Excel.Worksheet;
            if (ws == null) return 0;

            // Everything runs inside the helper's Optimize scope, which is disposed on every
            // return path below.
            using (ExcelPerformanceHelper.Optimize(excelApp, true, true, true))
            {
                Excel.Range dataRange;
                try
                {
                    dataRange = ws.get_Range(dataAddress);
                }
                catch
                {
                    return 0;
                }

                Excel.Range outputRange;
                try
                {
                    outputRange = ws.get_Range(outputAddress);
                }
                catch
                {
                    return 0;
                }

                // Only the output range's top-left cell is used; the number of rows written
                // follows the data, not the output range size.
                int dataStartRow = dataRange.Row;
                int dataCol = dataRange.Column;
                int outputStartRow = outputRange.Row;
                int outputCol = outputRange.Column;
                int dataRowCount = dataRange.Rows.Count;

                // 批量读取数据列
                List<object> values = ExcelPerformanceHelper.ReadColumnValues(
                    ws, dataStartRow, dataStartRow + dataRowCount - 1, dataCol);

                // 去掉数据末尾的空行
                int effectiveEndRow = dataStartRow - 1;
                // Scans backward for the last non-blank value. Example: rows 2–6 holding a, a, b,
                // blank, blank give effectiveEndRow 4 and three rows, while an all-blank column
                // returns 0.
                for (int i = values.Count - 1; i >= 0; i--)
                {
                    if (values[i] != null && !string.IsNullOrEmpty(values[i].ToString().Trim()))
                    {
                        effectiveEndRow = dataStartRow + i;
                        break;
                    }
                }
                if (effectiveEndRow < dataStartRow) return 0;

                // 裁剪存入有效数据区域
                dataRowCount = effectiveEndRow - dataStartRow + 1;
                if (dataRowCount < values.Count)
                {
                    var trimmed = new List<object>(dataRowCount);
                    for (int i = 0; i < dataRowCount; i++) trimmed.Add(values[i]);
                    values = trimmed;
                }

                // 构建编号
                object[] numbers = new object[dataRowCount];
                int groupCount = 0;
                int groupStart = 0;

                // 编号从1递增：遇到不同分组则组号+1
                int currentNumber = 0;

                // The index runs one past the last row as a sentinel that flushes the final run,
                // and the i == dataRowCount test comes first so values[i] is never read out of
                // range. Only adjacent equal values group: a, a, b, a numbers as 1, 2, 1, 1 by
                // default and 1, 1, 2, 3 in consecutive mode, with groupCount 3.
                for (int i = 1; i <= dataRowCount; i++)
                {
                    if (i == dataRowCount ||
                        NormalizeValue(values[i]) != NormalizeValue(values[groupStart]))
                    {
                        int groupSize = i - groupStart;
                        groupCount++;

                        if (consecutiveNumbering)
                        {
                            currentNumber++;
                            for (int k = 0; k < groupSize; k++)
                                numbers[groupStart + k] = currentNumber;
                        }
                        else
                        {
                            // 默认模式：每组从1开始
                            for (int k = 0; k < groupSize; k++)
                                numbers[groupStart + k] = k + 1;
                        }
                        groupStart = i;
                    }
                }

                // 写入编号列
                object[,] numbersArray = new object[dataRowCount, 1];
                for (int i = 0; i < dataRowCount; i++)
                {
                    numbersArray[i, 0] = numbers[i];
                }

                try
                {
                    Excel.Range dest = ws.get_Range(
                        ws.Cells[outputStartRow, outputCol],
                        ws.Cells[outputStartRow + dataRowCount - 1, outputCol]);
                    // A failure while writing the numbers is swallowed, so the group count is
                    // still returned.
                    dest.set_Value(Type.Missing, numbersArray);
                }
                catch { }

                // 交替底色：逐组设置行颜色
                if (enableAltFill && altColorA != default && altColorB != default)
                {
                    // Shading is skipped unless both colors are set, since a default Color is
                    // Color.Empty. Each run fills columns 1 through UsedRange's column count, with
                    // color A on even run indexes and B on odd ones.
                    try
                    {
                        // 获取数据区域的列数
                        int totalCols = ws.UsedRange.Columns.Count;
                        int groupIndex = 0;
                        groupStart = 0;
                        for (int i = 1; i <= dataRowCount; i++)
                        {
                            if (i == dataRowCount ||
                                NormalizeValue(values[i]) != NormalizeValue(values[groupStart]))
                            {
                                System.Drawing.Color fillColor = (groupIndex % 2 == 0) ? altColorA : altColorB;
                                int excelColor = ExcelPerformanceHelper.ToExcelColor(fillColor);
                                int startRow = dataStartRow + groupStart;
                                int endRow = dataStartRow + i - 1;
                                ExcelPerformanceHelper.SetMultipleRowsColor(ws, startRow, endRow, 1, totalCols, excelColor);
                                groupIndex++;
                                groupStart = i;
                            }
                        }
                    }
                    catch { }
                }

                return groupCount;
            }
        }

        /// <summary>统一值为可比较的字符串</summary>
        private static string NormalizeValue(object value)
        {
            // Null and blank both map to an empty string, so blank cells inside the data compare
            // equal and form their own run.
            if (value == null) return "";
            string str = value.ToString().Trim();
            if (string.IsNullOrEmpty(str)) return "";

            double num;
            // Numbers are canonicalized so 1, 1.0 and "1" all become "1", while 2.5 stays "2.5";
            // parsing uses the current culture, and the infinity check keeps F0 off non-finite
            // values.
            if (double.TryParse(str, out num))
            {
                if (num == Math.Floor(num) && !double.IsInfinity(num))
                    return num.ToString("F0");
                return num.ToString("G");
            }
            return str;
        }
    }
}
