namespace ExcelMergePlugin
{
    /// <summary>LinkSheet and LinkToOriginal are one option: 与原表建立链接, the copies are formulas that link back to the source cells.</summary>
    public enum ColumnPrintTarget { NewSheet, CurrentSheet, LinkSheet, LinkToOriginal = LinkSheet }
}
