/*
 * Plain data holders for a saved query: its name, its condition list, the header row span, the
 * result location and a visible-only flag. The condition fields mirror SearchCondition's settings,
 * with its enum-typed Operator, DataType and Logic held here as plain ints.
 */
using System.Collections.Generic;

namespace ExcelMergePlugin
{
    public class SavedConditionDto
    {
        public string ConditionAddress { get; set; } = "";
        public string SearchWorksheet { get; set; } = "";
        public string SearchRange { get; set; } = "";
        public string MatchColumn { get; set; } = "";
        public int Operator { get; set; }
        public int DataType { get; set; }
        public bool CaseSensitive { get; set; }
        public int Logic { get; set; }
    }

    public class SavedQuery
    {
        public string Name { get; set; } = "";
        public List<SavedConditionDto> Conditions { get; set; } = new List<SavedConditionDto>();
        /// <summary>
        /// Both header row bounds default to 1, which means a single header row.
        /// </summary>
        public int HeaderRow { get; set; } = 1;
        public int HeaderRowEnd { get; set; } = 1;
        public string ResultLocation { get; set; } = "";
        public bool VisibleOnly { get; set; }
    }
}
