/*
 * Reconciles two columns on the active Excel worksheet. ExecuteReconciliation reads each column's
 * non-empty values, sorts each list in descending order and writes it back. It then aligns the two
 * lists row by row, inserting blanks where a value has no partner, and writes the aligned lists
 * over the same columns. Next to them it adds a difference formula and a status label for each
 * row, highlights rows whose difference is non-zero, and returns their count. The two small item
 * classes pair a workbook or worksheet with a display name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// Excel 两列值对账 —— 核心算法类
    /// </summary>
    public static class ReconciliationService
    {
        /// <summary>
        /// 执行两列值对账
        /// </summary>
        public static int ExecuteReconciliation(Excel.Application excelApp, string col1Address, string col2Address, string outputStartAddress)
        {
            // Returns 0 when the active sheet is not a worksheet, so a result of 0 does not by
            // itself mean every row matched.
            Excel.Worksheet ws = excelApp.ActiveSheet as Excel.Worksheet;
            if (ws == null) return 0;

            // Each address only supplies a starting row and column, plus the number of rows to
            // scan; only the first column of a range is used.
            Excel.Range col1Range = GetColumnRange(ws, col1Address);
            Excel.Range col2Range = GetColumnRange(ws, col2Address);
            if (col1Range == null || col2Range == null) return 0;

            int col1Row = col1Range.Row;
            int col2Row = col2Range.Row;
            int col1Col = col1Range.Column;
            int col2Col = col2Range.Column;

            List<object> list1 = ReadColumnValues(ws, col1Range);
            List<object> list2 = ReadColumnValues(ws, col2Range);

            // If just one column is empty, alignment still runs and every row comes out one-sided.
            if (list1.Count == 0 && list2.Count == 0) return 0;

            // Sorting both lists the same way lets AlignLists pair equal values by walking both
            // lists forward in step.
            list1.Sort((a, b) => CompareDesc(a, b));
            list2.Sort((a, b) => CompareDesc(a, b));

            // These sorted values are overwritten later by WriteAlignedResults, which writes the
            // aligned lists from the same start rows.
            WriteValuesBack(ws, col1Row, col1Col, list1);
            WriteValuesBack(ws, col2Row, col2Col, list2);

            List<object> aligned1 = new List<object>();
            List<object> aligned2 = new List<object>();

            // Every alignment step adds exactly one entry to each output list, so aligned1 and
            // aligned2 always have the same length.
            AlignLists(list1, list2, aligned1, aligned2);

            int resultCol = GetResultColumn(ws, outputStartAddress);
            int resultStartRow = GetResultStartRow(ws, outputStartAddress);

            WriteAlignedResults(ws, col1Row, col1Col, col2Row, col2Col,
                resultStartRow, resultCol, aligned1, aligned2);

            // The count comes from the numeric difference column, not from the status labels.
            int unmatchedCount = MarkUnmatchedRows(ws, col1Row, col1Col, col2Row, col2Col,
                aligned1.Count, resultStartRow, resultCol);

            return unmatchedCount;
        }

        /// <summary>
        /// An address Excel cannot resolve gives null, which makes ExecuteReconciliation return 0.
        /// </summary>
        private static Excel.Range GetColumnRange(Excel.Worksheet ws, string address)
        {
            try
            {
                return ws.Range[address];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the cell values from the range's first row down to its last non-blank cell. If
        /// an interop call throws, the method stops and returns whatever it had collected.
        /// </summary>
        private static List<object> ReadColumnValues(Excel.Worksheet ws, Excel.Range range)
        {
            List<object> result = new List<object>();
            try
            {
                int col = range.Column;
                int startRow = range.Row;
                int endRow = startRow + range.Rows.Count - 1;

                // Starts one row above the range so that "nothing found" shows up as
                // lastNonEmptyRow < startRow.
                int lastNonEmptyRow = startRow - 1;
                // Scans upward so that trailing blank cells, including cells holding only
                // whitespace, are not read.
                for (int r = endRow; r >= startRow; r--)
                {
                    Excel.Range cell = ws.Cells[r, col] as Excel.Range;
                    if (cell != null && cell.Value != null &&
                        !string.IsNullOrEmpty(cell.Value.ToString().Trim()))
                    {
                        lastNonEmptyRow = r;
                        break;
                    }
                }

                if (lastNonEmptyRow < startRow) return result;

                for (int r = startRow; r <= lastNonEmptyRow; r++)
                {
                    Excel.Range cell = ws.Cells[r, col] as Excel.Range;
                    // Null cells in between are skipped, so gaps collapse. For example, values in
                    // rows 1, 3 and 4 give a three-item list.
                    if (cell != null && cell.Value != null)
                    {
                        result.Add(cell.Value);
                    }
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Orders numbers by value, largest first, when both sides convert to numbers. Any other
        /// pair, such as a number against text, is compared as strings in reverse order.
        /// </summary>
        private static int CompareDesc(object a, object b)
        {
            double valA = ToDouble(a);
            double valB = ToDouble(b);

            if (!double.IsNaN(valA) && !double.IsNaN(valB))
            {
                return valB.CompareTo(valA);
            }

            string strA = a != null ? a.ToString() : "";
            string strB = b != null ? b.ToString() : "";
            return strB.CompareTo(strA);
        }

        /// <summary>
        /// Returns NaN for null or for anything that neither is a common numeric type nor parses as
        /// a double. NaN is the "not a number" signal used by CompareDesc and NormalizeValue.
        /// </summary>
        private static double ToDouble(object v)
        {
            if (v == null) return double.NaN;
            if (v is double d) return d;
            if (v is decimal dec) return (double)dec;
            if (v is int i) return i;
            if (v is long l) return l;
            double result;
            // The parse uses the current culture, so text such as "1,5" may or may not count as a
            // number depending on the machine's settings.
            if (double.TryParse(v.ToString(), out result)) return result;
            return double.NaN;
        }

        /// <summary>
        /// Writes the list as one n-by-1 block starting at startRow, so Excel is updated in a
        /// single assignment rather than cell by cell.
        /// </summary>
        private static void WriteValuesBack(Excel.Worksheet ws, int startRow, int col, List<object> values)
        {
            try
            {
                if (values.Count == 0) return;

                object[,] arr = new object[values.Count, 1];
                for (int i = 0; i < values.Count; i++)
                {
                    arr[i, 0] = values[i];
                }

                Excel.Range targetRange = ws.Range[
                    ws.Cells[startRow, col] as Excel.Range,
                    ws.Cells[startRow + values.Count - 1, col] as Excel.Range
                ];
                targetRange.Value = arr;
            }
            catch { }
        }

        /// <summary>
        /// Produces the key used to decide whether two values are equal. Numeric text and real
        /// numbers share one form, so the text "5" and the number 5.0 both become "5". Blank input
        /// becomes "".
        /// </summary>
        private static string NormalizeValue(object value)
        {
            if (value == null) return "";
            string str = value.ToString().Trim();
            if (string.IsNullOrEmpty(str)) return "";

            double d = ToDouble(value);
            if (!double.IsNaN(d))
            {
                // Whole numbers are written without decimals. Other numbers use the general
                // format, so 2.5 stays "2.5".
                if (d == Math.Floor(d) && !double.IsInfinity(d))
                {
                    return d.ToString("F0");
                }
                return d.ToString("G");
            }
            return str;
        }

        /// <summary>
        /// Walks both descending lists with one index each. A cell whose next value matches the
        /// other side's current value is treated as an extra and paired with a blank. For example,
        /// [5,3,2] and [5,2] give [5,3,2] and [5,"",2].
        /// </summary>
        private static void AlignLists(List<object> list1, List<object> list2,
            List<object> aligned1, List<object> aligned2)
        {
            int maxLen = Math.Max(list1.Count, list2.Count);
            int i1 = 0, i2 = 0;
            // Each pass advances at least one index, so the loop ends within list1.Count +
            // list2.Count passes. The 3 × maxLen limit is therefore an upper bound that is never
            // reached first.
            int safety = maxLen * 3;

            while ((i1 < list1.Count || i2 < list2.Count) && safety-- > 0)
            {
                object v1 = i1 < list1.Count ? list1[i1] : null;
                object v2 = i2 < list2.Count ? list2[i2] : null;

                string n1 = NormalizeValue(v1);
                string n2 = NormalizeValue(v2);

                bool bothEmpty = string.IsNullOrEmpty(n1) && string.IsNullOrEmpty(n2);
                bool bothPresent = !string.IsNullOrEmpty(n1) && !string.IsNullOrEmpty(n2);
                bool onlyNext1 = !string.IsNullOrEmpty(n1) && string.IsNullOrEmpty(n2);

                // Blank or past-the-end entries on both sides are kept as a blank pair.
                if (bothEmpty)
                {
                    aligned1.Add(v1 ?? "");
                    aligned2.Add(v2 ?? "");
                    i1++; i2++;
                }
                else if (bothPresent && n1 == n2)
                {
                    aligned1.Add(v1);
                    aligned2.Add(v2);
                    i1++; i2++;
                }
                else if (bothPresent && i1 + 1 < list1.Count && NormalizeValue(list1[i1 + 1]) == n2)
                {
                    aligned1.Add(v1);
                    aligned2.Add("");
                    i1++;
                }
                else if (bothPresent && i2 + 1 < list2.Count && NormalizeValue(list2[i2 + 1]) == n1)
                {
                    aligned1.Add("");
                    aligned2.Add(v2);
                    i2++;
                }
                else if (bothPresent)
                {
                    aligned1.Add(v1);
                    aligned2.Add(v2);
                    i1++; i2++;
                }
                else if (onlyNext1)
                {
                    aligned1.Add(v1);
                    aligned2.Add("");
                    i1++;
                }
                else
                {
                    // Only list2 has a value in this row.
                    aligned1.Add("");
                    aligned2.Add(v2);
                    i2++;
                }
            }
        }

        /// <summary>
        /// Overwrites both source columns with the aligned lists starting at their original rows.
        /// It then fills resultCol with difference formulas and resultCol + 1 with status labels,
        /// one row per aligned pair. Any exception ends the method silently and leaves earlier
        /// writes in place.
        /// </summary>
        private static void WriteAlignedResults(Excel.Worksheet ws,
            int col1Row, int col1Col, int col2Row, int col2Col,
            int resultStartRow, int resultCol,
            List<object> aligned1, List<object> aligned2)
        {
            try
            {
                // Uses aligned1's length for both columns, which depends on the equal lengths
                // guaranteed by AlignLists.
                int n = aligned1.Count;
                if (n == 0) return;

                if (n > 0)
                {
                    Excel.Range range1 = ws.Range[
                        ws.Cells[col1Row, col1Col] as Excel.Range,
                        ws.Cells[col1Row + n - 1, col1Col] as Excel.Range
                    ];
                    object[,] arr1 = new object[n, 1];
                    for (int i = 0; i < n; i++) arr1[i, 0] = aligned1[i];
                    range1.Value = arr1;
                }

                if (n > 0)
                {
                    Excel.Range range2 = ws.Range[
                        ws.Cells[col2Row, col2Col] as Excel.Range,
                        ws.Cells[col2Row + n - 1, col2Col] as Excel.Range
                    ];
                    object[,] arr2 = new object[n, 1];
                    for (int i = 0; i < n; i++) arr2[i, 0] = aligned2[i];
                    range2.Value = arr2;
                }

                // Letters are needed because the formulas are built as A1-style text.
                string col1Letter = ColumnLetter(col1Col);
                string col2Letter = ColumnLetter(col2Col);

                for (int i = 0; i < n; i++)
                {
                    int resultRow = resultStartRow + i;
                    string cell1 = col1Letter + (col1Row + i);
                    string cell2 = col2Letter + (col2Row + i);

                    // For example, columns A and C both starting at row 2 give "=A2-C2" in the
                    // first result row. The formula stays live if the cells are edited.
                    string diffFormula = "=" + cell1 + "-" + cell2;
                    Excel.Range diffCell = ws.Cells[resultRow, resultCol] as Excel.Range;
                    if (diffCell != null)
                    {
                        diffCell.Formula = diffFormula;
                    }

                    // Uses the same blank test for both sides: null or whitespace-only text.
                    bool empty1 = aligned1[i] == null || string.IsNullOrEmpty(aligned1[i].ToString().Trim());
                    bool empty2 = aligned2[i] == null || string.IsNullOrEmpty(aligned2[i].ToString().Trim());
                    Excel.Range statusCell = ws.Cells[resultRow, resultCol + 1] as Excel.Range;

                    if (empty1 && empty2)
                    {
                        if (statusCell != null) statusCell.Value = "";
                    }
                    else if (empty1)
                    {
                        if (statusCell != null) statusCell.Value = "仅第二列";
                    }
                    else if (empty2)
                    {
                        if (statusCell != null) statusCell.Value = "仅第一列";
                    }
                    else
                    {
                        // Equality uses NormalizeValue, so numeric text and an equal number are
                        // labelled as matching.
                        string normSrc = NormalizeValue(aligned1[i]);
                        string normTgt = NormalizeValue(aligned2[i]);
                        if (normSrc == normTgt)
                        {
                            if (statusCell != null) statusCell.Value = "匹配";
                        }
                        else
                        {
                            if (statusCell != null) statusCell.Value = "差异";
                        }
                    }
                }

                // Headers go in the row just above the first result row.
                Excel.Range headerLabel = ws.Cells[resultStartRow - 1, resultCol] as Excel.Range;
                if (headerLabel != null)
                {
                    headerLabel.Value = "差值";
                    headerLabel.Font.Bold = true;
                }

                Excel.Range headerLabel2 = ws.Cells[resultStartRow - 1, resultCol + 1] as Excel.Range;
                if (headerLabel2 != null)
                {
                    headerLabel2.Value = "匹配状态";
                    headerLabel2.Font.Bold = true;
                }

                // Has its own catch so that a failed column auto-fit does not discard the results
                // already written.
                try
                {
                    string lastLetter = ColumnLetter(resultCol + 1);
                    ws.Range[ws.Columns[col1Letter + ":" + col1Letter, Type.Missing],
                             ws.Columns[lastLetter + ":" + lastLetter, Type.Missing]].EntireColumn.AutoFit();
                }
                catch { }
            }
            catch { }
        }

        /// <summary>
        /// Reads the difference formula result in resultCol for each aligned row. Any value that
        /// does not parse as a number counts as zero. Rows with a non-zero difference get both
        /// source cells and the difference cell filled yellow.
        /// </summary>
        private static int MarkUnmatchedRows(Excel.Worksheet ws,
            int col1Row, int col1Col, int col2Row, int col2Col,
            int rowCount, int resultStartRow, int resultCol)
        {
            int unmatched = 0;
            try
            {
                // Interior.Color takes an OLE colour integer, so the .NET Color is converted once
                // before the loop.
                int yellowFill = ColorTranslator.ToOle(Color.Yellow);

                for (int i = 0; i < rowCount; i++)
                {
                    int row = resultStartRow + i;
                    Excel.Range statusCell = ws.Cells[row, resultCol] as Excel.Range;
                    if (statusCell == null) continue;

                    object statusVal = null;
                    try { statusVal = statusCell.Value; } catch { }

                    double diff = 0;
                    if (statusVal != null && double.TryParse(statusVal.ToString(), out double d))
                        diff = d;

                    // Allows for floating-point noise: a difference of 0.00005 is treated as a
                    // match.
                    if (Math.Abs(diff) > 0.0001)
                    {
                        unmatched++;

                        try
                        {
                            Excel.Range c1 = ws.Cells[col1Row + i, col1Col] as Excel.Range;
                            if (c1 != null) c1.Interior.Color = yellowFill;
                        }
                        catch { }

                        try
                        {
                            Excel.Range c2 = ws.Cells[col2Row + i, col2Col] as Excel.Range;
                            if (c2 != null) c2.Interior.Color = yellowFill;
                        }
                        catch { }

                        // Highlights the difference cell, not the status label cell.
                        try { statusCell.Interior.Color = yellowFill; }
                        catch { }
                    }
                }
            }
            catch { }

            return unmatched;
        }

        /// <summary>
        /// Falls back to column 1 when the output address cannot be resolved.
        /// </summary>
        private static int GetResultColumn(Excel.Worksheet ws, string address)
        {
            try
            {
                Excel.Range r = ws.Range[address];
                return r.Column;
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Falls back to row 1 when the output address cannot be resolved.
        /// </summary>
        private static int GetResultStartRow(Excel.Worksheet ws, string address)
        {
            try
            {
                Excel.Range r = ws.Range[address];
                return r.Row;
            }
            catch
            {
                return 1;
            }
        }

        /// <summary>
        /// Converts a 1-based column number to Excel letters in bijective base 26. For example, 28
        /// gives remainder 1 ('B'), then 1 gives 'A', so the result is "AB". Zero or a negative
        /// number gives "".
        /// </summary>
        private static string ColumnLetter(int col)
        {
            string letter = "";
            while (col > 0)
            {
                int rem = (col - 1) % 26;
                letter = (char)(65 + rem) + letter;
                col = (col - 1) / 26;
            }
            return letter;
        }
    }

    /// <summary>
    /// ToString returns Name, so any list that displays items through ToString shows the workbook's
    /// name.
    /// </summary>
    public class WorkbookItem
    {
        public Excel.Workbook Workbook { get; set; }
        public string Name { get; set; }
        public override string ToString() => Name;
    }

    /// <summary>
    /// Like WorkbookItem, but pairs a worksheet with its display name.
    /// </summary>
    public class WorksheetItem
    {
        public Excel.Worksheet Worksheet { get; set; }
        public string Name { get; set; }
        public override string ToString() => Name;
    }
}
