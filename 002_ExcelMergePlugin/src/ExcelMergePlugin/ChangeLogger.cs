/*
 * Records cell edits in Excel workbooks, writing them to a sheet named 操作日志 and to cell comments,
 * and keeps the on/off state and workbook scope in the current user's registry. Each selection
 * change fills a cache with the selected cells' current text, keyed by "Sheet!A1". The following
 * SheetChange reads that cache as the old value, writes one log row per non-empty new value, and
 * stores the new value back into the cache. Edits of more than 2000 cells become one summary row,
 * and selections of more than 20000 cells empty the cache instead of filling it. Start and
 * StopLogging attach or detach the two application-level handlers and save the settings, and the
 * event code swallows every exception so Excel keeps running.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;
using ExcelDna.Integration;

namespace ExcelMergePlugin
{
    [ComVisible(true)]
    public static partial class ChangeLogger
    {
        /// <summary>
        /// Subkey under HKEY_CURRENT_USER holding the three values named below, each stored as a
        /// string.
        /// </summary>
        private const string RegPath = @"SOFTWARE\DrareNo";
        private const string LoggingKeyName = "LoggingEnabled";
        private const string MonitorAllKeyName = "LoggingMonitorAll";
        /// <summary>
        /// Holds the allowed workbook names joined by WbNameSeparator, so "a.xlsx|b.xlsx" restores
        /// two names.
        /// </summary>
        private const string WbNamesKeyName = "LoggingWbNames";
        private const char WbNameSeparator = '|';

        /// <summary>
        /// The handler delegates are kept in fields so StopLogging can detach the same instances
        /// that were attached.
        /// </summary>
        private static Excel.AppEvents_SheetChangeEventHandler _sheetChangeHandler;
        private static Excel.AppEvents_SheetSelectionChangeEventHandler _selectionChangeHandler;
        private static Excel.AppEvents_WorkbookOpenEventHandler _wbOpenHandler;
        /// <summary>
        /// Guards Start and StartSilent, so the handlers are never attached twice while logging is
        /// on.
        /// </summary>
        private static bool _isLogging = false;
        private static bool _initialized = false;

        // 是否监视所有工作簿（默认监视）
        private static bool _monitorAll = true;
        // 监视的工作簿名称列表（_monitorAll=false 时生效）
        private static HashSet<string> _allowedWorkbookNames =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 缓存修改前的单元格值，用于详细日志
        private static Dictionary<string, string> _cellValueCache = new Dictionary<string, string>();

        /// <summary>
        /// Read-only views for the UI; changes to these flags go only through Start and
        /// StopLogging.
        /// </summary>
        public static bool IsLogging => _isLogging;
        public static bool MonitorAll => _monitorAll;

        /// <summary>
        /// 启动日志记录（静默模式，不显示弹窗，用于恢复设置）
        /// </summary>
        private static void StartSilent()
        {
            // Unlike Start, this changes neither the scope fields nor the registry, so the caller
            // must set _monitorAll and _allowedWorkbookNames first.
            if (_isLogging) return;

            Excel.Application excelApp = (Excel.Application)ExcelDnaUtil.Application;

            EnsureHandlersCreated();

            // Both handlers are attached before the flag is set; OnSheetChange does not read
            // _isLogging, so once attached it logs regardless of the flag.
            excelApp.SheetSelectionChange += _selectionChangeHandler;
            excelApp.SheetChange          += _sheetChangeHandler;

            _isLogging = true;
        }

        /// <summary>
        /// 启动日志记录，增加监视范围参数
        /// </summary>
        /// <param name="monitorAll">true=监视所有工作簿，false=仅监视指定工作簿</param>
        /// <param name="workbookNames">指定的工作簿名称列表（monitorAll=false 时有效）</param>
        public static void Start(bool monitorAll, List<string> workbookNames)
        {
            // If logging is already running, only the scope is replaced and saved; the handlers
            // are not attached again, which would log every edit twice.
            if (_isLogging)
            {
                // 已在运行时允许更改监视范围
                _monitorAll = monitorAll;
                _allowedWorkbookNames.Clear();
                // When monitorAll is true the name set stays empty; a null list with monitorAll
                // false leaves it empty too, so OnSheetChange then skips every workbook.
                if (!monitorAll && workbookNames != null)
                    foreach (var n in workbookNames) _allowedWorkbookNames.Add(n);
                SaveAllSettings();
                return;
            }

            _monitorAll = monitorAll;
            _allowedWorkbookNames.Clear();
            if (!monitorAll && workbookNames != null)
                foreach (var n in workbookNames) _allowedWorkbookNames.Add(n);

            Excel.Application excelApp = (Excel.Application)ExcelDnaUtil.Application;

            EnsureHandlersCreated();

            excelApp.SheetSelectionChange += _selectionChangeHandler;
            excelApp.SheetChange          += _sheetChangeHandler;

            _isLogging = true;

            // Saved after _isLogging becomes true, because SaveAllSettings writes the scope only
            // while logging is on.
            SaveAllSettings();

            string scope = monitorAll ? "所有工作簿" : $"指定工作簿（{_allowedWorkbookNames.Count}个）";
            MessageBoxHelper.SafeShow($"日志记录已启动！\n\n范围：{scope}\n单元格修改将被记录到\"操作日志\"工作表。\n指定工作簿重启后自动保持记录。");
        }

        /// <summary>
        /// 停止日志记录
        /// </summary>
        public static void StopLogging()
        {
            // Removal only happens while logging is on; the null checks cover handlers that were
            // never created.
            if (!_isLogging) return;

            Excel.Application excelApp = (Excel.Application)ExcelDnaUtil.Application;

            if (_sheetChangeHandler != null)
                excelApp.SheetChange -= _sheetChangeHandler;
            if (_selectionChangeHandler != null)
                excelApp.SheetSelectionChange -= _selectionChangeHandler;

            _isLogging = false;
            // The cache is emptied so old values captured before stopping are not reported as
            // original content after a restart.
            _cellValueCache.Clear();

            // With _isLogging now false, only the "0" flag is written; the previously stored scope
            // values remain in the registry.
            SaveAllSettings();

            MessageBoxHelper.SafeShow("日志记录已停止。");
        }

        /// <summary>
        /// 获取当前监视列表中的工作簿名称（用于 UI 显示）
        /// </summary>
        public static List<string> GetMonitoredWorkbookNames()
            => new List<string>(_allowedWorkbookNames);

        /// <summary>
        /// 将数字列号（1开始）转换为 Excel 字母列号（如 1→A，26→Z，27→AA）
        /// </summary>
        private static string ColumnLetter(int col)
        {
            // Base-26 conversion without a zero digit, which is why each step subtracts 1: for 28,
            // rem=27%26=1 gives "B" and col becomes 1, then rem=0 gives "A", so the result is
            // "AB".
            string result = "";
            while (col > 0)
            {
                int rem = (col - 1) % 26;
                result = ((char)('A' + rem)).ToString() + result;
                col = (col - 1) / 26;
            }
            return result;
        }

        /// <summary>
        /// 获取或创建"操作日志"工作表，返回日志工作表。
        /// 首次创建时自动插入表头行。
        /// </summary>
        private static Excel.Worksheet GetOrCreateLogSheet(Excel.Workbook wb)
        {
            // 尝试查找现有的"操作日志"工作表
            foreach (Excel.Worksheet ws in wb.Sheets)
            {
                // The name match is exact, so a sheet named differently is not reused and a new
                // sheet is added.
                if (ws.Name == "操作日志") return ws;
            }

            // 创建新的日志工作表
            Excel.Worksheet logSheet = (Excel.Worksheet)wb.Sheets.Add(
                After: wb.Sheets[wb.Sheets.Count],
                Type: Type.Missing, Count: Type.Missing, Before: Type.Missing);
            // Setting the name fails if a sheet with the same name exists; callers catch that
            // exception.
            logSheet.Name = "操作日志";

            // 写入表头
            logSheet.Cells[1, 1] = "序号";
            // Seven header columns, in the same order as the seven values written by
            // LogSummaryChange and OnSheetChange.
            logSheet.Cells[1, 2] = "操作时间";
            logSheet.Cells[1, 3] = "工作表";
            logSheet.Cells[1, 4] = "单元格地址";
            logSheet.Cells[1, 5] = "原内容";
            logSheet.Cells[1, 6] = "新内容";
            logSheet.Cells[1, 7] = "电脑名称";
            return logSheet;
        }

        /// <summary>
        /// 查找"操作日志"工作表最后一行的下一行。
        /// </summary>
        private static int GetNextLogRow(Excel.Worksheet logSheet)
        {
            // Finds the last filled cell in column A by jumping up from the bottom row, so the
            // count depends only on column A.
            try
            {
                Excel.Range lastCell = logSheet.Cells[logSheet.Rows.Count, 1];
                int lastRow = lastCell.get_End(Excel.XlDirection.xlUp).Row;
                // 如果最后一行就是表头且可能为空，则从第2行开始
                if (lastRow <= 2 && logSheet.Cells[2, 1].Value == null) return 2;
                return lastRow + 1;
            }
            catch
            {
                // Any failure, for example while reading the sheet, falls back to row 2, where a
                // new row can overwrite an existing entry.
                return 2;
            }
        }

        /// <summary>
        /// 批量修改摘要记录（cellCount 超过阈值时使用，避免逐格记录导致卡顿）
        /// </summary>
        private static void LogSummaryChange(Excel.Workbook wb, Excel.Worksheet ws, Excel.Range target, long cellCount)
        {
            try
            {
                string changeTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string machineName = Environment.MachineName;
                string wsName = ws.Name;
                // Unlike per-cell rows, this address carries the sheet prefix, e.g.
                // "Sheet1!A1:D600".
                string cellAddress = wsName + "!" + target.get_Address(false, false, Excel.XlReferenceStyle.xlA1);

                Excel.Worksheet logWs = GetOrCreateLogSheet(wb);
                int nextRow = GetNextLogRow(logWs);
                // Row 2 is the first data row under the header, so its sequence number is 1.
                int seqNum = nextRow - 1;

                Excel.Range rowRange = logWs.get_Range(
                    logWs.Cells[nextRow, 1],
                    logWs.Cells[nextRow, 7]);
                // The whole row is written through one 1×7 array assignment rather than seven
                // separate cell writes.
                rowRange.Value = new object[,] {
                    {
                        seqNum,
                        changeTime,
                        wsName,
                        cellAddress,
                        "(批量修改)",
                        $"(涉及约{cellCount}个单元格)",
                        machineName
                    }
                };

                // Columns A through G are auto-fitted and left-aligned after every write,
                // including this summary row.
                Excel.Range fitRange = logWs.get_Range(
                    logWs.Columns["A:A"],
                    logWs.Columns["G:G"]);
                fitRange.EntireColumn.AutoFit();
                fitRange.HorizontalAlignment = Excel.XlHAlign.xlHAlignLeft;
            }
            catch { /* 日志写失败不影响主流程 */ }
        }

        // ---------- 事件处理 ----------

        /// <summary>
        /// 工作簿打开时恢复日志设置
        /// </summary>
        private static void OnWorkbookOpen(Excel.Workbook wb)
        {
            try
            {
                // Any exception from Initialize is swallowed so that opening a workbook is never
                // interrupted.
                Initialize();
            }
            catch { }
        }

        /// <summary>
        /// 选区变化时缓存选中单元格的当前值，作为修改前的原内容
        /// </summary>
        private static void OnSheetSelectionChange(object sh, Excel.Range target)
        {
            try
            {
                if (target == null) return;
                Excel.Worksheet ws = target.Worksheet;
                if (ws == null) return;

                // 整行/整列或大范围选择时只取已用区域
                Excel.Range range = target;
                try
                {
                    long totalRows = ws.Rows.Count;
                    long totalCols = ws.Columns.Count;
                    // For areas over 5000 cells, or whole rows or columns, only the part inside
                    // UsedRange is read; selecting a full column of about a million rows then
                    // reads only the filled rows.
                    if ((long)target.Rows.Count * target.Columns.Count > 5000L
                        || target.Rows.Count == totalRows
                        || target.Columns.Count == totalCols)
                    {
                        Excel.Range used = ws.UsedRange;
                        if (used != null)
                            range = ws.Application.Intersect(target, used);
                    }
                }
                catch { }

                if (range == null) return;

                long cellCount = (long)range.Rows.Count * range.Columns.Count;
                // Above 20000 cells nothing is cached and the whole cache is emptied, so a
                // following edit logs its old values as "(无)".
                if (cellCount > 20000L)
                {
                    _cellValueCache.Clear();
                    return;
                }

                // A single cell returns a scalar Value rather than an array, so it has its own
                // path; its key is built from the address, e.g. "Sheet1!B3".
                if (cellCount == 1L)
                {
                    string sheetName = null;
                    try { sheetName = range.Worksheet?.Name; } catch { }
                    string key = (!string.IsNullOrEmpty(sheetName) ? sheetName + "!" : "")
                        + range.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                    object value = range.Value;
                    _cellValueCache[key] = value?.ToString() ?? "";
                }
                else
                {
                    // Excel returns multi-cell values as a 1-based array, hence the +1 offsets
                    // below; row and column numbers come from the range's top-left cell.
                    object[,] values = range.Value as object[,];
                    if (values == null) return;

                    int rowCount = values.GetLength(0);
                    int colCount = values.GetLength(1);
                    int startRow = range.Row;
                    int startCol = range.Column;

                    string sheetName = null;
                    try { sheetName = range.Worksheet?.Name; } catch { }

                    for (int r = 0; r < rowCount; r++)
                    {
                        for (int c = 0; c < colCount; c++)
                        {
                            int row = startRow + r;
                            int col = startCol + c;
                            // These keys must match the form built in OnSheetChange ("Sheet!" plus
                            // column letters and row), or old values would never be found.
                            string key = (!string.IsNullOrEmpty(sheetName) ? sheetName + "!" : "")
                                + ColumnLetter(col) + row.ToString();
                            object v = values[r + 1, c + 1];
                            _cellValueCache[key] = v?.ToString() ?? "";
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// 单元格内容修改时写入日志工作表，并在单元格批注中追加修改记录
        /// </summary>
        private static void OnSheetChange(object sh, Excel.Range target)
        {
            try
            {
                if (target == null) return;
                Excel.Worksheet ws = target.Worksheet;
                if (ws == null) return;
                // Writes to the log sheet also raise SheetChange, and this return keeps the log
                // from recording its own entries.
                if (ws.Name == "操作日志") return;

                Excel.Workbook wb = ws.Parent as Excel.Workbook;
                if (wb == null) return;

                // In workbook-list mode only names in the case-insensitive set are logged; a name
                // that cannot be read is skipped.
                if (!_monitorAll)
                {
                    string wbName = null;
                    try { wbName = wb.Name; } catch { }
                    if (wbName == null || !_allowedWorkbookNames.Contains(wbName)) return;
                }

                // 整行/整列修改时只取已用区域
                Excel.Range range = target;
                try
                {
                    long totalRows = ws.Rows.Count;
                    long totalCols = ws.Columns.Count;
                    bool fullRows = target.Rows.Count == totalRows;
                    bool fullCols = target.Columns.Count == totalCols;
                    // Whole-row or whole-column edits, such as clearing a column, are cut to the
                    // used area; if nothing remains there, nothing is logged.
                    if (fullRows | fullCols)
                    {
                        Excel.Range used = ws.UsedRange;
                        if (used != null)
                            range = wb.Application.Intersect(target, used);
                        if (range == null) return;
                    }
                }
                catch { }

                long cellCount = (long)range.Rows.Count * range.Columns.Count;
                // More than 2000 changed cells produce one summary row, with no per-cell comments
                // and no cache update.
                if (cellCount > 2000L)
                {
                    LogSummaryChange(wb, ws, range, cellCount);
                    return;
                }

                string changeTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                string machineName = Environment.MachineName;
                string wsName = ws.Name;

                object[,] values = range.Value as object[,];
                // A single cell again returns a scalar, so it is wrapped into a 1×1 array with
                // lower bounds of 1, matching Excel's own arrays; a single cell with a null value
                // is not logged.
                if (values == null && cellCount == 1L)
                {
                    object single = range.Value;
                    if (single == null) return;
                    values = (object[,])Array.CreateInstance(typeof(object), new[] { 1, 1 }, new[] { 1, 1 });
                    values[1, 1] = single;
                }
                if (values == null) return;

                int rowCount = values.GetLength(0);
                int colCount = values.GetLength(1);
                // The lower bounds are read instead of assumed, so both the wrapped array and
                // Excel's arrays are indexed correctly.
                int rowBase = values.GetLowerBound(0);
                int colBase = values.GetLowerBound(1);
                if (rowCount == 0 || colCount == 0) return;

                int startRow = range.Row;
                int startCol = range.Column;

                Excel.Worksheet logWs = GetOrCreateLogSheet(wb);
                int nextRow = GetNextLogRow(logWs);
                // The first new row's sequence number; each logged cell adds 1, so the sequence
                // follows the row numbers.
                int seqStart = nextRow - 1;

                var logRows = new List<object[]>();
                int logged = 0;

                for (int r = 0; r < rowCount; r++)
                {
                    for (int c = 0; c < colCount; c++)
                    {
                        object v = values[rowBase + r, colBase + c];
                        // Empty or whitespace-only new values are skipped, so clearing a cell
                        // produces no row, no comment and no cache update.
                        if (v == null) continue;
                        string newValue = v.ToString().Trim();
                        if (string.IsNullOrEmpty(newValue)) continue;

                        int row = startRow + r;
                        int col = startCol + c;
                        string cacheKey = wsName + "!" + ColumnLetter(col) + row.ToString();
                        string address = ColumnLetter(col) + row.ToString();

                        string oldValue;
                        // "(空)" means the cell was cached as empty before the edit; "(无)" means no
                        // cached value existed, e.g. when it was edited without being selected
                        // first.
                        if (_cellValueCache.TryGetValue(cacheKey, out string cached) && cached != null)
                            oldValue = cached == "" ? "(空)" : cached;
                        else
                            oldValue = "(无)";

                        // Storing the new value lets a second edit of the same cell, without
                        // reselecting it, report the first edit's value as its old content.
                        _cellValueCache[cacheKey] = newValue;
                        logRows.Add(new object[] { seqStart + logged, changeTime, wsName, address, oldValue, newValue, machineName });

                        // 在单元格批注中追加修改记录
                        try
                        {
                            Excel.Range cell = ws.Cells[row, col] as Excel.Range;
                            if (cell != null)
                            {
                                // Each change becomes one comment line; earlier lines are kept, so
                                // a cell's comment grows into its own change history.
                                string note = "时间:" + changeTime + " | 原:" + oldValue + " → 新:" + newValue + " | 电脑:" + machineName;
                                string existing = "";
                                try
                                {
                                    if (cell.Comment != null)
                                        existing = cell.Comment.Text();
                                }
                                catch { }
                                string text = string.IsNullOrEmpty(existing) ? note : existing + "\n" + note;
                                // The existing comment is deleted and re-added with the joined
                                // text, since AddComment is called on a cell whose comment was
                                // removed first.
                                try { cell.Comment?.Delete(); } catch { }
                                cell.AddComment(text);
                                cell.Comment.Shape.TextFrame.AutoSize = true;
                                Marshal.ReleaseComObject(cell);
                            }
                        }
                        catch { }

                        // The count goes up even if the comment step failed, because the log row
                        // was already queued above.
                        logged++;
                    }
                }

                if (logged > 0)
                {
                    // The queued rows are copied into a 2-D block so the log sheet gets a single
                    // Range.Value assignment instead of one write per cell.
                    object[,] block = new object[logged, 7];
                    for (int i = 0; i < logged; i++)
                    {
                        for (int j = 0; j < 7; j++)
                        {
                            block[i, j] = logRows[i][j];
                        }
                    }

                    // The target spans exactly logged rows, e.g. 3 entries starting at row 5 fill
                    // A5:G7.
                    Excel.Range destRange = logWs.get_Range(
                        logWs.Cells[nextRow, 1],
                        logWs.Cells[nextRow + logged - 1, 7]);
                    destRange.Value = block;

                    try
                    {
                        Excel.Range fitRange = logWs.get_Range(
                            logWs.Columns["A:A"],
                            logWs.Columns["G:G"]);
                        fitRange.EntireColumn.AutoFit();
                        fitRange.HorizontalAlignment = Excel.XlHAlign.xlHAlignLeft;
                    }
                    catch { }

                    Marshal.ReleaseComObject(destRange);
                }
            }
            catch { }
        }

        // ---------- 持久化存储 ----------
        private static bool IsLoggingSavedEnabled()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    // Only the exact string "1" counts as enabled; a missing key, a missing value
                    // or a read error gives false.
                    return key?.GetValue(LoggingKeyName)?.ToString() == "1";
                }
            }
            catch { return false; }
        }

        private static bool IsMonitorAllSaved()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    // 兼容旧版本：若键不存在则默认监视所有
                    return key?.GetValue(MonitorAllKeyName)?.ToString() != "0";
                }
            }
            catch { return true; }
        }

        private static HashSet<string> LoadWbNamesFromRegistry()
        {
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    string saved = key?.GetValue(WbNamesKeyName)?.ToString();
                    if (!string.IsNullOrEmpty(saved))
                    {
                        // Parts are trimmed and empty parts dropped, so "a.xlsx| |b.xlsx" gives
                        // two names; the set ignores case, as the live one does.
                        foreach (var part in saved.Split(WbNameSeparator))
                        {
                            var trimmed = part.Trim();
                            if (!string.IsNullOrEmpty(trimmed))
                                result.Add(trimmed);
                        }
                    }
                }
            }
            catch { }
            return result;
        }

        private static void SaveWbNamesToRegistry()
        {
            try
            {
                // CreateSubKey opens the key, creating it if needed, so the first save also works
                // when the key is absent.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegPath))
                {
                    // All current names are joined by the separator, so an empty set stores an
                    // empty string.
                    var saved = string.Join(WbNameSeparator.ToString(), _allowedWorkbookNames);
                    key.SetValue(WbNamesKeyName, saved);
                }
            }
            catch { }
        }

        /// <summary>统一保存当前日志设置</summary>
        private static void SaveAllSettings()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegPath))
                {
                    // The on/off flag is always written, while scope and names are written only
                    // when logging is on, and names only in workbook-list mode.
                    key.SetValue(LoggingKeyName, _isLogging ? "1" : "0");
                    if (_isLogging)
                    {
                        key.SetValue(MonitorAllKeyName, _monitorAll ? "1" : "0");
                        if (!_monitorAll)
                            SaveWbNamesToRegistry();
                    }
                }
            }
            catch { }
        }

        // ---------- 共享消息框工具 ----------
        private static class MessageBoxHelper
        {
            /// <summary>
            /// Shows an OK box with an information icon and swallows any exception, so a failed
            /// dialog never stops the caller.
            /// </summary>
            public static void SafeShow(string msg)
            {
                try
                {
                    System.Windows.Forms.MessageBox.Show(msg, "提示",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Asterisk);
                }
                catch { }
            }
        }
    }
}
