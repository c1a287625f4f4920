/*
 * Sets up a Word document's table of contents, heading outline levels, page orientation ranges and
 * page numbers from one dialog. Show opens the dialog and, once it is visible, builds a preview
 * from a temporary copy of the saved file. That preview detects headings, generates or updates the
 * TOC, repaginates until stable and captures two pagination snapshots for the dialog. If the user
 * confirms, Apply is called on the real document with the dialog's choices. The orientation
 * helpers split sections at page starts, flip them page by page, and check the result against a
 * per-page target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Word = Microsoft.Office.Interop.Word;

namespace AlmeRia
{
    internal static partial class QuickTocLayoutFeatures
    {
        /// <summary>
        /// Bookmark name shared by AddBodyBookmark, which places it on the first character of the
        /// body section so later steps can find where the body starts after the TOC.
        /// </summary>
        private const string BodyBookmark = "_RENRIFENQuickTOCBody";
        private const string StaticTocBookmark = "_RENRIFENQuickTOCStatic";

        #region 入口

        /// <summary>
        /// Entry point. The real document is touched only by Apply, and only after the dialog
        /// returns OK. A failed preview cancels the dialog and ends here with an error message.
        /// </summary>
        public static void Show()
        {
            // A null active document stops before any dialog is created.
            Word.Document doc = WordHelper.ActiveDoc;
            if (doc == null)
            {
                WordHelper.Error("没有可处理的 Word 文档");
                return;
            }

            Word.Application app = Ribbon.WordApp;
            string previewError = null;
            // The dialog is told whether the document already has a TOC. The count is read from
            // the live document, not from the preview copy.
            using (QuickTocLayoutDialog dlg = new QuickTocLayoutDialog(
                doc.TablesOfContents.Count > 0))
            {
                // The preview is built in Shown through BeginInvoke, so the dialog's message loop
                // is already running and the window is on screen before the slow Word work starts.
                dlg.Shown += delegate
                {
                    dlg.BeginInvoke(new Action(delegate
                    {
                        // 目录更新会在预览副本中发生改变。关闭屏幕刷新，避免用户
                        // 在每个候选副本（包括最终未采用的副本）短暂看到文本局部
                        // 替换后的视图，形成用户看见的跳动和恢复。
                        bool previewScreenUpdating = app.ScreenUpdating;
                        // The screen-updating flag is restored in finally even if snapshot
                        // creation throws, so Word's display is never left frozen.
                        try
                        {
                            app.ScreenUpdating = false;
                            QuickTocLayoutPreviewData data = CreatePreviewSnapshot(doc);
                            dlg.CompletePreviewLoading(data);
                        }
                        catch (Exception ex)
                        {
                            // The error text is kept in a captured local because the dialog is
                            // closed from inside its own callback; it is reported only after
                            // ShowDialog returns.
                            previewError = ex.Message;
                            dlg.DialogResult = DialogResult.Cancel;
                            dlg.Close();
                        }
                        finally
                        {
                            app.ScreenUpdating = previewScreenUpdating;
                        }
                    }));
                };

                DialogResult result = dlg.ShowDialog();
                // A preview failure takes priority over the dialog result, so a closed dialog is
                // not read as a plain cancel.
                if (previewError != null)
                {
                    WordHelper.Error("生成目录后分页预览失败，原文档未修改：" +
                                     previewError);
                    return;
                }
                if (result != DialogResult.OK) return;

                // Apply runs with screen updating off for the same reason as the preview, and the
                // previous value is restored whatever happens.
                bool savedScreenUpdating = app.ScreenUpdating;
                try
                {
                    app.ScreenUpdating = false;
                    // Apply returns the number of headings it set, and that number is shown to the
                    // user. Every other setting comes straight from the dialog's properties.
                    int fixedHeadingCount = Apply(doc, dlg.TocStartNumber,
                        dlg.TocNumberStyle, dlg.BodyStartNumber,
                        dlg.BodyNumberStyle, dlg.OrientationRanges,
                        dlg.PageNumberAppearance, dlg.IncludeTocPages);
                    WordHelper.Info(string.Format(
                        "已识别并设置 {0} 个 1～5 级标题，" +
                        "目录、页码及页面布局设置完成。",
                        fixedHeadingCount));
                }
                catch (Exception ex)
                {
                    WordHelper.Error("设置失败：" + ex.Message);
                }
                finally
                {
                    app.ScreenUpdating = savedScreenUpdating;
                }
            }
        }

        /// <summary>
        /// Builds the preview from a disk copy of the saved file, never from the open document. The
        /// copy is opened, measured by CreatePreviewData, closed without saving and deleted in
        /// finally, even when an exception is thrown.
        /// </summary>
        private static QuickTocLayoutPreviewData CreatePreviewSnapshot(Word.Document doc)
        {
            Word.Application app = Ribbon.WordApp;

            // The extension only names the temp file. Any extension other than .doc, .docx or
            // .docm gets .docx, while the copied bytes stay the same.
            string extension = Path.GetExtension(doc.FullName);
            if (extension != ".doc" &&
                extension != ".docx" &&
                extension != ".docm")
                extension = ".docx";

            // A GUID in "N" form (32 hex digits, no dashes) makes the temp name unique per
            // preview, so two previews never collide in the temp folder.
            string tempPath = Path.Combine(Path.GetTempPath(),
                "RENRIFENQuickTocLayout_" + Guid.NewGuid().ToString("N") + extension);
            bool hasToc;
            Word.Document previewDoc = null;

            try
            {
                // Unsaved edits would be missing from the disk copy, so the preview is refused
                // rather than built from stale content.
                if (!doc.Saved)
                    throw new InvalidOperationException(
                        "请先保存当前文档的修改，再生成目录后分页预览。");

                // A document never saved as a file has a FullName that does not exist on disk,
                // which this check catches.
                string sourcePath = doc.FullName;
                if (!File.Exists(sourcePath))
                    throw new InvalidOperationException(
                        "请先将当前文档保存为文件，再生成目录后分页预览。");

                // hasToc is read from the original before the copy is changed, so it reflects the
                // user's document, not the TOC the preview adds.
                hasToc = doc.TablesOfContents.Count > 0;

                // 预览必须从已保存的磁盘副本生成，不操作当前文档。这样无论用户
                // 随后点击“取消”还是“应用”，原文档的域、书签、分页、章节和
                // 节设置都绝不会被目录/页码布局预览修改。
                File.Copy(sourcePath, tempPath, true);

                // Documents.Open takes every argument by ref as object. Type.Missing keeps Word's
                // default, and addToRecentFiles is false so the temp copy stays out of the recent
                // list.
                object previewFilePath = tempPath;
                object readOnly = false;
                object addToRecentFiles = false;
                object revert = false;
                object format = Type.Missing;
                object encoding = Type.Missing;
                object visible = Type.Missing;
                object openAndRepair = Type.Missing;
                object documentDirection = Type.Missing;
                object noEncodingDialog = Type.Missing;
                object xmlTransform = Type.Missing;
                object allowSubstitutions = false;
                object useSubDocument = Type.Missing;

                previewDoc = app.Documents.Open(ref previewFilePath,
                    ref readOnly,
                    ref addToRecentFiles,
                    ref revert,
                    ref format,
                    ref encoding,
                    ref visible,
                    ref openAndRepair,
                    ref documentDirection,
                    ref noEncodingDialog,
                    ref xmlTransform,
                    ref allowSubstitutions,
                    ref useSubDocument,
                    ref format,
                    ref encoding,
                    ref format);

                // CreatePreviewData changes the copy heavily. The finally block below throws those
                // changes away.
                return CreatePreviewData(previewDoc, hasToc);
            }
            finally
            {
                // Closing with saveChanges false discards the preview's edits. Close and delete
                // errors are swallowed so they cannot hide the preview result or an earlier
                // exception.
                if (previewDoc != null)
                {
                    try
                    {
                        object saveChanges = false;
                        object originalFormat = Type.Missing;
                        object routeDocument = Type.Missing;
                        previewDoc.Close(ref saveChanges, ref originalFormat,
                            ref routeDocument);
                    }
                    catch { }
                }

                try { if (File.Exists(tempPath)) File.Delete(tempPath); }
                catch { }
            }
        }

        /// <summary>
        /// Makes sure the document has a TOC and repeats updates until pagination settles. Callers
        /// get back the same TOC object that was stabilized.
        /// </summary>
        private static Word.TableOfContents PrepareTocAndPagination(Word.Document doc)
        {
            Word.TableOfContents toc = EnsureTableOfContents(doc);
            StabilizeTocPagination(doc, toc);
            return toc;
        }

        /// <summary>
        /// Updating a TOC can change how many pages it takes, which moves every later page. The
        /// loop repeats update and repaginate until two passes in a row agree on total pages, TOC
        /// first page and body first page. The earliest exit is the second pass, and after five
        /// passes without agreement it throws.
        /// </summary>
        private static void StabilizeTocPagination(Word.Document doc, Word.TableOfContents toc)
        {
            QuickTocLayoutSnapshot previous = null;
            for (int attempt = 0; attempt < 5; attempt++)
            {
                toc.Update();
                doc.Repaginate();
                QuickTocLayoutSnapshot current = CapturePaginationSnapshot(doc, toc, false);
                if (previous != null &&
                    previous.TotalPages == current.TotalPages &&
                    previous.TocFirstPage == current.TocFirstPage &&
                    previous.BodyFirstPage == current.BodyFirstPage)
                    return;
                previous = current;
            }

            throw new InvalidOperationException(
                "目录生成后分页仍未稳定，无法可靠计算页面方向范围。");
        }

        /// <summary>
        /// Returns the page Word reports for a collapsed range at the given character position.
        /// </summary>
        private static int GetPhysicalPage(Word.Document doc, int position)
        {
            return (int)doc.Range(position, position).get_Information(
                Word.WdInformation.wdActiveEndPageNumber);
        }

        /// <summary>
        /// Makes every section that the TOC range touches portrait, including a section shared with
        /// text before or after the TOC.
        /// </summary>
        private static void SetTocPagesPortrait(Word.TableOfContents toc)
        {
            foreach (Word.Section section in toc.Range.Sections)
                SetOrientation(section, false);
        }

        /// <summary>
        /// Checks that a section's orientation can still be read. The PageSetup comes from the page
        /// where the section starts, found through GoTo, rather than from the section object.
        /// </summary>
        private static void EnsureSectionPageSetupAvailable(
            Word.Document doc, int sectionIndex, string stage)
        {
            Word.Section section = doc.Sections[sectionIndex];
            int sectionPage = GetPhysicalPage(doc, section.Range.Start);
            object unit = Word.WdGoToItem.wdGoToPage;
            object direction = Word.WdGoToDirection.wdGoToAbsolute;
            object page = sectionPage;
            object missing = Type.Missing;
            Word.PageSetup setup = doc.GoTo(ref unit, ref direction, ref page,
                ref missing).PageSetup;

            // The value 9999999 is the sentinel this check treats as an undefined orientation, as
            // the message says. stage is put in front of the message to show which step failed.
            if ((int)setup.Orientation == 9999999)
                throw new InvalidOperationException(
                    stage + "目录节的页面设置变为未定义。");
        }

        /// <summary>
        /// Runs on the preview copy only. Headings are detected first, because the TOC is built
        /// from outline levels. includingToc is captured with the TOC pages as generated. bodyOnly
        /// is captured after the TOC sections are made portrait and pagination is stabilized again.
        /// </summary>
        private static QuickTocLayoutPreviewData CreatePreviewData(
            Word.Document previewDoc, bool hasToc)
        {
            int headingCount = AutoDetectHeadingLevels(previewDoc);
            // With no detected headings the TOC would be empty, so the preview fails here. The
            // message lists the supported numbering styles.
            if (headingCount == 0)
                throw new InvalidOperationException(
                    "未识别到可用标题。支持“第一章”“一、”“（一）”“1.”“1.1”“（1）”“①”等常见标题格式。");

            Word.TableOfContents toc = PrepareTocAndPagination(previewDoc);
            QuickTocLayoutSnapshot includingToc =
                CapturePaginationSnapshot(previewDoc, toc, true);

            SetTocPagesPortrait(toc);
            StabilizeTocPagination(previewDoc, toc);
            QuickTocLayoutSnapshot bodyOnly =
                CapturePaginationSnapshot(previewDoc, toc, true);

            return new QuickTocLayoutPreviewData
            {
                HasToc = hasToc,
                IncludingToc = includingToc,
                BodyOnly = bodyOnly
            };
        }

        /// <summary>
        /// Converts ranges the user typed, counted from the first configurable page, into physical
        /// page numbers. For example, with a configurable start of 3, the range 1-2 becomes 3-4. A
        /// null list gives an empty result. A null entry, or one outside 1 to the configurable page
        /// count, throws.
        /// </summary>
        internal static List<PageOrientationSetting> ResolvePhysicalOrientationRanges(
            QuickTocLayoutSnapshot snapshot, IList<PageOrientationSetting> ranges,
            bool includeTocPages)
        {
            List<PageOrientationSetting> physicalRanges =
                new List<PageOrientationSetting>();
            if (ranges == null) return physicalRanges;

            // Both the page limit and the offset depend on includeTocPages, so the same user range
            // maps to different physical pages depending on whether TOC pages count.
            int limit = snapshot.GetConfigurablePageCount(includeTocPages);
            int configurableStart = snapshot.GetFirstConfigurablePage(
                includeTocPages);

            foreach (PageOrientationSetting range in ranges)
            {
                if (range == null)
                    throw new ArgumentException("页面方向范围不能为空。");
                if (range.StartPage < 1 || range.EndPage < range.StartPage ||
                    range.EndPage > limit)
                    throw new ArgumentException(string.Format(
                        "页面范围 {0}-{1} 超出当前可设置范围 1-{2}。",
                        range.StartPage, range.EndPage, limit));

                int start = configurableStart + range.StartPage - 1;
                int end = configurableStart + range.EndPage - 1;

                physicalRanges.Add(new PageOrientationSetting
                {
                    StartPage = start,
                    EndPage = end,
                    Landscape = range.Landscape
                });
            }

            // Ranges are sorted by physical start so overlap only needs a check between
            // neighbours. Because the check uses <=, touching ranges are rejected too: 3-4 and 4-6
            // overlap, while 3-4 and 5-6 pass.
            physicalRanges.Sort(delegate(PageOrientationSetting a,
                PageOrientationSetting b)
            {
                return a.StartPage.CompareTo(b.StartPage);
            });
            for (int i = 1; i < physicalRanges.Count; i++)
            {
                if (physicalRanges[i].StartPage <= physicalRanges[i - 1].EndPage)
                    throw new ArgumentException(string.Format(
                        "页面范围 {0}-{1} 与 ",
                        physicalRanges[i - 1].StartPage,
                        physicalRanges[i - 1].EndPage) +
                        string.Format("{0}-{1} 重叠，请先修正。",
                        physicalRanges[i].StartPage,
                        physicalRanges[i].EndPage));
            }

            return physicalRanges;
        }
        #endregion

        #region 自动识别标题级别

        /// <summary>
        /// One paragraph under analysis. A Level of 0 means it is not a heading, and 1 to 5 are
        /// outline levels. DecimalDepth counts the dot-separated parts of a decimal number, so
        /// "2.3.1" gives 3.
        /// </summary>
        private sealed class HeadingAnalysisItem
        {
            public Word.Paragraph Paragraph;
            public string Text;
            public int Level;
            public int DecimalDepth;
            public HeadingPatternKind Kind;
        }

        /// <summary>
        /// Numbering styles that MatchNumberedHeading tells apart. None means no pattern matched.
        /// </summary>
        private enum HeadingPatternKind
        {
            None,
            Part,
            Chapter,
            Section,
            ChineseNumber,
            ChineseParenthesis,
            ArabicNumber,
            ArabicParenthesis,
            CircledNumber,
            DecimalNumber
        }

        /// <summary>
        /// Assigns levels to pattern kinds by nesting order, computed once from which kinds occur
        /// anywhere in the document. Part, chapter and section come first, then Chinese numbers,
        /// Chinese parenthesized numbers, Arabic numbers, Arabic parenthesized numbers and circled
        /// numbers. Each kind sits one level below the deepest kind above it that is present. A
        /// kind that is missing takes no level of its own.
        /// </summary>
        private sealed class HeadingLevelContext
        {
            private readonly bool _hasArabic;
            private readonly bool _hasArabicParen;
            private readonly bool _hasChinese;
            private readonly bool _hasChineseParen;
            private readonly bool _hasStructural;
            private readonly int _part;
            private readonly int _chapter;
            private readonly int _section;
            private readonly int _chinese;
            private readonly int _chineseParen;
            private readonly int _arabic;
            private readonly int _arabicParen;
            private readonly int _circled;

            public HeadingLevelContext(List<HeadingAnalysisItem> items)
            {
                bool hasPart = false, hasChapter = false, hasSection = false;
                int structuralDepth;

                foreach (HeadingAnalysisItem item in items)
                {
                    switch (item.Kind)
                    {
                        case HeadingPatternKind.Part:
                            hasPart = true;
                            break;
                        case HeadingPatternKind.Chapter:
                            hasChapter = true;
                            break;
                        case HeadingPatternKind.Section:
                            hasSection = true;
                            break;
                        case HeadingPatternKind.ChineseNumber:
                            _hasChinese = true;
                            break;
                        case HeadingPatternKind.ChineseParenthesis:
                            _hasChineseParen = true;
                            break;
                        case HeadingPatternKind.ArabicNumber:
                            _hasArabic = true;
                            break;
                        case HeadingPatternKind.ArabicParenthesis:
                            _hasArabicParen = true;
                            break;
                    }
                }

                // Worked example: with chapters and Chinese numbers but no parts or sections,
                // _chapter is 1, _section is 2, structuralDepth is 1, _chinese is 2, _chineseParen
                // is 3, and _arabic is also 3, because no Chinese parenthesized headings exist.
                _part = 1;
                _chapter = hasPart ? 2 : 1;
                _section = hasChapter ? _chapter + 1 : (hasPart ? 2 : 1);
                // structuralDepth is the deepest level among part, chapter and section, and 0 when
                // none occur, so the list-style kinds start at level 1.
                structuralDepth = hasSection ? _section :
                    hasChapter ? _chapter : hasPart ? _part : 0;
                _hasStructural = structuralDepth > 0;
                // Each Cap keeps the level in 1 to 5, so deep nesting collapses onto level 5
                // instead of going past Word's heading levels used here.
                _chinese = Cap(structuralDepth > 0 ? structuralDepth + 1 : 1);
                _chineseParen = Cap(_hasChinese ? _chinese + 1 :
                    (structuralDepth > 0 ? structuralDepth + 1 : 1));
                _arabic = Cap(_hasChineseParen ? _chineseParen + 1 :
                    _hasChinese ? _chinese + 1 :
                    (structuralDepth > 0 ? structuralDepth + 1 : 1));
                _arabicParen = Cap(_hasArabic ? _arabic + 1 :
                    _hasChineseParen ? _chineseParen + 1 :
                    _hasChinese ? _chinese + 1 :
                    (structuralDepth > 0 ? structuralDepth + 1 : 1));
                _circled = Cap(_hasArabicParen ? _arabicParen + 1 :
                    _hasArabic ? _arabic + 1 :
                    _hasChineseParen ? _chineseParen + 1 :
                    _hasChinese ? _chinese + 1 :
                    (structuralDepth > 0 ? structuralDepth + 1 : 1));
            }

            /// <summary>
            /// Returns the level for one item. DecimalNumber is the only kind whose level also
            /// depends on the item itself.
            /// </summary>
            public int Resolve(HeadingAnalysisItem item)
            {
                switch (item.Kind)
                {
                    case HeadingPatternKind.Part:
                        return _part;
                    case HeadingPatternKind.Chapter:
                        return _chapter;
                    case HeadingPatternKind.Section:
                        return _section;
                    case HeadingPatternKind.ChineseNumber:
                        return _chinese;
                    case HeadingPatternKind.ChineseParenthesis:
                        return _chineseParen;
                    case HeadingPatternKind.ArabicNumber:
                        return _arabic;
                    case HeadingPatternKind.ArabicParenthesis:
                        return _arabicParen;
                    case HeadingPatternKind.CircledNumber:
                        return _circled;
                    case HeadingPatternKind.DecimalNumber:
                    {
                        // Decimal numbers nest under the Arabic level when structural or Chinese
                        // headings exist, and start at 1 otherwise. Using the example above, "1.2"
                        // gives 3 + 2 - 1 = 4. In a document with only decimal numbers, "1.2"
                        // gives level 2.
                        int baseLevel = _hasStructural || _hasChinese ||
                            _hasChineseParen ? _arabic : 1;
                        return Cap(baseLevel + item.DecimalDepth - 1);
                    }
                    default:
                        return 0;
                }
            }

            private static int Cap(int level)
            {
                return Math.Max(1, Math.Min(5, level));
            }
        }

        /// <summary>
        /// Tests the patterns in a fixed order and stops at the first match. Decimal comes before
        /// plain Arabic, so "1.1 Title" is not read as the number 1 followed by text.
        /// </summary>
        private static void MatchNumberedHeading(HeadingAnalysisItem item)
        {
            string text = item.Text;
            // Needs at least one dot and at most five parts, each of one or two digits. The title
            // must start with something other than a digit or dot, so "1.2.3" alone or "3.14159"
            // does not match.
            Match match = Regex.Match(text,
                @"^(?<num>\d{1,2}(?:\.\d{1,2}){1,4})(?:、)?\s*(?<title>[^\d\.].*)$");
            if (match.Success)
            {
                item.Kind = HeadingPatternKind.DecimalNumber;
                item.DecimalDepth = match.Groups["num"].Value
                    .Split(new char[] { '.' })
                    .Length;
                return;
            }

            // A "第…" prefix with Chinese or Arabic numerals. The unit character decides between
            // part, chapter and section.
            match = Regex.Match(text,
                @"^第[一二三四五六七八九十百千万零〇两\d]+" +
                @"(?<unit>篇|部|章|节)(?:\s*.*)$");
            if (match.Success)
            {
                string unit = match.Groups["unit"].Value;
                item.Kind = unit == "篇" || unit == "部" ?
                    HeadingPatternKind.Part :
                    unit == "章" ? HeadingPatternKind.Chapter :
                    HeadingPatternKind.Section;
                return;
            }

            if (Regex.IsMatch(text,
                @"^[（(][一二三四五六七八九十百千万零〇两]+[）)]" +
                @"\s*\S+"))
            {
                item.Kind = HeadingPatternKind.ChineseParenthesis;
                return;
            }

            if (Regex.IsMatch(text,
                @"^[一二三四五六七八九十百千万零〇两]+[、\.．]\s*\S+"))
            {
                item.Kind = HeadingPatternKind.ChineseNumber;
                return;
            }

            if (Regex.IsMatch(text,
                @"^[（(]\d{1,2}[）)]\s*\S+"))
            {
                item.Kind = HeadingPatternKind.ArabicParenthesis;
                return;
            }

            if (Regex.IsMatch(text,
                @"^[①②③④⑤⑥⑦⑧⑨⑩⑪⑫⑬⑭⑮⑯⑰⑱⑲⑳]\s*\S+"))
            {
                item.Kind = HeadingPatternKind.CircledNumber;
                return;
            }

            // A plain Arabic number of one or two digits, followed either by a separator and a
            // non-digit, non-dot character, or by whitespace and a non-digit. For example, "3.
            // Methods" matches, while "2024 report" and "12 345" do not.
            if (Regex.IsMatch(text,
                @"^\d{1,2}(" +
                @"[、\.．]\s*[^\d\.]|" +
                @"\s+\D).*$"))
            {
                item.Kind = HeadingPatternKind.ArabicNumber;
            }
        }

        // 无明确编号时的兜底：按段落字号和加粗/居中特征推断。
        private static void DetectFormattedHeadings(List<HeadingAnalysisItem> items)
        {
            // Finds the body font size: the most common size among paragraphs of at least 60
            // characters, in half-points. Rounding size * 2 keeps half-point sizes such as 10.5pt
            // apart as 21.
            Dictionary<int, int> sizeCount = new Dictionary<int, int>();
            foreach (HeadingAnalysisItem item in items)
            {
                if (item.Text.Length < 60) continue;
                float size = (float)item.Paragraph.Range.Font.Size;
                if (size <= 0 || size >= 200) continue;
                int key = (int)Math.Round(size * 2);
                sizeCount[key] = sizeCount.ContainsKey(key) ? sizeCount[key] + 1 : 1;
            }

            // Falls back to 24 when no long paragraph has a usable size.
            int bodyKey = 24; // 12pt
            int best = 0;
            foreach (KeyValuePair<int, int> kv in sizeCount)
            {
                if (kv.Value > best) { best = kv.Value; bodyKey = kv.Key; }
            }

            List<HeadingAnalysisItem> candidates = new List<HeadingAnalysisItem>();
            List<int> candidateSizes = new List<int>();
            // Candidates are 1 to 60 characters, must not end in sentence punctuation, and must be
            // bold and centered, or at least 2pt larger than body, or bold and at least 1pt
            // larger.
            foreach (HeadingAnalysisItem item in items)
            {
                if (item.Text.Length == 0 || item.Text.Length > 60) continue;
                if (Regex.IsMatch(item.Text, @"[。；，,.!?！？：:]$")) continue;
                Word.Range range = item.Paragraph.Range;
                float size = (float)range.Font.Size;
                if (size <= 0 || size >= 200) continue;
                int bold = range.Font.Bold;
                // Word reports a bold state as -1 (True) or 1, so both count as bold.
                bool isBold = bold == -1 || bold == 1;
                bool isCentered = range.ParagraphFormat.Alignment ==
                    Word.WdParagraphAlignment.wdAlignParagraphCenter;
                int key = (int)Math.Round(size * 2);
                if (!((isBold && isCentered) || key >= bodyKey + 4 ||
                    (isBold && key >= bodyKey + 2))) continue;

                candidates.Add(item);
                if (!candidateSizes.Contains(key)) candidateSizes.Add(key);
            }

            // 字号越大，标题级别（数值）越小。
            candidateSizes.Sort(delegate(int a, int b) { return b.CompareTo(a); });
            // The level is the rank of the candidate's size among distinct candidate sizes, capped
            // at 5. For example, with body 24 and candidates at 36, 32 and a bold centered 24, the
            // levels are 1, 2 and 3.
            foreach (HeadingAnalysisItem item in candidates)
            {
                int key = (int)Math.Round((float)item.Paragraph.Range.Font.Size * 2);
                item.Level = Math.Min(5, candidateSizes.IndexOf(key) + 1);
            }
        }

        /// <summary>
        /// Sets outline levels 1 to 5 on detected headings and returns how many paragraphs end up
        /// with a level in that range, counting headings that already had one. Paragraphs whose
        /// range throws are skipped silently.
        /// </summary>
        private static int AutoDetectHeadingLevels(Word.Document doc)
        {
            List<HeadingAnalysisItem> items = new List<HeadingAnalysisItem>();
            List<KeyValuePair<int, int>> tocRanges =
                new List<KeyValuePair<int, int>>();
            // Paragraphs starting inside an existing TOC are skipped, so TOC entries that copy
            // heading text are not treated as headings again.
            foreach (Word.TableOfContents toc in doc.TablesOfContents)
                tocRanges.Add(new KeyValuePair<int, int>(
                    toc.Range.Start, toc.Range.End));

            foreach (Word.Paragraph para in doc.Paragraphs)
            {
                try
                {
                    int start = para.Range.Start;
                    bool insideToc = false;
                    foreach (KeyValuePair<int, int> range in tocRanges)
                    {
                        if (start >= range.Key && start < range.Value)
                        {
                            insideToc = true;
                            break;
                        }
                    }
                    if (insideToc ||
                        Convert.ToBoolean(para.Range.get_Information(
                            Word.WdInformation.wdWithInTable))) continue;

                    // The trim removes the paragraph mark, cell marks, tabs and full-width spaces
                    // before matching. A paragraph whose whole text is the Chinese title for a
                    // contents page is skipped.
                    string text = (para.Range.Text ?? "").Trim(
                        '\r', '\n', '\a', ' ', '\t', '　');
                    if (text == "目录") continue;

                    // An existing outline level of 1 to 5 is kept. Any other value, such as body
                    // text, starts at 0 and can be replaced.
                    int existing = (int)para.OutlineLevel;
                    HeadingAnalysisItem item = new HeadingAnalysisItem
                    {
                        Paragraph = para,
                        Text = text,
                        Level = existing >= 1 && existing <= 5 ? existing : 0
                    };
                    // Pattern matching is limited to 1 to 100 characters without tabs. Tabs are
                    // typical of TOC-like or tabular lines rather than headings.
                    if (text.Length > 0 && text.Length <= 100 &&
                        text.IndexOf('\t') < 0)
                        MatchNumberedHeading(item);
                    items.Add(item);
                }
                catch { }
            }

            bool hasNumberedHeading = false;
            bool hasExistingOutlineLevel = false;
            foreach (HeadingAnalysisItem item in items)
            {
                if (item.Kind != HeadingPatternKind.None)
                    hasNumberedHeading = true;
                if (item.Level > 0)
                    hasExistingOutlineLevel = true;
            }

            // Numbering patterns win over formatting. The font-size fallback runs only when no
            // pattern matched and no paragraph already has an outline level. When levels already
            // exist and nothing matched, they are kept as they are.
            if (hasNumberedHeading)
            {
                HeadingLevelContext context = new HeadingLevelContext(items);
                foreach (HeadingAnalysisItem item in items)
                {
                    if (item.Level == 0 && item.Kind != HeadingPatternKind.None)
                        item.Level = context.Resolve(item);
                }
            }
            else if (!hasExistingOutlineLevel)
            {
                DetectFormattedHeadings(items);
            }

            int count = 0;
            foreach (HeadingAnalysisItem item in items)
            {
                // Existing levels are written back as well, so the returned count includes them.
                if (item.Level >= 1 && item.Level <= 5)
                {
                    item.Paragraph.OutlineLevel = (Word.WdOutlineLevel)item.Level;
                    count++;
                }
            }
            return count;
        }

        #endregion

        #region 页面方向范围

        /// <summary>
        /// Applies orientation ranges given in physical pages, checked against totalPages. Ranges
        /// are handled from the highest start page down. For each range, a per-page target is
        /// recorded, sections are split at the range edges, sections are flipped, then pages are
        /// checked and corrected one by one.
        /// </summary>
        private static void ApplyPageOrientations(Word.Document doc,
            IList<PageOrientationSetting> ranges, int totalPages)
        {
            if (ranges == null) return;

            List<PageOrientationSetting> sorted =
                new List<PageOrientationSetting>(ranges);
            sorted.Sort(delegate(PageOrientationSetting a,
                PageOrientationSetting b)
            {
                return b.StartPage.CompareTo(a.StartPage);
            });

            foreach (PageOrientationSetting range in sorted)
            {
                // Each range is checked again here, so a range outside the document's current page
                // count throws before anything is split.
                if (range.StartPage < 1 || range.EndPage < range.StartPage ||
                    range.EndPage > totalPages)
                    throw new ArgumentException(string.Format(
                        "页面范围 {0}-{1} 超出当前文档总页数 {2}。",
                        range.StartPage, range.EndPage, totalPages));

                // 复制修改前每页的实际方向作为剩余页面的最终方向。该方式不依赖
                // 对 “常规方向定义会使用多少个物理页” 的预判，也就不会因为目录
                // 或标题页面方向与实际分页不一致而静默改动未选中的页面。
                bool[] desired = new bool[totalPages + 1];
                // desired is 1-based, and index 0 is unused. It is refilled for each range from
                // the current layout, so earlier ranges already applied stay fixed targets.
                for (int p = 1; p <= totalPages; p++)
                {
                    object unitInspect = Word.WdGoToItem.wdGoToPage;
                    object directionInspect =
                        Word.WdGoToDirection.wdGoToAbsolute;
                    object pageInspect = p;
                    object missingInspect = Type.Missing;
                    Word.Range first = doc.GoTo(ref unitInspect,
                        ref directionInspect, ref pageInspect,
                        ref missingInspect);
                    desired[p] = first.PageSetup.Orientation ==
                        Word.WdOrientation.wdOrientLandscape;
                }
                for (int p = range.StartPage; p <= range.EndPage; p++)
                    desired[p] = range.Landscape;

                // 先确认与目标范围前后相邻的页各自具有独立节边界。这样结束节
                // 再设置起始节时，不会把目标范围之后已经满足要求的页面一起改动。
                if (range.EndPage < totalPages)
                    EnsureSectionAtPageStart(doc, range.EndPage + 1);
                EnsureSectionAtPageStart(doc, range.StartPage);
                doc.Repaginate();

                object unit = Word.WdGoToItem.wdGoToPage;
                object direction = Word.WdGoToDirection.wdGoToAbsolute;
                object page = range.StartPage;
                object missing = Type.Missing;
                // The first section is the one that contains the range's first page after
                // splitting. The last section is the one just before the section that starts the
                // page after the range, or the final section when the range runs to the end.
                int firstSectionIndex =
                    doc.GoTo(ref unit, ref direction, ref page, ref missing)
                        .Sections[1].Index;

                int lastSectionIndex = doc.Sections.Count;
                if (range.EndPage < totalPages)
                {
                    unit = Word.WdGoToItem.wdGoToPage;
                    direction = Word.WdGoToDirection.wdGoToAbsolute;
                    page = range.EndPage + 1;
                    lastSectionIndex = doc.GoTo(ref unit, ref direction,
                        ref page, ref missing).Sections[1].Index - 1;
                }

                // Records which sections start continuously before the flip. Afterwards, a section
                // that lost its continuous start while now matching the previous section's
                // orientation gets it back, so unaffected parts keep their original flow.
                HashSet<int> continuousSections = new HashSet<int>();
                for (int i = 2; i <= doc.Sections.Count; i++)
                    if (doc.Sections[i].PageSetup.SectionStart ==
                        Word.WdSectionStart.wdSectionContinuous)
                        continuousSections.Add(i);

                for (int i = firstSectionIndex; i <= lastSectionIndex; i++)
                    SetOrientation(doc.Sections[i], range.Landscape);

                for (int i = 2; i <= doc.Sections.Count; i++)
                {
                    if (!continuousSections.Contains(i)) continue;
                    Word.Section section = doc.Sections[i];
                    if (section.PageSetup.SectionStart !=
                        Word.WdSectionStart.wdSectionContinuous &&
                        section.PageSetup.Orientation ==
                        doc.Sections[i - 1].PageSetup.Orientation)
                        section.PageSetup.SectionStart =
                            Word.WdSectionStart.wdSectionContinuous;
                }
                doc.Repaginate();

                // 方向混排时，设置节结束页的方向可能会改变即时计算的文档末页。
                // 每一步始终按页码重新定位，并以重新分页后的逐页方向为判据。
                for (int attempt = 0; attempt <= totalPages; attempt++)
                {
                    bool complete = true;
                    for (int p = 1; p <= totalPages; p++)
                    {
                        unit = Word.WdGoToItem.wdGoToPage;
                        direction = Word.WdGoToDirection.wdGoToAbsolute;
                        page = p;
                        missing = Type.Missing;
                        bool actual = doc.GoTo(ref unit, ref direction,
                            ref page, ref missing).PageSetup.Orientation ==
                            Word.WdOrientation.wdOrientLandscape;
                        if (actual != desired[p])
                        {
                            EnsureSectionAtPageStart(doc, p);
                            unit = Word.WdGoToItem.wdGoToPage;
                            direction = Word.WdGoToDirection.wdGoToAbsolute;
                            page = p;
                            missing = Type.Missing;
                            SetOrientation(doc.GoTo(ref unit, ref direction,
                                ref page, ref missing).Sections[1],
                                desired[p]);
                            complete = false;
                        }
                    }

                    doc.Repaginate();
                    if (complete) break;
                }

                // A final check throws with the first page still wrong, so a partly applied range
                // is reported rather than left unnoticed.
                for (int p = 1; p <= totalPages; p++)
                {
                    unit = Word.WdGoToItem.wdGoToPage;
                    direction = Word.WdGoToDirection.wdGoToAbsolute;
                    page = p;
                    missing = Type.Missing;
                    bool actual = doc.GoTo(ref unit, ref direction,
                        ref page, ref missing).PageSetup.Orientation ==
                        Word.WdOrientation.wdOrientLandscape;
                    if (actual != desired[p])
                        throw new InvalidOperationException(string.Format(
                            "页面范围 {0}-{1} 设置后第 {2} 页方向仍不符合要求，请重试。",
                            range.StartPage, range.EndPage, p));
                }
            }
        }

        /// <summary>
        /// Returns the section that begins at the given page, inserting a next-page section break
        /// at the page start if needed. The page is looked up again after repagination, because the
        /// break can move content.
        /// </summary>
        private static Word.Section EnsureSectionAtPageStart(
            Word.Document doc, int pageNumber)
        {
            object unit = Word.WdGoToItem.wdGoToPage;
            object direction = Word.WdGoToDirection.wdGoToAbsolute;
            object page = pageNumber;
            object missing = Type.Missing;
            Word.Range pageRange = doc.GoTo(ref unit, ref direction, ref page,
                ref missing);
            int pageStart = pageRange.Start;
            Word.Section section = pageRange.Sections[1];

            // 若当前页本身是节开头，则不再额外插入新节，以免改动相邻页。
            if (Math.Abs(section.Range.Start - pageStart) <= 1)
                return section;

            Word.Range insertRange = doc.Range(pageStart, pageStart);
            object breakPosition = (int)Word.WdBreakType.wdSectionBreakNextPage;
            insertRange.InsertBreak(ref breakPosition);
            doc.Repaginate();

            unit = Word.WdGoToItem.wdGoToPage;
            direction = Word.WdGoToDirection.wdGoToAbsolute;
            page = pageNumber;
            missing = Type.Missing;
            return doc.GoTo(ref unit, ref direction, ref page, ref missing)
                .Sections[1];
        }

        /// <summary>
        /// Compares against the orientation of the page where the section starts, found through
        /// GoTo, and does nothing when it already matches. Width and height come from that page and
        /// are swapped by size, so a 595x842 portrait page becomes 842 wide and 595 high when set
        /// to landscape.
        /// </summary>
        private static void SetOrientation(Word.Section section, bool landscape)
        {
            Word.PageSetup setup = section.PageSetup;
            Word.Document doc = section.Range.Document;
            int page = GetPhysicalPage(doc, section.Range.Start);
            object unitInspect = Word.WdGoToItem.wdGoToPage;
            object directionInspect = Word.WdGoToDirection.wdGoToAbsolute;
            object pageInspect = page;
            object missingInspect = Type.Missing;
            Word.PageSetup firstPageSetup =
                doc.GoTo(ref unitInspect, ref directionInspect,
                    ref pageInspect, ref missingInspect).PageSetup;
            Word.WdOrientation wanted = landscape
                ? Word.WdOrientation.wdOrientLandscape
                : Word.WdOrientation.wdOrientPortrait;
            if (firstPageSetup.Orientation == wanted) return;

            float width = firstPageSetup.PageWidth;
            float height = firstPageSetup.PageHeight;
            setup.Orientation = wanted;

            if (landscape)
            {
                setup.PageWidth = Math.Max(width, height);
                setup.PageHeight = Math.Min(width, height);
            }
            else
            {
                setup.PageWidth = Math.Min(width, height);
                setup.PageHeight = Math.Max(width, height);
            }
        }

        #endregion

        #region 目录页码

        /// <summary>
        /// Puts the body bookmark at the start of the first section after the TOC. If the position
        /// right after the TOC still falls in the TOC's last section, a next-page break is inserted
        /// there first, and the new section is numbered one after the TOC section.
        /// </summary>
        private static void CreateBodyBookmarkAfterToc(Word.Document doc, Word.TableOfContents toc)
        {
            // 若目录结束位置仍处于目录所在节，先补一条目录节与正文节之间的
            // 分节符，再取得正文所属节。
            int tocSectionIndex = toc.Range.Sections[
                toc.Range.Sections.Count].Index;
            int tocEnd = toc.Range.End;
            Word.Range afterToc = doc.Range(tocEnd, tocEnd);
            int bodySectionIndex = afterToc.Sections[1].Index;
            if (bodySectionIndex <= tocSectionIndex)
            {
                object breakType = (int)Word.WdBreakType.wdSectionBreakNextPage;
                afterToc.InsertBreak(ref breakType);
                bodySectionIndex = tocSectionIndex + 1;
            }

            int bodyStart = doc.Sections[bodySectionIndex].Range.Start;
            AddBodyBookmark(doc, bodyStart);
        }

        private static void AddBodyBookmark(Word.Document doc, int bodyStart)
        {
            // 书签包含正文起点的一个字符，且不超出文档末尾。
            int end = Math.Min(bodyStart + 1, doc.Content.End);
            doc.Bookmarks.Add(BodyBookmark, doc.Range(bodyStart, end));
        }

        /// <summary>
        /// Works in three passes over the TOC section and every section after it. First, headers
        /// and footers that exist or will get a number are unlinked from the previous section;
        /// section 1 has none to unlink. Second, old page-number content is cleared and new content
        /// is inserted on the header or footer side. Third, numbering is restarted and styled.
        /// </summary>
        private static void ApplyPageNumbers(Word.Document doc, int tocSectionIndex,
            int bodySectionIndex, int tocStart, Word.WdPageNumberStyle tocStyle,
            int bodyStart, Word.WdPageNumberStyle bodyStyle,
            PageNumberAppearanceSetting appearance)
        {
            for (int i = tocSectionIndex; i <= doc.Sections.Count; i++)
            {
                Word.Section section = doc.Sections[i];
                foreach (Word.HeaderFooter header in section.Headers)
                    if (i > 1 && (header.Exists ||
                        ShouldInsertPageNumber(section, header)))
                        header.LinkToPrevious = false;
                foreach (Word.HeaderFooter footer in section.Footers)
                    if (i > 1 && (footer.Exists ||
                        ShouldInsertPageNumber(section, footer)))
                        footer.LinkToPrevious = false;
            }

            for (int i = tocSectionIndex; i <= doc.Sections.Count; i++)
            {
                Word.Section section = doc.Sections[i];
                foreach (Word.HeaderFooter header in section.Headers)
                    if (header.Exists) ClearPageNumberContent(header);
                foreach (Word.HeaderFooter footer in section.Footers)
                    if (footer.Exists) ClearPageNumberContent(footer);

                // appearance.InHeader picks which side gets numbers. Only areas that
                // ShouldInsertPageNumber accepts receive content, so hidden first-page or
                // even-page areas stay empty.
                foreach (Word.HeaderFooter area in appearance.InHeader ?
                    section.Headers : section.Footers)
                    if (ShouldInsertPageNumber(section, area))
                        InsertPageNumberContent(area, i, appearance);
            }

            // Numbering restarts only at the TOC section and the body section. For example, with
            // TOC in section 2 and body in section 3, section 2 starts at tocStart in tocStyle,
            // section 3 starts at bodyStart in bodyStyle, and section 4 onward continues in
            // bodyStyle. If both indexes are equal, the body values are written last and win.
            for (int i = tocSectionIndex; i <= doc.Sections.Count; i++)
            {
                Word.PageNumbers nums = doc.Sections[i].Footers[
                    Word.WdHeaderFooterIndex.wdHeaderFooterPrimary].PageNumbers;
                nums.RestartNumberingAtSection =
                    i == tocSectionIndex || i == bodySectionIndex;
                if (i == tocSectionIndex) nums.StartingNumber = tocStart;
                if (i == bodySectionIndex) nums.StartingNumber = bodyStart;
                nums.NumberStyle = i >= bodySectionIndex ? bodyStyle : tocStyle;
            }
        }

        /// <summary>
        /// The primary area always gets a number. The first-page and even-page areas get one only
        /// when the section has those variants turned on, so numbers are not written into areas
        /// Word will not show.
        /// </summary>
        private static bool ShouldInsertPageNumber(Word.Section section,
            Word.HeaderFooter area)
        {
            switch (area.Index)
            {
                case Word.WdHeaderFooterIndex.wdHeaderFooterPrimary:
                    return true;
                case Word.WdHeaderFooterIndex.wdHeaderFooterFirstPage:
                    return section.PageSetup.DifferentFirstPageHeaderFooter !=
                        0;
                case Word.WdHeaderFooterIndex.wdHeaderFooterEvenPages:
                    return section.PageSetup.OddAndEvenPagesHeaderFooter != 0;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds a name from the section index and area index, for example "_DZYQPN_3_1" for
        /// section 3's primary area, so each area's page-number block can be found on its own.
        /// </summary>
        private static string PageNumberBookmarkName(Word.HeaderFooter area,
            int sectionIndex)
        {
            return "_DZYQPN_" + sectionIndex + "_" + ((int)area.Index);
        }

        /// <summary>
        /// Adds the page number as the area's last paragraph. A non-empty last paragraph is kept,
        /// and a new one is added after it. The new text is aligned on its own, bookmarked and its
        /// fields updated.
        /// </summary>
        private static void InsertPageNumberContent(Word.HeaderFooter area,
            int sectionIndex, PageNumberAppearanceSetting appearance)
        {
            int originalContentEnd = area.Range.End;
            Word.Paragraph pageNumberParagraph =
                area.Range.Paragraphs[area.Range.Paragraphs.Count];
            bool emptyFinalParagraph =
                pageNumberParagraph.Range.Text.Trim(
                    new char[] { '\r', '\n', '\a' }).Length == 0;

            if (!emptyFinalParagraph)
                pageNumberParagraph.Range.InsertParagraphAfter();

            // End - 1 is the position just before the area's final paragraph mark, where every
            // piece of text and every field is appended.
            int pageNumberStart = area.Range.End - 1;
            // When a paragraph was added, the bookmark starts at the old content end, so it also
            // covers the new paragraph mark together with the number text.
            int withoutHeaderParagraphMarkEnd = emptyFinalParagraph ?
                pageNumberStart : originalContentEnd - 1;
            int position = pageNumberStart;
            // Any format not listed falls back to a bare PAGE field.
            switch (appearance.Format)
            {
                case QuickPageNumberFormat.PageX:
                    AppendPageNumberText(area, ref position, "第 ");
                    AppendPageNumberField(area, ref position, "PAGE");
                    AppendPageNumberText(area, ref position, " 页");
                    break;
                case QuickPageNumberFormat.PageXOfY:
                    AppendPageNumberText(area, ref position, "第 ");
                    AppendPageNumberField(area, ref position, "PAGE");
                    AppendPageNumberText(area, ref position, " 页 / 共 ");
                    AppendPageNumberField(area, ref position, "NUMPAGES");
                    AppendPageNumberText(area, ref position, " 页");
                    break;
                case QuickPageNumberFormat.XY:
                    AppendPageNumberField(area, ref position, "PAGE");
                    AppendPageNumberText(area, ref position, " / ");
                    AppendPageNumberField(area, ref position, "NUMPAGES");
                    break;
                default:
                    AppendPageNumberField(area, ref position, "PAGE");
                    break;
            }

            int pageNumberEnd = area.Range.End - 1;
            // Only the page-number text gets the chosen alignment, so the alignment of earlier
            // header or footer paragraphs stays the same.
            Word.Range pageNumberOnly = area.Range.Duplicate;
            pageNumberOnly.SetRange(pageNumberStart, pageNumberEnd);
            pageNumberOnly.ParagraphFormat.Alignment = appearance.Alignment;

            Word.Range replaceHeaderContent = area.Range.Duplicate;
            replaceHeaderContent.SetRange(withoutHeaderParagraphMarkEnd,
                pageNumberEnd);
            area.Range.Bookmarks.Add(PageNumberBookmarkName(area, sectionIndex),
                replaceHeaderContent);
            foreach (Word.Field pageField in replaceHeaderContent.Fields)
                pageField.Update();
        }

        /// <summary>
        /// Inserts text at the given position and moves the position to just before the area's
        /// final paragraph mark. Pieces are therefore always appended in call order.
        /// </summary>
        private static void AppendPageNumberText(Word.HeaderFooter area,
            ref int insertPosition, string text)
        {
            Word.Range textRange = area.Range.Duplicate;
            textRange.SetRange(insertPosition, insertPosition);
            textRange.InsertAfter(text);
            insertPosition = area.Range.End - 1;
        }

        /// <summary>
        /// Adds a field from raw instruction text such as PAGE or NUMPAGES, updates it right away
        /// so it shows a value, then moves the position the same way as for text.
        /// </summary>
        private static void AppendPageNumberField(Word.HeaderFooter area,
            ref int insertPosition, string instruction)
        {
            Word.Range fieldRange = area.Range.Duplicate;
            fieldRange.SetRange(insertPosition, insertPosition);
            object fieldType = Word.WdFieldType.wdFieldEmpty;
            object instructionText = instruction;
            object preserveFormatting = true;
            area.Range.Fields.Add(fieldRange, ref fieldType, ref instructionText,
                ref preserveFormatting).Update();
            insertPosition = area.Range.End - 1;
        }

        /// <summary>
        /// For the TOC section and each section after it, passes the section's headers and footers,
        /// with the section index, to UpdatePageNumberFieldsInAreas.
        /// </summary>
        private static void UpdatePageNumberFields(Word.Document doc,
            int tocSectionIndex)
        {
            for (int i = tocSectionIndex; i <= doc.Sections.Count; i++)
            {
                UpdatePageNumberFieldsInAreas(doc.Sections[i].Headers, i);
                UpdatePageNumberFieldsInAreas(doc.Sections[i].Footers, i);
            }
        }

        #endregion
    }
}
