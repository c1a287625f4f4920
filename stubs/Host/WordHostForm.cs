// Stand-in host: Word's part. Opens a .docx (or a new document) in the Word stand-in, loads the Word
// add-in as Word does (AddInLoader), shows the active document's main text in a read-only RichTextBox
// (run formatting, paragraph alignment, tables as grid text, pictures as placeholders), keeps Word's
// Selection in step with the box's selection (Range.Select, which raises WindowSelectionChange), passes
// typed keys to Selection.TypeText, refreshes after each ribbon action, and saves.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Word = Microsoft.Office.Interop.Word;

public class WordHostForm : Form
{
    readonly Word.Application app;
    readonly RichTextBox box = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, HideSelection = false, BackColor = Color.White, DetectUrls = false, Font = new Font(FontFamily.GenericSansSerif, 10.5f) };
    readonly Label info = new Label { Dock = DockStyle.Top, Height = 22, ForeColor = Color.DimGray, TextAlign = ContentAlignment.MiddleLeft };
    readonly ToolStripStatusLabel status = new ToolStripStatusLabel { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
    readonly ToolStripComboBox docList = new ToolStripComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    readonly Timer watch = new Timer { Interval = 700 };
    List<int> map = new List<int>();   // box character -> story position
    int[] back = new int[0];            // story position -> box character
    bool rendering; string shown; Word.Document shownDoc;

    public WordHostForm(string path)
    {
        Text = "Word"; Size = new Size(1100, 760); StartPosition = FormStartPosition.CenterScreen;
        app = new Word.Application();
        if (path != null) app.Documents.Open(path); else app.Documents.Add();
        var tools = new ToolStrip { Dock = DockStyle.Top };
        tools.Items.Add(new ToolStripButton("保存", null, (s, e) => Save(false)));
        tools.Items.Add(new ToolStripButton("另存为", null, (s, e) => Save(true)));
        tools.Items.Add(new ToolStripButton("刷新", null, (s, e) => Render()));
        tools.Items.Add(new ToolStripLabel("文档："));
        tools.Items.Add(docList);
        docList.SelectedIndexChanged += (s, e) => { if (!rendering && docList.SelectedIndex >= 0) { DocAt(docList.SelectedIndex + 1)?.Activate(); Render(); } };
        RibbonBar bar;
        try { var (ribbon, xml) = AddInLoader.LoadWordAddIn(app); bar = new RibbonBar(ribbon, xml); if (ribbon == null) status.Text = "Word 插件未载入（不在本次构建中）。"; }
        catch (Exception ex) { bar = new RibbonBar(null, null); status.Text = "插件载入失败：" + (ex.InnerException ?? ex).Message; }
        bar.ActionDone += (s, e) => Render();
        bar.Status += m => status.Text = m;
        var strip = new StatusStrip(); strip.Items.Add(status);
        Controls.Add(box); Controls.Add(info); Controls.Add(tools); Controls.Add(bar); Controls.Add(strip);
        box.SelectionChanged += (s, e) => SyncSelection();
        box.KeyPress += OnKeyPress; box.KeyDown += OnKeyDown;
        Activated += (s, e) => { if (!rendering) Render(); };
        watch.Tick += (s, e) => { var d = Doc; if (d != shownDoc || d != null && d.Content.Text != shown) Render(); };
        watch.Start();
        FormClosed += (s, e) => { watch.Stop(); object no = false, m = Type.Missing; try { app.Quit(ref no, ref m, ref m); } catch { } };
        Render();
    }

    Word.Document Doc => app.Documents.Count > 0 ? app.ActiveDocument : null;
    Word.Document DocAt(int i) { int k = 0; foreach (Word.Document d in app.Documents) if (++k == i) return d; return null; }

    // ------------------------------------------------------------ showing the document
    public void Render()
    {
        if (rendering) return;
        rendering = true;
        try { RenderDoc(); }
        catch (Exception ex) { status.Text = "显示失败：" + ex.Message; }
        finally { rendering = false; }
    }

    void RenderDoc()
    {
        var doc = Doc; shownDoc = doc;
        docList.Items.Clear();
        foreach (Word.Document d in app.Documents) docList.Items.Add(d.Name);
        if (doc == null) { box.Clear(); map.Clear(); back = new int[0]; info.Text = "没有打开的文档"; Text = "Word"; shown = null; return; }
        docList.SelectedIndex = docList.Items.IndexOf(doc.Name);
        string t = doc.Content.Text; shown = t;
        Text = doc.Name + " - Word";
        var sb = new StringBuilder(); map = new List<int>();
        var runs = new List<(int at, int len, int pos, Color? back)>();   // formatting: text from story position
        var paras = new List<(int at, int pos)>();
        var tables = new Dictionary<int, Word.Table>();
        foreach (Word.Table tb in doc.Tables) tables[tb.Range.Start] = tb;
        var pics = new Dictionary<int, Word.InlineShape>();
        foreach (Word.InlineShape p in doc.InlineShapes) pics[p.Range.Start] = p;
        void Add(string s, int pos, Color? bg = null, bool fmt = true) { if (fmt) runs.Add((sb.Length, s.Length, pos, bg)); sb.Append(s); for (int k = 0; k < s.Length; k++) map.Add(pos); }
        int i = 0; paras.Add((0, 0));
        while (i < t.Length)
        {
            if (tables.TryGetValue(i, out var table)) { i = Grid(table, t, Add, sb); paras.Add((sb.Length, i)); continue; }
            char c = t[i];
            // Only inline pictures get a text placeholder and floating shapes are not drawn at
            // all, only counted in the info line, whereas Word draws both.
            if (pics.TryGetValue(i, out var pic)) Add($"[图片 {pic.Width:0}×{pic.Height:0}pt]", i, Color.LightSteelBlue);
            else if (c == '\r' || c == '\v') { Add("\n", i, null, false); if (c == '\r') paras.Add((sb.Length, i + 1)); }
            else if (c == '\f') { bool sect = IsSectionBreak(doc, i); Add(sect ? "\n════════ 分节符 ════════\n" : "\n──────── 分页符 ────────\n", i, null, false); paras.Add((sb.Length, i + 1)); }
            else if (c == '\a') { }
            else Add(c.ToString(), i);
            i++;
        }
        back = new int[t.Length + 1];
        for (int k = 0; k < back.Length; k++) back[k] = -1;
        for (int k = map.Count - 1; k >= 0; k--) back[map[k]] = k;
        for (int k = back.Length - 1; k >= 0; k--) if (back[k] < 0) back[k] = k + 1 < back.Length ? back[k + 1] : map.Count;
        box.SuspendLayout();
        box.Clear(); box.Text = sb.ToString();
        foreach (var r in runs) Format(doc, r.at, r.len, r.pos, r.back);
        foreach (var p in paras) { if (p.pos >= t.Length || p.at >= sb.Length) continue; try { box.Select(p.at, 0); box.SelectionAlignment = Align(doc.Range(p.pos, p.pos).ParagraphFormat.Alignment); } catch { } }
        box.ResumeLayout();
        ShowSelection();
        var sec = doc.Sections[1];
        // Only the first section's primary header and footer are shown, whereas Word shows each
        // section's own.
        string hdr = sec.Headers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary].Range.Text.Trim('\r', ' '), ftr = sec.Footers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary].Range.Text.Trim('\r', ' ');
        info.Text = $"页眉：{hdr}    页脚：{ftr}    共 {doc.ComputeStatistics(Word.WdStatistic.wdStatisticPages)} 页    节 {doc.Sections.Count}    表格 {doc.Tables.Count}    图片 {doc.InlineShapes.Count}+{doc.Shapes.Count}    批注 {doc.Comments.Count}" + (doc.Saved ? "" : "    （未保存）");
    }

    static bool IsSectionBreak(Word.Document doc, int i) { int k = 0; foreach (Word.Section s in doc.Sections) { if (++k < doc.Sections.Count && s.Range.End == i + 1) return true; } return false; }

    // A table as grid text: "│ cell │ cell │" lines; the padding of a cell stands for the end of its text.
    int Grid(Word.Table table, string t, Action<string, int, Color?, bool> add, StringBuilder sb)
    {
        var rows = new List<List<(int s, int e)>>(); var widths = new List<int>();
        foreach (Word.Row row in table.Rows)
        {
            var cells = new List<(int s, int e)>();
            foreach (Word.Cell c in row.Cells) { var r = c.Range; cells.Add((r.Start, r.End - 2)); }
            for (int k = 0; k < cells.Count; k++) { int w = Math.Min(40, Width(t.Substring(cells[k].s, cells[k].e - cells[k].s))); if (widths.Count <= k) widths.Add(3); widths[k] = Math.Max(widths[k], w); }
            rows.Add(cells);
        }
        int start = table.Range.Start, end = table.Range.End;
        string Line(char l, char m, char r) => l + string.Join(m.ToString(), widths.Select(w => new string('─', w + 2))) + r + "\n";
        add(Line('┌', '┬', '┐'), start, Color.Gray, true);
        for (int ri = 0; ri < rows.Count; ri++)
        {
            var cells = rows[ri];
            for (int k = 0; k < cells.Count; k++)
            {
                add("│ ", cells[k].s, Color.Gray, true);
                int used = 0;
                for (int p = cells[k].s; p < cells[k].e; p++)
                {
                    char c = t[p];
                    if (c == '\r') { add("¶", p, null, true); used++; }
                    else if (c == '\u0001') { add("[图]", p, Color.LightSteelBlue, true); used += 4; }
                    else { add(c.ToString(), p, null, true); used += c < 128 ? 1 : 2; }
                }
                add(new string(' ', Math.Max(0, (k < widths.Count ? widths[k] : 3) - used) + 1), cells[k].e, null, false);
            }
            int rowEnd = ri + 1 < rows.Count ? rows[ri + 1][0].s - 2 : end - 2;
            add("│\n", Math.Max(start, rowEnd), Color.Gray, true);
        }
        add(Line('└', '┴', '┘'), end, Color.Gray, true);
        return end;
    }
    static int Width(string s) => s.Sum(c => c == '\u0001' ? 4 : c < 128 ? 1 : 2);

    void Format(Word.Document doc, int at, int len, int pos, Color? bg)
    {
        try
        {
            var f = doc.Range(pos, pos + 1).Font; box.Select(at, len);
            // Only bold, italic and underline carry over; every underline style becomes a single
            // line, and strike-through, superscript and similar effects are not shown, unlike
            // Word.
            var style = (f.Bold != 0 ? FontStyle.Bold : 0) | (f.Italic != 0 ? FontStyle.Italic : 0) | (f.Underline != Word.WdUnderline.wdUnderlineNone ? FontStyle.Underline : 0);
            float size = f.Size > 0 && f.Size < 400 ? f.Size : 10.5f;
            box.SelectionFont = new Font(string.IsNullOrEmpty(f.Name) ? FontFamily.GenericSansSerif.Name : f.Name, size, style);
            box.SelectionColor = bg == Color.Gray ? Color.Gray : WordColor((int)f.Color, Color.Black);
            var hl = doc.Range(pos, pos + 1).HighlightColorIndex;
            var back = bg ?? Highlight((int)hl);
            if (back != null && bg != Color.Gray) box.SelectionBackColor = back.Value;
        }
        catch (Exception ex) { Console.Error.WriteLine("format: " + ex); }
    }
    static Color WordColor(int bgr, Color auto) => bgr < 0 || bgr > 0xFFFFFF ? auto : Color.FromArgb(bgr & 255, bgr >> 8 & 255, bgr >> 16 & 255);
    static Color? Highlight(int i)
    {
        // Highlight indices 8 to 14 all show as light yellow here, whereas Word shows each in its
        // own colour.
        switch (i) { case 1: return Color.Black; case 2: return Color.Blue; case 3: return Color.Cyan; case 4: return Color.Lime; case 5: return Color.Magenta; case 6: return Color.Red; case 7: return Color.Yellow; case 16: return Color.LightGray; case 15: return Color.DarkGray; default: return i > 0 && i < 17 ? Color.LightYellow : (Color?)null; }
    }
    /// <summary>
    /// Justified and distributed paragraphs show left-aligned here, whereas Word spreads them to
    /// both margins.
    /// </summary>
    static HorizontalAlignment Align(Word.WdParagraphAlignment a) => a == Word.WdParagraphAlignment.wdAlignParagraphCenter ? HorizontalAlignment.Center : a == Word.WdParagraphAlignment.wdAlignParagraphRight ? HorizontalAlignment.Right : HorizontalAlignment.Left;

    // ------------------------------------------------------------ selection
    void ShowSelection()
    {
        var doc = Doc; if (doc == null || back.Length == 0) return;
        var sel = app.Selection; int s = Math.Min(sel.Start, back.Length - 1), e = Math.Min(sel.End, back.Length - 1);
        bool was = rendering; rendering = true;
        try { int a = back[s], b = e > s ? back[e] : a; box.Select(a, Math.Max(0, b - a)); box.ScrollToCaret(); }
        finally { rendering = was; }
    }

    int StoryAt(int boxIndex) => map.Count == 0 ? 0 : boxIndex < map.Count ? map[boxIndex] : map[map.Count - 1];

    void SyncSelection()
    {
        var doc = Doc; if (rendering || doc == null || map.Count == 0) return;
        int a = box.SelectionStart, n = box.SelectionLength;
        int s = StoryAt(a), e = n == 0 ? s : StoryAt(a + n - 1) + 1;
        var sel = app.Selection; if (sel.Start == s && sel.End == Math.Max(s, e)) return;
        try { doc.Range(s, Math.Max(s, e)).Select(); status.Text = $"选区 {s}–{Math.Max(s, e)}"; }
        catch (Exception ex) { status.Text = ex.Message; }
    }

    // ------------------------------------------------------------ typing and saving
    void OnKeyPress(object sender, KeyPressEventArgs e)
    {
        if (Doc == null || e.KeyChar == '\b') return;
        // Tab and other control characters are not passed on, so Tab types nothing here, whereas
        // Word inserts a tab.
        if (e.KeyChar == '\r' || e.KeyChar >= ' ') { e.Handled = true; try { if (e.KeyChar == '\r') app.Selection.TypeParagraph(); else app.Selection.TypeText(e.KeyChar.ToString()); } catch (Exception ex) { status.Text = ex.Message; } Render(); }
    }
    void OnKeyDown(object sender, KeyEventArgs e)
    {
        var doc = Doc; if (doc == null || (e.KeyCode != Keys.Back && e.KeyCode != Keys.Delete)) return;
        e.Handled = true; var sel = app.Selection; int s = sel.Start, en = sel.End;
        if (s == en) { if (e.KeyCode == Keys.Back) s = Math.Max(0, s - 1); else en = en + 1; }
        try { var r = doc.Range(s, en); r.Delete(); r.Select(); } catch (Exception ex) { status.Text = ex.Message; }
        Render();
    }

    void Save(bool saveAs)
    {
        var doc = Doc; if (doc == null) return;
        try
        {
            if (saveAs || string.IsNullOrEmpty(doc.Path))
            {
                // Only .docx and PDF are offered, whereas Word's Save As lists many more formats.
                using (var dlg = new SaveFileDialog { Filter = "Word 文档|*.docx|PDF|*.pdf", FileName = System.IO.Path.ChangeExtension(doc.Name, ".docx") })
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    object file = dlg.FileName, fmt = dlg.FileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? Word.WdSaveFormat.wdFormatPDF : Word.WdSaveFormat.wdFormatXMLDocument;
                    doc.SaveAs2(ref file, ref fmt);
                }
            }
            else doc.Save();
            status.Text = "已保存：" + doc.FullName;
        }
        catch (Exception ex) { status.Text = "保存失败：" + ex.Message; }
        Render();
    }
}
