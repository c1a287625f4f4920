using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;
using MemoItem = AlmeRia.MemoItem;
using Shared = AlmeRia.MemoManager;

namespace ExcelMergePlugin
{
    /// <summary>
    /// The Excel add-in's memos. The store (Memos.json, shared with the Word add-in), MemosChanged
    /// and the 30-second reminder timer are AlmeRia's MemoManager; here are the options under
    /// Excel's names, kept in their own file, and the backups as workbooks.
    /// </summary>
    public static class MemoManager
    {
        private static readonly string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RENRIFENTools", "ExcelMemoSettings.json");
        private static readonly string[] Headers = { "标题", "内容", "日期", "提醒时间", "启用提醒" };

        /// <summary>Excel's two options are the switches the shared timer reads.</summary>
        public sealed class MemoSettings
        {
            public bool EnableWhenExcelOpen { get => Shared.Settings.EnableWhenWordOpen; set => Shared.Settings.EnableWhenWordOpen = value; }
            public bool EnableWhenExcelClosed { get => Shared.Settings.EnableWhenWordClosed; set => Shared.Settings.EnableWhenWordClosed = value; }
        }

        public static MemoSettings Settings { get; } = new MemoSettings();

        /// <summary>As for Word, only an exact "Key":false turns an option off.</summary>
        static MemoManager()
        {
            string json = "";
            try { if (File.Exists(SettingsPath)) json = File.ReadAllText(SettingsPath); } catch { }
            Settings.EnableWhenExcelOpen = !json.Contains("\"EnableWhenExcelOpen\":false");
            Settings.EnableWhenExcelClosed = !json.Contains("\"EnableWhenExcelClosed\":false");
        }

        public static event Action MemosChanged { add => Shared.MemosChanged += value; remove => Shared.MemosChanged -= value; }
        public static void Init(Form owner) => Shared.Init(owner);
        public static List<MemoItem> GetAllMemos() => Shared.GetAllMemos();
        public static MemoItem GetMemo(string id) => Shared.GetMemo(id);
        public static void AddMemo(MemoItem memo) => Shared.AddMemo(memo);
        public static void UpdateMemo(MemoItem memo) => Shared.UpdateMemo(memo);
        public static void DeleteMemo(string id) => Shared.DeleteMemo(id);

        public static void SaveSettings()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
                File.WriteAllText(SettingsPath, "{\"EnableWhenExcelOpen\":" + (Settings.EnableWhenExcelOpen ? "true" : "false") +
                    ",\"EnableWhenExcelClosed\":" + (Settings.EnableWhenExcelClosed ? "true" : "false") + "}");
            }
            catch { }
        }

        /// <summary>Writes every memo, newest first, under a header row into a new workbook saved as filePath.</summary>
        public static void ExportToExcel(string filePath)
        {
            var memos = GetAllMemos();
            var data = new object[memos.Count + 1, Headers.Length];
            for (int c = 0; c < Headers.Length; c++) data[0, c] = Headers[c];
            for (int r = 0; r < memos.Count; r++)
            {
                var m = memos[r];
                data[r + 1, 0] = m.Title;
                data[r + 1, 1] = m.Content;
                data[r + 1, 2] = m.MemoDate.ToString("yyyy-MM-dd");
                data[r + 1, 3] = m.ReminderTime?.ToString("yyyy-MM-dd HH:mm") ?? "";
                data[r + 1, 4] = m.ReminderEnabled ? "是" : "否";
            }
            Excel.Workbook wb = ((Excel.Application)ExcelDnaUtil.Application).Workbooks.Add();
            try
            {
                Excel.Worksheet ws = (Excel.Worksheet)wb.Worksheets[1];
                ws.Range["A1"].Resize[data.GetLength(0), Headers.Length].Value2 = data;
                ws.Columns.AutoFit();
                wb.SaveAs(filePath);
            }
            finally { wb.Close(false); }
        }

        /// <summary>
        /// Adds each row below the header of the workbook's first sheet (columns as ExportToExcel
        /// writes them) as a new memo; rows without a title are skipped. Returns the number added.
        /// </summary>
        public static int ImportFromExcel(string filePath)
        {
            Excel.Workbook wb = ((Excel.Application)ExcelDnaUtil.Application).Workbooks.Open(filePath);
            object[,] v;
            try { v = ((Excel.Worksheet)wb.Worksheets[1]).UsedRange.Value2 as object[,]; }
            finally { wb.Close(false); }
            if (v == null) return 0;
            int r0 = v.GetLowerBound(0), c0 = v.GetLowerBound(1), count = 0;
            object val(int r, int c) => c0 + c <= v.GetUpperBound(1) ? v[r, c0 + c] : null;
            string cell(int r, int c) => Convert.ToString(val(r, c), CultureInfo.InvariantCulture).Trim();
            for (int r = r0 + 1; r <= v.GetUpperBound(0); r++)
            {
                if (cell(r, 0) == "") continue;
                DateTime? reminder = ToDate(val(r, 3));
                AddMemo(new MemoItem
                {
                    Title = cell(r, 0),
                    Content = cell(r, 1),
                    MemoDate = (ToDate(val(r, 2)) ?? DateTime.Today).Date,
                    ReminderTime = reminder,
                    ReminderEnabled = reminder.HasValue && cell(r, 4) == "是"
                });
                count++;
            }
            return count;
        }

        /// <summary>A date cell comes back as its serial number, a typed one as text.</summary>
        private static DateTime? ToDate(object value) =>
            value is double d ? DateTime.FromOADate(d) : DateTime.TryParse(Convert.ToString(value), out DateTime t) ? t : (DateTime?)null;
    }
}
