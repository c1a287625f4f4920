namespace ExcelMergePlugin
{
    public partial class IdCardDialog
    {
        /// <summary>Keeps the range box in step with the selection made in Excel.</summary>
        private void HookSelectionChange()
        {
            try
            {
                _selectionHandler = OnSelectionChange;
                _excelApp.SheetSelectionChange += _selectionHandler;
            }
            catch { }
        }
    }
}
