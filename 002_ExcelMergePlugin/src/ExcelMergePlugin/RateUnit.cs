namespace ExcelMergePlugin
{
    /// <summary>Annual and AnnualPercent are one value: a rate given per year, in percent.</summary>
    public enum RateUnit { Annual, AnnualPercent = Annual, Monthly }
}
