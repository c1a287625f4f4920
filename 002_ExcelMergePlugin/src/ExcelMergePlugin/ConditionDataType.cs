/*
 * Five data kinds a condition can take, with Text as the zero default.
 */
namespace ExcelMergePlugin
{
    public enum ConditionDataType { Text, Numeric, Date, Boolean, Percentage }
}
