/*
 * Hooks the manager's handlers to two Excel sheet events, selection change and double-click, and
 * unhooks them again.
 */
namespace ExcelMergePlugin
{
    public partial class QuickInputManager
    {
        /// <summary>Detaching first keeps a second enable from attaching the handlers twice.</summary>
        private void SubscribeEvents()
        {
            UnsubscribeEvents();
            _excelApp.SheetSelectionChange += OnSheetSelectionChange;
            _excelApp.SheetBeforeDoubleClick += OnSheetBeforeDoubleClick;
        }

        /// <summary>
        /// SubscribeEvents also calls this first, so it must keep detaching exactly the same two
        /// handlers.
        /// </summary>
        private void UnsubscribeEvents()
        {
            _excelApp.SheetSelectionChange -= OnSheetSelectionChange;
            _excelApp.SheetBeforeDoubleClick -= OnSheetBeforeDoubleClick;
        }
    }
}
