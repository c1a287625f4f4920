/*
 * Marks rows of an Excel worksheet whose date column falls due: for each data row it writes a
 * due-state text into a result column and, in popup mode, colours the row, while collecting a
 * summary line per due row. ExecuteReminder runs a check on the active sheet and reports it in a
 * message box; in popup mode it first stores the columns and day window in a hidden worksheet of
 * the workbook. AutoCheckOnOpen reads that hidden sheet back when a workbook opens, reruns the
 * same check and lists the upcoming items. Both paths share DoCheckAndMark.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Excel = Microsoft.Office.Interop.Excel;
using System.Windows.Forms;
using System.Drawing;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 到期提醒功能
    /// 核心逻辑：选择日期列和结果列 → 逐行判断日期 → 已过期/即将到期打"标注"
    /// </summary>
    public static class ReminderService
    {
        /// <summary>
        /// Name of the hidden sheet that carries the settings inside the workbook, as key/value
        /// pairs in columns A and B of rows 1 to 5; SaveSettings, TryLoadSettings and
        /// ClearSettingsSilent all find it by this exact name.
        /// </summary>
        private const string SettingsSheetName = "_DZY提醒设置";
        
        /// <summary>
        /// 执行一次到期检查（手动或自动共用）
        /// </summary>
        public static void ExecuteReminder(Excel.Application excelApp, string dateColumnLetter, string resultColumnLetter, int daysBefore, ReminderAlertMode alertMode, bool showResult = true)
        {
            // Only a worksheet qualifies; when the active sheet is of another kind the cast yields
            // null and the method returns without any message.
            Excel.Worksheet ws = excelApp.ActiveSheet as Excel.Worksheet;
            if (ws == null) return;
            string sheetName = ws.Name;
            
            // 弹窗模式保存设置
            if (alertMode == ReminderAlertMode.Popup)
            {
                Excel.Workbook wb = excelApp.ActiveWorkbook;
                if (wb != null)
                {
                    // ws was taken before this call, so the check still runs on the user's sheet
                    // even though SaveSettings inserts a new sheet into the workbook.
                    SaveSettings(wb, sheetName, dateColumnLetter, resultColumnLetter, daysBefore);
                }
            }

            var results = DoCheckAndMark(excelApp, ws, dateColumnLetter, resultColumnLetter, daysBefore, alertMode);

            // With showResult false the sheet has still been updated by DoCheckAndMark; only the
            // feedback dialog is skipped.
            if (!showResult) return;

            // 弹窗反馈
            if (alertMode == ReminderAlertMode.Popup)
            {
                if (results.Count > 0)
                {
                    var sb = new StringBuilder();
                    // The list covers expired, due-today and upcoming rows alike, one line per row
                    // as built in DoCheckAndMark; more than five entries switch the icon to a
                    // warning.
                    sb.AppendLine($"设置已保存！发现 {results.Count} 个即将到期或已过期的项目：\n");
                    sb.AppendLine($"工作表：{ws.Name}");
                    foreach (var r in results)
                    {
                        sb.AppendLine($"  {r}");
                    }
                    sb.AppendLine($"\n结果已写入 {resultColumnLetter} 列。");
                    sb.AppendLine($"\n以后每次打开此工作簿都会自动弹窗提醒。");
                    System.Windows.Forms.MessageBox.Show(
                        sb.ToString(),
                        "到期提醒",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        results.Count > 5 ? System.Windows.Forms.MessageBoxIcon.Warning : System.Windows.Forms.MessageBoxIcon.Information
                    );
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show(
                        $"设置已保存！\n工作表：{ws.Name}\n当前在 {daysBefore} 天内没有即将到期的项目。\n结果已写入 {resultColumnLetter} 列。\n以后每次打开此工作簿都会自动弹窗提醒。",
                        "到期提醒",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information
                    );
                }
            }
            else
            {
                // Outside popup mode no settings are saved and DoCheckAndMark writes text without
                // colouring, so this message only reports the count.
                string resultMessage;
                if (results.Count > 0)
                {
                    resultMessage = $"完成！发现 {results.Count} 个即将到期或已过期的项目，\n已在 {resultColumnLetter} 列标注并用颜色突出显示。";
                }
                else
                {
                    resultMessage = $"完成！在 {daysBefore} 天内没有即将到期的项目。\n结果已写入 {resultColumnLetter} 列。";
                }
                System.Windows.Forms.MessageBox.Show(
                    resultMessage,
                    "到期提醒",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Information
                );
            }
        }
        
        /// <summary>
        /// 打开工作簿时触发：读取保存的设置并自动检查
        /// </summary>
        public static void AutoCheckOnOpen(Excel.Application excelApp, Excel.Workbook wb)
        {
            try
            {
                // A false result covers a missing settings sheet, an empty date or result column,
                // a day window that is not a positive integer, or any COM error while reading.
                if (!TryLoadSettings(wb, out string sheetName, out string dateColumn, out string resultColumn, out int daysBefore, out string mode))
                {
                    return; // 没有保存过提醒设置，跳过
                }
                
                // 只有弹窗模式才在打开时自动弹提醒
                if (mode != "Popup")
                {
                    // SaveSettings always writes Popup into B5, so any other value there ends the
                    // check before the sheet is touched.
                    return;
                }
                
                // 尝试切换到对应的工作表
                Excel.Worksheet ws = null;
                // Looks up the saved sheet by exact name; if the name is blank or no sheet
                // matches, the check falls back to the active sheet and applies the saved column
                // letters there.
                if (!string.IsNullOrEmpty(sheetName))
                {
                    try
                    {
                        foreach (Excel.Worksheet sheet in wb.Worksheets)
                        {
                            if (sheet.Name == sheetName)
                            {
                                ws = sheet;
                                break;
                            }
                        }
                    }
                    catch { }
                }
                if (ws == null)
                {
                    ws = wb.ActiveSheet as Excel.Worksheet;
                }
                if (ws == null) return;
                
                // 执行弹窗检查
                var results = DoCheckAndMark(excelApp, ws, dateColumn, resultColumn, daysBefore, ReminderAlertMode.Popup);

                // 弹窗
                var warnings = results.FindAll(r => r.Contains("还有") && r.Contains("天到期"));
                // Only upcoming entries, whose text reads 还有N天到期, pass this filter; expired and
                // due-today rows are written and coloured on the sheet but left out of the dialog,
                // and if none are upcoming no dialog appears at all.
                if (warnings.Count > 0)
                {
                    var sb = new StringBuilder();
                    sb.AppendLine($"到期提醒：发现 {warnings.Count} 个即将到期的项目：\n");
                    sb.AppendLine($"工作表：{ws.Name}");
                    foreach (var r in warnings)
                    {
                        sb.AppendLine($"  {r}");
                    }
                    sb.AppendLine($"\n（结果已更新到 {resultColumn} 列）");

                    System.Windows.Forms.MessageBox.Show(
                        sb.ToString(),
                        "到期提醒",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        warnings.Count > 5 ? System.Windows.Forms.MessageBoxIcon.Warning : System.Windows.Forms.MessageBoxIcon.Information
                    );
                }
            }
            catch
            {
                // 打开时自动提醒失败不要弹错误框，打扰用户
            }
        }
        
        /// <summary>
        /// 核心逻辑：判断日期，已过期/今天到期/即将到期写入结果列并标注
        /// </summary>
        private static List<string> DoCheckAndMark(Excel.Application excelApp, Excel.Worksheet ws, string dateColumnLetter, string resultColumnLetter, int daysBefore, ReminderAlertMode alertMode)
        {
            var marks = new List<string>();
            
            // The data area is the worksheet's UsedRange; its first row is treated as a header and
            // its column span sets how wide each coloured row is.
            Excel.Range usedRange = ws.UsedRange;
            if (usedRange == null) return marks;
            
            int dateColNum = ColumnLetterToNumber(dateColumnLetter);
            int resultColNum = ColumnLetterToNumber(resultColumnLetter);
            
            int totalRows = usedRange.Rows.Count;
            int firstRow = usedRange.Row;
            int firstCol = usedRange.Column;
            // Example: a used range of B3:F10 gives firstRow 3, totalRows 8, lastRow 10 and
            // firstCol 2, and its 5 columns give lastCol 6; rows 4 to 10 are then checked.
            int lastRow = firstRow + totalRows - 1;
            
            // 计算 lastCol：取实际数据范围的最后一列，确保整行着色时不遗漏
            int lastCol = firstCol + usedRange.Columns.Count - 1;
            // A date column outside that span returns an empty list with nothing written; an empty
            // column letter converts to 0 and ends here too.
            if (dateColNum < firstCol || dateColNum > lastCol)
            {
                // 日期列在数据范围外，不处理
                return marks;
            }
            // 确保结果列也包含在着色范围内
            if (resultColNum > lastCol)
            {
                // Example: with lastCol 6 (F) and result column H (8), colouring runs from
                // firstCol through H so the result cell is tinted along with the data.
                lastCol = resultColNum;
            }
            
            // Today at midnight; comparing against whole dates makes dayDiff a count of calendar
            // days.
            DateTime today = DateTime.Today;
            // 浅红色（已过期整行用浅红背景）
            int bgRed = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(255, 200, 200));
            // 浅黄色（今天到期或即将到期用浅黄背景）
            int bgYellow = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.FromArgb(255, 255, 180));
            
            // 关闭屏幕刷新以提高性能
            bool originalScreenUpdating = excelApp.ScreenUpdating;
            // Screen updating is turned off for the row loop and put back to its earlier value in
            // the finally block, even if the loop throws.
            excelApp.ScreenUpdating = false;
            
            try
            {
                // Starts one row below the first used row, which is taken to be the header.
                for (int row = firstRow + 1; row <= lastRow; row++)
                {
                    try
                    {
                        Excel.Range dateCell = ws.Cells[row, dateColNum] as Excel.Range;
                        if (dateCell == null) continue;
                        
                        object cellValue = dateCell.Value;
                        // Blank date cells are skipped and their result cells are left unchanged.
                        if (cellValue == null) continue;
                        
                        DateTime cellDate;
                        
                        // 处理日期值
                        if (cellValue is DateTime dt)
                        {
                            cellDate = dt;
                        }
                        else if (cellValue is double serial)
                        {
                            // OLE日期
                            cellDate = DateTime.FromOADate(serial);
                        }
                        else if (DateTime.TryParse(cellValue.ToString(), out DateTime parsed))
                        {
                            // Text values are parsed with the current culture's date formats; text
                            // that does not parse skips the row without writing anything.
                            cellDate = parsed;
                        }
                        else
                        {
                            continue;
                        }
                        
                        // Dropping the time matters for past dates: yesterday at 18:00 against
                        // today's midnight is -6 hours, whose Days is 0, but after truncation the
                        // difference is -1 and the row counts as expired.
                        cellDate = cellDate.Date;
                        int dayDiff = (cellDate - today).Days;
                        
                        // 结果列
                        Excel.Range resultCell = ws.Cells[row, resultColNum] as Excel.Range;
                        if (resultCell == null) continue;
                        
                        // Example: a date three days past gives dayDiff -3 and writes 已过期3天.
                        if (dayDiff < 0)
                        {
                            // 已过期
                            string text = $"已过期{Math.Abs(dayDiff)}天";
                            resultCell.Value = text;
                            if (alertMode == ReminderAlertMode.Popup)
                            {
                                // Colour spans the whole data row from firstCol to lastCol, and
                                // only in popup mode; other modes write the text alone.
                                var dataRange = ws.Range[ws.Cells[row, firstCol], ws.Cells[row, lastCol]];
                                dataRange.Interior.Color = bgRed;
                                resultCell.Font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.DarkRed);
                                resultCell.Font.Bold = true;
                            }
                            marks.Add($"行{row}: {cellDate:yyyy-MM-dd} - {text}");
                        }
                        else if (dayDiff == 0)
                        {
                            // 今天到期
                            resultCell.Value = "今天到期";
                            if (alertMode == ReminderAlertMode.Popup)
                            {
                                var dataRange = ws.Range[ws.Cells[row, firstCol], ws.Cells[row, lastCol]];
                                dataRange.Interior.Color = bgYellow;
                                resultCell.Font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.DarkOrange);
                                resultCell.Font.Bold = true;
                            }
                            marks.Add($"行{row}: {cellDate:yyyy-MM-dd} - 今天到期");
                        }
                        else if (dayDiff <= daysBefore)
                        {
                            // 即将到期
                            string text = $"还有{dayDiff}天到期";
                            // With daysBefore 7, a date seven days ahead writes 还有7天到期 and is
                            // listed; eight days ahead falls through to the plain text below and
                            // is not listed.
                            resultCell.Value = text;
                            if (alertMode == ReminderAlertMode.Popup)
                            {
                                var dataRange = ws.Range[ws.Cells[row, firstCol], ws.Cells[row, lastCol]];
                                dataRange.Interior.Color = bgYellow;
                                resultCell.Font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.DarkOrange);
                                resultCell.Font.Bold = true;
                            }
                            marks.Add($"行{row}: {cellDate:yyyy-MM-dd} - {text}");
                        }
                        else
                        {
                            // Rows beyond the window still get a day count, but without colouring
                            // and without an entry in the returned list.
                            resultCell.Value = $"还有{dayDiff}天";
                        }
                    }
                    catch
                    {
                        // 单行处理失败不影响整体
                    }
                }
            }
            finally
            {
                excelApp.ScreenUpdating = originalScreenUpdating;
            }
            
            return marks;
        }
        
        #region 到期提醒设置持久化
        
        public static void SaveSettings(Excel.Workbook wb, string sheetName, string dateColumn, string resultColumn, int daysBefore)
        {
            // Removing any earlier settings sheet first keeps the new sheet's name from clashing,
            // since Excel refuses two sheets with the same name.
            ClearSettingsSilent(wb);
            Excel.Worksheet settingsSheet = null;
            try
            {
                settingsSheet = wb.Worksheets.Add() as Excel.Worksheet;
                settingsSheet.Name = SettingsSheetName;
                settingsSheet.Visible = Excel.XlSheetVisibility.xlSheetHidden;
                settingsSheet.Cells[1, 1] = "SheetName";
                settingsSheet.Cells[1, 2] = sheetName;
                settingsSheet.Cells[2, 1] = "DateColumn";
                settingsSheet.Cells[2, 2] = dateColumn;
                settingsSheet.Cells[3, 1] = "ResultColumn";
                settingsSheet.Cells[3, 2] = resultColumn;
                settingsSheet.Cells[4, 1] = "DaysBefore";
                settingsSheet.Cells[4, 2] = daysBefore;
                settingsSheet.Cells[5, 1] = "Mode";
                // Mode is always stored as Popup here, which is the value AutoCheckOnOpen
                // requires.
                settingsSheet.Cells[5, 2] = "Popup"; // 默认
            }
            catch
            {
                // On any failure a half-written settings sheet is deleted so a later load does not
                // find incomplete values; errors from the delete itself are ignored.
                if (settingsSheet != null)
                {
                    try { settingsSheet.Delete(); } catch { }
                }
            }
        }
        
        /// <summary>
        /// Returns true only when the settings sheet exists and holds a non-empty date column, a
        /// non-empty result column and a positive day count; sheetName and mode may still be null
        /// on success.
        /// </summary>
        public static bool TryLoadSettings(Excel.Workbook wb, out string sheetName, out string dateColumn, out string resultColumn, out int daysBefore, out string mode)
        {
            sheetName = null;
            dateColumn = null;
            resultColumn = null;
            daysBefore = 0;
            mode = null;
            
            try
            {
                foreach (Excel.Worksheet ws in wb.Worksheets)
                {
                    if (ws.Name == SettingsSheetName)
                    {
                        sheetName = (ws.Cells[1, 2] as Excel.Range)?.Value?.ToString();
                        dateColumn = (ws.Cells[2, 2] as Excel.Range)?.Value?.ToString();
                        resultColumn = (ws.Cells[3, 2] as Excel.Range)?.Value?.ToString();
                        // A value that is not an integer leaves daysBefore at 0, which makes the
                        // method return false; a stored 0 does the same.
                        int.TryParse((ws.Cells[4, 2] as Excel.Range)?.Value?.ToString(), out daysBefore);
                        mode = (ws.Cells[5, 2] as Excel.Range)?.Value?.ToString();
                        return !string.IsNullOrEmpty(dateColumn)
                            && !string.IsNullOrEmpty(resultColumn)
                            && daysBefore > 0;
                    }
                }
            }
            catch { }
            
            return false;
        }
        
        /// <summary>
        /// Public entry that removes the settings sheet; any error is swallowed, and a workbook
        /// without settings is left as it is.
        /// </summary>
        public static void ClearSettings(Excel.Workbook wb)
        {
            ClearSettingsSilent(wb);
        }
        
        #endregion
        
        #region Helpers
        
        private static void ClearSettingsSilent(Excel.Workbook wb)
        {
            try
            {
                foreach (Excel.Worksheet ws in wb.Worksheets)
                {
                    if (ws.Name == SettingsSheetName)
                    {
                        // The loop stops at the first match because sheet names within a workbook
                        // are unique.
                        ws.Visible = Excel.XlSheetVisibility.xlSheetVisible;
                        ws.Delete();
                        break;
                    }
                }
            }
            catch { }
        }
        
        /// <summary>
        /// Reads letters as base 26 with A = 1 and no zero digit: A gives 1, Z gives 26, AA gives
        /// 1*26+1 = 27 and AB gives 28; lowercase is accepted through ToUpper, and an empty string
        /// gives 0.
        /// </summary>
        private static int ColumnLetterToNumber(string columnLetter)
        {
            int sum = 0;
            string upper = columnLetter.ToUpper();
            for (int i = 0; i < upper.Length; i++)
            {
                char c = upper[i];
                sum = sum * 26 + (c - 'A' + 1);
            }
            return sum;
        }
        
        #endregion
    }
}
