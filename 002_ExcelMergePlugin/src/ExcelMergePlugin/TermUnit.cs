namespace ExcelMergePlugin
{
    public enum TermUnit { Year, Month }
}
