/*
 * Holds one matched row: its worksheet, its row number and that row's cell values.
 */
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    public class MatchResult
    {
        public Excel.Worksheet Worksheet { get; set; }
        public int Row { get; set; }
        public object[] RowData { get; set; }
    }
}
