/*
 * Through ShowDialog, at most one memo main window exists: a repeat call restores and focuses the
 * live window, otherwise a new one is built, passed to MemoManager.Init and shown modelessly.
 */
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    public static class MemoFeature
    {
        private static MemoMainForm _instance;

        public static void ShowDialog(Excel.Application excelApp)
        {
            if (_instance != null && !_instance.IsDisposed)
            {
                _instance.WindowState = FormWindowState.Normal;
                _instance.BringToFront();
                _instance.Activate();
                return;
            }

            _instance = new MemoMainForm(excelApp);
            // Clearing the field on close makes the next call build a fresh window.
            _instance.FormClosed += (s, e) => _instance = null;
            MemoManager.Init(_instance);
            _instance.Show();
        }
    }
}
