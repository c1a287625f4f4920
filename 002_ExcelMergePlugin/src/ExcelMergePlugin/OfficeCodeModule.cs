using System.Collections.Generic;

namespace ExcelMergePlugin
{
    /// <summary>One VBA component as read by OfficeCodeHost: its code, hash and procedures.</summary>
    public sealed class OfficeCodeModule
    {
        public string Name { get; set; }
        public int TypeCode { get; set; }
        public string Type { get; set; }
        public int LineCount { get; set; }
        public string Code { get; set; } = "";
        public string Sha256 { get; set; }
        public List<OfficeCodeProcedure> Procedures { get; set; } = new List<OfficeCodeProcedure>();
    }
}
