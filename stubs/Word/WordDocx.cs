// Stand-in for the Word interop assembly (Microsoft.Office.Interop.Word): reading and writing the
// in-memory document as .docx with DocumentFormat.OpenXml (text, run and paragraph formatting, tables,
// pictures, fields, bookmarks, comments, sections with headers and footers). A file saved from an opened
// .docx keeps that file's styles, numbering and settings. PDF output writes the text with PdfPig
// (standard Helvetica: characters it lacks become '?'); opening a PDF reads its text, a page break per page.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    /// <summary>
    /// Loading clears the main story and rebuilds it as one flat list of characters. Block, Para,
    /// Table and Inline walk the body recursively through a Builder, which tags each character with
    /// its run format, table cell and field, and records section properties, comment ranges and
    /// bookmark positions in a shared Ctx. Section settings, headers, footers, comments and
    /// bookmarks are applied only after the whole body is read, because they point at character
    /// positions that exist only then. In a table, each cell and each row end closes with a
    /// paragraph mark followed by '\a'. Save reopens the bytes kept in Source by a .docx load or an
    /// earlier save, when there are any. It then rewrites the body, headers, footers, images and
    /// comments from the model through Writer, and leaves the package's other parts in place.
    /// </summary>
    internal static class WordDocx
    {
        static readonly Dictionary<string, int> HlNames = new Dictionary<string, int> { { "yellow", 7 }, { "green", 4 }, { "cyan", 3 }, { "magenta", 5 }, { "blue", 2 }, { "red", 6 }, { "darkBlue", 9 }, { "darkCyan", 10 }, { "darkGreen", 11 }, { "darkMagenta", 12 }, { "darkRed", 13 }, { "darkYellow", 14 }, { "darkGray", 15 }, { "lightGray", 16 }, { "black", 1 } };

        // ------------------------------------------------------------ load
        public static void Load(DocumentClass doc, string path)
        {
            if (!File.Exists(path)) throw Opt.Err("找不到文件：" + path);
            string ext = Path.GetExtension(path).ToLowerInvariant();
            doc.Main.Chars.Clear();
            if (ext == ".pdf") { LoadPdf(doc, path); return; }
            if (ext == ".txt") { var b = new Builder(doc.Main); b.Text(File.ReadAllText(path).Replace("\r\n", "\r").Replace('\n', '\r'), new RunFmt()); b.EndPara(new ParaFmt()); return; }
            byte[] bytes = File.ReadAllBytes(path);
            WordprocessingDocument pkg;
            // Only Open XML packages open here, besides the .txt and .pdf cases above. A .doc,
            // .rtf or any other file that is not a .docx package throws, while Word opens its
            // binary and RTF formats.
            try { pkg = WordprocessingDocument.Open(new MemoryStream(bytes), false); }
            catch (Exception ex) { throw Opt.Err("无法打开文件（仅支持 .docx）：" + ex.Message); }
            using (pkg)
            {
                doc.Source = bytes;
                var main = pkg.MainDocumentPart; var body = main.Document.Body;
                var ctx = new Ctx { Doc = doc, Part = main, Styles = main.StyleDefinitionsPart?.Styles };
                var b = new Builder(doc.Main) { Ctx = ctx };
                var secs = new List<(W.SectionProperties p, Section s)>();
                foreach (var el in body.Elements()) Block(b, el, secs);
                var last = body.Elements<W.SectionProperties>().LastOrDefault();
                secs.Add((last, doc.LastSection));
                if (doc.Main.Chars.Count == 0 || doc.Main.Chars.Last().C != '\r' || doc.Main.Chars.Last().Cell != null) b.EndPara(new ParaFmt());
                doc.Main.Changed();
                for (int i = 0; i < secs.Count; i++) Sect(ctx, secs[i].p, secs[i].s, i);
                var cp = main.WordprocessingCommentsPart?.Comments;
                if (cp != null)
                    foreach (var c in cp.Elements<W.Comment>())
                    {
                        string id = c.Id?.Value ?? ""; var cb = new Story(doc, false); var bb = new Builder(cb) { Ctx = ctx };
                        foreach (var el in c.Elements()) Block(bb, el, null);
                        if (cb.Chars.Count > 0 && cb.Chars.Last().C == '\r') cb.Chars.RemoveAt(cb.Chars.Count - 1);
                        ctx.CStart.TryGetValue(id, out int s0); int e0 = ctx.CEnd.TryGetValue(id, out int e1) ? e1 : s0;
                        var cm = new Comment(doc, new RangeClass(doc.Main, s0, e0), "", c.Author?.Value, c.Date?.Value ?? DateTime.Now) { Initial = c.Initials?.Value };
                        cm.Body = cb; doc.CommentList.Add(cm);
                    }
                foreach (var kv in ctx.BStart) if (ctx.BEnd.TryGetValue(kv.Key, out var e)) doc.Marks[kv.Value.name] = new RangeClass(doc.Main, kv.Value.pos, e);
                var props = pkg.PackageProperties; if (props.Creator != null) doc.Props["Author"] = props.Creator; if (props.Title != null) doc.Props["Title"] = props.Title;
                // Any enforced document protection is reported as read-only, whatever kind of
                // editing it allows. Word reports the protection type the file sets, such as
                // comments, forms or tracked changes.
                if (main.DocumentSettingsPart?.Settings?.GetFirstChild<W.DocumentProtection>() is W.DocumentProtection dp && dp.Enforcement?.Value == true) doc.Protection = WdProtectionType.wdAllowOnlyReading;
            }
        }

        sealed class Ctx
        {
            public DocumentClass Doc; public OpenXmlPart Part; public W.Styles Styles;
            public Dictionary<string, int> CStart = new Dictionary<string, int>(), CEnd = new Dictionary<string, int>();
            public Dictionary<string, (string name, int pos)> BStart = new Dictionary<string, (string, int)>(); public Dictionary<string, int> BEnd = new Dictionary<string, int>();
        }
        sealed class Builder
        {
            public Story St; public Ctx Ctx; public CellObj Cell; public Field Fld; public string Instr; public int FldState;
            public Builder(Story s) { St = s; }
            public int Pos => St.Chars.Count;
            public void Text(string t, RunFmt f) { foreach (char c in t) St.Chars.Add(new Ch(c, f) { Cell = Cell, Fld = FldState == 2 ? Fld : null }); }
            public void EndPara(ParaFmt p, bool mark = false, Section sect = null)
            {
                if (sect != null) { St.Chars.Add(new Ch('\f', new RunFmt()) { P = p, Sect = sect }); return; }
                St.Chars.Add(new Ch('\r', new RunFmt()) { P = p, Cell = Cell, Mark = mark });
                if (mark) St.Chars.Add(new Ch('\a', new RunFmt()) { Cell = Cell, Mark = true });
            }
        }

        static void Block(Builder b, OpenXmlElement el, List<(W.SectionProperties, Section)> secs)
        {
            if (el is W.Paragraph p) Para(b, p, secs, false);
            else if (el is W.Table t) Table(b, t);
            else if (el is W.SdtBlock sdt)
            {
                int s = b.Pos; foreach (var c in sdt.SdtContentBlock?.Elements() ?? Enumerable.Empty<OpenXmlElement>()) Block(b, c, secs);
                var gal = sdt.SdtProperties?.Descendants<W.DocPartGallery>().FirstOrDefault()?.Val?.Value;
                if (gal != null && gal.Contains("Table of Contents") && b.St.IsMain) b.Ctx.Doc.Tocs.Add(new TableOfContents(new RangeClass(b.St, s, b.Pos)));
            }
            else if (el is W.BookmarkStart || el is W.BookmarkEnd || el is W.CommentRangeStart || el is W.CommentRangeEnd) Inline(b, el, new RunFmt());
        }

        static void Para(Builder b, W.Paragraph p, List<(W.SectionProperties, Section)> secs, bool lastInCell)
        {
            var pf = new ParaFmt(); var pp = p.ParagraphProperties; var d = b.Ctx.Doc;
            string styleId = pp?.ParagraphStyleId?.Val?.Value; pf.Style = styleId;
            var style = styleId == null ? null : b.Ctx.Styles?.Elements<W.Style>().FirstOrDefault(s => s.StyleId?.Value == styleId);
            var lvl = pp?.OutlineLevel?.Val?.Value ?? style?.StyleParagraphProperties?.OutlineLevel?.Val?.Value;
            string sname = style?.StyleName?.Val?.Value ?? "";
            if (lvl != null) pf.Outline = lvl.Value + 1;
            else if (System.Text.RegularExpressions.Regex.Match(sname, @"^(heading|标题)\s*(\d)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase) is var m && m.Success) pf.Outline = int.Parse(m.Groups[2].Value);
            var jc = pp?.Justification?.Val?.Value ?? style?.StyleParagraphProperties?.Justification?.Val?.Value;
            if (jc != null) pf.Align = jc == W.JustificationValues.Center ? 1 : jc == W.JustificationValues.Right ? 2 : jc == W.JustificationValues.Both ? 3 : 0;
            var fi = pp?.Indentation?.FirstLine?.Value; if (fi != null && float.TryParse(fi, out float fv)) pf.FirstIndent = fv / 20;
            if (pp?.NumberingProperties != null || style?.StyleParagraphProperties?.NumberingProperties != null) pf.List = 3;
            var bb = pp?.ParagraphBorders?.BottomBorder; if (bb?.Val != null && bb.Val.Value != W.BorderValues.None && bb.Val.Value != W.BorderValues.Nil) { pf.Borders = new Borders(); pf.Borders[WdBorderType.wdBorderBottom].LineStyle = WdLineStyle.wdLineStyleSingle; }
            var baseF = RunF(style?.StyleRunProperties, new RunFmt(), b.Ctx.Doc);
            foreach (var el in p.Elements()) Inline(b, el, baseF);
            var sp = pp?.SectionProperties;
            if (sp != null && secs != null && b.Cell == null) { var sec = new Section(d); secs.Add((sp, sec)); b.EndPara(pf, false, sec); }
            else b.EndPara(pf, lastInCell);
        }

        static RunFmt RunF(OpenXmlElement rp, RunFmt f, DocumentClass d)
        {
            if (rp == null) return f; f = f.Copy();
            var fonts = rp.GetFirstChild<W.RunFonts>(); var name = fonts?.EastAsia?.Value ?? fonts?.Ascii?.Value; if (name != null) f.Name = name;
            var sz = rp.GetFirstChild<W.FontSize>()?.Val?.Value; if (sz != null && float.TryParse(sz, out float s)) f.Size = s / 2;
            var bo = rp.GetFirstChild<W.Bold>(); if (bo != null) f.Bold = bo.Val == null || bo.Val.Value ? -1 : 0;
            var it = rp.GetFirstChild<W.Italic>(); if (it != null) f.Italic = it.Val == null || it.Val.Value ? -1 : 0;
            var u = rp.GetFirstChild<W.Underline>(); if (u?.Val != null) f.Underline = u.Val.Value == W.UnderlineValues.None ? 0 : 1;
            var c = rp.GetFirstChild<W.Color>()?.Val?.Value; if (c != null && c.Length == 6 && int.TryParse(c, System.Globalization.NumberStyles.HexNumber, null, out int rgb)) f.Color = (rgb >> 16 & 255) | (rgb & 0xFF00) | (rgb & 255) << 16;
            var h = rp.GetFirstChild<W.Highlight>()?.Val; if (h != null) { string hn = h.InnerText; f.Highlight = HlNames.TryGetValue(hn, out int hi) ? hi : 0; }
            return f;
        }

        static void Inline(Builder b, OpenXmlElement el, RunFmt baseF)
        {
            var ctx = b.Ctx;
            switch (el)
            {
                case W.Run r:
                    var f = RunF(r.RunProperties, baseF, ctx.Doc);
                    foreach (var c in r.Elements())
                    {
                        if (c is W.FieldChar fc)
                        {
                            var t = fc.FieldCharType?.Value;
                            if (t == W.FieldCharValues.Begin) { b.FldState = 1; b.Instr = ""; }
                            else if (t == W.FieldCharValues.Separate) { b.Fld = new Field { St = b.St, CodeText = b.Instr.Trim() }; b.FldState = 2; }
                            else if (t == W.FieldCharValues.End) { b.FldState = 0; b.Fld = null; }
                        }
                        else if (c is W.FieldCode code) { if (b.FldState == 1) b.Instr += code.Text; }
                        else if (b.FldState == 1) { }
                        else if (c is W.Text tx) b.Text(tx.Text, f);
                        else if (c is W.TabChar) b.Text("\t", f);
                        else if (c is W.Break br) b.Text(br.Type?.Value == W.BreakValues.Page ? "\f" : "\v", f);
                        else if (c is W.CarriageReturn) b.Text("\v", f);
                        else if (c is W.Drawing dr) Picture(b, dr, f);
                    }
                    break;
                case W.SimpleField sf:
                    { var fld = new Field { St = b.St, CodeText = sf.Instruction?.Value?.Trim() ?? "" }; var old = b.Fld; int st0 = b.FldState; b.Fld = fld; b.FldState = 2; int s = b.Pos; foreach (var c in sf.Elements()) Inline(b, c, baseF); if (b.Pos == s) b.Text(" ", baseF); b.Fld = old; b.FldState = st0; break; }
                case W.Hyperlink _: case W.InsertedRun _: case W.SdtRun _: case W.SdtContentRun _: case W.CustomXmlRun _:
                    foreach (var c in el.Elements()) Inline(b, c, baseF); break;
                // Bookmarks whose names start with an underscore are dropped here and never reach
                // the document's bookmark list. Word keeps these hidden bookmarks and lists them
                // when Bookmarks.ShowHidden is set.
                case W.BookmarkStart bs: if (bs.Name?.Value != null && !bs.Name.Value.StartsWith("_") && b.St.IsMain) ctx.BStart[bs.Id] = (bs.Name.Value, b.Pos); break;
                case W.BookmarkEnd be: if (b.St.IsMain) ctx.BEnd[be.Id] = b.Pos; break;
                case W.CommentRangeStart cs: ctx.CStart[cs.Id] = b.Pos; break;
                case W.CommentRangeEnd ce: ctx.CEnd[ce.Id] = b.Pos; break;
            }
        }

        static void Picture(Builder b, W.Drawing dr, RunFmt f)
        {
            var blip = dr.Descendants<A.Blip>().FirstOrDefault(); byte[] data = null; string ext = "png";
            if (blip?.Embed?.Value != null && b.Ctx.Part.GetPartById(blip.Embed.Value) is ImagePart ip)
            { using (var s = ip.GetStream()) { var ms = new MemoryStream(); s.CopyTo(ms); data = ms.ToArray(); } ext = ip.ContentType.Split('/').Last().Replace("jpeg", "jpg"); }
            var ex = dr.Descendants<DW.Extent>().FirstOrDefault();
            float w = (ex?.Cx?.Value ?? 914400) / 12700f, h = (ex?.Cy?.Value ?? 914400) / 12700f;
            var anchor = dr.GetFirstChild<DW.Anchor>();
            if (anchor != null)
            {
                var wrap = anchor.GetFirstChild<DW.WrapTight>() != null ? WdWrapType.wdWrapTight : anchor.GetFirstChild<DW.WrapTopBottom>() != null ? WdWrapType.wdWrapTopBottom : anchor.GetFirstChild<DW.WrapNone>() != null ? (anchor.BehindDoc?.Value == true ? WdWrapType.wdWrapBehind : WdWrapType.wdWrapFront) : WdWrapType.wdWrapSquare;
                long.TryParse(anchor.HorizontalPosition?.PositionOffset?.Text, out long x); long.TryParse(anchor.VerticalPosition?.PositionOffset?.Text, out long y);
                // A floating drawing with no embedded picture becomes a text box shape whose text
                // is never read. Save writes only shapes that carry picture data, so such a box is
                // lost on saving. Word keeps text boxes along with their content.
                var sh = new Shape(b.Ctx.Doc, new RangeClass(b.St, b.Pos, b.Pos), data != null ? MsoShapeType.msoPicture : MsoShapeType.msoTextBox) { Data = data, Ext = ext, Width = w, Height = h, Left = x / 12700f, Top = y / 12700f };
                sh.WrapFormat.Type = wrap; b.Ctx.Doc.ShapeList.Add(sh); return;
            }
            if (data == null) return;
            var pic = new InlineShape { St = b.St, Data = data, Ext = ext }; pic.SizeFromData();
            pic.LockAspectRatio = MsoTriState.msoFalse; pic.Width = w; pic.Height = h; pic.LockAspectRatio = MsoTriState.msoTrue;
            b.Text("\u0001", f); var ch = b.St.Chars.Last(); ch.Pic = pic; pic.Ch = ch;
        }

        static void Table(Builder b, W.Table t)
        {
            var to = new TableObj(); var tp = t.GetFirstChild<W.TableProperties>();
            var jc = tp?.TableJustification?.Val?.Value; if (jc != null) to.Align = jc == W.TableRowAlignmentValues.Center ? 1 : jc == W.TableRowAlignmentValues.Right ? 2 : 0;
            var tb = tp?.TableBorders;
            void B(WdBorderType k, W.BorderType bt) { var v = bt?.Val?.Value; to.Borders[k].LineStyle = v == null || v == W.BorderValues.None || v == W.BorderValues.Nil ? WdLineStyle.wdLineStyleNone : v == W.BorderValues.Dotted ? WdLineStyle.wdLineStyleDot : v == W.BorderValues.Dashed ? WdLineStyle.wdLineStyleDashSmallGap : WdLineStyle.wdLineStyleSingle; if (bt?.Size != null) to.Borders[k].LineWidth = (WdLineWidth)(int)bt.Size.Value; }
            if (tb != null) { B(WdBorderType.wdBorderTop, tb.TopBorder); B(WdBorderType.wdBorderLeft, tb.LeftBorder); B(WdBorderType.wdBorderBottom, tb.BottomBorder); B(WdBorderType.wdBorderRight, tb.RightBorder); B(WdBorderType.wdBorderHorizontal, tb.InsideHorizontalBorder); B(WdBorderType.wdBorderVertical, tb.InsideVerticalBorder); }
            else if (tp?.TableStyle != null) to.Borders.SetAll(WdLineStyle.wdLineStyleSingle);
            var outer = b.Cell;
            foreach (var tr in t.Elements<W.TableRow>())
            {
                var row = new RowObj { T = to }; to.Rows.Add(row);
                var trp = tr.TableRowProperties; if (trp?.GetFirstChild<W.TableHeader>() != null) row.HeadingFormat = -1; if (trp?.GetFirstChild<W.CantSplit>() != null) row.AllowBreak = 0;
                foreach (var tc in tr.Elements<W.TableCell>())
                {
                    var cell = new CellObj { R = row }; row.Cells.Add(cell); var pr = tc.TableCellProperties;
                    if (pr?.TableCellWidth?.Width?.Value is string ws && float.TryParse(ws, out float wv) && pr.TableCellWidth.Type?.Value == W.TableWidthUnitValues.Dxa) cell.Width = wv / 20;
                    var fill = pr?.Shading?.Fill?.Value; if (fill != null && fill.Length == 6 && int.TryParse(fill, System.Globalization.NumberStyles.HexNumber, null, out int rgb)) cell.Shading = (rgb >> 16 & 255) | (rgb & 0xFF00) | (rgb & 255) << 16;
                    var va = pr?.TableCellVerticalAlignment?.Val?.Value; if (va != null) cell.VAlign = va == W.TableVerticalAlignmentValues.Center ? 1 : va == W.TableVerticalAlignmentValues.Bottom ? 3 : 0;
                    if (pr?.GridSpan?.Val != null) cell.GridSpan = pr.GridSpan.Val.Value;
                    if (pr?.VerticalMerge != null) cell.VMerge = pr.VerticalMerge.Val?.Value == W.MergedCellValues.Restart ? 1 : 2;
                    b.Cell = cell;
                    var paras = tc.Descendants<W.Paragraph>().ToList();
                    if (paras.Count == 0) b.EndPara(new ParaFmt(), true);
                    for (int i = 0; i < paras.Count; i++) Para(b, paras[i], null, i == paras.Count - 1);
                }
                row.End = new CellObj { R = row }; b.Cell = row.End; b.EndPara(new ParaFmt(), true);
            }
            b.Cell = outer;
        }

        static void Sect(Ctx ctx, W.SectionProperties sp, Section s, int index)
        {
            if (sp == null) return;
            var ps = s.PageSetup; var sz = sp.GetFirstChild<W.PageSize>(); var mg = sp.GetFirstChild<W.PageMargin>();
            if (sz?.Width != null && sz.Height != null) { ps.PageWidth = sz.Width.Value / 20f; ps.PageHeight = sz.Height.Value / 20f; }
            ps.SetOrientationFlag(sz?.Orient?.Value == W.PageOrientationValues.Landscape || ps.PageWidth > ps.PageHeight);
            if (mg != null) { ps.TopMargin = Math.Abs(mg.Top?.Value ?? 1440) / 20f; ps.BottomMargin = Math.Abs(mg.Bottom?.Value ?? 1440) / 20f; ps.LeftMargin = (mg.Left?.Value ?? 1800) / 20f; ps.RightMargin = (mg.Right?.Value ?? 1800) / 20f; }
            var type = sp.GetFirstChild<W.SectionType>()?.Val?.Value; ps.SectionStart = type == W.SectionMarkValues.Continuous ? WdSectionStart.wdSectionContinuous : WdSectionStart.wdSectionNewPage;
            var pn = sp.GetFirstChild<W.PageNumberType>();
            if (pn?.Start != null) { s.Numbers.Restart = true; s.Numbers.StartAt = pn.Start.Value; }
            var fmt = pn?.Format?.Value; if (fmt != null) s.Numbers.Style = fmt == W.NumberFormatValues.UpperRoman ? WdPageNumberStyle.wdPageNumberStyleUppercaseRoman : fmt == W.NumberFormatValues.LowerRoman ? WdPageNumberStyle.wdPageNumberStyleLowercaseRoman : fmt == W.NumberFormatValues.UpperLetter ? WdPageNumberStyle.wdPageNumberStyleUppercaseLetter : fmt == W.NumberFormatValues.LowerLetter ? WdPageNumberStyle.wdPageNumberStyleLowercaseLetter : WdPageNumberStyle.wdPageNumberStyleArabic;
            var main = (MainDocumentPart)ctx.Part;
            for (int k = 0; k < 3; k++)
            {
                var kind = k == 0 ? W.HeaderFooterValues.Default : k == 1 ? W.HeaderFooterValues.First : W.HeaderFooterValues.Even;
                var hr = sp.Elements<W.HeaderReference>().FirstOrDefault(x => (x.Type?.Value ?? W.HeaderFooterValues.Default) == kind);
                var fr = sp.Elements<W.FooterReference>().FirstOrDefault(x => (x.Type?.Value ?? W.HeaderFooterValues.Default) == kind);
                HF(ctx, s.H[k], hr == null ? null : (main.GetPartById(hr.Id) as HeaderPart)?.Header, index);
                HF(ctx, s.F[k], fr == null ? null : (main.GetPartById(fr.Id) as FooterPart)?.Footer, index);
            }
        }
        static void HF(Ctx ctx, HeaderFooter hf, OpenXmlCompositeElement root, int index)
        {
            if (root == null) { if (index > 0) hf.SetLinked(); return; }
            var part = root is W.Header h ? (OpenXmlPart)h.HeaderPart : ((W.Footer)root).FooterPart;
            var st = new Story(ctx.Doc, false); var b = new Builder(st) { Ctx = new Ctx { Doc = ctx.Doc, Part = part, Styles = ctx.Styles } };
            foreach (var el in root.Elements()) Block(b, el, null);
            if (st.Chars.Count == 0) b.EndPara(new ParaFmt());
            hf.Own = st;
        }

        static void LoadPdf(DocumentClass doc, string path)
        {
            var b = new Builder(doc.Main); var f = new RunFmt();
            using (var pdf = UglyToad.PdfPig.PdfDocument.Open(path))
                foreach (var page in pdf.GetPages())
                {
                    if (page.Number > 1) b.Text("\f", f);
                    var lines = page.GetWords().GroupBy(w => Math.Round(w.BoundingBox.Bottom / 4)).OrderByDescending(g => g.Key);
                    foreach (var line in lines) { b.Text(string.Join(" ", line.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text)), f); b.EndPara(new ParaFmt()); }
                }
            if (doc.Main.Chars.Count == 0 || doc.Main.Chars.Last().C != '\r') b.EndPara(new ParaFmt());
            doc.Main.Changed();
        }

        // ------------------------------------------------------------ save
        public static void Save(DocumentClass doc, string path)
        {
            var ms = new MemoryStream();
            WordprocessingDocument pkg = null;
            if (doc.Source != null) { ms.Write(doc.Source, 0, doc.Source.Length); ms.Position = 0; try { pkg = WordprocessingDocument.Open(ms, true); } catch { pkg = null; ms = new MemoryStream(); } }
            if (pkg == null) { pkg = WordprocessingDocument.Create(ms, WordprocessingDocumentType.Document); pkg.AddMainDocumentPart().Document = new W.Document(); }
            using (pkg)
            {
                var main = pkg.MainDocumentPart;
                // The body and the header, footer, image and comment parts are rebuilt from the
                // in-memory model. Markup that Load does not read is not written back, such as
                // footnote references, deleted runs, the marking on inserted runs and
                // content-control wrappers. Word saves everything the document holds.
                foreach (var p in main.HeaderParts.Cast<OpenXmlPart>().Concat(main.FooterParts).Concat(main.ImageParts).Concat(main.GetPartsOfType<WordprocessingCommentsPart>()).ToList()) main.DeletePart(p);
                var w = new Writer { Doc = doc, Part = main };
                var body = new W.Body(); w.Story(doc.Main, body, true);
                main.Document.Body = body;
                if (doc.CommentList.Count > 0)
                {
                    var cp = main.AddNewPart<WordprocessingCommentsPart>(); cp.Comments = new W.Comments();
                    for (int i = 0; i < doc.CommentList.Count; i++)
                    {
                        var c = doc.CommentList[i]; var el = new W.Comment { Id = i.ToString(), Author = c.Author ?? "", Initials = c.Initial ?? "", Date = c.Date };
                        var cw = new Writer { Doc = doc, Part = cp }; cw.Story(c.Body, el, false); if (!el.HasChildren) el.Append(new W.Paragraph());
                        cp.Comments.Append(el);
                    }
                }
                if (doc.Props.TryGetValue("Author", out var au)) pkg.PackageProperties.Creator = au;
                if (doc.Props.TryGetValue("Title", out var ti)) pkg.PackageProperties.Title = ti;
                main.Document.Save();
            }
            File.WriteAllBytes(path, ms.ToArray()); doc.Source = ms.ToArray();
        }

        sealed class Writer
        {
            public DocumentClass Doc; public OpenXmlPart Part; int pic = 1;
            public void Story(Story st, OpenXmlCompositeElement into, bool main)
            {
                var cs = st.Chars; var ix = st.Index; int i = 0; int secNo = 0;
                while (i < cs.Count)
                {
                    if (cs[i].Cell != null) { var t = cs[i].Cell.R.T; var sp = ix.Tables[t]; into.Append(Table(st, t)); i = sp.e; continue; }
                    int e = i; while (e < cs.Count && cs[e].C != '\r' && cs[e].Sect == null) e++;
                    var p = Para(st, i, Math.Min(e, cs.Count - 1), e < cs.Count ? cs[e].P : null, main);
                    if (e < cs.Count && cs[e].Sect != null) { (p.ParagraphProperties ?? (p.ParagraphProperties = new W.ParagraphProperties())).Append(SectPr(Doc.SectionList[secNo++], secNo - 1)); }
                    into.Append(p); i = e + 1;
                }
                if (main) into.Append(SectPr(Doc.LastSection, Doc.SectionList.Count - 1));
            }
            W.Paragraph Para(Story st, int s, int e, ParaFmt pf, bool main)
            {
                var p = new W.Paragraph(); var pp = new W.ParagraphProperties();
                if (pf != null)
                {
                    if (pf.Style != null) pp.ParagraphStyleId = new W.ParagraphStyleId { Val = pf.Style };
                    if (pf.Borders != null && pf.Borders[WdBorderType.wdBorderBottom].LineStyle != WdLineStyle.wdLineStyleNone) pp.ParagraphBorders = new W.ParagraphBorders(new W.BottomBorder { Val = W.BorderValues.Single, Size = 6 });
                    if (pf.FirstIndent != 0) pp.Indentation = new W.Indentation { FirstLine = ((int)(pf.FirstIndent * 20)).ToString() };
                    if (pf.Align != 0) pp.Justification = new W.Justification { Val = pf.Align == 1 ? W.JustificationValues.Center : pf.Align == 2 ? W.JustificationValues.Right : W.JustificationValues.Both };
                    if (pf.Outline < 10) pp.OutlineLevel = new W.OutlineLevel { Val = pf.Outline - 1 };
                }
                if (pp.HasChildren) p.Append(pp);
                var cs = st.Chars; int i = s;
                while (i < e)
                {
                    Marks(st, i, p, main);
                    if (cs[i].Fld != null)
                    {
                        var f = cs[i].Fld; int j = i; while (j < e && cs[j].Fld == f) j++;
                        var sf = new W.SimpleField { Instruction = " " + f.CodeText + " " }; sf.Append(Run(st, i, j)); p.Append(sf); i = j; continue;
                    }
                    int k = i + 1; while (k < e && cs[k].F == cs[i].F && cs[k].Fld == null && cs[k].Pic == null && cs[i].Pic == null && !StartsMark(st, k, main)) k++;
                    p.Append(Run(st, i, k)); i = k;
                }
                Marks(st, e, p, main);
                if (main) foreach (var sh in Doc.ShapeList.Where(x => x.Anchor?.St == st && x.Anchor.s >= s && x.Anchor.s <= e && x.Data != null)) p.Append(new W.Run(Drawing(sh.Data, sh.Ext, sh.Width, sh.Height, sh)));
                else foreach (var sh in Doc.ShapeList.Where(x => x.Anchor?.St == st && x.Anchor.s >= s && x.Anchor.s <= e && x.Data != null)) p.Append(new W.Run(Drawing(sh.Data, sh.Ext, sh.Width, sh.Height, sh)));
                return p;
            }
            bool StartsMark(Story st, int i, bool main) => main && (Doc.CommentList.Any(c => c.ScopeR.s == i || c.ScopeR.e == i) || Doc.Marks.Values.Any(m => m.St == st && (m.s == i || m.e == i)));
            void Marks(Story st, int i, W.Paragraph p, bool main)
            {
                if (!main) return;
                foreach (var kv in Doc.Marks) { if (kv.Value.St != st) continue; int id = Doc.Marks.Keys.ToList().IndexOf(kv.Key) + 1000; if (kv.Value.s == i) p.Append(new W.BookmarkStart { Id = id.ToString(), Name = kv.Key }); if (kv.Value.e == i) p.Append(new W.BookmarkEnd { Id = id.ToString() }); }
                for (int c = 0; c < Doc.CommentList.Count; c++)
                {
                    var cm = Doc.CommentList[c];
                    if (cm.ScopeR.s == i) p.Append(new W.CommentRangeStart { Id = c.ToString() });
                    if (cm.ScopeR.e == i) { p.Append(new W.CommentRangeEnd { Id = c.ToString() }); p.Append(new W.Run(new W.CommentReference { Id = c.ToString() })); }
                }
            }
            W.Run Run(Story st, int s, int e)
            {
                var cs = st.Chars; var f = cs[s].F; var r = new W.Run(); var rp = new W.RunProperties();
                rp.Append(new W.RunFonts { Ascii = f.Name, HighAnsi = f.Name, EastAsia = f.Name });
                if (f.Bold != 0) rp.Append(new W.Bold()); if (f.Italic != 0) rp.Append(new W.Italic());
                if (f.Color != (int)WdColor.wdColorAutomatic && f.Color >= 0) rp.Append(new W.Color { Val = ((f.Color & 255) << 16 | (f.Color & 0xFF00) | (f.Color >> 16 & 255)).ToString("X6") });
                rp.Append(new W.FontSize { Val = ((int)Math.Round(f.Size * 2)).ToString() });
                if (f.Highlight > 0) { var hn = HlNames.FirstOrDefault(kv => kv.Value == f.Highlight).Key; if (hn != null) rp.Append(new W.Highlight { Val = (W.HighlightColorValues)Enum.Parse(typeof(W.HighlightColorValues), hn, true) }); }
                if (f.Underline != 0) rp.Append(new W.Underline { Val = W.UnderlineValues.Single });
                r.Append(rp);
                var sb = new StringBuilder();
                void Flush() { if (sb.Length > 0) { r.Append(new W.Text(sb.ToString()) { Space = SpaceProcessingModeValues.Preserve }); sb.Clear(); } }
                for (int i = s; i < e; i++)
                {
                    var c = cs[i];
                    if (c.Pic != null) { Flush(); r.Append(Drawing(c.Pic.Data, c.Pic.Ext, c.Pic.Width, c.Pic.Height, null)); }
                    else if (c.C == '\t') { Flush(); r.Append(new W.TabChar()); }
                    else if (c.C == '\f') { Flush(); r.Append(new W.Break { Type = W.BreakValues.Page }); }
                    else if (c.C == '\v') { Flush(); r.Append(new W.Break()); }
                    else if (c.C >= ' ' || c.C == '\u3000') sb.Append(c.C);
                }
                Flush(); return r;
            }
            W.Table Table(Story st, TableObj t)
            {
                var tbl = new W.Table(); var tp = new W.TableProperties(new W.TableWidth { Type = W.TableWidthUnitValues.Auto, Width = "0" });
                W.BorderType B<TB>(WdBorderType k) where TB : W.BorderType, new() { var b = t.Borders[k]; return new TB { Val = b.LineStyle == WdLineStyle.wdLineStyleNone ? W.BorderValues.None : b.LineStyle == WdLineStyle.wdLineStyleDot ? W.BorderValues.Dotted : b.LineStyle == WdLineStyle.wdLineStyleDashSmallGap ? W.BorderValues.Dashed : W.BorderValues.Single, Size = (uint)Math.Max(2, (int)b.LineWidth) }; }
                tp.Append(new W.TableBorders(B<W.TopBorder>(WdBorderType.wdBorderTop), B<W.LeftBorder>(WdBorderType.wdBorderLeft), B<W.BottomBorder>(WdBorderType.wdBorderBottom), B<W.RightBorder>(WdBorderType.wdBorderRight), B<W.InsideHorizontalBorder>(WdBorderType.wdBorderHorizontal), B<W.InsideVerticalBorder>(WdBorderType.wdBorderVertical)));
                if (t.Align != 0) tp.Append(new W.TableJustification { Val = t.Align == 1 ? W.TableRowAlignmentValues.Center : W.TableRowAlignmentValues.Right });
                tp.Append(new W.TableLayout { Type = t.AutoFit ? W.TableLayoutValues.Autofit : W.TableLayoutValues.Fixed });
                tbl.Append(tp);
                var grid = new W.TableGrid(); var widest = t.Rows.OrderByDescending(r => r.Cells.Sum(c => c.GridSpan)).FirstOrDefault();
                if (widest != null) foreach (var c in widest.Cells) for (int g = 0; g < c.GridSpan; g++) grid.Append(new W.GridColumn { Width = ((int)(Math.Max(c.Width, 20) / c.GridSpan * 20)).ToString() });
                tbl.Append(grid);
                var ix = st.Index;
                foreach (var row in t.Rows)
                {
                    var tr = new W.TableRow(); var trp = new W.TableRowProperties(); if (row.HeadingFormat != 0) trp.Append(new W.TableHeader()); if (row.AllowBreak == 0) trp.Append(new W.CantSplit()); if (trp.HasChildren) tr.Append(trp);
                    foreach (var c in row.Cells)
                    {
                        var tc = new W.TableCell(); var pr = new W.TableCellProperties();
                        if (c.Width > 0) pr.Append(new W.TableCellWidth { Type = W.TableWidthUnitValues.Dxa, Width = ((int)(c.Width * 20)).ToString() });
                        if (c.GridSpan > 1) pr.Append(new W.GridSpan { Val = c.GridSpan });
                        if (c.VMerge > 0) pr.Append(new W.VerticalMerge { Val = c.VMerge == 1 ? W.MergedCellValues.Restart : W.MergedCellValues.Continue });
                        if (c.Shading != (int)WdColor.wdColorAutomatic && c.Shading >= 0) pr.Append(new W.Shading { Val = W.ShadingPatternValues.Clear, Color = "auto", Fill = ((c.Shading & 255) << 16 | (c.Shading & 0xFF00) | (c.Shading >> 16 & 255)).ToString("X6") });
                        if (c.VAlign != 0) pr.Append(new W.TableCellVerticalAlignment { Val = c.VAlign == 1 ? W.TableVerticalAlignmentValues.Center : W.TableVerticalAlignmentValues.Bottom });
                        tc.Append(pr);
                        if (ix.Cells.TryGetValue(c, out var sp))
                        {
                            int i = sp.s;
                            while (i < sp.e - 1) { int e = i; while (e < sp.e - 1 && st.Chars[e].C != '\r') e++; tc.Append(Para(st, i, e, st.Chars[Math.Min(e, sp.e - 1)].P, st.IsMain)); i = e + 1; if (e >= sp.e - 2) break; }
                        }
                        if (!tc.Elements<W.Paragraph>().Any()) tc.Append(new W.Paragraph());
                        tr.Append(tc);
                    }
                    tbl.Append(tr);
                }
                return tbl;
            }
            W.SectionProperties SectPr(Section s, int index)
            {
                var ps = s.PageSetup; var sp = new W.SectionProperties(); var main = (MainDocumentPart)Part;
                for (int k = 0; k < 3; k++)
                {
                    var kind = k == 0 ? W.HeaderFooterValues.Default : k == 1 ? W.HeaderFooterValues.First : W.HeaderFooterValues.Even;
                    var h = s.H[k]; if (!h.LinkToPrevious && (k == 0 || h.Own.Chars.Count > 1)) { var hp = main.AddNewPart<HeaderPart>(); var el = new W.Header(); new Writer { Doc = Doc, Part = hp }.Story(h.Own, el, false); AddShapes(hp, el, h.Own); hp.Header = el; sp.Append(new W.HeaderReference { Type = kind, Id = main.GetIdOfPart(hp) }); }
                    var f = s.F[k]; if (!f.LinkToPrevious && (k == 0 || f.Own.Chars.Count > 1)) { var fp = main.AddNewPart<FooterPart>(); var el = new W.Footer(); new Writer { Doc = Doc, Part = fp }.Story(f.Own, el, false); fp.Footer = el; sp.Append(new W.FooterReference { Type = kind, Id = main.GetIdOfPart(fp) }); }
                }
                var next = index + 1 < Doc.SectionList.Count ? Doc.SectionList[index + 1] : null;
                if (index > 0 || ps.SectionStart == WdSectionStart.wdSectionContinuous) sp.Append(new W.SectionType { Val = ps.SectionStart == WdSectionStart.wdSectionContinuous ? W.SectionMarkValues.Continuous : W.SectionMarkValues.NextPage });
                sp.Append(new W.PageSize { Width = (uint)(ps.PageWidth * 20), Height = (uint)(ps.PageHeight * 20), Orient = ps.Orientation == WdOrientation.wdOrientLandscape ? W.PageOrientationValues.Landscape : W.PageOrientationValues.Portrait });
                // Header and footer distances are always written as 851 and 992 twips, whatever
                // the loaded file held. Word writes each section's own distances.
                sp.Append(new W.PageMargin { Top = (int)(ps.TopMargin * 20), Bottom = (int)(ps.BottomMargin * 20), Left = (uint)(ps.LeftMargin * 20), Right = (uint)(ps.RightMargin * 20), Header = 851, Footer = 992, Gutter = 0 });
                var n = s.Numbers; if (n.Restart || n.Style != 0) { var pn = new W.PageNumberType(); if (n.Restart) pn.Start = n.StartAt; if (n.Style != 0) pn.Format = new[] { W.NumberFormatValues.Decimal, W.NumberFormatValues.UpperRoman, W.NumberFormatValues.LowerRoman, W.NumberFormatValues.UpperLetter, W.NumberFormatValues.LowerLetter }[(int)n.Style]; sp.Append(pn); }
                if (s.H[1].Own.Chars.Count > 1 || s.F[1].Own.Chars.Count > 1) sp.Append(new W.TitlePage());
                return sp;
            }
            // Text effects (WordArt) are written as a VML text path, as Word writes watermarks.
            void AddShapes(OpenXmlPart part, OpenXmlCompositeElement root, Story st)
            {
                foreach (var sh in Doc.ShapeList.Where(x => x.Anchor?.St == st && x.Type == MsoShapeType.msoTextEffect))
                {
                    var p = root.Elements<W.Paragraph>().FirstOrDefault() ?? root.AppendChild(new W.Paragraph());
                    string style = $"position:absolute;margin-left:{sh.Left}pt;margin-top:{sh.Top}pt;width:{sh.Width}pt;height:{sh.Height}pt;rotation:{sh.Rotation};z-index:-251657216";
                    string xml = "<w:pict xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:v=\"urn:schemas-microsoft-com:vml\"><v:shape type=\"#_x0000_t136\" style=\"" + style + "\" fillcolor=\"silver\" stroked=\"f\"><v:textpath style=\"font-family:&quot;" + System.Security.SecurityElement.Escape(sh.FontName) + "&quot;;font-size:" + sh.FontSize + "pt\" string=\"" + System.Security.SecurityElement.Escape(sh.Text) + "\"/></v:shape></w:pict>";
                    p.Append(new W.Run(new W.Picture(xml)));
                }
            }
            W.Drawing Drawing(byte[] data, string ext, float w, float h, Shape floating)
            {
                var type = ext == "jpg" || ext == "jpeg" ? ImagePartType.Jpeg : ext == "gif" ? ImagePartType.Gif : ext == "bmp" ? ImagePartType.Bmp : ImagePartType.Png;
                ImagePart ip = Part is MainDocumentPart m ? m.AddImagePart(type) : Part is HeaderPart hp ? hp.AddImagePart(type) : Part is FooterPart fp ? fp.AddImagePart(type) : ((WordprocessingCommentsPart)Part).AddImagePart(type);
                using (var s = new MemoryStream(data)) ip.FeedData(s);
                string rid = Part.GetIdOfPart(ip); long cx = (long)(w * 12700), cy = (long)(h * 12700); int id = pic++;
                string graphic = $"<a:graphic xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:pic xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><pic:nvPicPr><pic:cNvPr id=\"{id}\" name=\"image{id}.{ext}\"/><pic:cNvPicPr/></pic:nvPicPr><pic:blipFill><a:blip r:embed=\"{rid}\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"/><a:stretch><a:fillRect/></a:stretch></pic:blipFill><pic:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{cx}\" cy=\"{cy}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></pic:spPr></pic:pic></a:graphicData></a:graphic>";
                string ns = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\"";
                string xml;
                if (floating == null) xml = $"<w:drawing {ns}><wp:inline distT=\"0\" distB=\"0\" distL=\"0\" distR=\"0\"><wp:extent cx=\"{cx}\" cy=\"{cy}\"/><wp:docPr id=\"{id}\" name=\"Picture {id}\"/>{graphic}</wp:inline></w:drawing>";
                else
                {
                    var wt = floating.WrapFormat.Type; string wrap = wt == WdWrapType.wdWrapTight ? "<wp:wrapTight wrapText=\"bothSides\"><wp:wrapPolygon edited=\"0\"><wp:start x=\"0\" y=\"0\"/><wp:lineTo x=\"0\" y=\"21600\"/><wp:lineTo x=\"21600\" y=\"21600\"/><wp:lineTo x=\"21600\" y=\"0\"/><wp:lineTo x=\"0\" y=\"0\"/></wp:wrapPolygon></wp:wrapTight>" : wt == WdWrapType.wdWrapTopBottom ? "<wp:wrapTopAndBottom/>" : wt == WdWrapType.wdWrapBehind || wt == WdWrapType.wdWrapFront ? "<wp:wrapNone/>" : "<wp:wrapSquare wrapText=\"bothSides\"/>";
                    xml = $"<w:drawing {ns}><wp:anchor distT=\"0\" distB=\"0\" distL=\"114300\" distR=\"114300\" simplePos=\"0\" relativeHeight=\"{id}\" behindDoc=\"{(wt == WdWrapType.wdWrapBehind ? 1 : 0)}\" locked=\"0\" layoutInCell=\"1\" allowOverlap=\"1\"><wp:simplePos x=\"0\" y=\"0\"/><wp:positionH relativeFrom=\"column\"><wp:posOffset>{(long)(floating.Left * 12700)}</wp:posOffset></wp:positionH><wp:positionV relativeFrom=\"paragraph\"><wp:posOffset>{(long)(floating.Top * 12700)}</wp:posOffset></wp:positionV><wp:extent cx=\"{cx}\" cy=\"{cy}\"/><wp:effectExtent l=\"0\" t=\"0\" r=\"0\" b=\"0\"/>{wrap}<wp:docPr id=\"{id}\" name=\"Picture {id}\"/><wp:cNvGraphicFramePr/>{graphic}</wp:anchor></w:drawing>";
                }
                return new W.Drawing(xml);
            }
        }

        public static void SavePdf(DocumentClass doc, string path)
        {
            var b = new UglyToad.PdfPig.Writer.PdfDocumentBuilder();
            var font = b.AddStandard14Font(UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font.Helvetica);
            var ix = doc.Main.Index; var cs = doc.Main.Chars; int pages = ix.Pages;
            for (int pg = 1; pg <= pages; pg++)
            {
                int first = Array.FindIndex(ix.Page, p => p == pg); if (first < 0) continue;
                var ps = doc.SectionAt(first).PageSetup; var page = b.AddPage(ps.PageWidth, ps.PageHeight);
                double y = ps.PageHeight - ps.TopMargin - 12; var sb = new StringBuilder();
                for (int i = first; i < cs.Count && ix.Page[i] == pg; i++) sb.Append(cs[i].C == '\a' ? ' ' : cs[i].C);
                foreach (var line0 in sb.ToString().Split('\r', '\f', '\v'))
                {
                    string line = new string(line0.Select(c => c == '\t' ? ' ' : c < 32 ? ' ' : c > 255 ? '?' : c).ToArray());
                    // Text goes out at 10 points from the left margin, cut into pieces of a fixed
                    // number of characters. Any line that falls below the bottom margin is dropped
                    // instead of flowing onto a new page. Word's PDF export keeps the laid-out
                    // pages with all their text, formatting and pictures.
                    int per = Math.Max(1, (int)(ps.TextWidth / 5.5));
                    for (int k = 0; k == 0 || k < line.Length; k += per) { if (y < ps.BottomMargin) break; if (line.Length > 0) page.AddText(line.Substring(k, Math.Min(per, line.Length - k)), 10, new UglyToad.PdfPig.Core.PdfPoint(ps.LeftMargin, y), font); y -= 14; }
                }
            }
            File.WriteAllBytes(path, b.Build());
        }

        // Renders the range's text into a picture on the clipboard (the layout rule's lines, 96 dpi).
        public static void CopyAsPicture(RangeClass r)
        {
            var ps = r.PageSetup; int w = (int)(ps.PageWidth * 96 / 72), lines = Math.Max(1, r.Text.Split('\r').Length);
            using (var bmp = new Bitmap(w, Math.Max(24, lines * 24 + 96)))
            using (var g = Graphics.FromImage(bmp))
            using (var f = new System.Drawing.Font(FontFamily.GenericSansSerif, 10.5f))
            {
                g.Clear(System.Drawing.Color.White); float y = (float)(ps.TopMargin * 96 / 72) / 2;
                foreach (var line in r.Text.Split('\r', '\f')) { g.DrawString(line.Replace("\a", " "), f, Brushes.Black, (float)(ps.LeftMargin * 96 / 72) / 2, y); y += 24; }
                // The clipboard gets a bitmap with every line drawn in one sans-serif font,
                // without run formatting, tables or pictures. Word's CopyAsPicture copies the
                // range as it appears, formatting included.
                System.Windows.Forms.Clipboard.SetImage((Bitmap)bmp.Clone());
            }
        }
    }
}
