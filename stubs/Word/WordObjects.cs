// Stand-in for the Word interop assembly (Microsoft.Office.Interop.Word): the classes behind the
// interfaces in Word.cs, working on the in-memory document described there.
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
    /// <summary>
    /// Implements the Word objects over an in-memory model: each range is a start and end offset
    /// into a story's character list. Edits go through the story's insert, delete and change calls,
    /// and paragraphs, tables, sections and pages are read from the story's index. Documents load
    /// and save through WordDocx, the application tracks the active document, and errors surface as
    /// COMException.
    /// </summary>
    internal static class Opt
    {
        public static bool Has(object o) => o != null && !(o is System.Reflection.Missing) && o != Type.Missing;
        public static T Get<T>(object o, T def) { if (!Has(o)) return def; if (typeof(T).IsEnum) return (T)Enum.ToObject(typeof(T), Convert.ToInt32(o)); return (T)Convert.ChangeType(o, typeof(T)); }
        public static COMException Err(string m) => new COMException(m, unchecked((int)0x800A16E9));
    }

    [ComVisible(true), ProgId("Word.Application")]
    public class ApplicationClass : Application
    {
        internal readonly DocumentsClass Docs; internal DocumentClass Active;
        public ApplicationClass() { Docs = new DocumentsClass(this); }
        public Documents Documents => Docs;
        public Document ActiveDocument => Active ?? throw Opt.Err("没有打开的文档。");
        public Selection Selection => ((DocumentClass)ActiveDocument).Sel;
        public Window ActiveWindow => ((DocumentClass)ActiveDocument).Win;
        public Dialogs Dialogs { get; } = new Dialogs();
        public CommandBars CommandBars { get; } = new Bars();
        public WdAlertLevel DisplayAlerts { get; set; } = WdAlertLevel.wdAlertsAll;
        public bool ScreenUpdating { get; set; } = true;
        public bool Visible { get; set; } = true;
        /// <summary>
        /// Does nothing here; Word redraws the screen.
        /// </summary>
        public void ScreenRefresh() { }
        public float CentimetersToPoints(float Centimeters) => Centimeters * 72f / 2.54f;
        public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        { foreach (var d in Docs.List.ToArray()) d.Close(ref SaveChanges, ref OriginalFormat, ref RouteDocument); }
        public event ApplicationEvents4_WindowSelectionChangeEventHandler WindowSelectionChange;
        internal void RaiseSel(SelectionClass s) => WindowSelectionChange?.Invoke(s);
        /// <summary>
        /// Every built-in command throws here, where Word would run it.
        /// </summary>
        sealed class Bars : CommandBars { public void ExecuteMso(string idMso) => throw Opt.Err("内置命令不可用：" + idMso); }
    }

    public class DocumentsClass : Documents
    {
        internal readonly ApplicationClass App; internal readonly List<DocumentClass> List = new List<DocumentClass>();
        internal DocumentsClass(ApplicationClass a) { App = a; }
        public int Count => List.Count;
        public IEnumerator GetEnumerator() => List.ToList().GetEnumerator();
        public Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly, ref object AddToRecentFiles, ref object PasswordDocument,
            ref object PasswordTemplate, ref object Revert, ref object WritePasswordDocument, ref object WritePasswordTemplate, ref object Format, ref object Encoding,
            ref object Visible, ref object OpenAndRepair, ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform)
        {
            string path = System.IO.Path.GetFullPath(Convert.ToString(FileName));
            var open = List.FirstOrDefault(d => string.Equals(d.FullName, path, StringComparison.OrdinalIgnoreCase));
            if (open != null) { open.Activate(); return open; }
            var doc = new DocumentClass(App) { FullName = path, ReadOnly = Opt.Get(ReadOnly, false) };
            WordDocx.Load(doc, path);
            doc.Saved = true; List.Add(doc);
            if (Opt.Get(Visible, true) || App.Active == null) App.Active = doc;
            return doc;
        }
        public Document Add(ref object Template, ref object NewTemplate, ref object DocumentType, ref object Visible)
        {
            var doc = new DocumentClass(App) { FullName = "文档" + (++n) };
            if (Opt.Has(Template)) WordDocx.Load(doc, Convert.ToString(Template));
            doc.Saved = true; List.Add(doc);
            if (Opt.Get(Visible, true)) App.Active = doc;
            return doc;
        }
        static int n;
    }

    public class DocumentClass : Document
    {
        internal readonly ApplicationClass App; internal Story Main; internal Section LastSection;
        internal readonly List<Comment> CommentList = new List<Comment>();
        internal readonly Dictionary<string, RangeClass> Marks = new Dictionary<string, RangeClass>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<Shape> ShapeList = new List<Shape>();
        internal readonly List<TableOfContents> Tocs = new List<TableOfContents>();
        internal readonly Dictionary<string, string> Props = new Dictionary<string, string>();
        internal SelectionClass Sel; internal WindowClass Win; internal byte[] Source; internal bool ReadOnly; internal WdProtectionType Protection = WdProtectionType.wdNoProtection;
        internal DocumentClass(ApplicationClass app)
        {
            App = app; Main = new Story(this); LastSection = new Section(this);
            Sel = new SelectionClass(this); Win = new WindowClass(this); Background = new Shape(this, null, MsoShapeType.msoAutoShape);
        }
        internal List<Section> SectionList { get { if (secVer != Main.Version || secs == null) { secs = Main.Chars.Where(c => c.Sect != null).Select(c => c.Sect).Concat(new[] { LastSection }).ToList(); secVer = Main.Version; } return secs; } }
        List<Section> secs; int secVer = -1;
        public Application Application => App;
        public string FullName { get; internal set; }
        public string Name => System.IO.Path.GetFileName(FullName);
        public string Path => System.IO.Path.IsPathRooted(FullName) ? System.IO.Path.GetDirectoryName(FullName) : "";
        public bool Saved { get; set; } = true;
        public Range Content => new RangeClass(Main, 0, Main.Chars.Count);
        public Paragraphs Paragraphs => Content.Paragraphs;
        public Tables Tables => Content.Tables;
        public Sections Sections => new Sections(SectionList);
        public InlineShapes InlineShapes => Content.InlineShapes;
        public Shapes Shapes => new ShapesClass(this, Main);
        public Comments Comments => new Comments(this);
        public Bookmarks Bookmarks => new BookmarksClass(this, null);
        public TablesOfContents TablesOfContents => new TablesOfContents(Tocs);
        public Window ActiveWindow => Win;
        public Shape Background { get; }
        public object BuiltInDocumentProperties => new DocProps(this);
        public WdProtectionType ProtectionType => Protection;
        public Range Range(ref object Start, ref object End)
        { int s = Opt.Get(Start, 0), e = Opt.Get(End, Opt.Has(Start) ? s : Main.Chars.Count); return new RangeClass(Main, s, e); }
        public Range GoTo(ref object What, ref object Which, ref object Count, ref object Name) { var r = new RangeClass(Main, 0, 0); return r.GoTo(ref What, ref Which, ref Count, ref Name); }
        public int ComputeStatistics(WdStatistic Statistic, ref object IncludeFootnotesAndEndnotes) => ((RangeClass)Content).Statistic(Statistic);
        public void Repaginate() { var _ = Main.Index; }
        public void Activate() { App.Active = this; }
        /// <summary>
        /// The password is not checked here; Word raises an error for a wrong one.
        /// </summary>
        public void Unprotect(ref object Password) { Protection = WdProtectionType.wdNoProtection; }
        public void Save()
        {
            // Word would show the Save As dialog for an unnamed document; here it throws instead.
            if (!System.IO.Path.IsPathRooted(FullName)) throw Opt.Err("新文档尚未命名，请使用另存为。");
            if (ReadOnly) throw Opt.Err("文档为只读。");
            WordDocx.Save(this, FullName); Saved = true;
        }
        /// <summary>
        /// Only whether FileFormat is PDF changes what happens; passwords, comment locking and the
        /// other options are ignored here.
        /// </summary>
        public void SaveAs2(ref object FileName, ref object FileFormat, ref object LockComments, ref object Password, ref object AddToRecentFiles,
            ref object WritePassword, ref object ReadOnlyRecommended, ref object EmbedTrueTypeFonts, ref object SaveNativePictureFormat, ref object SaveFormsData,
            ref object SaveAsAOCELetter, ref object Encoding, ref object InsertLineBreaks, ref object AllowSubstitutions, ref object LineEnding,
            ref object AddBiDiMarks, ref object CompatibilityMode)
        {
            string path = System.IO.Path.GetFullPath(Opt.Has(FileName) ? Convert.ToString(FileName) : FullName);
            var fmt = Opt.Get(FileFormat, path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? WdSaveFormat.wdFormatPDF : WdSaveFormat.wdFormatXMLDocument);
            if (fmt == WdSaveFormat.wdFormatPDF) { WordDocx.SavePdf(this, path); return; }
            WordDocx.Save(this, path); FullName = path; ReadOnly = false; Saved = true;
        }
        public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
            // Any nonzero SaveChanges saves, so wdPromptToSaveChanges saves without asking, and an
            // omitted argument discards changes; Word's default is to prompt.
            bool save = Opt.Has(SaveChanges) ? Convert.ToInt32(SaveChanges) != 0 : false;
            if (save && !Saved) Save();
            App.Docs.List.Remove(this);
            if (App.Active == this) App.Active = App.Docs.List.LastOrDefault();
        }
        public void PrintOut(ref object Background, ref object Append, ref object Range, ref object OutputFileName)
        {
            // No printer here: the document's text goes to a PDF file (the given name, or beside the document).
            string f = Opt.Has(OutputFileName) ? Convert.ToString(OutputFileName) : System.IO.Path.ChangeExtension(System.IO.Path.IsPathRooted(FullName) ? FullName : System.IO.Path.Combine(System.IO.Path.GetTempPath(), FullName), ".print.pdf");
            WordDocx.SavePdf(this, f);
        }
        internal Section SectionAt(int pos) { var ix = Main.Index; for (int i = 0; i < ix.Sections.Count; i++) if (pos < ix.Sections[i].e || i == ix.Sections.Count - 1) return SectionList[Math.Min(i, SectionList.Count - 1)]; return LastSection; }
    }

    public class DocProps
    {
        readonly DocumentClass d; internal DocProps(DocumentClass d) { this.d = d; }
        public DocProp this[object name] => new DocProp(d, Convert.ToString(name));
    }
    public class DocProp
    {
        readonly DocumentClass d; readonly string n; internal DocProp(DocumentClass d, string n) { this.d = d; this.n = n; }
        /// <summary>
        /// Every property is kept as a string, and an unknown name reads as an empty string, where
        /// Word returns typed values and raises an error for an unknown name.
        /// </summary>
        public object Value { get => d.Props.TryGetValue(n, out var v) ? v : ""; set { d.Props[n] = Convert.ToString(value); d.Saved = false; } }
    }

    public class RangeClass : Range
    {
        internal Story St; internal int s, e;
        internal RangeClass(Story st, int s, int e) { St = st; SetRange(s, e); st.Track(this); }
        internal DocumentClass Doc => St.Doc;
        internal List<Ch> C => St.Chars;
        public int Start { get => s; set { s = Clamp(value); if (e < s) e = s; } }
        public int End { get => e; set { e = Clamp(value); if (s > e) s = e; } }
        int Clamp(int v) => Math.Max(0, Math.Min(v, C.Count));
        public void SetRange(int Start, int End) { s = Clamp(Math.Min(Start, End)); e = Clamp(Math.Max(Start, End)); }
        public string Text { get => St.Text(s, e); set => Replace(value ?? ""); }
        internal void Replace(string text, RunFmt fmt = null)
        {
            int a = s, b = e;
            string old = St.Text(a, b);
            int pre = 0; while (pre < old.Length && pre < text.Length && old[pre] == text[pre]) pre++;
            int suf = 0; while (suf < old.Length - pre && suf < text.Length - pre && old[old.Length - 1 - suf] == text[text.Length - 1 - suf]) suf++;
            fmt = fmt ?? (a < b && !C[a].Mark ? C[a].F : null);
            int before = C.Count;
            St.Insert(a + pre, text.Substring(pre, text.Length - pre - suf), fmt);
            int ins = C.Count - before, cut = old.Length - pre - suf;
            St.Delete(a + pre + ins, a + pre + ins + cut);
            s = a; e = Math.Min(C.Count, a + text.Length + (C.Count - before - (text.Length - old.Length)));
            e = Math.Max(s, Math.Min(C.Count, a + text.Length));
        }
        public Document Document => Doc;
        public Range Duplicate => new RangeClass(St, s, e);
        public virtual WordFont Font { get => new WordFont(this); set { if (value != null) value.CopyTo(new WordFont(this)); } }
        public int Bold { get => Font.Bold; set => Font.Bold = value; }
        public WdColorIndex HighlightColorIndex { get => (WdColorIndex)Font.Highlight; set => Font.Highlight = (int)value; }
        public ParagraphFormat ParagraphFormat => new ParagraphFormat(this);
        internal List<(int s, int e)> ParaSpans() { var ps = St.Index.Paras; return ps.Where(p => p.s < Math.Max(e, s + 1) && p.e > s).ToList(); }
        public Paragraphs Paragraphs => new Paragraphs(ParaSpans().Select(p => new Paragraph(new RangeClass(St, p.s, p.e))).ToList());
        internal List<TableObj> TableObjs() { var ix = St.Index; return ix.TableOrder.Where(t => ix.Tables[t].s < Math.Max(e, s + 1) && ix.Tables[t].e > s).ToList(); }
        public Tables Tables => new TablesClass(this);
        public Cells Cells
        {
            get
            {
                var ix = St.Index; var list = new List<Cell>();
                foreach (var kv in ix.Cells.OrderBy(k => k.Value.s))
                    if (kv.Key.R.End != kv.Key && kv.Value.s < Math.Max(e, s + 1) && kv.Value.e > s) list.Add(Cell.Of(St, kv.Key));
                if (list.Count == 0) throw Opt.Err("所选内容不在表格中。");
                return new Cells(list);
            }
        }
        public Sections Sections => new Sections(Doc.SectionList.Where((x, i) => { var sp = Doc.Main.Index.Sections[i]; return sp.s <= Math.Max(s, e - 1) && sp.e > s; }).ToList());
        public InlineShapes InlineShapes => new InlineShapesClass(this);
        public ShapeRange ShapeRange => new ShapeRange(Doc.ShapeList.Where(x => x.Anchor != null && x.Anchor.St == St && x.Anchor.s >= s && x.Anchor.s < Math.Max(e, s + 1)).ToList());
        public Fields Fields => new Fields(this);
        public Bookmarks Bookmarks => new BookmarksClass(Doc, this);
        FindClass find; public Find Find => find ?? (find = new FindClass(this));
        public ListFormat ListFormat => new ListFormat(this);
        public Words Words => new Words(this);
        public Borders Borders { get { var p = St.ParaAt(s)?.P; if (p == null) return new Borders(); return p.Borders ?? (p.Borders = new Borders()); } }
        public PageSetup PageSetup => (St.IsMain ? Doc.SectionAt(s) : Doc.SectionList[0]).PageSetup;
        public object get_Information(WdInformation Type)
        {
            var ch = s < C.Count ? C[s] : null;
            switch (Type)
            {
                case WdInformation.wdActiveEndPageNumber: return St.IsMain ? St.Index.Page[Math.Max(s, e > s ? e - 1 : e)] : 1;
                case WdInformation.wdWithInTable: return ch?.Cell != null;
                case WdInformation.wdStartOfRangeRowNumber: return ch?.Cell == null ? -1 : ch.Cell.R.T.Rows.IndexOf(ch.Cell.R) + 1;
                case WdInformation.wdStartOfRangeColumnNumber: return ch?.Cell == null ? -1 : Math.Max(1, ch.Cell.R.Cells.IndexOf(ch.Cell) + 1);
            }
            // Only the four information types above are answered; every other one gives 0 here,
            // where Word returns the real value.
            return 0;
        }
        internal int Statistic(WdStatistic st)
        {
            string t = Text;
            switch (st)
            {
                case WdStatistic.wdStatisticPages: return St.IsMain ? St.Index.Page[Math.Max(s, e - 1)] - St.Index.Page[s] + 1 : 1;
                case WdStatistic.wdStatisticParagraphs: return ParaSpans().Count(p => St.Text(p.s, p.e).Trim('\r', '\a', ' ').Length > 0);
                case WdStatistic.wdStatisticCharacters: return t.Count(c => !char.IsWhiteSpace(c) && c > 7);
                case WdStatistic.wdStatisticWords: return Regex.Matches(t, @"[A-Za-z0-9]+|[^\x00-\x7F\s]").Count;
                // Every statistic not listed, such as lines or characters with spaces, returns the
                // paragraph count here.
                default: return ParaSpans().Count;
            }
        }
        public virtual void Select() { if (!St.IsMain) return; Doc.Activate(); Doc.Sel.SetRange(s, e); Doc.App.RaiseSel(Doc.Sel); }
        public void Collapse(ref object Direction) { if (Opt.Get(Direction, WdCollapseDirection.wdCollapseStart) == WdCollapseDirection.wdCollapseStart) e = s; else s = e; }
        /// <summary>
        /// Unit is ignored: Count always counts characters, where Word deletes by the given unit.
        /// </summary>
        public int Delete(ref object Unit, ref object Count)
        {
            int n0 = C.Count;
            if (s == e) { int k = Opt.Get(Count, 1); if (k > 0) St.Delete(s, Math.Min(C.Count, s + k)); else St.Delete(Math.Max(0, s + k), s); }
            else St.Delete(s, e);
            e = s; return n0 - C.Count;
        }
        public int MoveEnd(ref object Unit, ref object Count)
        {
            // Only the story and paragraph units move by their unit; every other unit, such as
            // words or lines, moves by characters here.
            var u = Opt.Get(Unit, WdUnits.wdCharacter); int k = Opt.Get(Count, 1), old = e;
            if (u == WdUnits.wdStory) e = k > 0 ? C.Count : 0;
            else if (u == WdUnits.wdParagraph) { var ps = St.Index.Paras; for (int i = 0; i < Math.Abs(k); i++) { var p = k > 0 ? ps.FirstOrDefault(x => x.e > e) : ps.LastOrDefault(x => x.e < e); e = p.e; } }
            else End = e + k;
            if (s > e) s = e;
            return e - old;
        }
        public int MoveStart(ref object Unit, ref object Count)
        {
            var u = Opt.Get(Unit, WdUnits.wdCharacter); int k = Opt.Get(Count, 1), old = s;
            // Only the story unit is honoured here; paragraphs, words and the rest move by
            // characters.
            if (u == WdUnits.wdStory) s = k > 0 ? C.Count : 0; else Start = s + k;
            if (e < s) e = s; return s - old;
        }
        // Copy keeps a copy of the characters (with their tables, pictures and fields) for Paste, and the text on the clipboard.
        internal static List<Ch> Clip;
        public void Copy() { Clip = Story.CloneChars(C.Skip(s).Take(e - s), Doc); try { System.Windows.Forms.Clipboard.SetText(Text); } catch { } }
        /// <summary>
        /// Paste takes only what this program's Copy kept and never reads the system clipboard,
        /// unlike Word.
        /// </summary>
        public void Paste() { if (Clip == null) return; var l = Story.CloneChars(Clip, Doc); if (e > s) St.Delete(s, e); Table.InsertChars(St, s, l); e = s + l.Count; }
        public void InsertFile(string FileName, ref object Range, ref object ConfirmConversions, ref object Link, ref object Attachment)
        {
            var tmp = new DocumentClass(Doc.App); WordDocx.Load(tmp, FileName);
            var l = Story.CloneChars(tmp.Main.Chars.Take(tmp.Main.Chars.Count - 1), Doc);
            if (e > s) St.Delete(s, e); Table.InsertChars(St, s, l); e = s + l.Count;
        }
        public Range GoTo(ref object What, ref object Which, ref object Count, ref object Name)
        {
            // Only page and section targets are found, and Which is ignored, so next and previous
            // are not relative to the current position. Every other target goes to the start of
            // the document here.
            var what = Opt.Get(What, WdGoToItem.wdGoToPage); int n = Opt.Get(Count, 1); int pos = 0;
            var main = Doc.Main; var ix = main.Index;
            if (what == WdGoToItem.wdGoToPage) { n = Math.Max(1, Math.Min(n, ix.Pages)); pos = Array.FindIndex(ix.Page, p => p >= n); if (pos < 0) pos = 0; }
            else if (what == WdGoToItem.wdGoToSection) pos = ix.Sections[Math.Max(0, Math.Min(n, ix.Sections.Count) - 1)].s;
            if (St != main) { St = main; main.Track(this); }
            s = e = Math.Min(pos, main.Chars.Count - 1); return this;
        }
        public void InsertBreak(ref object Type)
        {
            var t = Opt.Get(Type, WdBreakType.wdPageBreak);
            if (t == WdBreakType.wdLineBreak) { Replace("\v"); s = e; return; }
            if (e > s) St.Delete(s, e);
            int pos = s;
            if (t == WdBreakType.wdPageBreak) { St.Insert(pos, "\f"); s = e = pos + 1; return; }
            // Every break type other than line and page breaks becomes a section break here,
            // including column and text-wrapping breaks. Even-page and odd-page section breaks
            // simply start a new page.
            if (!St.IsMain || C[pos].Cell != null) throw Opt.Err("此处不能插入分节符。");
            var cur = Doc.SectionAt(pos); var sec = cur.CloneFor(Doc);
            St.Insert(pos, "\f");
            C[pos].Sect = sec; C[pos].P = St.ParaAt(pos + 1)?.P?.Copy() ?? new ParaFmt();
            cur.PageSetup.SectionStart = t == WdBreakType.wdSectionBreakContinuous ? WdSectionStart.wdSectionContinuous : WdSectionStart.wdSectionNewPage;
            St.Changed(); s = e = pos + 1;
        }
        public void InsertAfter(string Text) { int a = s, b = e; St.Insert(b, Text); s = a; e = b + (Text ?? "").Length; }
        public void InsertBefore(string Text) { int a = s, b = e, n = (Text ?? "").Length; St.Insert(a, Text); s = a; e = b + n; }
        public void InsertParagraphAfter() => InsertAfter("\r");
        public void CopyAsPicture() => WordDocx.CopyAsPicture(this);
        internal IEnumerable<Ch> Chars() { for (int i = s; i < e && i < C.Count; i++) yield return C[i]; }
    }

    public class SelectionClass : RangeClass, Selection
    {
        internal RunFmt Pending;
        internal SelectionClass(DocumentClass d) : base(d.Main, 0, 0) { }
        public Range Range => new RangeClass(St, s, e);
        public WdSelectionType Type => s == e ? WdSelectionType.wdSelectionIP : WdSelectionType.wdSelectionNormal;
        public override WordFont Font { get => new WordFont(this, this); set { if (value != null) value.CopyTo(new WordFont(this, this)); } }
        public override void Select() { }
        public new Tables Tables => new TablesClass(this, true);
        public void TypeText(string Text) { var f = Pending; Pending = null; Replace(Text ?? "", f); s = e; Doc.App.RaiseSel(this); }
        public void TypeParagraph() => TypeText("\r");
        public void SplitTable()
        {
            var ch = s < C.Count ? C[s] : null; if (ch?.Cell == null) throw Opt.Err("所选内容不在表格中。");
            var row = ch.Cell.R; var t = row.T; int ri = t.Rows.IndexOf(row);
            int pos = St.Index.Cells[row.Cells.Count > 0 ? row.Cells[0] : row.End].s;
            var ins = new List<Ch> { new Ch('\r', C[pos].F) { P = new ParaFmt() } };
            St.Insert(pos, "\r", null, null); C[pos].Cell = null; C[pos].P = new ParaFmt();
            if (ri > 0)
            {
                var nt = new TableObj { Borders = t.Borders.Copy(), Align = t.Align };
                nt.Rows.AddRange(t.Rows.Skip(ri)); t.Rows.RemoveRange(ri, t.Rows.Count - ri);
                foreach (var r in nt.Rows) r.T = nt;
            }
            St.Changed(); s = e = pos; Doc.App.RaiseSel(this);
        }
    }

    public class WordFont
    {
        readonly RangeClass r; readonly SelectionClass sel; RunFmt own;
        internal WordFont(RangeClass r, SelectionClass sel = null) { this.r = r; this.sel = sel; }
        public WordFont() { own = new RunFmt { Name = null, Size = 0, Color = int.MinValue, Bold = int.MinValue, Italic = int.MinValue, Underline = int.MinValue, Highlight = int.MinValue }; }
        internal RunFmt Own => own;
        IEnumerable<RunFmt> Fmts() { if (own != null) return new[] { own }; var l = r.Chars().Where(c => !c.Mark).Select(c => c.F).ToList(); if (l.Count == 0) l.Add(At()); return l; }
        RunFmt At() { var c = r.C; int i = Math.Min(r.s, c.Count - 1); if (i > 0 && r.s == r.e && c[i - 1].C != '\r') i--; return c.Count > 0 ? c[i].F : new RunFmt(); }
        T Get<T>(Func<RunFmt, T> f, T mixed) { var v = Fmts().Select(f).Distinct().ToList(); return v.Count == 1 ? v[0] : mixed; }
        void Set(Action<RunFmt> f)
        {
            if (own != null) { f(own); return; }
            if (r.s == r.e) { if (sel != null) { sel.Pending = (sel.Pending ?? At()).Copy(); f(sel.Pending); } return; }
            var cache = new Dictionary<RunFmt, RunFmt>();
            foreach (var c in r.Chars()) { if (!cache.TryGetValue(c.F, out var n)) { n = c.F.Copy(); f(n); cache[c.F] = n; } c.F = n; }
            r.St.Changed();
        }
        public string Name { get => Get(x => x.Name, ""); set => Set(x => x.Name = value); }
        public float Size { get => Get(x => x.Size, 9999999f); set => Set(x => x.Size = value); }
        /// <summary>
        /// Bold and Italic are turned on by any nonzero value, including wdToggle, which in Word
        /// flips the current state.
        /// </summary>
        public int Bold { get => Get(x => x.Bold, 9999999); set => Set(x => x.Bold = value != 0 ? -1 : 0); }
        public int Italic { get => Get(x => x.Italic, 9999999); set => Set(x => x.Italic = value != 0 ? -1 : 0); }
        public WdColor Color { get => (WdColor)Get(x => x.Color, 9999999); set => Set(x => x.Color = (int)value); }
        public WdUnderline Underline { get => (WdUnderline)Get(x => x.Underline, 9999999); set => Set(x => x.Underline = (int)value); }
        internal int Highlight { get => Get(x => x.Highlight, 9999999); set => Set(x => x.Highlight = value); }
        internal void CopyTo(WordFont f) { var o = own ?? Fmts().First(); if (o.Name != null) f.Name = o.Name; if (o.Size > 0) f.Size = o.Size; if (o.Bold != int.MinValue) f.Bold = o.Bold; if (o.Italic != int.MinValue) f.Italic = o.Italic; if (o.Color != int.MinValue) f.Color = (WdColor)o.Color; if (o.Underline != int.MinValue) f.Underline = (WdUnderline)o.Underline; }
        internal void Apply(RunFmt x) { var o = own; if (o.Name != null) x.Name = o.Name; if (o.Size > 0) x.Size = o.Size; if (o.Bold != int.MinValue) x.Bold = o.Bold; if (o.Italic != int.MinValue) x.Italic = o.Italic; if (o.Color != int.MinValue) x.Color = o.Color; if (o.Underline != int.MinValue) x.Underline = o.Underline; }
    }

    public class ParagraphFormat
    {
        readonly RangeClass r; internal ParagraphFormat(RangeClass r) { this.r = r; }
        IEnumerable<ParaFmt> Ps() => r.ParaSpans().Select(p => r.C[p.e - 1].C == '\a' ? r.C[p.e - 2].P : r.C[p.e - 1].P).Where(p => p != null);
        void Set(Action<ParaFmt> f) { foreach (var p in Ps()) f(p); r.St.Changed(); }
        public WdParagraphAlignment Alignment { get { var v = Ps().Select(p => p.Align).Distinct().ToList(); return (WdParagraphAlignment)(v.Count == 1 ? v[0] : 9999999); } set => Set(p => p.Align = (int)value); }
        /// <summary>
        /// FirstLineIndent gives the first paragraph's value even when the paragraphs differ; Word
        /// reports wdUndefined for mixed values.
        /// </summary>
        public float FirstLineIndent { get => Ps().Select(p => p.FirstIndent).FirstOrDefault(); set => Set(p => p.FirstIndent = value); }
        public WdOutlineLevel OutlineLevel { get => (WdOutlineLevel)Ps().Select(p => p.Outline).FirstOrDefault(); set => Set(p => p.Outline = (int)value); }
    }

    public class Paragraph
    {
        internal Paragraph(RangeClass r) { Range = r; }
        public Range Range { get; }
        ParagraphFormat F => Range.ParagraphFormat;
        public WdOutlineLevel OutlineLevel { get => F.OutlineLevel; set => F.OutlineLevel = value; }
        public float FirstLineIndent { get => F.FirstLineIndent; set => F.FirstLineIndent = value; }
        public WdParagraphAlignment Alignment { get => F.Alignment; set => F.Alignment = value; }
    }

    public class Coll<T> : IEnumerable
    {
        internal readonly List<T> L; internal Coll(List<T> l) { L = l; }
        public int Count => L.Count;
        public T this[int Index] => Index >= 1 && Index <= L.Count ? L[Index - 1] : throw Opt.Err("集合中所需的成员不存在。");
        public IEnumerator GetEnumerator() => L.GetEnumerator();
        public T First => this[1];
        public T Last => this[Count];
    }
    public class Paragraphs : Coll<Paragraph> { internal Paragraphs(List<Paragraph> l) : base(l) { } }
    public class Sections : Coll<Section> { internal Sections(List<Section> l) : base(l) { } }
    public class Cells : Coll<Cell>
    {
        internal Cells(List<Cell> l) : base(l) { }
        public Shading Shading => new Shading(L);
        public WdCellVerticalAlignment VerticalAlignment { set { foreach (var c in L) c.VerticalAlignment = value; } }
    }
    public class ShapeRange : Coll<Shape> { internal ShapeRange(List<Shape> l) : base(l) { } }
    public class TablesOfContents : Coll<TableOfContents> { internal TablesOfContents(List<TableOfContents> l) : base(l) { } }

    public class Comments : Coll<Comment> { internal Comments(DocumentClass d) : base(d.CommentList.OrderBy(c => c.Scope.Start).ToList()) { } }
    public class Comment
    {
        internal RangeClass ScopeR; internal Story Body;
        internal Comment(DocumentClass d, RangeClass scope, string text, string author, DateTime date)
        { ScopeR = scope; Body = new Story(d, false); Body.Insert(0, text ?? ""); Author = author; Date = date; }
        public Range Scope => ScopeR;
        public Range Range => new RangeClass(Body, 0, Body.Chars.Count);
        public string Author { get; set; }
        public string Initial { get; set; }
        public DateTime Date { get; set; }
        public void Delete() { ScopeR.Doc.CommentList.Remove(this); }
    }

    public class TablesClass : Tables
    {
        readonly RangeClass r; readonly List<TableObj> l;
        internal TablesClass(RangeClass r, bool atStart = false) { this.r = r; l = atStart && r.s < r.C.Count && r.C[r.s].Cell != null ? new List<TableObj> { r.C[r.s].Cell.R.T } : r.TableObjs(); }
        public int Count => l.Count;
        public Table this[int Index] => Index >= 1 && Index <= l.Count ? new Table(r.St, l[Index - 1]) : throw Opt.Err("集合中所需的成员不存在。");
        public IEnumerator GetEnumerator() => l.Select(t => new Table(r.St, t)).ToList().GetEnumerator();
        /// <summary>
        /// DefaultTableBehavior and AutoFitBehavior are ignored. Each new table gets single-line
        /// borders and equal column widths taken from the first section's text width.
        /// </summary>
        public Table Add(Range Range, int NumRows, int NumColumns, ref object DefaultTableBehavior, ref object AutoFitBehavior)
        {
            var rr = (RangeClass)Range; var st = rr.St; var C = st.Chars;
            if (rr.e > rr.s) st.Delete(rr.s, rr.e);
            int pos = rr.s;
            if (pos < C.Count && C[pos].Cell != null) throw Opt.Err("此处不能插入表格。");
            if (pos > 0 && C[pos - 1].C != '\r' && C[pos - 1].C != '\a' && C[pos - 1].Sect == null) { st.Insert(pos, "\r"); pos++; }
            var t = new TableObj(); var f = pos < C.Count ? C[pos].F : new RunFmt(); var pf = st.ParaAt(pos)?.P ?? new ParaFmt();
            var chars = new List<Ch>();
            for (int i = 0; i < NumRows; i++) t.Rows.Add(Table.NewRow(t, NumColumns, chars, f, pf, (st.Doc.SectionList[0].PageSetup.TextWidth) / Math.Max(1, NumColumns)));
            Table.InsertChars(st, pos, chars);
            t.Borders.SetAll(WdLineStyle.wdLineStyleSingle);
            return new Table(st, t);
        }
    }

    public class Table
    {
        internal readonly Story St; internal readonly TableObj T;
        internal Table(Story st, TableObj t) { St = st; T = t; }
        internal (int s, int e) Span => St.Index.Tables.TryGetValue(T, out var sp) ? sp : throw Opt.Err("表格已被删除。");
        public Range Range => new RangeClass(St, Span.s, Span.e);
        public Rows Rows => new Rows(this);
        public Columns Columns => new Columns(this);
        public Borders Borders => T.Borders;
        public bool AllowAutoFit { get => T.AutoFit; set => T.AutoFit = value; }
        public void AutoFitBehavior(WdAutoFitBehavior Behavior) { T.AutoFit = Behavior != WdAutoFitBehavior.wdAutoFitFixed; }
        public Cell Cell(int Row, int Column)
        {
            if (Row < 1 || Row > T.Rows.Count || Column < 1 || Column > T.Rows[Row - 1].Cells.Count) throw Opt.Err("集合中所需的成员不存在。");
            var c = T.Rows[Row - 1].Cells[Column - 1]; if (c.VMerge == 2) throw Opt.Err("无法访问此集合中单独的单元格，因为表格有纵向合并的单元格。");
            return Word.Cell.Of(St, c);
        }
        public void Delete() { var sp = Span; St.Delete(sp.s, sp.e); }
        public void Select() => Range.Select();
        internal static RowObj NewRow(TableObj t, int cols, List<Ch> into, RunFmt f, ParaFmt pf, float w)
        {
            var row = new RowObj { T = t };
            for (int c = 0; c < cols; c++) { var cell = new CellObj { R = row, Width = w }; row.Cells.Add(cell); Marks(cell, into, f, pf); }
            row.End = new CellObj { R = row }; Marks(row.End, into, f, pf);
            return row;
        }
        internal static void Marks(CellObj cell, List<Ch> into, RunFmt f, ParaFmt pf)
        { into.Add(new Ch('\r', f) { Cell = cell, Mark = true, P = pf.Copy() }); into.Add(new Ch('\a', f) { Cell = cell, Mark = true }); }
        internal static void InsertChars(Story st, int pos, List<Ch> chars)
        {
            st.Insert(pos, new string('x', chars.Count));
            for (int i = 0; i < chars.Count; i++) { var c = st.Chars[pos + i] = chars[i]; if (c.Pic != null) c.Pic.St = st; if (c.Fld != null) c.Fld.St = st; }
            st.Changed();
        }
    }

    public class Rows : Coll<Row>
    {
        readonly Table t;
        internal Rows(Table t) : base(t.T.Rows.Select(r => new Row(t, r)).ToList()) { this.t = t; }
        public WdRowAlignment Alignment { get => (WdRowAlignment)t.T.Align; set { t.T.Align = (int)value; t.St.Changed(); } }
        public Row Add(ref object BeforeRow)
        {
            var T = t.T; var before = Opt.Has(BeforeRow) ? ((Row)BeforeRow).R : null;
            var model = before ?? T.Rows[T.Rows.Count - 1]; var ix = t.St.Index;
            int pos = before != null ? ix.Cells[before.Cells.Count > 0 ? before.Cells[0] : before.End].s : ix.Tables[T].e;
            var chars = new List<Ch>(); var f = t.St.Chars[ix.Cells[model.End].s].F;
            var row = Table.NewRow(T, model.Cells.Count, chars, f, new ParaFmt(), 0);
            for (int i = 0; i < row.Cells.Count; i++) { row.Cells[i].Width = model.Cells[i].Width; row.Cells[i].VAlign = model.Cells[i].VAlign; }
            T.Rows.Insert(before != null ? T.Rows.IndexOf(before) : T.Rows.Count, row);
            Table.InsertChars(t.St, pos, chars);
            return new Row(t, row);
        }
        public void Select() => t.Select();
    }
    public class Row
    {
        readonly Table t; internal readonly RowObj R;
        internal Row(Table t, RowObj r) { this.t = t; R = r; }
        public Range Range { get { var ix = t.St.Index; return new RangeClass(t.St, ix.Cells[R.Cells.Count > 0 ? R.Cells[0] : R.End].s, ix.Cells[R.End].e); } }
        public Cells Cells => new Cells(R.Cells.Where(c => c.VMerge != 2).Select(c => Word.Cell.Of(t.St, c)).ToList());
        public int Index => R.T.Rows.IndexOf(R) + 1;
        public Borders Borders => R.Borders;
        public int HeadingFormat { get => R.HeadingFormat; set => R.HeadingFormat = value; }
        public int AllowBreakAcrossPages { get => R.AllowBreak; set => R.AllowBreak = value; }
        public void Delete() { var r = (RangeClass)Range; R.T.Rows.Remove(R); var whole = r.Chars().ToList(); foreach (var c in whole) c.Mark = false; t.St.Delete(r.s, r.e); }
        public void Select() => Range.Select();
    }
    public class Columns : Coll<Column>
    {
        readonly Table t;
        internal Columns(Table t) : base(Enumerable.Range(0, t.T.Rows.Count == 0 ? 0 : t.T.Rows.Max(r => r.Cells.Count)).Select(i => new Column(t, i)).ToList()) { this.t = t; }
        public void AutoFit() { t.T.AutoFit = true; t.St.Changed(); }
        public void Select() => t.Select();
        public Column Add() { foreach (var r in t.T.Rows) { var ix = t.St.Index; var cell = new CellObj { R = r, Width = r.Cells.LastOrDefault()?.Width ?? 50 }; var chars = new List<Ch>(); var f = t.St.Chars[ix.Cells[r.End].s].F; Table.Marks(cell, chars, f, new ParaFmt()); int pos = ix.Cells[r.End].s; r.Cells.Add(cell); Table.InsertChars(t.St, pos, chars); } return new Column(t, Count); }
    }
    public class Column
    {
        readonly Table t; readonly int i;
        internal Column(Table t, int i) { this.t = t; this.i = i; }
        public int Index => i + 1;
        public Cells Cells => new Cells(t.T.Rows.Where(r => r.Cells.Count > i && r.Cells[i].VMerge != 2).Select(r => Cell.Of(t.St, r.Cells[i])).ToList());
        public void Select() { var cs = Cells.L; if (cs.Count == 0) return; var a = (RangeClass)cs[0].Range; var b = (RangeClass)cs[cs.Count - 1].Range; new RangeClass(t.St, a.s, b.e).Select(); }
    }

    public class Cell
    {
        readonly Story st; internal readonly CellObj O;
        Cell(Story st, CellObj o) { this.st = st; O = o; }
        internal static Cell Of(Story st, CellObj o) => o.Api ?? (o.Api = new Cell(st, o));
        public Range Range { get { var sp = st.Index.Cells.TryGetValue(O, out var x) ? x : throw Opt.Err("单元格已被删除。"); return new RangeClass(st, sp.s, sp.e); } }
        public int RowIndex => O.R.T.Rows.IndexOf(O.R) + 1;
        public int ColumnIndex => O.R.Cells.IndexOf(O) + 1;
        public Row Row => new Row(new Table(st, O.R.T), O.R);
        public Shading Shading => new Shading(new List<Cell> { this });
        public WdCellVerticalAlignment VerticalAlignment { get => (WdCellVerticalAlignment)O.VAlign; set { O.VAlign = (int)value; st.Changed(); } }
        public float Width { get => O.Width; set { O.Width = value; st.Changed(); } }
        public void Select() => Range.Select();
        // Merges the rectangle from this cell to the other: a vertical merge keeps the cells (the lower ones
        // continue the top one, as Word's vMerge), a horizontal one removes the right-hand cells.
        public void Merge(Cell MergeTo)
        {
            var T = O.R.T; int r1 = RowIndex, r2 = MergeTo.RowIndex, c1 = ColumnIndex, c2 = MergeTo.ColumnIndex;
            if (r1 > r2) { var x = r1; r1 = r2; r2 = x; } if (c1 > c2) { var x = c1; c1 = c2; c2 = x; }
            var top = T.Rows[r1 - 1].Cells[c1 - 1]; var texts = new List<string>();
            for (int r = r1; r <= r2; r++)
                for (int c = c2; c >= c1; c--)
                {
                    var o = T.Rows[r - 1].Cells[c - 1]; if (o == top) continue;
                    var rg = (RangeClass)Of(st, o).Range; string t = rg.Text; t = t.Substring(0, t.Length - 2);
                    if (t.Trim().Length > 0) texts.Insert(0, t);
                    rg.End = rg.End - 2; rg.Text = "";
                    if (c > c1) { top.Width += o.Width; top.GridSpan += o.GridSpan; T.Rows[r - 1].Cells.Remove(o); var sp = st.Index.Cells[o]; foreach (var ch in st.Chars.Skip(sp.s).Take(sp.e - sp.s)) ch.Mark = false; st.Delete(sp.s, sp.e); }
                    else { o.VMerge = 2; top.VMerge = 1; }
                }
            var tr = (RangeClass)Of(st, top).Range; string own = tr.Text.Substring(0, tr.Text.Length - 2);
            var add = texts.Where(x => x != own).ToList();
            if (add.Count > 0) { var end = new RangeClass(st, tr.e - 2, tr.e - 2); end.Replace((own.Trim().Length > 0 ? "\r" : "") + string.Join("\r", add)); }
            st.Changed();
        }
    }

    public class Shading
    {
        readonly List<Cell> cells; internal Shading(List<Cell> c) { cells = c; }
        public WdColor BackgroundPatternColor { get => cells.Count > 0 ? (WdColor)cells[0].O.Shading : WdColor.wdColorAutomatic; set { foreach (var c in cells) c.O.Shading = (int)value; if (cells.Count > 0) cells[0].Range.Document.Saved = false; } }
    }

    public class Borders : IEnumerable
    {
        internal readonly Dictionary<WdBorderType, Border> Map = new Dictionary<WdBorderType, Border>();
        public Border this[WdBorderType Index] => Map.TryGetValue(Index, out var b) ? b : (Map[Index] = new Border());
        public int Enable { get => Map.Values.Any(b => b.LineStyle != WdLineStyle.wdLineStyleNone) ? 1 : 0; set => SetAll(value != 0 ? WdLineStyle.wdLineStyleSingle : WdLineStyle.wdLineStyleNone); }
        internal void SetAll(WdLineStyle s) { foreach (WdBorderType t in new[] { WdBorderType.wdBorderTop, WdBorderType.wdBorderLeft, WdBorderType.wdBorderBottom, WdBorderType.wdBorderRight, WdBorderType.wdBorderHorizontal, WdBorderType.wdBorderVertical }) this[t].LineStyle = s; }
        internal Borders Copy() { var b = new Borders(); foreach (var kv in Map) b.Map[kv.Key] = new Border { LineStyle = kv.Value.LineStyle, LineWidth = kv.Value.LineWidth, Color = kv.Value.Color }; return b; }
        public IEnumerator GetEnumerator() => Map.Values.ToList().GetEnumerator();
    }
    public class Border
    {
        public WdLineStyle LineStyle { get; set; }
        public WdLineWidth LineWidth { get; set; } = WdLineWidth.wdLineWidth050pt;
        public WdColor Color { get; set; } = WdColor.wdColorAutomatic;
    }

    public class InlineShapesClass : InlineShapes
    {
        readonly RangeClass r; internal InlineShapesClass(RangeClass r) { this.r = r; }
        List<InlineShape> L => r.Chars().Where(c => c.Pic != null).Select(c => c.Pic).ToList();
        public int Count => L.Count;
        public InlineShape this[int Index] => Index >= 1 && Index <= Count ? L[Index - 1] : throw Opt.Err("集合中所需的成员不存在。");
        public IEnumerator GetEnumerator() => L.GetEnumerator();
        /// <summary>
        /// LinkToFile and SaveWithDocument are ignored; the picture's bytes are always embedded
        /// here.
        /// </summary>
        public InlineShape AddPicture(string FileName, ref object LinkToFile, ref object SaveWithDocument, ref object Range)
        {
            // An explicit range or the selection is replaced by the picture; otherwise it goes in at the range's start.
            var at = Opt.Has(Range) ? (RangeClass)Range : r is SelectionClass ? r : new RangeClass(r.St, r.s, r.s);
            var pic = InlineShape.FromFile(at.St, FileName);
            at.Replace("\u0001", (r as SelectionClass)?.Pending);
            var ch = at.C[at.s]; ch.Pic = pic; pic.Ch = ch;
            float max = at.PageSetup.TextWidth; if (pic.Width > max) { pic.Height *= max / pic.Width; pic.Width = max; }
            if (r is SelectionClass sel) { sel.s = sel.e = at.s + 1; }
            at.St.Changed();
            return pic;
        }
    }
    public class InlineShape
    {
        internal Story St; internal Ch Ch; internal byte[] Data; internal string Ext = "png"; float w, h;
        internal static InlineShape FromFile(Story st, string file)
        {
            var p = new InlineShape { St = st, Data = System.IO.File.ReadAllBytes(file), Ext = System.IO.Path.GetExtension(file).TrimStart('.').ToLowerInvariant() };
            p.SizeFromData(); return p;
        }
        internal void SizeFromData()
        {
            try { using (var ms = new System.IO.MemoryStream(Data)) using (var img = System.Drawing.Image.FromStream(ms)) { float dx = img.HorizontalResolution > 1 ? img.HorizontalResolution : 96, dy = img.VerticalResolution > 1 ? img.VerticalResolution : 96; w = img.Width * 72f / dx; h = img.Height * 72f / dy; } }
            catch { w = h = 72; }
        }
        internal void CopySize(InlineShape o) { w = o.w; h = o.h; LockAspectRatio = o.LockAspectRatio; }
        int Pos => St.Chars.IndexOf(Ch);
        public WdInlineShapeType Type => WdInlineShapeType.wdInlineShapePicture;
        public MsoTriState LockAspectRatio { get; set; } = MsoTriState.msoTrue;
        public float Width { get => w; set { if (LockAspectRatio == MsoTriState.msoTrue && w > 0) h *= value / w; w = value; St.Changed(); } }
        public float Height { get => h; set { if (LockAspectRatio == MsoTriState.msoTrue && h > 0) w *= value / h; h = value; St.Changed(); } }
        public Range Range { get { int p = Pos; if (p < 0) throw Opt.Err("图片已被删除。"); return new RangeClass(St, p, p + 1); } }
        public void Delete() { int p = Pos; if (p >= 0) St.Delete(p, p + 1); }
        public void Select() => Range.Select();
    }

    public class ShapesClass : Shapes
    {
        readonly DocumentClass d; readonly Story st;
        internal ShapesClass(DocumentClass d, Story st) { this.d = d; this.st = st; }
        List<Shape> L => d.ShapeList.Where(x => x.Anchor != null && x.Anchor.St == st).ToList();
        public int Count => L.Count;
        public Shape this[int Index] => Index >= 1 && Index <= Count ? L[Index - 1] : throw Opt.Err("集合中所需的成员不存在。");
        public IEnumerator GetEnumerator() => L.GetEnumerator();
        /// <summary>
        /// PresetTextEffect and FontItalic are ignored here.
        /// </summary>
        public Shape AddTextEffect(MsoPresetTextEffect PresetTextEffect, string Text, string FontName, float FontSize, MsoTriState FontBold, MsoTriState FontItalic, float Left, float Top, ref object Anchor)
        {
            var at = Opt.Has(Anchor) ? (RangeClass)((RangeClass)Anchor).Duplicate : new RangeClass(st, 0, 0);
            var sh = new Shape(d, at, MsoShapeType.msoTextEffect) { Text = Text, FontName = FontName, FontSize = FontSize, Bold = FontBold == MsoTriState.msoTrue, Left = Left, Top = Top };
            sh.Width = FontSize * Math.Max(1, Text?.Length ?? 1); sh.Height = FontSize * 1.2f;
            d.ShapeList.Add(sh); d.Saved = false; return sh;
        }
    }
    public class Shape
    {
        readonly DocumentClass d; internal RangeClass Anchor; internal byte[] Data; internal string Ext = "png"; internal string Text, FontName; internal float FontSize; internal bool Bold;
        internal Shape(DocumentClass d, RangeClass anchor, MsoShapeType t) { this.d = d; Anchor = anchor; Type = t; WrapFormat = new WrapFormat(); Fill = new FillFormat(); }
        public MsoShapeType Type { get; }
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public float Rotation { get; set; }
        public MsoTriState LockAspectRatio { get; set; } = MsoTriState.msoTrue;
        public WrapFormat WrapFormat { get; }
        public FillFormat Fill { get; }
        public Range Range => Anchor?.Duplicate;
        public void Delete() { d.ShapeList.Remove(this); d.Saved = false; }
        /// <summary>
        /// Does nothing here; Word selects the shape.
        /// </summary>
        public void Select(ref object Replace) { }
    }
    public class WrapFormat { public WdWrapType Type { get; set; } = WdWrapType.wdWrapSquare; }
    public class FillFormat { public ColorFormat ForeColor { get; } = new ColorFormat(); public MsoTriState Visible { get; set; } = MsoTriState.msoFalse; }
    public class ColorFormat { public int RGB { get; set; } = 16777215; }

    public class Section
    {
        readonly DocumentClass d; internal readonly HeaderFooter[] H = new HeaderFooter[3], F = new HeaderFooter[3];
        internal Section(DocumentClass d) { this.d = d; PageSetup = new PageSetup(d); for (int i = 0; i < 3; i++) { H[i] = new HeaderFooter(d, this, i + 1, true); F[i] = new HeaderFooter(d, this, i + 1, false); } }
        internal Section CloneFor(DocumentClass doc)
        {
            var s = new Section(doc); s.PageSetup.CopyFrom(PageSetup); s.Numbers.CopyFrom(Numbers);
            for (int i = 0; i < 3; i++) { H[i].CopyTo(s.H[i]); F[i].CopyTo(s.F[i]); }
            return s;
        }
        public PageSetup PageSetup { get; }
        internal PageNumbersClass Numbers = new PageNumbersClass();
        public int Index => d.SectionList.IndexOf(this) + 1;
        internal Section Prev { get { int i = d.SectionList.IndexOf(this); return i > 0 ? d.SectionList[i - 1] : null; } }
        public Range Range { get { int i = Index - 1; var sp = d.Main.Index.Sections[Math.Max(0, i)]; return new RangeClass(d.Main, sp.s, sp.e); } }
        public HeadersFooters Headers => new HeadersFooters(H);
        public HeadersFooters Footers => new HeadersFooters(F);
    }
    public class HeadersFooters : IEnumerable
    {
        readonly HeaderFooter[] a; internal HeadersFooters(HeaderFooter[] a) { this.a = a; }
        public HeaderFooter this[WdHeaderFooterIndex Index] => a[(int)Index - 1];
        public int Count => 3;
        public IEnumerator GetEnumerator() => a.GetEnumerator();
    }
    public class HeaderFooter
    {
        readonly DocumentClass d; readonly Section sec; internal readonly bool IsHeader; internal Story Own; bool link;
        internal HeaderFooter(DocumentClass d, Section s, int i, bool h) { this.d = d; sec = s; Index = (WdHeaderFooterIndex)i; IsHeader = h; Own = new Story(d); }
        HeaderFooter PrevHF { get { var p = sec.Prev; return p == null ? null : (IsHeader ? p.H : p.F)[(int)Index - 1]; } }
        internal Story Story => link && PrevHF != null ? PrevHF.Story : Own;
        internal void CopyTo(HeaderFooter o) { o.link = link; o.Own = Clone(Own, d); }
        internal static Story Clone(Story s, DocumentClass d) { var n = new Story(d, false); foreach (var c in s.Chars) n.Chars.Add(new Ch(c.C, c.F) { P = c.P?.Copy(), Pic = c.Pic, Fld = c.Fld }); return n; }
        public WdHeaderFooterIndex Index { get; }
        public bool Exists => Index == WdHeaderFooterIndex.wdHeaderFooterPrimary || Story.Chars.Count > 1 || d.ShapeList.Any(x => x.Anchor?.St == Story);
        public bool LinkToPrevious
        {
            get => link && PrevHF != null;
            set { if (value == link) return; if (!value && PrevHF != null) Own = Clone(PrevHF.Story, d); link = value; d.Saved = false; }
        }
        internal void SetLinked() => link = true;
        public Range Range => new RangeClass(Story, 0, Story.Chars.Count);
        public Shapes Shapes => new ShapesClass(d, Story);
        public PageNumbers PageNumbers => new PageNumbersClass(sec, this);
    }
    public class PageNumbersClass : PageNumbers
    {
        readonly Section sec; readonly HeaderFooter hf; internal WdPageNumberStyle Style; internal bool Restart; internal int StartAt = 1;
        internal PageNumbersClass() { }
        internal PageNumbersClass(Section s, HeaderFooter h) { sec = s; hf = h; }
        PageNumbersClass N => sec?.Numbers ?? this;
        internal void CopyFrom(PageNumbersClass o) { Style = o.Style; Restart = o.Restart; StartAt = o.StartAt; }
        public WdPageNumberStyle NumberStyle { get => N.Style; set => N.Style = value; }
        public bool RestartNumberingAtSection { get => N.Restart; set => N.Restart = value; }
        public int StartingNumber { get => N.StartAt; set => N.StartAt = value; }
        public IEnumerator GetEnumerator() => hf.Story.Chars.Select(c => c.Fld).Where(f => f != null && f.IsPage).Distinct().ToList().GetEnumerator();
        /// <summary>
        /// FirstPage is ignored, and an omitted alignment centres the number, where Word's default
        /// is right alignment. The value is applied as a paragraph alignment.
        /// </summary>
        public object Add(ref object PageNumberAlignment, ref object FirstPage)
        {
            var st = hf.Story; var end = new RangeClass(st, st.Chars.Count - 1, st.Chars.Count - 1);
            if (st.Chars.Count > 1) { end.InsertAfter("\r"); end.s = end.e; }
            var f = Field.Insert(end, "PAGE");
            end.ParagraphFormat.Alignment = (WdParagraphAlignment)Opt.Get(PageNumberAlignment, 1);
            return f;
        }
    }

    public class PageSetup
    {
        readonly DocumentClass d; internal PageSetup(DocumentClass d) { this.d = d; }
        float w = 595.3f, h = 841.9f; WdOrientation o;
        void Ch() => d.Main.Changed();
        public float PageWidth { get => w; set { w = value; Ch(); } }
        public float PageHeight { get => h; set { h = value; Ch(); } }
        public float TopMargin { get; set; } = 72;
        public float BottomMargin { get; set; } = 72;
        public float LeftMargin { get; set; } = 90;
        public float RightMargin { get; set; } = 90;
        public WdSectionStart SectionStart { get; set; } = WdSectionStart.wdSectionNewPage;
        public int DifferentFirstPageHeaderFooter { get; set; }
        public int OddAndEvenPagesHeaderFooter { get; set; }
        public WdOrientation Orientation { get => o; set { if (value != o && (value == WdOrientation.wdOrientLandscape) == (h > w)) { var x = w; w = h; h = x; } o = value; Ch(); } }
        internal void SetOrientationFlag(bool land) => o = land ? WdOrientation.wdOrientLandscape : WdOrientation.wdOrientPortrait;
        internal float TextWidth => Math.Max(36, w - LeftMargin - RightMargin);
        internal void CopyFrom(PageSetup p) { w = p.w; h = p.h; o = p.o; TopMargin = p.TopMargin; BottomMargin = p.BottomMargin; LeftMargin = p.LeftMargin; RightMargin = p.RightMargin; SectionStart = p.SectionStart; DifferentFirstPageHeaderFooter = p.DifferentFirstPageHeaderFooter; OddAndEvenPagesHeaderFooter = p.OddAndEvenPagesHeaderFooter; }
    }

    public class Fields : IEnumerable
    {
        readonly RangeClass r; internal Fields(RangeClass r) { this.r = r; }
        List<Field> L => r.Chars().Select(c => c.Fld).Where(f => f != null).Distinct().ToList();
        public int Count => L.Count;
        public Field this[int Index] => L[Index - 1];
        public IEnumerator GetEnumerator() => L.GetEnumerator();
        public Field Add(Range Range, ref object Type, ref object Text, ref object PreserveFormatting)
        {
            var at = (RangeClass)Range; if (at.e > at.s) at.St.Delete(at.s, at.e);
            return Field.Insert(new RangeClass(at.St, at.s, at.s), Opt.Get(Text, ""));
        }
        public void Update() { foreach (var f in L) f.Update(); }
    }
    // A field's characters are its result; its code is kept beside them and written back to the file.
    public class Field
    {
        internal Story St; internal string CodeText;
        internal static Field Insert(RangeClass at, string code, string result = null)
        {
            var f = new Field { St = at.St, CodeText = code.Trim() };
            int p = at.s; at.St.Insert(p, "\u0001"); at.C[p].Fld = f; at.SetRange(p, p + 1);
            if (result != null) f.SetResult(result); else f.Update();
            return f;
        }
        internal bool IsPage => Regex.IsMatch(CodeText, @"^\s*PAGE\b", RegexOptions.IgnoreCase);
        (int s, int e) Span() { int s = St.Chars.FindIndex(c => c.Fld == this), e = St.Chars.FindLastIndex(c => c.Fld == this) + 1; return (s, e); }
        public Range Result { get { var sp = Span(); return new RangeClass(St, sp.s, sp.e); } }
        /// <summary>
        /// Code is a new detached copy each time it is read, so changing its text does not change
        /// the field, unlike Word.
        /// </summary>
        public Range Code => new RangeClass(new Story(St.Doc, false), 0, 0) { Text = CodeText };
        internal void SetResult(string text)
        {
            var sp = Span(); if (sp.s < 0) return; if (string.IsNullOrEmpty(text)) text = " ";
            var r = new RangeClass(St, sp.s, sp.e); r.Replace(text);
            for (int i = r.s; i < r.e; i++) St.Chars[i].Fld = this;
        }
        public bool Update()
        {
            var d = St.Doc; var m = Regex.Match(CodeText, @"^\s*(\w+)"); string kind = m.Groups[1].Value.ToUpperInvariant();
            int sp = Span().s; if (sp < 0) return false;
            Section sec = null; int page = 1;
            if (St.IsMain) { page = St.Index.Page[sp]; sec = d.SectionAt(sp); }
            else sec = d.SectionList.FirstOrDefault(x => x.H.Concat(x.F).Any(h => h.Story == St)) ?? d.SectionList[0];
            if (!St.IsMain) page = d.Main.Index.Page[((RangeClass)sec.Range).s];
            int secFirst = d.Main.Index.Page[((RangeClass)sec.Range).s];
            int number = page;
            if (sec.Numbers.Restart) number = sec.Numbers.StartAt + page - secFirst;
            else { var prevRestart = d.SectionList.Take(sec.Index).LastOrDefault(x => x.Numbers.Restart); if (prevRestart != null) number = prevRestart.Numbers.StartAt + page - d.Main.Index.Page[((RangeClass)prevRestart.Range).s]; }
            string fmt = Regex.Match(CodeText, @"\\\*\s*(\w+)").Groups[1].Value.ToLowerInvariant();
            if (fmt == "" && kind == "PAGE") fmt = new[] { "arabic", "ROMAN", "roman", "ALPHABETIC", "alphabetic" }[(int)sec.Numbers.Style];
            // Only PAGE, NUMPAGES, SECTIONPAGES and DATE are recalculated. DATE always uses the
            // yyyy/M/d form and ignores a date picture switch. Every other field keeps its result,
            // while Update still returns true.
            switch (kind)
            {
                case "PAGE": SetResult(Number(number, fmt)); return true;
                case "NUMPAGES": SetResult(d.Main.Index.Pages.ToString()); return true;
                case "SECTIONPAGES": SetResult((d.Main.Index.Page[Math.Max(0, ((RangeClass)sec.Range).e - 1)] - secFirst + 1).ToString()); return true;
                case "DATE": SetResult(DateTime.Now.ToString("yyyy/M/d")); return true;
            }
            return true;
        }
        internal static string Number(int n, string fmt)
        {
            if (fmt == "roman" || fmt == "ROMAN") { var sb = new StringBuilder(); int[] v = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 }; string[] s = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" }; for (int i = 0; i < v.Length; i++) while (n >= v[i]) { sb.Append(s[i]); n -= v[i]; } return fmt == "roman" ? sb.ToString().ToLowerInvariant() : sb.ToString(); }
            if (fmt.StartsWith("alpha", StringComparison.OrdinalIgnoreCase)) { string a = new string((char)('A' + (n - 1) % 26), (n - 1) / 26 + 1); return fmt == "alphabetic" ? a.ToLowerInvariant() : a; }
            return n.ToString();
        }
        public void Delete() { var sp = Span(); if (sp.s >= 0) St.Delete(sp.s, sp.e); }
    }

    public class BookmarksClass : Bookmarks
    {
        readonly DocumentClass d; readonly RangeClass r;
        internal BookmarksClass(DocumentClass d, RangeClass r) { this.d = d; this.r = r; }
        List<KeyValuePair<string, RangeClass>> L => d.Marks.Where(kv => r == null || kv.Value.St == r.St && kv.Value.s >= r.s && kv.Value.e <= r.e).ToList();
        public int Count => L.Count;
        public IEnumerator GetEnumerator() => L.Select(kv => kv.Value).ToList().GetEnumerator();
        public object Add(string Name, ref object Range) { var at = Opt.Has(Range) ? (RangeClass)((RangeClass)Range).Duplicate : (RangeClass)r?.Duplicate ?? new RangeClass(d.Main, 0, 0); d.Marks[Name] = at; d.Saved = false; return at; }
        public bool Exists(string Name) => d.Marks.ContainsKey(Name);
    }

    public class ListFormat
    {
        readonly RangeClass r; internal ListFormat(RangeClass r) { this.r = r; }
        public WdListType ListType => (WdListType)(r.ParaSpans().Select(p => r.St.ParaAt(p.s)?.P?.List ?? 0).FirstOrDefault());
        public void RemoveNumbers(ref object NumberType) { foreach (var p in r.ParaSpans()) { var f = r.St.ParaAt(p.s)?.P; if (f != null) f.List = 0; } r.St.Changed(); }
    }

    // Words as Word splits them here: a run of letters or digits with its trailing spaces, or any other single character.
    public class Words : Coll<Range>
    {
        internal Words(RangeClass r) : base(Split(r)) { }
        static List<Range> Split(RangeClass r)
        {
            var l = new List<Range>(); string t = r.Text;
            foreach (Match m in Regex.Matches(t, @"([A-Za-z0-9_]+|[^\sA-Za-z0-9_]|\s)[ \t]*")) l.Add(new RangeClass(r.St, r.s + m.Index, r.s + m.Index + m.Length));
            return l;
        }
    }

    public class TableOfContents
    {
        internal RangeClass R; internal int Upper = 1, Lower = 3;
        internal TableOfContents(RangeClass r) { R = r; }
        public Range Range => R.Duplicate;
        // Rewrites the entries from the document's headings (outline levels Upper..Lower) with their pages.
        public void Update()
        {
            var d = R.Doc; var sb = new StringBuilder(); var ix = d.Main.Index;
            foreach (var p in ix.Paras)
            {
                if (p.s >= R.s && p.s < R.e) continue;
                var pf = d.Main.Chars[p.e - 1].P; var lvl = pf?.Outline ?? 10;
                if (lvl < Upper || lvl > Lower || d.Main.Chars[p.s].Cell != null) continue;
                string text = d.Main.Text(p.s, p.e).Trim('\r', '\a', '\f', ' ');
                if (text.Length > 0) sb.Append(new string(' ', (lvl - 1) * 2) + text + "\t" + ix.Page[p.s] + "\r");
            }
            if (sb.Length == 0) sb.Append("未找到目录项。\r");
            R.Replace(sb.ToString());
        }
        public void UpdatePageNumbers() => Update();
        public void Delete() { R.St.Delete(R.s, R.e); R.Doc.Tocs.Remove(this); }
    }

    public class WindowClass : Window
    {
        readonly DocumentClass d; internal WindowClass(DocumentClass d) { this.d = d; }
        public int Hwnd { get; set; }
        public int HorizontalPercentScrolled { get; set; }
        public int VerticalPercentScrolled { get; set; }
        // Screen position of a range by the layout rule: pages stacked from the top, 96 pixels an inch.
        public void GetPoint(out int ScreenPixelsLeft, out int ScreenPixelsTop, out int ScreenPixelsWidth, out int ScreenPixelsHeight, object obj)
        {
            var r = obj as RangeClass ?? (obj as Cell)?.Range as RangeClass ?? throw Opt.Err("无效的对象。");
            var ix = d.Main.Index; int pos = Math.Min(r.s, d.Main.Chars.Count - 1); int page = r.St.IsMain ? ix.Page[pos] : 1;
            var ps = d.SectionAt(pos).PageSetup; var paraStart = ix.Paras.LastOrDefault(p => p.s <= pos).s;
            int lineIn = Enumerable.Range(paraStart, pos - paraStart).Count() ; double cols = ps.TextWidth / 10.5;
            ScreenPixelsLeft = (int)((ps.LeftMargin + (lineIn % Math.Max(1, (int)cols)) * 10.5) * 96 / 72);
            int before = ix.Paras.Count(p => p.e <= pos && ix.Page[p.s] == page);
            ScreenPixelsTop = (int)(((page - 1) * ps.PageHeight + ps.TopMargin + before * 18) * 96 / 72) - VerticalPercentScrolled;
            ScreenPixelsWidth = (int)(Math.Max(1, Math.Min(r.e - r.s, cols)) * 10.5 * 96 / 72); ScreenPixelsHeight = 24;
        }
        /// <summary>
        /// Does nothing here; Word scrolls the object into view.
        /// </summary>
        public void ScrollIntoView(object obj, ref object Start) { }
    }

    public class Dialogs { public Dialog this[WdWordDialog Index] => new Dialog(Index); }
    public class Dialog
    {
        readonly WdWordDialog n; internal Dialog(WdWordDialog n) { this.n = n; }
        // Word's built-in dialogs are not here: Show reports that and answers Cancel (0).
        public int Show(ref object TimeOut) { System.Windows.Forms.MessageBox.Show("Word 内置对话框 " + (int)n + " 在此不可用。", "Word"); return 0; }
    }
}
