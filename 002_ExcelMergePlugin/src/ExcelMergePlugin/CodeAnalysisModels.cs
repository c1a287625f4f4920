/*
 * Plain data holders with no logic of their own. One carries the outcome of a code analysis run,
 * with a success flag, error text, batch progress counts and a warning list. The other two
 * describe per-module code changes for a document, each with Module, OriginalSha256 and Code
 * strings.
 */
using System.Collections.Generic;

namespace ExcelMergePlugin
{
    public sealed class CodeAnalysisResult
    {
        public bool Success { get; set; }
        public string Language { get; set; }
        public bool LanguageInferred { get; set; }
        public string Content { get; set; }
        public string ErrorMessage { get; set; }
        public int CompletedBatches { get; set; }
        public int TotalBatches { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
    }

    public sealed class CodeRepair
    {
        public string DocumentId { get; set; }
        public List<CodeRepairChange> Changes { get; set; } = new List<CodeRepairChange>();
    }

    public sealed class CodeRepairChange
    {
        public string Module { get; set; }
        public string OriginalSha256 { get; set; }
        public string Code { get; set; }
    }
}
