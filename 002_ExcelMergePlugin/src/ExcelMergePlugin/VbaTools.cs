/*
 * Plain data holders describing Office code procedures, a backup of original modules, and the
 * outcome of applying or running code.
 */
using System;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    public sealed class OfficeCodeProcedure
    {
        public string ModuleName { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }
        public int StartLine { get; set; }
        public int LineCount { get; set; }
        public bool CanRunWithoutArguments { get; set; }

        /// <summary>
        /// Joins the module and procedure names with a dot, so "Module1" and "Main" give
        /// "Module1.Main"; a null part contributes an empty string.
        /// </summary>
        public string QualifiedName
        {
            get { return ModuleName + "." + Name; }
        }
    }

    public sealed class OfficeCodeBackup
    {
        public string DocumentId { get; set; }
        /// <summary>
        /// Defaults to local time at construction, not UTC.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        /// <summary>
        /// Starts empty rather than null, so callers can add entries directly.
        /// </summary>
        public List<CodeRepairChange> OriginalModules { get; set; } = new List<CodeRepairChange>();
    }

    public sealed class OfficeCodeApplyResult
    {
        public bool Success { get; set; }
        public string Log { get; set; }
        public OfficeCodeBackup Backup { get; set; }
        public OfficeCodeSnapshot UpdatedSnapshot { get; set; }
    }

    public sealed class OfficeCodeRunResult
    {
        public bool Success { get; set; }
        public string Log { get; set; }
    }
}
