/*
 * Writes a DataGridView into the first sheet of a new workbook through Excel interop, then makes
 * Excel visible and leaves the workbook open and unsaved. One list of columns drives both the
 * header row and every data row, so headers and values stay aligned. Any failure along the way
 * ends in an error message box rather than an exception to the caller.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace JXCSystem.ERPSystem.Utils
{
    public static class ExcelExportHelper
    {
        /// <summary>
        /// 把列表导出为新工作簿中的一张表（表名为 sheetName，空则用 title）：第 1 行为标题（合并、加粗），
        /// 第 2 行为表头，其下为数据——只取可见列、按显示顺序，单元格值照原样写入（数字仍是数字）。完成后显示 Excel。
        /// </summary>
        public static void ExportDataGridView(DataGridView grid, string title, string sheetName = null)
        {
            try
            {
                var cols = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ToList();
                // n is at least 1, so the title and header ranges stay valid when no column is
                // visible; with zero columns both ranges cover just column A.
                int n = Math.Max(cols.Count, 1);
                var app = new Excel.Application();
                var ws = (Excel.Worksheet)app.Workbooks.Add().Worksheets[1];
                string name = string.IsNullOrEmpty(sheetName) ? title : sheetName;
                // Excel rejects sheet names longer than 31 characters, so a longer name is cut to
                // its first 31.
                ws.Name = name.Length > 31 ? name.Substring(0, 31) : name;

                ws.Cells[1, 1].Value2 = title;
                var titleRange = ws.Range[ws.Cells[1, 1], ws.Cells[1, n]];
                titleRange.Merge();
                titleRange.Font.Bold = true;
                titleRange.Font.Size = 14;
                titleRange.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;

                for (int c = 0; c < cols.Count; c++) ws.Cells[2, c + 1].Value2 = cols[c].HeaderText;
                var header = ws.Range[ws.Cells[2, 1], ws.Cells[2, n]];
                header.Font.Bold = true;
                header.Interior.Color = ColorTranslator.ToOle(ThemeColors.GridHeader);

                int r = 3;
                foreach (DataGridViewRow row in grid.Rows)
                {
                    // Skips the grid's blank placeholder row for new entries, so it does not
                    // become an empty sheet row.
                    if (row.IsNewRow) continue;
                    for (int c = 0; c < cols.Count; c++)
                    {
                        // cols[c].Index looks the cell up by the grid's own column position, while
                        // c + 1 places it by display order.
                        var v = row.Cells[cols[c].Index].Value;
                        // DBNull becomes null, so the cell is left empty.
                        ws.Cells[r, c + 1].Value2 = v is DBNull ? null : v;
                    }
                    r++;
                }
                ws.Columns.AutoFit();
                app.Visible = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
