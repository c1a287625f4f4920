/*
 * A modal WinForms dialog collects two choices for three-line table formatting: a line style, and
 * a processing scope with, for the file scopes, a list of Word document paths. The two group boxes
 * hold radio sets that work independently. Any change of scope radio clears the chosen files. The
 * browse button opens either a multi-select file picker or a folder prompt whose top-level
 * .doc/.docx files become the list. Only BtnOK_Click assigns Scope and Line, so callers read Line,
 * Scope and Files after ShowDialog returns OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Word = Microsoft.Office.Interop.Word;

namespace AlmeRia
{
    /// <summary>
    /// 表格三线表样式 对话框
    ///     选择「处理对象」（当前表格 / 当前文档 / 多个指定文档 / 指定文件夹全部文档）与
    ///     「线条样式」（细实线/粗实线/虚线…），点击“确定”返回所选设置。
    /// </summary>
    internal class ThreeLineTableDialog : Form
    {
        /// <summary>线条样式种类</summary>
        public enum LineKind
        {
            SolidThick = 0,   // 实线·粗
            SolidThin = 1,    // 实线·细
            Dot = 2,          // 虚线·小圆点
            Dash = 3,         // 虚线·短划线
            Alternate = 4     // 虚线·粗细相间
        }

        /// <summary>处理对象范围</summary>
        public enum ScopeKind { CurrentTable, CurrentDoc, Files }

        /// <summary>
        /// Line starts as SolidThin and Scope starts as CurrentTable (its zero value), which match
        /// the radios checked at construction; BtnOK_Click overwrites them.
        /// </summary>
        public LineKind Line { get; private set; } = LineKind.SolidThin;
        public ScopeKind Scope { get; private set; }
        /// <summary>
        /// Null until a browse picks files or a folder, and reset to null on every scope radio
        /// change; a folder with no Word files yields an empty array rather than null.
        /// </summary>
        public string[] Files { get; private set; }

        /// <summary>
        /// Radio exclusivity works per container: these sit in grpLine and the scope radios in
        /// grpScope, so checking one style never unchecks a scope.
        /// </summary>
        private RadioButton _rbThick, _rbThin, _rbDot, _rbDash, _rbAlt;
        private RadioButton _rbCurTable, _rbCurDoc, _rbFiles, _rbFolder;
        private TextBox _txtPath;
        private Button _btnBrowse, _btnOK, _btnCancel;
        private Label _lblHint;
        private ListView _lstFiles;

        public ThreeLineTableDialog()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            Text = "三线表格样式";
            ClientSize = new Size(560, 600);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Font = new Font("Microsoft YaHei UI", 9F);
            BackColor = Color.FromArgb(245, 247, 250);

            // 标题栏
            Panel header = new Panel
            {
                Location = new Point(0, 0), Size = new Size(560, 64),
                BackColor = Color.White
            };
            header.Controls.Add(new Label
            {
                Text = "三线表格样式",
                Location = new Point(24, 12), Size = new Size(300, 24),
                Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Bold),
                ForeColor = Color.FromArgb(32, 32, 32)
            });
            header.Controls.Add(new Label
            {
                Text = "清除表格全部边框，仅保留顶线、中线与底线（学术论文标准格式）",
                Location = new Point(24, 38), Size = new Size(520, 18),
                Font = new Font("Microsoft YaHei UI", 8.5F), ForeColor = Color.Gray
            });
            Controls.Add(header);

            // ---- 线条样式分组 ----
            GroupBox grpLine = new GroupBox
            {
                Text = "线条样式",
                Location = new Point(20, 80), Size = new Size(265, 250)
            };
            _rbThick = NewRadio("实线：粗线条（外线 1.5 磅）", 30, false);
            _rbThin = NewRadio("实线：细线条（外线 0.75 磅）", 66, true);
            _rbDot = NewRadio("虚线：小圆点", 102, false);
            _rbDash = NewRadio("虚线：短划线", 138, false);
            _rbAlt = NewRadio("粗细相间（上粗·中细·下粗）", 174, false);
            grpLine.Controls.AddRange(new Control[] { _rbThick, _rbThin, _rbDot, _rbDash, _rbAlt });
            grpLine.Controls.Add(new Label
            {
                Text = "三线表：顶线、栏目线、底线三条横线",
                Location = new Point(18, 212), Size = new Size(235, 18),
                Font = new Font("Microsoft YaHei UI", 8F), ForeColor = Color.Gray
            });
            Controls.Add(grpLine);

            // ---- 处理对象 分组 ----
            GroupBox grpScope = new GroupBox
            {
                Text = "处理对象",
                Location = new Point(300, 80), Size = new Size(240, 250)
            };
            _rbCurTable = NewRadio("当前表格（光标所在）", 30, true);
            _rbCurDoc = NewRadio("当前文档所有表格", 66, false);
            _rbFiles = NewRadio("多个指定文档", 102, false);
            _rbFolder = NewRadio("指定文件夹全部文档", 138, false);

            _rbCurTable.CheckedChanged += (s, e) => UpdateScopeState();
            _rbCurDoc.CheckedChanged += (s, e) => UpdateScopeState();
            _rbFiles.CheckedChanged += (s, e) => UpdateScopeState();
            _rbFolder.CheckedChanged += (s, e) => UpdateScopeState();

            grpScope.Controls.AddRange(new Control[] { _rbCurTable, _rbCurDoc, _rbFiles, _rbFolder });

            _txtPath = new TextBox
            {
                Location = new Point(16, 172), Size = new Size(208, 24),
                ReadOnly = true, BackColor = Color.White, Enabled = false
            };
            grpScope.Controls.Add(_txtPath);

            _btnBrowse = new Button
            {
                Text = "浏览…", Location = new Point(16, 204), Size = new Size(208, 30),
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, Enabled = false
            };
            _btnBrowse.FlatAppearance.BorderColor = Color.FromArgb(0, 120, 215);
            _btnBrowse.Click += BtnBrowse_Click;
            grpScope.Controls.Add(_btnBrowse);

            Controls.Add(grpScope);

            // ---- 待处理文档列表（多个文档 / 文件夹时显示）----
            Controls.Add(new Label
            {
                Text = "待处理文档（选择“多个指定文档”或“指定文件夹全部文档”并浏览后显示）：",
                Location = new Point(24, 340), Size = new Size(520, 18),
                ForeColor = Color.FromArgb(80, 80, 80)
            });
            _lstFiles = new ListView
            {
                Location = new Point(20, 362), Size = new Size(520, 150),
                View = View.Details, FullRowSelect = true, GridLines = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                BackColor = Color.White
            };
            _lstFiles.Columns.Add("序号", 50, HorizontalAlignment.Center);
            _lstFiles.Columns.Add("文档名称", 448, HorizontalAlignment.Left);
            Controls.Add(_lstFiles);

            // ---- 提示 ----
            _lblHint = new Label
            {
                Text = "",
                Location = new Point(24, 520), Size = new Size(512, 20),
                ForeColor = Color.FromArgb(200, 40, 40)
            };
            Controls.Add(_lblHint);

            // ---- 按钮 ----
            _btnCancel = new Button
            {
                Text = "取消", Location = new Point(182, 550), Size = new Size(90, 32),
                FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand, DialogResult = DialogResult.Cancel
            };
            _btnCancel.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
            Controls.Add(_btnCancel);

            _btnOK = new Button
            {
                Text = "确定", Location = new Point(288, 550), Size = new Size(90, 32),
                BackColor = Color.FromArgb(0, 120, 215), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnOK.FlatAppearance.BorderSize = 0;
            _btnOK.Click += BtnOK_Click;
            Controls.Add(_btnOK);

            AcceptButton = _btnOK;
            CancelButton = _btnCancel;
        }

        /// <summary>
        /// X is fixed at 18 inside the group box; callers step y by 36 (30, 66, 102, 138, 174) so
        /// the rows do not overlap.
        /// </summary>
        private RadioButton NewRadio(string text, int y, bool isChecked)
        {
            return new RadioButton
            {
                Text = text,
                Location = new Point(18, y), Size = new Size(235, 24),
                Checked = isChecked
            };
        }

        /// <summary>“选择文档 / 选择文件夹”按钮与文件列表的可用状态：多文档、文件夹两种范围需先选择</summary>
        private void UpdateScopeState()
        {
            // A radio switch raises CheckedChanged twice, once for the button that unchecks and
            // once for the one that checks, so this runs twice; running it again gives the same
            // state. It also clears files when moving between the two file scopes, so a selection
            // never carries over to the other mode.
            bool needFileSel = _rbFiles.Checked || _rbFolder.Checked;
            _txtPath.Enabled = needFileSel;
            _btnBrowse.Enabled = needFileSel;
            _lblHint.Text = "";
            if (needFileSel)
                _btnBrowse.Text = _rbFiles.Checked ? "选择文档…" : "选择文件夹…";
            Files = null;
            _txtPath.Text = "";
            _lstFiles.Items.Clear();
        }

        /// <summary>刷新待处理文档列表（序号 + 文档名称）</summary>
        private void RefreshFileList()
        {
            _lstFiles.Items.Clear();
            if (Files == null) return;
            for (int i = 0; i < Files.Length; i++)
            {
                // Numbering is 1-based, so the third path shows as 3.
                ListViewItem item = new ListViewItem((i + 1).ToString());
                item.SubItems.Add(Path.GetFileName(Files[i]));
                item.ToolTipText = Files[i];
                _lstFiles.Items.Add(item);
            }
        }

        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            if (_rbFiles.Checked)
            {
                // A null or empty result means the picker was cancelled, and the previous Files
                // and list are kept.
                string[] files = WordHelper.SelectFiles("Word文件|*.doc;*.docx|所有文件|*.*", "选择要处理的Word文档");
                if (files != null && files.Length > 0)
                {
                    Files = files;
                    _txtPath.Text = string.Format("已选择 {0} 个文档", files.Length);
                    _lblHint.Text = "";
                    RefreshFileList();
                }
            }
            else // 指定文件夹全部文档
            {
                string folder = SelectFolderWithPath();
                if (!string.IsNullOrEmpty(folder))
                {
                    List<string> list = new List<string>();
                    list.AddRange(Directory.GetFiles(folder, "*.docx", SearchOption.TopDirectoryOnly));
                    // On Windows a three-character extension pattern such as *.doc also matches
                    // longer extensions like .docx, so the Where keeps exact .doc matches only;
                    // without it every .docx would be listed twice.
                    list.AddRange(Directory.GetFiles(folder, "*.doc", SearchOption.TopDirectoryOnly)
                        .Where(file => string.Equals(Path.GetExtension(file), ".doc", StringComparison.OrdinalIgnoreCase)));
                    // 排除 Word 临时锁定文件
                    list.RemoveAll(file => Path.GetFileName(file).StartsWith("~$", StringComparison.OrdinalIgnoreCase));
                    // An empty folder still replaces Files with an empty array, and BtnOK_Click
                    // then refuses it through the Length check.
                    Files = list.ToArray();
                    _txtPath.Text = Files.Length > 0 ? string.Format("{0}（{1} 个文档）", folder, Files.Length) : folder + "（未找到Word文档）";
                    _lblHint.Text = Files.Length > 0 ? "" : "该文件夹下没有找到Word文档";
                    RefreshFileList();
                }
            }
        }

        // ---- 文件夹选择对话框（带路径输入框，支持直接编辑或粘贴） ----
        private string SelectFolderWithPath()
        {
            // The form is created before the try so the finally disposes it on every return path,
            // including early exceptions.
            Form dlg = new Form
            {
                Text = "选择文件夹",
                ClientSize = new Size(520, 164),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                Font = new Font("Microsoft YaHei UI", 9F)
            };
            try
            {
                dlg.Controls.Add(new Label
                {
                    Text = "文件夹路径（可直接输入或粘贴，按回车确认）：",
                    Location = new Point(16, 16), Size = new Size(488, 22)
                });
                TextBox txtFolder = new TextBox
                {
                    Location = new Point(16, 46), Size = new Size(488, 26)
                };
                Label lblError = new Label
                {
                    Location = new Point(16, 126), Size = new Size(488, 22),
                    ForeColor = Color.FromArgb(200, 40, 40)
                };
                Button btnBrowse = new Button { Text = "浏览…", Location = new Point(16, 86), Size = new Size(90, 30) };
                // This OK button has no DialogResult, so the prompt stays open until its click
                // handler accepts the path.
                Button btnOK = new Button { Text = "确定", Location = new Point(324, 86), Size = new Size(86, 30) };
                Button btnCancel = new Button { Text = "取消", Location = new Point(418, 86), Size = new Size(86, 30), DialogResult = DialogResult.Cancel };
                btnBrowse.Click += (s, e) =>
                {
                    using (FolderBrowserDialog fd = new FolderBrowserDialog
                    {
                        Description = "选择包含Word文档的文件夹",
                        ShowNewFolderButton = true,
                        SelectedPath = Directory.Exists(txtFolder.Text.Trim()) ? txtFolder.Text.Trim() : ""
                    })
                    {
                        if (fd.ShowDialog(dlg) == DialogResult.OK)
                        {
                            txtFolder.Text = fd.SelectedPath;
                            lblError.Text = "";
                        }
                    }
                };
                btnOK.Click += (s, e) =>
                {
                    // Surrounding quotes from a pasted path are stripped, e.g. "C:\Docs" becomes
                    // C:\Docs.
                    string p = txtFolder.Text.Trim().Trim('"');
                    if (!Directory.Exists(p))
                    {
                        lblError.Text = "文件夹不存在，请检查路径后重试";
                        txtFolder.Focus(); txtFolder.SelectAll();
                        return;
                    }
                    // The cleaned path is written back because the return statement reads
                    // txtFolder.Text, not p.
                    txtFolder.Text = p;
                    dlg.DialogResult = DialogResult.OK;
                };
                dlg.Controls.AddRange(new Control[] { txtFolder, btnBrowse, btnOK, btnCancel, lblError });
                dlg.AcceptButton = btnOK;
                dlg.CancelButton = btnCancel;
                dlg.Shown += (s, e) => { txtFolder.Focus(); };
                // Returns null when the prompt is cancelled or closed.
                return dlg.ShowDialog(this) == DialogResult.OK ? txtFolder.Text : null;
            }
            finally { dlg?.Dispose(); }
        }

        /// <summary>
        /// Scope is decided first. For the file scopes with nothing selected, a hint is shown and
        /// the early return keeps the dialog open, with Line untouched but Scope already set to
        /// Files.
        /// </summary>
        private void BtnOK_Click(object sender, EventArgs e)
        {
            // 处理对象
            if (_rbCurTable.Checked)
                Scope = ScopeKind.CurrentTable;
            else if (_rbCurDoc.Checked)
                Scope = ScopeKind.CurrentDoc;
            else
            {
                Scope = ScopeKind.Files;
                if (Files == null || Files.Length == 0)
                {
                    _lblHint.Text = "请先点击“选择文档…”或“选择文件夹…”指定要处理的文档";
                    return;
                }
            }

            // 线条样式
            if (_rbThick.Checked) Line = LineKind.SolidThick;
            else if (_rbDot.Checked) Line = LineKind.Dot;
            else if (_rbDash.Checked) Line = LineKind.Dash;
            else if (_rbAlt.Checked) Line = LineKind.Alternate;
            else Line = LineKind.SolidThin;

            // _btnOK has no DialogResult of its own, so this assignment is what makes ShowDialog
            // return OK after validation.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
