/*
 * Turns the text on one PDF page into rows of cell values for a worksheet. A render listener
 * records each text chunk with its baseline x range, baseline y and glyph height. ExtractPage
 * groups the chunks into rows by y and splits each row into cells wherever the horizontal gap
 * exceeds a height-based threshold. It then either returns those rows as they are or, in smart
 * mode, lines the cells up under shared column anchors and drops empty columns. Before parsing,
 * UniGB-UCS2 fonts lacking ToUnicode get a synthetic identity map written into the reader's page,
 * and ConvertValue turns numeric-looking text into doubles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.parser;

namespace ExcelMergePlugin
{
    public class PdfFileItem
    {
        public int Index { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
    }

    internal static class PdfTableExtractor
    {
        /// <summary>
        /// One text chunk as the parser reports it: X1 and X2 are the baseline's start and end x, Y
        /// is the baseline y in PDF space (growing upward), and H is the ascent-to-descent height.
        /// </summary>
        private class RawChunk
        {
            public string Text;
            public float X1;
            public float X2;
            public float Y;
            public float H;
        }

        private class PositionListener : IRenderListener
        {
            public readonly List<RawChunk> Chunks = new List<RawChunk>();

            public void BeginTextBlock() { }
            public void EndTextBlock()   { }
            public void RenderImage(ImageRenderInfo renderInfo) { }

            /// <summary>
            /// Called by the content parser for each text chunk; empty chunks are dropped, and H is
            /// floored at 2 so the tolerances derived from it later never collapse to zero.
            /// </summary>
            public void RenderText(TextRenderInfo renderInfo)
            {
                var text = renderInfo.GetText();
                if (string.IsNullOrEmpty(text)) return;

                var baseline = renderInfo.GetBaseline();
                var ascent   = renderInfo.GetAscentLine();
                var descent  = renderInfo.GetDescentLine();

                var startPt = baseline.GetStartPoint();
                var endPt   = baseline.GetEndPoint();

                float x1   = startPt[Vector.I1];
                float x2   = endPt  [Vector.I1];
                float y    = startPt[Vector.I2];
                float topY = ascent .GetStartPoint()[Vector.I2];
                float botY = descent.GetStartPoint()[Vector.I2];

                Chunks.Add(new RawChunk
                {
                    Text = text,
                    X1   = x1,
                    X2   = x2,
                    Y    = y,
                    H    = Math.Max(2f, topY - botY)
                });
            }
        }

        /// <summary>
        /// 读取给定页的字体字典,如果有 EUC-H / UniGB-UCS2 等未附带 ToUnicode 的 CJK 字体,
        /// 合成一个 Adobe-Identity-UCS 的 ToUnicode CMap 附属在字体字典上,
        /// 从而让 iTextSharp 的解码管线能正确输出中文而不是一堆 "No unicode encoding for CID"。
        /// </summary>
        private static void EnsureCjkToUnicode(PdfReader reader, int pageNumber)
        {
            // Any failure while inspecting or patching fonts is swallowed, so extraction carries
            // on with whatever decoding the fonts already have.
            try
            {
                var dict = reader.GetPageN(pageNumber)?.GetAsDict(PdfName.RESOURCES);
                var fonts = dict?.GetAsDict(PdfName.FONT);
                if (fonts == null) return;

                // A font entry may be a direct dictionary or an indirect reference, hence the
                // resolving fallback; fonts that already carry ToUnicode are left alone.
                foreach (PdfName key in fonts.Keys)
                {
                    var obj = fonts.Get(key);
                    var fontDict = obj as PdfDictionary
                                   ?? PdfReader.GetPdfObject(obj) as PdfDictionary;
                    if (fontDict == null) continue;
                    if (fontDict.Contains(PdfName.TOUNICODE)) continue;

                    // The name is taken from /Encoding when that is a name, otherwise from
                    // /BaseFont; only names containing UniGB-UCS2, in any case, receive the
                    // synthetic map.
                    string enc = "";
                    var enc1 = fontDict.Get(PdfName.ENCODING) as PdfName;
                    if (enc1 != null) enc = PdfName.DecodeName(enc1.ToString());
                    else
                    {
                        var base1 = fontDict.Get(PdfName.BASEFONT) as PdfName;
                        if (base1 != null) enc = PdfName.DecodeName(base1.ToString());
                    }

                    if (enc.IndexOf("UniGB-UCS2", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Each matching font gets a new stream over the shared static CMap bytes,
                        // stored into the dictionary the reader holds, so later passes over this
                        // page with the same reader see it too.
                        var stream = new PRStream(reader, IdentityToUnicodeCMap);
                        stream.Put(PdfName.LENGTH, new PdfNumber(IdentityToUnicodeCMap.Length));
                        fontDict.Put(PdfName.TOUNICODE, stream);
                    }
                }
            }
            catch { }
        }

        // 该方法生成的是 Identity-UCS 的 ToUnicode CMap:把 CID 保持不变直接当 Unicode 码点读出来。
        private static readonly byte[] IdentityToUnicodeCMap = BuildIdentityToUnicodeCMap();

        /// <summary>
        /// Writes one two-byte codespace 0000 to FFFF, then bfrange lines of the form &lt;XX00&gt;
        /// &lt;XXFF&gt; &lt;XX00&gt;, each mapping 256 codes onto the same values; the 256 high
        /// bytes go out in blocks of 100, 100 and 56, encoded as ASCII.
        /// </summary>
        private static byte[] BuildIdentityToUnicodeCMap()
        {
            var sb = new StringBuilder();
            sb.Append("/CIDInit /ProcSet findresource begin\r\n");
            sb.Append("12 dict begin\r\n");
            sb.Append("begincmap\r\n");
            sb.Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\r\n");
            sb.Append("/CMapName /Adobe-Identity-UCS def\r\n");
            sb.Append("/CMapType 2 def\r\n");
            sb.Append("1 begincodespacerange\r\n");
            sb.Append("<0000> <FFFF>\r\n");
            sb.Append("endcodespacerange\r\n");
            // 覆盖 0x0000 ~ 0xFFFF 的 BMP,每批 100 条(PDF 规范限制一个 bfrange 最多 100 条)
            for (int b = 0; b < 256; )
            {
                int end = Math.Min(100, 256 - b);
                sb.Append(end).Append(" beginbfrange\r\n");
                for (int i = 0; i < end; i++)
                {
                    string cid = (b + i).ToString("X2");
                    sb.Append('<').Append(cid).Append("00> <")
                      .Append(cid).Append("FF> <").Append(cid).Append("00>\r\n");
                }
                sb.Append("endbfrange\r\n");
                b += end;
            }
            sb.Append("endcmap\r\n");
            sb.Append("CMapName currentdict /CMap defineresource pop\r\n");
            sb.Append("end\r\n");
            sb.Append("end");
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        public static object[][] ExtractPage(PdfReader reader, int pageNumber, bool smart)
        {
            // 1) 确保中文字体带 ToUnicode(iTextSharp 5.x 对 EUC-H / UniGB-UCS2 的系统字体不会自动生成)
            EnsureCjkToUnicode(reader, pageNumber);

            // 2) 收集字形 + 坐标
            var listener = new PositionListener();
            // The ToUnicode patch has to come before this call so the parse sees it; a page with
            // no text yields an empty result.
            new PdfReaderContentParser(reader).ProcessContent(pageNumber, listener);
            if (listener.Chunks.Count == 0) return Array.Empty<object[]>();

            // 2) 按 Y 聚行(顶部到底部)
            var allChunks = listener.Chunks.OrderByDescending(c => c.Y).ToList();
            var rowsRaw   = new List<List<RawChunk>>();
            // Row tolerance is 55% of the mean chunk height: with an average height of 10, a chunk
            // joins a row whose mean y lies within 5.5 of its own.
            float rowTolerance = allChunks.Average(c => c.H) * 0.55f;

            foreach (var chunk in allChunks)
            {
                // Greedy clustering: chunks arrive top to bottom and each joins the first row
                // close enough, so row means shift as rows grow, which is why the rows are sorted
                // again afterwards.
                var target = rowsRaw.FirstOrDefault(r =>
                    Math.Abs(r.Average(x => x.Y) - chunk.Y) <= rowTolerance);
                if (target == null) { target = new List<RawChunk>(); rowsRaw.Add(target); }
                target.Add(chunk);
            }

            rowsRaw = rowsRaw.OrderByDescending(r => r.Average(x => x.Y)).ToList();

            // 3) 行内按字形推断单元格:相邻字形间距超过阈值就开新单元格(阈值 = 字号的 45%)
            var cellRows = new List<List<(string Text, float X1, float X2)>>();
            foreach (var row in rowsRaw)
            {
                var sorted = row.OrderBy(c => c.X1).ToList();
                var cells  = new List<(string, float, float)>();
                StringBuilder sb = null;
                float cellX1 = 0, cellX2 = 0;
                float lastH = 0;

                foreach (var c in sorted)
                {
                    // The gap runs from the current cell's right edge to this chunk's left edge,
                    // and the threshold uses the previous chunk's height: after a glyph 10 high, a
                    // gap above 4.5 starts a new cell, and small text is held to a floor of 1.2.
                    float gap = c.X1 - (sb == null ? c.X1 : cellX2);
                    float gapThreshold = Math.Max(1.2f, lastH * 0.45f);
                    if (sb != null && gap <= gapThreshold)
                    {
                        sb.Append(c.Text);
                        cellX2 = c.X2;
                    }
                    else
                    {
                        if (sb != null) cells.Add((sb.ToString(), cellX1, cellX2));
                        sb = new StringBuilder(c.Text);
                        cellX1 = c.X1;
                        cellX2 = c.X2;
                    }
                    lastH = c.H;
                }
                if (sb != null) cells.Add((sb.ToString(), cellX1, cellX2));
                // Whitespace-only cells are dropped, and a row left with no cells is omitted.
                cells = cells.Where(s => !string.IsNullOrWhiteSpace(s.Item1)).ToList();
                if (cells.Count > 0) cellRows.Add(cells);
            }

            if (cellRows.Count == 0) return Array.Empty<object[]>();

            // 4) 非智能拼装
            if (!smart)
            {
                // Plain mode keeps each row's own cell count, so rows can differ in length.
                return cellRows
                    .Select(row => row.Select(s => (object)ConvertValue(s.Item1.Trim())).ToArray())
                    .ToArray();
            }

            // 6) 智能拼装:列位置聚合(基于左边缘 x1)
            var allXs = cellRows.SelectMany(r => r.Select(s => s.X1)).OrderBy(x => x).ToList();
            var colAnchors = new List<float>();
            foreach (var x in allXs)
            {
                int idx = colAnchors.FindIndex(cx => Math.Abs(cx - x) <= 6f);
                if (idx < 0) colAnchors.Add(x);
                else colAnchors[idx] = (colAnchors[idx] + x) / 2f;
            }
            colAnchors.Sort();

            // 合并过近的列
            var mergedAnchors = new List<float>();
            // Averaging can drift anchors toward each other, so this second pass over the sorted
            // list folds neighbours still within 6 units into one.
            foreach (var ax in colAnchors)
            {
                if (mergedAnchors.Count == 0 || Math.Abs(mergedAnchors[mergedAnchors.Count - 1] - ax) > 6f)
                    mergedAnchors.Add(ax);
                else
                    mergedAnchors[mergedAnchors.Count - 1] = (mergedAnchors[mergedAnchors.Count - 1] + ax) / 2f;
            }
            colAnchors = mergedAnchors;

            // 7) 按列锚点聚列
            var result = new List<object[]>();
            foreach (var cells in cellRows)
            {
                var arr = new object[colAnchors.Count];
                for (int i = 0; i < arr.Length; i++) arr[i] = "";
                foreach (var (text, x1, _) in cells)
                {
                    // Each cell goes to the anchor nearest its left edge, and text landing in a
                    // column that already holds text is joined with a space and converted again.
                    int bestIdx = 0;
                    float bestDist = float.MaxValue;
                    for (int i = 0; i < colAnchors.Count; i++)
                    {
                        float d = Math.Abs(colAnchors[i] - x1);
                        if (d < bestDist) { bestDist = d; bestIdx = i; }
                    }
                    string prev = arr[bestIdx] as string ?? "";
                    arr[bestIdx] = ConvertValue((prev.Length > 0 ? prev + " " : "") + text.Trim());
                }
                result.Add(arr);
            }

            // 8) 删除全空列
            int colCount = colAnchors.Count;
            var keepCols = new List<int>();
            for (int c = 0; c < colCount; c++)
            {
                // A column is kept if any row holds a non-empty value in it; numbers count through
                // ToString.
                if (result.Any(r => c < r.Length && !string.IsNullOrEmpty(r[c]?.ToString())))
                    keepCols.Add(c);
            }
            return result
                .Select(r => keepCols.Select(c => r[c]).ToArray())
                .ToArray();
        }

        /// <summary>
        /// Returns a double for numeric text, a fraction for percentages ("12%" gives 0.12), and
        /// the trimmed text otherwise; commas and spaces are removed first, so "1,234.5" gives
        /// 1234.5, and the invariant culture is tried before the current one.
        /// </summary>
        private static object ConvertValue(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return text;
            text = text.Trim();
            bool isPercent = text.EndsWith("%");
            string numText = isPercent ? text.Substring(0, text.Length - 1).Trim() : text;
            numText = numText.Replace(",", "").Replace(" ", "");
            var intPart = numText.TrimStart('+', '-').Split('.')[0];
            // Integer parts longer than 15 characters stay text, since a double holds only about
            // 15 significant decimal digits.
            if (intPart.Length > 15) return text;
            if (double.TryParse(numText, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double num))
                return isPercent ? num / 100.0 : (object)num;
            if (double.TryParse(numText, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.CurrentCulture, out double num2))
                return isPercent ? num2 / 100.0 : (object)num2;
            return text;
        }
    }
}
