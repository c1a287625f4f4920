/*
 * Turns a block of spreadsheet cells into standardized financial line items, computes solvency,
 * turnover, profitability, growth and cash-flow metrics from them, and builds a local summary plus
 * a prompt text for a language model. ParseSelection finds the item-name column by counting cells
 * that match the alias table, picks current and comparison period columns from header cues or
 * numeric density, and stores each item's two values with their cell addresses.
 * IsFinancialAnalysisRequest and RecognizeIntent read the request text. Calculate uses the intent
 * to choose categories, runs each matching MetricDefinition on the FinancialDataSet from
 * ParseSelection, and returns the metrics, summary and prompt. The static Definitions and
 * CategoryKeywords tables are shared by parsing, labelling and metric selection.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ExcelMergePlugin
{
    /// <summary>
    /// 财务体检技能：先由确定性 C# 代码读取选区并计算指标，再把标准化数据与可复核过程交给模型组织语言。
    /// </summary>
    public static class FinancialAnalysisSkill
    {
        /// <summary>
        /// One line-item type: Key is the internal identifier used by metrics, Name is the display
        /// label used in warnings and prompts, and Aliases are the cell texts that map to Key after
        /// Normalize; Name itself is matched only when it is also listed among Aliases.
        /// </summary>
        private sealed class ItemDefinition
        {
            public string Key;
            public string Name;
            public string[] Aliases;
            public ItemDefinition(string key, string name, params string[] aliases) { Key = key; Name = name; Aliases = aliases; }
        }

        /// <summary>
        /// Descriptive metadata plus a Calculate delegate that takes the whole data set and returns
        /// a finished result, including its status when inputs are missing or a denominator is
        /// zero.
        /// </summary>
        private sealed class MetricDefinition
        {
            public string Category;
            public string Name;
            public string Unit;
            public string Formula;
            public string Reference;
            public Func<FinancialDataSet, FinancialMetricResult> Calculate;
        }

        /// <summary>
        /// Key order matters for aliases shared by two entries: BuildAliasMap lets later entries
        /// overwrite earlier ones, so "利息费用", listed under both finance_expense and
        /// interest_expense, resolves to interest_expense.
        /// </summary>
        private static readonly ItemDefinition[] Definitions = new ItemDefinition[]
        {
            new ItemDefinition("current_assets", "流动资产", "流动资产合计", "流动资产"),
            new ItemDefinition("inventory", "存货", "存货净额", "存货"),
            new ItemDefinition("monetary_funds", "货币资金", "货币资金", "现金及现金等价物", "库存现金"),
            new ItemDefinition("current_liabilities", "流动负债", "流动负债合计", "流动负债"),
            new ItemDefinition("total_liabilities", "负债合计", "负债总额", "总负债", "负债合计"),
            new ItemDefinition("total_assets", "资产总计", "资产合计", "总资产", "资产总计"),
            new ItemDefinition("total_equity", "所有者权益合计", "股东权益合计", "净资产", "所有者权益合计", "股东权益合计"),
            new ItemDefinition("accounts_receivable", "应收账款", "应收账款净额", "应收账款"),
            new ItemDefinition("accounts_payable", "应付账款", "应付账款净额", "应付账款"),
            new ItemDefinition("revenue", "营业收入", "主营业务收入", "销售收入", "营业收入"),
            new ItemDefinition("operating_cost", "营业成本", "主营业务成本", "销售成本", "营业成本"),
            new ItemDefinition("operating_profit", "营业利润", "营业利润"),
            new ItemDefinition("net_profit", "净利润", "归属于母公司所有者的净利润", "归母净利润", "净利润"),
            new ItemDefinition("finance_expense", "财务费用", "利息费用", "财务费用"),
            new ItemDefinition("interest_expense", "利息费用", "利息支出", "利息费用"),
            new ItemDefinition("total_profit", "利润总额", "利润总额"),
            new ItemDefinition("cost_expense", "成本费用总额", "成本费用合计", "成本费用总额"),
            new ItemDefinition("operating_cash_flow", "经营活动现金流量净额", "经营活动产生的现金流量净额", "经营现金流净额", "经营活动现金流量净额"),
            new ItemDefinition("cash_received_sales", "销售商品提供劳务收到的现金", "销售商品、提供劳务收到的现金", "销售收现", "销售商品提供劳务收到的现金"),
            new ItemDefinition("capex", "购建固定资产等支付的现金", "购建固定资产、无形资产和其他长期资产支付的现金", "资本性支出", "购建固定资产等支付的现金")
        };

        /// <summary>
        /// Keys must match the Category strings used in BuildMetrics exactly, because Calculate
        /// keeps a metric only if its Category is one of the recognized keys; matching is
        /// substring-based on the lowercased request, which is why "roe" and "roa" are lowercase
        /// here.
        /// </summary>
        private static readonly Dictionary<string, string[]> CategoryKeywords = new Dictionary<string, string[]>
        {
            { "偿债能力", new[] { "偿债", "还债", "负债", "杠杆", "风险", "流动比率", "速动比率", "资产负债率", "利息保障" } },
            { "营运能力", new[] { "营运", "周转", "效率", "回款", "账期", "存货", "资产利用" } },
            { "盈利能力", new[] { "盈利", "赚钱", "利润", "毛利", "净利", "收益率", "回报率", "roe", "roa" } },
            { "成长能力", new[] { "成长", "增长", "增速", "同比", "发展", "扩张" } },
            { "现金流", new[] { "现金流", "收现", "造血", "自由现金", "现金含量" } }
        };

        /// <summary>
        /// Accepts either a zero-based array or the one-based arrays that Excel interop returns;
        /// throws ArgumentException when no item column, no numeric column or no recognized row can
        /// be found, and otherwise returns a data set whose warnings list is capped.
        /// </summary>
        public static FinancialDataSet ParseSelection(object[,] values)
        {
            if (values == null) throw new ArgumentNullException("values");
            // Rebasing to zero lets every loop below index from 0 regardless of the source array's
            // bounds.
            values = NormalizeSelectionArray(values);

            var data = new FinancialDataSet();
            int rows = values.GetLength(0);
            int columns = values.GetLength(1);
            if (rows == 0 || columns == 0) throw new ArgumentException("选区为空，请重新选择财务数据。", "values");

            Dictionary<string, string> aliasMap = BuildAliasMap();
            // Per-column count of cells that resolve to a known item; the column with the most
            // hits is taken as the item-name column.
            int[] recognized = new int[columns];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                    if (ResolveKey(values[r, c], aliasMap) != null) recognized[c]++;

            // Array.IndexOf returns the first column holding the maximum, so on a tie the leftmost
            // column wins; for counts {0, 5, 5} the item column is 1.
            int itemColumn = Array.IndexOf(recognized, recognized.Max());
            if (recognized[itemColumn] == 0)
                throw new ArgumentException("未识别到财务项目。请在选区中包含“流动资产、营业收入、净利润”等项目名称列。");

            // Header cues such as 期末 or 期初 are searched in the first eight rows; a cue found
            // inside the item column itself is discarded below, as is a previous column that
            // coincides with the current one.
            int currentColumn = FindPeriodColumn(values, rows, columns, true);
            int previousColumn = FindPeriodColumn(values, rows, columns, false);
            if (currentColumn == itemColumn) currentColumn = -1;
            if (previousColumn == itemColumn || previousColumn == currentColumn) previousColumn = -1;

            // Without a current-period header, the first qualifying numeric column (left to right)
            // becomes current and the second, if any, becomes previous, but only when no previous
            // header was found.
            if (currentColumn < 0)
            {
                var numericColumns = GetNumericColumns(values, rows, columns, itemColumn);
                if (numericColumns.Count == 0) throw new ArgumentException("未识别到数值列。请把本期/期末数据一并纳入选区。");
                currentColumn = numericColumns[0];
                if (previousColumn < 0 && numericColumns.Count > 1) previousColumn = numericColumns[1];
            }
            else if (previousColumn < 0)
            {
                // When only the current header was found, the comparison period falls back to the
                // leftmost other numeric column, or -1 if there is none; the nullable cast lets
                // FirstOrDefault distinguish "none" from column 0.
                previousColumn = GetNumericColumns(values, rows, columns, itemColumn)
                    .Where(c => c != currentColumn)
                    .Select(c => (int?)c)
                    .FirstOrDefault() ?? -1;
            }

            // The label is the first non-numeric text in the column's top rows, so a header like
            // "2023年末" becomes the period name shown in the summary and prompt.
            data.CurrentPeriodLabel = FindPeriodLabel(values, rows, currentColumn, true);
            if (previousColumn >= 0) data.PreviousPeriodLabel = FindPeriodLabel(values, rows, previousColumn, false);
            else data.Warnings.Add("未识别到上期/期初列；需要比较期或平均余额的指标将标记为不可计算。");

            // Only rows whose item cell resolves to a known key are read; all other rows,
            // including header rows, are skipped silently.
            for (int r = 0; r < rows; r++)
            {
                string key = ResolveKey(values[r, itemColumn], aliasMap);
                if (key == null) continue;

                // The first row for a key wins; later rows with the same key produce a warning and
                // are ignored, so a sheet listing 净利润 twice keeps only the upper one.
                if (data.Items.ContainsKey(key))
                {
                    data.Warnings.Add("项目“" + Definitions.First(d => d.Key == key).Name + "”重复，已跳过后续重复行，请检查选区。");
                    continue;
                }

                var item = new FinancialPeriodValues
                {
                    Name = Definitions.First(d => d.Key == key).Name,
                    Current = ParseNumber(values[r, currentColumn]),
                    CurrentSource = CellAddress(r, currentColumn, values),
                    Previous = previousColumn < 0 ? (double?)null : ParseNumber(values[r, previousColumn]),
                    PreviousSource = previousColumn >= 0 ? CellAddress(r, previousColumn, values) : ""
                };
                // An item with no parsable number in either period is still stored, with null
                // values, so metrics report it as missing rather than treating it as zero.
                if (!item.Current.HasValue && !item.Previous.HasValue)
                    data.Warnings.Add("项目“" + item.Name + "”未识别到有效数字，仍按缺失数据处理。");
                data.Items.Add(key, item);
                data.RecognizedRows++;
            }

            if (data.RecognizedRows == 0) throw new ArgumentException("选区中没有可计算的财务数据，请检查项目名称和数值格式。");
            // Keeps the first eight warnings and replaces the rest with one count line; with 11
            // warnings, 3 are removed and the ninth entry reads that 3 were omitted.
            if (data.Warnings.Count > 8)
            {
                int omitted = data.Warnings.Count - 8;
                data.Warnings.RemoveRange(8, omitted);
                data.Warnings.Add("其余 " + omitted + " 条解析提示已省略。");
            }
            return data;
        }

        /// <summary>
        /// Copies an array whose lower bounds are not zero into a new zero-based array of the same
        /// size; zero-based input is returned as is.
        /// </summary>
        private static object[,] NormalizeSelectionArray(object[,] values)
        {
            int firstRow = values.GetLowerBound(0);
            int firstColumn = values.GetLowerBound(1);
            if (firstRow == 0 && firstColumn == 0) return values;

            int rows = values.GetLength(0);
            int columns = values.GetLength(1);
            var normalized = new object[rows, columns];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < columns; c++)
                    normalized[r, c] = values.GetValue(r + firstRow, c + firstColumn);
            return normalized;
        }

        /// <summary>
        /// Returns true only when the text contains a finance term (or the whole word roe/roa) and
        /// also an analysis or data cue; for example "什么是流动比率" returns false as a definitional
        /// question, while "分析一下我的流动比率" returns true.
        /// </summary>
        public static bool IsFinancialAnalysisRequest(string request)
        {
            string q = (request ?? "").Trim().ToLowerInvariant();
            if (q.Length == 0) return false;
            string[] dataCues = { "选区", "报表", "数据", "我的", "公司", "企业", "本期", "上期", "这张表", "这些" };
            // A question that starts like a definition request is rejected unless it also points
            // at the user's own data, such as "解释一下这张表的利润".
            if ((new[] { "什么是", "什么叫", "解释", "介绍", "定义", "怎么理解", "如何理解", "怎么计算", "如何计算" }).Any(q.StartsWith) && !dataCues.Any(q.Contains))
                return false;
            bool hasFinanceWord = new[] { "财务", "报表", "资产负债", "偿债", "流动比率", "速动比率", "现金比率", "营运能力", "盈利能力", "赚钱能力", "成长能力", "现金流", "净利润", "营业收入", "营业成本", "利润率", "毛利率", "净利率", "周转率", "周转天数", "权益乘数", "利息保障倍数", "销售收现比率", "自由现金流", "综合体检", "盈利", "利润", "周转", "增长情况" }.Any(q.Contains) || Regex.IsMatch(q, "\\b(roe|roa)\\b");
            if (!hasFinanceWord) return false;
            string[] analysisCues = { "分析", "体检", "计算", "看看", "评估", "诊断", "解读", "对比", "指标", "风险", "能力", "情况", "怎么样", "如何", "多少", "快慢", "好不好", "综合分析" };
            return analysisCues.Any(q.Contains) || dataCues.Any(q.Contains);
        }
        /// <summary>
        /// Collects every category with at least one keyword in the request; when none match, all
        /// five categories are selected and the description becomes 综合体检, so an empty request
        /// yields a full check-up.
        /// </summary>
        public static FinancialAnalysisIntent RecognizeIntent(string request)
        {
            string q = (request ?? "").Trim().ToLowerInvariant();
            var intent = new FinancialAnalysisIntent();
            foreach (var pair in CategoryKeywords)
                if (pair.Value.Any(keyword => q.Contains(keyword))) intent.Categories.Add(pair.Key);
            if (intent.Categories.Count == 0)
            {
                intent.Categories.AddRange(new[] { "偿债能力", "营运能力", "盈利能力", "成长能力", "现金流" });
                intent.Description = "综合体检";
            }
            else intent.Description = string.Join("、", intent.Categories);
            return intent;
        }
        /// <summary>
        /// The request is re-parsed for intent here, independent of IsFinancialAnalysisRequest;
        /// parse warnings are copied into the result before any metric runs.
        /// </summary>
        public static FinancialAnalysisResult Calculate(FinancialDataSet data, string request)
        {
            if (data == null) throw new ArgumentNullException("data");
            var intent = RecognizeIntent(request);
            var result = new FinancialAnalysisResult();
            result.Warnings.AddRange(data.Warnings);

            // Metrics keep the order in which BuildMetrics yields them; each delegate reads the
            // shared data set and returns its own result object.
            foreach (var m in BuildMetrics().Where(m => intent.Categories.Contains(m.Category)))
                result.Metrics.Add(m.Calculate(data));

            // A metric counts as calculated only when Value is set; every failure path in
            // Evaluate, AverageTurnover and Growth leaves Value null.
            int calculated = result.Metrics.Count(m => m.Value.HasValue);
            var summary = new StringBuilder();
            summary.AppendLine("已完成“" + intent.Description + "”分析：识别 " + data.RecognizedRows + " 个财务项目，计算 " + calculated + "/" + result.Metrics.Count + " 项指标。");
            summary.AppendLine("期间口径：" + data.CurrentPeriodLabel + "；比较期：" + data.PreviousPeriodLabel + "。周转率采用本期与上期平均余额。");
            AppendBasicObservations(result.Metrics, summary);
            if (calculated < result.Metrics.Count) summary.AppendLine("标记为“不可计算”的项目存在缺项或零分母，请补充对应期间数据，不以 0 代替缺失值。");
            summary.Append("参考口径仅用于一般性观察，实际判断应结合行业、企业阶段和会计政策。");
            result.LocalSummary = summary.ToString();
            result.AIPrompt = BuildAIPrompt(request, result.Metrics, data);
            return result;
        }

        /// <summary>
        /// Builds a case-insensitive lookup from normalized alias text to item key; duplicates
        /// across entries resolve to the last definition that lists the alias.
        /// </summary>
        private static Dictionary<string, string> BuildAliasMap()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in Definitions)
                foreach (string alias in item.Aliases)
                    map[Normalize(alias)] = item.Key;
            return map;
        }

        /// <summary>
        /// Tries an exact match first, then the longest alias that the cell text starts with;
        /// "营业收入（万元）" normalizes to "营业收入万元", misses exactly, and resolves to revenue by prefix.
        /// </summary>
        private static string ResolveKey(object cell, Dictionary<string, string> aliasMap)
        {
            string raw = Convert.ToString(cell, CultureInfo.InvariantCulture);
            string normalized = Normalize(raw);
            if (normalized.Length == 0) return null;
            string key;
            if (aliasMap.TryGetValue(normalized, out key)) return key;
            // Ordering by alias length makes "流动资产合计" beat "流动资产" when both are prefixes, though
            // both point to the same key here.
            return aliasMap.Where(pair => normalized.StartsWith(pair.Key, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(pair => pair.Key.Length)
                .Select(pair => pair.Value)
                .FirstOrDefault();
        }

        /// <summary>
        /// Strips spaces (including the full-width space), colons, commas, the enumeration comma,
        /// both kinds of parentheses, dashes, underscores and middle dots, then removes "其中" and
        /// lowercases; "其中：应收账款" becomes "应收账款", and null becomes an empty string.
        /// </summary>
        private static string Normalize(string text)
        {
            if (text == null) return "";
            return Regex.Replace(text, @"[\s　:：、，,（）()\-—_·]", "")
                .Replace("其中", "")
                .ToLowerInvariant();
        }

        /// <summary>
        /// Scans row by row, then column by column, and returns the first column whose normalized
        /// text contains any cue, so a cue in an earlier row takes precedence over one further left
        /// in a later row.
        /// </summary>
        private static int FindPeriodColumn(object[,] values, int rows, int columns, bool current)
        {
            string[] cues = current ? new[] { "期末", "本期", "本年", "年末", "本期数" } : new[] { "期初", "上期", "上年", "年初", "上期数" };
            for (int r = 0; r < Math.Min(rows, 8); r++)
                for (int c = 0; c < columns; c++)
                {
                    string text = Normalize(Convert.ToString(values[r, c], CultureInfo.InvariantCulture));
                    if (cues.Any(text.Contains)) return c;
                }
            return -1;
        }

        /// <summary>
        /// Returns non-item columns whose count of parsable numbers is at least half the best
        /// column's count (integer division, minimum 1), sorted by column index; counts 10, 6 and 3
        /// give a threshold of 5 and keep the first two.
        /// </summary>
        private static List<int> GetNumericColumns(object[,] values, int rows, int columns, int itemColumn)
        {
            var scored = new List<KeyValuePair<int, int>>();
            for (int c = 0; c < columns; c++)
            {
                if (c == itemColumn) continue;
                int count = 0;
                for (int r = 0; r < rows; r++)
                    if (ParseNumber(values[r, c]).HasValue) count++;
                if (count > 0) scored.Add(new KeyValuePair<int, int>(c, count));
            }
            return scored.Where(p => p.Value >= Math.Max(1, scored.Max(q => q.Value) / 2))
                .OrderBy(p => p.Key).Select(p => p.Key).ToList();
        }

        /// <summary>
        /// Falls back to a generic current or previous label when the column is absent or its first
        /// eight rows contain only numbers or blanks.
        /// </summary>
        private static string FindPeriodLabel(object[,] values, int rows, int column, bool current)
        {
            if (column < 0) return current ? "本期/期末" : "上期/期初";
            for (int r = 0; r < Math.Min(rows, 8); r++)
            {
                string text = Convert.ToString(values[r, column], CultureInfo.InvariantCulture)?.Trim();
                if (!string.IsNullOrEmpty(text) && !ParseNumber(values[r, column]).HasValue) return text;
            }
            return current ? "本期/期末" : "上期/期初";
        }

        /// <summary>
        /// Returns null for blanks, DBNull, NaN, infinity, dashes used as empty markers, and texts
        /// starting with "#", which covers Excel error strings such as "#N/A"; native numeric types
        /// are converted directly.
        /// </summary>
        private static double? ParseNumber(object value)
        {
            if (value == null || value == DBNull.Value) return null;
            if (value is double) { double dv = (double)value; return double.IsNaN(dv) || double.IsInfinity(dv) ? (double?)null : dv; }
            if (value is float || value is decimal || value is int || value is long || value is short) return Convert.ToDouble(value, CultureInfo.InvariantCulture);

            string text = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim();
            if (string.IsNullOrEmpty(text) || text == "-" || text == "--" || text == "—" || text.StartsWith("#")) return null;
            // Accounting-style parentheses mark a negative value: "(1,234.50)" loses its commas
            // and brackets, parses as 1234.5 and becomes -1234.5.
            bool negative = (text.StartsWith("(") && text.EndsWith(")")) || (text.StartsWith("（") && text.EndsWith("）"));
            bool percent = text.Contains("%") || text.Contains("％");
            // Currency signs and the 元 and 万元 suffixes are stripped without rescaling, so amounts
            // stay in the selection's own units.
            text = text.Replace(",", "").Replace("，", "").Replace("¥", "").Replace("￥", "")
                .Replace("万元", "").Replace("元", "").Replace("%", "").Replace("％", "")
                .Replace("(", "").Replace(")", "").Replace("（", "").Replace("）", "").Trim();
            double parsed;
            // Invariant culture is tried first, then zh-CN; text that fails both returns null.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)
                && !double.TryParse(text, NumberStyles.Float, CultureInfo.GetCultureInfo("zh-CN"), out parsed))
                return null;
            if (negative) parsed = -parsed;
            // Percent text is scaled to a fraction, so "12%" returns 0.12; numeric cells already
            // stored as fractions are not touched.
            if (percent) parsed /= 100d;
            return parsed;
        }

        /// <summary>
        /// Converts a zero-based index into an A1-style address, adding the array's lower bound
        /// when it is above 1 and 1 otherwise; the loop is bijective base 26, so column index 27
        /// becomes 28, giving "B" then "A", i.e. "AB".
        /// </summary>
        private static string CellAddress(int row, int column, object[,] values)
        {
            int excelRow = row + Math.Max(1, values.GetLowerBound(0));
            int excelColumn = column + Math.Max(1, values.GetLowerBound(1));
            var name = new StringBuilder();
            while (excelColumn > 0)
            {
                excelColumn--;
                name.Insert(0, (char)('A' + excelColumn % 26));
                excelColumn /= 26;
            }
            return name + excelRow.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Shared evaluator for single-period formulas: reads the required keys from the current
        /// period, or from the previous period when previous is true, reports all missing inputs
        /// together, and otherwise runs the calculation and records a substitution trace.
        /// </summary>
        private static FinancialMetricResult Evaluate(FinancialDataSet data, string category, string name, string unit, string formula,
            string reference, string[] required, Func<Dictionary<string, double>, double> calculation, bool previous = false)
        {
            var result = new FinancialMetricResult { Category = category, Name = name, Unit = unit, Formula = formula, Reference = reference, Status = "已计算" };
            var variables = new Dictionary<string, double>();
            var missing = new List<string>();
            var substitutions = new List<string>();
            foreach (string key in required)
            {
                var item = data.Get(key);
                // A key absent from the data set and a key with a null value both count as
                // missing.
                double? value = previous ? item?.Previous : item?.Current;
                string label = Definitions.First(d => d.Key == key).Name;
                if (!value.HasValue) missing.Add(label + (previous ? "（上期/期初）" : "（本期/期末）"));
                else
                {
                    // Previous-period values are stored under key + "_previous", which is the name
                    // Growth's second delegate reads; current values use the bare key.
                    variables.Add(key + (previous ? "_previous" : ""), value.Value);
                    substitutions.Add(label + "=" + value.Value.ToString("N2", CultureInfo.InvariantCulture));
                }
            }
            if (missing.Count > 0)
            {
                result.Status = "不可计算：缺少 " + string.Join("、", missing);
                result.FormattedValue = "—";
                result.Process = result.Status;
                return result;
            }
            double numeric;
            // Calculations call Denominator, which throws DivideByZeroException for near-zero
            // divisors; that exception becomes a "分母为 0" status instead of propagating.
            try { numeric = calculation(variables); }
            catch (DivideByZeroException)
            {
                result.Status = "不可计算：分母为 0";
                result.FormattedValue = "—";
                result.Process = result.Status + "；" + string.Join("；", substitutions);
                return result;
            }
            // Catches results that are NaN or infinite without coming from Denominator, for
            // example from extreme inputs, and marks them as not calculable.
            if (double.IsNaN(numeric) || double.IsInfinity(numeric))
            {
                result.Status = "不可计算：分母为 0 或数值无效";
                result.FormattedValue = "—";
                result.Process = result.Status;
                return result;
            }
            result.Value = numeric;
            // Percent metrics use the P2 format, which multiplies by 100, so a ratio of 0.4567
            // displays as 45.67 with a percent sign; all other units display with two decimals.
            result.FormattedValue = unit == "%" ? numeric.ToString("P2", CultureInfo.InvariantCulture) : numeric.ToString("N2", CultureInfo.InvariantCulture);
            result.Process = string.Join("；", substitutions) + "；结果=" + result.FormattedValue;
            return result;
        }

        /// <summary>
        /// Any absolute value below 1e-10 is treated as zero so that near-zero denominators are
        /// never divided by.
        /// </summary>
        private static double Denominator(double value)
        {
            if (Math.Abs(value) < 1e-10) throw new DivideByZeroException();
            return value;
        }

        /// <summary>
        /// Turnover is the numerator's current value divided by the mean of the balance item's
        /// current and previous values; with revenue 1200 and receivables 100 and 140, the average
        /// is 120 and the result is 10.00 次.
        /// </summary>
        private static FinancialMetricResult AverageTurnover(FinancialDataSet data, string name, string numerator, string balance,
            string formula, string reference, bool costNumerator = false)
        {
            var balanceItem = data.Get(balance);
            var previousBalanceItem = data.Get(balance);
            var current = data.Get(numerator);
            var result = new FinancialMetricResult { Category = "营运能力", Name = name, Unit = "次", Formula = formula, Reference = reference, Status = "已计算" };
            var missing = new List<string>();
            // Missing inputs are all listed together, labelled 本期, 期末 and 期初, before any
            // arithmetic is done.
            if (current == null || !current.Current.HasValue) missing.Add(Definitions.First(d => d.Key == numerator).Name + "（本期）");
            if (balanceItem == null || !balanceItem.Current.HasValue) missing.Add(Definitions.First(d => d.Key == balance).Name + "（期末）");
            if (previousBalanceItem == null || !previousBalanceItem.Previous.HasValue) missing.Add(Definitions.First(d => d.Key == balance).Name + "（期初）");
            if (missing.Count > 0)
            {
                result.Status = "不可计算：缺少 " + string.Join("、", missing);
                result.FormattedValue = "—";
                result.Process = result.Status;
                return result;
            }
            // Both balance readings come from the same item: the ending value is its Current, the
            // opening value its Previous.
            double average = (balanceItem.Current.Value + previousBalanceItem.Previous.Value) / 2d;
            if (Math.Abs(average) < 1e-10)
            {
                result.Status = "不可计算：平均余额为 0";
                result.FormattedValue = "—";
                result.Process = result.Status;
                return result;
            }
            // Division is guarded by the near-zero check above, so no exception path is needed
            // here.
            double numeric = current.Current.Value / average;
            result.Value = numeric;
            result.FormattedValue = numeric.ToString("N2", CultureInfo.InvariantCulture);
            result.Process = "本期" + (costNumerator ? "成本" : "收入") + "=" + current.Current.Value.ToString("N2")
                + "；平均余额=(" + balanceItem.Current.Value.ToString("N2") + "+" + previousBalanceItem.Previous.Value.ToString("N2") + ")/2="
                + average.ToString("N2") + "；结果=" + result.FormattedValue + " 次";
            return result;
        }

        /// <summary>
        /// Yields metrics lazily in display order; Calculate filters this sequence by the requested
        /// categories.
        /// </summary>
        private static IEnumerable<MetricDefinition> BuildMetrics()
        {
            // Liquidity ratios use only current-period values; units of 倍 display as plain
            // two-decimal numbers.
            yield return Define("偿债能力", "流动比率", "倍", "流动资产÷流动负债", "一般观察：短期偿债缓冲，需结合行业。", new[] { "current_assets", "current_liabilities" }, v => v["current_assets"] / Denominator(v["current_liabilities"]));
            yield return Define("偿债能力", "速动比率", "倍", "(流动资产-存货)÷流动负债", "一般观察：剔除存货后的短期偿债能力。", new[] { "current_assets", "inventory", "current_liabilities" }, v => (v["current_assets"] - v["inventory"]) / Denominator(v["current_liabilities"]));
            yield return Define("偿债能力", "现金比率", "%", "货币资金÷流动负债", "一般观察：立即可动用资金的覆盖程度。", new[] { "monetary_funds", "current_liabilities" }, v => v["monetary_funds"] / Denominator(v["current_liabilities"]));
            yield return Define("偿债能力", "资产负债率", "%", "负债合计÷资产总计", "一般观察：财务杠杆与长期偿债压力。", new[] { "total_liabilities", "total_assets" }, v => v["total_liabilities"] / Denominator(v["total_assets"]));
            yield return Define("偿债能力", "产权比率", "倍", "负债合计÷所有者权益", "一般观察：债权资本相对自有资本的规模。", new[] { "total_liabilities", "total_equity" }, v => v["total_liabilities"] / Denominator(v["total_equity"]));
            yield return Define("偿债能力", "利息保障倍数", "倍", "(利润总额+利息费用)÷利息费用", "一般观察：经营利润对利息的覆盖能力。", new[] { "total_profit", "interest_expense" }, v => (v["total_profit"] + v["interest_expense"]) / Denominator(v["interest_expense"]));
            yield return Define("偿债能力", "现金流动负债比率", "%", "经营活动现金流量净额÷流动负债", "一般观察：经营现金对短期债务的保障。", new[] { "operating_cash_flow", "current_liabilities" }, v => v["operating_cash_flow"] / Denominator(v["current_liabilities"]));

            // Turnover metrics use AverageTurnover, so they need the balance item in both periods;
            // costNumerator only changes the wording of the process trace.
            yield return new MetricDefinition { Category = "营运能力", Name = "应收账款周转率", Unit = "次", Formula = "营业收入÷平均应收账款", Reference = "一般观察：越高通常回款越快。", Calculate = d => AverageTurnover(d, "应收账款周转率", "revenue", "accounts_receivable", "营业收入÷平均应收账款", "一般观察：越高通常回款越快。") };
            yield return new MetricDefinition { Category = "营运能力", Name = "存货周转率", Unit = "次", Formula = "营业成本÷平均存货", Reference = "一般观察：需结合备货周期和跌价风险。", Calculate = d => AverageTurnover(d, "存货周转率", "operating_cost", "inventory", "营业成本÷平均存货", "一般观察：需结合备货周期和跌价风险。", true) };
            yield return new MetricDefinition { Category = "营运能力", Name = "流动资产周转率", Unit = "次", Formula = "营业收入÷平均流动资产", Reference = "一般观察：流动资产创造收入的效率。", Calculate = d => AverageTurnover(d, "流动资产周转率", "revenue", "current_assets", "营业收入÷平均流动资产", "一般观察：流动资产创造收入的效率。") };
            yield return new MetricDefinition { Category = "营运能力", Name = "总资产周转率", Unit = "次", Formula = "营业收入÷平均总资产", Reference = "一般观察：整体资产使用效率。", Calculate = d => AverageTurnover(d, "总资产周转率", "revenue", "total_assets", "营业收入÷平均总资产", "一般观察：整体资产使用效率。") };
            yield return new MetricDefinition { Category = "营运能力", Name = "应付账款周转率", Unit = "次", Formula = "营业成本÷平均应付账款", Reference = "一般观察：供应商信用使用情况，并非越高越好。", Calculate = d => AverageTurnover(d, "应付账款周转率", "operating_cost", "accounts_payable", "营业成本÷平均应付账款", "一般观察：供应商信用使用情况，并非越高越好。", true) };

            yield return Define("盈利能力", "销售毛利率", "%", "(营业收入-营业成本)÷营业收入", "一般观察：产品或服务的基础盈利空间。", new[] { "revenue", "operating_cost" }, v => (v["revenue"] - v["operating_cost"]) / Denominator(v["revenue"]));
            yield return Define("盈利能力", "营业利润率", "%", "营业利润÷营业收入", "一般观察：主营经营活动的盈利水平。", new[] { "operating_profit", "revenue" }, v => v["operating_profit"] / Denominator(v["revenue"]));
            yield return Define("盈利能力", "销售净利率", "%", "净利润÷营业收入", "一般观察：每单位收入最终留下的净利润。", new[] { "net_profit", "revenue" }, v => v["net_profit"] / Denominator(v["revenue"]));
            yield return Define("盈利能力", "成本费用利润率", "%", "利润总额÷成本费用总额", "一般观察：成本费用投入产生利润的能力。", new[] { "total_profit", "cost_expense" }, v => v["total_profit"] / Denominator(v["cost_expense"]));
            // Return-on-average metrics reuse the turnover arithmetic; net profit 50 over equity
            // of 450 and 550 gives 50 / 500 = 10.00%.
            yield return AverageReturn("总资产净利率", "净利润÷平均资产总计", "net_profit", "total_assets", "盈利能力");
            yield return AverageReturn("净资产收益率", "净利润÷平均所有者权益", "net_profit", "total_equity", "盈利能力");

            // Each growth metric compares one item's two periods and cannot be computed when the
            // comparison column is absent.
            yield return Growth("营业收入增长率", "revenue");
            yield return Growth("营业利润增长率", "operating_profit");
            yield return Growth("净利润增长率", "net_profit");
            yield return Growth("总资产增长率", "total_assets");
            yield return Growth("所有者权益增长率", "total_equity");

            // Reads the operating cash flow directly; the identity calculation still goes through
            // Evaluate so a missing value gets the standard status.
            yield return new MetricDefinition { Category = "现金流", Name = "经营活动现金流量净额", Unit = "金额", Formula = "直接读取经营活动现金流量净额", Reference = "一般观察：持续为正通常有利于日常经营。", Calculate = d => Evaluate(d, "现金流", "经营活动现金流量净额", "金额", "直接读取经营活动现金流量净额", "一般观察：持续为正通常有利于日常经营。", new[] { "operating_cash_flow" }, v => v["operating_cash_flow"]) };
            yield return Define("现金流", "销售收现比率", "%", "销售商品、提供劳务收到的现金÷营业收入", "一般观察：收入转化为现金的程度。", new[] { "cash_received_sales", "revenue" }, v => v["cash_received_sales"] / Denominator(v["revenue"]));
            yield return Define("现金流", "净利润现金含量", "%", "经营活动现金流量净额÷净利润", "一般观察：利润的现金支撑程度。", new[] { "operating_cash_flow", "net_profit" }, v => v["operating_cash_flow"] / Denominator(v["net_profit"]));
            // The simplified free cash flow is a difference, not a ratio, so it can never hit a
            // zero-denominator status.
            yield return Define("现金流", "自由现金流（简化）", "金额", "经营活动现金流量净额-资本性支出", "一般观察：简化口径，不替代完整估值口径。", new[] { "operating_cash_flow", "capex" }, v => v["operating_cash_flow"] - v["capex"]);
        }

        /// <summary>
        /// Packs the arguments into a MetricDefinition whose Calculate delegate forwards them to
        /// Evaluate for the current period.
        /// </summary>
        private static MetricDefinition Define(string category, string name, string unit, string formula, string reference, string[] required,
            Func<Dictionary<string, double>, double> calculation)
        {
            return new MetricDefinition { Category = category, Name = name, Unit = unit, Formula = formula, Reference = reference,
                Calculate = d => Evaluate(d, category, name, unit, formula, reference, required, calculation) };
        }

        /// <summary>
        /// Growth is (current - previous) / |previous|; using the absolute base keeps the sign
        /// meaningful when the base is negative, so 120 against -100 gives 220 / 100 = 220.00%.
        /// </summary>
        private static MetricDefinition Growth(string name, string key)
        {
            string itemName = Definitions.First(d => d.Key == key).Name;
            return new MetricDefinition
            {
                Category = "成长能力",
                Name = name,
                Unit = "%",
                Formula = "(本期-上期)÷|上期|",
                Reference = "一般观察：需结合基期大小与行业周期。",
                Calculate = d =>
                {
                    // This first evaluation only checks that the current value exists; on failure
                    // its result, naming the missing 本期 value, is returned.
                    var current = Evaluate(d, "成长能力", name, "%", "(本期-上期)÷|上期|", "一般观察：需结合基期大小与行业周期。", new[] { key }, v => v[key]);
                    if (!current.Value.HasValue) return current;
                    // The second evaluation checks the previous value and provides the result
                    // object that is filled in below.
                    var previous = Evaluate(d, "成长能力", name, "%", "(本期-上期)÷|上期|", "一般观察：需结合基期大小与行业周期。", new[] { key }, v => v[key + "_previous"], true);
                    if (!previous.Value.HasValue) return previous;
                    double c = d.Get(key).Current.Value, p = d.Get(key).Previous.Value;
                    // A zero base yields a status of 上期为 0 instead of an infinite growth rate.
                    if (Math.Abs(p) < 1e-10) { previous.Status = "不可计算：上期为 0"; previous.FormattedValue = "—"; previous.Process = previous.Status; return previous; }
                    previous.Value = (c - p) / Math.Abs(p);
                    previous.FormattedValue = previous.Value.Value.ToString("P2", CultureInfo.InvariantCulture);
                    previous.Process = itemName + "：本期=" + c.ToString("N2") + "，上期=" + p.ToString("N2") + "；结果=" + previous.FormattedValue;
                    previous.Status = "已计算";
                    return previous;
                }
            };
        }

        /// <summary>
        /// Wraps AverageTurnover for profitability returns; the outcome is relabelled into the
        /// given category and shown as a percentage.
        /// </summary>
        private static MetricDefinition AverageReturn(string name, string formula, string numerator, string balance, string category)
        {
            return new MetricDefinition
            {
                Category = category, Name = name, Unit = "%", Formula = formula,
                Reference = "一般观察：采用平均余额，需结合杠杆和行业标准。",
                Calculate = d =>
                {
                    var result = AverageTurnover(d, name, numerator, balance, formula, "一般观察：采用平均余额，需结合杠杆和行业标准。");
                    // AverageTurnover always stamps 营运能力 and 次, so both are overwritten here for
                    // the return metrics.
                    result.Category = category; result.Unit = "%";
                    if (result.Value.HasValue)
                    {
                        result.Value = result.Value.Value;
                        result.FormattedValue = result.Value.Value.ToString("P2", CultureInfo.InvariantCulture);
                        result.Process = result.Process.Replace(" 次", "");
                    }
                    return result;
                }
            };
        }

        /// <summary>
        /// Adds one sentence per key metric (资产负债率, 销售净利率, operating cash flow) only when that
        /// metric was requested and calculated.
        /// </summary>
        private static void AppendBasicObservations(List<FinancialMetricResult> metrics, StringBuilder summary)
        {
            FinancialMetricResult leverage = metrics.FirstOrDefault(m => m.Name == "资产负债率" && m.Value.HasValue);
            if (leverage != null) summary.AppendLine("资产负债率为 " + leverage.FormattedValue + "，可结合行业杠杆水平观察长期偿债压力。");
            FinancialMetricResult profit = metrics.FirstOrDefault(m => m.Name == "销售净利率" && m.Value.HasValue);
            if (profit != null) summary.AppendLine("销售净利率为 " + profit.FormattedValue + "，反映每单位收入形成净利润的水平。");
            FinancialMetricResult cash = metrics.FirstOrDefault(m => m.Name == "经营活动现金流量净额" && m.Value.HasValue);
            // A negative operating cash flow adds a reminder to check how profit matches cash;
            // zero or positive is reported as a net inflow.
            if (cash != null) summary.AppendLine("经营活动现金流量净额为 " + cash.FormattedValue + (cash.Value < 0 ? "，本期为净流出，建议关注利润与现金的匹配。" : "，本期为净流入。"));
        }

        /// <summary>
        /// Builds a sectioned prompt: request, period basis, standardized item table, local metric
        /// table, warnings and task instructions, using full-width bars as column separators; a
        /// blank request is written as 综合财务体检.
        /// </summary>
        private static string BuildAIPrompt(string request, List<FinancialMetricResult> metrics, FinancialDataSet data)
        {
            var prompt = new StringBuilder();
            prompt.AppendLine("【用户需求】");
            prompt.AppendLine(string.IsNullOrWhiteSpace(request) ? "综合财务体检" : request.Trim());
            prompt.AppendLine("【分析口径】");
            prompt.AppendLine("本期/期末：" + data.CurrentPeriodLabel + "；上期/期初：" + data.PreviousPeriodLabel + "。金额单位与原始选区一致，缺失值不得按 0 处理。");
            prompt.AppendLine("【标准化科目金额】科目｜本期金额｜上期金额｜本期来源｜上期来源");
            // Items are sorted by display name so the table order does not depend on the order of
            // rows in the selection; null values print as 缺失 rather than 0.
            foreach (var item in data.Items.Values.OrderBy(item => item.Name))
                prompt.AppendLine(item.Name + "｜" + (item.Current.HasValue ? item.Current.Value.ToString("0.00", CultureInfo.InvariantCulture) : "缺失") + "｜" + (item.Previous.HasValue ? item.Previous.Value.ToString("0.00", CultureInfo.InvariantCulture) : "缺失") + "｜" + (item.CurrentSource ?? "-") + "｜" + (item.PreviousSource ?? "-"));
            prompt.AppendLine("【本地确定性指标】维度｜指标｜结果｜状态｜公式｜代入过程｜参考口径");
            // The unit suffix is left off for percent and amount metrics, because percent values
            // already carry the sign from P2 formatting and amounts carry no unit.
            foreach (var metric in metrics)
                prompt.AppendLine(metric.Category + "｜" + metric.Name + "｜" + metric.FormattedValue + (metric.Unit == "%" || metric.Unit == "金额" ? "" : metric.Unit)
                    + "｜" + metric.Status + "｜" + metric.Formula + "｜" + metric.Process + "｜" + metric.Reference);
            prompt.AppendLine("【数据警告】");
            // Warnings are joined one per line, or replaced by 无 when the list is empty.
            prompt.AppendLine(data.Warnings.Count == 0 ? "无" : string.Join(Environment.NewLine, data.Warnings));
            prompt.AppendLine("【分析任务】");
            // These instructions tell the model to ground each judgement in the listed figures and
            // to skip growth claims when there is no prior-period data, matching the
            // not-calculable statuses produced above.
            prompt.AppendLine("请围绕用户需求开展专业财务综合分析，不要逐项复述指标表。重点分析两期趋势、财务结构、科目与指标联动、经营风险及改进方向。综合体检应覆盖有数据支持的主要维度；专项问题以相关维度为主，无数据支撑的章节可省略。");
            prompt.AppendLine("每项重要判断须附对应科目、期间、金额或本地指标作为依据。严格区分数据事实、分析推断和待核实事项，不得把可能原因写成确定因果。建议须对应已发现的问题，给出优先顺序、具体动作和后续观察指标。没有上期数据不得判断增长或下降；数据不足时明确说明缺口及其对结论的影响。");
            return prompt.ToString();
        }
    }
}
