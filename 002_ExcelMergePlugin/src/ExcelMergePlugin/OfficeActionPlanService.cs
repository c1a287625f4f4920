/*
 * Turns a target name into an instruction prompt for a language model, then parses and checks the
 * model's JSON reply as an OfficeActionPlan for Excel, Word or PowerPoint. Parse strips an
 * optional code fence and deserializes with JavaScriptSerializer. It rejects any key not listed in
 * ActionFields, copies each field with a strict type check, and finishes with Validate. Validate
 * checks the target, the action count and each action's type against the target, then applies
 * per-action rules such as A1 range shape and cell limits, value types, text lengths and format
 * fields. Every failure surfaces as a FormatException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ExcelMergePlugin
{
    /// <summary>
    /// Converts an AI-proposed collaboration plan into a bounded, typed command request.
    /// Unknown fields are rejected first so that a model response cannot acquire them
    /// through permissive deserialization.
    /// </summary>
    public static class OfficeActionPlanService
    {
        /// <summary>
        /// Matches a bounded A1 address with optional $ markers: groups 1 and 2 are the start
        /// column letters and row, groups 3 and 4 the optional end. Rows cannot start with 0, so
        /// "A0" and "A01" fail, and sheet names, whole rows or columns and defined names never
        /// match. Upper Excel limits are checked later in GetRangeShape, because the pattern allows
        /// up to "ZZZ" and seven-digit rows.
        /// </summary>
        private static readonly Regex RangePattern = new Regex(
            @"^\$?([A-Za-z]{1,3})\$?([1-9][0-9]{0,6})(?::\$?([A-Za-z]{1,3})\$?([1-9][0-9]{0,6}))?$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Exactly # plus six hex digits; short forms like "#FFF" and names like "red" are
        /// rejected.
        /// </summary>
        private static readonly Regex ColorPattern = new Regex(@"^#[0-9A-Fa-f]{6}$", RegexOptions.Compiled);
        /// <summary>
        /// Upper bound for plan.Actions, checked in Validate.
        /// </summary>
        private const int MaxActions = 10;
        /// <summary>
        /// Cell cap per range in GetRangeShape; the same value also bounds SlideNumber and the
        /// length of slide body text.
        /// </summary>
        private const int MaxRangeCells = 10000;
        /// <summary>
        /// Maps each lowercase action type to the exact JSON keys it may carry, always including
        /// "Type". ReadAction uses it to reject unknown keys, and Validate uses it to reject
        /// unknown types.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> ActionFields = CreateActionFields();

        /// <summary>
        /// Builds the model's instruction text for one target. NormalizeTarget runs first, so an
        /// unknown target throws FormatException and the final else branch only ever serves "ppt".
        /// </summary>
        public static string BuildSystemPrompt(string target)
        {
            target = NormalizeTarget(target);
            string surface;
            string example;
            // Each branch describes, in prompt text, the actions and limits that
            // IsActionForTarget, CreateActionFields and ValidateAction enforce, plus one sample
            // plan. The text guides the model, but parsing never relies on it being obeyed.
            if (target == "excel")
            {
                surface = "仅可生成以下 Excel 动作（只操作活动工作簿的活动工作表）：\n"
                    + "1. set_values：Range、Values；Values 是与范围行列数完全一致的二维数组，只允许字符串、有限数字、布尔值、null；字符串不得以 =、+、-、@ 开头，禁止任何公式。\n"
                    + "2. format_range：Range，以及可选 NumberFormat、Bold、Italic、FontSize、FontName、FontColor、FillColor、HorizontalAlignment；至少一个格式字段。颜色为 #RRGGBB，对齐仅 left/center/right。\n"
                    + "3. auto_fit_columns：Range。\n"
                    + "4. set_aggregate_formula：Cell（单个目标单元格）、Range（源范围）、Aggregate（sum/average/count/max/min）；不得输出其他公式，公式由本地生成。\n"
                    + "5. add_worksheet：Name。6. rename_worksheet：NewName（重命名活动工作表）。\n"
                    + "所有地址仅允许 A1 或 A1:B2 形式，可用 $，不得含工作表名、外部链接、整行整列或名称；每范围最多 10000 个单元格，且不得超出 Excel 行列上限。";
                example = "{\"Target\":\"excel\",\"Summary\":\"写入并汇总\",\"Actions\":[{\"Type\":\"set_values\",\"Range\":\"A1:B2\",\"Values\":[[\"项目\",\"金额\"],[\"收入\",100]]},{\"Type\":\"set_aggregate_formula\",\"Cell\":\"B3\",\"Range\":\"B2:B2\",\"Aggregate\":\"sum\"}]}";
            }
            else if (target == "word")
            {
                surface = "仅可生成以下 Word 动作（只操作当前活动文档/选区）：\n"
                    + "1. insert_text：Text。2. replace_in_selection：FindText、ReplacementText。\n"
                    + "3. format_selection：可选 Bold、Italic、FontSize、FontName、FontColor，至少一个字段；颜色为 #RRGGBB。\n"
                    + "4. insert_table：Rows、Columns，可选 Values；Values 若提供必须与表格行列一致，仅含字符串、有限数字、布尔值、null。Rows<=50，Columns<=20，单元格总数<=500。\n"
                    + "5. apply_heading：Level（1-9）。";
                example = "{\"Target\":\"word\",\"Summary\":\"插入标题和正文\",\"Actions\":[{\"Type\":\"apply_heading\",\"Level\":1},{\"Type\":\"insert_text\",\"Text\":\"财务分析\"}]}";
            }
            else
            {
                surface = "仅可生成以下 PPT 动作（只操作当前活动演示文稿）：\n"
                    + "1. add_slide：可选 Title、Text，在末尾新增标题和正文版式幻灯片。\n"
                    + "2. set_slide_text：SlideNumber（从 1 开始），以及 Title、Text 至少一项；分别替换标题或正文。\n"
                    + "3. format_slide_text：SlideNumber、Part（title/body/all），以及可选 Bold、Italic、FontSize、FontName、FontColor，至少一个格式字段；颜色为 #RRGGBB。";
                example = "{\"Target\":\"ppt\",\"Summary\":\"新增分析页\",\"Actions\":[{\"Type\":\"add_slide\",\"Title\":\"财务分析\",\"Text\":\"营业收入稳步增长\"}]}";
            }
            // The shared header fixes the root keys, the 1-10 action count and the PascalCase
            // field names that Parse later matches case-sensitively.
            return "你是 Office 动作计划生成器。目标固定为 " + target + "。只返回一个严格 JSON 对象，不要 Markdown、代码围栏、解释或额外文字。\n"
                + "根对象只能含 Target、Summary、Actions；Target 必须等于 " + target + "；Actions 为 1-10 项。动作对象只能含 Type 及该动作明确列出的字段，禁止未知动作、脚本、宏、命令、任意公式和其他应用操作。字段名严格使用 PascalCase，布尔值和数字不得写成字符串。\n"
                + surface
                + "\n仅依据用户要求生成可执行的最小计划，不要编造文档中不存在的数据。示例（仅示意字段格式）：" + example;
        }

        /// <summary>
        /// Parses the raw model reply; every rejection is a FormatException, including an invalid
        /// expectedTarget, which is checked before the response itself.
        /// </summary>
        public static OfficeActionPlan Parse(string response, string expectedTarget)
        {
            expectedTarget = NormalizeTarget(expectedTarget);
            if (response == null) throw new FormatException("AI 响应为空。");
            // Caps input at one million characters before any regex or JSON work.
            if (response.Length > 1000000) throw new FormatException("AI 响应超过大小限制。");
            string content = response.Trim();
            // Accepts only a fence wrapping the whole reply, optionally tagged json with case
            // ignored. The lazy body plus \z means "```json\n{...}\n```" yields just the object. A
            // fence with text before or after it, or a stray ``` inside unfenced text, is rejected
            // on the next line.
            Match fence = Regex.Match(content, @"\A```(?:json)?\s*(?<body>[\s\S]*?)\s*```\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            if (fence.Success) content = fence.Groups["body"].Value.Trim();
            else if (content.Contains("```")) throw new FormatException("代码围栏格式不正确。");

            Dictionary<string, object> root;
            try
            {
                // A new serializer per call; its length limit sits above the one-million-character
                // input cap, and the recursion limit bounds nesting depth.
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = 2000000;
                serializer.RecursionLimit = 32;
                // JSON arrays become ArrayList and objects become Dictionary<string, object>,
                // which is why later steps cast to those types.
                root = serializer.Deserialize<Dictionary<string, object>>(content);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidOperationException)
            {
                throw new FormatException("响应不是严格 JSON 动作计划。", ex);
            }
            // The JSON literal null deserializes to null rather than throwing, so it is caught
            // here.
            if (root == null) throw new FormatException("JSON 根节点必须是对象。");
            // Unknown keys are rejected before the required-key check, so a reply with both an
            // extra and a missing key reports the extra one.
            EnsureOnlyKeys(root, new[] { "Target", "Summary", "Actions" }, "计划");
            if (!root.ContainsKey("Target") || !root.ContainsKey("Summary") || !root.ContainsKey("Actions"))
                throw new FormatException("计划必须包含 Target、Summary、Actions。");

            OfficeActionPlan plan = new OfficeActionPlan();
            // NormalizeTarget here rejects any Target outside excel/word/ppt; matching it to
            // expectedTarget is left to Validate.
            plan.Target = NormalizeTarget(ReadString(root["Target"], "Target"));
            plan.Summary = ReadString(root["Summary"], "Summary").Trim();
            // An Actions value that is an object, string or null fails this cast. An empty array
            // passes here and is rejected by Validate's 1-10 count rule.
            ArrayList actions = root["Actions"] as ArrayList;
            if (actions == null) throw new FormatException("Actions 必须是数组。");
            foreach (object actionValue in actions)
            {
                Dictionary<string, object> action = actionValue as Dictionary<string, object>;
                if (action == null) throw new FormatException("每个动作必须是 JSON 对象。");
                plan.Actions.Add(ReadAction(action));
            }
            // Parse has already normalized Target and each Type; Validate repeats that and adds
            // the target match and all per-action rules.
            Validate(plan, expectedTarget);
            return plan;
        }

        /// <summary>
        /// Checks a plan whether it came from Parse or was built in code. It normalizes Target and
        /// each Type itself and writes the normalized values back into the plan.
        /// </summary>
        internal static void Validate(OfficeActionPlan plan, string expectedTarget)
        {
            if (plan == null) throw new FormatException("动作计划不能为空。");
            expectedTarget = NormalizeTarget(expectedTarget);
            plan.Target = NormalizeTarget(plan.Target);
            // Ordinal comparison of lowercased values, e.g. "Excel" from the model and "excel"
            // expected both become "excel" and match.
            if (!string.Equals(plan.Target, expectedTarget, StringComparison.Ordinal))
                throw new FormatException("动作计划目标与预期目标不一致。");
            // A null Summary passes this check.
            if (plan.Summary != null && plan.Summary.Length > 1000) throw new FormatException("Summary 过长。");
            if (plan.Actions == null || plan.Actions.Count < 1 || plan.Actions.Count > MaxActions)
                throw new FormatException("Actions 必须包含 1-10 个动作。");
            foreach (OfficeAction action in plan.Actions)
            {
                if (action == null || string.IsNullOrWhiteSpace(action.Type)) throw new FormatException("动作 Type 不能为空。");
                // Type is trimmed and lowercased in place before lookup, so " Set_Values " is
                // stored as "set_values".
                action.Type = action.Type.Trim().ToLowerInvariant();
                // Two tests: the type must be known at all, and it must belong to this target. For
                // example, insert_text in an excel plan fails here.
                if (!ActionFields.ContainsKey(action.Type) || !IsActionForTarget(plan.Target, action.Type))
                    throw new FormatException("目标 " + plan.Target + " 不支持动作 " + action.Type + "。");
                // The first action that breaks a rule ends validation with its exception.
                ValidateAction(plan.Target, action);
            }
        }

        /// <summary>
        /// Null becomes an empty string and then fails; surrounding spaces and case are ignored, so
        /// " PPT " returns "ppt".
        /// </summary>
        internal static string NormalizeTarget(string target)
        {
            string normalized = (target ?? "").Trim().ToLowerInvariant();
            if (normalized != "excel" && normalized != "word" && normalized != "ppt")
                throw new FormatException("Target 仅允许 excel、word、ppt。");
            return normalized;
        }

        /// <summary>
        /// Builds an OfficeAction from one JSON object. Type must be present and a string, and the
        /// key set is checked against ActionFields. Each value is then read with a type check
        /// matching its property: string, boolean, integer or the Values grid. Keys match
        /// case-sensitively, so "range" is rejected as unknown.
        /// </summary>
        private static OfficeAction ReadAction(Dictionary<string, object> fields)
        {
            if (!fields.ContainsKey("Type")) throw new FormatException("动作缺少 Type。");
            OfficeAction action = new OfficeAction();
            action.Type = ReadString(fields["Type"], "Type").Trim().ToLowerInvariant();
            HashSet<string> allowed;
            if (!ActionFields.TryGetValue(action.Type, out allowed)) throw new FormatException("未知动作 " + action.Type + "。");
            // After this, every key is allowed for the type, so the switch below only sees names
            // from ActionFields.
            EnsureOnlyKeys(fields, allowed, "动作 " + action.Type);

            foreach (KeyValuePair<string, object> pair in fields)
            {
                object value = pair.Value;
                switch (pair.Key)
                {
                    // Type was already read above.
                    case "Type": break;
                    case "Range": action.Range = ReadString(value, pair.Key); break;
                    case "Cell": action.Cell = ReadString(value, pair.Key); break;
                    case "Aggregate": action.Aggregate = ReadString(value, pair.Key); break;
                    case "Name": action.Name = ReadString(value, pair.Key); break;
                    case "NewName": action.NewName = ReadString(value, pair.Key); break;
                    case "Text": action.Text = ReadString(value, pair.Key); break;
                    case "FindText": action.FindText = ReadString(value, pair.Key); break;
                    case "ReplacementText": action.ReplacementText = ReadString(value, pair.Key); break;
                    case "Title": action.Title = ReadString(value, pair.Key); break;
                    case "Part": action.Part = ReadString(value, pair.Key); break;
                    case "NumberFormat": action.NumberFormat = ReadString(value, pair.Key); break;
                    case "FontName": action.FontName = ReadString(value, pair.Key); break;
                    case "FontColor": action.FontColor = ReadString(value, pair.Key); break;
                    case "FillColor": action.FillColor = ReadString(value, pair.Key); break;
                    case "HorizontalAlignment": action.HorizontalAlignment = ReadString(value, pair.Key); break;
                    case "Bold": action.Bold = ReadBoolean(value, pair.Key); break;
                    case "Italic": action.Italic = ReadBoolean(value, pair.Key); break;
                    // Integer fields accept JSON numbers with no fractional part, e.g. 12 or 12.0,
                    // and reject "12" or true; see ReadInteger.
                    case "FontSize": action.FontSize = ReadInteger(value, pair.Key); break;
                    case "Rows": action.Rows = ReadInteger(value, pair.Key); break;
                    case "Columns": action.Columns = ReadInteger(value, pair.Key); break;
                    case "Level": action.Level = ReadInteger(value, pair.Key); break;
                    case "SlideNumber": action.SlideNumber = ReadInteger(value, pair.Key); break;
                    // Values is only checked for shape and cell types later, in ValidateAction.
                    case "Values": action.Values = ReadValues(value); break;
                    // Reached only if a key allowed by ActionFields has no case here.
                    default: throw new FormatException("不支持的字段 " + pair.Key + "。");
                }
            }
            return action;
        }

        /// <summary>
        /// Applies the rules of one action type and normalizes Aggregate and Part in place.
        /// ValidateTextFormat then checks font and color fields for every type.
        /// </summary>
        private static void ValidateAction(string target, OfficeAction action)
        {
            switch (action.Type)
            {
                case "set_values":
                    {
                        int rows; int columns;
                        // GetRangeShape throws for a missing or invalid Range and returns its
                        // size, e.g. "A1:B2" gives 2 rows and 2 columns.
                        GetRangeShape(action.Range, out rows, out columns);
                        // ValidateValues first guarantees a non-empty rectangular grid, so
                        // Values[0] below exists and every row shares its column count.
                        // Formula-like strings are rejected for Excel.
                        ValidateValues(action.Values, true);
                        // The grid must match the range exactly: for "A1:B2", Values must be 2
                        // rows of 2 cells.
                        if (action.Values.Count != rows || action.Values[0].Count != columns)
                            throw new FormatException("set_values 的 Values 与 Range 行列数不一致。");
                        break;
                    }
                case "format_range":
                    {
                        int rows; int columns;
                        GetRangeShape(action.Range, out rows, out columns);
                        // NumberFormat is optional but limited to 100 characters when present.
                        ValidateOptionalText(action.NumberFormat, 100, "NumberFormat");
                        ValidateAlignment(action.HorizontalAlignment);
                        // Range-level fields (NumberFormat, alignment, fill) and the text format
                        // fields all count toward this requirement.
                        if (!HasRangeFormat(action)) throw new FormatException("format_range 至少需要一个格式字段。");
                        break;
                    }
                case "auto_fit_columns":
                    {
                        int rows; int columns;
                        // The shape is only computed to validate the address; the sizes are not
                        // used.
                        GetRangeShape(action.Range, out rows, out columns);
                        break;
                    }
                case "set_aggregate_formula":
                    {
                        int targetRows; int targetColumns;
                        // Cell is parsed with the range rules, so "B3" and "B3:B3" both pass as
                        // one cell, while "B3:C3" is 1 by 2 and fails.
                        GetRangeShape(action.Cell, out targetRows, out targetColumns);
                        if (targetRows != 1 || targetColumns != 1) throw new FormatException("Cell 必须是单个单元格。");
                        int rows; int columns;
                        GetRangeShape(action.Range, out rows, out columns);
                        // Aggregate is lowercased and stored back, so "SUM" becomes "sum"; no
                        // formula text is built here.
                        string aggregate = Required(action.Aggregate, "Aggregate").ToLowerInvariant();
                        if (aggregate != "sum" && aggregate != "average" && aggregate != "count" && aggregate != "max" && aggregate != "min")
                            throw new FormatException("Aggregate 仅允许 sum/average/count/max/min。");
                        action.Aggregate = aggregate;
                        break;
                    }
                case "insert_text":
                    // Text is required but may be empty; only the 100000-character limit applies.
                    ValidateOptionalText(Required(action.Text, "Text"), 100000, "Text");
                    break;
                case "replace_in_selection":
                    // Unlike insert_text, FindText must be non-empty; ReplacementText may be an
                    // empty string.
                    if (Required(action.FindText, "FindText").Length == 0) throw new FormatException("FindText 不能为空。");
                    ValidateOptionalText(action.FindText, 1000, "FindText");
                    ValidateOptionalText(Required(action.ReplacementText, "ReplacementText"), 100000, "ReplacementText");
                    break;
                case "format_selection":
                    if (!HasTextFormat(action)) throw new FormatException("format_selection 至少需要一个格式字段。");
                    break;
                case "insert_table":
                    // Rows and Columns are required and bounded separately, then their product is
                    // capped. For example, 25×20 = 500 passes but 30×20 = 600 fails.
                    if (action.Rows == null || action.Rows < 1 || action.Rows > 50)
                        throw new FormatException("insert_table 要求 Rows 1-50、Columns 1-20，且单元格总数不超过 500。");
                    if (action.Columns == null || action.Columns < 1 || action.Columns > 20)
                        throw new FormatException("insert_table 要求 Rows 1-50、Columns 1-20，且单元格总数不超过 500。");
                    int? cellCount = (action.Rows == null || action.Columns == null) ? (int?)null : action.Rows.Value * action.Columns.Value;
                    if (cellCount > 500) throw new FormatException("insert_table 要求 Rows 1-50、Columns 1-20，且单元格总数不超过 500。");
                    // Values are optional for a table; an empty list counts as absent.
                    if (action.Values != null && action.Values.Count > 0)
                    {
                        // rejectFormula is false here, so Word table cells may hold strings
                        // starting with =, +, - or @.
                        ValidateValues(action.Values, false);
                        // Rows and Columns are non-null at this point, so the grid is compared
                        // against the validated sizes.
                        if (action.Values.Count != action.Rows || action.Values[0].Count != action.Columns)
                            throw new FormatException("insert_table 的 Values 与表格行列数不一致。");
                    }
                    break;
                case "rename_worksheet":
                    ValidateSheetName(action.NewName, "NewName");
                    break;
                case "add_worksheet":
                    ValidateSheetName(action.Name, "Name");
                    break;
                case "apply_heading":
                    // A null Level is rejected, so a heading action always names its level.
                    if (action.Level == null || action.Level < 1 || action.Level > 9) throw new FormatException("Level 必须为 1-9。");
                    break;
                case "add_slide":
                    // add_slide accepts both Title and Text missing; only their lengths are
                    // limited.
                    ValidateSlideText(action.Title, action.Text);
                    break;
                case "set_slide_text":
                    ValidateSlideNumber(action.SlideNumber);
                    // At least one of Title or Text is needed; an empty string counts as present.
                    if (action.Title == null && action.Text == null) throw new FormatException("set_slide_text 至少需要 Title 或 Text。");
                    ValidateSlideText(action.Title, action.Text);
                    break;
                case "format_slide_text":
                    ValidateSlideNumber(action.SlideNumber);
                    // Part is required, lowercased and stored back, e.g. "Body" becomes "body".
                    string part = Required(action.Part, "Part").ToLowerInvariant();
                    if (part != "title" && part != "body" && part != "all") throw new FormatException("Part 仅允许 title/body/all。");
                    action.Part = part;
                    if (!HasTextFormat(action)) throw new FormatException("format_slide_text 至少需要一个格式字段。");
                    break;
                default:
                    throw new FormatException("未知动作 " + action.Type + "。");
            }
            // Runs after every type's own rules, so font size, font name and color limits apply
            // wherever those fields are set, including on plans built in code rather than parsed.
            ValidateTextFormat(action);
        }

        /// <summary>
        /// Null fields pass. FontSize must be 1-200, FontName non-blank and at most 100 characters,
        /// and colors must match ColorPattern.
        /// </summary>
        private static void ValidateTextFormat(OfficeAction action)
        {
            if (action.FontSize != null && (action.FontSize < 1 || action.FontSize > 200)) throw new FormatException("FontSize 必须为 1-200。");
            if (action.FontName != null && (action.FontName.Trim().Length == 0 || action.FontName.Length > 100)) throw new FormatException("FontName 无效。");
            if (action.FontColor != null && !ColorPattern.IsMatch(action.FontColor)) throw new FormatException("FontColor 必须为 #RRGGBB。");
            if (action.FillColor != null && !ColorPattern.IsMatch(action.FillColor)) throw new FormatException("FillColor 必须为 #RRGGBB。");
        }

        /// <summary>
        /// Parses an A1 address into row and column counts and enforces Excel limits; a null
        /// address raises the "Range" required-field error.
        /// </summary>
        private static void GetRangeShape(string address, out int rows, out int columns)
        {
            Match match = RangePattern.Match(Required(address, "Range"));
            if (!match.Success) throw new FormatException("范围仅允许有界 A1 地址，且不得指定工作表或外部工作簿。");
            int startColumn = ColumnNumber(match.Groups[1].Value);
            int startRow = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            // A single-cell address has no end groups, so the end equals the start and the shape
            // is 1×1.
            int endColumn = match.Groups[3].Success ? ColumnNumber(match.Groups[3].Value) : startColumn;
            int endRow = match.Groups[4].Success ? int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture) : startRow;
            // 1048576 rows and 16384 columns (column XFD) are the Excel sheet limits. Reversed
            // ranges such as "B2:A1" are rejected rather than swapped.
            if (startRow > 1048576 || endRow > 1048576 || startColumn > 16384 || endColumn > 16384 || endRow < startRow || endColumn < startColumn)
                throw new FormatException("范围超出 Excel 行列上限或起止顺序错误。");
            // Inclusive counts, e.g. "$B$2:D5" gives rows 5-2+1 = 4 and columns 4-2+1 = 3.
            rows = endRow - startRow + 1;
            columns = endColumn - startColumn + 1;
            // The product is taken in long because a full sheet, 1048576 × 16384 = 2^34, would
            // overflow int. For example, "A1:CV100" is 100 × 100 = 10000 and passes, and one more
            // row fails.
            if ((long)rows * (long)columns > MaxRangeCells) throw new FormatException("单个范围最多允许 10000 个单元格。");
        }

        /// <summary>
        /// Converts column letters in bijective base 26, where A is 1 and there is no zero digit.
        /// "AB" is 1×26+2 = 28, and "XFD" is (24×26+6)×26+4 = 16384. Input is only the 1-3 letters
        /// the regex captured.
        /// </summary>
        private static int ColumnNumber(string letters)
        {
            int result = 0;
            string normalized = letters.ToUpperInvariant();
            for (int i = 0; i < normalized.Length; i++) result = result * 26 + (normalized[i] - 'A' + 1);
            return result;
        }

        /// <summary>
        /// Requires a non-empty, rectangular grid whose cells are null, booleans, strings up to
        /// 32767 characters, or finite numbers of the listed numeric types. rejectFormula
        /// additionally bans strings whose first non-space character is =, +, - or @.
        /// </summary>
        private static void ValidateValues(List<List<object>> values, bool rejectFormula)
        {
            if (values == null || values.Count == 0) throw new FormatException("Values 不能为空。");
            // The first row sets the width; a null or empty first row fails immediately.
            int columns = values[0] == null ? 0 : values[0].Count;
            if (columns == 0) throw new FormatException("Values 每行至少包含一列。");
            foreach (List<object> row in values)
            {
                if (row == null || row.Count != columns) throw new FormatException("Values 必须是列数一致的二维数组。");
                foreach (object cell in row)
                {
                    if (cell == null || cell is bool) continue;
                    string text = cell as string;
                    if (text != null)
                    {
                        if (text.Length > 32767) throw new FormatException("单个文本值过长。");
                        // Leading whitespace is skipped, so " =SUM(A1)" is rejected too. The
                        // string "-5" is also rejected, while the number -5 is not.
                        string trimmed = text.TrimStart();
                        if (rejectFormula && trimmed.Length > 0 && (trimmed[0] == '=' || trimmed[0] == '+' || trimmed[0] == '-' || trimmed[0] == '@'))
                            throw new FormatException("禁止通过 Values 写入公式或公式样式字符串。");
                        continue;
                    }
                    // NaN and infinity are rejected for double and float before the general
                    // numeric check below.
                    if (cell is double && (double.IsNaN((double)cell) || double.IsInfinity((double)cell))) throw new FormatException("数字必须有限。");
                    if (cell is float && (float.IsNaN((float)cell) || float.IsInfinity((float)cell))) throw new FormatException("数字必须有限。");
                    // Only these CLR numeric types pass; any other object type, including a nested
                    // list, fails.
                    if (!(cell is byte || cell is short || cell is int || cell is long || cell is float || cell is double || cell is decimal))
                        throw new FormatException("Values 只允许字符串、数字、布尔值和 null。");
                }
            }
        }

        /// <summary>
        /// Copies a JSON array of arrays into List&lt;List&lt;object&gt;&gt; without checking shape
        /// or cell types; those checks happen in ValidateValues.
        /// </summary>
        private static List<List<object>> ReadValues(object value)
        {
            ArrayList root = value as ArrayList;
            if (root == null) throw new FormatException("Values 必须是二维数组。");
            List<List<object>> result = new List<List<object>>();
            foreach (object rowObject in root)
            {
                ArrayList row = rowObject as ArrayList;
                if (row == null) throw new FormatException("Values 的每一行必须是数组。");
                List<object> output = new List<object>();
                foreach (object cell in row)
                {
                    // Objects inside a cell are rejected here; nested arrays pass through and fail
                    // later in ValidateValues.
                    if (cell is object[] || cell is Dictionary<string, object>) throw new FormatException("Values 只允许二维数组和简单值。");
                    output.Add(cell);
                }
                result.Add(output);
            }
            return result;
        }

        /// <summary>
        /// True if any range or text format field is set; used only by format_range.
        /// </summary>
        private static bool HasRangeFormat(OfficeAction action)
        {
            return action.NumberFormat != null || action.HorizontalAlignment != null || HasTextFormat(action) || action.FillColor != null;
        }

        /// <summary>
        /// Shared by format_selection, format_slide_text and, through HasRangeFormat, format_range.
        /// </summary>
        private static bool HasTextFormat(OfficeAction action)
        {
            return action.Bold != null || action.Italic != null || action.FontSize != null || action.FontName != null || action.FontColor != null;
        }

        private static void ValidateAlignment(string alignment)
        {
            // An absent alignment passes. The value is compared case-insensitively but is not
            // stored back in lowercase.
            if (alignment == null) return;
            string normalized = alignment.ToLowerInvariant();
            if (normalized != "left" && normalized != "center" && normalized != "right") throw new FormatException("HorizontalAlignment 仅允许 left/center/right。");
        }

        private static void ValidateSlideNumber(int? slideNumber)
        {
            // The upper bound is MaxRangeCells, 10000; whether the slide exists is not checked
            // here.
            if (slideNumber == null || slideNumber < 1 || slideNumber > MaxRangeCells) throw new FormatException("SlideNumber 必须为 1-10000。");
        }

        private static void ValidateSlideText(string title, string text)
        {
            // Title may be up to 1000 characters and Text up to MaxRangeCells (10000); null skips
            // the check.
            if (title != null) ValidateOptionalText(title, 1000, "Title");
            if (text != null) ValidateOptionalText(text, MaxRangeCells, "Text");
        }

        /// <summary>
        /// Applies Excel's sheet-name rules: required, not blank, at most 31 characters, and none
        /// of [ ] : * ? / \. The length is checked on the untrimmed name.
        /// </summary>
        private static void ValidateSheetName(string name, string field)
        {
            name = Required(name, field);
            if (name.Trim().Length == 0 || name.Length > 31 || name.IndexOfAny(new[] { '[', ']', ':', '*', '?', '/', '\\' }) >= 0)
                throw new FormatException(field + " 不是有效工作表名称。");
        }

        private static void ValidateOptionalText(string text, int maxLength, string field)
        {
            // Null always passes; callers that need a value wrap the text in Required first.
            if (text != null && text.Length > maxLength) throw new FormatException(field + " 超过长度限制。");
        }

        /// <summary>
        /// Only null fails; an empty string is returned as is.
        /// </summary>
        private static string Required(string value, string field)
        {
            if (value == null) throw new FormatException(field + " 为必填字段。");
            return value;
        }

        private static string ReadString(object value, string field)
        {
            // Rejects null and any non-string JSON value rather than converting it, e.g. a Target
            // of 5 fails.
            string text = value as string;
            if (text == null) throw new FormatException(field + " 必须是字符串。");
            return text;
        }

        private static bool ReadBoolean(object value, string field)
        {
            // Only a JSON boolean passes; the string "true" or the number 1 fails.
            if (!(value is bool)) throw new FormatException(field + " 必须是布尔值。");
            return (bool)value;
        }

        /// <summary>
        /// Accepts any numeric CLR value holding a whole number within int range: 3 and 3.0 return
        /// 3, while 3.5, 1e20 and strings fail.
        /// </summary>
        private static int ReadInteger(object value, string field)
        {
            if (value is bool || value is string || value == null) throw new FormatException(field + " 必须是整数。");
            try
            {
                double number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                // The range test runs on the double, so the cast below cannot overflow.
                if (double.IsNaN(number) || double.IsInfinity(number) || number != Math.Floor(number) || number < int.MinValue || number > int.MaxValue)
                    throw new FormatException(field + " 必须是有效整数。");
                return (int)number;
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is OverflowException || ex is FormatException)
            {
                throw new FormatException(field + " 必须是有效整数。", ex);
            }
        }

        /// <summary>
        /// Ordinal, case-sensitive check that every key of fields appears in allowed; keys that are
        /// required but absent are not checked here.
        /// </summary>
        private static void EnsureOnlyKeys(Dictionary<string, object> fields, IEnumerable<string> allowed, string owner)
        {
            HashSet<string> known = new HashSet<string>(allowed, StringComparer.Ordinal);
            foreach (string key in fields.Keys)
                if (!known.Contains(key)) throw new FormatException(owner + " 包含未知字段 " + key + "。");
        }

        /// <summary>
        /// Expects a normalized target; any value other than "excel" or "word" gets the PowerPoint
        /// action list.
        /// </summary>
        private static bool IsActionForTarget(string target, string type)
        {
            if (target == "excel") return type == "set_values" || type == "format_range" || type == "auto_fit_columns" || type == "set_aggregate_formula" || type == "add_worksheet" || type == "rename_worksheet";
            if (target == "word") return type == "insert_text" || type == "replace_in_selection" || type == "format_selection" || type == "insert_table" || type == "apply_heading";
            return type == "add_slide" || type == "set_slide_text" || type == "format_slide_text";
        }

        /// <summary>
        /// Called once through the static ActionFields initializer. The key sets here must stay in
        /// step with the switch in ReadAction and the cases in ValidateAction.
        /// </summary>
        private static Dictionary<string, HashSet<string>> CreateActionFields()
        {
            Dictionary<string, HashSet<string>> fields = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            Add(fields, "set_values", "Range", "Values");
            Add(fields, "format_range", "Range", "NumberFormat", "Bold", "Italic", "FontSize", "FontName", "FontColor", "FillColor", "HorizontalAlignment");
            Add(fields, "auto_fit_columns", "Range");
            Add(fields, "set_aggregate_formula", "Cell", "Range", "Aggregate");
            Add(fields, "add_worksheet", "Name");
            Add(fields, "rename_worksheet", "NewName");
            Add(fields, "insert_text", "Text");
            Add(fields, "replace_in_selection", "FindText", "ReplacementText");
            Add(fields, "format_selection", "Bold", "Italic", "FontSize", "FontName", "FontColor");
            Add(fields, "insert_table", "Rows", "Columns", "Values");
            Add(fields, "apply_heading", "Level");
            Add(fields, "add_slide", "Title", "Text");
            Add(fields, "set_slide_text", "SlideNumber", "Title", "Text");
            Add(fields, "format_slide_text", "SlideNumber", "Part", "Bold", "Italic", "FontSize", "FontName", "FontColor");
            return fields;
        }

        private static void Add(Dictionary<string, HashSet<string>> fields, string type, params string[] names)
        {
            // Type is added to every set so EnsureOnlyKeys accepts it. Dictionary.Add throws if a
            // type is registered twice, which would fail the static initializer.
            HashSet<string> set = new HashSet<string>(StringComparer.Ordinal) { "Type" };
            foreach (string name in names) set.Add(name);
            fields.Add(type, set);
        }
    }
}
