namespace ExcelMergePlugin
{
    /// <summary>Order matches the operator column of 多条件统计 and the ints saved with a query.</summary>
    public enum CompareOperator { Equal, GreaterThan, LessThan, NotEqual, Contains, DateRange, GreaterOrEqual, LessOrEqual }
}
