/*
 * Lays a vertical block of worksheet rows out side by side for printing: the chosen rows are cut
 * into chunks of RowsPerPage, chunks fill ColumnsPerPage slots across, and each full set of slots
 * forms a page stacked below the previous one. ColumnPrintEngine.Apply computes the layout, picks
 * the target sheet, calls CopyData once per chunk and then AutoFitColumns on the result area.
 * CopyData either copies cells or, for the link target, copies formats and widths and writes a
 * formula pointing at each source cell. Errors are shown in a message box, and Apply then returns
 * 0 instead of a page count.
 */
using System;
using System.Windows.Forms;
using Microsoft.Office.Interop.Excel;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// User choices for the layout; rows and columns are 1-based worksheet numbers, and EndRow is
    /// inclusive.
    /// </summary>
    public class ColumnPrintSettings
    {
        public ColumnPrintTarget Target { get; set; }
        public int ColumnsPerPage { get; set; } = 2;
        public int DataColumnsPerColumn { get; set; } = 1;
        public int RowsPerPage { get; set; } = 40;
        public int StartRow { get; set; } = 1;
        public int EndRow { get; set; } = 100;
        public int StartColumn { get; set; } = 1;
    }

    /// <summary>
    /// 分栏打印引擎
    /// </summary>
    public static class ColumnPrintEngine
    {
        /// <summary>
        /// 执行分栏打印
        /// </summary>
        public static int Apply(Excel.Worksheet sourceWs, ColumnPrintSettings settings)
        {
            try
            {
                // Use user settings
                int dataCols = settings.DataColumnsPerColumn;
                int columnsPerPage = settings.ColumnsPerPage;
                int rowsPerColumn = settings.RowsPerPage;
                int startRow = settings.StartRow;
                int endRow = settings.EndRow;
                int startCol = settings.StartColumn;

                // Rows in the inclusive range; zero or less means the start row is after the end
                // row.
                int count = (endRow - startRow + 1);
                if (count <= 0) 
                {
                     MessageBox.Show("起始行号不能大于终止行号！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                     return 0;
                }

                int rowsPerPage = rowsPerColumn; 
                
                // 1. Calculate Pages
                int numRows = (int)Math.Ceiling((double)count / rowsPerPage);
                // Example: rows 1 to 100 with 40 per chunk give numRows = 3 chunks, and 2 chunks
                // per page give totalPages = 2, which is what Apply returns.
                int totalPages = (int)Math.Ceiling((double)numRows / (double)columnsPerPage);

                // 2. Setup Target Sheet
                Excel.Worksheet targetWs;
                int targetStartRow = 1;
                int targetStartCol = 1;

                // A new sheet is added to the source's workbook and named with the current time as
                // hours, minutes and seconds.
                if (settings.Target == ColumnPrintTarget.NewSheet)
                {
                    targetWs = (Excel.Worksheet)((Excel.Workbook)sourceWs.Parent).Worksheets.Add();
                    targetWs.Name = "分栏打印_" + DateTime.Now.ToString("HHmmss");
                }
                else
                {
                    // In place, output starts on the first source row and leaves two blank columns
                    // past the data. Example: StartColumn 1 with one data column puts it at column
                    // 4.
                    targetWs = sourceWs;
                    targetStartRow = startRow;
                    // Place result to the right of original data with a gap
                    targetStartCol = startCol + dataCols + 2; 
                }

                // 3. Copy Data
                int rowLimit = endRow;
                int rowCursor = startRow;
                int blockIdx = 0;

                while (rowCursor <= rowLimit)
                {
                    // Chunks fill the slots of a page left to right before moving down. Example:
                    // with 2 slots, chunk 2 has colW 0 and pageIdx 1, so with 40 rows it starts at
                    // row 1 + 42 = 43; each slot is dataCols + 1 columns wide, leaving one blank
                    // column between slots.
                    int colW = blockIdx % columnsPerPage;
                    int pageIdx = blockIdx / columnsPerPage;

                    // X (Column): relative to Page Start
                    int tgtC = targetStartCol + (colW * (dataCols + 1));
                    
                    // Y (Row): each page is placed below the previous one with a 2-row gap
                    int tgtR = targetStartRow + (pageIdx * (rowsPerColumn + 2));
                    
                    // The last chunk may be shorter: 100 rows give chunks of 40, 40 and 20.
                    int length = Math.Min(rowsPerPage, rowLimit - rowCursor + 1);
                    
                    int srcStartR = rowCursor;
                    int srcEndR = rowCursor + length - 1;
                    
                    // Each chunk copies columns StartColumn through StartColumn +
                    // DataColumnsPerColumn − 1 of its rows.
                    CopyData(sourceWs, targetWs, srcStartR, startCol, srcEndR, startCol + dataCols - 1, tgtR, tgtC, 
                                settings.Target == ColumnPrintTarget.LinkToOriginal);

                    rowCursor += length;
                    blockIdx++;
                }

                // 4. Autofit the result area
                int totalWidth = columnsPerPage * (dataCols + 1);
                // The width covers every slot of one page, including the spacer columns.
                AutoFitColumns(targetWs, targetStartCol, targetStartCol + totalWidth - 1);
                
                if (settings.Target == ColumnPrintTarget.NewSheet)
                {
                    ((Excel._Worksheet)targetWs).Activate();
                }
                return totalPages;
            }
            catch (Exception ex)
            {
                // Errors from CopyData, rethrown with a prefixed message, also end up here.
                MessageBox.Show("分栏打印失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 0;
            }
        }

        /// <summary>
        /// Helper to copy block
        /// </summary>
        private static void CopyData(Excel.Worksheet sourceWs, Excel.Worksheet targetWs, 
                                    int srcStartRow, int srcStartCol, int srcEndRow, int srcEndCol,
                                    int tgtStartRow, int tgtStartCol, bool useLinks)
        {
            try 
            {
                int rows = srcEndRow - srcStartRow + 1;
                int cols = srcEndCol - srcStartCol + 1;
                
                Excel.Range srcRange = sourceWs.Range[sourceWs.Cells[srcStartRow, srcStartCol], sourceWs.Cells[srcEndRow, srcEndCol]];
                // The target is the same size as the source, anchored at the given top-left cell.
                Excel.Range tgtRange = targetWs.Range[targetWs.Cells[tgtStartRow, tgtStartCol], targetWs.Cells[tgtStartRow + rows - 1, tgtStartCol + cols - 1]];

                if (useLinks)
                {
                    // Paste formats and column widths first
                    srcRange.Copy();
                    // The clipboard copy carries only formats and widths; values come from the
                    // per-cell formulas below, so the target keeps following the source sheet.
                    tgtRange.PasteSpecial(Excel.XlPasteType.xlPasteFormats);
                    tgtRange.PasteSpecial(Excel.XlPasteType.xlPasteColumnWidths);

                    // Apply Formulas
                    for (int r = 0; r < rows; r++)
                    {
                        for (int c = 0; c < cols; c++)
                        {
                            string srcAddr = ((Excel.Range)sourceWs.Cells[srcStartRow + r, srcStartCol + c]).get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                            // Relative A1 address with the sheet name quoted, e.g. ='Data'!B5, so
                            // sheet names with spaces still resolve.
                            string formula = $"='{sourceWs.Name}'!{srcAddr}";
                            
                            Excel.Range targetCell = (Excel.Range)targetWs.Cells[tgtStartRow + r, tgtStartCol + c];
                            targetCell.Formula = formula;
                        }
                    }
                }
                else
                {
                    // Copying straight into the destination range moves values, formulas and
                    // formats in one step.
                    srcRange.Copy(tgtRange);
                }
                
                // Borders
                try 
                {
                    // Outer and inner borders outline each chunk; failures here are swallowed so a
                    // border problem does not abort the copy.
                    tgtRange.Borders[Excel.XlBordersIndex.xlEdgeLeft].LineStyle = Excel.XlLineStyle.xlContinuous;
                    tgtRange.Borders[Excel.XlBordersIndex.xlEdgeTop].LineStyle = Excel.XlLineStyle.xlContinuous;
                    tgtRange.Borders[Excel.XlBordersIndex.xlEdgeBottom].LineStyle = Excel.XlLineStyle.xlContinuous;
                    tgtRange.Borders[Excel.XlBordersIndex.xlEdgeRight].LineStyle = Excel.XlLineStyle.xlContinuous;
                    tgtRange.Borders[Excel.XlBordersIndex.xlInsideVertical].LineStyle = Excel.XlLineStyle.xlContinuous;
                    tgtRange.Borders[Excel.XlBordersIndex.xlInsideHorizontal].LineStyle = Excel.XlLineStyle.xlContinuous;
                } catch {}
            }
            catch(Exception ex)
            {
                // Wraps any error so Apply's handler can show it with a prefix; only the original
                // message is carried over.
                throw new Exception("复制数据时出错：" + ex.Message);
            }
        }

        /// <summary>
        /// 自动调整列宽
        /// </summary>
        private static void AutoFitColumns(Excel.Worksheet ws, int startCol, int endCol)
        {
            try
            {
                // Failures in autofit are ignored, since the layout is already in place.
                Excel.Range colRange = ws.Range[ws.Columns[startCol], ws.Columns[endCol]];
                colRange.AutoFit();
            }
            catch { }
        }
    }
}
