/*
 * Holds what was read from one document's VBA project: its identity, the host's permission flags,
 * the modules with their procedures, and warnings. Two Chinese summary strings are built from
 * these values.
 */
using System.Collections.Generic;
using System.Linq;

namespace ExcelMergePlugin
{
    /// <summary>The VBA project of one document as captured by OfficeCodeHost, with what the host allows.</summary>
    public sealed class OfficeCodeSnapshot
    {
        public string Host { get; set; }
        public string DocumentName { get; set; }
        public string DocumentFullName { get; set; }
        public string DocumentId { get; set; }
        public bool CanRead { get; set; }
        public bool CanWrite { get; set; }
        public bool CanRun { get; set; }
        public bool CanOpenNativeEditor { get; set; }
        public bool CanDebugWithBreakpoints { get; set; }
        public List<OfficeCodeModule> Modules { get; set; } = new List<OfficeCodeModule>();
        public List<string> Warnings { get; set; } = new List<string>();

        /// <summary>Public procedures of standard modules that take no arguments.</summary>
        public IEnumerable<OfficeCodeProcedure> RunnableProcedures =>
            Modules.SelectMany(m => m.Procedures).Where(p => p.CanRunWithoutArguments);

        /// <summary>
        /// The line total is the sum of every module's LineCount, so a module whose LineCount was
        /// never set adds zero.
        /// </summary>
        public string BuildSourceSummary() =>
            Host + " 活动文档“" + DocumentName + "”，读取 " + Modules.Count + " 个 VBA 模块（" +
            Modules.Sum(m => m.LineCount) + " 行）。";

        /// <summary>
        /// Each flag becomes 支持 or 不支持, and the flags appear in the same order as the properties
        /// above.
        /// </summary>
        public string BuildCapabilityText()
        {
            string yes(bool b) => b ? "支持" : "不支持";
            return "【宿主能力】读取模块：" + yes(CanRead) + "；确认后写回（写回前核对 SHA256）：" + yes(CanWrite) +
                "；宿主调用公共无参数过程：" + yes(CanRun) + "；打开原生 VBE：" + yes(CanOpenNativeEditor) +
                "；断点、单步或变量监视：" + yes(CanDebugWithBreakpoints) + "。";
        }
    }
}
