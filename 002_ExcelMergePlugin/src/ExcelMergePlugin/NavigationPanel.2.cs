/*
 * Attaches and detaches the panel's handlers for six Excel application events: new, opened,
 * closing and activated workbooks, plus activated sheets and windows.
 */
namespace ExcelMergePlugin
{
    public partial class NavigationPanel
    {
        private void SubscribeExcelEvents()
        {
            _excelApp.NewWorkbook += OnNewWorkbook;
            _excelApp.WorkbookOpen += OnWorkbookOpen;
            _excelApp.WorkbookBeforeClose += OnWorkbookBeforeClose;
            _excelApp.WorkbookActivate += OnWorkbookActivated;
            _excelApp.SheetActivate += OnSheetActivated;
            _excelApp.WindowActivate += OnWindowActivated;
        }

        /// <summary>
        /// Removes exactly the six handlers SubscribeExcelEvents adds, so any change to one list
        /// must be made to the other.
        /// </summary>
        private void UnsubscribeExcelEvents()
        {
            _excelApp.NewWorkbook -= OnNewWorkbook;
            _excelApp.WorkbookOpen -= OnWorkbookOpen;
            _excelApp.WorkbookBeforeClose -= OnWorkbookBeforeClose;
            _excelApp.WorkbookActivate -= OnWorkbookActivated;
            _excelApp.SheetActivate -= OnSheetActivated;
            _excelApp.WindowActivate -= OnWindowActivated;
        }
    }
}
