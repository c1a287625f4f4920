/*
 * Two ways to join conditions, with And as the zero default.
 */
namespace ExcelMergePlugin
{
    public enum LogicOperator { And, Or }
}
