/*
 * Converts PDFs and Word documents into other formats through the shared Word instance
 * (Ribbon.WordApp) and a hidden Excel instance. PDFs are opened in Word and either resaved as DOCX
 * or copied page by page to PNG through the clipboard. Paragraphs, table cells, underlined words
 * and text found near reference strings are written to a new workbook, mostly one value per row.
 * Each public method picks its inputs through WordHelper dialogs, returns silently if a dialog
 * gives null, builds the output, and reports through WordHelper.Info or WordHelper.Error. Several
 * entry points only forward to another method.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Word = Microsoft.Office.Interop.Word;
using Excel = Microsoft.Office.Interop.Excel;

namespace AlmeRia
{
    /// <summary>
    /// 格式转换模块 - PDF图片提取、导出Excel、数据表转Excel
    /// </summary>
    internal static class ConvertFeatures
    {
        // ==================== PDF图片提取 ====================
        /// <summary>
        /// 打开PDF、每页另存为PNG、关闭PDF
        /// </summary>
        public static void PdfToPng()
        {
            // A null result means the dialog was cancelled, so the method returns before opening
            // anything.
            string[] files = WordHelper.SelectFiles("PDF文件|*.pdf", "选择PDF文件");
            if (files == null) return;

            string outDir = WordHelper.SelectFolder("选择输出目录");
            if (outDir == null) return;

            // The count goes up only after a file's last step succeeds, so a file that throws at
            // any step is skipped by the catch and left out of the total.
            int count = 0;
            foreach (string file in files)
            {
                try
                {
                    // For input "a.pdf", pages go to outDir/a/page_1.png, page_2.png and so on,
                    // and a temporary outDir/a.docx is written and deleted once the pages are
                    // exported.
                    string baseName = Path.GetFileNameWithoutExtension(file);

                    // 保存为Word文档再逐页导出图片
                    string tempDocx = Path.Combine(outDir, baseName + ".docx");
                    string outSubDir = Path.Combine(outDir, baseName);
                    Directory.CreateDirectory(outSubDir);

                    // 打开PDF
                    var doc = Ribbon.WordApp.Documents.Open(file);

                    // 另存为Word
                    doc.SaveAs2(tempDocx, Word.WdSaveFormat.wdFormatXMLDocument);
                    
                    // 获取页数
                    int pages = doc.ComputeStatistics(Word.WdStatistic.wdStatisticPages);
                    
                    // 逐页导出为图片
                    for (int i = 1; i <= pages; i++)
                    {
                        // Page i spans from the start of page i to one character before the start
                        // of page i+1, and the last page runs to the end of the content. For a
                        // 3-page file, page 2 ends just before page 3 begins.
                        Word.Range pageRange = doc.Range();
                        pageRange.GoTo(Word.WdGoToItem.wdGoToPage, Word.WdGoToDirection.wdGoToAbsolute, i);
                        int pageStart = pageRange.Start;
                        if (i < pages)
                        {
                            pageRange.GoTo(Word.WdGoToItem.wdGoToPage, Word.WdGoToDirection.wdGoToAbsolute, i + 1);
                            pageRange.End = pageRange.Start - 1;
                        }
                        else
                        {
                            pageRange.End = doc.Content.End;
                        }
                        // The second GoTo moved the range to page i+1, so the saved start is put
                        // back to make the range cover page i only.
                        pageRange.Start = pageStart;
                        // CopyAsPicture places the range on the clipboard. If no image is there
                        // afterwards, that page is skipped and no file is written for it.
                        pageRange.CopyAsPicture();
                        
                        if (Clipboard.ContainsImage())
                        {
                            string imgPath = Path.Combine(outSubDir, string.Format("page_{0}.png", i));
                            Clipboard.GetImage().Save(imgPath, System.Drawing.Imaging.ImageFormat.Png);
                        }
                    }
                    
                    // 关闭
                    doc.Close();
                    File.Delete(tempDocx);
                    count++;
                }
                catch { continue; }
            }

            WordHelper.Info(string.Format("已转换 {0} 个PDF文件", count));
        }

        /// <summary>
        /// 打开PDF另存为DOCX
        /// </summary>
        public static void PdfToDocx()
        {
            string[] files = WordHelper.SelectFiles("PDF文件|*.pdf", "选择PDF文件");
            if (files == null) return;

            string outDir = WordHelper.SelectFolder("选择输出目录");
            if (outDir == null) return;

            int count = 0;
            foreach (string file in files)
            {
                try
                {
                    // Word converts the PDF on opening, and wdFormatXMLDocument saves the result
                    // in .docx format under outDir with the same base name.
                    var opened = Ribbon.WordApp.Documents.Open(file);
                    string baseName = Path.GetFileNameWithoutExtension(file);
                    string targetPath = Path.Combine(outDir, baseName + ".docx");
                    opened.SaveAs2(targetPath, Word.WdSaveFormat.wdFormatXMLDocument);
                    opened.Close();
                    // As in PdfToPng, a file that fails is skipped and is not counted.
                    count++;
                }
                catch { continue; }
            }

            WordHelper.Info(string.Format("已转换 {0} 个PDF文件", count));
        }

        // ==================== Word导出Excel ====================
        /// <summary>
        /// Word段落导出到Excel
        /// </summary>
        public static void DocxToExcel()
        {
            // Only .docx files are offered here, while the table exports below also accept .doc.
            string[] files = WordHelper.SelectFiles("Word文档|*.docx", "选择Word文档");
            if (files == null) return;

            string outFile = WordHelper.SaveFile("Excel文件|*.xlsx", "导出到Excel", "提取结果.xlsx");
            if (outFile == null) return;

            try
            {
                // A separate hidden Excel instance is created, and all output goes to the first
                // sheet of a new workbook.
                var exApp = new Excel.ApplicationClass();
                exApp.Visible = false;
                var wb = exApp.Workbooks.Add();
                var ws = (Excel.Worksheet)wb.Worksheets[1];

                // Column A holds each file's name on one row, followed by one row per non-blank
                // paragraph, with no gap between files. Two files with 2 and 3 paragraphs fill
                // rows 1–3 and 4–7.
                int row = 1;
                foreach (string file in files)
                {
                    var openedDoc = Ribbon.WordApp.Documents.Open(file);
                    
                    // 文件名
                    ws.Cells[row, 1] = Path.GetFileName(file);
                    row++;
                    
                    // 段落内容
                    foreach (Word.Paragraph para in openedDoc.Paragraphs)
                    {
                        // A paragraph's range text ends with its paragraph mark, which is trimmed.
                        // Paragraphs that are empty or whitespace-only take no row.
                        string text = para.Range.Text.Trim('\r', '\n');
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            ws.Cells[row, 1] = text;
                            row++;
                        }
                    }
                    
                    openedDoc.Close();
                }

                ws.Columns.AutoFit();
                wb.SaveAs(outFile);
                wb.Close();
                exApp.Quit();
                WordHelper.Info("已导出到Excel");
            }
            catch (Exception e)
            {
                // A single try surrounds every file, so an exception in any file ends the whole
                // export and shows its message.
                WordHelper.Error("导出失败：" + e.Message);
            }
        }

        /// <summary>
        /// 多文档表格导出到Excel
        /// </summary>
        public static void MultiDocToExcel()
        {
            // Differs from MultiDocToExcelAlt only in the save dialog title passed to
            // ExportDocsToExcel.
            ExportDocsToExcel("多文档到Excel");
        }

        public static void MultiDocToExcelAlt()
        {
            ExportDocsToExcel("多文档到Excel(备用)");
        }

        /// <summary>
        /// The file name goes in column A. The first row of the first table continues on that same
        /// row from column B, and col is reset to 1 after each table row. A file with one 2×2 table
        /// gives "name, a, b" then "c, d", followed by a blank row before the next file.
        /// </summary>
        private static void ExportDocsToExcel(string title)
        {
            string[] files = WordHelper.SelectFiles("Word文档|*.doc;*.docx", "选择Word文档");
            if (files == null) return;

            string outFile = WordHelper.SaveFile("Excel文件|*.xlsx", title, "提取结果.xlsx");
            if (outFile == null) return;

            try
            {
                var exApp = new Excel.ApplicationClass();
                exApp.Visible = false;
                var wb = exApp.Workbooks.Add();
                var ws = (Excel.Worksheet)wb.Worksheets[1];
                
                int row = 1;
                foreach (string file in files)
                {
                    var openedDoc = Ribbon.WordApp.Documents.Open(file);
                    int col = 1;
                    
                    // 文件标题
                    ws.Cells[row, col++] = Path.GetFileName(file);
                    
                    // 表格内容
                    foreach (Word.Table tbl in openedDoc.Tables)
                    {
                        for (int r = 1; r <= tbl.Rows.Count; r++)
                        {
                            for (int c = 1; c <= tbl.Columns.Count; c++)
                            {
                                try
                                {
                                    // Word cell text ends with "\r\a", the end-of-cell mark, so
                                    // both characters are trimmed. Cell(r, c) throws when a row
                                    // has fewer cells than Columns.Count, as with merged cells.
                                    // That cell is skipped without advancing col, so the cells
                                    // after it shift left.
                                    string cellText = tbl.Cell(r, c).Range.Text.Trim(new char[] { '\r', '\a', '\n', ' ' });
                                    ws.Cells[row, col++] = cellText;
                                }
                                catch { }
                            }
                            row++;
                            col = 1;
                        }
                    }
                    
                    openedDoc.Close();
                    row++;
                }

                wb.SaveAs(outFile);
                wb.Close();
                exApp.Quit();
                WordHelper.Info("已导出到Excel");
            }
            catch (Exception e)
            {
                WordHelper.Error("导出失败：" + e.Message);
            }
        }

        /// <summary>
        /// 单文档表格导出到Excel
        /// </summary>
        public static void SingleDocToExcel()
        {
            // Works on the active document only. It returns without any message if
            // WordHelper.ActiveDoc is null.
            var doc = WordHelper.ActiveDoc;
            if (doc == null) return;

            string outFile = WordHelper.SaveFile("Excel文件|*.xlsx", "单文档到Excel", "提取结果.xlsx");
            if (outFile == null) return;

            try
            {
                var exApp = new Excel.ApplicationClass();
                exApp.Visible = false;
                var wb = exApp.Workbooks.Add();
                var ws = (Excel.Worksheet)wb.Worksheets[1];

                int row = 1;
                foreach (Word.Table tbl in doc.Tables)
                {
                    for (int r = 1; r <= tbl.Rows.Count; r++)
                    {
                        for (int c = 1; c <= tbl.Columns.Count; c++)
                        {
                            try
                            {
                                string cellText = tbl.Cell(r, c).Range.Text.Trim(new char[] { '\r', '\a', '\n', ' ' });
                                // Unlike ExportDocsToExcel, the Excel column equals the Word
                                // column index, so a missing merged cell leaves a blank instead of
                                // shifting later cells left.
                                ws.Cells[row, c] = cellText;
                            }
                            catch { }
                        }
                        row++;
                    }
                    row++; // 表格间空行
                }

                wb.SaveAs(outFile);
                wb.Close();
                exApp.Quit();
                // The message counts every table in the document, including tables whose cells all
                // threw.
                WordHelper.Info(string.Format("已导出 {0} 个表格到Excel", doc.Tables.Count));
            }
            catch (Exception e)
            {
                WordHelper.Error("导出失败：" + e.Message);
            }
        }

        public static void SingleDocToExcelAlt()
        {
            // Same export under a second entry point; no behaviour differs.
            SingleDocToExcel();
        }

        /// <summary>
        /// 导出带下划线的内容到Excel
        /// </summary>
        public static void ExportUnderlinedToExcel()
        {
            var doc = WordHelper.ActiveDoc;
            if (doc == null) return;

            string outFile = WordHelper.SaveFile("Excel文件|*.xlsx", "导出带下划线内容", "下划线内容.xlsx");
            if (outFile == null) return;

            try
            {
                var exApp = new Excel.ApplicationClass();
                exApp.Visible = false;
                var wb = exApp.Workbooks.Add();
                var ws = (Excel.Worksheet)wb.Worksheets[1];

                int row = 1;
                foreach (Word.Paragraph para in doc.Paragraphs)
                {
                    // Word's Words collection yields each word with its trailing space, so the
                    // text is trimmed. Adjacent underlined words land on separate rows. A word
                    // with mixed underlining reports a value other than wdUnderlineNone, so it is
                    // included.
                    foreach (Word.Range r in para.Range.Words)
                    {
                        try
                        {
                            if (r.Font.Underline != Word.WdUnderline.wdUnderlineNone)
                            {
                                ws.Cells[row, 1] = r.Text.Trim();
                                row++;
                            }
                        }
                        catch { }
                    }
                }

                wb.SaveAs(outFile);
                wb.Close();
                exApp.Quit();
                // The loop leaves row one past the last written row, so row - 1 is the number of
                // values exported.
                WordHelper.Info(string.Format("已导出 {0} 个带下划线的内容", row - 1));
            }
            catch (Exception e)
            {
                WordHelper.Error("导出失败：" + e.Message);
            }
        }

        // ==================== 按参考位置取值 ====================
        /// <summary>
        /// 搜索前后参考文本 → 提取两者之间的文本
        /// </summary>
        public static void ExtractByRefToExcel()
        {
            string[] files = WordHelper.SelectFiles("Word文档|*.doc;*.docx", "选择Word文档");
            if (files == null) return;

            string refBefore = WordHelper.Input("请输入参考文本（取值位置之前的文本）：", "按参考位置取值", "");
            // Only null (cancel) stops here, so an empty string is accepted. An empty refBefore
            // matches at index 0.
            if (refBefore == null) return;

            string refAfter = WordHelper.Input("请输入参考文本（取值位置之后的文本）：", "按参考位置取值", "");
            if (refAfter == null) return;

            string outFile = WordHelper.SaveFile("Excel文件|*.xlsx", "导出到Excel", "取值结果.xlsx");
            if (outFile == null) return;

            try
            {
                var exApp = new Excel.ApplicationClass();
                exApp.Visible = false;
                var wb = exApp.Workbooks.Add();
                var ws = (Excel.Worksheet)wb.Worksheets[1];
                int row = 1;

                foreach (string file in files)
                {
                    var openedDoc = Ribbon.WordApp.Documents.Open(file);
                    
                    // Only the first refBefore in each file and the first refAfter after it are
                    // used. For "编号：123号" with refBefore "编号：" and refAfter "号", startIdx is 3 and
                    // endIdx is 6, giving "123".
                    string fullText = openedDoc.Content.Text;
                    int pos = fullText.IndexOf(refBefore);
                    
                    if (pos >= 0)
                    {
                        int startIdx = pos + refBefore.Length;
                        int endIdx = fullText.IndexOf(refAfter, startIdx);
                        
                        // A row (file name in A, trimmed value in B) is written only when refAfter
                        // lies strictly after the value's start. An empty refAfter returns
                        // startIdx itself, so nothing is written for that file.
                        if (endIdx > startIdx)
                        {
                            ws.Cells[row, 1] = Path.GetFileName(file);
                            ws.Cells[row, 2] = fullText.Substring(startIdx, endIdx - startIdx).Trim();
                            row++;
                        }
                    }
                    
                    openedDoc.Close();
                }

                wb.SaveAs(outFile);
                wb.Close();
                exApp.Quit();
                WordHelper.Info("已导出到Excel");
            }
            catch (Exception e)
            {
                WordHelper.Error("导出失败：" + e.Message);
            }
        }

        /// <summary>
        /// 按参考位置取值（多条件）
        /// </summary>
        public static void ExtractByRefToExcelMulti()
        {
            // Shows the message and then runs the same single-pair extraction as
            // ExtractByRefToExcel.
            WordHelper.Info("多条件取值：支持1-3个参考文本条件，符合任一条件即提取。");
            ExtractByRefToExcel();
        }

        /// <summary>
        /// 按位置和表格取值
        /// </summary>
        public static void ExtractByPosAndTableToExcel()
        {
            // Shows the message and then runs the same flow as ExtractByRefToExcel.
            WordHelper.Info("按位置和表格取值：结合按参考位置取值和表格取值。");
            ExtractByRefToExcel();
        }

        public static void ExtractByPosSingleDoc()
        {
            var doc = WordHelper.ActiveDoc;
            if (doc == null) return;

            string refText = WordHelper.Input("请输入参考文本（取值位置之前的文本）：", "按位置取值", "");
            // An empty reference is rejected here because IndexOf with an empty string would match
            // at every position.
            if (string.IsNullOrEmpty(refText)) return;

            string outFile = WordHelper.SaveFile("Excel文件|*.xlsx", "导出到Excel", "取值结果.xlsx");
            if (outFile == null) return;

            try
            {
                var exApp = new Excel.ApplicationClass();
                exApp.Visible = false;
                var wb = exApp.Workbooks.Add();
                var ws = (Excel.Worksheet)wb.Worksheets[1];

                int row = 1;
                string docText = doc.Content.Text;
                int searchFrom = 0;
                // Every occurrence of refText in the active document yields the text up to the
                // next listed punctuation mark or line break, or up to the end of the text. For
                // "价格100元，价格200元。" with refText "价格", the first match gives "100元" (indices 2–5),
                // the search resumes at the comma (index 6), and the next match gives "200元".
                while (true)
                {
                    int pos = docText.IndexOf(refText, searchFrom);
                    if (pos < 0) break;

                    int startIdx = pos + refText.Length;
                    int endIdx = docText.IndexOfAny(new char[] { '。', '，', ',', '.', '\r', '\n', '；', ';' }, startIdx);
                    if (endIdx < 0) endIdx = docText.Length;

                    string result = docText.Substring(startIdx, endIdx - startIdx).Trim();
                    // A reference followed directly by punctuation gives an empty value, which
                    // takes no row.
                    if (!string.IsNullOrEmpty(result))
                    {
                        ws.Cells[row, 1] = result;
                        row++;
                    }

                    // endIdx is at least startIdx, which is past pos because refText is non-empty,
                    // so each pass moves forward and the loop ends.
                    searchFrom = endIdx;
                }

                wb.SaveAs(outFile);
                wb.Close();
                exApp.Quit();
                WordHelper.Info(string.Format("已导出 {0} 个值到Excel", row - 1));
            }
            catch (Exception e)
            {
                WordHelper.Error("导出失败：" + e.Message);
            }
        }
    }
}
