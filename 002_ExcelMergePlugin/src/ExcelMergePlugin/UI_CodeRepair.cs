/*
 * Two WinForms dialogs that collect a user's decision before VBA code in an Office document is
 * changed or run; neither writes code nor runs a macro. CodeRepairConfirmationDialog lists each
 * module in a CodeRepair. When a module is selected, it shows a line diff from BuildDiff between
 * the module's code in an OfficeCodeSnapshot and the proposed replacement. Its buttons close it
 * with OK or Cancel. CodeRunDialog lists the snapshot's runnable procedures and asks for a second
 * Yes/No before closing with OK; it closes with Yes when the editor is requested instead. Callers
 * read SelectedProcedure and OpenEditorRequested after it closes.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ExcelMergePlugin
{
    /// <summary>只读显示写回差异；调用者必须在该对话框返回 OK 后才能调用写回函数。</summary>
    public sealed class CodeRepairConfirmationDialog : Form
    {
        /// <summary>
        /// The snapshot supplies each module's original text, type and hash. The repair's Changes
        /// fill the module list in the same order.
        /// </summary>
        private readonly OfficeCodeSnapshot _snapshot;
        private readonly CodeRepair _repair;
        private readonly ListBox _modules = new ListBox();
        private readonly TextBox _preview = new TextBox();

        public CodeRepairConfirmationDialog(OfficeCodeSnapshot snapshot, CodeRepair repair)
        {
            _snapshot = snapshot ?? throw new ArgumentNullException("snapshot");
            _repair = repair ?? throw new ArgumentNullException("repair");
            Text = "确认 VBA 修复写回";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(940, 650);
            MinimumSize = new Size(720, 480);
            Font = new System.Drawing.Font("微软雅黑", 9F);

            Label header = new Label { Dock = DockStyle.Top, Height = 76, Padding = new Padding(12, 8, 12, 4), Text = "目标文档：" + snapshot.DocumentName + "\r\n将写回 " + repair.Changes.Count + " 个模块。请逐项核对差异；写回前会再次读取并核对 SHA256，任何变化都会停止。\r\n此操作不自动保存文档，也不会运行宏。" };
            Controls.Add(header);
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8), WrapContents = false };
            // Buttons with a DialogResult close the form with that result without a click handler.
            // AcceptButton makes Enter mean OK.
            Button apply = new Button { Text = "确认写回", Width = 110, DialogResult = DialogResult.OK };
            Button cancel = new Button { Text = "取消，不修改", Width = 110, DialogResult = DialogResult.Cancel };
            actions.Controls.Add(apply);
            actions.Controls.Add(cancel);
            Controls.Add(actions);
            AcceptButton = apply;
            CancelButton = cancel;

            _modules.Dock = DockStyle.Left;
            _modules.Width = 190;
            _modules.IntegralHeight = false;
            // ShowSelectedDiff relies on list index i being Changes[i], so the list must stay in
            // this order and unsorted.
            foreach (CodeRepairChange change in repair.Changes) _modules.Items.Add(change.Module);
            _modules.SelectedIndexChanged += (_, __) => ShowSelectedDiff();
            Controls.Add(_modules);
            _preview.Dock = DockStyle.Fill;
            _preview.Multiline = true;
            _preview.ReadOnly = true;
            _preview.ScrollBars = ScrollBars.Both;
            _preview.WordWrap = false;
            _preview.Font = new System.Drawing.Font("Consolas", 9F);
            _preview.BackColor = Color.White;
            Controls.Add(_preview);
            // The Fill-docked preview is moved to the top of the z-order so it is laid out last.
            // It then takes only the space left by the header, the button bar and the list;
            // otherwise it would lie under them.
            _preview.BringToFront();
            // Setting the index raises SelectedIndexChanged, so the first diff is shown on open.
            // With no changes, the preview stays empty.
            if (_modules.Items.Count > 0) _modules.SelectedIndex = 0;
        }

        private void ShowSelectedDiff()
        {
            int index = _modules.SelectedIndex;
            if (index < 0 || index >= _repair.Changes.Count) return;
            CodeRepairChange change = _repair.Changes[index];
            // First throws if no snapshot module has the change's name, compared
            // case-insensitively.
            OfficeCodeModule module = _snapshot.Modules.First(item => string.Equals(item.Name, change.Module, StringComparison.OrdinalIgnoreCase));
            _preview.Text = BuildDiff(module, change.Code);
            _preview.SelectionStart = 0;
        }

        /// <summary>
        /// Rather than a full line-matching diff, this trims the lines common at the start (prefix)
        /// and at the end (suffix) and shows everything between as removed old lines followed by
        /// added new lines. Up to four unchanged lines are shown before and after.
        /// </summary>
        public static string BuildDiff(OfficeCodeModule original, string replacement)
        {
            string[] oldLines = Lines(original.Code), newLines = Lines(replacement);
            int prefix = 0;
            while (prefix < oldLines.Length && prefix < newLines.Length && oldLines[prefix] == newLines[prefix]) prefix++;
            int suffix = 0;
            // The suffix is capped so it never overlaps the prefix. Example: old [a,b,c] and new
            // [a,x,c] give prefix 1 and suffix 1, so "-2 b" and "+2 x". Old [a,a] and new [a] give
            // prefix 1 and suffix 0, so the second a is shown as removed.
            while (suffix < oldLines.Length - prefix && suffix < newLines.Length - prefix &&
                oldLines[oldLines.Length - 1 - suffix] == newLines[newLines.Length - 1 - suffix]) suffix++;
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("模块：" + original.Name + "（" + original.Type + "）");
            builder.AppendLine("原始 SHA256：" + original.Sha256);
            builder.AppendLine("--- 原始模块");
            builder.AppendLine("+++ 完整修复模块");
            builder.AppendLine("@@ 行 " + (prefix + 1) + " 附近 @@");
            for (int index = Math.Max(0, prefix - 4); index < prefix; index++) builder.AppendLine(" " + Number(index) + " " + oldLines[index]);
            for (int index = prefix; index < oldLines.Length - suffix; index++) builder.AppendLine("-" + Number(index) + " " + oldLines[index]);
            // Added lines are numbered by their position in the replacement; context and removed
            // lines are numbered by the original.
            for (int index = prefix; index < newLines.Length - suffix; index++) builder.AppendLine("+" + Number(index) + " " + newLines[index]);
            int trailing = Math.Max(oldLines.Length - suffix, prefix);
            for (int index = trailing, shown = 0; index < oldLines.Length && shown < 4; index++, shown++) builder.AppendLine(" " + Number(index) + " " + oldLines[index]);
            // Identical texts produce no - or + lines, only this note.
            if (oldLines.Length == newLines.Length && prefix == oldLines.Length) builder.AppendLine("内容无变化。");
            return builder.ToString();
        }

        /// <summary>
        /// CRLF and lone CR are turned into LF before splitting. A text ending in a line break
        /// therefore gets a last empty line, and null becomes a single empty line.
        /// </summary>
        private static string[] Lines(string text) { return (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'); }
        /// <summary>
        /// Numbers are one-based and right-aligned to five characters; index 0 becomes "    1:".
        /// </summary>
        private static string Number(int zeroBasedLine) { return (zeroBasedLine + 1).ToString().PadLeft(5) + ":"; }
    }

    /// <summary>只负责收集显式运行选择，实际执行由调用者的 Trust Gate 保护。</summary>
    public sealed class CodeRunDialog : Form
    {
        /// <summary>
        /// With nothing selected, Convert.ToString of a null object gives an empty string, which
        /// ConfirmRun checks for.
        /// </summary>
        public string SelectedProcedure { get { return Convert.ToString(_procedures.SelectedItem); } }
        /// <summary>
        /// Only the editor button sets this.
        /// </summary>
        public bool OpenEditorRequested { get; private set; }
        private readonly ComboBox _procedures = new ComboBox();

        public CodeRunDialog(OfficeCodeSnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            Text = "运行 VBA / 打开原生调试器";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(590, 285);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new System.Drawing.Font("微软雅黑", 9F);
            // The rows are, in order: document text, caption, drop-down, warning (which takes the
            // remaining height) and buttons.
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(14) };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            Controls.Add(layout);
            layout.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "文档：" + snapshot.DocumentName + "\r\n只列出当前标准模块中实际枚举到的公共无参数 Sub/Function。" }, 0, 0);
            layout.Controls.Add(new Label { Dock = DockStyle.Fill, Text = "模块.过程", TextAlign = ContentAlignment.MiddleLeft }, 0, 1);
            _procedures.Dock = DockStyle.Fill;
            _procedures.DropDownStyle = ComboBoxStyle.DropDownList;
            // Items are the qualified-name strings sorted by name, so the selected item is the
            // name returned by SelectedProcedure.
            foreach (OfficeCodeProcedure procedure in snapshot.RunnableProcedures.OrderBy(item => item.QualifiedName)) _procedures.Items.Add(procedure.QualifiedName);
            if (_procedures.Items.Count > 0) _procedures.SelectedIndex = 0;
            layout.Controls.Add(_procedures, 0, 2);
            layout.Controls.Add(new Label { Dock = DockStyle.Fill, ForeColor = Color.FromArgb(160, 85, 35), Text = "运行可能修改文档或外部数据。Application.Run 返回不等于代码逻辑正确；断点、单步和变量监视请在原生 VBE 中进行。" }, 0, 3);
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            Button run = new Button { Text = "确认运行", Width = 100 };
            Button open = new Button { Text = "打开原生 VBE", Width = 115 };
            Button cancel = new Button { Text = "取消", Width = 80, DialogResult = DialogResult.Cancel };
            // The run button has no DialogResult of its own, so the dialog closes only when
            // ConfirmRun passes both checks.
            run.Click += (_, __) => ConfirmRun(snapshot);
            // Yes is used here so that callers can tell an editor request from a confirmed run,
            // which returns OK.
            open.Click += (_, __) => { OpenEditorRequested = true; DialogResult = DialogResult.Yes; Close(); };
            actions.Controls.Add(run); actions.Controls.Add(open); actions.Controls.Add(cancel);
            layout.Controls.Add(actions, 0, 4);
            // No AcceptButton is set, so Enter does not start a run.
            CancelButton = cancel;
        }

        private void ConfirmRun(OfficeCodeSnapshot snapshot)
        {
            if (string.IsNullOrWhiteSpace(SelectedProcedure)) {
                MessageBox.Show(this, "当前没有可无参数调用的公共过程。", "运行 VBA", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            string prompt = "确定在以下文档中调用宏吗？\r\n\r\n文档：" + snapshot.DocumentName + "\r\n过程：" + SelectedProcedure + "\r\n\r\n宏可能修改文档或外部数据。运行前会再次核对活动文档和过程。";
            // Answering No leaves the dialog open with its selection unchanged.
            if (MessageBox.Show(this, prompt, "确认宿主调用", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
