/*
 * Splits the active Word document into separate .docx files in three ways: by page ranges, by a
 * typed rule string, or at each first-level outline heading. It also merges chosen files into one
 * new document and runs batch find-and-replace over the active document or a list of files. Each
 * public routine gathers input through dialogs or WordHelper prompts, then works through the
 * shared Ribbon.WordApp instance. To split, it copies a character range of the source into a
 * freshly added document through the clipboard and saves that copy. Page spans are found by moving
 * a Range to an absolute page with GoTo and reading its Start; a span ends one character before
 * the following page starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Office.Interop.Word;

namespace AlmeRia
{
    static class DocFeatures
    {
        // ═══════════════════════════════════════
        //  四、文档操作
        // ═══════════════════════════════════════

        public static void SplitByPage()
        {
            // Returns silently when no document is active, so the ribbon action does nothing.
            var doc = WordHelper.ActiveDoc; if (doc == null) return;
            int totalPages;
            // The page count comes from Word's current layout; if Word cannot compute it, the
            // error is shown and the split stops.
            try { totalPages = doc.ComputeStatistics(WdStatistic.wdStatisticPages); }
            catch (Exception ex) { WordHelper.Error("无法获取页数：" + ex.Message); return; }
            if (totalPages < 1) { WordHelper.Error("文档没有可拆分的页"); return; }

            // The dialog receives the page count so it can work within the document's page range;
            // using disposes it after the split finishes.
            using (var dlg = new SplitByPageDialog(totalPages))
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;
                // The folder is asked for only after the dialog is confirmed; null means the user
                // cancelled.
                string folder = WordHelper.SelectFolder("选择保存目录");
                if (folder == null) return;

                try
                {
                    // For example, a document named "Report.docx" gives file names starting with
                    // "Report".
                    string baseName = Path.GetFileNameWithoutExtension(doc.Name);
                    int count = 0;

                    if (dlg.Mode == SplitByPageDialog.SplitMode.FixedPages)
                    {
                        int perFile = dlg.PagesPerFile;
                        // Ceiling division: 10 pages at 3 per file gives (10 + 2) / 3 = 4 parts.
                        int parts = (totalPages + perFile - 1) / perFile;
                        for (int p = 0; p < parts; p++)
                        {
                            // Part p covers pages p*perFile+1 to the smaller of (p+1)*perFile and
                            // the total; with 10 pages and 3 per file, the last part (p = 3) is
                            // page 10 alone.
                            int start = p * perFile + 1;
                            int end = Math.Min((p + 1) * perFile, totalPages);
                            // The index p + 1 numbers the output files from 1.
                            SplitPageRange(doc, folder, baseName, start, end, totalPages, p + 1);
                            count++;
                        }
                    }
                    else // Custom
                    {
                        // Custom ranges are (start page, end page) tuples taken from the dialog
                        // and passed on unchanged.
                        var ranges = dlg.GetCustomRanges();
                        for (int i = 0; i < ranges.Count; i++)
                        {
                            SplitPageRange(doc, folder, baseName, ranges[i].Item1, ranges[i].Item2, totalPages, i + 1);
                            count++;
                        }
                    }

                    // If any part throws, the loop stops at that part, files already saved stay on
                    // disk, and the catch reports the error instead of this message.
                    WordHelper.Info(string.Format("已拆分为 {0} 个文档，保存到：\n{1}", count, folder));
                }
                catch (Exception ex) { WordHelper.Error("拆分失败：" + ex.Message); }
            }
        }

        /// <summary>
        /// Copies pages startPage through endPage into a new document and saves it in folder as
        /// "&lt;baseName&gt;_第&lt;index&gt;部分(&lt;start&gt;-&lt;end&gt;页).docx". totalPages decides
        /// whether the span runs to the end of the document.
        /// </summary>
        static void SplitPageRange(Document doc, string folder, string baseName,
            int startPage, int endPage, int totalPages, int index)
        {
            // The new document is created before the try block so the finally block can always
            // close it, even when locating, copying or saving fails.
            var newDoc = Ribbon.WordApp.Documents.Add();
            try
            {
                // 用 GoTo 定位起始页
                var range = doc.Range();
                // GoTo takes its arguments by ref as object, so each value is boxed into a local
                // first.
                object item = WdGoToItem.wdGoToPage;
                object dir = WdGoToDirection.wdGoToAbsolute;
                object page = startPage;
                object missing = Type.Missing;
                range.GoTo(ref item, ref dir, ref page, ref missing);
                // startPos is the character offset where startPage begins.
                int startPos = range.Start;

                // 定位到下一页开头（或文档末尾）
                int endPos;
                // When the span reaches the last page there is no next page to jump to, so the end
                // of the main text is used.
                if (endPage >= totalPages)
                {
                    endPos = doc.Content.End;
                }
                else
                {
                    // 定位下一页起始位置来获取上一页结尾
                    item = WdGoToItem.wdGoToPage;
                    dir = WdGoToDirection.wdGoToAbsolute;
                    // Jumping to page endPage + 1 and stepping back one character marks the end of
                    // endPage; if page 4 starts at offset 1200, pages 1-3 end at 1199.
                    page = endPage + 1;
                    missing = Type.Missing;
                    range.GoTo(ref item, ref dir, ref page, ref missing);
                    endPos = range.Start - 1;
                    // If the jump lands before the start position, the span is widened to the end
                    // of the document.
                    if (endPos < startPos) endPos = doc.Content.End;
                }

                // Copy and Paste go through the system clipboard, so formatting comes along and
                // the clipboard's earlier contents are replaced.
                var copyRange = doc.Range(startPos, endPos);
                copyRange.Copy();
                newDoc.Content.Paste();

                // 保存
                string fileName = Path.Combine(folder,
                    string.Format("{0}_第{1}部分({2}-{3}页).docx", baseName, index, startPage, endPage));
                newDoc.SaveAs2(fileName);
            }
            finally
            {
                // The file is already saved by this point, so closing without saving discards
                // nothing.
                newDoc.Close(SaveChanges: false);
            }
        }

        /// <summary>
        /// Reads rules in the form "start-end,name" separated by semicolons and saves each page
        /// span under its own name in the chosen folder.
        /// </summary>
        public static void SplitCustom()
        {
            var doc = WordHelper.ActiveDoc; if (doc == null) return;
            var input = WordHelper.Input(
                "请输入拆分规则（如：1-3,第一部分;5-8,第二部分）：\n用分号分隔多个部分，逗号后为文件名",
                "自定义拆分文档", "");
            if (string.IsNullOrEmpty(input)) return;
            string folder = WordHelper.SelectFolder("选择保存目录");
            if (folder == null) return;
            try
            {
                // For example, "1-3,第一部分;5-8,第二部分" splits into "1-3,第一部分" and "5-8,第二部分". A part
                // without exactly one comma, or without exactly one dash before the comma, is
                // skipped silently.
                foreach (string part in input.Split(';'))
                {
                    var tParts = part.Split(',');
                    if (tParts.Length == 2)
                    {
                        var range = tParts[0].Split('-');
                        if (range.Length == 2)
                        {
                            // int.Parse accepts surrounding spaces but throws on other text; the
                            // outer catch then stops every remaining part.
                            int start = int.Parse(range[0]), end = int.Parse(range[1]);
                            // The trimmed name becomes the file name in the chosen folder, with
                            // ".docx" added.
                            string name = tParts[1].Trim();
                            var newDoc = Ribbon.WordApp.Documents.Add();
                            var startRange = doc.Range();
                            object item = WdGoToItem.wdGoToPage;
                            object dir = WdGoToDirection.wdGoToAbsolute;
                            object p = start;
                            object missing = Type.Missing;
                            startRange.GoTo(ref item, ref dir, ref p, ref missing);
                            // The range is moved to the absolute start page; its Start is the
                            // first character to copy.
                            int startPos = startRange.Start;

                            item = WdGoToItem.wdGoToPage;
                            dir = WdGoToDirection.wdGoToAbsolute;
                            p = end + 1;
                            missing = Type.Missing;
                            startRange.GoTo(ref item, ref dir, ref p, ref missing);
                            // As in SplitPageRange, the span ends one character before page end +
                            // 1 begins.
                            int endPos = startRange.Start - 1;

                            var copyRange = doc.Range(startPos, endPos);
                            copyRange.Copy();
                            newDoc.Content.Paste();
                            string fp = Path.Combine(folder, name + ".docx");
                            newDoc.SaveAs2(fp);
                            newDoc.Close();
                        }
                    }
                }
                // This message is shown even when no part matched the expected format.
                WordHelper.Info("自定义拆分完成");
            }
            catch (Exception ex) { WordHelper.Error("拆分失败：" + ex.Message); }
        }

        public static void SplitByHeading1()
        {
            var doc = WordHelper.ActiveDoc; if (doc == null) return;
            string folder = WordHelper.SelectFolder("选择保存目录");
            if (folder == null) return;
            try
            {
                // Word's Paragraphs collection is 1-based, which the index loops below follow.
                var paras = doc.Paragraphs;
                var headingIndices = new List<int>();
                // Collects the index of every paragraph at outline level 1; a paragraph whose
                // level cannot be read is skipped.
                for (int i = 1; i <= paras.Count; i++)
                {
                    try
                    {
                        if (paras[i].OutlineLevel == WdOutlineLevel.wdOutlineLevel1)
                            headingIndices.Add(i);
                    }
                    catch { }
                }
                for (int i = 0; i < headingIndices.Count; i++)
                {
                    int start = headingIndices[i];
                    // Each section runs from its heading up to the paragraph before the next
                    // heading; the last runs to the final paragraph. With headings at 3 and 10 in
                    // 20 paragraphs, the sections are 3-9 and 10-20, and paragraphs 1-2 are not
                    // exported.
                    int end = (i + 1 < headingIndices.Count) ? headingIndices[i + 1] - 1 : paras.Count;
                    // The heading text, without its paragraph mark, becomes the file name.
                    string title = paras[start].Range.Text.Trim('\r', '\n');
                    // An empty heading falls back to "第N部分", with N counted from 1.
                    if (string.IsNullOrEmpty(title)) title = string.Format("第{0}部分", i + 1);
                    int secStart = paras[start].Range.Start;
                    int secEnd = paras[end].Range.End;
                    var newDoc = Ribbon.WordApp.Documents.Add();
                    var copyRange = doc.Range(secStart, secEnd);
                    copyRange.Copy();
                    newDoc.Content.Paste();
                    string fp = Path.Combine(folder, title + ".docx");
                    newDoc.SaveAs2(fp);
                    newDoc.Close();
                }
                // The reported count is the number of headings found, so a document without
                // level-1 headings writes no files and reports 0.
                WordHelper.Info(string.Format("已按一级标题拆分为 {0} 个文档", headingIndices.Count));
            }
            catch (Exception ex) { WordHelper.Error("拆分失败：" + ex.Message); }
        }

        public static void MergeDocs()
        {
            // Returns when the dialog gives null or no files.
            var files = WordHelper.SelectFiles("Word文档|*.doc;*.docx", "选择要合并的文档");
            if (files == null || files.Length == 0) return;
            try
            {
                var wordApp = Ribbon.WordApp;
                var newDoc = wordApp.Documents.Add();
                for (int i = 0; i < files.Length; i++)
                {
                    // Collapsing the whole range to its end makes each InsertFile append, so files
                    // are merged in the order they were selected.
                    var range = newDoc.Range();
                    object direction = WdCollapseDirection.wdCollapseEnd;
                    range.Collapse(ref direction);
                    range.InsertFile(files[i]);
                    // A next-page section break goes between files but not after the last one;
                    // three files get two breaks.
                    if (i < files.Length - 1)
                    {
                        // 使用 Collapse + InsertBreak
                        var endRange = newDoc.Range();
                        direction = WdCollapseDirection.wdCollapseEnd;
                        endRange.Collapse(ref direction);
                        // InsertBreak takes its break type by ref object, so the same variable is
                        // reused for it.
                        direction = WdBreakType.wdSectionBreakNextPage;
                        endRange.InsertBreak(ref direction);
                    }
                }
                // The save path is asked for only after merging; if it comes back null nothing is
                // saved, but the merged document is still closed.
                string saveP = WordHelper.SaveFile("Word文档|*.docx", "保存合并文档", "合并文档.docx");
                if (saveP != null)
                {
                    newDoc.SaveAs2(saveP);
                    WordHelper.Info(string.Format("已合并 {0} 个文档到：\n{1}", files.Length, saveP));
                }
                newDoc.Close();
            }
            catch (Exception ex) { WordHelper.Error("合并失败：" + ex.Message); }
        }

        public static void BatchReplace()
        {
            // 第一步：弹出配置对话框
            using (var dlg = new BatchReplaceDialog())
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;

                // 第二步：获取替换对和失败的行
                List<KeyValuePair<string, string>> pairs;
                string errorMsg;
                // When the dialog's lines cannot be parsed, TryGetReplacements returns false and
                // errorMsg holds the message to show.
                if (!dlg.TryGetReplacements(out pairs, out errorMsg))
                {
                    WordHelper.Error(errorMsg);
                    return;
                }

                // An empty list is reported as information, not as an error.
                if (pairs.Count == 0)
                {
                    WordHelper.Info("没有需要替换的内容");
                    return;
                }

                // 第三步：根据文档来源获取文档列表
                List<string> filePaths = null;
                bool processCurrentDoc = false;

                // The source decides the target: either the active document, or the file list the
                // dialog selected.
                switch (dlg.Source)
                {
                    case BatchReplaceDialog.DocSource.CurrentDoc:
                        if (WordHelper.ActiveDoc == null)
                        {
                            WordHelper.Error("没有打开的文档");
                            return;
                        }
                        processCurrentDoc = true;
                        break;

                    case BatchReplaceDialog.DocSource.SpecifiedFiles:
                        // A null SelectedFiles is treated as an empty list. The specified-files
                        // and folder sources both read SelectedFiles and differ only in their
                        // error text.
                        filePaths = new List<string>(dlg.SelectedFiles ?? new string[0]);
                        if (filePaths.Count == 0)
                        {
                            WordHelper.Error("未选择任何文件");
                            return;
                        }
                        break;

                    case BatchReplaceDialog.DocSource.Folder:
                        filePaths = new List<string>(dlg.SelectedFiles ?? new string[0]);
                        if (filePaths.Count == 0)
                        {
                            WordHelper.Error("指定文件夹中没有Word文件");
                            return;
                        }
                        break;
                }

                // 第四步：执行替换
                int totalReplaced = 0;
                int totalDocs = 0;
                bool includeHeader = dlg.IncludeHeader;
                bool includeFooter = dlg.IncludeFooter;

                // 处理当前文档
                if (processCurrentDoc)
                {
                    // The active document's changes are left unsaved here; only files opened from
                    // disk are saved.
                    var doc = WordHelper.ActiveDoc;
                    if (doc != null)
                    {
                        int count = ExecuteReplacements(doc, pairs, includeHeader, includeFooter);
                        totalReplaced += count;
                        totalDocs++;
                    }
                }

                // 处理指定的文件
                if (filePaths != null && filePaths.Count > 0)
                {
                    var wordApp = Ribbon.WordApp;
                    foreach (string filePath in filePaths)
                    {
                        Document doc = null;
                        try
                        {
                            // 以可写方式打开文件
                            doc = wordApp.Documents.Open(
                                filePath,
                                ReadOnly: false);

                            int count = ExecuteReplacements(doc, pairs, includeHeader, includeFooter);
                            totalReplaced += count;

                            // 保存文件
                            doc.Save();
                            // totalDocs counts only documents that were processed and saved
                            // without an exception.
                            totalDocs++;
                        }
                        catch
                        {
                            // 如果处理文件失败，继续处理下一个
                            continue;
                        }
                        finally
                        {
                            // The finally block still runs after continue. It closes without
                            // saving because a good run has already saved, and Close errors are
                            // ignored so the COM reference is always released.
                            if (doc != null)
                            {
                                try
                                {
                                    doc.Close(SaveChanges: false);
                                }
                                catch { }
                                WordHelper.ReleaseCom(doc);
                            }
                        }
                    }
                }

                // 第五步：显示处理结果
                WordHelper.Info(string.Format(
                    "批量替换完成。\n处理文档数：{0}\n替换对数：{1}\n执行替换次数：{2}",
                    totalDocs, pairs.Count, totalReplaced));
            }
        }

        // 执行替换辅助方法：对单个文档执行所有替换对
        static int ExecuteReplacements(Microsoft.Office.Interop.Word.Document doc,
            List<KeyValuePair<string, string>> pairs,
            bool includeHeader, bool includeFooter)
        {
            // Applies every pair to the body, then to headers and footers when asked. The return
            // value counts the pairs whose body replace-all ran without throwing, not the
            // occurrences replaced; three pairs give 3 even if nothing matched.
            int replaceCount = 0;

            // 对文档主体执行所有替换
            foreach (var pair in pairs)
            {
                try
                {
                    // Each pair gets a fresh Find from doc.Content, and its formatting filters are
                    // cleared so only the text is matched.
                    var findObj = doc.Content.Find;
                    findObj.ClearFormatting();
                    findObj.Replacement.ClearFormatting();
                    findObj.Text = pair.Key;
                    findObj.Replacement.Text = pair.Value;
                    findObj.Forward = true;
                    // Wrap continue together with replace-all covers the whole range whatever the
                    // starting point.
                    findObj.Wrap = WdFindWrap.wdFindContinue;
                    findObj.MatchCase = false;          // 不区分大小写
                    findObj.MatchWildcards = false;     // 不使用通配符

                    object replaceAll = WdReplace.wdReplaceAll;
                    object missing = Type.Missing;
                    // Execute takes 15 positional ref arguments; only the 11th, Replace, is set,
                    // and the rest use the Find properties set above.
                    findObj.Execute(ref missing, ref missing, ref missing, ref missing,
                        ref missing, ref missing, ref missing, ref missing, ref missing,
                        ref missing, ref replaceAll, ref missing, ref missing,
                        ref missing, ref missing);
                    replaceCount++;
                }
                catch { }
            }

            // 如果需要包含页眉页脚
            if (includeHeader)
            {
                // Every HeaderFooter in each section's Headers collection gets all pairs. Unlike
                // the body pass, MatchCase and MatchWildcards are not set here, and these
                // replacements do not add to the count.
                foreach (Section section in doc.Sections)
                {
                    foreach (HeaderFooter header in section.Headers)
                    {
                        foreach (var pair in pairs)
                        {
                            try
                            {
                                var findObj = header.Range.Find;
                                findObj.ClearFormatting();
                                findObj.Replacement.ClearFormatting();
                                findObj.Text = pair.Key;
                                findObj.Replacement.Text = pair.Value;
                                findObj.Forward = true;
                                findObj.Wrap = WdFindWrap.wdFindContinue;

                                object replaceAll = WdReplace.wdReplaceAll;
                                object missing = Type.Missing;
                                findObj.Execute(ref missing, ref missing, ref missing, ref missing,
                                    ref missing, ref missing, ref missing, ref missing, ref missing,
                                    ref missing, ref replaceAll, ref missing, ref missing,
                                    ref missing, ref missing);
                            }
                            catch { }
                        }
                    }
                }
            }

            // Footers are handled the same way as headers, per section and per pair. A failing
            // pair is skipped without stopping the others.
            if (includeFooter)
            {
                foreach (Section section in doc.Sections)
                {
                    foreach (HeaderFooter footer in section.Footers)
                    {
                        foreach (var pair in pairs)
                        {
                            try
                            {
                                var findObj = footer.Range.Find;
                                findObj.ClearFormatting();
                                findObj.Replacement.ClearFormatting();
                                findObj.Text = pair.Key;
                                findObj.Replacement.Text = pair.Value;
                                findObj.Forward = true;
                                findObj.Wrap = WdFindWrap.wdFindContinue;

                                object replaceAll = WdReplace.wdReplaceAll;
                                object missing = Type.Missing;
                                findObj.Execute(ref missing, ref missing, ref missing, ref missing,
                                    ref missing, ref missing, ref missing, ref missing, ref missing,
                                    ref missing, ref replaceAll, ref missing, ref missing,
                                    ref missing, ref missing);
                            }
                            catch { }
                        }
                    }
                }
            }

            // Only the body passes add to this value.
            return replaceCount;
        }
    }
}
