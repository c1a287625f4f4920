/*
 * Collects the text fragments whose centre lies inside a given rectangle while a PDF content
 * stream is parsed, keeping each fragment's string with its baseline start and end X, baseline Y,
 * ascent Y and descent Y. The parser calls RenderText once per fragment, and matches are appended
 * to Chunks in render order for the caller to read after parsing.
 */
using iTextSharp.text;
using iTextSharp.text.pdf.parser;
using System.Collections.Generic;

namespace ExcelMergePlugin
{
    /// <summary>
    /// PDF 콘텐츠 스트림을 파싱해 지정한 영역 안에 있는 텍스트 조각의
    /// 위치(시작 X, 끝 X, 기준선 Y, 윗선 Ascent, 아랫선 Descent)와 문자열을 수집합니다.
    /// </summary>
    internal class PdfTextGeometryListener : IRenderListener
    {
        private readonly Rectangle _region;

        public class Chunk
        {
            public float StartX, EndX, BaselineY, AscentY, DescentY;
            public string Text;
        }

        /// <summary>
        /// Chunks is never cleared, so reusing one instance across parses mixes their results.
        /// </summary>
        public List<Chunk> Chunks { get; } = new List<Chunk>();

        public PdfTextGeometryListener(Rectangle region)
        {
            _region = region;
        }

        public void BeginTextBlock() { }
        public void EndTextBlock() { }

        public void RenderImage(ImageRenderInfo renderInfo) { }

        public void RenderText(TextRenderInfo renderInfo)
        {
            string text = renderInfo.GetText();
            // Null or empty fragments are dropped before any geometry is read.
            if (string.IsNullOrEmpty(text)) return;

            LineSegment baseline = renderInfo.GetBaseline();
            LineSegment ascent = renderInfo.GetAscentLine();
            LineSegment descent = renderInfo.GetDescentLine();

            Vector s = baseline.GetStartPoint();
            Vector e = baseline.GetEndPoint();

            float startX = s[Vector.I1];
            float endX = e[Vector.I1];
            float baselineY = s[Vector.I2];
            float ascentY = ascent.GetStartPoint()[Vector.I2];
            float descentY = descent.GetStartPoint()[Vector.I2];

            // The fragment's centre decides membership: startX 100 and endX 140 give midX 120, so
            // with Right 130 the fragment is kept even though it runs past the edge.
            float midX = (startX + endX) / 2f;
            float midY = (ascentY + descentY) / 2f;

            // Points exactly on the border count as inside.
            if (midX < _region.Left || midX > _region.Right ||
                midY < _region.Bottom || midY > _region.Top)
                return;

            Chunks.Add(new Chunk
            {
                StartX = startX,
                EndX = endX,
                BaselineY = baselineY,
                AscentY = ascentY,
                DescentY = descentY,
                Text = text
            });
        }
    }
}
