/*
 * Reads, writes back and runs the VBA code of the active Excel workbook, Word document or
 * PowerPoint presentation through late-bound COM calls. Each public entry point opens a
 * HostContext for the host and confirms the active document through an ID hashed from host, full
 * name and name. It then does its work and closes the context in a finally block, releasing the
 * COM objects it fetched before returning. Capture produces a snapshot with a SHA-256 hash per
 * module. ApplyRepair and RunProcedure take that snapshot and refuse to act if the document ID or
 * a module hash no longer matches, so Capture must run before either of them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace ExcelMergePlugin
{
    /// <summary>Excel, Word 和 PowerPoint 共用的宿主 VBA 代码读取、写回与调用。</summary>
    public static class OfficeCodeHost
    {
        /// <summary>
        /// Holds the host application and active document for one call. OwnsApp is set only for
        /// Word and PowerPoint, where the application was fetched from the running object table
        /// here; CloseContext fully releases those two objects, while for Excel it only clears the
        /// references.
        /// </summary>
        private sealed class HostContext
        {
            public string Host { get; set; }
            public object App { get; set; }
            public object Document { get; set; }
            public bool OwnsApp { get; set; }
        }

        /// <summary>
        /// Capture fails instead of returning a partial snapshot when the project has more than 80
        /// components, or when their code together exceeds 400000 characters.
        /// </summary>
        private const int MaxModules = 80;
        private const int MaxTotalCodeCharacters = 400000;

        /// <summary>采集当前文档的 VBA 工程。</summary>
        public static OfficeCodeSnapshot Capture(Microsoft.Office.Interop.Excel.Application excelApp, string host)
        {
            // Any value other than exactly "word" or "ppt" becomes "excel", so the snapshot's Host
            // is always one of those three strings, which later calls compare against.
            host = NormalizeHost(host);
            HostContext context = null;
            try
            {
                context = OpenContext(excelApp, host);
                dynamic documentObject = context.Document;
                string name = Convert.ToString(documentObject.Name, CultureInfo.InvariantCulture) ?? "";
                string fullName = ReadFullName(context.Document, name);
                // DocumentId is the hash of text such as "excel|<full path>|Book1.xlsm".
                // Activating another document or saving under a new name changes it, and
                // VerifyDocument relies on that to detect a switch.
                OfficeCodeSnapshot snapshot = new OfficeCodeSnapshot
                {
                    Host = host,
                    DocumentName = name,
                    DocumentFullName = fullName,
                    DocumentId = BuildDocumentId(host, fullName, name),
                    CanRead = true,
                    CanWrite = true,
                    CanRun = true,
                    CanOpenNativeEditor = true,
                    // ExcelDNA 与 Office COM 都不公开 VBDebugger。不触碰私有 VBE Type Library，
                    // 因而不能声称有 UI-FREE 断点、单步或变量树。
                    CanDebugWithBreakpoints = false
                };
                ReadProject(context.Document, snapshot);
                // An empty module list is only a warning; a locked project or too many modules
                // throws from ReadProject instead.
                if (snapshot.Modules.Count == 0)
                {
                    snapshot.Warnings.Add("活动文档没有可读取的 VBA 模块；仍可分析粘贴的代码。");
                }
                return snapshot;
            }
            catch (Exception ex)
            {
                // Every failure, including the limit checks, surfaces as InvalidOperationException
                // with the original as inner exception; DescribeComError unwraps one level of this
                // to show the COM message.
                throw new InvalidOperationException(DescribeReadError(host, ex), ex);
            }
            finally
            {
                CloseContext(context);
            }
        }

        /// <summary>
        /// 将已经确认过的同一批文本结果写回同一个文档的 VBA 工程。返回结果中会附带
        /// 原始代码，调用方应保存该对象以便在下一次交换前恢复。
        /// </summary>
        public static OfficeCodeApplyResult ApplyRepair(Microsoft.Office.Interop.Excel.Application excelApp, OfficeCodeSnapshot expected, CodeRepair repair)
        {
            if (expected == null) throw new ArgumentNullException("expected");
            if (repair == null) throw new ArgumentNullException("repair");
            OfficeCodeApplyResult result = new OfficeCodeApplyResult();
            HostContext context = null;
            // Collects each module's previous code just before that module is written; it is the
            // rollback list if a later step throws, and the backup returned on success.
            List<CodeRepairChange> original = new List<CodeRepairChange>();
            try
            {
                context = OpenContext(excelApp, expected.Host);
                // Stops with no writes if the active document is not the one the snapshot was
                // taken from.
                VerifyDocument(context.Document, expected.Host, expected.DocumentId);

                // 先只读取并核对，确认全部模块未被外部修改后才开始写入。
                dynamic project = null;
                dynamic components = null;
                try
                {
                    dynamic documentObject = context.Document;
                    project = documentObject.VBProject;
                    // A Protection value of 1 is treated as a locked project, and the check runs
                    // before any component is touched.
                    if (Convert.ToInt32(project.Protection, CultureInfo.InvariantCulture) == 1)
                    {
                        throw new InvalidOperationException("VBA 工程已锁定，未修改任何模块。");
                    }
                    components = project.VBComponents;

                    // Check pass: every target module is read and compared, nothing is written
                    // yet.
                    foreach (CodeRepairChange change in repair.Changes)
                    {
                        // A change naming a module absent from the snapshot aborts the whole
                        // repair; the snapshot match ignores case.
                        OfficeCodeModule expectedModule = Enumerable.FirstOrDefault(expected.Modules, module => String.Equals(module.Name, change.Module, StringComparison.OrdinalIgnoreCase));
                        if (expectedModule == null) throw new InvalidOperationException("修复目标不属于原快照：" + change.Module);
                        dynamic component = components.Item(change.Module);
                        try
                        {
                            string actualName;
                            int actualType;
                            string actualCode = ReadComponentCode(component, out actualName, out actualType);
                            // The live code must match both the hash the repair was built against
                            // and the snapshot hash. If the module was edited after Capture,
                            // nothing is written. Because this pass completes for all changes
                            // before the write pass begins, a mismatch in the last module still
                            // leaves the first one untouched.
                            if (!String.Equals(ComputeHash(actualCode), change.OriginalSha256, StringComparison.OrdinalIgnoreCase) ||
                                !String.Equals(ComputeHash(actualCode), expectedModule.Sha256, StringComparison.OrdinalIgnoreCase))
                            {
                                throw new InvalidOperationException("模块 " + change.Module + " 已发生变化，已停止；未写回任何模块。");
                            }
                        }
                        finally
                        {
                            ReleaseCom(component);
                        }
                    }

                    // Write pass, reached only after every module passed the hash check.
                    foreach (CodeRepairChange change in repair.Changes)
                    {
                        OfficeCodeModule expectedModule = Enumerable.First(expected.Modules, module => String.Equals(module.Name, change.Module, StringComparison.OrdinalIgnoreCase));
                        // The saved code comes from the snapshot, which the check above proved
                        // equal by hash to the module's current text. It is added before the
                        // write, so if ReplaceComponentCode fails part-way through this module,
                        // rollback restores it too.
                        original.Add(new CodeRepairChange { Module = expectedModule.Name, OriginalSha256 = expectedModule.Sha256, Code = expectedModule.Code });

                        dynamic component = components.Item(change.Module);
                        try
                        {
                            ReplaceComponentCode(component, change.Code);
                        }
                        finally
                        {
                            ReleaseCom(component);
                        }
                    }
                }
                finally
                {
                    ReleaseCom(components);
                    ReleaseCom(project);
                }

                result.Success = true;
                result.Backup = new OfficeCodeBackup { DocumentId = expected.DocumentId, OriginalModules = original };
                // The log lists the count and names of written modules; nothing here saves the
                // document.
                result.Log = "已按确认内容写回 " + original.Count.ToString() + " 个模块：" +
                    String.Join("、", Enumerable.Select(original, change => change.Module)) +
                    "。原始代码已保留在当前会话内存；文档尚未自动保存。";
            }
            catch (Exception ex)
            {
                // This catch runs before the finally below, so the context is still open and
                // Rollback can reuse it; after CloseContext its Document would be null and the
                // rollback would fail.
                result.Success = false;
                StringBuilder log = new StringBuilder("写回失败：" + DescribeComError(ex));
                if (original.Count > 0)
                {
                    try
                    {
                        // A rollback failure is appended to the log rather than thrown, so the
                        // method still returns a result with Success false.
                        Rollback(context, original);
                        log.AppendLine().Append("已尝试回滚本次已写入的 " + original.Count.ToString() + " 个模块，请核对模块内容。");
                    }
                    catch (Exception rollbackEx)
                    {
                        log.AppendLine().Append("回滚未完成：" + DescribeComError(rollbackEx) + "。请立即在 VBE 中核对模块。");
                    }
                }
                else
                {
                    log.AppendLine().Append("未写回任何模块。");
                }
                result.Log = log.ToString();
                // Failures are returned, not thrown, apart from the two argument-null checks at
                // the top.
                return result;
            }
            finally
            {
                CloseContext(context);
            }

            try
            {
                // Capture opens its own fresh context after the one above was closed. If it fails,
                // Success stays true and UpdatedSnapshot stays null, and the log states the write
                // still stands.
                result.UpdatedSnapshot = Capture(excelApp, expected.Host);
            }
            catch (Exception refreshEx)
            {
                result.Log += Environment.NewLine + "模块写回已经完成，但重新采集失败：" + DescribeComError(refreshEx) + "。请重新分析后再执行其他操作；这不表示写回已回滚。";
            }
            return result;
        }


        /// <summary>用宿主对象模型调用一个无参数过程；这不是调试器，不支持断点、单步或变量监视。</summary>
        public static OfficeCodeRunResult RunProcedure(Microsoft.Office.Interop.Excel.Application excelApp, OfficeCodeSnapshot expected, string qualifiedName)
        {
            HostContext context = null;
            try
            {
                // A fresh capture confirms the document and rebuilds the runnable list, so a
                // procedure removed or changed to take parameters since the caller's snapshot is
                // rejected.
                OfficeCodeSnapshot current = Capture(excelApp, expected.Host);
                if (!String.Equals(current.DocumentId, expected.DocumentId, StringComparison.Ordinal))
                    throw new InvalidOperationException("活动文档已变化，未运行宏。请重新分析并选择过程。");
                OfficeCodeProcedure target = Enumerable.FirstOrDefault(current.RunnableProcedures, item => String.Equals(item.QualifiedName, qualifiedName, StringComparison.OrdinalIgnoreCase));
                if (target == null)
                    throw new InvalidOperationException("过程不存在、含参数或不可由宿主调用：" + qualifiedName);
                // Capture has already closed its own context, so a second one is opened and the
                // document ID is checked again right before the call.
                context = OpenContext(excelApp, expected.Host);
                VerifyDocument(context.Document, expected.Host, expected.DocumentId);
                string documentName = Convert.ToString(((dynamic)context.Document).Name, CultureInfo.InvariantCulture) ?? "";
                // Excel's Run gets a workbook-qualified name so this workbook's macro is chosen,
                // with single quotes in the name doubled: workbook A's.xlsm and Module1.Main give
                // 'A''s.xlsm'!Module1.Main. Word and PowerPoint get the qualified name unchanged.
                string runName = expected.Host == "excel" ? "'" + documentName.Replace("'", "''") + "'!" + target.QualifiedName : target.QualifiedName;
                ((dynamic)context.App).Run(runName);
                // Success only means Run returned without raising a COM error.
                return new OfficeCodeRunResult { Success = true, Log = "宿主 Application.Run 调用已返回，未报告错误。" + Environment.NewLine + "过程：" + target.QualifiedName + Environment.NewLine + "说明：此结果只代表宿主调用结果，不代表已完成断点、单步或变量监视调试。" };
            }
            catch (Exception ex)
            {
                return new OfficeCodeRunResult { Success = false, Log = "宿主调用失败：" + DescribeComError(ex) + Environment.NewLine + "过程：" + qualifiedName + Environment.NewLine + "请在原生 VBE 中查看错误位置；本次未进行断点或单步调试。" };
            }
            finally { CloseContext(context); }
        }

        /// <summary>
        /// Shows the VBE main window after confirming the document ID; any failure, including a
        /// mismatch, is rethrown as InvalidOperationException carrying the COM detail. The window
        /// and VBE references are released before the context is closed.
        /// </summary>
        public static void OpenNativeEditor(Microsoft.Office.Interop.Excel.Application excelApp, OfficeCodeSnapshot expected)
        {
            HostContext context = null;
            object vbe = null;
            object window = null;
            try
            {
                context = OpenContext(excelApp, expected.Host);
                VerifyDocument(context.Document, expected.Host, expected.DocumentId);
                vbe = ((dynamic)context.App).VBE;
                window = ((dynamic)vbe).MainWindow;
                ((dynamic)window).Visible = true;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("无法打开原生 VBE：" + DescribeComError(ex), ex);
            }
            finally
            {
                ReleaseCom(window);
                ReleaseCom(vbe);
                CloseContext(context);
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the text into 64 lowercase hex characters; null hashes the
        /// same as the empty string. Module hashes and document IDs both come from here.
        /// </summary>
        public static string ComputeHash(string code)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(code ?? ""));
                StringBuilder builder = new StringBuilder(bytes.Length * 2);
                foreach (byte value in bytes) builder.Append(value.ToString("x2", CultureInfo.InvariantCulture));
                return builder.ToString();
            }
        }

        private static void ReadProject(object documentObject, OfficeCodeSnapshot snapshot)
        {
            dynamic project = null;
            dynamic components = null;
            try
            {
                dynamic document = documentObject;
                project = document.VBProject;
                if (Convert.ToInt32(project.Protection, CultureInfo.InvariantCulture) == 1)
                {
                    throw new InvalidOperationException("VBA 工程已锁定，无法读取模块。请解锁后重试，或直接粘贴代码。");
                }
                components = project.VBComponents;
                // The component count is checked before any code is read, so an oversized project
                // fails without reading modules.
                int count = Convert.ToInt32(components.Count, CultureInfo.InvariantCulture);
                if (count > MaxModules)
                    throw new InvalidOperationException("VBA 模块超过 " + MaxModules.ToString() + " 个。请指定模块并粘贴代码，未进行不完整分析。");
                int total = 0;
                // VBComponents is indexed from 1 to Count.
                for (int i = 1; i <= count; i++)
                {
                    dynamic component = components.Item(i);
                    try
                    {
                        OfficeCodeModule module = ReadComponent(component);
                        // The running total includes the module that crosses the limit, which is
                        // never added; the capture fails rather than truncating. Modules of 399000
                        // and 2000 characters reach 401000 and throw on the second.
                        total += module.Code.Length;
                        if (total > MaxTotalCodeCharacters) throw new InvalidOperationException("VBA 源码超过 " + MaxTotalCodeCharacters.ToString() + " 字符。请指定模块并粘贴代码，未静默截断。");
                        snapshot.Modules.Add(module);
                    }
                    finally { ReleaseCom(component); }
                }
            }
            finally
            {
                ReleaseCom(components);
                ReleaseCom(project);
            }
        }

        private static OfficeCodeModule ReadComponent(object component)
        {
            dynamic typedComponent = component;
            OfficeCodeModule module = new OfficeCodeModule
            {
                Name = Convert.ToString(typedComponent.Name, CultureInfo.InvariantCulture) ?? "",
                TypeCode = Convert.ToInt32(typedComponent.Type, CultureInfo.InvariantCulture)
            };
            module.Type = ModuleTypeName(module.TypeCode);
            dynamic codeModule = null;
            try
            {
                codeModule = typedComponent.CodeModule;
                int count = Convert.ToInt32(codeModule.CountOfLines, CultureInfo.InvariantCulture);
                module.LineCount = count;
                // Lines(1, count) returns the whole module as one string; an empty module gets ""
                // and skips the procedure scan. The hash covers exactly this text, the same read
                // ReadComponentCode performs, so ApplyRepair's comparisons line up.
                module.Code = count > 0 ? Convert.ToString(codeModule.Lines[1, count], CultureInfo.InvariantCulture) ?? "" : "";
                module.Sha256 = ComputeHash(module.Code);
                if (count > 0) ReadProcedures(codeModule, module);
                return module;
            }
            finally { ReleaseCom(codeModule); }
        }

        private static void ReadProcedures(dynamic code, OfficeCodeModule module)
        {
            // Every line inside a procedure reports the same procedure, so entries are keyed by
            // name, kind and start line and each one is added once.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int line = 1; line <= module.LineCount; line++)
            {
                int kind = 0;
                string name;
                // ProcOfLine returns the procedure name and sets kind through the out parameter; a
                // line where the call throws is skipped, as is a line reporting an empty name.
                try { name = Convert.ToString(code.ProcOfLine(line, out kind), CultureInfo.InvariantCulture); }
                catch (COMException) { continue; }
                if (String.IsNullOrWhiteSpace(name)) continue;
                int start = Convert.ToInt32(code.ProcStartLine[name, kind], CultureInfo.InvariantCulture);
                int count = Convert.ToInt32(code.ProcCountLines[name, kind], CultureInfo.InvariantCulture);
                string key = name + "|" + kind.ToString() + "|" + start.ToString();
                if (!seen.Add(key)) continue;
                string declaration = ReadDeclaration(module.Code, start, count);
                // A declaration counts as public unless the text read contains Private or Friend
                // as a whole word, in any letter case.
                bool isPublic = !Regex.IsMatch(declaration, @"\b(?:Private|Friend)\b", RegexOptions.IgnoreCase);
                bool hasParameters = HasParameters(declaration);
                module.Procedures.Add(new OfficeCodeProcedure
                {
                    ModuleName = module.Name,
                    Name = name,
                    Kind = kind == 0 ? "Sub" : kind == 1 ? "Function" : kind == 2 ? "Property Get" : "Property",
                    StartLine = start,
                    LineCount = count,
                    CanRunWithoutArguments = module.TypeCode == 1 && kind <= 1 && isPublic && !hasParameters
                });
            }
        }

        /// <summary>
        /// Rebuilds declaration text from startLine, joining trimmed lines with spaces so continued
        /// lines read as one. It reads at most 20 lines and never past the procedure's line count,
        /// stopping after a line once the text has no '(' or already has a ')'. For example "Sub
        /// Run(a As Long, _" then "b As Long)" joins into " Sub Run(a As Long, _ b As Long)"; a
        /// start outside the text returns "".
        /// </summary>
        private static string ReadDeclaration(string source, int startLine, int procedureLineCount)
        {
            string[] lines = (source ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            if (startLine < 1 || startLine > lines.Length) return "";
            StringBuilder declaration = new StringBuilder();
            int maximum = Math.Min(lines.Length, startLine + Math.Min(20, procedureLineCount) - 1);
            for (int i = startLine - 1; i < maximum; i++)
            {
                declaration.Append(' ').Append(lines[i].Trim());
                string candidate = declaration.ToString();
                if (candidate.IndexOf('(') < 0 || candidate.IndexOf(')') >= 0) break;
            }
            return declaration.ToString();
        }

        /// <summary>
        /// Looks only at the first '(' and the first ')' after it: "Sub Main()" and "Sub Main" give
        /// false, "Function F(x)" gives true, and whitespace alone between the parentheses counts
        /// as empty.
        /// </summary>
        private static bool HasParameters(string declaration)
        {
            int open = declaration.IndexOf('(');
            if (open < 0) return false;
            int close = declaration.IndexOf(')', open + 1);
            return close > open && declaration.Substring(open + 1, close - open - 1).Trim().Length > 0;
        }

        /// <summary>
        /// Reads module text exactly as ReadComponent does, so its hash is comparable with the
        /// snapshot's; the name and type code are returned through out parameters.
        /// </summary>
        private static string ReadComponentCode(object component, out string name, out int typeCode)
        {
            dynamic typedComponent = component;
            name = Convert.ToString(typedComponent.Name, CultureInfo.InvariantCulture) ?? "";
            typeCode = Convert.ToInt32(typedComponent.Type, CultureInfo.InvariantCulture);
            dynamic codeModule = null;
            try
            {
                codeModule = typedComponent.CodeModule;
                int count = Convert.ToInt32(codeModule.CountOfLines, CultureInfo.InvariantCulture);
                if (count <= 0) return "";
                return Convert.ToString(codeModule.Lines[1, count], CultureInfo.InvariantCulture) ?? "";
            }
            finally { ReleaseCom(codeModule); }
        }

        private static void ReplaceComponentCode(object component, string replacement)
        {
            dynamic codeModule = null;
            try
            {
                dynamic typedComponent = component;
                codeModule = typedComponent.CodeModule;
                int count = Convert.ToInt32(codeModule.CountOfLines, CultureInfo.InvariantCulture);
                if (count > 0) codeModule.DeleteLines(1, count);
                if (!String.IsNullOrEmpty(replacement)) codeModule.InsertLines(1, replacement ?? "");
            }
            finally
            {
                ReleaseCom(codeModule);
            }
        }

        /// <summary>
        /// Restores each saved module text through the same delete-and-insert path, using the
        /// project of the context's still-open document; a null context throws before any COM call.
        /// </summary>
        private static void Rollback(HostContext context, List<CodeRepairChange> originalModules)
        {
            if (context == null) throw new InvalidOperationException("宿主上下文已关闭。");
            dynamic project = null;
            dynamic components = null;
            try
            {
                dynamic document = context.Document;
                project = document.VBProject;
                components = project.VBComponents;
                foreach (CodeRepairChange original in originalModules)
                {
                    dynamic component = components.Item(original.Module);
                    try { ReplaceComponentCode(component, original.Code); }
                    finally { ReleaseCom(component); }
                }
            }
            finally
            {
                ReleaseCom(components);
                ReleaseCom(project);
            }
        }

        /// <summary>
        /// Excel uses the application passed in and its active workbook; Word and PowerPoint attach
        /// to a running instance and mark it owned. On any failure, including no active document,
        /// the partly filled context is closed before the exception propagates.
        /// </summary>
        private static HostContext OpenContext(Microsoft.Office.Interop.Excel.Application excelApp, string host)
        {
            HostContext context = new HostContext { Host = host };
            try
            {
                if (host == "excel")
                {
                    if (excelApp == null) throw new InvalidOperationException("Excel 应用对象为空。");
                    context.App = excelApp;
                    context.Document = ((dynamic)excelApp).ActiveWorkbook;
                }
                else
                {
                    context.App = ConnectActive(host);
                    context.OwnsApp = true;
                    context.Document = host == "word" ? ((dynamic)context.App).ActiveDocument : ((dynamic)context.App).ActivePresentation;
                }
                if (context.Document == null) throw new InvalidOperationException("没有活动文档。");
                return context;
            }
            catch
            {
                CloseContext(context);
                throw;
            }
        }

        /// <summary>
        /// Tries the Microsoft and WPS ProgIDs in order and returns the first running instance
        /// found; GetActiveObject never starts an application. When none is running, the last
        /// COMException becomes the inner exception.
        /// </summary>
        private static object ConnectActive(string host)
        {
            string[] candidates = host == "word" ? new[] { "Word.Application", "Kwps.Application", "wps.Application" } : new[] { "PowerPoint.Application", "Kwpp.Application", "wpp.Application" };
            Exception last = null;
            foreach (string progId in candidates)
            {
                try { return Marshal.GetActiveObject(progId); }
                catch (COMException ex) { last = ex; }
            }
            throw new InvalidOperationException("未找到已打开的 " + (host == "word" ? "Microsoft Word/WPS 文字" : "Microsoft PowerPoint/WPS 演示") + " 实例。", last);
        }

        /// <summary>
        /// Accepts null, and a second call finds the fields already null. FinalReleaseComObject is
        /// applied only to owned Word and PowerPoint objects; for Excel only the references are
        /// cleared.
        /// </summary>
        private static void CloseContext(HostContext context)
        {
            if (context == null) return;
            if (context.OwnsApp)
            {
                ReleaseCom(context.Document);
                ReleaseCom(context.App);
            }
            context.Document = null;
            context.App = null;
        }

        /// <summary>
        /// Recomputes the ID the way Capture does and requires an exact match, so switching the
        /// active document or saving under a new path stops the operation.
        /// </summary>
        private static void VerifyDocument(object document, string host, string expectedDocumentId)
        {
            string currentName = Convert.ToString(((dynamic)document).Name, CultureInfo.InvariantCulture) ?? "";
            string fullName = ReadFullName(document, currentName);
            string actualId = BuildDocumentId(NormalizeHost(host), fullName, currentName);
            if (!String.Equals(actualId, expectedDocumentId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("活动文档已变化，操作已停止。");
            }
        }

        /// <summary>
        /// Falls back to the plain name when FullName is null or the property call throws, so an ID
        /// can still be built.
        /// </summary>
        private static string ReadFullName(object document, string fallback)
        {
            try
            {
                return Convert.ToString(((dynamic)document).FullName, CultureInfo.InvariantCulture) ?? fallback;
            }
            catch { return fallback; }
        }

        /// <summary>
        /// Only host, full name and name feed the ID; the document's content and modules do not
        /// affect it.
        /// </summary>
        private static string BuildDocumentId(string host, string fullName, string name)
        {
            return ComputeHash(host + "|" + fullName + "|" + name);
        }

        /// <summary>
        /// The comparison is case-sensitive, so "Word" becomes "excel".
        /// </summary>
        private static string NormalizeHost(string host)
        {
            return host == "word" || host == "ppt" ? host : "excel";
        }

        /// <summary>
        /// Codes without a label keep their number in the text; 11 yields the other-module label
        /// followed by (11).
        /// </summary>
        private static string ModuleTypeName(int type)
        {
            switch (type)
            {
                case 1: return "标准模块";
                case 2: return "类模块";
                case 3: return "窗体模块";
                case 100: return "文档模块";
                default: return "其他模块(" + type.ToString(CultureInfo.InvariantCulture) + ")";
            }
        }

        /// <summary>
        /// Treats the error as blocked VBProject access when the message mentions programmatic
        /// access or trust in English or Chinese, or the COM error carries the one HRESULT checked
        /// here; any other error keeps its own message. The host is shown uppercased, such as PPT.
        /// </summary>
        private static string DescribeReadError(string host, Exception ex)
        {
            string message = DescribeComError(ex);
            if (message.IndexOf("Programmatic access", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("程序访问", StringComparison.OrdinalIgnoreCase) >= 0 ||
                message.IndexOf("信任", StringComparison.Ordinal) >= 0 ||
                ex is COMException && ((COMException)ex).ErrorCode == unchecked((int)0x800A17C4))
            {
                return "无法读取 " + host.ToUpperInvariant() + " VBA：宿主禁止以程序方式访问 VBProject。请在宿主信任设置允许后重试，或直接粘贴代码；本工具不会修改信任中心、注册表或宏安全设置。";
            }
            return "无法读取 " + host.ToUpperInvariant() + " VBA：" + message + "。可直接粘贴代码进行静态分析。";
        }

        /// <summary>
        /// Unwraps one level when an InvalidOperationException has an inner exception, so Capture's
        /// wrapper shows the underlying message. COM errors also get the HRESULT as eight uppercase
        /// hex digits: ErrorCode -2147352567 prints 0x80020009.
        /// </summary>
        private static string DescribeComError(Exception ex)
        {
            Exception inner = ex is InvalidOperationException && ex.InnerException != null ? ex.InnerException : ex;
            COMException com = inner as COMException;
            if (com != null) return inner.Message + "（HRESULT 0x" + com.ErrorCode.ToString("X8", CultureInfo.InvariantCulture) + "）";
            return inner.Message;
        }

        /// <summary>
        /// FinalReleaseComObject drops every reference the runtime wrapper holds, so the object
        /// cannot be used again afterwards; components and code modules are therefore fetched anew
        /// in each pass. Null and non-COM values are ignored.
        /// </summary>
        private static void ReleaseCom(object value)
        {
            if (value != null && Marshal.IsComObject(value)) Marshal.FinalReleaseComObject(value);
        }
    }
}
