/*
 * Builds a searchable list of features from two sources, the button entries of the embedded ribbon
 * XML and a fixed table of Word built-in commands, and shows it in a single modeless window. Every
 * keystroke in the search box rescores all entries, keeps those scoring above zero and refills the
 * list sorted by score, then by name. Choosing an entry closes the window and either runs a Word
 * command or dialog, or uses reflection to call the Ribbon instance method named by the button's
 * onAction value. The feature list is built once per window instance, in the constructor, before
 * the controls exist.
 */
using Microsoft.Office.Interop.Word;
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;

namespace AlmeRia
{
    /// <summary>
    /// 反向搜索：按功能名称(label)或描述(supertip)查找，找到后直接执行。
    /// </summary>
    internal class FeatureSearchDialog : Form
    {
        /// <summary>
        /// Shared instance. Closing a window opened with Show disposes it, so the next
        /// ShowSingleton call builds a fresh one and rescans the features.
        /// </summary>
        private static FeatureSearchDialog _instance;

        /// <summary>
        /// Reuses the open window if there is one, brings it forward and selects the existing query
        /// text so that typing replaces it.
        /// </summary>
        public static void ShowSingleton(Ribbon ribbon)
        {
            if (_instance == null || _instance.IsDisposed)
                _instance = new FeatureSearchDialog(ribbon);
            _instance.Show();
            _instance.Activate();
            _instance._txtSearch.Focus();
            _instance._txtSearch.SelectAll();
        }

        private readonly Ribbon _ribbon;
        private TextBox _txtSearch;
        private ListView _list;
        private Label _status;
        private class BufferedListView : ListView
        {
            public BufferedListView() { this.DoubleBuffered = true; }
        }
        /// <summary>
        /// Every collected feature, with ribbon buttons first and then built-ins. UpdateResults
        /// writes each item's Score and copies the matches into the list view.
        /// </summary>
        private readonly System.Collections.Generic.List<FeatureInfo> _all = new System.Collections.Generic.List<FeatureInfo>();

        private class FeatureInfo
        {
            public string Name;
            public string Group;
            public string Desc;
            /// <summary>
            /// Name of the Ribbon method looked up by reflection; it stays unset for built-in
            /// entries.
            /// </summary>
            public string Callback;
            public string Keywords;
            public string Mso;        // Word内置命令ID（非空则走Word原生功能）
            public int DialogNo;      // WdWordDialog枚举值（0表示无）
            /// <summary>
            /// Scratch value that UpdateResults overwrites for every entry on each call.
            /// </summary>
            public int Score;
            /// <summary>
            /// Built-in entries run through Word commands or dialogs. Ribbon XML entries have
            /// neither field set, so they go through the Ribbon callback instead.
            /// </summary>
            public bool IsBuiltin { get { return !string.IsNullOrEmpty(Mso) || DialogNo > 0; } }
        }

        private FeatureSearchDialog(Ribbon ribbon)
        {
            _ribbon = ribbon;
            // Order matters here: features must be collected before UpdateResults runs, and
            // UpdateResults reads the search box that InitializeComponent creates. The initial
            // empty query lists every feature.
            CollectFeatures();
            InitializeComponent();
            UpdateResults();
        }

