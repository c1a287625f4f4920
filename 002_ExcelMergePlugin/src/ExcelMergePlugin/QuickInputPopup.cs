/*
 * A borderless, always-on-top picker that opens beside an Excel cell, filters a fixed list of
 * strings as the user types, and writes the chosen string into that cell. Typing restarts a 100 ms
 * timer whose tick calls LoadResults, which keeps items passing any of four matchers (substring,
 * letters-only substring, edit-distance window, Chinese initial letters) and orders them by
 * CalculateMatchScore. LoadResults also stores the trimmed filter in _currentFilter, which
 * OnDrawItem reads to highlight matches while each row is painted. Enter, click or double-click
 * call ApplySelection, which writes the value with screen updating paused and closes the form;
 * Escape closes without writing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    public class QuickInputPopup : Form
    {
        /// <summary>
        /// Used for screen-coordinate conversion when positioning the form and for toggling
        /// ScreenUpdating while writing.
        /// </summary>
        private readonly Microsoft.Office.Interop.Excel.Application _excelApp;
        /// <summary>
        /// The cell the chosen value is written to; its Left, Top and Width also place the popup.
        /// </summary>
        private readonly Microsoft.Office.Interop.Excel.Range _targetCell;
        /// <summary>
        /// Never null after construction; every search filters this list and it is not modified
        /// afterwards.
        /// </summary>
        private readonly List<string> _allItems;
        private TextBox _txtSearch;
        private ListBox _lstResults;
        private Label _lblCount;
        private System.Windows.Forms.Timer _searchTimer;
        /// <summary>
        /// Shared between LoadResults, which sets it, and OnDrawItem, which highlights occurrences
        /// of it; empty means rows are drawn without highlighting.
        /// </summary>
        private string _currentFilter = "";

        /// <summary>
        /// A null item list becomes an empty list, so the popup then shows only the no-data label.
        /// </summary>
        public QuickInputPopup(Microsoft.Office.Interop.Excel.Application excelApp, Microsoft.Office.Interop.Excel.Range targetCell, List<string> items)
        {
            _excelApp = excelApp;
            _targetCell = targetCell;
            _allItems = items ?? new List<string>();

            // Controls must exist before LoadResults fills the list box and label.
            InitializeComponent();
            // An empty filter skips all matchers, so the list starts with every item in its
            // original order and the first one selected.
            LoadResults("");
        }

        /// <summary>
        /// 静态拼音映射表 - 一次性初始化，避免每次打开窗口重建 200+ 条目
        /// </summary>
        private static readonly Dictionary<char, char> PinyinMap = InitPinyinMap();

        /// <summary>
        /// Builds the search box, the owner-drawn list, the count label and the debounce timer. The
        /// placeholder text is assigned before TextChanged is hooked, so it triggers no search;
        /// focusing the box clears it, which does fire TextChanged and reloads the full list. The
        /// form is placed at the screen point of the cell's right edge and top, converted from
        /// points by the active pane, then pulled back inside the working area with a 10 px margin.
        /// If any Excel call throws, the form falls back to centering on screen. Closing stops and
        /// disposes the timer.
        /// </summary>
        private void InitializeComponent()
        {
            // 设置窗口
            this.Text = "";
            this.ClientSize = new Size(260, 240);
            this.TopMost = true;
            this.FormBorderStyle = FormBorderStyle.None;
            this.StartPosition = FormStartPosition.Manual;
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.Font = new Font("Microsoft YaHei UI", 9F);
            this.BackColor = Color.White;
            this.ShowInTaskbar = false;

            // 搜索框
            _txtSearch = new TextBox
            {
                Location = new Point(5, 5),
                Size = new Size(250, 28),
                Font = new Font("Microsoft YaHei UI", 10F),
                BorderStyle = BorderStyle.FixedSingle
            };
            _txtSearch.GotFocus += (s, e) =>
            {
                if (_txtSearch.Text == "搜索...")
                {
                    _txtSearch.Text = "";
                    _txtSearch.ForeColor = Color.Black;
                }
            };
            _txtSearch.LostFocus += (s, e) =>
            {
                if (string.IsNullOrEmpty(_txtSearch.Text))
                {
                    _txtSearch.Text = "搜索...";
                    _txtSearch.ForeColor = Color.Gray;
                }
            };
            _txtSearch.Text = "搜索...";
            _txtSearch.ForeColor = Color.Gray;
            _txtSearch.TextChanged += (s, e) => OnSearchTextChanged();
            _txtSearch.KeyDown += (s, e) => OnSearchKeyDown(e);
            this.Controls.Add(_txtSearch);

            // 结果列表
            _lstResults = new ListBox
            {
                Location = new Point(5, 38),
                Size = new Size(250, 180),
                Font = new Font("Microsoft YaHei UI", 9F),
                BorderStyle = BorderStyle.None,
                ScrollAlwaysVisible = true,
                BackColor = Color.White,
                SelectionMode = SelectionMode.One,
                IntegralHeight = false,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 22
            };
            _lstResults.DrawItem += OnDrawItem;
            _lstResults.SelectedIndexChanged += (s, e) => OnResultSelected();
            _lstResults.DoubleClick += (s, e) => ApplySelection();
            _lstResults.MouseClick += (s, e) =>
            {
                if (_lstResults.SelectedItem != null)
                    ApplySelection();
            };
            _lstResults.KeyDown += (s, e) => OnResultKeyDown(e);
            this.Controls.Add(_lstResults);

            // 结果计数标签
            _lblCount = new Label
            {
                Text = "",
                Location = new Point(5, 222),
                Size = new Size(250, 15),
                Font = new Font("Microsoft YaHei UI", 8F),
                ForeColor = Color.Gray,
                TextAlign = ContentAlignment.MiddleRight
            };
            this.Controls.Add(_lblCount);

            // 搜索过滤延迟计时器
            _searchTimer = new System.Windows.Forms.Timer { Interval = 100 };
            _searchTimer.Tick += (s, e) =>
            {
                _searchTimer.Stop();
                LoadResults(_txtSearch.Text);
            };

            // 定位到目标单元格下方
            try
            {
                int cellLeft = (int)_targetCell.Left;
                int cellTop = (int)_targetCell.Top;
                int cellWidth = (int)_targetCell.Width;
                int screenX = _excelApp.ActiveWindow.ActivePane.PointsToScreenPixelsX(cellLeft + cellWidth);
                int screenY = _excelApp.ActiveWindow.ActivePane.PointsToScreenPixelsY(cellTop);

                this.Left = screenX;
                this.Top = screenY;

                // 确保在屏幕内
                Rectangle screenBounds = Screen.FromHandle(this.Handle).WorkingArea;
                if (this.Left + this.Width > screenBounds.Right)
                    this.Left = screenBounds.Right - this.Width - 10;
                if (this.Top + this.Height > screenBounds.Bottom)
                    this.Top = screenBounds.Bottom - this.Height - 10;
            }
            catch
            {
                this.StartPosition = FormStartPosition.CenterScreen;
            }

            // 关闭时清理计时器
            this.FormClosing += (s, e) => 
            {
                _searchTimer.Stop();
                _searchTimer.Dispose();
            };
        }

        /// <summary>
        /// Draws a one-pixel grey frame, since the form has no border of its own.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Width - 1 and Height - 1 keep the right and bottom edges inside the client area.
            e.Graphics.DrawRectangle(new Pen(Color.FromArgb(200, 200, 200)), 0, 0, this.Width - 1, this.Height - 1);
        }

        private void OnSearchTextChanged()
        {
            // The placeholder being written back on focus loss must not count as a search.
            if (_txtSearch.Text == "搜索...")
                return;
            // 重置延迟计时器
            _searchTimer.Stop();
            // Stop then Start restarts the 100 ms interval, so LoadResults runs only once typing
            // pauses; e.g. three quick keystrokes produce a single reload.
            _searchTimer.Start();
        }

        private void OnSearchKeyDown(KeyEventArgs e)
        {
            // Down moves into the list only when there is something to select.
            if (e.KeyCode == Keys.Down && _lstResults.Items.Count > 0)
            {
                // Suppressing the key stops the text box from also handling it.
                e.SuppressKeyPress = true;
                // With nothing selected the first row is chosen; at the last row the selection
                // stays put.
                if (_lstResults.SelectedIndex < 0)
                    _lstResults.SelectedIndex = 0;
                else if (_lstResults.SelectedIndex < _lstResults.Items.Count - 1)
                    _lstResults.SelectedIndex++;
                // Focus moves to the list so further arrows and Enter go to OnResultKeyDown.
                _lstResults.Focus();
            }
            else if (e.KeyCode == Keys.Return && _lstResults.SelectedItem != null)
            {
                // Enter applies only when a row is selected; otherwise it falls through and does
                // nothing.
                e.SuppressKeyPress = true;
                ApplySelection();
            }
            else if (e.KeyCode == Keys.Escape)
            {
                // Closing without ApplySelection leaves the cell unchanged.
                this.Close();
            }
        }

        /// <summary>
        /// Handles keys while the list has focus; up and down arrows are otherwise left to the
        /// ListBox's own navigation.
        /// </summary>
        private void OnResultKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                // Unlike the search box, Enter here calls ApplySelection even with no selection,
                // which then just closes the form.
                e.SuppressKeyPress = true;
                ApplySelection();
            }
            else if (e.KeyCode == Keys.Escape)
            {
                this.Close();
            }
            else if (e.KeyCode == Keys.Back)
            {
                // Backspace returns focus to the search box so the user can keep editing the
                // filter.
                _txtSearch.Focus();
            }
            else if (e.KeyCode == Keys.Up && _lstResults.SelectedIndex == 0)
            {
                // Up on the first row leaves the list for the search box instead of staying put.
                _txtSearch.Focus();
            }
        }

        private void OnResultSelected()
        {
        }

        /// <summary>
        /// Rebuilds the list for a filter; called once at construction and afterwards from the
        /// timer tick.
        /// </summary>
        private void LoadResults(string searchText)
        {
            try
            {
                // Cleared first so an early return still leaves an empty list.
                _lstResults.Items.Clear();

                // With no source items the label says there is no data and the selection is left
                // unset.
                if (_allItems.Count == 0)
                {
                    _lblCount.Text = "无数据";
                    return;
                }

                // 过滤搜索文本
                string filter = searchText?.Trim() ?? "";
                // The placeholder is treated as no filter, matching OnSearchTextChanged.
                if (filter == "搜索...")
                    filter = "";
                // Stored before filtering so the redraw triggered by adding items highlights
                // against the new filter.
                _currentFilter = filter;

                // 多维度搜索过滤
                IEnumerable<string> filteredItems;
                // An item is kept if any one of the four matchers accepts it, checked left to
                // right with short-circuiting.
                if (!string.IsNullOrEmpty(filter))
                {
                    // OrderBy is a stable sort, so items with equal scores keep their original
                    // list order; lower scores come first.
                    filteredItems = _allItems.Where(item => ContainsKeyword(item, filter) || 
                                                          ContainsLetterSequence(item, filter) || 
                                                          ContainsFuzzyMatch(item, filter) ||
                                                          MatchPinyinInitials(item, filter));
                    // 按匹配精度排序
                    filteredItems = filteredItems.OrderBy(item => CalculateMatchScore(item, filter));
                }
                else
                {
                    // Without a filter items appear unsorted, in the order supplied.
                    filteredItems = _allItems;
                }

                // Materialising once runs the matchers and the sort a single time before both the
                // loop and the count use the result.
                var itemList = filteredItems.ToList();

                // 加载结果
                foreach (var item in itemList)
                {
                    _lstResults.Items.Add(item);
                }

                _lblCount.Text = string.Format("共 {0} 项", itemList.Count);

                // Preselecting the top row lets Enter in the search box apply the best match
                // immediately.
                if (itemList.Count > 0)
                {
                    _lstResults.SelectedIndex = 0;
                }
            }
            catch
            {
                // 忽略加载错误
            }
        }

        /// <summary>
        /// 检查是否包含关键词（优先匹配）
        /// </summary>
        private bool ContainsKeyword(string item, string filter)
        {
            // Ordinal, case-insensitive substring test; e.g. "port" matches "Report".
            return item.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// 检查是否包含字母序列
        /// </summary>
        private bool ContainsLetterSequence(string item, string filter)
        {
            // 提取单词的所有字母并连接
            string itemLower = item.ToLower();
            // Both sides are lowered so the letter-only comparison ignores case.
            string filterLower = filter.ToLower();
            
            // 提取字母序列（忽略空格、连字符等）
            string itemLetters = ExtractLetters(itemLower);
            // char.IsLetter also accepts CJK characters, so only digits, spaces, punctuation and
            // symbols are dropped; e.g. "A-B c" becomes "abc" and filter "a b" becomes "ab", which
            // matches.
            string filterLetters = ExtractLetters(filterLower);
            
            // A filter made only of non-letters, such as "123", never matches here.
            if (string.IsNullOrEmpty(filterLetters))
                return false;
            
            // 检查字母序列是否包含搜索序列
            return itemLetters.Contains(filterLetters);
        }

        /// <summary>
        /// 提取字符串中的所有字母
        /// </summary>
        private string ExtractLetters(string input)
        {
            // Keeps characters in their original order, removing everything char.IsLetter rejects.
            return new string(input.Where(c => char.IsLetter(c)).ToArray());
        }

        /// <summary>
        /// 模糊匹配（按编辑距离容错）
        /// </summary>
        private bool ContainsFuzzyMatch(string item, string filter)
        {
            // Lowering both strings makes the edit distance ignore case.
            string itemLower = item.ToLower();
            string filterLower = filter.ToLower();
            
            // 如果过滤词更长，无法模糊匹配
            if (filterLower.Length > itemLower.Length)
                return false;
            
            // 计算允许的最大错误数（约为过滤词长度的1/2，至少1个）
            int maxErrors = Math.Max(1, filterLower.Length / 2);
            
            // 使用滑动窗口进行模糊匹配
            for (int i = 0; i <= itemLower.Length - filterLower.Length; i++)
            {
                // Each window has the filter's length; the allowed errors are half that length
                // rounded down but at least 1, so "abcd" allows 2 and the window "abxy" matches. A
                // one-character filter allows 1 error, so any item at least one character long
                // matches.
                string window = itemLower.Substring(i, filterLower.Length);
                // Returns on the first window within tolerance, so later windows are not examined.
                if (LevenshteinDistance(window, filterLower) <= maxErrors)
                    return true;
            }
            
            // Reached only when every window exceeds the allowed distance.
            return false;
        }

        /// <summary>
        /// 计算编辑距离（Levenshtein距离）
        /// </summary>
        private int LevenshteinDistance(string s1, string s2)
        {
            // d[i, j] holds the distance between the first i characters of s1 and the first j of
            // s2.
            int[,] d = new int[s1.Length + 1, s2.Length + 1];
            
            // Turning a prefix into an empty string takes one deletion per character.
            for (int i = 0; i <= s1.Length; i++)
                d[i, 0] = i;
            // Building a prefix from an empty string takes one insertion per character.
            for (int j = 0; j <= s2.Length; j++)
                d[0, j] = j;
            
            for (int i = 1; i <= s1.Length; i++)
            {
                for (int j = 1; j <= s2.Length; j++)
                {
                    // Matching characters cost nothing; a mismatch costs one substitution.
                    int cost = s1[i - 1] == s2[j - 1] ? 0 : 1;
                    // Takes the cheapest of deletion, insertion or substitution/match; e.g. "abc"
                    // to "abd" gives 1.
                    d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
                }
            }
            
            // The bottom-right cell is the distance between the full strings.
            return d[s1.Length, s2.Length];
        }

        /// <summary>
        /// 计算匹配度分数（值越小越优先）
        /// </summary>
        private int CalculateMatchScore(string item, string filter)
        {
            // Penalties are cumulative, so an item can collect several bonuses at once.
            string itemLower = item.ToLower();
            string filterLower = filter.ToLower();
            // Starts at 0; an item kept only by the fuzzy matcher stays at 0 and sorts after every
            // scored item.
            int score = 0;
            
            // 完全匹配开头
            if (itemLower.StartsWith(filterLower))
                score -= 100;
            // 包含关键词
            if (itemLower.Contains(filterLower))
                score -= 50;
            // 字母序列匹配
            string itemLetters = ExtractLetters(itemLower);
            // Example: item "Beijing" with filter "bei" gets -100 for the prefix, -50 for
            // containing it and -25 for the letter sequence, totalling -175.
            string filterLetters = ExtractLetters(filterLower);
            // A filter with no letters earns no sequence bonus.
            if (!string.IsNullOrEmpty(filterLetters) && itemLetters.Contains(filterLetters))
                score -= 25;
            // 拼音首字母匹配
            string pinyinInitials = GetPinyinInitials(item);
            // Unlike MatchPinyinInitials, no all-letters check is made here; the initials are
            // compared with the upper-cased filter as typed.
            string filterUpper = filter.ToUpper();
            // Items without any mapped Chinese characters have empty initials and never receive
            // this bonus.
            if (!string.IsNullOrEmpty(pinyinInitials) && pinyinInitials.Contains(filterUpper))
                score -= 30;
            
            // Lower values are listed first by LoadResults.
            return score;
        }

        /// <summary>
        /// 拼音首字母匹配（如搜索 "BJ" 匹配 "北京"）
        /// 使用静态 PinyinMap，避免每次调用重建 300+ 条目的 Dictionary
        /// </summary>
        private bool MatchPinyinInitials(string item, string filter)
        {
            // Guards direct calls; LoadResults only calls this with a non-empty filter.
            if (string.IsNullOrEmpty(filter))
                return false;
            
            // The map yields uppercase letters, so the filter is upper-cased before comparing.
            string filterUpper = filter.ToUpper();
            
            // 只处理纯字母搜索（排除中文输入和混合输入）
            if (filterUpper.All(c => c >= 'A' && c <= 'Z'))
            {
                // Any space, digit or non-Latin character in the filter skips this matcher
                // entirely.
                string pinyinInitials = GetPinyinInitials(item);
                // A contiguous substring of the initials is required, so a filter can match
                // initials from the middle of an item.
                if (!string.IsNullOrEmpty(pinyinInitials) && pinyinInitials.Contains(filterUpper))
                    return true;
            }
            
            return false;
        }

        /// <summary>
        /// 从文本中提取各汉字的拼音首字母（使用静态 PinyinMap）
        /// </summary>
        private static string GetPinyinInitials(string text)
        {
            // Null or empty input yields an empty string rather than throwing.
            if (string.IsNullOrEmpty(text))
                return "";
            
            // At most one initial per character, so a buffer the length of the text is always
            // large enough.
            var initials = new char[text.Length];
            int count = 0;
            
            foreach (char c in text)
            {
                // Only characters in the CJK Unified Ideographs range that are also keys in the
                // map contribute; e.g. "北京A1" gives "BJ" because the letter and digit are skipped.
                if (c >= 0x4E00 && c <= 0x9FFF && PinyinMap.TryGetValue(c, out char pinyin))
                    initials[count++] = pinyin;
            }
            // Only the filled portion of the buffer becomes the result.
            return new string(initials, 0, count);
        }

        /// <summary>
        /// 初始化拼音映射表（仅创建一次，后续复用）
        /// </summary>
        private static Dictionary<char, char> InitPinyinMap()
        {
            // Built once through the static field initializer and then only read.
            var map = new Dictionary<char, char>();
            
            // A 开头的拼音 - 阿啊哎哀唉埃挨癌矮艾爱碍安氨庵俺暗岸按案昂凹敖熬傲奥澳
            string aList = "阿啊哎哀唉埃挨癌矮艾爱碍安氨庵俺暗岸按案昂凹敖熬傲奥澳";
            // Each list assigns its letter through the indexer, so a character listed twice is
            // simply reassigned, and one appearing in two lists keeps the letter of the later
            // list.
            for (int i = 0; i < aList.Length; i++)
                map[aList[i]] = 'A';
            
            // B 开头的拼音 - 八巴芭吧疤拔把坝爸百柏摆败拜班般颁斑搬板版办半伴扮瓣帮绑榜膀傍棒包胞宝饱保堡报抱豹暴爆杯北贝备背倍被辈奔本苯笨崩泵蹦逼鼻比彼笔鄙币必毕闭辟碧蔽壁避臂边编鞭扁便变遍辨辩标表别宾滨冰兵丙柄饼并病波玻剥播脖伯驳泊博薄卜补捕不布步部
            string bList = "八巴芭吧疤拔把坝爸百柏摆败拜班般颁斑搬板版办半伴扮瓣帮绑榜膀傍棒包胞宝饱保堡报抱豹暴爆杯北贝备背倍被辈奔本苯笨崩泵蹦逼鼻比彼笔鄙币必毕闭辟碧蔽壁避臂边编鞭扁便变遍辨辩标表别宾滨冰兵丙柄饼并病波玻剥播脖伯驳泊博薄卜补捕不布步部";
            for (int i = 0; i < bList.Length; i++)
                map[bList[i]] = 'B';
            
            // C 开头的拼音 - 擦才材财裁采彩踩菜参餐残蚕惨灿仓苍舱藏操曹槽草册侧测策层叉插茶查察差拆柴缠产阐颤昌长肠尝偿常厂场畅倡唱抄超朝潮吵车扯彻撤尘臣沉陈闯衬称趁成呈承诚城乘惩程吃池驰迟持尺齿斥赤翅充冲虫崇抽仇绸愁筹丑出初除础储楚处触川穿传船喘串窗床创吹垂春纯唇词慈辞磁此次刺从丛粗促催脆翠村存寸措错
            string cList = "擦才材财裁采彩踩菜参餐残蚕惨灿仓苍舱藏操曹槽草册侧测策层叉插茶查察差拆柴缠产阐颤昌长肠尝偿常厂场畅倡唱抄超朝潮吵车扯彻撤尘臣沉陈闯衬称趁成呈承诚城乘惩程吃池驰迟持尺齿斥赤翅充冲虫崇抽仇绸愁筹丑出初除础储楚处触川穿传船喘串窗床创吹垂春纯唇词慈辞磁此次刺从丛粗促催脆翠村存寸措错";
            for (int i = 0; i < cList.Length; i++)
                map[cList[i]] = 'C';
            
            // D 开头的拼音 - 达答打大呆代带待袋逮戴丹单担胆但弹淡蛋当挡党荡刀导岛倒到道稻得德的灯登等低敌底地弟帝递第颠典点电店垫淀殿雕吊调掉爹跌叠丁叮顶订定丢东冬董懂动冻洞都斗抖豆督毒读独堵赌杜度渡端短段断锻队对吨盾顿多夺躲
            string dList = "达答打大呆代带待袋逮戴丹单担胆但弹淡蛋当挡党荡刀导岛倒到道稻得德的灯登等低敌底地弟帝递第颠典点电店垫淀殿雕吊调掉爹跌叠丁叮顶订定丢东冬董懂动冻洞都斗抖豆督毒读独堵赌杜度渡端短段断锻队对吨盾顿多夺躲";
            for (int i = 0; i < dList.Length; i++)
                map[dList[i]] = 'D';
            
            // E 开头的拼音 - 俄鹅额恶饿恩儿而尔耳二
            string eList = "俄鹅额恶饿恩儿而尔耳二";
            for (int i = 0; i < eList.Length; i++)
                map[eList[i]] = 'E';
            
            // F 开头的拼音 - 发罚法番翻凡烦繁反返犯泛饭范方坊芳防妨房仿访纺放飞非肥匪废沸肺费分纷坟粉份奋愤丰风枫封疯峰锋蜂冯逢缝凤佛否夫肤扶服浮符福抚府辅腐父付妇负附复赴副傅富覆
            string fList = "发罚法番翻凡烦繁反返犯泛饭范方坊芳防妨房仿访纺放飞非肥匪废沸肺费分纷坟粉份奋愤丰风枫封疯峰锋蜂冯逢缝凤佛否夫肤扶服浮符福抚府辅腐父付妇负附复赴副傅富覆";
            for (int i = 0; i < fList.Length; i++)
                map[fList[i]] = 'F';
            
            // G 开头的拼音 - 该改钙盖概干甘杆肝赶敢感刚岗纲钢港高搞稿告戈哥割歌阁革格葛隔个各给根跟更工公功攻供宫巩拱共勾沟狗构购估孤古谷股骨鼓固故顾瓜刮挂拐怪关观官冠馆管贯惯灌罐光广归龟规硅轨鬼柜贵桂滚棍锅国果裹过
            string gList = "该改钙盖概干甘杆肝赶敢感刚岗纲钢港高搞稿告戈哥割歌阁革格葛隔个各给根跟更工公功攻供宫巩拱共勾沟狗构购估孤古谷股骨鼓固故顾瓜刮挂拐怪关观官冠馆管贯惯灌罐光广归龟规硅轨鬼柜贵桂滚棍锅国果裹过";
            for (int i = 0; i < gList.Length; i++)
                map[gList[i]] = 'G';
            
            // H 开头的拼音 - 哈还孩海害含函寒喊汉汗旱航毫豪好号耗呵喝合何和河核荷盒贺黑痕很狠恨哼恒横衡轰红宏虹洪鸿喉猴后厚候乎呼忽胡壶湖糊虎互户护花华滑化划画话怀坏欢还环缓换唤患荒慌皇黄煌晃灰挥恢辉回汇会惠毁婚混活火伙或获祸惑
            string hList = "哈还孩海害含函寒喊汉汗旱航毫豪好号耗呵喝合何和河核荷盒贺黑痕很狠恨哼恒横衡轰红宏虹洪鸿喉猴后厚候乎呼忽胡壶湖糊虎互户护花华滑化划画话怀坏欢还环缓换唤患荒慌皇黄煌晃灰挥恢辉回汇会惠毁婚混活火伙或获祸惑";
            for (int i = 0; i < hList.Length; i++)
                map[hList[i]] = 'H';
            
            // J 开头的拼音 - 几击机肌鸡迹积基绩激及吉级即极急集辑籍几己挤脊计记纪技际剂既继寄加夹佳家嘉甲假价架驾尖坚间肩艰兼监减剪检简见件建剑健舰渐践鉴键箭江姜将浆僵讲奖降交郊娇骄胶焦角绞脚搅叫教较阶皆接揭街节劫杰洁结捷截竭姐解介戒届界借巾今金津筋仅紧锦尽劲近进晋禁京经惊晶精井景警净径竞竟敬境静镜纠究九久酒旧救就舅居局举巨句拒具俱剧据距惧聚捐卷决绝觉掘军均俊
            string jList = "几击机肌鸡迹积基绩激及吉级即极急集辑籍几己挤脊计记纪技际剂既继寄加夹佳家嘉甲假价架驾尖坚间肩艰兼监减剪检简见件建剑健舰渐践鉴键箭江姜将浆僵讲奖降交郊娇骄胶焦角绞脚搅叫教较阶皆接揭街节劫杰洁结捷截竭姐解介戒届界借巾今金津筋仅紧锦尽劲近进晋禁京经惊晶精井景警净径竞竟敬境静镜纠究九久酒旧救就舅居局举巨句拒具俱剧据距惧聚捐卷决绝觉掘军均俊";
            for (int i = 0; i < jList.Length; i++)
                map[jList[i]] = 'J';
            
            // K 开头的拼音 - 咖卡开凯刊堪砍看康抗考烤靠科壳咳可渴克刻客课肯坑空孔恐控口扣枯哭苦库裤酷夸跨块快宽款匡狂况矿框亏葵愧溃昆困扩括阔
            string kList = "咖卡开凯刊堪砍看康抗考烤靠科壳咳可渴克刻客课肯坑空孔恐控口扣枯哭苦库裤酷夸跨块快宽款匡狂况矿框亏葵愧溃昆困扩括阔";
            for (int i = 0; i < kList.Length; i++)
                map[kList[i]] = 'K';
            
            // L 开头的拼音 - 拉啦来莱赖兰栏蓝篮览懒烂郎狼廊朗浪劳牢老乐勒雷泪类累冷厘离梨犁礼李里理力历厉立丽励利例隶粒连帘怜莲联廉练炼恋链良凉梁量粮两亮谅疗辽料列劣烈猎裂邻林临淋灵玲凌铃陵零领令另刘留流硫柳六龙笼楼漏露卢芦炉陆录鹿路驴旅铝履律虑率绿卵掠略伦轮论罗萝逻螺裸落络
            string lList = "拉啦来莱赖兰栏蓝篮览懒烂郎狼廊朗浪劳牢老乐勒雷泪类累冷厘离梨犁礼李里理力历厉立丽励利例隶粒连帘怜莲联廉练炼恋链良凉梁量粮两亮谅疗辽料列劣烈猎裂邻林临淋灵玲凌铃陵零领令另刘留流硫柳六龙笼楼漏露卢芦炉陆录鹿路驴旅铝履律虑率绿卵掠略伦轮论罗萝逻螺裸落络";
            for (int i = 0; i < lList.Length; i++)
                map[lList[i]] = 'L';
            
            // M 开头的拼音 - 马吗码蚂骂埋买迈麦卖满慢忙芒盲猫毛矛茅茂冒贸帽貌么没枚玫梅媒煤每美妹门闷们萌盟猛梦迷米秘密蜜眠绵棉免面苗描秒妙灭民敏名明鸣命摸模膜摩磨魔抹末漠墨默谋某母亩牡木目牧墓幕慕暮
            string mList = "马吗码蚂骂埋买迈麦卖满慢忙芒盲猫毛矛茅茂冒贸帽貌么没枚玫梅媒煤每美妹门闷们萌盟猛梦迷米秘密蜜眠绵棉免面苗描秒妙灭民敏名明鸣命摸模膜摩磨魔抹末漠墨默谋某母亩牡木目牧墓幕慕暮";
            for (int i = 0; i < mList.Length; i++)
                map[mList[i]] = 'M';
            
            // N 开头的拼音 - 拿哪那纳乃奶耐南难囊挠恼脑闹呢内嫩能泥你逆年念娘酿鸟尿捏您宁凝牛扭纽农浓弄奴努怒女暖挪
            string nList = "拿哪那纳乃奶耐南难囊挠恼脑闹呢内嫩能泥你逆年念娘酿鸟尿捏您宁凝牛扭纽农浓弄奴努怒女暖挪";
            for (int i = 0; i < nList.Length; i++)
                map[nList[i]] = 'N';
            
            // O 开头的拼音 - 欧偶
            string oList = "欧偶";
            for (int i = 0; i < oList.Length; i++)
                map[oList[i]] = 'O';
            
            // P 开头的拼音 - 爬帕拍排牌派攀盘判叛盼旁胖抛炮跑泡陪培赔佩配喷盆朋蓬膨批皮疲脾匹片偏篇骗漂飘票拼贫品平评凭屏瓶萍坡泼颇婆迫破剖扑铺朴普谱
            string pList = "爬帕拍排牌派攀盘判叛盼旁胖抛炮跑泡陪培赔佩配喷盆朋蓬膨批皮疲脾匹片偏篇骗漂飘票拼贫品平评凭屏瓶萍坡泼颇婆迫破剖扑铺朴普谱";
            for (int i = 0; i < pList.Length; i++)
                map[pList[i]] = 'P';
            
            // Q 开头的拼音 - 七妻栖期欺齐其奇骑棋旗企启起气弃汽器恰千迁牵铅签前钱潜浅遣欠枪强墙抢悄悄桥巧切且亲侵秦勤青轻倾清情请庆穷秋求球区曲驱屈趋取去趣圈全权泉拳劝缺却雀确群
            string qList = "七妻栖期欺齐其奇骑棋旗企启起气弃汽器恰千迁牵铅签前钱潜浅遣欠枪强墙抢悄悄桥巧切且亲侵秦勤青轻倾清情请庆穷秋求球区曲驱屈趋取去趣圈全权泉拳劝缺却雀确群";
            for (int i = 0; i < qList.Length; i++)
                map[qList[i]] = 'Q';
            
            // R 开头的拼音 - 然燃染让饶扰绕热人仁忍认任扔仍日荣容溶熔融柔肉如儒乳入软锐瑞润若弱
            string rList = "然燃染让饶扰绕热人仁忍认任扔仍日荣容溶熔融柔肉如儒乳入软锐瑞润若弱";
            for (int i = 0; i < rList.Length; i++)
                map[rList[i]] = 'R';
            
            // S 开头的拼音 - 洒塞赛三伞散桑嗓扫色森杀沙纱傻晒山杉闪陕善伤商赏上尚烧稍少绍舌蛇舍设社射涉申伸身深神审肾甚渗慎升生声牲省圣胜盛剩尸失师诗施湿十石时识实拾食史使始驶士氏世市示式事侍势视试饰室是适逝收手守首寿受兽售书叔殊疏舒输熟暑属署鼠数术束述树竖恕刷耍衰摔双爽谁水税睡顺瞬说丝司私思斯撕死四寺似饲松送搜苏俗诉肃素速宿塑酸虽随岁碎穗孙损缩所索锁
            string sList = "洒塞赛三伞散桑嗓扫色森杀沙纱傻晒山杉闪陕善伤商赏上尚烧稍少绍舌蛇舍设社射涉申伸身深神审肾甚渗慎升生声牲省圣胜盛剩尸失师诗施湿十石时识实拾食史使始驶士氏世市示式事侍势视试饰室是适逝收手守首寿受兽售书叔殊疏舒输熟暑属署鼠数术束述树竖恕刷耍衰摔双爽谁水税睡顺瞬说丝司私思斯撕死四寺似饲松送搜苏俗诉肃素速宿塑酸虽随岁碎穗孙损缩所索锁";
            for (int i = 0; i < sList.Length; i++)
                map[sList[i]] = 'S';

            // T 开头的拼音 - 他它她塔踏台抬太态泰贪摊滩坛谈坦叹炭探堂塘糖躺趟掏逃桃陶讨套特疼腾藤梯提题蹄体替天田甜填挑条跳贴铁厅听庭停挺通同统桶筒痛偷头投透突图徒涂途土团推腿退吞托拖脱妥拓
            string tList = "他它她塔踏台抬太态泰贪摊滩坛谈坦叹炭探堂塘糖躺趟掏逃桃陶讨套特疼腾藤梯提题蹄体替天田甜填挑条跳贴铁厅听庭停挺通同统桶筒痛偷头投透突图徒涂途土团推腿退吞托拖脱妥拓";
            for (int i = 0; i < tList.Length; i++)
                map[tList[i]] = 'T';
            
            // W 开头的拼音 - 挖蛙娃瓦歪外弯丸完玩顽晚碗万汪亡王网往忘旺望危威微为围违唯维伟伪尾纬委卫未位味畏胃喂温文纹闻稳问翁窝我握乌污屋无吴五午伍武舞勿务物误雾
            string wList = "挖蛙娃瓦歪外弯丸完玩顽晚碗万汪亡王网往忘旺望危威微为围违唯维伟伪尾纬委卫未位味畏胃喂温文纹闻稳问翁窝我握乌污屋无吴五午伍武舞勿务物误雾";
            for (int i = 0; i < wList.Length; i++)
                map[wList[i]] = 'W';
            
            // X 开头的拼音 - 夕西吸希析息牺悉惜稀溪锡熙习席洗喜戏系细隙虾瞎峡狭下吓夏仙先纤掀鲜闲弦咸显险县现线限宪陷献乡相香箱详享响想向巷项象像橡削消萧销小晓孝效校协邪斜携鞋写泄谢心辛新薪信兴星行形型醒姓幸性凶兄胸雄熊休修羞秀袖须需徐许序叙畜绪续宣玄悬选穴学雪血寻巡询循训迅
            string xList = "夕西吸希析息牺悉惜稀溪锡熙习席洗喜戏系细隙虾瞎峡狭下吓夏仙先纤掀鲜闲弦咸显险县现线限宪陷献乡相香箱详享响想向巷项象像橡削消萧销小晓孝效校协邪斜携鞋写泄谢心辛新薪信兴星行形型醒姓幸性凶兄胸雄熊休修羞秀袖须需徐许序叙畜绪续宣玄悬选穴学雪血寻巡询循训迅";
            for (int i = 0; i < xList.Length; i++)
                map[xList[i]] = 'X';
            
            // Y 开头的拼音 - 压呀鸦牙芽崖哑雅亚咽烟淹延严言岩沿炎研盐颜衍掩眼演厌宴验扬羊阳杨洋仰养氧样腰邀摇遥咬药要爷也冶野业叶页夜液一衣医依仪宜姨移遗疑乙已以义亿忆艺议亦异役译易益谊意翼因阴音姻银引饮隐印应英婴迎营盈影映硬拥永泳勇涌用优幽悠由邮犹油游友有又右幼诱于余鱼娱渔愉愚与宇羽雨语玉育狱浴预域欲遇御裕愈誉员园原圆援缘源远院愿约月阅越云允孕运晕韵蕴
            string yList = "压呀鸦牙芽崖哑雅亚咽烟淹延严言岩沿炎研盐颜衍掩眼演厌宴验扬羊阳杨洋仰养氧样腰邀摇遥咬药要爷也冶野业叶页夜液一衣医依仪宜姨移遗疑乙已以义亿忆艺议亦异役译易益谊意翼因阴音姻银引饮隐印应英婴迎营盈影映硬拥永泳勇涌用优幽悠由邮犹油游友有又右幼诱于余鱼娱渔愉愚与宇羽雨语玉育狱浴预域欲遇御裕愈誉员园原圆援缘源远院愿约月阅越云允孕运晕韵蕴";
            for (int i = 0; i < yList.Length; i++)
                map[yList[i]] = 'Y';
            
            // Z 开头的拼音 - 杂灾栽载再在咱暂赞脏遭早枣造噪燥责择泽怎增赠扎轧闸炸摘宅窄债沾展占战站张章涨掌丈仗障招找召赵照罩折者这浙贞针侦珍真诊阵振镇争征挣整正证郑政之支汁芝枝知织脂执直值职植殖止只旨纸指至志制治质致智置中忠终钟种肿众重州舟周洲轴宙皱骤朱珠株诸猪竹逐主煮嘱住助注驻柱祝著筑抓专砖转赚庄装壮状追准捉桌资滋子仔紫字自宗综总纵走租足族阻组祖钻嘴最罪醉尊遵昨左作坐座做
            string zList = "杂灾栽载再在咱暂赞脏遭早枣造噪燥责择泽怎增赠扎轧闸炸摘宅窄债沾展占战站张章涨掌丈仗障招找召赵照罩折者这浙贞针侦珍真诊阵振镇争征挣整正证郑政之支汁芝枝知织脂执直值职植殖止只旨纸指至志制治质致智置中忠终钟种肿众重州舟周洲轴宙皱骤朱珠株诸猪竹逐主煮嘱住助注驻柱祝著筑抓专砖转赚庄装壮状追准捉桌资滋子仔紫字自宗综总纵走租足族阻组祖钻嘴最罪醉尊遵昨左作坐座做";
            for (int i = 0; i < zList.Length; i++)
                map[zList[i]] = 'Z';
            
            // Characters missing from every list get no entry and are skipped by
            // GetPinyinInitials.
            return map;
        }

        /// <summary>
        /// Writes the selected string into the target cell and closes the popup; on an exception
        /// the error is shown and the form stays open.
        /// </summary>
        private void ApplySelection()
        {
            try
            {
                // SelectedItem is null when nothing is chosen, which skips the write but still
                // closes.
                string selected = _lstResults.SelectedItem as string;
                // The null cell check guards the write only; the form still closes.
                if (selected != null && _targetCell != null)
                {
                    // 禁用屏幕更新以加速写入
                    bool prevScreenUpdate = _excelApp.ScreenUpdating;
                    // The previous ScreenUpdating value is kept so it is restored rather than
                    // forced on.
                    _excelApp.ScreenUpdating = false;
                    try
                    {
                        // The string is assigned as the cell's value through the Excel interop
                        // Range object.
                        _targetCell.Value = selected;
                    }
                    finally
                    {
                        // Restored in finally so a failed write cannot leave Excel with updating
                        // turned off.
                        _excelApp.ScreenUpdating = prevScreenUpdate;
                    }
                }
                // Reached only if nothing above threw.
                this.Close();
            }
            catch (Exception ex)
            {
                // Shown instead of closing, so the user can retry or press Escape.
                MessageBox.Show($"应用失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Paints each row itself because the list uses OwnerDrawFixed.
        /// </summary>
        private void OnDrawItem(object sender, DrawItemEventArgs e)
        {
            // DrawItem can be raised with an index outside the items, e.g. -1 for an empty list,
            // so those calls draw nothing.
            if (e.Index < 0 || e.Index >= _lstResults.Items.Count)
                return;

            // Items are strings, so ToString returns the text unchanged.
            string itemText = _lstResults.Items[e.Index].ToString();

            // 绘制选中背景
            bool isSelected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            // The selected row gets a blue background with white text; others are white with black
            // text.
            using (Brush bgBrush = new SolidBrush(isSelected ? Color.FromArgb(0, 120, 215) : Color.White))
            {
                using (Brush textBrush = new SolidBrush(isSelected ? Color.White : Color.Black))
                {
                    // Filling the bounds first erases whatever the row showed before.
                    e.Graphics.FillRectangle(bgBrush, e.Bounds);
                    
                    // 如果没有过滤条件，直接显示
                    if (string.IsNullOrEmpty(_currentFilter))
                    {
                        // The 3 and 2 pixel offsets match those used by DrawHighlightedText so
                        // rows line up with or without a filter.
                        e.Graphics.DrawString(itemText, _lstResults.Font, textBrush, e.Bounds.X + 3, e.Bounds.Y + 2);
                    }
                    else
                    {
                        // 绘制高亮匹配文本
                        DrawHighlightedText(e.Graphics, itemText, _currentFilter, _lstResults.Font, 
                            isSelected ? Color.White : Color.Black, 
                            isSelected ? Color.Yellow : Color.FromArgb(255, 230, 100), e.Bounds);
                    }
                }
            }
            // Draws the focus cue after the content so it is not painted over.
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// 绘制高亮匹配文本
        /// </summary>
        private void DrawHighlightedText(Graphics g, string text, string filter, Font font, Color textColor, Color highlightBg, Rectangle bounds)
        {
            // Draws the text piece by piece from left to right, advancing x by each measured
            // width.
            int x = bounds.X + 3;
            int y = bounds.Y + 2;
            int currentIndex = 0;

            // Each pass draws at most one plain run and one highlighted match, then resumes after
            // the match.
            while (currentIndex < text.Length)
            {
                // 查找当前位置之后的下一个匹配
                int matchLen = 0;
                int matchIndex = -1;
                
                // Scans forward for the next case-insensitive occurrence of the whole filter.
                for (int i = currentIndex; i < text.Length; i++)
                {
                    int remaining = text.Length - i;
                    // Near the end the substring is shorter than the filter and never equals it,
                    // so only full-length occurrences are highlighted.
                    int searchLen = Math.Min(filter.Length, remaining);
                    if (searchLen <= 0) break;
                    
                    string substr = text.Substring(i, searchLen);
                    // Only literal substring occurrences are highlighted; items found through
                    // letter-sequence, fuzzy or initials matching render as plain text.
                    if (string.Equals(substr, filter, StringComparison.OrdinalIgnoreCase))
                    {
                        matchIndex = i;
                        matchLen = searchLen;
                        break;
                    }
                }

                // Example: "abcABC" with filter "bc" draws "a", highlights "bc", draws "A",
                // highlights "BC", and the loop ends at the text's length.
                if (matchLen > 0 && matchIndex >= 0)
                {
                    // 绘制匹配前的文本
                    if (matchIndex > currentIndex)
                    {
                        // The run between the previous position and the match is drawn in the
                        // normal text colour.
                        string beforeMatch = text.Substring(currentIndex, matchIndex - currentIndex);
                        using (Brush b = new SolidBrush(textColor))
                        {
                            g.DrawString(beforeMatch, font, b, x, y);
                        }
                        // Measured widths are truncated to int before being added to x.
                        x += (int)g.MeasureString(beforeMatch, font).Width;
                    }

                    // 绘制高亮的匹配部分
                    string matchText = text.Substring(matchIndex, matchLen);
                    using (Brush bgBrush = new SolidBrush(highlightBg))
                    {
                        using (Brush fgBrush = new SolidBrush(Color.Red))
                        {
                            // The measured size of the match sizes its highlight rectangle, one
                            // pixel taller than the text.
                            SizeF size = g.MeasureString(matchText, font);
                            g.FillRectangle(bgBrush, x, y, size.Width, size.Height + 1);
                            g.DrawString(matchText, font, fgBrush, x, y);
                            x += (int)size.Width;
                        }
                    }

                    // Continues scanning after the match, so occurrences never overlap.
                    currentIndex = matchIndex + matchLen;
                }
                else
                {
                    // 绘制剩余文本
                    string rest = text.Substring(currentIndex);
                    using (Brush b = new SolidBrush(textColor))
                    {
                        g.DrawString(rest, font, b, x, y);
                    }
                    // With no further match the rest is drawn once and the loop ends.
                    break;
                }
            }
        }
    }
}
