// Stand-in for the Word interop assembly (Microsoft.Office.Interop.Word): only the members the Word
// add-in (003_AlmeRia) calls. The document is held in memory as Word holds it: each story (main text,
// each header/footer, each comment) is a list of characters carrying their formatting; paragraphs end
// with '\r', table cells and rows end with the two marks "\r\a", an inline picture is one '\u0001'
// character, a page break is '\f' and a section break is a '\f' that ends its section.
// Ranges are character spans over a story and follow edits as Word's ranges do. Files are read and
// written as .docx by WordDocx.cs (DocumentFormat.OpenXml).
// Layout rule (stands in for Word's pagination): a line is 18 pt high and holds (page width - left
// and right margins) / 10.5 pt characters, an ASCII character counting one half; a page holds
// (page height - top and bottom margins) / 18 pt lines. Each paragraph starts a new line; a table row
// takes the lines of its fullest cell (cells share the line width evenly); an inline picture takes one
// line per 18 pt of its height; a page break, or a section break whose next section does not start
// continuous, starts a new page.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    public enum WdAlertLevel { wdAlertsNone = 0, wdAlertsMessageBox = -2, wdAlertsAll = -1 }
    public enum WdAutoFitBehavior { wdAutoFitFixed = 0, wdAutoFitContent = 1, wdAutoFitWindow = 2 }
    public enum WdBorderType { wdBorderTop = -1, wdBorderLeft = -2, wdBorderBottom = -3, wdBorderRight = -4, wdBorderHorizontal = -5, wdBorderVertical = -6, wdBorderDiagonalDown = -7, wdBorderDiagonalUp = -8 }
    public enum WdBreakType { wdSectionBreakNextPage = 2, wdSectionBreakContinuous = 3, wdLineBreak = 6, wdPageBreak = 7 }
    public enum WdCellVerticalAlignment { wdCellAlignVerticalTop = 0, wdCellAlignVerticalCenter = 1, wdCellAlignVerticalBottom = 3 }
    public enum WdCollapseDirection { wdCollapseEnd = 0, wdCollapseStart = 1 }
    public enum WdColor { wdColorAutomatic = -16777216, wdColorBlack = 0, wdColorRed = 255, wdColorWhite = 16777215 }
    public enum WdColorIndex { wdNoHighlight = 0, wdYellow = 7 }
    public enum WdFieldType { wdFieldEmpty = -1 }
    public enum WdFindWrap { wdFindStop = 0, wdFindContinue = 1, wdFindAsk = 2 }
    public enum WdGoToDirection { wdGoToAbsolute = 1 }
    public enum WdGoToItem { wdGoToSection = 0, wdGoToPage = 1 }
    public enum WdHeaderFooterIndex { wdHeaderFooterPrimary = 1, wdHeaderFooterFirstPage = 2, wdHeaderFooterEvenPages = 3 }
    public enum WdInformation { wdActiveEndPageNumber = 3, wdWithInTable = 12, wdStartOfRangeRowNumber = 13, wdStartOfRangeColumnNumber = 16 }
    public enum WdInlineShapeType { wdInlineShapePicture = 3 }
    public enum WdLineStyle { wdLineStyleNone = 0, wdLineStyleSingle = 1, wdLineStyleDot = 2, wdLineStyleDashSmallGap = 3 }
    public enum WdLineWidth { wdLineWidth025pt = 2, wdLineWidth050pt = 4, wdLineWidth075pt = 6, wdLineWidth100pt = 8, wdLineWidth150pt = 12 }
    public enum WdListType { wdListNoNumbering = 0, wdListBullet = 2, wdListSimpleNumbering = 3 }
    public enum WdOrientation { wdOrientPortrait = 0, wdOrientLandscape = 1 }
    public enum WdOutlineLevel { wdOutlineLevel1 = 1, wdOutlineLevel2, wdOutlineLevel3, wdOutlineLevel4, wdOutlineLevel5, wdOutlineLevel6, wdOutlineLevel7, wdOutlineLevel8, wdOutlineLevel9, wdOutlineLevelBodyText }
    public enum WdPageNumberAlignment { wdAlignPageNumberLeft = 0, wdAlignPageNumberCenter = 1, wdAlignPageNumberRight = 2 }
    public enum WdPageNumberStyle { wdPageNumberStyleArabic = 0, wdPageNumberStyleUppercaseRoman = 1, wdPageNumberStyleLowercaseRoman = 2, wdPageNumberStyleUppercaseLetter = 3, wdPageNumberStyleLowercaseLetter = 4 }
    public enum WdParagraphAlignment { wdAlignParagraphLeft = 0, wdAlignParagraphCenter = 1, wdAlignParagraphRight = 2, wdAlignParagraphJustify = 3 }
    public enum WdProtectionType { wdNoProtection = -1, wdAllowOnlyReading = 3 }
    public enum WdReplace { wdReplaceNone = 0, wdReplaceOne = 1, wdReplaceAll = 2 }
    public enum WdRowAlignment { wdAlignRowLeft = 0, wdAlignRowCenter = 1, wdAlignRowRight = 2 }
    public enum WdSaveFormat { wdFormatDocument97 = 0, wdFormatXMLDocument = 12, wdFormatDocumentDefault = 16, wdFormatPDF = 17 }
    public enum WdSectionStart { wdSectionContinuous = 0, wdSectionNewPage = 2 }
    public enum WdSelectionType { wdNoSelection = 0, wdSelectionIP = 1, wdSelectionNormal = 2 }
    public enum WdStatistic { wdStatisticWords = 0, wdStatisticLines = 1, wdStatisticPages = 2, wdStatisticCharacters = 3, wdStatisticParagraphs = 4 }
    public enum WdUnderline { wdUnderlineNone = 0, wdUnderlineSingle = 1 }
    public enum WdUnits { wdCharacter = 1, wdWord = 2, wdParagraph = 4, wdStory = 6 }
    public enum WdWordDialog { wdDialogFileOpen = 80 }
    public enum WdWrapType { wdWrapSquare = 0, wdWrapTight = 1, wdWrapThrough = 2, wdWrapFront = 3, wdWrapTopBottom = 4, wdWrapBehind = 5, wdWrapInline = 7 }

    public delegate void ApplicationEvents4_WindowSelectionChangeEventHandler(Selection Sel);

    // ---------------------------------------------------------------- in-memory model
    internal sealed class RunFmt
    {
        public string Name = "宋体"; public float Size = 10.5f; public int Bold, Italic, Underline, Highlight; public int Color = (int)WdColor.wdColorAutomatic;
        public RunFmt Copy() => (RunFmt)MemberwiseClone();
        public bool Same(RunFmt o) => o.Name == Name && o.Size == Size && o.Bold == Bold && o.Italic == Italic && o.Underline == Underline && o.Highlight == Highlight && o.Color == Color;
    }
    internal sealed class ParaFmt
    {
        public int Align, Outline = 10, List; public float FirstIndent; public string Style; public Borders Borders;
        public ParaFmt Copy() { var p = (ParaFmt)MemberwiseClone(); p.Borders = Borders?.Copy(); return p; }
    }
    internal sealed class Ch
    {
        public char C; public RunFmt F; public ParaFmt P; public CellObj Cell; public bool Mark; public InlineShape Pic; public Field Fld; public Section Sect;
        public Ch(char c, RunFmt f) { C = c; F = f; }
    }
    internal sealed class TableObj { public List<RowObj> Rows = new List<RowObj>(); public Borders Borders = new Borders(); public int Align; public bool AutoFit = true; }
    internal sealed class RowObj { public TableObj T; public List<CellObj> Cells = new List<CellObj>(); public CellObj End; public int HeadingFormat, AllowBreak = -1; public Borders Borders = new Borders(); }
    internal sealed class CellObj { public RowObj R; public int Shading = (int)WdColor.wdColorAutomatic; public int VAlign; public float Width; public int GridSpan = 1, VMerge; public Cell Api; }

    internal sealed class Story
    {
        public readonly DocumentClass Doc; public readonly List<Ch> Chars = new List<Ch>(); public int Version;
        readonly List<WeakReference> live = new List<WeakReference>();
        public Story(DocumentClass d, bool withPara = true) { Doc = d; if (withPara) Chars.Add(new Ch('\r', new RunFmt()) { P = new ParaFmt() }); }
        public bool IsMain => Doc != null && Doc.Main == this;
        public string Text(int s, int e) { var sb = new StringBuilder(e - s); for (int i = s; i < e; i++) sb.Append(Chars[i].C); return sb.ToString(); }
        public void Track(RangeClass r) { if (live.Count > 64) live.RemoveAll(w => !w.IsAlive); live.Add(new WeakReference(r)); }
        void Shift(Func<int, bool, int> f) { foreach (var w in live) if (w.Target is RangeClass r) { int s = f(r.s, true), e = f(r.e, false); r.s = s; r.e = Math.Max(s, e); } }
        public void Changed() { Version++; if (Doc != null) Doc.Saved = false; }

        // Inserts text at pos; new characters take the formatting of the character before (or after at
        // a paragraph start), the table cell of the character after, paragraph marks copy the paragraph's format.
        public void Insert(int pos, string text, RunFmt fmt = null, CellObj cellOverride = null)
        {
            if (string.IsNullOrEmpty(text)) return;
            pos = Math.Max(0, Math.Min(pos, Chars.Count - (Chars.Count > 0 ? 1 : 0)));
            var after = pos < Chars.Count ? Chars[pos] : null;
            var before = pos > 0 ? Chars[pos - 1] : null;
            fmt = fmt ?? (before != null && before.C != '\r' && before.C != '\a' && before.C != '\f' ? before.F : after?.F) ?? new RunFmt();
            var cell = cellOverride ?? (after != null && after.Cell != null && !(after.Mark && after.Cell.R.End == after.Cell) ? after.Cell : null);
            var pf = ParaAt(pos)?.P;
            var add = new List<Ch>();
            foreach (char c0 in text)
            {
                char c = c0 == '\n' ? '\r' : c0;
                var ch = new Ch(c, fmt) { Cell = cell };
                if (c == '\r') ch.P = pf?.Copy() ?? new ParaFmt();
                add.Add(ch);
            }
            Chars.InsertRange(pos, add);
            int n = add.Count;
            Shift((p, isStart) => p > pos || (p == pos && isStart) ? p + n : p);
            Changed();
        }
        public Ch ParaAt(int pos) { for (int i = pos; i < Chars.Count; i++) if (Chars[i].C == '\r' && Chars[i].P != null) return Chars[i]; return null; }

        // Removes [s,e); table marks are kept unless a whole table lies inside the span.
        public void Delete(int s, int e)
        {
            if (e <= s) return;
            var whole = new HashSet<TableObj>();
            foreach (var t in Index.Tables) if (t.Value.s >= s && t.Value.e <= e) whole.Add(t.Key);
            int keepLast = IsMain || Doc == null ? Chars.Count - 1 : Chars.Count;
            var idx = new List<int>();
            for (int i = s; i < e && i < Chars.Count; i++)
            {
                var c = Chars[i];
                if (i == Chars.Count - 1 && IsMain) continue;
                if (c.Mark && !whole.Contains(c.Cell.R.T)) continue;
                idx.Add(i);
            }
            if (idx.Count == 0) return;
            var set = new HashSet<int>(idx);
            var keep = new List<Ch>(Chars.Count - idx.Count);
            for (int i = 0; i < Chars.Count; i++) if (!set.Contains(i)) keep.Add(Chars[i]);
            Chars.Clear(); Chars.AddRange(keep);
            int[] sorted = idx.ToArray();
            Shift((p, st) => { int k = LowerBound(sorted, p); return p - k; });
            Changed();
        }
        static int LowerBound(int[] a, int v) { int lo = 0, hi = a.Length; while (lo < hi) { int m = (lo + hi) / 2; if (a[m] < v) lo = m + 1; else hi = m; } return lo; }

        // Copies characters for another place (or document): tables, rows and cells, pictures, fields and sections are copied too.
        public static List<Ch> CloneChars(IEnumerable<Ch> src, DocumentClass doc)
        {
            var map = new Dictionary<object, object>(); var l = new List<Ch>();
            T M<T>(T o, Func<T> make) where T : class { if (o == null) return null; if (!map.TryGetValue(o, out var n)) map[o] = n = make(); return (T)n; }
            foreach (var c in src)
            {
                var n = new Ch(c.C, c.F) { P = c.P?.Copy(), Mark = c.Mark };
                if (c.Cell != null)
                {
                    var t = M(c.Cell.R.T, () => new TableObj { Borders = c.Cell.R.T.Borders.Copy(), Align = c.Cell.R.T.Align, AutoFit = c.Cell.R.T.AutoFit });
                    var r = M(c.Cell.R, () => { var x = new RowObj { T = t, HeadingFormat = c.Cell.R.HeadingFormat, AllowBreak = c.Cell.R.AllowBreak, Borders = c.Cell.R.Borders.Copy() }; t.Rows.Add(x); return x; });
                    n.Cell = M(c.Cell, () => { var o = c.Cell; var x = new CellObj { R = r, Shading = o.Shading, VAlign = o.VAlign, Width = o.Width, GridSpan = o.GridSpan, VMerge = o.VMerge }; if (o.R.End == o) r.End = x; else r.Cells.Add(x); return x; });
                }
                if (c.Pic != null) { n.Pic = new InlineShape { Data = c.Pic.Data, Ext = c.Pic.Ext }; n.Pic.CopySize(c.Pic); n.Pic.Ch = n; }
                if (c.Fld != null) n.Fld = M(c.Fld, () => new Field { CodeText = c.Fld.CodeText });
                if (c.Sect != null && doc != null) n.Sect = c.Sect.CloneFor(doc);
                l.Add(n);
            }
            return l;
        }

        StoryIndex idx; int idxVer = -1;
        public StoryIndex Index { get { if (idxVer != Version || idx == null) { idx = new StoryIndex(this); idxVer = Version; } return idx; } }
    }

    // Positions derived from the character list: table and cell spans, paragraphs, pages.
    internal sealed class StoryIndex
    {
        public Dictionary<TableObj, (int s, int e)> Tables = new Dictionary<TableObj, (int, int)>();
        public List<TableObj> TableOrder = new List<TableObj>();
        public Dictionary<CellObj, (int s, int e)> Cells = new Dictionary<CellObj, (int, int)>();
        public List<(int s, int e)> Paras = new List<(int, int)>();
        public int[] Page; public int Pages = 1;
        public List<(int s, int e)> Sections = new List<(int, int)>();
        public StoryIndex(Story st)
        {
            var cs = st.Chars; int ps = 0, ss = 0;
            for (int i = 0; i < cs.Count; i++)
            {
                var c = cs[i];
                if (c.Cell != null)
                {
                    var t = c.Cell.R.T;
                    if (!Tables.TryGetValue(t, out var ts)) { Tables[t] = (i, i + 1); TableOrder.Add(t); } else Tables[t] = (ts.s, i + 1);
                    if (!Cells.TryGetValue(c.Cell, out var cc)) Cells[c.Cell] = (i, i + 1); else Cells[c.Cell] = (cc.s, i + 1);
                }
                bool end = c.C == '\r' && !(i + 1 < cs.Count && cs[i + 1].C == '\a') || c.C == '\a' || c.Sect != null;
                if (end) { Paras.Add((ps, i + 1)); ps = i + 1; }
                if (c.Sect != null) { Sections.Add((ss, i + 1)); ss = i + 1; }
            }
            if (ps < cs.Count) Paras.Add((ps, cs.Count));
            Sections.Add((ss, cs.Count));
            if (st.IsMain) Layout(st);
        }
        void Layout(Story st)
        {
            var cs = st.Chars; Page = new int[cs.Count + 1];
            var secs = st.Doc.SectionList; int si = 0;
            int page = 1; double line = 0; PageSetup ps = secs[0].PageSetup;
            // Unlike Word, which lays out each line from its runs' fonts and sizes and its
            // paragraph's indents and spacing, this count reads neither RunFmt nor ParaFmt. With a
            // 453.6 pt wide text column, Width() gives 453.6 / 10.5 = 43.2 full-width characters
            // per line for a 21 pt heading and for 9 pt body text alike. Page numbers and page
            // counts can therefore differ from Word's for the same document.
            int LinesPerPage() => Math.Max(1, (int)((ps.PageHeight - ps.TopMargin - ps.BottomMargin) / 18));
            double Width() => Math.Max(1, (ps.PageWidth - ps.LeftMargin - ps.RightMargin) / 10.5);
            void AddLines(double n) { while (n > 0) { if (line >= LinesPerPage()) { page++; line = 0; } double take = Math.Min(n, LinesPerPage() - line); line += take; n -= take; } }
            double run = 0, picH = 0; TableObj inTable = null; var rowCell = new Dictionary<CellObj, double>();
            for (int i = 0; i < cs.Count; i++)
            {
                var c = cs[i];
                if (line >= LinesPerPage()) { page++; line = 0; }
                Page[i] = page;
                if (c.Cell != null)
                {
                    var row = c.Cell.R; int ncol = Math.Max(1, row.Cells.Count);
                    if (c.Mark && c.C == '\a' && row.End == c.Cell)
                    {   double lines = 1; foreach (var kv in rowCell) lines = Math.Max(lines, kv.Value); rowCell.Clear(); AddLines(lines); continue; }
                    double w = Width() / ncol; rowCell.TryGetValue(c.Cell, out double have);
                    if (c.C == '\r') have = Math.Ceiling(have + 0.0001);
                    else if (c.Pic != null) have += Math.Ceiling(c.Pic.Height / 18);
                    else if (c.C != '\a') have += (c.C < 128 ? 0.5 : 1) / w;
                    rowCell[c.Cell] = have; continue;
                }
                if (c.C == '\r') { AddLines(Math.Max(1, Math.Ceiling(run / Width())) + picH); run = 0; picH = 0; }
                else if (c.C == '\f')
                {
                    AddLines(Math.Ceiling(run / Width()) + picH); run = 0; picH = 0;
                    if (c.Sect != null) { si = Math.Min(si + 1, secs.Count - 1); ps = secs[si].PageSetup; if (secs[si].PageSetup.SectionStart == WdSectionStart.wdSectionContinuous) { if (line > 0) AddLines(1); continue; } }
                    page++; line = 0;
                }
                else if (c.Pic != null) picH += Math.Max(1, Math.Ceiling(c.Pic.Height / 18)) - 1;
                else run += c.C < 128 ? 0.5 : 1;
            }
            Page[cs.Count] = page; Pages = page;
        }
    }

    // ---------------------------------------------------------------- interfaces the add-in names
    [ComImport, Guid("00020970-0000-0000-C000-000000000046"), CoClass(typeof(ApplicationClass))]
    public interface Application
    {
        Documents Documents { get; }
        Document ActiveDocument { get; }
        Selection Selection { get; }
        Window ActiveWindow { get; }
        Dialogs Dialogs { get; }
        CommandBars CommandBars { get; }
        WdAlertLevel DisplayAlerts { get; set; }
        bool ScreenUpdating { get; set; }
        bool Visible { get; set; }
        void ScreenRefresh();
        float CentimetersToPoints(float Centimeters);
        void Quit([Optional] ref object SaveChanges, [Optional] ref object OriginalFormat, [Optional] ref object RouteDocument);
        event ApplicationEvents4_WindowSelectionChangeEventHandler WindowSelectionChange;
    }

    [ComImport, Guid("0002096C-0000-0000-C000-000000000046")]
    public interface Documents : IEnumerable
    {
        int Count { get; }
        Document Open(ref object FileName, [Optional] ref object ConfirmConversions, [Optional] ref object ReadOnly, [Optional] ref object AddToRecentFiles,
            [Optional] ref object PasswordDocument, [Optional] ref object PasswordTemplate, [Optional] ref object Revert, [Optional] ref object WritePasswordDocument,
            [Optional] ref object WritePasswordTemplate, [Optional] ref object Format, [Optional] ref object Encoding, [Optional] ref object Visible,
            [Optional] ref object OpenAndRepair, [Optional] ref object DocumentDirection, [Optional] ref object NoEncodingDialog, [Optional] ref object XMLTransform);
        Document Add([Optional] ref object Template, [Optional] ref object NewTemplate, [Optional] ref object DocumentType, [Optional] ref object Visible);
    }

    [ComImport, Guid("0002096B-0000-0000-C000-000000000046")]
    public interface Document
    {
        Application Application { get; }
        string Name { get; }
        string FullName { get; }
        string Path { get; }
        bool Saved { get; set; }
        Range Content { get; }
        Paragraphs Paragraphs { get; }
        Tables Tables { get; }
        Sections Sections { get; }
        InlineShapes InlineShapes { get; }
        Shapes Shapes { get; }
        Comments Comments { get; }
        Bookmarks Bookmarks { get; }
        TablesOfContents TablesOfContents { get; }
        Window ActiveWindow { get; }
        Shape Background { get; }
        object BuiltInDocumentProperties { get; }
        WdProtectionType ProtectionType { get; }
        Range Range([Optional] ref object Start, [Optional] ref object End);
        Range GoTo([Optional] ref object What, [Optional] ref object Which, [Optional] ref object Count, [Optional] ref object Name);
        int ComputeStatistics(WdStatistic Statistic, [Optional] ref object IncludeFootnotesAndEndnotes);
        void Repaginate();
        void Activate();
        void Unprotect([Optional] ref object Password);
        void Save();
        void SaveAs2([Optional] ref object FileName, [Optional] ref object FileFormat, [Optional] ref object LockComments, [Optional] ref object Password,
            [Optional] ref object AddToRecentFiles, [Optional] ref object WritePassword, [Optional] ref object ReadOnlyRecommended, [Optional] ref object EmbedTrueTypeFonts,
            [Optional] ref object SaveNativePictureFormat, [Optional] ref object SaveFormsData, [Optional] ref object SaveAsAOCELetter, [Optional] ref object Encoding,
            [Optional] ref object InsertLineBreaks, [Optional] ref object AllowSubstitutions, [Optional] ref object LineEnding, [Optional] ref object AddBiDiMarks,
            [Optional] ref object CompatibilityMode);
        void Close([Optional] ref object SaveChanges, [Optional] ref object OriginalFormat, [Optional] ref object RouteDocument);
        void PrintOut([Optional] ref object Background, [Optional] ref object Append, [Optional] ref object Range, [Optional] ref object OutputFileName);
    }

    [ComImport, Guid("0002095E-0000-0000-C000-000000000046")]
    public interface Range
    {
        int Start { get; set; }
        int End { get; set; }
        string Text { get; set; }
        Document Document { get; }
        Range Duplicate { get; }
        /// <summary>
        /// This property has the type WordFont here, and so do Selection.Font and Find.Font; the
        /// interop assembly types all three as Font.
        /// </summary>
        WordFont Font { get; set; }
        int Bold { get; set; }
        WdColorIndex HighlightColorIndex { get; set; }
        ParagraphFormat ParagraphFormat { get; }
        Paragraphs Paragraphs { get; }
        Tables Tables { get; }
        Cells Cells { get; }
        Sections Sections { get; }
        InlineShapes InlineShapes { get; }
        ShapeRange ShapeRange { get; }
        Fields Fields { get; }
        Bookmarks Bookmarks { get; }
        Find Find { get; }
        ListFormat ListFormat { get; }
        Words Words { get; }
        Borders Borders { get; }
        PageSetup PageSetup { get; }
        object get_Information(WdInformation Type);
        void SetRange(int Start, int End);
        void Select();
        void Collapse([Optional] ref object Direction);
        int Delete([Optional] ref object Unit, [Optional] ref object Count);
        int MoveEnd([Optional] ref object Unit, [Optional] ref object Count);
        int MoveStart([Optional] ref object Unit, [Optional] ref object Count);
        void Copy();
        void Paste();
        void InsertFile(string FileName, [Optional] ref object Range, [Optional] ref object ConfirmConversions, [Optional] ref object Link, [Optional] ref object Attachment);
        Range GoTo([Optional] ref object What, [Optional] ref object Which, [Optional] ref object Count, [Optional] ref object Name);
        void InsertBreak([Optional] ref object Type);
        void InsertAfter(string Text);
        void InsertBefore(string Text);
        void InsertParagraphAfter();
        void CopyAsPicture();
    }

    [ComImport, Guid("00020975-0000-0000-C000-000000000046")]
    public interface Selection
    {
        int Start { get; set; }
        int End { get; set; }
        string Text { get; set; }
        Document Document { get; }
        Range Range { get; }
        WdSelectionType Type { get; }
        WordFont Font { get; set; }
        ParagraphFormat ParagraphFormat { get; }
        Paragraphs Paragraphs { get; }
        Tables Tables { get; }
        Cells Cells { get; }
        InlineShapes InlineShapes { get; }
        Find Find { get; }
        object get_Information(WdInformation Type);
        void SetRange(int Start, int End);
        void Select();
        void Collapse([Optional] ref object Direction);
        void InsertBreak([Optional] ref object Type);
        void TypeText(string Text);
        void TypeParagraph();
        void SplitTable();
    }

    [ComImport, Guid("000209B0-0000-0000-C000-000000000046")]
    public interface Find
    {
        string Text { get; set; }
        Replacement Replacement { get; }
        WordFont Font { get; set; }
        bool Forward { get; set; }
        WdFindWrap Wrap { get; set; }
        bool Format { get; set; }
        bool MatchCase { get; set; }
        bool MatchWholeWord { get; set; }
        bool MatchWildcards { get; set; }
        bool Found { get; }
        void ClearFormatting();
        bool Execute([Optional] ref object FindText, [Optional] ref object MatchCase, [Optional] ref object MatchWholeWord, [Optional] ref object MatchWildcards,
            [Optional] ref object MatchSoundsLike, [Optional] ref object MatchAllWordForms, [Optional] ref object Forward, [Optional] ref object Wrap,
            [Optional] ref object Format, [Optional] ref object ReplaceWith, [Optional] ref object Replace, [Optional] ref object MatchKashida,
            [Optional] ref object MatchDiacritics, [Optional] ref object MatchAlefHamza, [Optional] ref object MatchControl);
    }

    [ComImport, Guid("0002094D-0000-0000-C000-000000000046")]
    public interface Tables : IEnumerable
    {
        int Count { get; }
        [DispId(0)] Table this[int Index] { get; }
        Table Add(Range Range, int NumRows, int NumColumns, [Optional] ref object DefaultTableBehavior, [Optional] ref object AutoFitBehavior);
    }

    [ComImport, Guid("000209A9-0000-0000-C000-000000000046")]
    public interface InlineShapes : IEnumerable
    {
        int Count { get; }
        [DispId(0)] InlineShape this[int Index] { get; }
        InlineShape AddPicture(string FileName, [Optional] ref object LinkToFile, [Optional] ref object SaveWithDocument, [Optional] ref object Range);
    }

    [ComImport, Guid("0002099F-0000-0000-C000-000000000046")]
    public interface Shapes : IEnumerable
    {
        int Count { get; }
        Shape AddTextEffect(MsoPresetTextEffect PresetTextEffect, string Text, string FontName, float FontSize, MsoTriState FontBold, MsoTriState FontItalic,
            float Left, float Top, [Optional] ref object Anchor);
    }

    [ComImport, Guid("00020988-0000-0000-C000-000000000046")]
    public interface PageNumbers : IEnumerable
    {
        WdPageNumberStyle NumberStyle { get; set; }
        bool RestartNumberingAtSection { get; set; }
        int StartingNumber { get; set; }
        object Add([Optional] ref object PageNumberAlignment, [Optional] ref object FirstPage);
    }

    [ComImport, Guid("00020967-0000-0000-C000-000000000046")]
    public interface Bookmarks : IEnumerable
    {
        int Count { get; }
        object Add(string Name, [Optional] ref object Range);
        bool Exists(string Name);
    }

    [ComImport, Guid("00020962-0000-0000-C000-000000000046")]
    public interface Window
    {
        int Hwnd { get; }
        int HorizontalPercentScrolled { get; set; }
        int VerticalPercentScrolled { get; set; }
        void GetPoint(out int ScreenPixelsLeft, out int ScreenPixelsTop, out int ScreenPixelsWidth, out int ScreenPixelsHeight, object obj);
        void ScrollIntoView(object obj, [Optional] ref object Start);
    }
}
