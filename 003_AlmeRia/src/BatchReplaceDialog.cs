/*
 * A modal form that gathers settings for a batch text replacement: where the Word documents come
 * from, whether headers and footers are included, and the old→new pairs. The radio buttons call
 * UpdateSourceState, which enables the matching browse controls and sets Source. The browse
 * handlers fill _selectedFiles and the list view. The Execute and Close buttons only set
 * DialogResult and close, without checking input. The caller then reads the public properties and
 * calls TryGetReplacements to turn the text boxes of the selected tab into pairs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AlmeRia
{
    /// <summary>
    /// 批量替换窗体
    /// </summary>
    internal class BatchReplaceDialog : Form
    {
        public enum DocSource { CurrentDoc, SpecifiedFiles, Folder }
        public enum ReplaceMode { ManyToMany, ManyToOne }

        // Win32 API：设置文本框占位提示（cue banner）
        private const int EM_SETCUEBANNER = 0x1501;

        /// <summary>
        /// Used only to send EM_SETCUEBANNER; with CharSet.Auto the placeholder string is
        /// marshalled in the platform's native character set.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        private void SetPlaceholder(TextBox txt, string placeholder)
        {
            // The cue banner needs a native window handle, so the message is deferred until the
            // handle is created. It is hooked before the box is added to the form, so the event
            // has not fired yet.
            txt.HandleCreated += (s, e) =>
            {
                SendMessage(txt.Handle, EM_SETCUEBANNER, IntPtr.Zero, placeholder);
            };
        }

        // ========== 控件 ==========
        private TabControl _tabMode;
        private TabPage _tabManyToMany;
        private TabPage _tabManyToOne;
        private TextBox _txtOldMulti;
        private TextBox _txtNewMulti;
        private TextBox _txtOldSingle;
        private TextBox _txtNewSingle;

        private RadioButton _rbCurrent;
        private RadioButton _rbFolder;
        private RadioButton _rbFiles;
        private TextBox _txtFolder;
        private TextBox _txtFiles;
        private Button _btnBrowseFolder;
        private Button _btnBrowseFiles;
        private ListView _lvFiles;       // 已选文件列表
        private Label _lblListTip;       // 列表提示

        private CheckBox _chkHeader;
        private CheckBox _chkFooter;

        private Button _btnExecute;
        private Button _btnClose;

        // ========== 结果 ==========
        public ReplaceMode Mode => _tabMode.SelectedIndex == 0 ? ReplaceMode.ManyToMany : ReplaceMode.ManyToOne;
        public DocSource Source { get; private set; }
        /// <summary>
        /// Both browse handlers write this field, so it holds the result of whichever browse ran
        /// last, whatever Source now says; it stays null until a browse finds something.
        /// </summary>
        private string[] _selectedFiles;
        public string[] SelectedFiles => _selectedFiles;
        public bool IncludeHeader => _chkHeader.Checked;
        public bool IncludeFooter => _chkFooter.Checked;

        public BatchReplaceDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 解析得到替换对列表 (old→new)
        /// </summary>
        public bool TryGetReplacements(out List<KeyValuePair<string, string>> pairs, out string error)
        {
            // Pairs are built from the tab that is selected now, as Mode reports it (tab index 0
            // means many-to-many).
            pairs = new List<KeyValuePair<string, string>>();
            error = null;

            if (Mode == ReplaceMode.ManyToMany)
            {
                var olds = TrimTrailingEmpty(_txtOldMulti.Lines);
                var news = TrimTrailingEmpty(_txtNewMulti.Lines);
                if (olds.Length == 0)
                {
                    error = "请输入要替换的旧文本";
                    return false;
                }
                // Only trailing blank lines are trimmed, so interior empty lines still count
                // toward the line total and keep the two columns aligned by line number.
                if (olds.Length != news.Length)
                {
                    error = $"多对多替换要求两栏行数一致（旧文本 {olds.Length} 行，新文本 {news.Length} 行）";
                    return false;
                }
                for (int i = 0; i < olds.Length; i++)
                {
                    // An empty old line is skipped but still uses up its index. For example, olds
                    // {"A","","C"} with news {"优","x","平"} gives A→优 and C→平.
                    if (!string.IsNullOrEmpty(olds[i]))
                        pairs.Add(new KeyValuePair<string, string>(olds[i], news[i]));
                }
            }
            else
            {
                var olds = TrimTrailingEmpty(_txtOldSingle.Lines);
                // Surrounding spaces are trimmed from the target, but the old lines are used as
                // typed.
                string target = _txtNewSingle.Text.Trim();
                if (olds.Length == 0)
                {
                    error = "请输入要替换的旧文本";
                    return false;
                }
                if (string.IsNullOrEmpty(target))
                {
                    error = "请输入替换后的新文本";
                    return false;
                }
                foreach (var o in olds)
                {
                    if (!string.IsNullOrEmpty(o))
                        pairs.Add(new KeyValuePair<string, string>(o, target));
                }
            }
            return true;
        }

        /// <summary>
        /// Drops whitespace-only lines from the end only. For example, {"A","","B"," "} becomes
        /// {"A","","B"}; an all-blank input becomes empty, which triggers the "enter old text"
        /// error.
        /// </summary>
        private static string[] TrimTrailingEmpty(string[] lines)
        {
            var list = new List<string>(lines);
            while (list.Count > 0 && string.IsNullOrWhiteSpace(list[list.Count - 1]))
                list.RemoveAt(list.Count - 1);
            return list.ToArray();
        }

        /// <summary>
        /// Builds every control in code. The final UpdateSourceState call sets the initial enabled
        /// states and Source from the default "current document" choice.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "批量替换 - DZY办公方舟";
            this.ClientSize = new Size(660, 830);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Font = new Font("Microsoft YaHei UI", 9f);
            this.BackColor = Color.FromArgb(245, 247, 250);

            // ===== 顶部说明 =====
            var lblTitle = new Label
            {
                Text = "请选择要批量替换的Word文档来源：",
                Location = new Point(20, 12),
                Size = new Size(620, 24),
                Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 120, 215)
            };
            this.Controls.Add(lblTitle);

            // ===== 来源选项1：当前Word文档 =====
            _rbCurrent = new RadioButton
            {
                Text = "当前Word文档",
                Location = new Point(30, 47),
                Size = new Size(300, 24),
                Checked = true,
                Font = new Font("Microsoft YaHei UI", 10f)
            };
            _rbCurrent.CheckedChanged += (s, e) => UpdateSourceState();
            this.Controls.Add(_rbCurrent);

            var lblCurDesc = new Label
            {
                Text = "对当前打开的Word文档执行批量替换",
                Location = new Point(55, 71),
                Size = new Size(400, 18),
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", 8.5f)
            };
            this.Controls.Add(lblCurDesc);

            // ===== 来源选项2：指定文件夹 =====
            _rbFolder = new RadioButton
            {
                Text = "指定文件夹下的所有Word文件",
                Location = new Point(30, 100),
                Size = new Size(300, 24),
                Font = new Font("Microsoft YaHei UI", 10f)
            };
            _rbFolder.CheckedChanged += (s, e) => UpdateSourceState();
            this.Controls.Add(_rbFolder);

            _txtFolder = new TextBox
            {
                Location = new Point(55, 127),
                Size = new Size(470, 28),
                ReadOnly = true,
                BackColor = Color.FromArgb(248, 248, 248)
            };
            SetPlaceholder(_txtFolder, "点击右侧按钮选择文件夹...");
            this.Controls.Add(_txtFolder);

            _btnBrowseFolder = new Button
            {
                Text = "选择文件夹",
                Location = new Point(535, 126),
                Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            _btnBrowseFolder.FlatAppearance.BorderColor = Color.FromArgb(0, 120, 215);
            _btnBrowseFolder.Click += BtnBrowseFolder_Click;
            this.Controls.Add(_btnBrowseFolder);

            // ===== 来源选项3：指定Word文件（可多选）=====
            _rbFiles = new RadioButton
            {
                Text = "指定的Word文件（可多选）",
                Location = new Point(30, 165),
                Size = new Size(300, 24),
                Font = new Font("Microsoft YaHei UI", 10f)
            };
            _rbFiles.CheckedChanged += (s, e) => UpdateSourceState();
            this.Controls.Add(_rbFiles);

            _txtFiles = new TextBox
            {
                Location = new Point(55, 192),
                Size = new Size(470, 28),
                ReadOnly = true,
                BackColor = Color.FromArgb(248, 248, 248)
            };
            SetPlaceholder(_txtFiles, "点击右侧按钮选择文件...");
            this.Controls.Add(_txtFiles);

            _btnBrowseFiles = new Button
            {
                Text = "选择文件",
                Location = new Point(535, 191),
                Size = new Size(90, 30),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            _btnBrowseFiles.FlatAppearance.BorderColor = Color.FromArgb(0, 120, 215);
            _btnBrowseFiles.Click += BtnBrowseFiles_Click;
            this.Controls.Add(_btnBrowseFiles);

            // ===== 文件列表（显示已选文件）=====
            _lblListTip = new Label
            {
                Text = "已选文件列表：",
                Location = new Point(30, 232),
                Size = new Size(200, 18),
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", 8.5f)
            };
            this.Controls.Add(_lblListTip);

            _lvFiles = new ListView
            {
                Location = new Point(30, 255),
                Size = new Size(595, 130),
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 9f)
            };
            _lvFiles.Columns.Add("序号", 50);
            _lvFiles.Columns.Add("文件名", 200);
            _lvFiles.Columns.Add("路径", 320);
            this.Controls.Add(_lvFiles);

            // ===== 替换范围选项 =====
            var lblRange = new Label
            {
                Text = "替换范围：",
                Location = new Point(30, 392),
                Size = new Size(70, 24),
                Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(60, 60, 60)
            };
            this.Controls.Add(lblRange);

            _chkHeader = new CheckBox
            {
                Text = "包含页眉",
                Location = new Point(105, 390),
                Size = new Size(100, 24),
                Checked = true,
                Font = new Font("Microsoft YaHei UI", 9f)
            };
            this.Controls.Add(_chkHeader);

            _chkFooter = new CheckBox
            {
                Text = "包含页脚",
                Location = new Point(215, 390),
                Size = new Size(100, 24),
                Checked = true,
                Font = new Font("Microsoft YaHei UI", 9f)
            };
            this.Controls.Add(_chkFooter);

            // ===== Tab：替换模式 =====
            _tabMode = new TabControl
            {
                Location = new Point(20, 425),
                Size = new Size(620, 340),
                Font = new Font("Microsoft YaHei UI", 10f)
            };

            // --- 多对多 ---
            _tabManyToMany = new TabPage("多对多");
            _tabManyToMany.BackColor = Color.FromArgb(245, 247, 250);

            var lblOldMulti = new Label
            {
                Text = "要替换的旧文本",
                Location = new Point(15, 10),
                Size = new Size(250, 22),
                Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(60, 60, 60)
            };
            _tabManyToMany.Controls.Add(lblOldMulti);

            _txtOldMulti = new TextBox
            {
                Location = new Point(15, 35),
                Size = new Size(275, 195),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                AcceptsReturn = true,
                Font = new Font("Microsoft YaHei UI", 10f),
                BorderStyle = BorderStyle.FixedSingle
            };
            _tabManyToMany.Controls.Add(_txtOldMulti);

            var lblNewMulti = new Label
            {
                Text = "替换后的新文本",
                Location = new Point(310, 10),
                Size = new Size(250, 22),
                Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(60, 60, 60)
            };
            _tabManyToMany.Controls.Add(lblNewMulti);

            _txtNewMulti = new TextBox
            {
                Location = new Point(310, 35),
                Size = new Size(275, 195),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                AcceptsReturn = true,
                Font = new Font("Microsoft YaHei UI", 10f),
                BorderStyle = BorderStyle.FixedSingle
            };
            _tabManyToMany.Controls.Add(_txtNewMulti);

            var lblTipMulti = new Label
            {
                Text = "1. 多对多替换指一次执行多组词的替换，例如同时将A替换成优，将B替换成良，将C替换成平，将D替换成差\n2. 输入一个词组后请按Enter键换行。左右两栏行数须一致，按行号一一对应。",
                Location = new Point(15, 240),
                Size = new Size(570, 60),
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", 8.5f)
            };
            _tabManyToMany.Controls.Add(lblTipMulti);

            _tabMode.TabPages.Add(_tabManyToMany);

            // --- 多对一 ---
            _tabManyToOne = new TabPage("多对一");
            _tabManyToOne.BackColor = Color.FromArgb(245, 247, 250);

            var lblOldSingle = new Label
            {
                Text = "要替换的旧文本（多个词，每行一个）",
                Location = new Point(15, 10),
                Size = new Size(400, 22),
                Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(60, 60, 60)
            };
            _tabManyToOne.Controls.Add(lblOldSingle);

            _txtOldSingle = new TextBox
            {
                Location = new Point(15, 35),
                Size = new Size(570, 140),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                AcceptsReturn = true,
                Font = new Font("Microsoft YaHei UI", 10f),
                BorderStyle = BorderStyle.FixedSingle
            };
            _tabManyToOne.Controls.Add(_txtOldSingle);

            var lblNewSingle = new Label
            {
                Text = "替换后的新文本（统一替换为）",
                Location = new Point(15, 185),
                Size = new Size(300, 22),
                Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(60, 60, 60)
            };
            _tabManyToOne.Controls.Add(lblNewSingle);

            _txtNewSingle = new TextBox
            {
                Location = new Point(15, 210),
                Size = new Size(570, 30),
                Font = new Font("Microsoft YaHei UI", 10f),
                BorderStyle = BorderStyle.FixedSingle
            };
            _tabManyToOne.Controls.Add(_txtNewSingle);

            var lblTipSingle = new Label
            {
                Text = "1. 多对一替换指一次将多组词替换成相同的词，例如同时将四川、云南、贵州替换成西南地区。\n2. 输入一个词组后请按Enter键换行。",
                Location = new Point(15, 250),
                Size = new Size(570, 60),
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", 8.5f)
            };
            _tabManyToOne.Controls.Add(lblTipSingle);

            _tabMode.TabPages.Add(_tabManyToOne);

            this.Controls.Add(_tabMode);

            // ===== 按钮 =====
            _btnExecute = new Button
            {
                Text = "执行替换",
                Location = new Point(225, 785),
                Size = new Size(100, 34),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            _btnExecute.FlatAppearance.BorderSize = 0;
            _btnExecute.Click += (s, e) =>
            {
                this.DialogResult = DialogResult.OK;
                this.Close();
            };
            this.Controls.Add(_btnExecute);

            _btnClose = new Button
            {
                Text = "关闭窗体",
                Location = new Point(335, 785),
                Size = new Size(100, 34),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 10f),
                Cursor = Cursors.Hand
            };
            _btnClose.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
            _btnClose.Click += (s, e) =>
            {
                this.DialogResult = DialogResult.Cancel;
                this.Close();
            };
            this.Controls.Add(_btnClose);

            UpdateSourceState();
        }

        private void UpdateSourceState()
        {
            _txtFolder.Enabled = _rbFolder.Checked;
            _btnBrowseFolder.Enabled = _rbFolder.Checked;
            _txtFiles.Enabled = _rbFiles.Checked;
            _btnBrowseFiles.Enabled = _rbFiles.Checked;
            // The current-document and specified-files choices are checked explicitly; any other
            // state counts as Folder.
            if (_rbCurrent.Checked) Source = DocSource.CurrentDoc;
            else if (_rbFiles.Checked) Source = DocSource.SpecifiedFiles;
            else Source = DocSource.Folder;
        }

        private void PopulateFileList(string[] files)
        {
            // BeginUpdate/EndUpdate suppress redrawing while the list is cleared and refilled. A
            // null array just leaves the list empty.
            _lvFiles.BeginUpdate();
            _lvFiles.Items.Clear();
            if (files != null)
            {
                for (int i = 0; i < files.Length; i++)
                {
                    var item = new ListViewItem((i + 1).ToString());
                    item.SubItems.Add(Path.GetFileName(files[i]));
                    item.SubItems.Add(files[i]);
                    _lvFiles.Items.Add(item);
                }
            }
            _lvFiles.EndUpdate();
        }

        private void BtnBrowseFiles_Click(object sender, EventArgs e)
        {
            string[] files = WordHelper.SelectFiles("Word文件|*.doc;*.docx|所有文件|*.*", "选择Word文件");
            // A null or empty result leaves the earlier selection, the text box and the list
            // unchanged.
            if (files != null && files.Length > 0)
            {
                _selectedFiles = files;
                _txtFiles.Text = $"已选择 {files.Length} 个文件";
                PopulateFileList(files);
            }
        }

        private void BtnBrowseFolder_Click(object sender, EventArgs e)
        {
            string folder = WordHelper.SelectFolder("选择包含Word文件的文件夹");
            if (!string.IsNullOrEmpty(folder))
            {
                var list = new List<string>();
                // Only the top level of the folder is searched, with .docx files listed before
                // .doc files.
                list.AddRange(Directory.GetFiles(folder, "*.docx", SearchOption.TopDirectoryOnly));
                // A three-letter extension pattern like "*.doc" also matches longer extensions
                // such as .docx, so this filter keeps exact .doc files only and avoids listing
                // each .docx twice.
                list.AddRange(Directory.GetFiles(folder, "*.doc", SearchOption.TopDirectoryOnly)
                    .Where(f => string.Equals(Path.GetExtension(f), ".doc", StringComparison.OrdinalIgnoreCase)));
                _selectedFiles = list.ToArray();
                _txtFolder.Text = list.Count > 0 ? $"{folder}（找到 {list.Count} 个Word文件）" : folder + "（未找到Word文件）";
                PopulateFileList(_selectedFiles);
            }
        }
    }
}
