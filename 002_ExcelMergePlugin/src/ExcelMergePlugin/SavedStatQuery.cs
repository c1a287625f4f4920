/*
 * Holds the settings of one named query as settable properties, with empty strings, header rows of
 * 1 and an empty condition list as defaults.
 */
using System.Collections.Generic;

namespace ExcelMergePlugin
{
    public class SavedStatQuery
    {
        public string Name { get; set; } = "";
        public int HeaderRow { get; set; } = 1;
        public int HeaderRowEnd { get; set; } = 1;
        public string ResultLocation { get; set; } = "";
        public bool VisibleOnly { get; set; }
        public int StatType { get; set; }
        public string StatColumn { get; set; } = "";
        /// <summary>
        /// Starts as an empty list, not null, so callers can add conditions directly.
        /// </summary>
        public List<SavedConditionDto> Conditions { get; set; } = new List<SavedConditionDto>();
    }
}
