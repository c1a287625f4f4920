/*
 * Plain data holders for a page orientation range, page number appearance, and a layout snapshot
 * of a document with a table of contents, whose computed members derive page counts and ranges
 * from physical page numbers.
 */
using Microsoft.Office.Interop.Word;
using System.Windows.Forms;

namespace AlmeRia
{
    internal sealed class PageOrientationSetting
    {
        public int StartPage { get; set; }
        public int EndPage { get; set; }
        public bool Landscape { get; set; }
    }


    internal sealed class PageNumberAppearanceSetting
    {
        public bool InHeader { get; set; }
        public QuickPageNumberFormat Format { get; set; }
        public WdParagraphAlignment Alignment { get; set; }
    }

    internal sealed class QuickTocLayoutSnapshot
    {
        public int TotalPages { get; set; }
        public int TocFirstPage { get; set; }
        public int BodyFirstPage { get; set; }
        public bool[] LandscapeByPage { get; set; }
        /// <summary>
        /// Pages before the body starts: TOC on page 2 and body on page 5 gives 3.
        /// </summary>
        public int TocPageCount { get { return BodyFirstPage - TocFirstPage; } }
        /// <summary>
        /// Inclusive count: 10 pages with the body starting on page 5 gives 6.
        /// </summary>
        public int BodyPageCount { get { return TotalPages - BodyFirstPage + 1; } }
        public int GetConfigurablePageCount(bool includeTocPages)
        {
            return includeTocPages ? (TotalPages - TocFirstPage + 1) : BodyPageCount;
        }

        public int GetFirstConfigurablePage(bool includeTocPages)
        {
            return includeTocPages ? TocFirstPage : BodyFirstPage;
        }

        public bool IsLandscape(int physicalPage)
        {
            // LandscapeByPage is indexed by 1-based physical page with index 0 unused, so covering
            // N pages needs N + 1 entries; page 0, pages past the array and a null array all read
            // as portrait.
            return LandscapeByPage != null && physicalPage >= 1 &&
                   physicalPage < LandscapeByPage.Length && LandscapeByPage[physicalPage];
        }
    }

    internal sealed class QuickTocLayoutPreviewData
    {
        public bool HasToc { get; set; }
        public QuickTocLayoutSnapshot IncludingToc { get; set; }
        public QuickTocLayoutSnapshot BodyOnly { get; set; }
    }
}
