namespace ExcelMergePlugin
{
    /// <summary>One row of 多区域复制: the source snapshot taken when it was picked, and the target's top-left cell.</summary>
    public class RegionCopyItem
    {
        public string SourceAddress { get; set; }
        public string SourceSheetName { get; set; }
        public int SourceRows { get; set; }
        public int SourceCols { get; set; }
        public object[,] SourceData { get; set; }
        public string TargetAddress { get; set; }
    }
}
