/*
 * Runs cleanup commands on the active Word document: removing blank lines outside tables,
 * stripping ASCII spaces next to paragraph marks, deleting small inline pictures, and trimming
 * whitespace at the document end. ClearEmptyLines scans a cached copy of the body text once to
 * build merged absolute spans of consecutive blank lines. It then hands them, last to first, to
 * DeleteBlankSpan, which deletes line by line when a span contains shapes. Each command reads
 * WordHelper.ActiveDoc, returns silently when it is null, and reports its outcome through
 * WordHelper.Info or WordHelper.Error.
 */
using System;
using System.Windows.Forms;
using Application = Microsoft.Office.Interop.Word.Application;
using Microsoft.Office.Interop.Word;
using System.Linq;

namespace AlmeRia
{
    internal static class ClearFeatures
    {
        // 判断一个字符是否为空白字符（空格/制表符/不断空格/全角空格）
        private static bool IsBlankChar(char c)
        {
            return c == ' ' || c == '\t' || c == '\u00A0' || c == '\u3000';
        }

        /// <summary>
        /// Turns screen updating off for the scan and deletes, and turns it back on in finally, so
        /// any message box appears only after Word redraws.
        /// </summary>
        public static void ClearEmptyLines()
        {
            var doc = WordHelper.ActiveDoc;
            if (doc == null) return;
            // 受保护文档无法删除/修改文本，提前检查保护类型并给出明确提示
            if (doc.ProtectionType != WdProtectionType.wdNoProtection)
            {
                WordHelper.Error("文档处于保护状态，请先解除文档保护后再执行本功能。");
                return;
            }
            var app = doc.Application;
            string msg = null, error = null;
            app.ScreenUpdating = false;
            try
            {
                // 只读缓存：文档正文文本 + 正文范围起始位（Tables[i].Range.Start 是文档绝对坐标，
                // 而 doc.Content.Text 下标是相对坐标，两者差一个正文 Start 偏移）
                var docRange = doc.Content;
                int docStart = docRange.Start;
                string allText = docRange.Text ?? string.Empty;
                // Text offsets map one to one onto document positions. For example, docStart 0 and
                // text "A\r\r" give docEnd 3.
                int docEnd = docStart + allText.Length;

                // 记录所有表格文本范围（均为文档绝对坐标），以便跳过表格内的空白行，
                // 避免破坏表格结构。
                var tableSpans = new System.Collections.Generic.List<int[]>();
                foreach (Table t in doc.Tables)
                {
                    // A table whose range cannot be read is left out, so blank lines inside it are
                    // not protected.
                    try { tableSpans.Add(new int[] { t.Range.Start, t.Range.End }); } catch { }
                }

                // 第一遍：纯文本扫描统计每个空白行的范围（不跳过连续空行），
                // 合并为若干 (start, end) 区间及对应行数，表格内的区间跳过
                var spans = new System.Collections.Generic.List<int[]>();
                var lineCounts = new System.Collections.Generic.List<int>();
                int lineStart = 0;
                bool blank = true;
                int curStart = -1, curEnd = -1;
                int curLines = 0;
                // The loop runs to i == Length inclusive so that a final line with no terminator
                // is still closed and checked.
                for (int i = 0; i <= allText.Length; i++)
                {
                    if (i == allText.Length
                        || allText[i] == '\r' || allText[i] == '\u000B' || allText[i] == '\u0007')
                    {
                        int lineAbsStart = docStart + lineStart;
                        // The span includes the line's terminator, except for a final unterminated
                        // line. In "A\r\r \rB", the line "\r" is 2..3 and " \r" is 3..5.
                        int lineAbsEnd = docStart + i + (i < allText.Length ? 1 : 0);
                        // The zero-width check drops an empty tail after the last terminator.
                        // Table membership is judged by the line's start position only.
                        if (blank && lineAbsEnd > lineAbsStart && !InTable(tableSpans, lineAbsStart))
                        {
                            // The previous span ends exactly where this line starts. In the
                            // example above, 2..3 grows to 2..5 with curLines 2.
                            if (curStart >= 0 && curEnd == lineAbsStart)
                            {
                                curEnd = lineAbsEnd;
                                curLines++;
                            }
                            else
                            {
                                if (curStart >= 0) { spans.Add(new int[] { curStart, curEnd }); lineCounts.Add(curLines); }
                                curStart = lineAbsStart; curEnd = lineAbsEnd; curLines = 1;
                            }
                        }
                        lineStart = i + 1;
                        blank = true;
                    }
                    else if (blank && !IsBlankChar(allText[i]))
                    {
                        blank = false;
                    }
                }
                // Flushes the span that is still open when the scan ends.
                if (curStart >= 0) { spans.Add(new int[] { curStart, curEnd }); lineCounts.Add(curLines); }

                // 第二遍：从后往前整段删除（避免位置漂移），跳过带图形浮动对象的区段
                int deletedLines = 0;
                // Deleting from the back keeps the absolute positions of earlier spans valid.
                for (int s = spans.Count - 1; s >= 0; s--)
                {
                    int a0 = spans[s][0], a1 = spans[s][1];
                    // Word's final paragraph mark cannot be deleted, so a span touching the end
                    // shifts one character back. With "A\r\r" and span 2..3, it becomes 1..2,
                    // which removes the mark after "A".
                    if (a1 >= docEnd)
                    {
                        a0 = Math.Max(a0 - 1, docStart);
                        a1 = Math.Max(a1 - 1, a0);
                    }
                    // The shifted span can shrink to zero width at docStart, in which case it is
                    // skipped.
                    if (a1 > a0)
                        DeleteBlankSpan(doc, a0, a1, lineCounts[s], ref deletedLines);
                }

                msg = deletedLines > 0 ? string.Format("已删除 {0} 个空白行", deletedLines) : "未发现空白行";
            }
            catch (Exception ex)
            {
                // 捕获异常后在恢复屏幕刷新之后统一弹窗显示
                error = "清除空白行失败：" + ex.Message;
            }
            finally
            {
                app.ScreenUpdating = true;
            }
            // The message is shown here, after the finally block, so screen updating is already
            // restored.
            if (error != null) WordHelper.Error(error);
            else WordHelper.Info(msg);
        }

