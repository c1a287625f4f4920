/*
 * Plain data holders with no behaviour: a plan carries a target, a summary and an ordered list of
 * actions, and each action is one flat record whose fields are all optional, so any kind of action
 * fits the same shape.
 */
using System.Collections.Generic;

namespace ExcelMergePlugin
{
    public sealed class OfficeActionPlan
    {
        public string Target { get; set; }

        public string Summary { get; set; }

        /// <summary>
        /// Starts as an empty list, so actions can be added to a new plan without a null check,
        /// though the setter still accepts null.
        /// </summary>
        public List<OfficeAction> Actions { get; set; } = new List<OfficeAction>();
    }

    public sealed class OfficeAction
    {
        public string Type { get; set; }

        public string Range { get; set; }

        public string Cell { get; set; }

        public string Aggregate { get; set; }

        public string Name { get; set; }

        public string NewName { get; set; }

        public string Text { get; set; }

        public string FindText { get; set; }

        public string ReplacementText { get; set; }

        public string Title { get; set; }

        public string Part { get; set; }

        public string NumberFormat { get; set; }

        public string FontName { get; set; }

        public string FontColor { get; set; }

        public string FillColor { get; set; }

        public string HorizontalAlignment { get; set; }

        /// <summary>
        /// Nullable, so an unset value stays null and is distinct from an explicit false; the same
        /// holds for the int fields below.
        /// </summary>
        public bool? Bold { get; set; }

        public bool? Italic { get; set; }

        public int? FontSize { get; set; }

        public int? Rows { get; set; }

        public int? Columns { get; set; }

        public int? Level { get; set; }

        public int? SlideNumber { get; set; }

        /// <summary>
        /// Starts empty; the inner elements are typed object, so any value type fits in one nested
        /// list.
        /// </summary>
        public List<List<object>> Values { get; set; } = new List<List<object>>();
    }
}
