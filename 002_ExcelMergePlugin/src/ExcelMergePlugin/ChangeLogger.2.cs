using Excel = Microsoft.Office.Interop.Excel;
using ExcelDna.Integration;

namespace ExcelMergePlugin
{
    public static partial class ChangeLogger
    {
        private static void EnsureHandlersCreated()
        {
            if (_sheetChangeHandler != null) return;
            _sheetChangeHandler = OnSheetChange;
            _selectionChangeHandler = OnSheetSelectionChange;
            _wbOpenHandler = OnWorkbookOpen;
        }

        /// <summary>
        /// Called at load and again on each WorkbookOpen: hooks WorkbookOpen once, and resumes
        /// logging with the saved scope when it was left on.
        /// </summary>
        public static void Initialize()
        {
            EnsureHandlersCreated();
            if (!_initialized)
            {
                ((Excel.Application)ExcelDnaUtil.Application).WorkbookOpen += _wbOpenHandler;
                _initialized = true;
            }
            if (_isLogging || !IsLoggingSavedEnabled()) return;
            _monitorAll = IsMonitorAllSaved();
            _allowedWorkbookNames = LoadWbNamesFromRegistry();
            StartSilent();
        }
    }
}
