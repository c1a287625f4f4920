/*
 * Works on the tables of the active Word document through Word interop, and writes comments and
 * table contents to new workbooks in a hidden Excel instance. Public entry points read the active
 * document or a dialog, loop over tables, rows or cells with a catch around each item so one
 * failure does not stop the rest, and report through WordHelper.Info or WordHelper.Error. The
 * selection helpers share one pattern: select a base region, hold Ctrl with InputSynth calls, try
 * append strategies at screen points taken from Window.GetPoint, and after each try read the
 * selection back through Appended and BaseLost. COM objects picked up along the way are passed to
 * WordHelper.ReleaseCom in finally blocks. The three static fields hold the state that
 * RestoreFirstColShading undoes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace AlmeRia
{
    /// <summary>
    /// 表格功能：居中、删除、空行、同类项合并、表头重复、三线表格、表格转Excel
    /// </summary>
    static class TableFeatures
    {
        /// <summary>
        /// Table whose first-column shading was changed; with the two fields below it forms the
        /// only state this class keeps between calls, and RestoreFirstColShading sets all three
        /// back to null.
        /// </summary>
        private static Microsoft.Office.Interop.Word.Table _lshapeTable;
        /// <summary>
        /// First-cell background colors, one per row in the order Rows enumerates them;
        /// RestoreFirstColShading matches entries to rows by that position only.
        /// </summary>
        private static List<Microsoft.Office.Interop.Word.WdColor> _lshapeOrigColors;
        /// <summary>
        /// Handler attached to the window-selection-change event of Ribbon.WordApp, kept so the
        /// same delegate instance can be detached later.
        /// </summary>
        private static Microsoft.Office.Interop.Word.ApplicationEvents4_WindowSelectionChangeEventHandler _lshapeHandler;

        /// <summary>恢复「选择L形表格」临时改过的首列背景色并解除侦听。</summary>
        private static void RestoreFirstColShading(Microsoft.Office.Interop.Word.Selection sel)
        {
            try
            {
                // Colors are put back only when both the table and its list are present; the
                // finally still clears all state and tries to detach the handler, so a second call
                // finds nothing to restore and only repeats the detach attempt.
                if (_lshapeTable != null && _lshapeOrigColors != null)
                {
                    int i = 0;
                    foreach (Microsoft.Office.Interop.Word.Row r in _lshapeTable.Rows)
                    {
                        try
                        {
                            // Index i follows row order, so entry 0 goes back to row 1; rows past
                            // the end of the saved list keep their current color, and a row whose
                            // first cell can't be reached is skipped by its own catch.
                            if (i < _lshapeOrigColors.Count)
                                r.Cells[1].Shading.BackgroundPatternColor = _lshapeOrigColors[i];
                        }
                        catch { }
                        i++;
                    }
                }
            }
            catch { }
            finally
            {
                _lshapeTable = null;
                _lshapeOrigColors = null;
                // Detaching has its own catch so that a failure here still lets the handler field
                // be cleared.
                try { Ribbon.WordApp.WindowSelectionChange -= _lshapeHandler; } catch { }
                _lshapeHandler = null;
            }
        }

        #region 2-3.6 导出批注到Excel

        /// <summary>
        /// 导出文档中的批注到Excel文件
        /// </summary>
        public static void ExportComments()
        {
            // The dialog mode sets exactly one source: useCurrent for the active document,
            // selectedFiles for the file and folder modes. Both are read after the dialog has been
            // disposed.
            string[] selectedFiles = null;
            bool useCurrent = false;

            using (var dlg = new ExportCommentsDialog())
            {
                // Cancelling ends the export before any save prompt appears or any Excel instance
                // is created.
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;

                switch (dlg.Mode)
                {
                    case ExportCommentsDialog.ExportMode.CurrentDoc:
                        if (WordHelper.ActiveDoc == null) { WordHelper.Error("没有打开的文档"); return; }
                        useCurrent = true;
                        break;
                    case ExportCommentsDialog.ExportMode.SpecifiedFiles:
                        selectedFiles = dlg.SelectedFiles;
                        if (selectedFiles == null || selectedFiles.Length == 0)
                        {
                            WordHelper.Error("未选择任何文件"); return;
                        }
                        break;
                    case ExportCommentsDialog.ExportMode.Folder:
                        selectedFiles = dlg.SelectedFiles;
                        if (selectedFiles == null || selectedFiles.Length == 0)
                        {
                            WordHelper.Error("指定文件夹中没有Word文件"); return;
                        }
                        break;
                }
            }

            // The save path is asked for only after the source has been checked; null means the
            // user cancelled, and nothing is started.
            var savePath = WordHelper.SaveFile("Excel文件|*.xlsx", "导出批注", "批注导出.xlsx");
            if (savePath == null) return;

            try
            {
                var app = Ribbon.WordApp;
                // A separate hidden Excel instance holds the workbook. On both normal exits the
                // worksheet, workbook and application are released through WordHelper.ReleaseCom
                // after Quit.
                var excelApp = new Microsoft.Office.Interop.Excel.ApplicationClass { Visible = false };
                var wb = excelApp.Workbooks.Add();
                var ws = (Microsoft.Office.Interop.Excel.Worksheet)wb.Worksheets[1];

                // Row 1 is the header. The seven columns must stay in the order in which
                // ExportCommentsFromDoc writes its cells.
                ws.Cells[1, 1] = "序号";
                ws.Cells[1, 2] = "批注内容";
                ws.Cells[1, 3] = "批注作者";
                ws.Cells[1, 4] = "所在位置";
                ws.Cells[1, 5] = "页码";
                ws.Cells[1, 6] = "批注时间";
                ws.Cells[1, 7] = "Word文档名称";

                // row is the next free worksheet row. ExportCommentsFromDoc advances it by ref, so
                // comments from several documents follow each other without gaps; count is the
                // total exported.
                int row = 2;
                int count = 0;

                // 遍历当前文档
                if (useCurrent)
                {
                    var doc = WordHelper.ActiveDoc;
                    if (doc != null) count += ExportCommentsFromDoc(doc, ws, ref row);
                }

                // 遍历指定文件
                if (selectedFiles != null)
                {
                    foreach (var filePath in selectedFiles)
                    {
                        Microsoft.Office.Interop.Word.Document doc = null;
                        try
                        {
                            // Each file is opened read-only in the running Word instance, and a
                            // file that fails is skipped without a message. The finally closes it
                            // without saving and releases it whether or not its comments were
                            // written.
                            doc = app.Documents.Open(filePath, ReadOnly: true);
                            count += ExportCommentsFromDoc(doc, ws, ref row);
                        }
                        catch (Exception) { }
                        finally
                        {
                            if (doc != null)
                            {
                                try { doc.Close(false); } catch { }
                                WordHelper.ReleaseCom(doc);
                            }
                        }
                    }
                }

                // With no comments at all, the workbook is closed unsaved and nothing is written
                // to savePath.
                if (count == 0)
                {
                    wb.Close(false); excelApp.Quit();
                    WordHelper.ReleaseCom(ws); WordHelper.ReleaseCom(wb); WordHelper.ReleaseCom(excelApp);
                    WordHelper.Info("所选文档中都没有批注。");
                    return;
                }

                // 表头样式
                var headerRange = ws.get_Range(ws.Cells[1, 1], ws.Cells[1, 7]);
                headerRange.Font.Bold = true;
                headerRange.Interior.Color = 0xD9E1F2; // 浅蓝底
                ws.Columns.AutoFit();

                wb.SaveAs(savePath);
                wb.Close();
                excelApp.Quit();
                WordHelper.ReleaseCom(ws); WordHelper.ReleaseCom(wb); WordHelper.ReleaseCom(excelApp);
                WordHelper.Info($"已导出 {count} 条批注到：\n{savePath}");
            }
            catch (Exception ex)
            {
                WordHelper.Error($"导出批注失败：{ex.Message}");
            }
        }

        /// <summary>
        /// Writes one worksheet row per comment of doc, starting at row, and leaves row on the
        /// first unused line; it returns how many rows were written. The serial number in column 1
        /// is row - 1, so it keeps counting across documents. If the first document filled rows 2
        /// to 4 with numbers 1 to 3, the next document's first comment lands on row 5 with number
        /// 4.
        /// </summary>
        private static int ExportCommentsFromDoc(Microsoft.Office.Interop.Word.Document doc,
            Microsoft.Office.Interop.Excel.Worksheet ws, ref int row)
        {
            int count = 0;
            // A name that doesn't end in .docx or .doc gets .docx appended. An unsaved document
            // named Document1 appears as Document1.docx, and a.docm becomes a.docm.docx.
            string docName = System.IO.Path.GetFileName(doc.Name);
            if (!docName.EndsWith(".docx", StringComparison.OrdinalIgnoreCase) &&
                !docName.EndsWith(".doc", StringComparison.OrdinalIgnoreCase)) docName += ".docx";

            foreach (Microsoft.Office.Interop.Word.Comment cmt in doc.Comments)
            {
                try
                {
                    // The number, text, author and document-name cells have no catch of their own.
                    // If one of them throws, the rest of that comment is dropped, row and count
                    // are not advanced, and the next comment writes over the partly filled row.
                    ws.Cells[row, 1] = row - 1;
                    ws.Cells[row, 2] = cmt.Range.Text;
                    ws.Cells[row, 3] = cmt.Author;
                    // Scope is the commented document text; when it can't be read, the location
                    // column stays empty.
                    try { ws.Cells[row, 4] = cmt.Scope.Text; } catch { }
                    try
                    {
                        // wdActiveEndPageNumber gives the page on which the commented scope ends;
                        // on failure the page column is set to an empty string instead.
                        int page = (int)cmt.Scope.get_Information(Microsoft.Office.Interop.Word.WdInformation.wdActiveEndPageNumber);
                        ws.Cells[row, 5] = page;
                    }
                    catch { ws.Cells[row, 5] = ""; }
                    try { ws.Cells[row, 6] = cmt.Date.ToString("yyyy-MM-dd HH:mm"); } catch { }
                    ws.Cells[row, 7] = docName;
                    row++; count++;
                }
                catch { }
            }
            return count;
        }

        #endregion

        #region 表格宽度 / 导出表格 / 选中表格

        /// <summary>
        /// 所有表格快速调整为最佳宽度
        /// </summary>
        public static void TableBestWidth()
        {
            var doc = WordHelper.ActiveDoc;
            if (doc == null) return;
            int count = 0;
            foreach (Microsoft.Office.Interop.Word.Table t in doc.Tables)
            {
                try
                {
                    // AllowAutoFit is switched on before AutoFitBehavior with wdAutoFitContent
                    // sizes the columns to their content. A table that throws is skipped and left
                    // out of the count in the message.
                    t.AllowAutoFit = true;
                    t.AutoFitBehavior(Microsoft.Office.Interop.Word.WdAutoFitBehavior.wdAutoFitContent);
                    count++;
                }
                catch { }
            }
            WordHelper.Info($"已将 {count} 个表格调整为最佳宽度");
        }

        /// <summary>
        /// 将文档中的所有表格导出到一个工作表（1号工作表）
        /// </summary>
        public static void ExportTableSingle()
        {
            var doc = WordHelper.ActiveDoc;
            if (doc == null) { WordHelper.Error("没有打开的文档"); return; }
            if (doc.Tables.Count == 0) { WordHelper.Info("文档中没有表格"); return; }

            string savePath = WordHelper.SaveFile("Excel文件|*.xlsx", "导出表格到Excel", "表格导出.xlsx");
            if (savePath == null) return;

            try
            {
                var excelApp = new Microsoft.Office.Interop.Excel.ApplicationClass { Visible = false };
                var wb = excelApp.Workbooks.Add();
                var ws = (Microsoft.Office.Interop.Excel.Worksheet)wb.Worksheets[1];
                // rowOffset is the worksheet row for the next Word row. Each table is placed below
                // the previous one with one blank row in between: a 3-row table fills rows 1 to 3,
                // row 4 stays empty, and the next table starts at row 5.
                int rowOffset = 1;

                foreach (Microsoft.Office.Interop.Word.Table tbl in doc.Tables)
                {
                    for (int r = 1; r <= tbl.Rows.Count; r++)
                    {
                        // The table's column count is used for every row. Any position where
                        // tbl.Cell throws, for example a merged-away cell, is caught and left
                        // empty while the rest of the row is still written.
                        for (int c = 1; c <= tbl.Columns.Count; c++)
                        {
                            try
                            {
                                string cellText = tbl.Cell(r, c).Range.Text;
                                // Word cell text ends with the paragraph mark and the end-of-cell
                                // marker (\r and \x07); trimming them leaves only the cell's own
                                // characters.
                                cellText = cellText.TrimEnd('\r', '\x07', '\n');
                                ws.Cells[rowOffset, c] = cellText;
                            }
                            catch { }
                        }
                        rowOffset++;
                    }
                    // This extra step after each table leaves the blank separator row.
                    rowOffset++;
                }

                ws.Columns.AutoFit();
                wb.SaveAs(savePath);
                wb.Close();
                excelApp.Quit();
                WordHelper.Info($"已导出 {doc.Tables.Count} 个表格到：\n{savePath}");
            }
            catch (Exception ex)
            {
                WordHelper.Error($"导出表格失败：{ex.Message}");
            }
        }

        /// <summary>
        /// 将文档中的所有表格导出到多个工作表（1号、2号、3号...）
        /// </summary>
        public static void ExportTableMulti()
        {
            var doc = WordHelper.ActiveDoc;
            if (doc == null) { WordHelper.Error("没有打开的文档"); return; }
            if (doc.Tables.Count == 0) { WordHelper.Info("文档中没有表格"); return; }

            string savePath = WordHelper.SaveFile("Excel文件|*.xlsx", "导出表格到Excel(多表)", "表格导出.xlsx");
            if (savePath == null) return;

            try
            {
                var excelApp = new Microsoft.Office.Interop.Excel.ApplicationClass { Visible = false };
                var wb = excelApp.Workbooks.Add();

                // 删除默认工作表
                while (wb.Worksheets.Count > 0)
                    ((Microsoft.Office.Interop.Excel.Worksheet)wb.Worksheets[wb.Worksheets.Count]).Delete();

                // tblIndex names the sheets 表格1, 表格2 and so on in the document order of the Word
                // tables. Each table starts at A1 of its own sheet, so Word row and column numbers
                // map one-to-one to Excel cells.
                int tblIndex = 1;
                foreach (Microsoft.Office.Interop.Word.Table tbl in doc.Tables)
                {
                    var ws = (Microsoft.Office.Interop.Excel.Worksheet)wb.Worksheets.Add();
                    ws.Name = $"表格{tblIndex}";

                    for (int r = 1; r <= tbl.Rows.Count; r++)
                    {
                        for (int c = 1; c <= tbl.Columns.Count; c++)
                        {
                            try
                            {
                                string cellText = tbl.Cell(r, c).Range.Text;
                                cellText = cellText.TrimEnd('\r', '\x07', '\n');
                                ws.Cells[r, c] = cellText;
                            }
                            catch { }
                        }
                    }
                    // Each sheet is auto-fitted right after it is filled, since the later tables
                    // go to other sheets.
                    ws.Columns.AutoFit();
                    tblIndex++;
                }

                wb.SaveAs(savePath);
                wb.Close();
                excelApp.Quit();
                WordHelper.Info($"已导出 {doc.Tables.Count} 个表格到：\n{savePath}");
            }
            catch (Exception ex)
            {
                WordHelper.Error($"导出表格失败：{ex.Message}");
            }
        }

        /// <summary>选中所有表格：逐表 Ctrl 加选（与尾行/尾列选中同一套真 Ctrl 机制）。</summary>
        public static void SelectAllTables()
        {
            var doc = WordHelper.ActiveDoc;
            if (doc == null) { WordHelper.Error("没有打开的文档"); return; }

            // Reading the count is the first cross-process call. If it fails, the method reports
            // and stops before keyboard state is touched.
            int total;
            try { total = doc.Tables.Count; }
            catch (Exception ex) { WordHelper.Error("选中所有表格失败：" + ex.Message); return; }
            if (total == 0) { WordHelper.Info("文档中没有表格"); return; }

            // 256 bytes, one per virtual key. The saved snapshot is written back only when kbSaved
            // is true.
            byte[] kb = new byte[256];
            bool kbSaved = InputSynth.SaveKeyboardState(kb);
            int cells = 0;

            try
            {
                // The document is activated first, so the window read later through
                // doc.ActiveWindow is the one showing it.
                try { doc.Activate(); } catch { }
                InputSynth.EnsureHostForeground();

                Microsoft.Office.Interop.Word.Table firstTbl = null;
                Microsoft.Office.Interop.Word.Range firstRng = null;
                try
                {
                    // The first table is selected through a new Range built from its start and
                    // end, not through the table object. Both COM objects are released right away,
                    // and this selection becomes the base that later appends extend.
                    firstTbl = doc.Tables[1];
                    firstRng = doc.Range(firstTbl.Range.Start, firstTbl.Range.End);
                    firstRng.Select();
                }
                finally
                {
                    if (firstRng != null) WordHelper.ReleaseCom(firstRng);
                    if (firstTbl != null) WordHelper.ReleaseCom(firstTbl);
                }
                // Pump waits 90 ms while messages keep running, so Word can apply the selection
                // before Ctrl handling starts. cells counts the tables already in the selection,
                // beginning with this first one.
                Pump(90);
                cells = 1;

                if (total > 1)
                {
                    uint scPrev = 0; bool inj = false;
                    // BeginCtrlReal returns the two values that EndCtrlReal needs later. That call
                    // and MaskCtrlOff sit in the finally, so they run even if an append throws.
                    InputSynth.BeginCtrlReal(out scPrev, out inj);
                    bool masked = InputSynth.MaskCtrlOnHostMessages();
                    try
                    {
                        Microsoft.Office.Interop.Word.Window wnd = null;
                        try
                        {
                            wnd = doc.ActiveWindow;
                            // Tables 2 to total are appended in document order. The loop stops at
                            // the first table that fails, so cells ends as the number of leading
                            // tables that made it into the selection.
                            for (int i = 2; i <= total; i++)
                            {
                                Microsoft.Office.Interop.Word.Table t = null;
                                try
                                {
                                    t = doc.Tables[i];
                                    // HoldCtrl is repeated before each table rather than called
                                    // once before the loop.
                                    InputSynth.HoldCtrl();
                                    // 不回读复核：文档一大，多次跨进程取 Selection 会卡死
                                    if (!CtrlAppendTable(wnd, t)) break;
                                    cells++;
                                }
                                finally { if (t != null) WordHelper.ReleaseCom(t); }
                            }
                        }
                        finally { if (wnd != null) WordHelper.ReleaseCom(wnd); }
                    }
                    finally
                    {
                        if (masked) InputSynth.MaskCtrlOff();
                        InputSynth.EndCtrlReal(scPrev, inj);
                        // The keyboard snapshot is restored here for the multi-table path; the
                        // catch below restores it as well when an exception escapes.
                        if (kbSaved) InputSynth.ApplyKeyboardState(kb);
                    }
                }
            }
            catch (Exception ex)
            {
                if (kbSaved) InputSynth.ApplyKeyboardState(kb);
                WordHelper.Error("选中所有表格失败：" + ex.Message);
                return;
            }

            // cells equals total only when every table was appended; otherwise the message reports
            // how many got in.
            if (cells == total)
                WordHelper.Info(total == 1 ? "已选中 1 个表格" : $"已选中全部 {total} 个表格，表格之间的文字没有被选中");
            else
                WordHelper.Info($"已选中 {cells} / {total} 个表格（其余表格追加失败）");
        }

        /// <summary>对一个表格执行「追加选中」。</summary>
        private static bool CtrlAppendTable(Microsoft.Office.Interop.Word.Window wnd,
            Microsoft.Office.Interop.Word.Table tbl)
        {
            // Passes the whole table range with kind 0, which CtrlAppendRange handles as a single
            // drag from first to last cell. Any exception counts as failure, and the range is
            // released in every case.
            Microsoft.Office.Interop.Word.Range r = null;
            try
            {
                r = tbl.Range;
                return CtrlAppendRange(wnd, r, 0);
            }
            catch { return false; }
            finally { if (r != null) WordHelper.ReleaseCom(r); }
        }

        /// <summary>
        /// 对一个区域执行「追加选中」。kind=1 整行、kind=2 整列：依次尝试线程 Ctrl 单击、页边消息单击（列）、
        /// 拖动（行）、物理 Ctrl 单击；kind=0 直接拖动追加。
        /// </summary>
        private static bool CtrlAppendRange(Microsoft.Office.Interop.Word.Window wnd,
            Microsoft.Office.Interop.Word.Range rng, int kind, string baseMark = null)
        {
            // beforeStart is the selection start before this append and the reference for BaseLost
            // and AppendSucceeded. If it can't be read it is -1, and so is an unreadable
            // targetEnd; either one makes AppendSucceeded return false.
            int beforeStart = SelectionStart();
            int targetEnd = -1;
            try { targetEnd = rng.End; } catch { }
            // mark is the target's first-cell text. After each attempt, Appended looks for it in
            // the selection text.
            string mark = RangeMark(rng);
            try
            {
                if (kind == 1 || kind == 2)
                {
                    // The row or column is scrolled into view first, so its first cell has a
                    // usable on-screen rectangle; an empty or zero-sized rectangle ends the method
                    // with false.
                    try { wnd.ScrollIntoView(rng, true); } catch { }
                    Pump(70);
                    int l, t, w, h;
                    if (!FirstCellRect(wnd, rng, out l, out t, out w, out h)) return false;
                    if (w <= 0 || h <= 0) return false;

                    int vl, vt, vr, vb;
                    bool hasView = InputSynth.TryGetDocViewRect(out vl, out vt, out vr, out vb);
                    // The cell counts as off-view when its top is above vt, its bottom below vb,
                    // or its left edge outside vl..vr. In that case ScrollIntoView runs again with
                    // false and the rectangle is re-read, without checking the new result.
                    if (hasView && (t < vt || t + h > vb || l < vl || l > vr))
                    {
                        try { wnd.ScrollIntoView(rng, false); } catch { }
                        Pump(90);
                        FirstCellRect(wnd, rng, out l, out t, out w, out h);
                    }

                    int hwnd = 0;
                    try { hwnd = wnd.Hwnd; } catch { }
                    // For rows, the offsets are horizontal distances to the left of the first
                    // cell, where Word's row selection strip lies. For columns, they are vertical
                    // distances above the first cell. With a first cell at l=300, t=500, w=80,
                    // h=20, a row's first try is at (280, 510) and a column's at (340, 491).
                    int[] offsets = kind == 1 ? new[] { -20, -14, -30, -40 } : new[] { -9, -15, -22 };

                    string chan = "线程单击";
                    foreach (int off in offsets)
                    {
                        int x = kind == 1 ? l + off : l + w / 2;
                        int y = kind == 1 ? t + h / 2 : t + off;
                        // Points less than 2 pixels inside the document view edge are skipped.
                        // When no view rectangle could be read, every offset is tried.
                        if (hasView && !(x >= vl + 2 && x <= vr - 2 && y >= vt + 2 && y <= vb - 2)) continue;
                        // First strategy: InputSynth.CtrlClickOnWorker at each offset, with a 360
                        // ms wait before the check. A lost base only breaks out of this loop, so
                        // the later strategies still run.
                        InputSynth.CtrlClickOnWorker(x, y);
                        Pump(360);
                        if (Appended(beforeStart, targetEnd, rng, mark, chan, baseMark)) return true;
                        if (BaseLost(baseMark, beforeStart)) break;
                    }

                    // Second strategy, for columns only and only when a window handle was read:
                    // InputSynth.SetCtrlDown, then InputSynth.CtrlClickByMessage on that handle.
                    // From this point on, a lost base ends the whole method with false.
                    chan = "页边单击";
                    if (kind == 2 && hwnd != 0)
                    {
                        foreach (int off in offsets)
                        {
                            int x = kind == 1 ? l + off : l + w / 2;
                            int y = kind == 1 ? t + h / 2 : t + off;
                            if (hasView && !(x >= vl + 2 && x <= vr - 2 && y >= vt + 2 && y <= vb - 2)) continue;
                            InputSynth.SetCtrlDown();
                            InputSynth.CtrlClickByMessage(new IntPtr(hwnd), x, y);
                            Pump(60);
                            if (Appended(beforeStart, targetEnd, rng, mark, chan, baseMark)) return true;
                            if (BaseLost(baseMark, beforeStart)) return false;
                        }
                    }

                    // Third strategy, for rows only: DragAppendRange with Ctrl set. The drag's own
                    // return value is ignored, and Appended decides.
                    chan = "整行拖动";
                    if (kind == 1)
                    {
                        InputSynth.SetCtrlDown();
                        DragAppendRange(wnd, rng);
                        Pump(60);
                        if (Appended(beforeStart, targetEnd, rng, mark, chan, baseMark)) return true;
                        if (BaseLost(baseMark, beforeStart)) return false;
                    }

                    // Last strategy, taken only when InputSynth.AsyncCtrlDown returns true:
                    // MoveTo, LeftDownAt and LeftUpAt at each offset, with pauses of 120, 20 and
                    // 50 ms.
                    chan = "物理点击";
                    if (hwnd != 0 && InputSynth.AsyncCtrlDown())
                    {
                        foreach (int off in offsets)
                        {
                            int x = kind == 1 ? l + off : l + w / 2;
                            int y = kind == 1 ? t + h / 2 : t + off;
                            if (hasView && !(x >= vl + 2 && x <= vr - 2 && y >= vt + 2 && y <= vb - 2)) continue;
                            InputSynth.SetCtrlDown();
                            InputSynth.MoveTo(x, y);
                            Pump(120);
                            InputSynth.LeftDownAt(x, y);
                            Pump(20);
                            InputSynth.LeftUpAt(x, y);
                            Pump(50);
                            if (Appended(beforeStart, targetEnd, rng, mark, chan, baseMark)) return true;
                            if (BaseLost(baseMark, beforeStart)) return false;
                        }
                    }
                    // Every strategy for this row or column failed.
                    return false;
                }

                // kind 0 (whole tables) gets one drag; if the drag's own coverage check fails, the
                // looser AppendSucceeded check decides.
                if (DragAppendRange(wnd, rng)) return true;
                return AppendSucceeded(beforeStart, targetEnd);
            }
            catch { return false; }
        }

        /// <summary>
        /// 追加验证：基准选区没有丢失，且本区域确实进了选区——否则返回 false 去试下一招。
        /// </summary>
        private static bool Appended(int beforeStart, int targetEnd,
            Microsoft.Office.Interop.Word.Range rng, string mark, string chan, string baseMark)
        {
            // A lost base always means failure, even when the target text is present. Otherwise
            // any one of three checks is enough: the target's first-cell text is in the selection
            // text, the selection reaches from near the old start to near the target end, or every
            // target cell lies inside a selected cell. Each attempt is written to the diagnostic
            // log.
            bool lost = BaseLost(baseMark, beforeStart);
            bool ok = !lost && (SelectionHasMark(mark)
                || AppendSucceeded(beforeStart, targetEnd)
                || IsRegionSelected(rng));
            AppendDiagLog(chan, mark, lost, ok);
            return ok;
        }

        /// <summary>基准丢失：有标记时以标记判，否则退回「选区起点没有越过基准」的判法。</summary>
        private static bool BaseLost(string baseMark, int beforeStart)
        {
            // With a base mark, the base counts as kept while the selection text still contains
            // it. Without one, positions are compared: with beforeStart 100, a current start of
            // 102 keeps the base, while 103 or an unreadable -1 loses it.
            if (!string.IsNullOrEmpty(baseMark))
                return !SelectionHasMark(baseMark);
            int selNow = SelectionStart();
            return selNow < 0 || selNow > beforeStart + 2;
        }

        /// <summary>取区域首格前 20 个字的标记文字（用于追加后识别整栏/整行是否被选中）。</summary>
        private static string RangeMark(Microsoft.Office.Interop.Word.Range rng)
        {
            Microsoft.Office.Interop.Word.Cells cs = null;
            Microsoft.Office.Interop.Word.Cell c = null;
            try
            {
                cs = rng.Cells;
                // Only the first cell counts. A range without cells or any read error gives an
                // empty string, which SelectionHasMark treats as no match.
                if (cs.Count < 1) return string.Empty;
                c = cs[1];
                string s = c.Range.Text;
                if (s == null) return string.Empty;
                // Paragraph and end-of-cell markers are removed before trimming, so only the
                // cell's own characters are searched for. The result is cut to 20 characters: a
                // 35-character heading keeps its first 20.
                s = s.Replace("\r", string.Empty).Replace("\n", string.Empty)
                     .Replace("\x07", string.Empty).Trim();
                if (s.Length > 20) s = s.Substring(0, 20);
                return s;
            }
            catch { return string.Empty; }
            finally
            {
                if (c != null) WordHelper.ReleaseCom(c);
                if (cs != null) WordHelper.ReleaseCom(cs);
            }
        }

        /// <summary>当前选区 Text 是否含标记文字。</summary>
        private static bool SelectionHasMark(string mark)
        {
            // An empty mark never matches, so a target whose first cell has no text relies on the
            // position and cell-span checks alone.
            if (string.IsNullOrEmpty(mark)) return false;
            try
            {
                string t = Ribbon.WordApp.Selection.Text;
                return !string.IsNullOrEmpty(t) && t.IndexOf(mark, StringComparison.Ordinal) >= 0;
            }
            catch { return false; }
        }

        /// <summary>追加诊断日志（%TEMP%\RENRIFEN_追加诊断.log）。</summary>
        private static void AppendDiagLog(string chan, string mark, bool replaced, bool ok)
        {
            try
            {
                // One line per attempt: strategy name, result, whether the base was lost (logged
                // as replaced), the current selection span, the two Ctrl readings, the managed
                // thread id and the mark. Any failure while writing is ignored.
                string line = string.Format("{0:MM-dd HH:mm:ss} chan={1} ok={2} replaced={3} sel={4}-{5} ctrl={6}/{7} tid={8} mark={9}",
                    DateTime.Now, chan, ok ? 1 : 0, replaced ? 1 : 0,
                    SelectionStart(), SelectionEnd(),
                    InputSynth.AsyncCtrlDown() ? 1 : 0, InputSynth.ThreadCtrlDown() ? 1 : 0,
                    System.Threading.Thread.CurrentThread.ManagedThreadId, mark);
                // The file is in the user's temp folder and is appended to; nothing in this class
                // truncates it.
                System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RENRIFEN_追加诊断.log"), line + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>点击行/列条选中区域，并立即用区域单元格位置判断是否选中。</summary>
        private static bool ClickRowColBar(Microsoft.Office.Interop.Word.Window wnd,
            Microsoft.Office.Interop.Word.Range rng, int kind)
        {
            try
            {
                try { wnd.ScrollIntoView(rng, true); } catch { }
                Pump(90);
                int l, t, w, h;
                if (!FirstCellRect(wnd, rng, out l, out t, out w, out h)) return false;
                if (w <= 0 || h <= 0) return false;
                // Same aim points as the first offsets in CtrlAppendRange, 20 px left of a row or
                // 9 px above a column. Here the click goes through InputSynth.ClickOnWorker
                // without the Ctrl-click call, and it is used to set the base rather than to
                // append.
                int x = kind == 1 ? l - 20 : l + w / 2;
                int y = kind == 1 ? t + h / 2 : t - 9;
                InputSynth.ClickOnWorker(x, y);
                // A 320 ms wait comes before the coverage check.
                Pump(320);
                return IsRegionSelected(rng);
            }
            catch { return false; }
        }

        /// <summary>当前选区起点；取不到（跨进程断开/异常）返回 -1。</summary>
        private static int SelectionStart()
        {
            // -1 is the failure value that every position check in this region uses, and each of
            // them treats a negative position as failure.
            try { return Ribbon.WordApp.Selection.Start; } catch { return -1; }
        }

        /// <summary>当前选区终点；取不到返回 -1。</summary>
        private static int SelectionEnd()
        {
            try { return Ribbon.WordApp.Selection.End; } catch { return -1; }
        }

        /// <summary>宽松判据：选区「起点未越过基准且覆盖本区域」。
        /// 基准为空（beforeStart&lt;0）时不做判断，避免误报已选中。</summary>
        private static bool AppendSucceeded(int beforeStart, int targetEnd)
        {
            if (beforeStart < 0 || targetEnd < 0) return false;
            int selNow = SelectionStart();
            int endNow = SelectionEnd();
            if (selNow < 0 || endNow < 0) return false;
            // Two characters of slack on each side. With beforeStart 100 and targetEnd 500, a
            // selection of 102-498 passes, while 103-600 fails because its start has moved past
            // the base.
            return selNow <= beforeStart + 2 && endNow >= targetEnd - 2;
        }

        /// <summary>区域的每个单元格是否都落在当前选区的某个单元格内（含合并区域）；取不到选区单元格时按起止位置判。</summary>
        private static bool IsRegionSelected(Microsoft.Office.Interop.Word.Range rng)
        {
            var target = RangeCellSpans(rng);
            if (target == null) return false;
            var selected = SelectionCellSpans();
            if (selected != null)
            {
                foreach (var ts in target)
                {
                    bool covered = false;
                    foreach (var ss in selected)
                    {
                        // Each target cell must fit inside one selected cell span, with 2
                        // characters of slack at each end; one uncovered target cell fails the
                        // whole region.
                        if (ts.Item1 >= ss.Item1 - 2 && ts.Item2 <= ss.Item2 + 2) { covered = true; break; }
                    }
                    if (!covered) return false;
                }
                return true;
            }
            // Fallback when the selection yields no cell spans: it must reach from within 3
            // characters of the range start to within 3 characters of its end.
            try
            {
                var sel = Ribbon.WordApp.Selection;
                return sel.Start <= rng.Start + 3 && sel.End >= rng.End - 3;
            }
            catch { return false; }
        }

        /// <summary>当前选区各单元格的起止位置；无单元格或出错返回 null。</summary>
        private static List<Tuple<int, int>> SelectionCellSpans()
        {
            Microsoft.Office.Interop.Word.Cells cs = null;
            var spans = new List<Tuple<int, int>>();
            try
            {
                cs = Ribbon.WordApp.Selection.Cells;
                // Each cell is released right after its span is read, and a cell that fails is
                // left out. An empty result comes back as null, so callers take their fallback.
                foreach (Microsoft.Office.Interop.Word.Cell c in cs)
                {
                    try { spans.Add(Tuple.Create(c.Range.Start, c.Range.End)); }
                    catch { }
                    finally { WordHelper.ReleaseCom(c); }
                }
            }
            catch { return null; }
            finally { if (cs != null) WordHelper.ReleaseCom(cs); }
            return spans.Count > 0 ? spans : null;
        }

        /// <summary>区域各单元格的起止位置；无单元格或出错返回 null。</summary>
        private static List<Tuple<int, int>> RangeCellSpans(Microsoft.Office.Interop.Word.Range rng)
        {
            Microsoft.Office.Interop.Word.Cells cs = null;
            var spans = new List<Tuple<int, int>>();
            try
            {
                // Same shape as SelectionCellSpans but for the given range; IsRegionSelected
                // returns false at once when this is null.
                cs = rng.Cells;
                foreach (Microsoft.Office.Interop.Word.Cell c in cs)
                {
                    try { spans.Add(Tuple.Create(c.Range.Start, c.Range.End)); }
                    catch { }
                    finally { WordHelper.ReleaseCom(c); }
                }
            }
            catch { return null; }
            finally { if (cs != null) WordHelper.ReleaseCom(cs); }
            return spans.Count > 0 ? spans : null;
        }

        /// <summary>区域首格的屏幕矩形；宽高都大于 0 才返回 true。</summary>
        private static bool FirstCellRect(Microsoft.Office.Interop.Word.Window wnd,
            Microsoft.Office.Interop.Word.Range rng, out int l, out int t, out int w, out int h)
        {
            l = 0; t = 0; w = 0; h = 0;
            Microsoft.Office.Interop.Word.Cells cs = null;
            Microsoft.Office.Interop.Word.Cell c = null;
            try
            {
                cs = rng.Cells;
                if (cs.Count < 1) return false;
                c = cs[1];
                // Window.GetPoint gives the screen position and size, in pixels, of the first
                // cell's range. The out values stay 0 if it throws.
                wnd.GetPoint(out l, out t, out w, out h, c.Range);
                return w > 0 && h > 0;
            }
            catch { return false; }
            finally
            {
                if (c != null) WordHelper.ReleaseCom(c);
                if (cs != null) WordHelper.ReleaseCom(cs);
            }
        }

        /// <summary>左键从首格拖到尾格追加选中；返回选区是否覆盖本区域。</summary>
        private static bool DragAppendRange(Microsoft.Office.Interop.Word.Window wnd,
            Microsoft.Office.Interop.Word.Range rng)
        {
            int preStart = 0, preEnd = 0, curX = 0, curY = 0;
            try
            {
                // preStart and preEnd are kept for the final coverage check. curX and curY track
                // the pointer, so the catch can release the button where it was.
                preStart = rng.Start;
                preEnd = rng.End;

                try { wnd.ScrollIntoView(rng, true); } catch { }
                Pump(50);
                int l, t, w, h;
                Microsoft.Office.Interop.Word.Cells cs = null;
                Microsoft.Office.Interop.Word.Cell c1 = null;
                try
                {
                    cs = rng.Cells;
                    if (cs.Count < 1) return false;
                    c1 = cs[1];
                    wnd.GetPoint(out l, out t, out w, out h, c1.Range);
                }
                finally
                {
                    if (c1 != null) WordHelper.ReleaseCom(c1);
                    if (cs != null) WordHelper.ReleaseCom(cs);
                }
                // 首格坐标偶尔会给出宽或高为 0 的退化矩形：滚动后再取一次，仍不合法就放弃
                if (w <= 0 || h <= 0)
                {
                    try { wnd.ScrollIntoView(rng, true); } catch { }
                    Pump(130);
                    cs = null; c1 = null;
                    try
                    {
                        cs = rng.Cells;
                        if (cs.Count >= 1) { c1 = cs[1]; wnd.GetPoint(out l, out t, out w, out h, c1.Range); }
                    }
                    catch { }
                    finally
                    {
                        if (c1 != null) WordHelper.ReleaseCom(c1);
                        if (cs != null) WordHelper.ReleaseCom(cs);
                    }
                    if (w <= 0 || h <= 0) return false;
                }

                int vl, vt, vr, vb;
                bool hasView = InputSynth.TryGetDocViewRect(out vl, out vt, out vr, out vb);

                // The start point is 6 px in from the left edge, and h/2 below the top clamped to
                // 2..6 px. A 20 px high cell gives an offset of 6, and a 3 px cell gives 2.
                int h1 = h / 2;
                if (h1 > 6) h1 = 6;
                if (h1 < 2) h1 = 2;
                int sx = l + 6, sy = t + h1;
                curX = sx; curY = sy;
                InputSynth.MoveTo(sx, sy);
                Pump(80);
                InputSynth.LeftDownAt(sx, sy);
                Pump(45);

                int ex, ey;
                LastCellPoint(wnd, rng, out ex, out ey);
                // If the last cell has no usable point, the drag goes 40 px straight down from the
                // start instead.
                if (ex <= 0 || ey <= 0) { ex = sx; ey = sy + 40; }
                // The end point is pulled at least 8 px inside the view rectangle, so the drag
                // target stays within the document area.
                if (hasView)
                {
                    if (ey > vb - 8) ey = vb - 8;
                    if (ey < vt + 8) ey = vt + 8;
                    if (ex > vr - 8) ex = vr - 8;
                    if (ex < vl + 8) ex = vl + 8;
                }

                // The pointer moves in eight equal steps 18 ms apart, using integer arithmetic:
                // from sx 100 to ex 300, step 3 lands at 100 + 200*3/8 = 175.
                for (int step = 1; step <= 8; step++)
                {
                    curX = sx + (ex - sx) * step / 8;
                    curY = sy + (ey - sy) * step / 8;
                    InputSynth.MoveTo(curX, curY);
                    Pump(18);
                }

                // 尾格在可视区外：在可视区底边附近来回移动让视图滚动，直到尾格进入可视区
                if (hasView)
                {
                    // Up to 140 rounds. The last cell's point is read again each time because the
                    // view may have scrolled; once that point plus 6 lies between vt+6 and vb-12,
                    // the pointer moves there and the loop ends. Until then the pointer alternates
                    // between vb-6 and vb-14 at the start column, so it keeps moving near the
                    // bottom edge of the view.
                    for (int i = 0; i < 140; i++)
                    {
                        int lx, ly;
                        LastCellPoint(wnd, rng, out lx, out ly);
                        if (lx > 0 && ly > 0 && ly + 6 <= vb - 12 && ly + 6 >= vt + 6)
                        {
                            curX = lx + 6; curY = ly + 6;
                            InputSynth.MoveTo(curX, curY);
                            Pump(80);
                            break;
                        }
                        curX = sx;
                        curY = i % 2 == 0 ? vb - 6 : vb - 14;
                        InputSynth.MoveTo(curX, curY);
                        Pump(45);
                    }
                }

                // The button is released at the last pointer position; a failure anywhere above
                // also releases it in the catch, so no press is left held.
                InputSynth.LeftUpAt(curX, curY);
                Pump(120);
            }
            catch
            {
                try { InputSynth.LeftUpAt(curX, curY); } catch { }
                return false;
            }

            try
            {
                int selStart = Ribbon.WordApp.Selection.Start;
                int selEnd = Ribbon.WordApp.Selection.End;
                // Coverage with 3 characters of slack. If the selection can't be read at this
                // point, the drag counts as successful.
                return selStart <= preStart + 3 && selEnd >= preEnd - 3;
            }
            catch { return true; }
        }

        /// <summary>区域尾格内靠左上的一个屏幕点；取不到时 x、y 为 0。</summary>
        private static void LastCellPoint(Microsoft.Office.Interop.Word.Window wnd,
            Microsoft.Office.Interop.Word.Range rng, out int x, out int y)
        {
            x = 0; y = 0;
            Microsoft.Office.Interop.Word.Cells cs = null;
            Microsoft.Office.Interop.Word.Cell c = null;
            try
            {
                cs = rng.Cells;
                int n = cs.Count;
                if (n < 1) return;
                c = cs[n];
                int l, t, w, h;
                wnd.GetPoint(out l, out t, out w, out h, c.Range);
                if (w <= 0 || h <= 0) return;
                // The point lies 2..6 px into the last cell from its top-left corner: a 40x10 cell
                // gives (l+6, t+5).
                int dx = w / 2;
                if (dx > 6) dx = 6;
                if (dx < 2) dx = 2;
                int dy = h / 2;
                if (dy > 6) dy = 6;
                if (dy < 2) dy = 2;
                x = l + dx;
                y = t + dy;
            }
            catch { }
            finally
            {
                if (c != null) WordHelper.ReleaseCom(c);
                if (cs != null) WordHelper.ReleaseCom(cs);
            }
        }

        private static void Pump(int ms)
        {
            // TickCount is compared by subtraction, so the wait still ends correctly when the
            // counter wraps past int.MaxValue. Application.DoEvents keeps messages flowing, the 5
            // ms sleep keeps the loop from spinning, and Pump(0) returns at once.
            int deadline = Environment.TickCount + ms;
            while (Environment.TickCount - deadline < 0)
            { Application.DoEvents(); System.Threading.Thread.Sleep(5); }
        }

        #endregion

        #region 跨页表格拆分

        /// <summary>在分页处拆分跨页表格，每页的表格都显示上边框线。</summary>
        public static void SplitCrossPageTable()
        {
            int count = SplitAllTablesAtPageBreaks();
            if (count > 0)
                WordHelper.Info($"完成，已在 {count} 处分页位置拆分表格，每一页的表格均显示上边框线");
            else
                WordHelper.Info("未发现跨页表格，无需处理");
        }

        private static int SplitAllTablesAtPageBreaks()
        {
            var doc = WordHelper.ActiveDoc;
            if (doc == null) return 0;
            var app = Ribbon.WordApp;
            // Screen updating is turned off while splitting. Its old value is restored in the
            // finally, together with the user's selection, which TrySplitTableAtRow replaces every
            // time it selects a row.
            bool oldUpdating = true;
            Microsoft.Office.Interop.Word.Range saved = null;
            int total = 0;
            try
            {
                try { oldUpdating = app.ScreenUpdating; } catch { }
                try { app.ScreenUpdating = false; } catch { }
                // Duplicate gives a separate range, so the saved position stays put while the
                // selection moves during splitting.
                try { saved = app.Selection.Range.Duplicate; } catch { }

                int pass = 0;
                // Another pass runs whenever the previous one split something, five passes at
                // most. Tables are visited from last to first: splitting table i inserts the new
                // table at i+1, so the indices still to be visited, all below i, stay the same.
                while (pass++ < 5)
                {
                    int splits = 0;
                    for (int i = doc.Tables.Count; i >= 1; i--)
                        splits += SplitTableChainAtPageBreaks(doc, i);
                    total += splits;
                    if (splits == 0) break;
                }
            }
            finally
            {
                if (saved != null)
                {
                    try { saved.Select(); } catch { }
                    WordHelper.ReleaseCom(saved);
                }
                try { app.ScreenUpdating = oldUpdating; } catch { }
                try { app.ScreenRefresh(); } catch { }
            }
            return total;
        }

        /// <summary>从指定表格开始逐页拆分，拆出的后续表格继续检查，直到不再跨页。</summary>
        private static int SplitTableChainAtPageBreaks(Microsoft.Office.Interop.Word.Document doc, int tableIndex)
        {
            // index walks down the chain of pieces cut from the starting table, and guard caps the
            // loop at 500 rounds. keptRow remembers the row already set to stay together, so when
            // that row is found again it is split rather than retried.
            int splits = 0;
            int index = tableIndex;
            int guard = 0;
            int keptRow = -1;
            bool first = true;
            while (index <= doc.Tables.Count && guard++ < 500)
            {
                Microsoft.Office.Interop.Word.Table tbl = null;
                try { tbl = doc.Tables[index]; }
                catch { break; }

                // Only the starting table has all its rows set not to break across pages.
                if (first)
                {
                    PreventRowsBreaking(tbl);
                    first = false;
                }

                int row;
                try { row = FindFirstCrossPageRow(tbl); }
                catch { row = -1; }
                if (row < 0)
                {
                    WordHelper.ReleaseCom(tbl);
                    break;
                }

                // The first time a crossing row has a cell that is itself broken over two pages,
                // the row is only set to stay together, and the same table is checked again on the
                // next round. If the same row is found again, or no cell of it is broken, the
                // table is split above that row.
                if (row != keptRow && IsRowSplitAcrossPages(doc, tbl, row))
                {
                    SetRowKeepTogether(tbl, row);
                    keptRow = row;
                    WordHelper.ReleaseCom(tbl);
                }
                else
                {
                    var style = Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleSingle;
                    var width = Microsoft.Office.Interop.Word.WdLineWidth.wdLineWidth050pt;
                    var color = Microsoft.Office.Interop.Word.WdColor.wdColorAutomatic;
                    // The top border of the piece being split is read before the split, so the
                    // lower piece can get the same style, width and color. Without a top border,
                    // the new table is left as it is.
                    bool hasTop = false;
                    try
                    {
                        var top = tbl.Borders[Microsoft.Office.Interop.Word.WdBorderType.wdBorderTop];
                        style = top.LineStyle;
                        if (style != Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleNone)
                        {
                            hasTop = true;
                            width = top.LineWidth;
                            color = top.Color;
                        }
                    }
                    catch { }

                    if (!TrySplitTableAtRow(doc, tbl, row))
                    {
                        WordHelper.ReleaseCom(tbl);
                        break;
                    }
                    WordHelper.ReleaseCom(tbl);
                    // After a split, the lower piece is table index+1; it gets the copied top
                    // border and is the next table checked. Table 3 spanning three pages splits
                    // into 3 and 4, then table 4 into 4 and 5, counting one split each time.
                    if (hasTop) ApplyTopBorder(doc, index + 1, style, width, color);
                    splits++;
                    index++;
                }
            }
            return splits;
        }

        /// <summary>找出第一个与上一行不在同一页的行号；没有返回 -1。</summary>
        private static int FindFirstCrossPageRow(Microsoft.Office.Interop.Word.Table tbl)
        {
            try
            {
                int count = tbl.Rows.Count;
                // Row r is returned when the page on which it ends differs from the page on which
                // row r-1 ends. Row 1 is never returned, on this path or the fallback below.
                for (int r = 2; r <= count; r++)
                {
                    Microsoft.Office.Interop.Word.Range prev = tbl.Rows[r - 1].Range;
                    Microsoft.Office.Interop.Word.Range cur = tbl.Rows[r].Range;
                    int prevPage = (int)prev.get_Information(Microsoft.Office.Interop.Word.WdInformation.wdActiveEndPageNumber);
                    int curPage = (int)cur.get_Information(Microsoft.Office.Interop.Word.WdInformation.wdActiveEndPageNumber);
                    WordHelper.ReleaseCom(prev);
                    WordHelper.ReleaseCom(cur);
                    if (prevPage != curPage) return r;
                }
                return -1;
            }
            catch { }

            // 含合并单元格时无法按行访问：逐单元格比较
            try
            {
                // Cells come in document order. A cell's row is returned when that row is later
                // than the previous cell's row and the cell starts on a page after the one where
                // the previous cell ended.
                int lastPage = -1;
                int lastRow = -1;
                foreach (Microsoft.Office.Interop.Word.Cell cell in tbl.Range.Cells)
                {
                    Microsoft.Office.Interop.Word.Range dup = cell.Range.Duplicate;
                    dup.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseStart);
                    int startPage = (int)dup.get_Information(Microsoft.Office.Interop.Word.WdInformation.wdActiveEndPageNumber);
                    WordHelper.ReleaseCom(dup);
                    int endPage = (int)cell.Range.get_Information(Microsoft.Office.Interop.Word.WdInformation.wdActiveEndPageNumber);
                    int rowIdx = cell.RowIndex;
                    // If the last cell of row 4 ends on page 2 and the first cell of row 5 starts
                    // on page 3, row 5 is returned.
                    if (lastRow != -1 && rowIdx > lastRow && startPage > lastPage) return rowIdx;
                    lastPage = endPage;
                    lastRow = rowIdx;
                }
            }
            catch { }
            return -1;
        }

        /// <summary>该行是否有单元格的内容本身跨页（起点页与终点页不同）。</summary>
        private static bool IsRowSplitAcrossPages(Microsoft.Office.Interop.Word.Document doc,
            Microsoft.Office.Interop.Word.Table tbl, int rowIdx)
        {
            try
            {
                foreach (Microsoft.Office.Interop.Word.Cell cell in tbl.Range.Cells)
                {
                    // All cells of the table are scanned and those of other rows skipped, which
                    // also works with merged cells. One cell whose start page is lower than its
                    // end page is enough.
                    if (cell.RowIndex != rowIdx) continue;
                    Microsoft.Office.Interop.Word.Range dup = cell.Range.Duplicate;
                    dup.Collapse(Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseStart);
                    int startPage = (int)dup.get_Information(Microsoft.Office.Interop.Word.WdInformation.wdActiveEndPageNumber);
                    WordHelper.ReleaseCom(dup);
                    if ((int)cell.Range.get_Information(Microsoft.Office.Interop.Word.WdInformation.wdActiveEndPageNumber) > startPage)
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>禁止表格所有行跨页断行。</summary>
        private static void PreventRowsBreaking(Microsoft.Office.Interop.Word.Table tbl)
        {
            int lastRow = -1;
            try
            {
                foreach (Microsoft.Office.Interop.Word.Cell cell in tbl.Range.Cells)
                {
                    int rowIdx;
                    try { rowIdx = cell.RowIndex; }
                    catch { continue; }
                    // Cells come row by row, so a change of RowIndex marks a new row, and the
                    // setting is written once per change. 0 is False for AllowBreakAcrossPages.
                    if (rowIdx == lastRow) continue;
                    lastRow = rowIdx;
                    try { cell.Row.AllowBreakAcrossPages = 0; } catch { }
                }
            }
            catch { }
        }

        /// <summary>禁止指定行跨页断行。</summary>
        private static void SetRowKeepTogether(Microsoft.Office.Interop.Word.Table tbl, int rowIdx)
        {
            try
            {
                foreach (Microsoft.Office.Interop.Word.Cell cell in tbl.Range.Cells)
                {
                    if (cell.RowIndex != rowIdx) continue;
                    try { cell.Row.AllowBreakAcrossPages = 0; } catch { }
                    // The row property is set through the first matching cell, then the loop
                    // stops.
                    break;
                }
            }
            catch { }
        }

        /// <summary>选中指定行后执行拆分表格。</summary>
        private static bool TrySplitTableAtRow(Microsoft.Office.Interop.Word.Document doc,
            Microsoft.Office.Interop.Word.Table tbl, int rowIdx)
        {
            try
            {
                int start = -1;
                int end = -1;
                // The row's extent runs from the start of its first cell to the end of its last
                // cell in document order. Going through the cells keeps this working where Rows[]
                // can't be used.
                foreach (Microsoft.Office.Interop.Word.Cell cell in tbl.Range.Cells)
                {
                    try
                    {
                        if (cell.RowIndex == rowIdx)
                        {
                            if (start < 0) start = cell.Range.Start;
                            end = cell.Range.End;
                        }
                    }
                    catch { }
                }
                // No cell in that row, or an empty extent, means no split.
                if (start < 0 || end <= start) return false;

                Microsoft.Office.Interop.Word.Range rowRange = doc.Range(start, end);
                rowRange.Select();
                WordHelper.ReleaseCom(rowRange);
                // Selection.SplitTable cuts the table above the row holding the selection, which
                // is why the row has to be selected first.
                Ribbon.WordApp.Selection.SplitTable();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads the table again by index after the split and sets its top border. Width and color
        /// have their own catches, so a failure in either still leaves the line style in place.
        /// </summary>
        private static void ApplyTopBorder(Microsoft.Office.Interop.Word.Document doc, int tableIndex,
            Microsoft.Office.Interop.Word.WdLineStyle style, Microsoft.Office.Interop.Word.WdLineWidth width,
            Microsoft.Office.Interop.Word.WdColor color)
        {
            Microsoft.Office.Interop.Word.Table tbl = null;
            try
            {
                tbl = doc.Tables[tableIndex];
                var top = tbl.Borders[Microsoft.Office.Interop.Word.WdBorderType.wdBorderTop];
                top.LineStyle = style;
                try { top.LineWidth = width; } catch { }
                try { top.Color = color; } catch { }
            }
            catch { }
            finally
            {
                if (tbl != null) WordHelper.ReleaseCom(tbl);
            }
        }

        /// <summary>按页拆分表格：每页一个独立表格。</summary>
        public static void SplitTableByPage()
        {
            // Runs the same splitting procedure as SplitCrossPageTable; only the messages differ.
            int count = SplitAllTablesAtPageBreaks();
            if (count > 0)
                WordHelper.Info($"完成，已在 {count} 处分页位置拆分表格，每页一个独立表格且均显示上边框线");
            else
                WordHelper.Info("未发现跨页表格，无需拆分");
        }

        #endregion

        #region 标示最大值/最小值

        /// <summary>按行、按列、整表或选中区域标示最大值和最小值。</summary>
        public static void MarkMaxMin()
        {
            var tbl = WordHelper.GetSelectedTable();
            if (tbl == null) { WordHelper.Error("请先将光标放在表格中"); return; }

            // All dialog values are copied out before the dialog is disposed.
            bool byRow, byCol, allTable, selectedArea, markMax, markMin;
            int maxFill, maxFont, minFill, minFont;
            using (var dlg = new MaxMinMarkDialog())
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                byRow = dlg.ByRow;
                byCol = dlg.ByCol;
                allTable = dlg.AllTable;
                selectedArea = dlg.SelectedArea;
                markMax = dlg.MarkMax;
                markMin = dlg.MarkMin;
                maxFill = dlg.MaxFillWd;
                maxFont = dlg.MaxFontWd;
                minFill = dlg.MinFillWd;
                minFont = dlg.MinFontWd;
            }

            List<int[]> selCells = null;
            // Selected-area mode needs at least two cells inside this table; a single cell, or a
            // selection outside the table, stops here.
            if (selectedArea)
            {
                selCells = CollectSelectedCells(tbl);
                if (selCells.Count < 2)
                {
                    WordHelper.Info("未检测到有效的选中区域，请先在表格中选中一块要标示的单元格区域再执行。");
                    return;
                }
            }

            int rowGroups = 0, colGroups = 0, maxCount = 0, minCount = 0;
            bool wholeDone = false, areaDone = false;
            // Modes run in the order row, column, whole table, selected area, and each finds its
            // own maximum and minimum. A later mode recolors cells an earlier one marked, and
            // maxCount and minCount add up over all modes, so one cell can be counted more than
            // once.
            try
            {
                if (byRow) MarkGroups(tbl, true, markMax, markMin, maxFill, maxFont, minFill, minFont, ref rowGroups, ref maxCount, ref minCount);
                if (byCol) MarkGroups(tbl, false, markMax, markMin, maxFill, maxFont, minFill, minFont, ref colGroups, ref maxCount, ref minCount);
                if (allTable) wholeDone = MarkWholeTable(tbl, markMax, markMin, maxFill, maxFont, minFill, minFont, ref maxCount, ref minCount);
                if (selectedArea) areaDone = MarkCellList(tbl, selCells, markMax, markMin, maxFill, maxFont, minFill, minFont, ref maxCount, ref minCount);
            }
            catch (Exception ex)
            {
                WordHelper.Error("标示失败：" + ex.Message);
                return;
            }

            // Nothing was marked when no row or column group had numbers and neither the
            // whole-table mode nor the area mode found any.
            if (rowGroups + colGroups == 0 && !wholeDone && !areaDone)
            {
                WordHelper.Info("表格中没有可标示的数值。");
                return;
            }

            var sb = new StringBuilder();
            sb.Append("标示完成");
            if (byRow) sb.Append($"\n按行标示：{rowGroups} 行");
            if (byCol) sb.Append($"\n按列标示：{colGroups} 列");
            if (allTable) sb.Append("\n当前表全部数据：已整体标示");
            if (selectedArea) sb.Append($"\n当前选中区域：{selCells.Count} 个单元格");
            if (markMax) sb.Append($"\n最大值：{maxCount} 个");
            if (markMin) sb.Append($"\n最小值：{minCount} 个");
            WordHelper.Info(sb.ToString());
        }

        /// <summary>收集当前选区落在该表格内的单元格（行号、列号），去重。</summary>
        private static List<int[]> CollectSelectedCells(Microsoft.Office.Interop.Word.Table tbl)
        {
            var list = new List<int[]>();
            var sel = WordHelper.Selection;
            if (sel == null) return list;
            int tStart = tbl.Range.Start;
            int tEnd = tbl.Range.End;
            try
            {
                foreach (Microsoft.Office.Interop.Word.Cell cell in sel.Cells)
                {
                    try
                    {
                        // Only cells lying wholly inside this table's range are kept, so cells of
                        // other tables in the same selection are left out. Duplicates are dropped
                        // by a linear search on (row, column).
                        if (cell.Range.Start >= tStart && cell.Range.End <= tEnd)
                        {
                            int r = cell.RowIndex;
                            int col = cell.ColumnIndex;
                            if (!list.Exists(p => p[0] == r && p[1] == col))
                                list.Add(new[] { r, col });
                        }
                    }
                    catch { }
                    WordHelper.ReleaseCom(cell);
                }
            }
            catch { }
            return list;
        }

        private static bool MarkCellList(Microsoft.Office.Interop.Word.Table tbl, List<int[]> cells,
            bool markMax, bool markMin, int maxFill, int maxFont, int minFill, int minFont,
            ref int maxCount, ref int minCount)
        {
            // Two passes over the same list. The first finds the maximum and minimum of the cells
            // whose text parses as a number; the second colors the cells equal to them within
            // 1e-9.
            double max = double.MinValue;
            double min = double.MaxValue;
            bool any = false;
            foreach (var c in cells)
            {
                double v;
                if (!TryGetCellValue(tbl, c[0], c[1], out v)) continue;
                any = true;
                if (v > max) max = v;
                if (v < min) min = v;
            }
            if (!any) return false;

            foreach (var c in cells)
            {
                double v;
                if (!TryGetCellValue(tbl, c[0], c[1], out v)) continue;
                // Because of the else-if, a value equal to both the maximum and the minimum is
                // marked only as maximum. With cells 5 and 5, both get the maximum colors and
                // minCount stays unchanged.
                if (markMax && Math.Abs(v - max) < 1e-9)
                {
                    ApplyMarkColor(tbl, c[0], c[1], maxFill, maxFont);
                    maxCount++;
                }
                else if (markMin && Math.Abs(v - min) < 1e-9)
                {
                    ApplyMarkColor(tbl, c[0], c[1], minFill, minFont);
                    minCount++;
                }
            }
            return true;
        }

        private static bool MarkWholeTable(Microsoft.Office.Interop.Word.Table tbl,
            bool markMax, bool markMin, int maxFill, int maxFont, int minFill, int minFont,
            ref int maxCount, ref int minCount)
        {
            // The counts come from TableRowCount and TableColCount, which fall back to cell
            // indices when Rows or Columns can't be read. Positions that are merged away or not
            // numeric are skipped by TryGetCellValue.
            int rows = TableRowCount(tbl);
            int cols = TableColCount(tbl);
            double max = double.MinValue;
            double min = double.MaxValue;
            bool any = false;
            for (int r = 1; r <= rows; r++)
            {
                for (int c = 1; c <= cols; c++)
                {
                    double v;
                    if (!TryGetCellValue(tbl, r, c, out v)) continue;
                    any = true;
                    if (v > max) max = v;
                    if (v < min) min = v;
                }
            }
            if (!any) return false;

            for (int r = 1; r <= rows; r++)
            {
                for (int c = 1; c <= cols; c++)
                {
                    double v;
                    if (!TryGetCellValue(tbl, r, c, out v)) continue;
                    if (markMax && Math.Abs(v - max) < 1e-9)
                    {
                        ApplyMarkColor(tbl, r, c, maxFill, maxFont);
                        maxCount++;
                    }
                    else if (markMin && Math.Abs(v - min) < 1e-9)
                    {
                        ApplyMarkColor(tbl, r, c, minFill, minFont);
                        minCount++;
                    }
                }
            }
            return true;
        }

        private static void MarkGroups(Microsoft.Office.Interop.Word.Table tbl, bool byRow,
            bool markMax, bool markMin, int maxFill, int maxFont, int minFill, int minFont,
            ref int groupCount, ref int maxCount, ref int minCount)
        {
            // groups is the number of rows when marking by row and the number of columns
            // otherwise; items is the number of cells per group, and g and i are swapped into (r,
            // c) to match. Row values 3, 7, 7, x give the maximum 7 marked twice and the minimum 3
            // once; x is skipped.
            int groups = byRow ? TableRowCount(tbl) : TableColCount(tbl);
            int items = byRow ? TableColCount(tbl) : TableRowCount(tbl);
            for (int g = 1; g <= groups; g++)
            {
                double max = double.MinValue;
                double min = double.MaxValue;
                bool any = false;
                for (int i = 1; i <= items; i++)
                {
                    int r = byRow ? g : i;
                    int c = byRow ? i : g;
                    double v;
                    if (!TryGetCellValue(tbl, r, c, out v)) continue;
                    any = true;
                    if (v > max) max = v;
                    if (v < min) min = v;
                }
                // A group with no number is neither counted nor colored.
                if (!any) continue;

                groupCount++;
                for (int i = 1; i <= items; i++)
                {
                    int r = byRow ? g : i;
                    int c = byRow ? i : g;
                    double v;
                    if (!TryGetCellValue(tbl, r, c, out v)) continue;
                    if (markMax && Math.Abs(v - max) < 1e-9)
                    {
                        ApplyMarkColor(tbl, r, c, maxFill, maxFont);
                        maxCount++;
                    }
                    else if (markMin && Math.Abs(v - min) < 1e-9)
                    {
                        ApplyMarkColor(tbl, r, c, minFill, minFont);
                        minCount++;
                    }
                }
            }
        }

        private static bool TryGetCellValue(Microsoft.Office.Interop.Word.Table tbl, int r, int c, out double value)
        {
            value = 0;
            try
            {
                // The text is trimmed of cell markers and spaces and parsed with double.TryParse
                // under the current culture; text such as 12% doesn't parse, and the cell is
                // ignored.
                return double.TryParse(tbl.Cell(r, c).Range.Text.Trim('\r', '\x07', '\n', ' '), out value);
            }
            catch { return false; }
        }

        private static void ApplyMarkColor(Microsoft.Office.Interop.Word.Table tbl, int r, int c, int fillWd, int fontWd)
        {
            Microsoft.Office.Interop.Word.Cell cell = null;
            try
            {
                cell = tbl.Cell(r, c);
                // fillWd and fontWd arrive as int and are cast to WdColor. The first goes to the
                // cell shading, the second to the font of the cell text.
                cell.Shading.BackgroundPatternColor = (Microsoft.Office.Interop.Word.WdColor)fillWd;
                cell.Range.Font.Color = (Microsoft.Office.Interop.Word.WdColor)fontWd;
            }
            catch { }
            finally
            {
                WordHelper.ReleaseCom(cell);
            }
        }

        #endregion

        #region 表格居中 / 单元格编号 / 标题行重复 / 三线表格

        /// <summary>所有表格居中显示。</summary>
        public static void CenterAllTables()
        {
            var doc = WordHelper.ActiveDoc;
            if (doc == null) return;
            int count = 0;
            foreach (Microsoft.Office.Interop.Word.Table t in doc.Tables)
            {
                try
                {
                    // Rows.Alignment positions the table itself between the margins, not the text
                    // inside its cells. Tables that throw are skipped and left out of the count.
                    t.Rows.Alignment = Microsoft.Office.Interop.Word.WdRowAlignment.wdAlignRowCenter;
                    count++;
                }
                catch { }
            }
            WordHelper.Info($"已将 {count} 个表格居中显示");
        }

        /// <summary>为表格单元格生成编号（当前表格的选中区域/光标起的行或列，或全部表格的首行/首列）。</summary>
        public static void TableNumbering()
        {
            var doc = WordHelper.ActiveDoc;
            if (doc == null) return;

            int startValue, styleIndex;
            bool horizontal, skipHeader, allTables;
            Microsoft.Office.Interop.Word.WdParagraphAlignment align;
            using (var dlg = new TableNumberingDialog())
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                startValue = dlg.StartValue;
                styleIndex = dlg.StyleIndex;
                horizontal = dlg.Horizontal;
                skipHeader = dlg.SkipHeader;
                allTables = dlg.AllTables;
                // Dialog alignment index: 0 is left, 2 right, 3 justify; 1 and any other value
                // mean centered.
                switch (dlg.Align)
                {
                    case 0: align = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphLeft; break;
                    case 2: align = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphRight; break;
                    case 3: align = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphJustify; break;
                    default: align = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter; break;
                }
            }

            // allTables takes doc.Tables, which holds the top-level tables; otherwise only the
            // table at the selection is used.
            var tables = new List<Microsoft.Office.Interop.Word.Table>();
            if (allTables)
            {
                try
                {
                    foreach (Microsoft.Office.Interop.Word.Table t in doc.Tables) tables.Add(t);
                }
                catch { }
                if (tables.Count == 0) { WordHelper.Info("当前文档中没有表格。"); return; }
            }
            else
            {
                var t = WordHelper.GetSelectedTable();
                if (t == null)
                {
                    WordHelper.Error("请先将光标放在要生成编号的表格中，或先选中要编号的单元格区域");
                    return;
                }
                tables.Add(t);
            }

            var sel = WordHelper.Selection;
            int numbered = 0;
            int tablesDone = 0;
            foreach (var tbl in tables)
            {
                var cells = new List<CellPos>();
                // Whole-document mode numbers the first row when horizontal and the first column
                // when vertical, and skipHeader starts at position 2. In a 4x5 table, horizontal
                // with skipHeader gives cells (1,2) to (1,5).
                if (allTables)
                {
                    int rows = TableRowCount(tbl);
                    int cols = TableColCount(tbl);
                    int from = skipHeader ? 2 : 1;
                    if (horizontal)
                        for (int c = from; c <= cols; c++) cells.Add(new CellPos(1, c));
                    else
                        for (int r = from; r <= rows; r++) cells.Add(new CellPos(r, 1));
                }
                else
                {
                    bool multi = false;
                    int curRow = 0, curCol = 0;
                    try
                    {
                        if (sel != null)
                        {
                            int n = sel.Cells.Count;
                            // The selection counts as a region when it has more than one cell or
                            // isn't an insertion point. Only a bare caret in one cell yields a
                            // starting row and column.
                            multi = n > 1 || sel.Type != Microsoft.Office.Interop.Word.WdSelectionType.wdSelectionIP;
                            if (!multi && n == 1)
                            {
                                var cell = sel.Cells[1];
                                curRow = cell.RowIndex;
                                curCol = cell.ColumnIndex;
                            }
                        }
                    }
                    catch { }

                    if (multi)
                    {
                        int tStart = 0, tEnd = 0;
                        try
                        {
                            tStart = tbl.Range.Start;
                            tEnd = tbl.Range.End;
                        }
                        catch { }
                        try
                        {
                            foreach (Microsoft.Office.Interop.Word.Cell cell in sel.Cells)
                            {
                                try
                                {
                                    int s = cell.Range.Start;
                                    // Cells outside the table's range are dropped. The filter is
                                    // skipped when tStart is 0, which is also its value when the
                                    // table's range couldn't be read.
                                    if (tStart > 0 && (s < tStart || s >= tEnd)) continue;
                                    cells.Add(new CellPos(cell.RowIndex, cell.ColumnIndex));
                                }
                                catch { }
                            }
                        }
                        catch { }
                        cells = DedupCells(cells);
                    }
                    else if (curRow > 0 && curCol > 0)
                    {
                        int rows = TableRowCount(tbl);
                        int cols = TableColCount(tbl);
                        if (horizontal)
                            for (int c = curCol; c <= cols; c++) cells.Add(new CellPos(curRow, c));
                        else
                            for (int r = curRow; r <= rows; r++) cells.Add(new CellPos(r, curCol));
                    }
                }

                if (cells.Count == 0) continue;

                // Horizontal numbering goes row by row, vertical numbering column by column.
                // Selected cells (2,1), (1,2), (1,1) are numbered in the order (1,1), (1,2), (2,1)
                // horizontally and (1,1), (2,1), (1,2) vertically.
                cells.Sort((a, b) => horizontal
                    ? (a.Row != b.Row ? a.Row - b.Row : a.Col - b.Col)
                    : (a.Col != b.Col ? a.Col - b.Col : a.Row - b.Row));

                // Numbering restarts at startValue in each table. value advances only for cells
                // actually written, so a failed cell leaves no gap.
                int value = startValue;
                bool any = false;
                foreach (var pos in cells)
                {
                    try
                    {
                        var cell = tbl.Cell(pos.Row, pos.Col);
                        // The whole cell text is replaced by the formatted number, and the
                        // alignment is set on the cell's paragraphs.
                        cell.Range.Text = TableNumberingDialog.FormatNumber(styleIndex, value);
                        cell.Range.ParagraphFormat.Alignment = align;
                        value++;
                        numbered++;
                        WordHelper.ReleaseCom(cell);
                        any = true;
                    }
                    catch { }
                }
                if (any) tablesDone++;
            }

            if (numbered == 0)
            {
                WordHelper.Info("没有找到可编号的单元格（请确认光标在表格数据区域内的合适位置）。");
                return;
            }
            string scope = allTables ? $"当前文档的 {tablesDone} 个表格" : "当前表格";
            WordHelper.Info($"已为{scope}共 {numbered} 个单元格生成编号（{(horizontal ? "横向" : "纵向")}）");
        }

        private static List<CellPos> DedupCells(List<CellPos> list)
        {
            var seen = new HashSet<string>();
            var result = new List<CellPos>();
            foreach (var p in list)
            {
                // The key joins row and column with a slash; the first occurrence of a position
                // keeps its place in the list.
                if (seen.Add(p.Row.ToString() + "/" + p.Col.ToString()))
                    result.Add(p);
            }
            return result;
        }

        private static int TableRowCount(Microsoft.Office.Interop.Word.Table tbl)
        {
            // Rows.Count is tried first. If it throws, the highest RowIndex among all cells is
            // used, and 0 if that fails too.
            try { return tbl.Rows.Count; } catch { }
            int max = 0;
            try
            {
                foreach (Microsoft.Office.Interop.Word.Cell cell in tbl.Range.Cells)
                {
                    try { if (cell.RowIndex > max) max = cell.RowIndex; } catch { }
                }
            }
            catch { }
            return max;
        }

        private static int TableColCount(Microsoft.Office.Interop.Word.Table tbl)
        {
            // Same fallback as TableRowCount, using ColumnIndex.
            try { return tbl.Columns.Count; } catch { }
            int max = 0;
            try
            {
                foreach (Microsoft.Office.Interop.Word.Cell cell in tbl.Range.Cells)
                {
                    try { if (cell.ColumnIndex > max) max = cell.ColumnIndex; } catch { }
                }
            }
            catch { }
            return max;
        }

        /// <summary>所有表格的首行设置为跨页重复标题行。</summary>
        public static void TableTopTitle()
        {
            var doc = WordHelper.ActiveDoc;
            if (doc == null) return;
            int count = 0;
            foreach (Microsoft.Office.Interop.Word.Table t in doc.Tables)
            {
                Microsoft.Office.Interop.Word.Row row = null;
                try
                {
                    row = t.Rows[1];
                    // HeadingFormat -1 is Word's True, marking the first row to repeat at the top
                    // of each page. The row is also kept from breaking across pages, and a failure
                    // there still counts the table.
                    row.HeadingFormat = -1;
                    try { row.AllowBreakAcrossPages = 0; } catch { }
                    count++;
                }
                catch { }
                WordHelper.ReleaseCom(row);
            }
            if (count == 0)
            {
                WordHelper.Info("当前文档中没有可设置的表格。");
                return;
            }
            WordHelper.Info($"已将 {count} 个表格的标题行设置为每页重复显示\n每个表格保持自己独立的标题格式（字体、填充颜色等），跨页后重复的标题与原表头一致");
        }

        /// <summary>对当前表格、当前文档或批量文件应用三线表格样式。</summary>
        public static void ThreeLineTable()
        {
            using (var dlg = new ThreeLineTableDialog())
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                try
                {
                    // File mode works on files given by the dialog and doesn't need an active
                    // document; the other two scopes return without a message when there is none.
                    if (dlg.Scope == ThreeLineTableDialog.ScopeKind.Files)
                    {
                        int ok = ApplyThreeLineToFiles(dlg.Files, dlg.Line);
                        // The success count covers files that were opened and saved; tables inside
                        // a file that couldn't be styled don't lower it.
                        WordHelper.Info($"批量处理完成：{ok}/{dlg.Files.Length} 个文档的所有表格已应用三线样式");
                        return;
                    }

                    var doc = WordHelper.ActiveDoc;
                    if (doc == null) return;
                    int count = 0;
                    if (dlg.Scope == ThreeLineTableDialog.ScopeKind.CurrentDoc)
                    {
                        if (doc.Tables.Count == 0) { WordHelper.Info("文档中没有表格"); return; }
                        for (int i = 1; i <= doc.Tables.Count; i++)
                        {
                            try
                            {
                                ApplyThreeLineStyle(doc.Tables[i], dlg.Line);
                                count++;
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        var tbl = WordHelper.GetSelectedTable();
                        if (tbl == null) { WordHelper.Error("请先将光标放在表格中"); return; }
                        ApplyThreeLineStyle(tbl, dlg.Line);
                        count = 1;
                    }
                    WordHelper.Info($"已对 {count} 个表格应用三线表格样式");
                }
                catch (Exception ex)
                {
                    WordHelper.Error("操作失败：" + ex.Message);
                }
            }
        }

        internal static int ApplyThreeLineToFiles(string[] files, ThreeLineTableDialog.LineKind kind)
        {
            int ok = 0;
            foreach (var file in files)
            {
                Microsoft.Office.Interop.Word.Document doc = null;
                try
                {
                    // Each file is opened for editing in the running Word instance, every table
                    // restyled, then saved in place and closed without a second save. A file that
                    // fails to open or save isn't counted but is still closed.
                    doc = Ribbon.WordApp.Documents.Open(file);
                    for (int i = 1; i <= doc.Tables.Count; i++)
                    {
                        try { ApplyThreeLineStyle(doc.Tables[i], kind); } catch { }
                    }
                    doc.Save();
                    ok++;
                }
                catch { }
                finally
                {
                    if (doc != null)
                    {
                        try { doc.Close(false); } catch { }
                    }
                }
            }
            return ok;
        }

        private static void ApplyThreeLineStyle(Microsoft.Office.Interop.Word.Table tbl, ThreeLineTableDialog.LineKind kind)
        {
            Microsoft.Office.Interop.Word.WdLineStyle style;
            Microsoft.Office.Interop.Word.WdLineWidth outer, inner;
            // outer is the width of the table's top line and of the last row's bottom line; inner
            // is the width of the line under the header row. Kinds not listed get single lines of
            // 0.75 pt and 0.5 pt.
            switch (kind)
            {
                case ThreeLineTableDialog.LineKind.SolidThick:
                    style = Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleSingle;
                    outer = Microsoft.Office.Interop.Word.WdLineWidth.wdLineWidth150pt;
                    inner = Microsoft.Office.Interop.Word.WdLineWidth.wdLineWidth100pt;
                    break;
                case ThreeLineTableDialog.LineKind.Dot:
                    style = Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleDot;
                    outer = Microsoft.Office.Interop.Word.WdLineWidth.wdLineWidth075pt;
                    inner = Microsoft.Office.Interop.Word.WdLineWidth.wdLineWidth050pt;
                    break;
                case ThreeLineTableDialog.LineKind.Dash:
                    style = Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleDashSmallGap;
                    outer = Microsoft.Office.Interop.Word.WdLineWidth.wdLineWidth075pt;
                    inner = Microsoft.Office.Interop.Word.WdLineWidth.wdLineWidth050pt;
                    break;
                case ThreeLineTableDialog.LineKind.Alternate:
                    style = Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleSingle;
                    outer = Microsoft.Office.Interop.Word.WdLineWidth.wdLineWidth150pt;
                    inner = Microsoft.Office.Interop.Word.WdLineWidth.wdLineWidth050pt;
                    break;
                default:
                    style = Microsoft.Office.Interop.Word.WdLineStyle.wdLineStyleSingle;
                    outer = Microsoft.Office.Interop.Word.WdLineWidth.wdLineWidth075pt;
                    inner = Microsoft.Office.Interop.Word.WdLineWidth.wdLineWidth050pt;
                    break;
            }

            // All borders are cleared first, so only the three lines remain. In a one-row table
            // the header and the last row are the same row, so its bottom ends up with the outer
            // width, which is set last.
            tbl.Borders.Enable = 0;
            var header = tbl.Rows[1];
            header.Borders[Microsoft.Office.Interop.Word.WdBorderType.wdBorderTop].LineStyle = style;
            header.Borders[Microsoft.Office.Interop.Word.WdBorderType.wdBorderTop].LineWidth = outer;
            header.Borders[Microsoft.Office.Interop.Word.WdBorderType.wdBorderBottom].LineStyle = style;
            header.Borders[Microsoft.Office.Interop.Word.WdBorderType.wdBorderBottom].LineWidth = inner;
            var last = tbl.Rows[tbl.Rows.Count];
            last.Borders[Microsoft.Office.Interop.Word.WdBorderType.wdBorderBottom].LineStyle = style;
            last.Borders[Microsoft.Office.Interop.Word.WdBorderType.wdBorderBottom].LineWidth = outer;
        }

        #endregion

        #region 删除全部表格 / 删除空行 / 空白段落 / 段尾空格

        public static void DeleteAllTables()
        {
            var doc = WordHelper.ActiveDoc;
            if (doc == null) return;
            if (doc.Tables.Count == 0) { WordHelper.Info("文档中没有表格"); return; }
            if (!WordHelper.Confirm($"确定要删除文档中的 {doc.Tables.Count} 个表格吗？")) return;
            // Deleting from the last index down keeps the indices of the tables not yet deleted
            // unchanged.
            for (int i = doc.Tables.Count; i >= 1; i--)
            {
                try { doc.Tables[i].Delete(); } catch { }
            }
            WordHelper.Info("已删除所有表格");
        }

        public static void DeleteEmptyRows()
        {
            var doc = WordHelper.ActiveDoc;
            if (doc == null) return;
            int count = 0;
            foreach (Microsoft.Office.Interop.Word.Table t in doc.Tables)
            {
                // Rows are visited from the bottom, so deleting one doesn't shift those still to
                // check. A row is empty when every cell trims to nothing once markers, spaces and
                // tabs are removed; rows that can't be reached by index are skipped.
                for (int i = t.Rows.Count; i >= 1; i--)
                {
                    try
                    {
                        bool empty = true;
                        var row = t.Rows[i];
                        foreach (Microsoft.Office.Interop.Word.Cell cell in row.Cells)
                        {
                            if (!string.IsNullOrEmpty(cell.Range.Text.Trim('\r', '\x07', '\n', ' ', '\t')))
                            {
                                empty = false;
                                break;
                            }
                        }
                        if (empty)
                        {
                            row.Delete();
                            count++;
                        }
                    }
                    catch { }
                }
            }
            WordHelper.Info($"已删除 {count} 个空行");
        }

        public static void DeleteEmptyParagraphs()
        {
            var doc = WordHelper.ActiveDoc;
            if (doc == null) return;
            int count = 0;
            foreach (Microsoft.Office.Interop.Word.Table t in doc.Tables)
            {
                foreach (Microsoft.Office.Interop.Word.Cell cell in t.Range.Cells)
                {
                    try
                    {
                        // Each cell's paragraphs are visited from the last, re-reading
                        // cell.Range.Paragraphs each time, so deleting one doesn't shift those
                        // still to check.
                        for (int i = cell.Range.Paragraphs.Count; i >= 1; i--)
                        {
                            var para = cell.Range.Paragraphs[i];
                            if (string.IsNullOrEmpty(para.Range.Text.Trim('\r', '\x07', '\n', ' ', '\t')))
                            {
                                para.Range.Delete();
                                count++;
                            }
                            WordHelper.ReleaseCom(para);
                        }
                    }
                    catch { }
                }
            }
            WordHelper.Info($"已删除 {count} 个空白段落");
        }

        public static void DeleteParaEndSpaces()
        {
            var doc = WordHelper.ActiveDoc;
            if (doc == null) return;
            int count = 0;
            foreach (Microsoft.Office.Interop.Word.Table t in doc.Tables)
            {
                foreach (Microsoft.Office.Interop.Word.Cell cell in t.Range.Cells)
                {
                    try
                    {
                        foreach (Microsoft.Office.Interop.Word.Paragraph para in cell.Range.Paragraphs)
                        {
                            string text = para.Range.Text;
                            // A paragraph is counted whenever its text differs from its trimmed
                            // text followed by \r\x07, and its text is then replaced with the
                            // trimmed text.
                            string trimmed = text.TrimEnd(' ', '\t', '\r', '\n', '\x07');
                            if (text != trimmed + "\r\x07")
                            {
                                para.Range.Text = trimmed;
                                count++;
                            }
                        }
                    }
                    catch { }
                }
            }
            WordHelper.Info($"已处理 {count} 个段落");
        }

        #endregion

        #region 合并同类项

        /// <summary>将选中表格中相同且相邻的单元格纵向合并。</summary>
        public static void MergeSameItems()
        {
            var sel = WordHelper.Selection;
            var tables = new List<Microsoft.Office.Interop.Word.Table>();
            if (sel != null)
            {
                try
                {
                    // Every table the selection touches is collected; for a bare caret that is the
                    // table around it.
                    foreach (Microsoft.Office.Interop.Word.Table t in sel.Tables) tables.Add(t);
                }
                catch { }
            }
            if (tables.Count == 0)
            {
                WordHelper.Error("请先将光标放在表格中，或选中要处理的表格");
                return;
            }

            int colCount;
            // The dialog's column-range check uses the first table's column count.
            try { colCount = tables[0].Columns.Count; }
            catch { colCount = 1; }

            using (var dlg = new MergeSameItemsDialog(colCount, tables.Count))
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;

                int merged = 0;
                foreach (var tbl in tables)
                {
                    var cols = new List<int>();
                    if (dlg.AllColumns)
                    {
                        try
                        {
                            int n = tbl.Columns.Count;
                            for (int c = 1; c <= n; c++) cols.Add(c);
                        }
                        catch { continue; }
                    }
                    else
                    {
                        int n;
                        try { n = tbl.Columns.Count; }
                        catch { continue; }
                        // Chosen columns beyond a table's own width are dropped for that table:
                        // with 1 and 4 chosen, a 3-column table merges only its column 1.
                        foreach (int c in dlg.Columns)
                            if (c >= 1 && c <= n) cols.Add(c);
                    }
                    merged += MergeTableColumns(tbl, cols, dlg.HAlign, dlg.VAlign);
                }

                // A screen refresh and a short pump let the merged cells redraw before the result
                // message appears.
                try { Ribbon.WordApp.ScreenRefresh(); } catch { }
                Pump(120);
                WordHelper.Info(tables.Count > 1
                    ? $"已在 {tables.Count} 个表格中合并 {merged} 组同类项"
                    : $"已合并 {merged} 组同类项");
            }
        }

        private static int MergeTableColumns(Microsoft.Office.Interop.Word.Table tbl, List<int> cols,
            Microsoft.Office.Interop.Word.WdParagraphAlignment? hAlign,
            Microsoft.Office.Interop.Word.WdCellVerticalAlignment? vAlign)
        {
            int merged = 0;
            foreach (int col in cols)
            {
                var cells = new List<Microsoft.Office.Interop.Word.Cell>();
                var texts = new List<string>();
                try
                {
                    // Cells and their trimmed texts are gathered in column order; a column that
                    // can't be enumerated is skipped as a whole.
                    foreach (Microsoft.Office.Interop.Word.Cell cell in tbl.Columns[col].Cells)
                    {
                        cells.Add(cell);
                        string text = "";
                        try { text = cell.Range.Text.Trim('\r', '\x07', '\n', ' '); } catch { }
                        texts.Add(text);
                    }
                }
                catch { continue; }

                // 自下而上找连续相同的一段，合并到最上面的单元格
                int i = texts.Count - 1;
                // Scans upward from the last cell for runs of equal, non-empty text and merges
                // each run into its top cell; empty cells never join a run. A column of A, B, B,
                // B, C merges cells 2 to 4 into one B cell, counted as one merged group.
                while (i > 0)
                {
                    if (!string.IsNullOrEmpty(texts[i]) && texts[i] == texts[i - 1])
                    {
                        int top = i - 1;
                        while (top > 0 && !string.IsNullOrEmpty(texts[top - 1]) && texts[top - 1] == texts[i]) top--;
                        try
                        {
                            // Merge joins every cell from top to i. The text is then set back to
                            // the top cell's text, because the merged cell otherwise holds the
                            // contents of all the joined cells.
                            cells[top].Merge(cells[i]);
                            cells[top].Range.Text = texts[top];
                            ApplyMergedCellAlignment(cells[top], hAlign, vAlign);
                            merged++;
                        }
                        catch { }
                        // Going on above top means cells that were already merged are never
                        // examined again.
                        i = top - 1;
                    }
                    else
                    {
                        i--;
                    }
                }
            }
            return merged;
        }

        private static void ApplyMergedCellAlignment(Microsoft.Office.Interop.Word.Cell cell,
            Microsoft.Office.Interop.Word.WdParagraphAlignment? hAlign,
            Microsoft.Office.Interop.Word.WdCellVerticalAlignment? vAlign)
        {
            try
            {
                if (hAlign.HasValue) cell.Range.ParagraphFormat.Alignment = hAlign.Value;
                if (vAlign.HasValue) cell.VerticalAlignment = vAlign.Value;
            }
            catch { }
        }

        #endregion

        #region 批量选中行/列

        /// <summary>选中所有表格（含嵌套表格）的尾行或尾列。</summary>
        private static void SelectAllTablesLastRowCol(bool lastRow)
        {
            var doc = WordHelper.ActiveDoc;
            if (doc == null) { WordHelper.Error("没有打开的文档"); return; }

            // The list includes nested tables; the outer finally of this method releases all of
            // them.
            var tables = CollectAllTables(doc);
            try
            {
                if (tables.Count == 0) { WordHelper.Info("文档中没有表格"); return; }

                var ranges = new List<Microsoft.Office.Interop.Word.Range>();
                var spans = new List<List<Tuple<int, int>>>();
                foreach (var t in tables)
                {
                    var r = GetLastRowColRange(t, lastRow);
                    if (r == null) continue;
                    var sp = GetLastRowColCellSpans(t, lastRow);
                    // When cell spans can't be read, the whole range serves as one span.
                    if (sp == null) sp = new List<Tuple<int, int>> { Tuple.Create(r.Start, r.End) };
                    ranges.Add(r);
                    spans.Add(sp);
                }
                if (ranges.Count == 0) { WordHelper.Info("没有可选中的尾行/尾列"); return; }

                var order = Enumerable.Range(0, ranges.Count).ToList();
                // Regions are sorted by start, and by descending end when starts are equal, so an
                // enclosing region comes before anything it contains. FilterContainedRegions then
                // drops any region lying inside a kept region's cell, such as a nested table's
                // last row inside an outer table's last-row cell.
                order.Sort((x, y) =>
                {
                    int cmp = ranges[x].Start.CompareTo(ranges[y].Start);
                    return cmp == 0 ? ranges[y].End.CompareTo(ranges[x].End) : cmp;
                });
                var sortedRanges = order.Select(idx => ranges[idx]).ToList();
                var sortedSpans = order.Select(idx => spans[idx]).ToList();
                var picked = FilterContainedRegions(sortedRanges, sortedSpans);
                int total = picked.Count;

                byte[] kb = new byte[256];
                bool kbSaved = InputSynth.SaveKeyboardState(kb);
                int done = 0;
                try
                {
                    try { doc.Activate(); } catch { }
                    InputSynth.EnsureHostForeground();

                    Microsoft.Office.Interop.Word.Window wnd = null;
                    // Scroll position and pointer position are recorded so the finally can put
                    // them back after the synthesized clicks; -1 marks a value that couldn't be
                    // read and is left alone.
                    int cursorX = -1, cursorY = -1, vScroll = -1, hScroll = -1;
                    try
                    {
                        wnd = doc.ActiveWindow;
                        try
                        {
                            vScroll = wnd.VerticalPercentScrolled;
                            hScroll = wnd.HorizontalPercentScrolled;
                        }
                        catch { }
                        try
                        {
                            InputSynth.GetCursorPosition(out cursorX, out cursorY);
                            // Cursors hidden here are brought back by RestoreSystemCursors in the
                            // finally, whatever happens in between.
                            InputSynth.HideSystemCursors();
                        }
                        catch { }

                        try { picked[0].Select(); } catch { }
                        Pump(90);
                        done = 1;

                        if (total > 1)
                        {
                            uint scPrev = 0; bool inj = false;
                            // Here MaskCtrlOnHostMessages is tried only when BeginCtrlReal returns
                            // false, and masked records whether the mask has to be removed.
                            bool masked = !InputSynth.BeginCtrlReal(out scPrev, out inj) && InputSynth.MaskCtrlOnHostMessages();
                            try
                            {
                                // Up to 12 attempts 30 ms apart, about 360 ms in all, until
                                // AsyncCtrlDown reports Ctrl down.
                                for (int i = 0; i < 12 && !InputSynth.AsyncCtrlDown(); i++)
                                {
                                    InputSynth.HoldCtrl();
                                    Pump(30);
                                }
                                for (int i = 1; i < total; i++)
                                {
                                    InputSynth.HoldCtrl();
                                    Pump(20);
                                    // kind 1 for rows and 2 for columns. A failed region doesn't
                                    // stop the loop, so the rest are still tried.
                                    if (CtrlAppendRange(wnd, picked[i], lastRow ? 1 : 2)) done++;
                                }
                                if (done < total) LogTailFailure(total, done, picked, lastRow);
                            }
                            finally
                            {
                                if (masked) InputSynth.MaskCtrlOff();
                                InputSynth.EndCtrlReal(scPrev, inj);
                                if (kbSaved) InputSynth.ApplyKeyboardState(kb);
                            }
                        }
                    }
                    finally
                    {
                        InputSynth.RestoreSystemCursors();
                        if (cursorX >= 0)
                        {
                            try { InputSynth.MoveTo(cursorX, cursorY); } catch { }
                        }
                        if (wnd != null)
                        {
                            try
                            {
                                if (vScroll >= 0) wnd.VerticalPercentScrolled = vScroll;
                                if (hScroll >= 0) wnd.HorizontalPercentScrolled = hScroll;
                            }
                            catch { }
                            WordHelper.ReleaseCom(wnd);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (kbSaved) InputSynth.ApplyKeyboardState(kb);
                    WordHelper.Error("选中所有表尾行/尾列失败：" + ex.Message);
                    return;
                }
                finally
                {
                    // The collected ranges are released here; picked holds the same objects, so it
                    // isn't released separately.
                    foreach (var r in ranges) WordHelper.ReleaseCom(r);
                }

                string kind = lastRow ? "尾行" : "尾列";
                if (done == total)
                    WordHelper.Info($"已选中全部 {total} 个表格的{kind}");
                else
                    WordHelper.Info($"已选中 {done} / {total} 个表格的{kind}（其余追加失败）");
            }
            finally
            {
                foreach (var t in tables) WordHelper.ReleaseCom(t);
            }
        }

        /// <summary>选中当前表格（或所有表格）中指定编号的行/列。</summary>
        private static void SelectNumberedRowsCols(Microsoft.Office.Interop.Word.Table currentTbl, bool isRow,
            int[] numbers, bool allTables, bool excludeFirst, bool excludeLast)
        {
            // numbers are 1-based positions among the rows or columns that remain after the
            // exclusions.
            if (numbers == null || numbers.Length == 0) return;
            var doc = WordHelper.ActiveDoc;
            if (doc == null) { WordHelper.Error("没有打开的文档"); return; }

            string unit = isRow ? "行" : "列";
            var tables = allTables
                ? CollectAllTables(doc)
                : new List<Microsoft.Office.Interop.Word.Table> { currentTbl };
            try
            {
                if (tables.Count == 0) { WordHelper.Info("文档中没有表格"); return; }

                // excludeFirst shifts every number up by one, and excludeLast lowers the upper
                // limit. For 6 rows with both exclusions and numbers 1 and 5, 1 becomes index 2,
                // while 5 becomes 6, exceeds the limit of 5 and is skipped.
                int offset = excludeFirst ? 1 : 0;
                var ranges = new List<Microsoft.Office.Interop.Word.Range>();
                var spans = new List<List<Tuple<int, int>>>();
                // owners remembers the table and index of each region, so the first region can
                // later be selected through its Rows or Columns object.
                var owners = new List<Tuple<Microsoft.Office.Interop.Word.Table, int>>();
                foreach (var t in tables)
                {
                    int count;
                    try { count = isRow ? t.Rows.Count : t.Columns.Count; }
                    catch { continue; }
                    int limit = count - (excludeLast ? 1 : 0);
                    foreach (int num in numbers)
                    {
                        int index = num + offset;
                        if (index < 1 || index > limit) continue;
                        var r = GetRowColRange(t, isRow, index);
                        if (r == null) continue;
                        var sp = GetRowColCellSpans(t, isRow, index);
                        if (sp == null) sp = new List<Tuple<int, int>> { Tuple.Create(r.Start, r.End) };
                        ranges.Add(r);
                        spans.Add(sp);
                        owners.Add(Tuple.Create(t, index));
                    }
                }
                if (ranges.Count == 0) { WordHelper.Info("没有符合编号范围的" + unit + "可选中"); return; }

                var order = Enumerable.Range(0, ranges.Count).ToList();
                order.Sort((x, y) =>
                {
                    int cmp = ranges[x].Start.CompareTo(ranges[y].Start);
                    return cmp == 0 ? ranges[y].End.CompareTo(ranges[x].End) : cmp;
                });
                var sortedRanges = order.Select(idx => ranges[idx]).ToList();
                var sortedSpans = order.Select(idx => spans[idx]).ToList();
                var sortedOwners = order.Select(idx => owners[idx]).ToList();
                var picked = FilterContainedRegions(sortedRanges, sortedSpans);

                var pickedOwners = new List<Tuple<Microsoft.Office.Interop.Word.Table, int>>();
                foreach (var r in picked)
                {
                    Tuple<Microsoft.Office.Interop.Word.Table, int> owner = null;
                    // Each kept region's owner is found by matching its start among the sorted
                    // ranges.
                    for (int i = 0; i < sortedRanges.Count; i++)
                    {
                        if (sortedRanges[i].Start == r.Start) { owner = sortedOwners[i]; break; }
                    }
                    pickedOwners.Add(owner);
                }

                int total = picked.Count;
                byte[] kb = new byte[256];
                bool kbSaved = InputSynth.SaveKeyboardState(kb);
                int done = 0;
                try
                {
                    try { doc.Activate(); } catch { }
                    InputSynth.EnsureHostForeground();

                    Microsoft.Office.Interop.Word.Window wnd = null;
                    int cursorX = -1, cursorY = -1, vScroll = -1, hScroll = -1;
                    try
                    {
                        wnd = doc.ActiveWindow;
                        try
                        {
                            vScroll = wnd.VerticalPercentScrolled;
                            hScroll = wnd.HorizontalPercentScrolled;
                        }
                        catch { }
                        try
                        {
                            InputSynth.GetCursorPosition(out cursorX, out cursorY);
                            InputSynth.HideSystemCursors();
                        }
                        catch { }

                        try { picked[0].Select(); } catch { }
                        Pump(90);
                        done = 1;

                        // 区域选不全时改用整行/整列对象选中
                        if (!IsRegionSelected(picked[0]))
                        {
                            var owner = pickedOwners.Count > 0 ? pickedOwners[0] : null;
                            if (owner != null)
                            {
                                try
                                {
                                    if (isRow) owner.Item1.Rows[owner.Item2].Select();
                                    else owner.Item1.Columns[owner.Item2].Select();
                                }
                                catch { }
                                Pump(90);
                            }
                        }

                        if (total > 1)
                        {
                            uint scPrev = 0; bool inj = false;
                            InputSynth.BeginCtrlReal(out scPrev, out inj);
                            bool masked = InputSynth.MaskCtrlOnHostMessages();
                            try
                            {
                                for (int i = 0; i < 12 && !InputSynth.AsyncCtrlDown(); i++)
                                {
                                    InputSynth.HoldCtrl();
                                    Pump(30);
                                }

                                // With Ctrl held, the base is set again by clicking its row or
                                // column bar; if that doesn't select it, a plain Select is used.
                                // Its first-cell text becomes the base mark that BaseLost checks
                                // after each append.
                                bool baseOk = ClickRowColBar(wnd, picked[0], isRow ? 1 : 2);
                                if (!baseOk)
                                {
                                    try { picked[0].Select(); } catch { }
                                    Pump(90);
                                }
                                string baseMark = RangeMark(picked[0]);
                                AppendDiagLog("基准单击", baseMark, !baseOk, baseOk);

                                for (int i = 1; i < total; i++)
                                {
                                    int before = SelectionStart();
                                    InputSynth.HoldCtrl();
                                    Pump(20);
                                    // When an append fails and the base is lost, the base is set
                                    // again before the next region; when the base survived, the
                                    // loop simply moves on.
                                    if (CtrlAppendRange(wnd, picked[i], isRow ? 1 : 2, baseMark))
                                    {
                                        done++;
                                    }
                                    else if (BaseLost(baseMark, before))
                                    {
                                        // 基准被冲掉：重新选中基准后继续
                                        if (!ClickRowColBar(wnd, picked[0], isRow ? 1 : 2))
                                        {
                                            try { picked[0].Select(); } catch { }
                                            Pump(80);
                                        }
                                    }
                                }

                                // If the base is missing from the final selection, only the base
                                // is selected again and done drops to 1, so the message reports
                                // that only one region remains.
                                if (!string.IsNullOrEmpty(baseMark) && !SelectionHasMark(baseMark))
                                {
                                    try { picked[0].Select(); } catch { }
                                    Pump(90);
                                    done = 1;
                                }
                            }
                            finally
                            {
                                if (masked) InputSynth.MaskCtrlOff();
                                InputSynth.EndCtrlReal(scPrev, inj);
                                if (kbSaved) InputSynth.ApplyKeyboardState(kb);
                            }
                        }
                    }
                    finally
                    {
                        InputSynth.RestoreSystemCursors();
                        if (cursorX >= 0)
                        {
                            try { InputSynth.MoveTo(cursorX, cursorY); } catch { }
                        }
                        if (wnd != null)
                        {
                            try
                            {
                                if (vScroll >= 0) wnd.VerticalPercentScrolled = vScroll;
                                if (hScroll >= 0) wnd.HorizontalPercentScrolled = hScroll;
                            }
                            catch { }
                            WordHelper.ReleaseCom(wnd);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (kbSaved) InputSynth.ApplyKeyboardState(kb);
                    WordHelper.Error("选中指定" + unit + "失败：" + ex.Message);
                    return;
                }
                finally
                {
                    foreach (var r in ranges) WordHelper.ReleaseCom(r);
                }

                // A shortfall logs the missing regions. Otherwise the message depends on the
                // scope; for one table it also shows how many requested numbers had no selectable
                // row or column.
                if (done < total)
                {
                    LogTailFailure(total, done, picked, isRow);
                    WordHelper.Info($"已选中 {done} / {total} 段{unit}（其余追加失败）");
                }
                else if (allTables)
                {
                    WordHelper.Info($"已选中全部 {total} 段{unit}（共 {tables.Count} 个表格）");
                }
                else if (total == numbers.Length)
                {
                    WordHelper.Info("已完成：已选中第 " + string.Join("、", numbers) + " " + unit);
                }
                else
                {
                    WordHelper.Info($"已选中 {total} 段{unit}（{numbers.Length - total} 个编号因表格结构无法选中）");
                }
            }
            finally
            {
                // Only tables from CollectAllTables are released here; currentTbl belongs to the
                // caller.
                if (allTables)
                {
                    foreach (var t in tables) WordHelper.ReleaseCom(t);
                }
            }
        }

        /// <summary>取表格第 index 行/列的区域；列由首格起点到尾格终点构成。</summary>
        private static Microsoft.Office.Interop.Word.Range GetRowColRange(Microsoft.Office.Interop.Word.Table t, bool isRow, int index)
        {
            try
            {
                if (isRow)
                {
                    Microsoft.Office.Interop.Word.Row row = null;
                    try
                    {
                        row = t.Rows[index];
                        // The Row's Range is returned, while the Row object itself is released in
                        // the finally.
                        return row.Range;
                    }
                    finally { if (row != null) WordHelper.ReleaseCom(row); }
                }

                Microsoft.Office.Interop.Word.Column col = null;
                Microsoft.Office.Interop.Word.Cell first = null;
                Microsoft.Office.Interop.Word.Cell last = null;
                try
                {
                    col = t.Columns[index];
                    first = col.Cells[1];
                    last = col.Cells[col.Cells.Count];
                    // A column's range runs from its first cell's start to its last cell's end,
                    // which in document order also covers the other cells of those rows. The
                    // coverage checks use the per-cell spans from GetRowColCellSpans to tell the
                    // column apart.
                    return t.Range.Document.Range(first.Range.Start, last.Range.End);
                }
                finally
                {
                    if (last != null) WordHelper.ReleaseCom(last);
                    if (first != null) WordHelper.ReleaseCom(first);
                    if (col != null) WordHelper.ReleaseCom(col);
                }
            }
            catch { return null; }
        }

        private static List<Tuple<int, int>> GetRowColCellSpans(Microsoft.Office.Interop.Word.Table t, bool isRow, int index)
        {
            Microsoft.Office.Interop.Word.Cells cs = null;
            try
            {
                if (isRow)
                {
                    Microsoft.Office.Interop.Word.Row row = null;
                    try
                    {
                        row = t.Rows[index];
                        // Only the Row or Column wrapper is released early; its Cells collection
                        // stays in cs until the spans are read and is released in the outer
                        // finally.
                        cs = row.Cells;
                    }
                    finally { if (row != null) WordHelper.ReleaseCom(row); }
                }
                else
                {
                    Microsoft.Office.Interop.Word.Column col = null;
                    try
                    {
                        col = t.Columns[index];
                        cs = col.Cells;
                    }
                    finally { if (col != null) WordHelper.ReleaseCom(col); }
                }

                var spans = new List<Tuple<int, int>>();
                foreach (Microsoft.Office.Interop.Word.Cell c in cs)
                {
                    try { spans.Add(Tuple.Create(c.Range.Start, c.Range.End)); }
                    catch { }
                    finally { WordHelper.ReleaseCom(c); }
                }
                return spans.Count > 0 ? spans : null;
            }
            catch { return null; }
            finally { if (cs != null) WordHelper.ReleaseCom(cs); }
        }

        /// <summary>取表格尾行/尾列的区域；尾列由首格起点到尾格终点构成。</summary>
        private static Microsoft.Office.Interop.Word.Range GetLastRowColRange(Microsoft.Office.Interop.Word.Table t, bool lastRow)
        {
            try
            {
                if (lastRow)
                {
                    Microsoft.Office.Interop.Word.Row row = null;
                    try
                    {
                        // Same as GetRowColRange, for the last row or column. If anything here
                        // throws, including Rows.Count or Columns.Count, the result is null and
                        // the caller skips that table.
                        row = t.Rows[t.Rows.Count];
                        return row.Range;
                    }
                    finally { if (row != null) WordHelper.ReleaseCom(row); }
                }

                Microsoft.Office.Interop.Word.Column col = null;
                Microsoft.Office.Interop.Word.Cell first = null;
                Microsoft.Office.Interop.Word.Cell last = null;
                try
                {
                    col = t.Columns[t.Columns.Count];
                    first = col.Cells[1];
                    last = col.Cells[col.Cells.Count];
                    return t.Range.Document.Range(first.Range.Start, last.Range.End);
                }
                finally
                {
                    if (last != null) WordHelper.ReleaseCom(last);
                    if (first != null) WordHelper.ReleaseCom(first);
                    if (col != null) WordHelper.ReleaseCom(col);
                }
            }
            catch { return null; }
        }

        /// <summary>追加失败诊断日志（%TEMP%\RENRIFEN_尾行选中_诊断.log）。</summary>
        private static void LogTailFailure(int n, int ok, List<Microsoft.Office.Interop.Word.Range> picked, bool lastRow)
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append(DateTime.Now.ToString("MM-dd HH:mm:ss"))
                  .Append(" n=").Append(n)
                  .Append(" ok=").Append(ok)
                  .Append(" kind=").Append(lastRow ? "row" : "col")
                  .Append(" ctrl=").Append(InputSynth.AsyncCtrlDown() ? 1 : 0)
                  .Append("/").Append(InputSynth.ThreadCtrlDown() ? 1 : 0);
                var sel = Ribbon.WordApp.Selection;
                sb.Append(" sel=").Append(sel.Start).Append("-").Append(sel.End);
                int vl, vt, vr, vb;
                if (InputSynth.TryGetDocViewRect(out vl, out vt, out vr, out vb))
                    sb.Append(" view=").Append(vl).Append(",").Append(vt).Append(",").Append(vr).Append(",").Append(vb);

                // Only regions that IsRegionSelected doesn't judge selected are listed, each with
                // its character span and first-cell screen rectangle.
                for (int i = 0; i < picked.Count; i++)
                {
                    if (IsRegionSelected(picked[i])) continue;
                    int l = 0, t = 0, w = 0, h = 0;
                    FirstCellRect(Ribbon.WordApp.ActiveWindow, picked[i], out l, out t, out w, out h);
                    sb.Append(" | miss#").Append(i)
                      .Append(" rng=").Append(picked[i].Start).Append("-").Append(picked[i].End)
                      .Append(" cell=").Append(l).Append(",").Append(t).Append(",").Append(w).Append(",").Append(h);
                }
                System.IO.File.AppendAllText(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "RENRIFEN_尾行选中_诊断.log"), sb.AppendLine().ToString());
            }
            catch { }
        }

        /// <summary>去掉被前面区域（按单元格）完全包含的区域；输入须已按起点排序。</summary>
        private static List<Microsoft.Office.Interop.Word.Range> FilterContainedRegions(
            List<Microsoft.Office.Interop.Word.Range> sortedRanges, List<List<Tuple<int, int>>> sortedSpans)
        {
            var kept = new List<Microsoft.Office.Interop.Word.Range>();
            var keptSpans = new List<List<Tuple<int, int>>>();
            // A region is dropped when it lies within a single cell span of a region already kept;
            // spans of dropped regions are never consulted. An outer last row with a cell spanning
            // 100-300 hides a nested last row at 150-180.
            for (int i = 0; i < sortedRanges.Count; i++)
            {
                var r = sortedRanges[i];
                bool contained = false;
                for (int j = 0; j < kept.Count && !contained; j++)
                {
                    var sp = keptSpans[j];
                    if (sp == null) continue;
                    foreach (var s in sp)
                    {
                        if (r.Start >= s.Item1 && r.End <= s.Item2) { contained = true; break; }
                    }
                }
                if (!contained)
                {
                    kept.Add(r);
                    keptSpans.Add(sortedSpans[i]);
                }
            }
            return kept;
        }

        /// <summary>
        /// Cell spans of the last row or column, in the same form as GetRowColCellSpans; null when
        /// nothing could be read.
        /// </summary>
        private static List<Tuple<int, int>> GetLastRowColCellSpans(Microsoft.Office.Interop.Word.Table t, bool lastRow)
        {
            Microsoft.Office.Interop.Word.Cells cs = null;
            try
            {
                if (lastRow)
                {
                    Microsoft.Office.Interop.Word.Row row = null;
                    try
                    {
                        row = t.Rows[t.Rows.Count];
                        cs = row.Cells;
                    }
                    finally { if (row != null) WordHelper.ReleaseCom(row); }
                }
                else
                {
                    Microsoft.Office.Interop.Word.Column col = null;
                    try
                    {
                        col = t.Columns[t.Columns.Count];
                        cs = col.Cells;
                    }
                    finally { if (col != null) WordHelper.ReleaseCom(col); }
                }

                var spans = new List<Tuple<int, int>>();
                foreach (Microsoft.Office.Interop.Word.Cell c in cs)
                {
                    try { spans.Add(Tuple.Create(c.Range.Start, c.Range.End)); }
                    catch { }
                    finally { WordHelper.ReleaseCom(c); }
                }
                return spans.Count > 0 ? spans : null;
            }
            catch { return null; }
            finally { if (cs != null) WordHelper.ReleaseCom(cs); }
        }

        /// <summary>收集文档中的所有表格（含单元格内嵌套的表格），按起点去重。</summary>
        private static List<Microsoft.Office.Interop.Word.Table> CollectAllTables(Microsoft.Office.Interop.Word.Document doc)
        {
            var list = new List<Microsoft.Office.Interop.Word.Table>();
            var seen = new HashSet<int>();
            // The caller owns every table in the returned list and must release each one; the
            // Tables collection itself is released here.
            Microsoft.Office.Interop.Word.Tables tables = null;
            try
            {
                tables = doc.Tables;
                CollectTablesRecursive(tables, list, seen);
            }
            catch { }
            finally
            {
                if (tables != null) WordHelper.ReleaseCom(tables);
            }
            return list;
        }

        private static void CollectTablesRecursive(Microsoft.Office.Interop.Word.Tables tables,
            List<Microsoft.Office.Interop.Word.Table> list, HashSet<int> seen)
        {
            int count;
            try { count = tables.Count; }
            catch { return; }

            for (int i = 1; i <= count; i++)
            {
                Microsoft.Office.Interop.Word.Table tbl = null;
                try
                {
                    try { tbl = tables[i]; }
                    catch { continue; }
                    if (tbl == null) continue;

                    int start;
                    try { start = tbl.Range.Start; }
                    catch { continue; }
                    // A table is identified by its start position; a start already seen is
                    // skipped, so no table enters the list twice.
                    if (!seen.Add(start)) continue;

                    list.Add(tbl);
                    // Clearing tbl after adding it keeps the finally from releasing a table the
                    // list now owns.
                    var kept = tbl;
                    tbl = null;
                    CollectNestedInCells(kept, list, seen);
                }
                catch { }
                finally
                {
                    if (tbl != null) WordHelper.ReleaseCom(tbl);
                }
            }
        }

        private static void CollectNestedInCells(Microsoft.Office.Interop.Word.Table table,
            List<Microsoft.Office.Interop.Word.Table> list, HashSet<int> seen)
        {
            Microsoft.Office.Interop.Word.Cells cs = null;
            Microsoft.Office.Interop.Word.Range tblRange = null;
            try
            {
                tblRange = table.Range;
                cs = tblRange.Cells;
                foreach (Microsoft.Office.Interop.Word.Cell cell in cs)
                {
                    Microsoft.Office.Interop.Word.Range cellRange = null;
                    Microsoft.Office.Interop.Word.Range inner = null;
                    Microsoft.Office.Interop.Word.Tables nested = null;
                    try
                    {
                        cellRange = cell.Range;
                        int start = cellRange.Start;
                        // The inner range stops one character before the cell end, leaving out the
                        // end-of-cell mark: a cell at 100-120 gives 100-119, and an empty cell
                        // collapses to its start.
                        int end = Math.Max(start, cellRange.End - 1);
                        inner = cellRange.Document.Range(start, end);
                        nested = inner.Tables;
                        // Any tables found go back into CollectTablesRecursive, so tables at every
                        // depth are collected.
                        if (nested != null && nested.Count > 0)
                            CollectTablesRecursive(nested, list, seen);
                    }
                    catch { }
                    finally
                    {
                        if (nested != null) WordHelper.ReleaseCom(nested);
                        if (inner != null) WordHelper.ReleaseCom(inner);
                        if (cellRange != null) WordHelper.ReleaseCom(cellRange);
                        WordHelper.ReleaseCom(cell);
                    }
                }
            }
            catch { }
            finally
            {
                if (cs != null) WordHelper.ReleaseCom(cs);
                if (tblRange != null) WordHelper.ReleaseCom(tblRange);
            }
        }

        #endregion

        /// <summary>
        /// 1-based row and column of a Word table cell; TableNumbering uses it to sort and
        /// deduplicate the target cells.
        /// </summary>
        private struct CellPos
        {
            public int Row;
            public int Col;

            public CellPos(int row, int col)
            {
                Row = row;
                Col = col;
            }
        }

        #region 对话框

        /// <summary>合并同类项设置：合并范围（所有列/指定列）与合并后的对齐方式。</summary>
        internal class MergeSameItemsDialog : Form
        {
            /// <summary>
            /// Column count passed in by the caller, the upper bound that TryParseColumns checks
            /// against.
            /// </summary>
            private readonly int _maxCols;
            private RadioButton _rbAll;
            private RadioButton _rbCols;
            private TextBox _txtCols;
            private ComboBox _cmbH;
            private ComboBox _cmbV;
            private Label _lblHint;

            public bool AllColumns { get; private set; }
            /// <summary>
            /// Null when all columns are chosen; otherwise the sorted, distinct column numbers.
            /// </summary>
            public List<int> Columns { get; private set; }
            /// <summary>
            /// Null means each merged cell keeps its current alignment; VAlign below works the same
            /// way.
            /// </summary>
            public Microsoft.Office.Interop.Word.WdParagraphAlignment? HAlign { get; private set; }
            public Microsoft.Office.Interop.Word.WdCellVerticalAlignment? VAlign { get; private set; }

            public MergeSameItemsDialog(int columnCount, int tableCount = 1)
            {
                _maxCols = columnCount;
                Text = "合并同类项";
                ClientSize = new Size(480, 348);
                StartPosition = FormStartPosition.CenterScreen;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                Font = new Font("Microsoft YaHei UI", 9f);
                BackColor = Color.FromArgb(245, 247, 250);

                var header = new Panel { Location = new Point(0, 0), Size = new Size(480, 60), BackColor = Color.White };
                header.Controls.Add(new Label
                {
                    Text = "合并同类项",
                    Location = new Point(24, 10),
                    Size = new Size(300, 22),
                    Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold),
                    ForeColor = Color.FromArgb(32, 32, 32)
                });
                header.Controls.Add(new Label
                {
                    Text = tableCount > 1
                        ? $"相同且相邻的单元格纵向合并，合并后只保留一个结果（已选中 {tableCount} 个表格，按相同设置逐个处理）"
                        : $"相同且相邻的单元格纵向合并，合并后只保留一个结果（当前表格共 {columnCount} 列）",
                    Location = new Point(24, 34),
                    Size = new Size(440, 18),
                    Font = new Font("Microsoft YaHei UI", 8.5f),
                    ForeColor = Color.Gray
                });
                Controls.Add(header);

                var grpScope = new GroupBox { Text = "合并范围", Location = new Point(20, 72), Size = new Size(440, 108) };
                string prefix = tableCount > 1 ? "每个表" : "当前表";
                _rbAll = new RadioButton { Text = prefix + "所有列的同类项", Location = new Point(18, 28), Size = new Size(200, 22), Checked = true };
                _rbCols = new RadioButton { Text = prefix + "指定列的同类项", Location = new Point(18, 56), Size = new Size(200, 22) };
                // The column box is usable only in specified-columns mode, and switching modes
                // clears any earlier error.
                _rbCols.CheckedChanged += (s, e) =>
                {
                    _txtCols.Enabled = _rbCols.Checked;
                    ClearHint();
                };
                _txtCols = new TextBox { Location = new Point(38, 80), Size = new Size(200, 24), Enabled = false };
                var lblColsTip = new Label
                {
                    Text = "列号用逗号分隔，如 1,3,5；连续范围如 2-4",
                    Location = new Point(248, 83),
                    Size = new Size(180, 32),
                    Font = new Font("Microsoft YaHei UI", 8f),
                    ForeColor = Color.Gray
                };
                grpScope.Controls.AddRange(new Control[] { _rbAll, _rbCols, _txtCols, lblColsTip });
                Controls.Add(grpScope);

                var grpAlign = new GroupBox { Text = "合并后显示位置（对齐方式）", Location = new Point(20, 190), Size = new Size(440, 76) };
                grpAlign.Controls.Add(new Label { Text = "水平对齐：", Location = new Point(18, 32), Size = new Size(66, 22) });
                _cmbH = new ComboBox { Location = new Point(88, 29), Size = new Size(130, 24), DropDownStyle = ComboBoxStyle.DropDownList };
                _cmbH.Items.AddRange(new object[] { "保持原对齐方式", "靠左", "居中", "靠右", "两端对齐" });
                _cmbH.SelectedIndex = 0;
                grpAlign.Controls.Add(_cmbH);
                grpAlign.Controls.Add(new Label { Text = "垂直对齐：", Location = new Point(238, 32), Size = new Size(66, 22) });
                _cmbV = new ComboBox { Location = new Point(308, 29), Size = new Size(112, 24), DropDownStyle = ComboBoxStyle.DropDownList };
                _cmbV.Items.AddRange(new object[] { "保持原对齐方式", "靠上", "居中", "靠下" });
                _cmbV.SelectedIndex = 0;
                grpAlign.Controls.Add(_cmbV);
                Controls.Add(grpAlign);

                _lblHint = new Label { Location = new Point(24, 272), Size = new Size(432, 18), ForeColor = Color.FromArgb(200, 40, 40), Text = "" };
                Controls.Add(_lblHint);

                var btnCancel = new Button
                {
                    Text = "取消",
                    Location = new Point(142, 298),
                    Size = new Size(90, 30),
                    FlatStyle = FlatStyle.Flat,
                    DialogResult = DialogResult.Cancel
                };
                // OK has no DialogResult of its own; BtnOK_Click sets it only after validation, so
                // an invalid column list keeps the dialog open with the error shown.
                var btnOK = new Button
                {
                    Text = "确定",
                    Location = new Point(248, 298),
                    Size = new Size(90, 30),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(0, 120, 215),
                    ForeColor = Color.White
                };
                btnOK.FlatAppearance.BorderSize = 0;
                btnOK.Click += BtnOK_Click;
                Controls.Add(btnCancel);
                Controls.Add(btnOK);
                AcceptButton = btnOK;
                CancelButton = btnCancel;
            }

            private void ClearHint()
            {
                _lblHint.Text = "";
            }

            private void BtnOK_Click(object sender, EventArgs e)
            {
                if (_rbCols.Checked)
                {
                    List<int> cols;
                    string err;
                    if (!TryParseColumns(_txtCols.Text, out cols, out err))
                    {
                        _lblHint.Text = err;
                        return;
                    }
                    Columns = cols;
                    AllColumns = false;
                }
                else
                {
                    Columns = null;
                    AllColumns = true;
                }

                // Index 0 in both lists is keep-original and maps to null; the other entries map
                // to Word alignment values in list order.
                switch (_cmbH.SelectedIndex)
                {
                    case 1: HAlign = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphLeft; break;
                    case 2: HAlign = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphCenter; break;
                    case 3: HAlign = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphRight; break;
                    case 4: HAlign = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphJustify; break;
                    default: HAlign = null; break;
                }
                switch (_cmbV.SelectedIndex)
                {
                    case 1: VAlign = Microsoft.Office.Interop.Word.WdCellVerticalAlignment.wdCellAlignVerticalTop; break;
                    case 2: VAlign = Microsoft.Office.Interop.Word.WdCellVerticalAlignment.wdCellAlignVerticalCenter; break;
                    case 3: VAlign = Microsoft.Office.Interop.Word.WdCellVerticalAlignment.wdCellAlignVerticalBottom; break;
                    default: VAlign = null; break;
                }

                DialogResult = DialogResult.OK;
                Close();
            }

            private bool TryParseColumns(string input, out List<int> cols, out string err)
            {
                cols = new List<int>();
                err = null;
                if (string.IsNullOrWhiteSpace(input))
                {
                    err = "请输入要合并的列号，例如 1,3,5";
                    return false;
                }

                // ASCII and full-width commas, semicolons, the enumeration comma and spaces all
                // separate entries. A dash after the first character marks a range, so -3 is read
                // as the number -3 and then rejected by the range check.
                foreach (string part in input.Split(new[] { ',', '，', '、', ' ', '；', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string token = part.Trim();
                    int dash = token.IndexOf('-');
                    if (dash > 0)
                    {
                        int from, to;
                        if (!int.TryParse(token.Substring(0, dash), out from) ||
                            !int.TryParse(token.Substring(dash + 1), out to) || from > to)
                        {
                            err = "列号范围 \"" + token + "\" 格式有误，应为如 2-4";
                            return false;
                        }
                        for (int c = from; c <= to; c++) cols.Add(c);
                    }
                    else
                    {
                        int c;
                        if (!int.TryParse(token, out c))
                        {
                            err = "列号 \"" + token + "\" 不是有效数字";
                            return false;
                        }
                        cols.Add(c);
                    }
                }

                // With 5 columns, 1,3-5,3 expands to 1, 3, 4, 5, 3 and ends as 1, 3, 4, 5; 2-7
                // fails on 6, the first number out of range.
                foreach (int c in cols)
                {
                    if (c < 1 || c > _maxCols)
                    {
                        err = $"列号 {c} 超出范围，当前表格共 {_maxCols} 列（1-{_maxCols}）";
                        return false;
                    }
                }

                // HashSet removes duplicates but keeps no defined order, hence the sort.
                cols = new List<int>(new HashSet<int>(cols));
                cols.Sort();
                return true;
            }
        }

        /// <summary>批量选中行或列：按编号范围或编号列表选中，另有首行首列、所有表尾行/尾列等附加功能。</summary>
        internal class BatchSelectRowsColsDialog : Form
        {
            /// <summary>
            /// Row and column counts passed in by the caller; they bound the numbers the OK handler
            /// accepts.
            /// </summary>
            private readonly int _maxRow;
            private readonly int _maxCol;
            private RadioButton _rbRow;
            private RadioButton _rbCol;
            private NumericUpDown _numFrom;
            private NumericUpDown _numTo;
            private CheckBox _chkNoFirst;
            private CheckBox _chkNoLast;
            private CheckBox _chkNoFirstRow;
            private CheckBox _chkNoLastRow;
            private CheckBox _chkAllData;
            private Label _lblUnit;
            private Label _lblTip;
            private Label _lblTo;
            private CheckBox _chkAllTables;
            private TextBox _txtList;
            private Label _lblListTip;
            private Label _lblListUnit;
            private const string ListHint = "如 1,3,4,6,9";
            /// <summary>
            /// 0 when no extra button is active; otherwise the AdditionalAction code of the active
            /// one.
            /// </summary>
            private int _selectedExtra;
            private Button _btnFirst;
            private Button _btnLastRowAll;
            private Button _btnLastColAll;
            private Label _lblExtraHint;
            /// <summary>
            /// True while the list box shows ListHint in gray; the OK handler then treats the list
            /// as empty.
            /// </summary>
            private bool _listPlaceholder = true;

            public int NumberFrom { get; private set; }
            public int NumberTo { get; private set; }
            public bool ExcludeFirstCol { get; private set; }
            public bool ExcludeLastCol { get; private set; }
            public bool ExcludeFirstRow { get; private set; }
            public bool ExcludeLastRow { get; private set; }
            public bool SelectDataArea { get; private set; }
            /// <summary>附加功能：0 无，1 首行和首列，2 所有表尾行，3 所有表尾列。</summary>
            public int AdditionalAction { get; private set; }
            public bool AllTables { get; private set; }
            public int[] NumberList { get; private set; }
            public bool IsRow { get; private set; } = true;

            public BatchSelectRowsColsDialog(int rowCount, int colCount)
            {
                _maxRow = rowCount;
                _maxCol = colCount;
                Text = "批量选中行或列";
                ClientSize = new Size(475, 336);
                StartPosition = FormStartPosition.CenterScreen;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                Font = new Font("Microsoft YaHei UI", 9f);
                BackColor = Color.FromArgb(245, 247, 250);

                var grpMain = new GroupBox { Text = "操作对象", Location = new Point(15, 12), Size = new Size(225, 276) };
                _rbRow = new RadioButton { Text = "行", Location = new Point(18, 28), Size = new Size(45, 22), Checked = true };
                _rbCol = new RadioButton { Text = "列", Location = new Point(70, 28), Size = new Size(45, 22) };
                _rbRow.CheckedChanged += (s, e) => { UpdateUnitLabel(); UpdateModeEnable(); };
                _rbCol.CheckedChanged += (s, e) => { UpdateUnitLabel(); UpdateModeEnable(); };

                _lblTip = new Label { Text = "我要选中第", Location = new Point(18, 60), Size = new Size(66, 22) };
                // Both range boxes accept values from 1 to 100.
                _numFrom = new NumericUpDown { Location = new Point(84, 57), Size = new Size(44, 22), Minimum = 1, Maximum = 100, Increment = 1, Value = 1 };
                _lblTo = new Label { Text = "到", Location = new Point(131, 60), Size = new Size(18, 22) };
                _numTo = new NumericUpDown { Location = new Point(150, 57), Size = new Size(44, 22), Minimum = 1, Maximum = 100, Increment = 1, Value = 1 };
                _lblUnit = new Label { Text = "行", Location = new Point(197, 60), Size = new Size(22, 22) };

                _lblListTip = new Label { Text = "我要选中第", Location = new Point(18, 86), Size = new Size(66, 22) };
                _txtList = new TextBox { Location = new Point(84, 83), Size = new Size(108, 23), Text = ListHint, ForeColor = Color.Gray };
                _lblListUnit = new Label { Text = "行", Location = new Point(195, 86), Size = new Size(22, 22) };
                // Entering the box clears the gray hint once, and leaving it empty puts the hint
                // back.
                _txtList.Enter += (s, e) =>
                {
                    if (_listPlaceholder)
                    {
                        _txtList.Text = "";
                        _txtList.ForeColor = Color.Black;
                        _listPlaceholder = false;
                    }
                };
                _txtList.Leave += (s, e) =>
                {
                    if (string.IsNullOrWhiteSpace(_txtList.Text)) ResetListBox();
                };
                // Typing a real list clears any extra action and the data-area option, because the
                // OK handler checks those two before the list.
                _txtList.TextChanged += (s, e) =>
                {
                    if (!_listPlaceholder && !string.IsNullOrWhiteSpace(_txtList.Text))
                    {
                        ClearExtraSelection();
                        if (_chkAllData.Checked) _chkAllData.Checked = false;
                    }
                };

                _chkNoFirstRow = new CheckBox { Text = "不含首行", Location = new Point(18, 112), Size = new Size(100, 22) };
                _chkNoLastRow = new CheckBox { Text = "不含尾行", Location = new Point(18, 138), Size = new Size(100, 22) };
                _chkNoFirst = new CheckBox { Text = "不含首列", Location = new Point(18, 164), Size = new Size(100, 22) };
                _chkNoLast = new CheckBox { Text = "不含尾列", Location = new Point(18, 190), Size = new Size(100, 22) };
                _chkAllData = new CheckBox { Text = "选中首行首列外的所有数据", Location = new Point(18, 216), Size = new Size(195, 22) };
                // Checking the data-area option clears the extra action, the list and the
                // all-tables option, then disables the main controls.
                _chkAllData.CheckedChanged += (s, e) =>
                {
                    if (_chkAllData.Checked)
                    {
                        ClearExtraSelection();
                        ResetListBox();
                        if (_chkAllTables.Checked) _chkAllTables.Checked = false;
                    }
                    UpdateMainControlsEnabled();
                };
                _chkAllTables = new CheckBox { Text = "当前文档所有表格", Location = new Point(18, 242), Size = new Size(195, 22) };
                _chkAllTables.CheckedChanged += (s, e) =>
                {
                    if (_chkAllTables.Checked)
                    {
                        ClearExtraSelection();
                        if (_chkAllData.Checked) _chkAllData.Checked = false;
                    }
                };

                var btnOK = new Button
                {
                    Text = "确定",
                    Location = new Point(162, 298),
                    Size = new Size(70, 26),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(0, 120, 215),
                    ForeColor = Color.White
                };
                btnOK.FlatAppearance.BorderSize = 0;
                // Order of precedence: an active extra action closes at once, then the data-area
                // option; otherwise a filled list box wins over the from/to range.
                btnOK.Click += (s, e) =>
                {
                    if (_selectedExtra > 0)
                    {
                        AdditionalAction = _selectedExtra;
                        DialogResult = DialogResult.OK;
                        Close();
                        return;
                    }
                    if (_chkAllData.Checked)
                    {
                        SelectDataArea = true;
                        AdditionalAction = 0;
                        DialogResult = DialogResult.OK;
                        Close();
                        return;
                    }

                    string unit = _rbRow.Checked ? "行" : "列";
                    int total = _rbRow.Checked ? _maxRow : _maxCol;
                    // limit is the count left after the exclusions, and numbers are checked
                    // against it: with 10 rows and both first and last row excluded, limit is 8,
                    // so 9 is rejected.
                    int limit = _rbRow.Checked
                        ? _maxRow - (_chkNoFirstRow.Checked ? 1 : 0) - (_chkNoLastRow.Checked ? 1 : 0)
                        : _maxCol - (_chkNoFirst.Checked ? 1 : 0) - (_chkNoLast.Checked ? 1 : 0);
                    if (limit < 1)
                    {
                        WordHelper.Error($"排除后没有可选择的{unit}（当前表格共 {total} {unit}）");
                        return;
                    }

                    // List entries must be whole numbers within 1..limit; repeated numbers are
                    // kept once and the list is sorted before it is returned.
                    string listText = _listPlaceholder ? "" : (_txtList.Text ?? "").Trim();
                    if (listText.Length > 0)
                    {
                        string[] parts = listText.Split(new[] { ',', '，', '、', ';', '；', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                        var list = new List<int>();
                        foreach (string part in parts)
                        {
                            int n;
                            if (!int.TryParse(part, out n))
                            {
                                WordHelper.Error("编号格式不正确：请输入用逗号分隔的数字，如 1,3,4,6,9");
                                return;
                            }
                            if (n < 1 || n > limit)
                            {
                                WordHelper.Error($"{unit}号 {n} 超出范围：勾选排除项后可选 1-{limit}（当前表格共 {total} {unit}）");
                                return;
                            }
                            if (!list.Contains(n)) list.Add(n);
                        }
                        if (list.Count == 0)
                        {
                            WordHelper.Error("请输入要选中的编号，如 1,3,4,6,9");
                            return;
                        }
                        list.Sort();
                        IsRow = _rbRow.Checked;
                        NumberList = list.ToArray();
                        AllTables = _chkAllTables.Checked;
                        ExcludeFirstCol = _chkNoFirst.Checked;
                        ExcludeLastCol = _chkNoLast.Checked;
                        ExcludeFirstRow = _chkNoFirstRow.Checked;
                        ExcludeLastRow = _chkNoLastRow.Checked;
                        AdditionalAction = 0;
                        DialogResult = DialogResult.OK;
                        Close();
                        return;
                    }

                    int from = (int)_numFrom.Value;
                    int to = (int)_numTo.Value;
                    // The range mode needs from ≤ to and to ≤ limit; from is at least 1 because of
                    // the box's minimum.
                    if (from > to)
                    {
                        WordHelper.Error($"起始{unit}号（{from}）不能大于结束{unit}号（{to}）");
                        return;
                    }
                    if (to > limit)
                    {
                        WordHelper.Error($"{unit}号超出范围：勾选排除项后可选 1-{limit}（当前表格共 {total} {unit}）");
                        return;
                    }
                    IsRow = _rbRow.Checked;
                    NumberFrom = from;
                    NumberTo = to;
                    ExcludeFirstCol = _chkNoFirst.Checked;
                    ExcludeLastCol = _chkNoLast.Checked;
                    ExcludeFirstRow = _chkNoFirstRow.Checked;
                    ExcludeLastRow = _chkNoLastRow.Checked;
                    AllTables = _chkAllTables.Checked;
                    AdditionalAction = 0;
                    DialogResult = DialogResult.OK;
                    Close();
                };

                var btnCancel = new Button
                {
                    Text = "取消",
                    Location = new Point(242, 298),
                    Size = new Size(70, 26),
                    FlatStyle = FlatStyle.Flat,
                    DialogResult = DialogResult.Cancel
                };

                grpMain.Controls.AddRange(new Control[]
                {
                    _rbRow, _rbCol, _lblTip, _numFrom, _lblTo, _numTo, _lblUnit,
                    _lblListTip, _txtList, _lblListUnit,
                    _chkNoFirstRow, _chkNoLastRow, _chkNoFirst, _chkNoLast, _chkAllData, _chkAllTables
                });
                Controls.Add(grpMain);

                var grpExtra = new GroupBox { Text = "附加功能", Location = new Point(255, 12), Size = new Size(205, 276) };
                _btnFirst = new Button
                {
                    Text = "选择首行和首列",
                    Location = new Point(12, 28),
                    Size = new Size(180, 30),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.White
                };
                _btnFirst.Click += (s, e) => ToggleExtra(1);
                _btnLastRowAll = new Button
                {
                    Text = "选中所有表的尾行",
                    Location = new Point(12, 68),
                    Size = new Size(180, 30),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.White
                };
                _btnLastRowAll.Click += (s, e) => ToggleExtra(2);
                _btnLastColAll = new Button
                {
                    Text = "选中所有表的尾列",
                    Location = new Point(12, 108),
                    Size = new Size(180, 30),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.White
                };
                _btnLastColAll.Click += (s, e) => ToggleExtra(3);
                _lblExtraHint = new Label
                {
                    Text = "点击选中后，按「确定」执行",
                    Location = new Point(14, 240),
                    Size = new Size(178, 22),
                    ForeColor = Color.Gray
                };
                grpExtra.Controls.AddRange(new Control[] { _btnFirst, _btnLastRowAll, _btnLastColAll, _lblExtraHint });
                Controls.Add(grpExtra);

                Controls.Add(btnOK);
                Controls.Add(btnCancel);
                UpdateModeEnable();
                AcceptButton = btnOK;
                CancelButton = btnCancel;
            }

            private void UpdateUnitLabel()
            {
                _lblUnit.Text = _rbRow.Checked ? "行" : "列";
                _lblListUnit.Text = _lblUnit.Text;
            }

            private void ToggleExtra(int action)
            {
                // Clicking the active button again turns it off. Turning one on clears the
                // data-area, list and all-tables options, and restyling all three buttons leaves
                // only one shown as selected.
                _selectedExtra = _selectedExtra == action ? 0 : action;
                if (_selectedExtra > 0)
                {
                    if (_chkAllData.Checked) _chkAllData.Checked = false;
                    ResetListBox();
                    if (_chkAllTables.Checked) _chkAllTables.Checked = false;
                }
                StyleExtraButton(_btnFirst, 1);
                StyleExtraButton(_btnLastRowAll, 2);
                StyleExtraButton(_btnLastColAll, 3);
                UpdateExtraHint();
            }

            private void ClearExtraSelection()
            {
                // Returns early when nothing is selected, so the buttons and hint are left
                // untouched.
                if (_selectedExtra == 0) return;
                _selectedExtra = 0;
                StyleExtraButton(_btnFirst, 1);
                StyleExtraButton(_btnLastRowAll, 2);
                StyleExtraButton(_btnLastColAll, 3);
                UpdateExtraHint();
            }

            private void ResetListBox()
            {
                _listPlaceholder = true;
                _txtList.Text = ListHint;
                _txtList.ForeColor = Color.Gray;
            }

            private void StyleExtraButton(Button btn, int action)
            {
                bool on = _selectedExtra == action;
                btn.BackColor = on ? Color.FromArgb(0, 120, 215) : Color.White;
                btn.ForeColor = on ? Color.White : Color.Black;
            }

            private void UpdateExtraHint()
            {
                string name = _selectedExtra == 1 ? "选择首行和首列"
                    : _selectedExtra == 2 ? "选中所有表的尾行"
                    : _selectedExtra == 3 ? "选中所有表的尾列"
                    : null;
                _lblExtraHint.Text = name == null ? "点击选中后，按「确定」执行" : "已选：" + name;
                _lblExtraHint.ForeColor = name == null ? Color.Gray : Color.FromArgb(0, 120, 215);
            }

            private void UpdateMainControlsEnabled()
            {
                // The data-area option disables every main control except itself and then
                // refreshes the exclusion boxes.
                bool enabled = !_chkAllData.Checked;
                _rbRow.Enabled = enabled;
                _rbCol.Enabled = enabled;
                _numFrom.Enabled = enabled;
                _numTo.Enabled = enabled;
                _lblTip.Enabled = enabled;
                _lblTo.Enabled = enabled;
                _lblUnit.Enabled = enabled;
                _txtList.Enabled = enabled;
                _lblListTip.Enabled = enabled;
                _lblListUnit.Enabled = enabled;
                _chkAllTables.Enabled = enabled;
                UpdateModeEnable();
            }

            private void UpdateModeEnable()
            {
                // Row exclusions are usable only in row mode and column exclusions only in column
                // mode, and all four are disabled while the data-area option is on.
                bool enabled = !_chkAllData.Checked;
                bool row = _rbRow.Checked;
                _chkNoFirstRow.Enabled = enabled && row;
                _chkNoLastRow.Enabled = enabled && row;
                _chkNoFirst.Enabled = enabled && !row;
                _chkNoLast.Enabled = enabled && !row;
            }
        }

        #endregion
    }
}
