using System;
using System.Diagnostics;
using System.IO;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// Makes the "显示位置" cells of a saved file list work: selecting one opens the folder with the
    /// file selected, using the full path that the sheet keeps in column 9 of the same row.
    /// </summary>
    public static class FileInfoSheetHelper
    {
        private static Excel.AppEvents_SheetSelectionChangeEventHandler _handler;

        public static void EnsureEventRegistered(Excel.Application app)
        {
            if (_handler != null) return;
            _handler = OnSelectionChange;
            app.SheetSelectionChange += _handler;
        }

        private static void OnSelectionChange(object sh, Excel.Range target)
        {
            try
            {
                if (target.Column != 8 || target.Cells.Count != 1 || Convert.ToString(target.Value2) != "显示位置") return;
                string path = Convert.ToString(((Excel.Worksheet)sh).Cells[target.Row, 9].Value2);
                if (File.Exists(path) || Directory.Exists(path))
                    Process.Start("explorer.exe", "/select,\"" + path + "\"");
            }
            catch { }
        }
    }
}
