/*
 * Mutable settings for one search condition: the condition's address, the sheet, range and column
 * to match, the comparison operator, data type, case flag and logic operator. ConditionValue and
 * ConditionValue2 hold the values themselves.
 */
using System;

namespace ExcelMergePlugin
{
    public class SearchCondition
    {
        public int Index { get; set; }
        public string ConditionAddress { get; set; } = "";
        public string SearchWorksheet { get; set; } = "";
        public string SearchRange { get; set; } = "";
        public string MatchColumn { get; set; } = "";
        public CompareOperator Operator { get; set; }
        public ConditionDataType DataType { get; set; }
        public bool CaseSensitive { get; set; }
        public LogicOperator Logic { get; set; }
        public object ConditionValue { get; set; }
        public object ConditionValue2 { get; set; }
    }
}