        // 判断某裸文本位置是否完全落在某表格范围内（用于清除空行功能）
        private static bool InTable(System.Collections.Generic.List<int[]> tableSpans, int pos)
        {
            // The range is half-open: a position equal to a table's End counts as outside the
            // table.
            foreach (var sp in tableSpans)
                if (pos >= sp[0] && pos < sp[1]) return true;
            return false;
        }

        // 删除一段文本区间（按区间内的换行拆分），跳过带图形浮动对象的行，只删裸文本行；
        // lineCount 为本段的预统计行数（已排除表格），整段删除时直接计入。
        private static void DeleteBlankSpan(Document doc, int start, int end, int lineCount, ref int deleted)
        {
            // 整个区间没有浮动图形 → 直接整段删除，统计用预统计行数
            bool hasShape = false;
            object rs, re;
            // If the shape query throws, hasShape stays false and the whole span is deleted.
            try { rs = start; re = end; hasShape = doc.Range(ref rs, ref re).ShapeRange.Count > 0; } catch { }
            if (!hasShape)
            {
                rs = start; re = end;
                Range segAll = doc.Range(ref rs, ref re);
                { object u = System.Type.Missing; object v = System.Type.Missing; segAll.Delete(ref u, ref v); }
                // Adds the line count from the scan instead of recounting.
                deleted += lineCount;
                return;
            }
            // 区间内含图形 → 枚举出每行裸文本范围，逐行检测 ShapeRange.Count，含图形的跳过
            string t;
            // Re-reads the live text for this span. If the read fails, nothing is deleted or
            // counted.
            try { rs = start; re = end; t = doc.Range(ref rs, ref re).Text ?? string.Empty; } catch { return; }
            var lines = new System.Collections.Generic.List<int[]>();
            int ls = 0;
            for (int i = 0; i <= t.Length; i++)
            {
                // Each line range stops before its terminator, and zero-length lines add no entry.
                if (i == t.Length || t[i] == '\r' || t[i] == '\u000B' || t[i] == '\u0007')
                {
                    if (i > ls) lines.Add(new int[] { start + ls, start + i });
                    ls = i + 1;
                }
            }
            // Lines are handled from the back so earlier line positions stay correct after each
            // delete.
            for (int l = lines.Count - 1; l >= 0; l--)
            {
                int ls0 = lines[l][0], le0 = lines[l][1];
                bool shape = false;
                // If the shape check throws, the line is treated as having no shape.
                try { rs = ls0; re = le0; shape = doc.Range(ref rs, ref re).ShapeRange.Count > 0; } catch { }
                if (!shape)
                {
                    try
                    {
                        rs = ls0; re = le0;
                        Range line = doc.Range(ref rs, ref re);
                        { object u = System.Type.Missing; object v = System.Type.Missing; line.Delete(ref u, ref v); }
                        // A line is counted only after a successful delete. Failed deletes are
                        // ignored.
                        deleted++;
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// The wildcard ^13[ ]{1,} matches a paragraph mark followed by one or more ASCII spaces.
        /// Tabs, full-width spaces and spaces after manual line breaks are left alone.
        /// </summary>
        public static void ClearLineStartSpaces()
        {
            var doc = WordHelper.ActiveDoc;
            if (doc == null) return;
            var find = doc.Content.Find;
            find.ClearFormatting();
            find.Replacement.ClearFormatting();
            find.MatchWildcards = true;
            find.Text = "^13[ ]{1,}";
            find.Replacement.Text = "^13";
            find.Forward = true;
            // wdFindContinue together with wdReplaceAll covers the whole body, whatever the start
            // position.
            find.Wrap = WdFindWrap.wdFindContinue;
            object missing = System.Type.Missing;
            object replaceAll = WdReplace.wdReplaceAll;
            // The eleventh argument is Replace. The Boolean result only says whether at least one
            // match was found.
            bool result = find.Execute(ref missing, ref missing, ref missing, ref missing, ref missing, ref missing,
                ref missing, ref missing, ref missing, ref missing, ref replaceAll,
                ref missing, ref missing, ref missing, ref missing);
            WordHelper.Info(result ? "已清除行首空格" : "未发现行首空格");
        }

        /// <summary>
        /// Mirrors ClearLineStartSpaces, matching spaces that come right before a paragraph mark.
        /// </summary>
        public static void ClearLineEndSpaces()
        {
            var doc = WordHelper.ActiveDoc;
            if (doc == null) return;
            var find = doc.Content.Find;
            find.ClearFormatting();
            find.Replacement.ClearFormatting();
            find.MatchWildcards = true;
            find.Text = "[ ]{1,}^13";
            find.Replacement.Text = "^13";
            find.Forward = true;
            find.Wrap = WdFindWrap.wdFindContinue;
            object missing = System.Type.Missing;
            object replaceAll = WdReplace.wdReplaceAll;
            bool result = find.Execute(ref missing, ref missing, ref missing, ref missing, ref missing, ref missing,
                ref missing, ref missing, ref missing, ref missing, ref replaceAll,
                ref missing, ref missing, ref missing, ref missing);
            WordHelper.Info(result ? "已清除行尾空格" : "未发现行尾空格");
        }

        public static void ClearSmallImages()
        {
            var doc = WordHelper.ActiveDoc;
            if (doc == null) return;
            string input = WordHelper.Input("请输入最小尺寸阈值（像素，小于此值的图片将被删除）：", "清除小图", "50");
            if (input == null) return;
            // Rejects non-numeric input, zero and negative values. A cancelled prompt (null)
            // already returned above.
            if (!int.TryParse(input, out int threshold) || threshold <= 0)
            { WordHelper.Error("尺寸无效"); return; }
            int count = 0;
            // The InlineShapes index is 1-based, and iterating downward keeps lower indexes valid
            // after a delete.
            for (int i = doc.InlineShapes.Count; i >= 1; i--)
            {
                try
                {
                    var shape = doc.InlineShapes[i];
                    if (shape.Type == WdInlineShapeType.wdInlineShapePicture)
                    {
                        // The threshold is compared with Width and Height as Word reports them, in
                        // points. A picture is removed if either side is below it.
                        if (shape.Width < threshold || shape.Height < threshold)
                        {
                            shape.Delete();
                            count++;
                        }
                    }
                }
                catch { }
            }
            WordHelper.Info(string.Format("已清除 {0} 张小图", count));
        }

        public static void ClearTrailingEmptyLines()
        {
            var doc = WordHelper.ActiveDoc;
            if (doc == null) return;
            // 从文档末尾逐字符向前检查，删除回车/换行/分页符/空格/制表符，遇到正文即停，最多处理约 1000 个
            int cnt = 0;
            var content = doc.Content;
            object dir = WdCollapseDirection.wdCollapseEnd;
            // Collapsing to the end leaves an empty range at the very end of the document.
            content.Collapse(ref dir);
            do
            {
                object unit = WdUnits.wdCharacter;
                object step = -1;
                // Moving the start back one character makes the range hold exactly one character.
                content.MoveStart(ref unit, ref step);
                string pt = content.Text;
                bool empty = pt == "\r" || pt == "\n" || pt == "\f" || pt == " " || pt == "\t";
                if (!empty) break;
                {
                    object u = System.Type.Missing, v = System.Type.Missing;
                    content.Delete(ref u, ref v);
                }
                cnt++;
                dir = WdCollapseDirection.wdCollapseEnd;
                // Collapsing again puts the next check on the new last character.
                content.Collapse(ref dir);
            } while (cnt <= 1000);
            WordHelper.Info(string.Format("已清除 {0} 个末尾空白字符", cnt));
        }
    }
}
