namespace ExcelMergePlugin
{
    /// <summary>多条件统计的统计方式；顺序即统计方式下拉框的顺序。</summary>
    public enum StatType { Sum, Average, Count, Max, Min }
}