        /// <summary>扫描功能区 XML，收集全部含 onAction 的按钮。</summary>
        private void CollectFeatures()
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                // Any failure while opening or parsing this resource is caught below, which leaves
                // only the built-in entries.
                using (var stream = asm.GetManifestResourceStream("AlmeRia.功能区.xml"))
                using (var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8))
                {
                    var doc = new XmlDocument();
                    doc.Load(reader);
                    foreach (XmlNode node in doc.GetElementsByTagName("button"))
                    {
                        string label = Attr(node, "label");
                        string action = Attr(node, "onAction");
                        // Buttons without a label or an onAction are skipped, since they could
                        // neither be shown nor invoked.
                        if (string.IsNullOrEmpty(label) || string.IsNullOrEmpty(action)) continue;

                        // 所属分组：向上找最近的 menu / group 的 label
                        string group = "";
                        var parent = node.ParentNode;
                        // Walks up to the nearest menu or group that has a non-empty label and
                        // passes over unlabelled containers. The walk ends at the document node,
                        // whose parent is null, and the group then stays empty.
                        while (parent != null)
                        {
                            if (parent.Name == "menu" || parent.Name == "group")
                            {
                                string l = Attr(parent, "label");
                                if (!string.IsNullOrEmpty(l)) { group = l; break; }
                            }
                            parent = parent.ParentNode;
                        }

                        string supertip = Attr(node, "supertip");
                        // Keywords joins label, group, screentip and supertip with spaces, so one
                        // Contains check in Score covers all of them.
                        _all.Add(new FeatureInfo
                        {
                            Name = label,
                            Group = group,
                            Desc = supertip,
                            Callback = action,
                            Keywords = label + " " + group + " " + Attr(node, "screentip") + " " + supertip
                        });
                    }
                }
            }
            catch { /* 扫描失败不影响主功能 */ }

            // ---- 注入 Word 自带内置功能（不在功能区 XML 中）----
            CollectBuiltinFeatures();
        }

        /// <summary>Word 自带功能的内置映射表（硬编码，按 Word 内置 UI 维护）。</summary>
        private void CollectBuiltinFeatures()
        {
            // 字体
            AddBuiltin("ShadingColorPicker", "底纹", "设计 · 页面背景", "底纹 / 段落底纹填充颜色", "填充 底色 底纹 背景 颜色 段落", 0);
            AddBuiltin("BordersShadingDialog", "边框和底纹", "设计 · 页面边框", "打开“边框和底纹”对话框（含底纹-填充）", "填充 底纹 边框 页面边框 颜色 底纹填充", 193);
            AddBuiltin("FontColorPicker", "字体颜色", "开始 · 字体", "设置文字颜色", "填充 颜色 字体 文字颜色", 0);
            AddBuiltin("HighlightColorPicker", "文本突出显示颜色", "开始 · 字体", "用荧光色标记文字", "填充 高亮 标黄 底色 颜色 标记", 0);
            AddBuiltin("PageColorPicker", "页面颜色", "设计 · 页面背景", "设置整页背景颜色", "填充 背景 底色 颜色 页面", 0);
            AddBuiltin("ShapeFillColorPicker", "形状填充", "绘图工具 · 格式", "设置形状的填充颜色", "填充 颜色 形状 图形", 0);
            AddBuiltin("ClearFormatting", "清除格式", "开始 · 字体", "清除所选内容的所有格式", "清除 格式 重置", 0);
            AddBuiltin("FormatPainter", "格式刷", "开始 · 剪贴板", "复制格式并套用到其他内容", "格式刷 格式 复制", 0);
            AddBuiltin("Bold", "加粗", "开始 · 字体", "把选中文字设为加粗", "加粗 粗体 字体", 0);
            AddBuiltin("Italic", "倾斜", "开始 · 字体", "把选中文字设为倾斜", "倾斜 斜体 字体", 0);
            AddBuiltin("Underline", "下划线", "开始 · 字体", "给选中文字加下划线", "下划线 字体", 0);
            AddBuiltin("Strikethrough", "删除线", "开始 · 字体", "给选中文字加删除线", "删除线 字体", 0);
            AddBuiltin("Superscript", "上标", "开始 · 字体", "把选中文字设为上标", "上标 字体", 0);
            AddBuiltin("Subscript", "下标", "开始 · 字体", "把选中文字设为下标", "下标 字体", 0);
            AddBuiltin("GrowFont", "增大字号", "开始 · 字体", "逐级放大字号", "字号 放大 字体", 0);
            AddBuiltin("ShrinkFont", "减小字号", "开始 · 字体", "逐级缩小字号", "字号 缩小 字体", 0);
            AddBuiltin("ChangeCaseMenu", "更改大小写", "开始 · 字体", "切换全部大写/小写/首字母大写", "大小写 字母 字体", 0);
            AddBuiltin("FontDialog", "字体对话框", "开始 · 字体", "打开“字体”对话框，可设置字体、字号、底纹等", "字体 字号 对话框 颜色", 174);
            // 段落
            AddBuiltin("AlignLeft", "左对齐", "开始 · 段落", "段落左对齐", "对齐 左对齐 段落", 0);
            AddBuiltin("AlignCenter", "居中", "开始 · 段落", "段落居中", "对齐 居中 段落", 0);
            AddBuiltin("AlignRight", "右对齐", "开始 · 段落", "段落右对齐", "对齐 右对齐 段落", 0);
            AddBuiltin("AlignJustify", "两端对齐", "开始 · 段落", "段落两端对齐", "对齐 两端对齐 段落", 0);
            AddBuiltin("LineSpacingMenu", "行距", "开始 · 段落", "设置行间距", "行距 间距 段落", 0);
            AddBuiltin("Bullets", "项目符号", "开始 · 段落", "给段落添加项目符号", "项目符号 列表 段落", 0);
            AddBuiltin("Numbering", "编号", "开始 · 段落", "给段落添加编号", "编号 列表 段落", 0);
            AddBuiltin("MultilevelList", "多级列表", "开始 · 段落", "设置多级列表样式", "多级列表 编号 段落", 0);
            AddBuiltin("IncreaseIndent", "增加缩进", "开始 · 段落", "把段落缩进一级", "缩进 段落", 0);
            AddBuiltin("DecreaseIndent", "减少缩进", "开始 · 段落", "把段落减少一级缩进", "缩进 段落", 0);
            AddBuiltin("ParagraphDialog", "段落对话框", "开始 · 段落", "打开“段落”对话框（缩进、行距、换行分页）", "段落 缩进 行距 对话框", 175);
            // 页面与版式
            AddBuiltin("PageSetupDialog", "页面设置", "页面布局", "打开“页面设置”对话框（页边距、纸张、版式）", "页面设置 页边距 纸张 方向", 178);
            AddBuiltin("WatermarkMenu", "水印", "设计 · 页面背景", "插入或设置水印", "水印 背景 页面", 0);
            AddBuiltin("PageBordersDialog", "页面边框", "设计 · 页面边框", "打开页面边框设置（含底纹）", "边框 页面边框 底纹 填充", 193);
            AddBuiltin("ColumnsDialog", "分栏", "页面布局", "把页面分为多栏", "分栏 栏 页面", 0);
            AddBuiltin("LineNumbersMenu", "行号", "页面布局", "给文档添加行号", "行号 页面", 0);
            // 插入
            AddBuiltin("PictureInsertFromFile", "插入图片", "插入", "从文件插入图片", "图片 插入 图像", 0);
            AddBuiltin("SymbolDialog", "符号", "插入 · 符号", "打开“符号”对话框插入特殊字符", "符号 特殊字符 插入", 418);
            AddBuiltin("InsertHyperlink", "超链接", "插入", "插入或编辑超链接", "超链接 链接 插入", 0);
            AddBuiltin("InsertBookmark", "书签", "插入 · 链接", "插入书签", "书签 插入", 0);
            AddBuiltin("InsertTableOfContents", "目录", "引用 · 目录", "插入或更新目录", "目录 引用 插入", 0);
            // 校对
            AddBuiltin("SpellingAndGrammar", "拼写和语法", "审阅 · 校对", "开始拼写和语法检查", "拼写 语法 校对", 0);
            AddBuiltin("Thesaurus", "同义词库", "审阅 · 校对", "查询选中词的同义词", "同义词 词典 校对", 0);
            AddBuiltin("WordCount", "字数统计", "审阅 · 校对", "统计字数、字符数、段落数", "字数 统计 校对", 0);
            // 审阅
            AddBuiltin("TrackChanges", "修订", "审阅 · 修订", "开启或关闭修订模式", "修订 痕迹 审阅", 0);
            // 视图
            AddBuiltin("ZoomDialog", "显示比例", "视图", "设置文档缩放比例", "缩放 显示比例 视图", 0);
            AddBuiltin("Ruler", "标尺", "视图", "显示或隐藏标尺", "标尺 视图", 0);
            // 表格
            AddBuiltin("TablePropertiesDialog", "表格属性", "表格工具 · 布局", "打开“表格属性”对话框", "表格 属性 对话框", 0);
        }

        /// <summary>
        /// Built-ins get a group with a fixed prefix. Their keywords include the plain group, the
        /// description and fixed tags, so typing 内置 finds every built-in at keyword score 20 unless
        /// a stronger rule matches.
        /// </summary>
        private void AddBuiltin(string mso, string name, string group, string desc, string keywords, int dialogNo)
        {
            _all.Add(new FeatureInfo
            {
                Name = name,
                Group = "Word自带功能 · " + group,
                Desc = desc,
                Mso = mso,
                DialogNo = dialogNo,
                Keywords = name + " " + group + " " + desc + " " + keywords + " word自带 内置"
            });
        }

        private static string Attr(XmlNode node, string name)
        {
            // A node with no attribute collection and an absent attribute both yield an empty
            // string, so callers test only with IsNullOrEmpty.
            var a = node.Attributes?[name];
            return a == null ? "" : a.Value ?? "";
        }

        /// <summary>
        /// Escape closes the window from any control because KeyPreview lets the form's KeyDown see
        /// keys first. Enter in the list and a double-click both run the selected entry.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "功能搜索 - DZY办公方舟";
            ClientSize = new Size(980, 500);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei UI", 9f);
            BackColor = Color.FromArgb(245, 247, 250);
            KeyPreview = true;

            _txtSearch = new TextBox
            {
                Location = new Point(16, 14),
                Size = new Size(948, 28),
                Font = new Font("Microsoft YaHei UI", 11f)
            };
            _txtSearch.TextChanged += (s, e) => UpdateResults();
            _txtSearch.KeyDown += TxtSearch_KeyDown;
            Controls.Add(_txtSearch);

            _list = new BufferedListView
            {
                Location = new Point(16, 52),
                Size = new Size(948, 408),
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                BackColor = Color.White
            };
            _list.Columns.Add("功能名称", 200);
            _list.Columns.Add("所属分组", 120);
            _list.Columns.Add("描述", 610);
            _list.DoubleClick += (s, e) => ExecuteSelected();
            _list.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return) { ExecuteSelected(); e.Handled = true; }
            };
            Controls.Add(_list);

            _status = new Label
            {
                Location = new Point(16, 466),
                Size = new Size(948, 20),
                ForeColor = Color.Gray
            };
            Controls.Add(_status);

            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        }

        private void TxtSearch_KeyDown(object sender, KeyEventArgs e)
        {
            // Down arrow hands focus to the list with its first row selected, so the arrow keys
            // carry on there.
            if (e.KeyCode == Keys.Down && _list.Items.Count > 0)
            {
                _list.Focus();
                _list.Items[0].Selected = true;
                e.Handled = true;
            }
            else if (e.KeyCode == Keys.Return)
            {
                // Enter runs the top-ranked match directly. With no matches the key is still
                // marked handled and nothing happens.
                if (_list.Items.Count > 0) { _list.Items[0].Selected = true; ExecuteSelected(); }
                e.Handled = true;
            }
        }

        private void UpdateResults()
        {
            // The query is trimmed, so input of only whitespace counts as empty and every feature
            // scores 1.
            string q = _txtSearch.Text.Trim();
            foreach (var f in _all) f.Score = Score(f, q);
            var matched = _all.FindAll(f => f.Score > 0);
            // Highest score comes first. Ties, which include every entry for an empty query, fall
            // back to ordinal name order.
            matched.Sort((a, b) => b.Score != a.Score ? b.Score.CompareTo(a.Score) : string.CompareOrdinal(a.Name, b.Name));

            // BeginUpdate and EndUpdate suspend repainting while the whole list is rebuilt on each
            // keystroke.
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var f in matched)
            {
                var item = new ListViewItem(f.Name);
                item.SubItems.Add(f.Group);
                item.SubItems.Add(f.Desc);
                // The Tag carries the feature back to ExecuteSelected.
                item.Tag = f;
                _list.Items.Add(item);
            }
            _list.EndUpdate();
            _status.Text = string.Format("共 {0} 个功能，匹配 {1} 个；↑↓ 选择，Enter/双击 执行，Esc 关闭", _all.Count, matched.Count);
        }

        /// <summary>
        /// Returns the strength of the first rule that matches, checked in a fixed order. Only the
        /// prefix test ignores case; the other tests are case-sensitive. Example: for the query 字体,
        /// 字体颜色 scores 150 as a prefix, while 加粗 scores 60 because its group contains 开始 · 字体. An
        /// entry matching nothing scores 0 and is hidden.
        /// </summary>
        private static int Score(FeatureInfo f, string q)
        {
            if (string.IsNullOrEmpty(q)) return 1;
            if (f.Name == q) return 200;
            if (f.Name.StartsWith(q, StringComparison.OrdinalIgnoreCase)) return 150;
            if (f.Name.Contains(q)) return 120;
            if (!string.IsNullOrEmpty(f.Group) && f.Group.Contains(q)) return 60;
            if (!string.IsNullOrEmpty(f.Keywords) && f.Keywords.Contains(q)) return 20;
            return 0;
        }

        private void ExecuteSelected()
        {
            // Nothing runs when no row is selected or the row carries no feature.
            if (_list.SelectedItems.Count == 0) return;
            var f = _list.SelectedItems[0].Tag as FeatureInfo;
            if (f == null) return;

            // Word 自带功能：走 CommandBars / Dialogs 执行，不依赖功能区回调
            if (f.IsBuiltin)
            {
                // Built-in entries close the window and bypass the VIP check that guards ribbon
                // callbacks.
                Close();
                ExecuteBuiltin(f);
                return;
            }

            // VIP 权限校验（VIP会员分组的入口除外）
            if (f.Group != "VIP会员" && !Ribbon.CheckVIP())
                return;

            try
            {
                // The onAction value must name a public instance method of Ribbon. It is called
                // with a single null argument, so the callback's one parameter receives null.
                var m = typeof(Ribbon).GetMethod(f.Callback, BindingFlags.Public | BindingFlags.Instance);
                if (m == null) { WordHelper.Error("功能未实现：" + f.Name); return; }
                // The window closes only once the method is found. When it is not found, the
                // window stays open after the error.
                Close();
                m.Invoke(_ribbon, new object[] { null });
            }
            catch (Exception ex)
            {
                // Exceptions thrown inside the callback arrive wrapped in
                // TargetInvocationException, so the inner message is shown instead.
                var target = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
                WordHelper.Error("执行失败：" + target.Message);
            }
        }

        /// <summary>执行 Word 自带功能：优先走 CommandBars.ExecuteMso，否则打开对应内置对话框。</summary>
        private void ExecuteBuiltin(FeatureInfo f)
        {
            try
            {
                var app = Ribbon.WordApp;
                if (app == null) { WordHelper.Error("未连接到 Word，无法执行该功能。"); return; }

                // Attempts run in order: ExecuteMso when an ID is present, then the numbered
                // dialog, then a notice only when neither succeeded. Every table entry has an ID,
                // so the dialog is tried only when ExecuteMso throws.
                bool done = false;
                if (!string.IsNullOrEmpty(f.Mso))
                {
                    try { app.CommandBars.ExecuteMso(f.Mso); done = true; }
                    catch { /* 某些版本不支持该ID，回退到对话框 */ }
                }
                if (!done && f.DialogNo > 0)
                {
                    try
                    {
                        // The stored number is cast to WdWordDialog, and Missing.Value fills the
                        // optional button argument of Show.
                        var dlg = app.Dialogs[(WdWordDialog)f.DialogNo];
                        object btn = Missing.Value;
                        dlg.Show(ref btn);
                        done = true;
                    }
                    catch { /* 忽略 */ }
                }
                if (!done)
                    WordHelper.Info("该 Word 功能在当前版本中不可用：" + f.Name);
            }
            catch (Exception ex)
            {
                WordHelper.Error("执行失败：" + ex.Message);
            }
        }
    }
}
