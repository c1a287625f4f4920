/*
 * Keeps at most one modeless NoDupEntryForm open at a time; a later call restores and focuses the
 * live window instead of creating another.
 */
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 禁止录入重复值功能入口
    /// </summary>
    public static class NoDupEntryFeature
    {
        private static NoDupEntryForm _instance;

        public static void ShowDialog(Excel.Application excelApp)
        {
            if (_instance != null && !_instance.IsDisposed)
            {
                _instance.WindowState = FormWindowState.Normal;
                _instance.BringToFront();
                _instance.Activate();
                return;
            }
            _instance = new NoDupEntryForm(excelApp);
            // Clearing the field on close lets the next call build a fresh form instead of
            // touching a disposed one.
            _instance.FormClosed += (s, e) => { _instance = null; };
            _instance.Show();
        }
    }
}
