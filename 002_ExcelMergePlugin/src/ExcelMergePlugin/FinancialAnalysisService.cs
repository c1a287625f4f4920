/*
 * Data holders for financial analysis: item values per period with their sources, a parsed dataset
 * keyed by item name with warnings and a count of recognized rows, an analysis intent, per-metric
 * results, and the overall result with the local summary and AI prompt text. No parsing or
 * calculation happens here.
 */
using System;
using System.Collections.Generic;

namespace ExcelMergePlugin
{
    /// <summary>单个科目/项目的本期与上期数值及来源。</summary>
    public sealed class FinancialPeriodValues
    {
        public string Name { get; set; }
        /// <summary>本期列：余额表为期末余额，利润表为本期金额。</summary>
        public double? Current { get; set; }
        public double? Previous { get; set; }
        public string CurrentSource { get; set; }
        public string PreviousSource { get; set; }
    }

    /// <summary>标准化后的解析数据与风险告警。</summary>
    public sealed class FinancialDataSet
    {
        /// <summary>
        /// Keys ignore case, so "Cash" and "cash" refer to the same entry.
        /// </summary>
        public Dictionary<string, FinancialPeriodValues> Items { get; set; } =
            new Dictionary<string, FinancialPeriodValues>(StringComparer.OrdinalIgnoreCase);
        public List<string> Warnings { get; set; } = new List<string>();
        public int RecognizedRows { get; set; }
        /// <summary>
        /// Default column labels, which stay as they are unless the parser overwrites them.
        /// </summary>
        public string CurrentPeriodLabel { get; set; } = "本期/期末";
        public string PreviousPeriodLabel { get; set; } = "上期/期初";

        /// <summary>
        /// Returns null for an unknown key instead of throwing, so callers must check for null.
        /// </summary>
        public FinancialPeriodValues Get(string key)
        {
            FinancialPeriodValues value;
            return Items.TryGetValue(key, out value) ? value : null;
        }
    }

    /// <summary>分析意图：指标分类与说明。</summary>
    public sealed class FinancialAnalysisIntent
    {
        public List<string> Categories { get; } = new List<string>();
        public string Description { get; set; }
    }

    /// <summary>单项财务指标计算结果。</summary>
    public sealed class FinancialMetricResult
    {
        public string Category { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Nullable, so a metric can carry no number while Status, Process and FormattedValue still
        /// describe it.
        /// </summary>
        public double? Value { get; set; }
        public string Unit { get; set; }
        public string Formula { get; set; }
        public string Process { get; set; }
        public string Status { get; set; }
        public string Reference { get; set; }
        public string FormattedValue { get; set; }
    }

    /// <summary>本地分析与可选 AI 总结提示词。</summary>
    public sealed class FinancialAnalysisResult
    {
        public List<FinancialMetricResult> Metrics { get; } = new List<FinancialMetricResult>();
        public List<string> Warnings { get; set; } = new List<string>();
        public string LocalSummary { get; set; }
        public string AIPrompt { get; set; }
    }
}
