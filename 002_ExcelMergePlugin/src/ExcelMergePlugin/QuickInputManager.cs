/*
 * Stores two range addresses, a target area and a list source, in a key=value text file under
 * local application data, and loads them when constructed. ToggleEnable opens a modeless config
 * dialog. When that dialog closes, the config is saved and either SubscribeEvents or
 * UnsubscribeEvents is called, with _isEnabled set to match. While enabled, a double-click inside
 * the target area builds a distinct, sorted list from the data source range on the same sheet and
 * opens a QuickInputPopup in place of in-cell editing. A selection change or the popup losing
 * focus closes it, and _popup tracks at most one open popup.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    public partial class QuickInputManager
    {
        private readonly Excel.Application _excelApp;
        /// <summary>
        /// Current settings; replaced by the dialog's result each time it closes.
        /// </summary>
        private QuickInputConfig _config;
        /// <summary>
        /// The open popup or null; cleared on close, selection change and deactivation.
        /// </summary>
        private QuickInputPopup _popup;
        /// <summary>
        /// Checked first in the double-click handler; starts false on every construction, so the
        /// enabled state is not persisted.
        /// </summary>
        private bool _isEnabled;

        /// <summary>
        /// One fixed file under the user's local application data, used by both load and save.
        /// </summary>
        private static string ConfigPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "RENRIFENTools", "QuickInputConfig.txt");
            }
        }

        public QuickInputManager(Excel.Application excelApp)
        {
            // Loads saved ranges but leaves the feature disabled; only the config dialog turns it
            // on.
            _excelApp = excelApp;
            _config = LoadSavedConfig();
            _isEnabled = false;
        }

        public void ToggleEnable()
        {
            // Only opens the dialog; the dialog's choice decides enabling, not a flip of the
            // current state.
            ShowConfigDialog();
        }

        // ================================================================
        //  配置文件读写
        // ================================================================
        private QuickInputConfig LoadSavedConfig()
        {
            // Splits each line at its first '=' and trims both sides, so "TargetRange = A2:A100"
            // yields "A2:A100". Lines without '=' or beginning with '=' are skipped, unknown keys
            // are ignored, and absent keys keep "". A missing file or any exception yields an
            // empty config.
            try
            {
                string dir = Path.GetDirectoryName(ConfigPath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                if (File.Exists(ConfigPath))
                {
                    string[] lines = File.ReadAllLines(ConfigPath, System.Text.Encoding.UTF8);
                    var cfg = new QuickInputConfig();
                    foreach (string line in lines)
                    {
                        int idx = line.IndexOf('=');
                        if (idx > 0)
                        {
                            string key = line.Substring(0, idx).Trim();
                            string val = line.Substring(idx + 1).Trim();
                            if (key == "TargetRange") cfg.TargetRange = val;
                            else if (key == "DataSourceRange") cfg.DataSourceRange = val;
                        }
                    }
                    return cfg;
                }
            }
            catch { }

            return new QuickInputConfig();
        }

        private void SaveConfig(QuickInputConfig config)
        {
            // Writes both keys as two CRLF-separated lines that LoadSavedConfig parses back.
            // Errors are swallowed, so a failed save is not reported.
            try
            {
                string dir = Path.GetDirectoryName(ConfigPath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                string content = "TargetRange=" + config.TargetRange
                    + "\r\nDataSourceRange=" + config.DataSourceRange;
                File.WriteAllText(ConfigPath, content, System.Text.Encoding.UTF8);
            }
            catch { }
        }

        // ================================================================
        //  配置对话框
        // ================================================================
        private void ShowConfigDialog()
        {
            // Show is modeless, so this returns at once and the outcome is handled in FormClosed.
            // The config is saved on every close, whether the user enabled or cancelled.
            var configDialog = new QuickInputConfigDialog(_excelApp, _config);
            configDialog.FormClosed += delegate
            {
                _config = configDialog.GetConfig();
                SaveConfig(_config);

                if (configDialog.UserChoseEnable)
                {
                    SubscribeEvents();
                    _isEnabled = true;
                    MessageBox.Show("快速输入功能已开启\n双击指定范围内的单元格即可弹出搜索框",
                        "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    UnsubscribeEvents();
                    _isEnabled = false;
                    MessageBox.Show("快速输入功能已取消", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            configDialog.Show();
        }

        // ================================================================
        //  Excel 事件
        // ================================================================
        private void OnSheetSelectionChange(object sh, Excel.Range target)
        {
            try
            {
                // Any selection change dismisses an open popup.
                if (_popup != null && !_popup.IsDisposed)
                {
                    _popup.Close();
                    _popup = null;
                }
            }
            catch { }
        }

        private void OnSheetBeforeDoubleClick(object sh, Excel.Range target, ref bool cancel)
        {
            try
            {
                // Returning without touching cancel lets Excel's normal double-click editing
                // proceed; the same holds for the early returns below.
                if (!_isEnabled) return;

                // Closes any previous popup so only one is ever open.
                if (_popup != null && !_popup.IsDisposed)
                {
                    _popup.Close();
                    _popup = null;
                }

                var ws = sh as Excel.Worksheet;
                if (ws == null) return;

                // TargetRange is resolved on the double-clicked sheet, so the same address applies
                // on every worksheet.
                if (!IsCellInRange(target, ws)) return;

                var items = GetDataSourceItems(ws);
                if (items.Count == 0) return;

                // Suppresses Excel's in-cell edit only once a non-empty list is ready for the
                // popup.
                cancel = true;

                _popup = new QuickInputPopup(_excelApp, target, items);
                // FormClosed clears the field; Deactivate closes the popup when it loses focus.
                _popup.FormClosed += delegate { _popup = null; };
                _popup.Deactivate += delegate
                {
                    if (_popup != null && !_popup.IsDisposed)
                    {
                        _popup.Close();
                        _popup = null;
                    }
                };
                _popup.Show();
            }
            catch { }
        }

        // ================================================================
        //  辅助方法
        // ================================================================
        private bool IsCellInRange(Excel.Range cell, Excel.Worksheet ws)
        {
            // An empty TargetRange makes every cell count as outside, so double-clicks behave
            // normally.
            if (string.IsNullOrEmpty(_config.TargetRange)) return false;

            try
            {
                // Bounding-box test: with "B2:D10", rows 2–10 and columns 2–4 count, so C5 (row 5,
                // column 3) is inside. An invalid address throws and returns false.
                var targetRange = ws.Range[_config.TargetRange];

                int cellRow = cell.Row;
                int cellCol = cell.Column;
                int targetStartRow = targetRange.Row;
                int targetEndRow = targetRange.Row + targetRange.Rows.Count - 1;
                int targetStartCol = targetRange.Column;
                int targetEndCol = targetRange.Column + targetRange.Columns.Count - 1;

                return cellRow >= targetStartRow && cellRow <= targetEndRow
                    && cellCol >= targetStartCol && cellCol <= targetEndCol;
            }
            catch
            {
                return false;
            }
        }

        private List<string> GetDataSourceItems(Excel.Worksheet ws)
        {
            // Reads every cell of DataSourceRange on the given sheet and keeps its trimmed,
            // non-empty text. Cells " a ", "b", "b" and an empty one give ["a", "b"].
            var items = new List<string>();
            try
            {
                if (!string.IsNullOrEmpty(_config.DataSourceRange))
                {
                    var sourceRange = ws.Range[_config.DataSourceRange];
                    foreach (Excel.Range cell in sourceRange)
                    {
                        if (cell.Value != null)
                        {
                            // Numbers become text via ToString, so a cell holding 3 contributes
                            // "3".
                            string text = cell.Value.ToString().Trim();
                            if (!string.IsNullOrEmpty(text))
                                items.Add(text);
                        }
                    }
                }
            }
            catch { }
            // If reading throws partway through, the items gathered so far are still deduplicated,
            // sorted with the default string comparison and returned.
            return items.Distinct().OrderBy(s => s).ToList();
        }
    }

    /// <summary>
    /// Both default to "", which disables matching and yields no list items.
    /// </summary>
    public class QuickInputConfig
    {
        public string TargetRange { get; set; } = "";
        public string DataSourceRange { get; set; } = "";
    }
}
