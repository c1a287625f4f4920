/*
 * Carries a comment's cell address as a single settable string.
 */
using Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 批注信息类
    /// </summary>
    public class CommentInfo
    {
        public string Address { get; set; }
    }
}
