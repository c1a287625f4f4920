/*
 * Runs find, replace, suffix, comment and extract operations on cell values in the open Excel
 * workbook through COM interop, from a two-tab WinForms dialog. On the first tab the user builds a
 * list of search terms by typing and pressing Enter or by importing the current selection. Five
 * buttons then scan the active sheet's used range against that list, all with the same
 * case-insensitive test, which is either exact or substring. The second tab parses lines of the
 * form search==replacement into a dictionary and applies them to the active sheet or to every
 * sheet. The Excel handlers read the application passed to the constructor at click time and
 * report their results, or any caught exception, in message boxes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// Only the search list, the text boxes and the two check boxes carry state between clicks;
    /// each handler rereads the sheet and its UsedRange when it runs.
    /// </summary>
    public class FindReplaceDialog : Form
    {
        /// <summary>
        /// Each handler reads ActiveSheet, Selection or ActiveWorkbook from this object when it is
        /// clicked, so results follow whichever sheet is active at that moment, not the one active
        /// when the dialog opened.
        /// </summary>
        private readonly Excel.Application _excelApp;
        private TabControl _tabControl;
        private TabPage _tabBasic;
        private TabPage _tabMultiReplace;
        private TextBox _txtSearchInput;
        /// <summary>
        /// Holds only trimmed strings, so every Cast&lt;string&gt;() below succeeds. Its Contains
        /// check uses default string equality, which is case-sensitive, so "Abc" and "abc" can both
        /// be listed even though matching treats them alike.
        /// </summary>
        private ListBox _lstSearchItems;
        /// <summary>
        /// Its trimmed text is written over every cell that matches when Replace All is clicked.
        /// </summary>
        private TextBox _txtReplaceWith;
        /// <summary>
        /// Shared by the Find All, Replace All, Add Suffix, Add Comment and Find Copy handlers:
        /// checked means the trimmed cell must equal a term; unchecked means the term may appear
        /// anywhere in the cell.
        /// </summary>
        private CheckBox _chkExactMatch;
        /// <summary>
        /// Its trimmed text is appended to the trimmed value of each matched cell.
        /// </summary>
        private TextBox _txtSuffix;
        /// <summary>
        /// Its trimmed text becomes the comment added to each matched cell.
        /// </summary>
        private TextBox _txtComment;
        /// <summary>
        /// Not cached: ParseMultiReplacePairs reparses this text on every click of either
        /// multi-replace button.
        /// </summary>
        private TextBox _txtMultiReplace;
        /// <summary>
        /// Read only by PerformMultiReplace; it is independent of the first tab's exact-match box.
        /// </summary>
        private CheckBox _chkMultiExactMatch;

        /// <summary>
        /// Every Excel handler dereferences the app without a null check, so a non-null application
        /// is a precondition.
        /// </summary>
        public FindReplaceDialog(Excel.Application excelApp)
        {
            _excelApp = excelApp;
            InitializeComponent();
        }

        /// <summary>
        /// Builds every control in code rather than in a designer. TopMost keeps the dialog visible
        /// above Excel while the user selects cells to import. The three button rows sit at y =
        /// 281, 329 and 377, each 48 pixels below the last. ScreenHelper.Adapt is called after
        /// every control has been added, so it receives the complete control tree.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "多项内容查找替换";
            this.ClientSize = new Size(750, 620);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.TopMost = true;

            _tabControl = new TabControl
            {
                Location = new Point(10, 10),
                Size = new Size(730, 550),
                Font = new Font("Microsoft YaHei UI", 9F),
                DrawMode = TabDrawMode.OwnerDrawFixed
            };
            _tabControl.DrawItem += TabControl_DrawItem;

            // Tab 1: 基础功能
            _tabBasic = new TabPage("基础功能");
            _tabBasic.Size = new Size(722, 520);

            _tabBasic.Controls.Add(new Label { Text = "添加搜索内容", Location = new Point(25, 20), Size = new Size(220, 32), Font = new Font("Microsoft YaHei UI", 10F) });
            _txtSearchInput = new TextBox { Location = new Point(25, 76), Size = new Size(320, 32), Font = new Font("Microsoft YaHei UI", 10F) };
            _txtSearchInput.KeyDown += TxtSearchInput_KeyDown;
            _tabBasic.Controls.Add(_txtSearchInput);

            _lstSearchItems = new ListBox { Location = new Point(25, 124), Size = new Size(320, 254), Font = new Font("Microsoft YaHei UI", 10F) };
            _lstSearchItems.DoubleClick += LstSearchItems_DoubleClick;
            _tabBasic.Controls.Add(_lstSearchItems);

            _tabBasic.Controls.Add(new Label { Text = "录入搜索内容后按下Enter键可添加搜索目标，允许反复添加。\r\n双击列表框可从选中单元格区域导入非空值。", Location = new Point(25, 390), Size = new Size(320, 60), Font = new Font("Microsoft YaHei UI", 9F) });

            _tabBasic.Controls.Add(new Label { Text = "请指定替换的内容", Location = new Point(370, 20), Size = new Size(240, 32), Font = new Font("Microsoft YaHei UI", 10F) });
            _txtReplaceWith = new TextBox { Location = new Point(370, 76), Size = new Size(330, 32), Font = new Font("Microsoft YaHei UI", 10F) };
            _tabBasic.Controls.Add(_txtReplaceWith);

            _chkExactMatch = new CheckBox { Text = "精确匹配", Location = new Point(370, 128), Size = new Size(160, 32), Checked = true, Font = new Font("Microsoft YaHei UI", 10F) };
            _tabBasic.Controls.Add(_chkExactMatch);

            _tabBasic.Controls.Add(new Label { Text = "后缀内容", Location = new Point(370, 178), Size = new Size(80, 32), Font = new Font("Microsoft YaHei UI", 10F) });
            _txtSuffix = new TextBox { Location = new Point(450, 178), Size = new Size(250, 32), Font = new Font("Microsoft YaHei UI", 10F) };
            _tabBasic.Controls.Add(_txtSuffix);

            _tabBasic.Controls.Add(new Label { Text = "批注内容", Location = new Point(370, 228), Size = new Size(80, 32), Font = new Font("Microsoft YaHei UI", 10F) });
            _txtComment = new TextBox { Location = new Point(450, 228), Size = new Size(250, 32), Font = new Font("Microsoft YaHei UI", 10F) };
            _tabBasic.Controls.Add(_txtComment);

            int btnY = 281;
            Button btnFindAll = new Button { Text = "全部查找", Location = new Point(370, btnY), Size = new Size(150, 40), Font = new Font("Microsoft YaHei UI", 10F) };
            btnFindAll.Click += BtnFindAll_Click;
            _tabBasic.Controls.Add(btnFindAll);

            Button btnReplaceAll = new Button { Text = "全部替换", Location = new Point(530, btnY), Size = new Size(150, 40), Font = new Font("Microsoft YaHei UI", 10F) };
            btnReplaceAll.Click += BtnReplaceAll_Click;
            _tabBasic.Controls.Add(btnReplaceAll);

            btnY += 48;
            Button btnAddSuffix = new Button { Text = "追加后缀", Location = new Point(370, btnY), Size = new Size(150, 40), Font = new Font("Microsoft YaHei UI", 10F) };
            btnAddSuffix.Click += BtnAddSuffix_Click;
            _tabBasic.Controls.Add(btnAddSuffix);

            Button btnAddComment = new Button { Text = "导入批注", Location = new Point(530, btnY), Size = new Size(150, 40), Font = new Font("Microsoft YaHei UI", 10F) };
            btnAddComment.Click += BtnAddComment_Click;
            _tabBasic.Controls.Add(btnAddComment);

            btnY += 48;
            Button btnFindCopy = new Button { Text = "查找复制", Location = new Point(370, btnY), Size = new Size(150, 40), Font = new Font("Microsoft YaHei UI", 10F) };
            btnFindCopy.Click += BtnFindCopy_Click;
            _tabBasic.Controls.Add(btnFindCopy);

            Button btnClose = new Button { Text = "关闭窗体", Location = new Point(530, btnY), Size = new Size(150, 40), Font = new Font("Microsoft YaHei UI", 10F) };
            btnClose.Click += (s, e) => Close();
            _tabBasic.Controls.Add(btnClose);

            _tabControl.TabPages.Add(_tabBasic);

            // Tab 2: 多对多替换
            _tabMultiReplace = new TabPage("多对多替换");
            _tabMultiReplace.Size = new Size(722, 520);

            _txtMultiReplace = new TextBox
            {
                Location = new Point(25, 25),
                Size = new Size(680, 370),
                Multiline = true,
                Font = new Font("Microsoft YaHei UI", 10F),
                ScrollBars = ScrollBars.Both
            };
            _txtMultiReplace.Text = "示例:\r\n山药蛋==山药\r\n洋芋==也是土豆\r\n红苕==红薯\r\n二斤条==辣椒";
            _txtMultiReplace.DoubleClick += TxtMultiReplace_DoubleClick;
            _tabMultiReplace.Controls.Add(_txtMultiReplace);

            _chkMultiExactMatch = new CheckBox { Text = "精确匹配", Location = new Point(25, 410), Size = new Size(160, 32), Checked = true, Font = new Font("Microsoft YaHei UI", 10F) };
            _tabMultiReplace.Controls.Add(_chkMultiExactMatch);

            Button btnMultiReplaceCurrent = new Button { Text = "替换当前表", Location = new Point(200, 406), Size = new Size(180, 40), Font = new Font("Microsoft YaHei UI", 10F) };
            btnMultiReplaceCurrent.Click += BtnMultiReplaceCurrent_Click;
            _tabMultiReplace.Controls.Add(btnMultiReplaceCurrent);

            Button btnMultiReplaceAll = new Button { Text = "替换所有工作表", Location = new Point(395, 406), Size = new Size(220, 40), Font = new Font("Microsoft YaHei UI", 9.5F) };
            btnMultiReplaceAll.Click += BtnMultiReplaceAll_Click;
            _tabMultiReplace.Controls.Add(btnMultiReplaceAll);

            _tabControl.TabPages.Add(_tabMultiReplace);

            this.Controls.Add(_tabControl);

            // 视频链接
            var linkVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new Point(14, 588),
                Font = new Font("微软雅黑", 9f),
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(0, 90, 170),
                VisitedLinkColor = Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand
            };
            linkVideo.LinkClicked += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://video.example/demo",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://video.example/demo", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            this.Controls.Add(linkVideo);

            ScreenHelper.Adapt(this);
        }

        /// <summary>
        /// Needed because DrawMode is OwnerDrawFixed: the control then paints no header text
        /// itself, so without this handler the tab labels would not appear. The selected tab is
        /// drawn blue with white text and the others grey with black text.
        /// </summary>
        private void TabControl_DrawItem(object sender, DrawItemEventArgs e)
        {
            var tabControl = sender as TabControl;
            // Guards against being attached to something other than a TabControl, since the header
            // rectangle and font come from the sender.
            if (tabControl == null) return;

            var tab = tabControl.TabPages[e.Index];
            // Paints over the header rectangle the control reports for this index.
            var rect = tabControl.GetTabRect(e.Index);
            var isSelected = e.Index == tabControl.SelectedIndex;

            // 背景色
            var bgColor = isSelected ? Color.FromArgb(0, 120, 215) : Color.FromArgb(238, 238, 238);
            // The text colour is chosen with the background so the label stays readable on either
            // fill.
            var textColor = isSelected ? Color.White : Color.Black;

            using (var bgBrush = new SolidBrush(bgColor))
            {
                e.Graphics.FillRectangle(bgBrush, rect);
            }

            // 边框
            if (isSelected)
            {
                using (var borderPen = new Pen(Color.FromArgb(0, 90, 180), 2))
                {
                    // Subtracting 1 from the width and height keeps the right and bottom edges of
                    // the outline inside the header rectangle instead of one pixel outside it.
                    e.Graphics.DrawRectangle(borderPen, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
                }
            }
            else
            {
                using (var borderPen = new Pen(Color.FromArgb(200, 200, 200), 1))
                {
                    // Unselected tabs get a thinner, lighter one-pixel outline.
                    e.Graphics.DrawRectangle(borderPen, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
                }
            }

            // 文字
            var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            using (var textBrush = new SolidBrush(textColor))
            {
                // Centred both ways in the header using the tab control's own font, set to 9pt in
                // InitializeComponent.
                e.Graphics.DrawString(tab.Text, tabControl.Font, textBrush, rect, sf);
            }
        }

        /// <summary>
        /// Adds the typed term on Enter. A duplicate is silently ignored, but the box is still
        /// cleared, so entering the same term twice leaves one list entry.
        /// </summary>
        private void TxtSearchInput_KeyDown(object sender, KeyEventArgs e)
        {
            // Whitespace-only input is neither added nor cleared.
            if (e.KeyCode == Keys.Enter && !string.IsNullOrWhiteSpace(_txtSearchInput.Text))
            {
                var content = _txtSearchInput.Text.Trim();
                if (!_lstSearchItems.Items.Contains(content))
                {
                    _lstSearchItems.Items.Add(content);
                }
                _txtSearchInput.Clear();
            }
        }

        /// <summary>
        /// Imports the distinct non-blank values of the current Excel selection into the search
        /// list. Existing entries are kept and new ones are appended.
        /// </summary>
        private void LstSearchItems_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                // Selection can be a shape or chart rather than a range; the as cast then yields
                // null and the user is asked to select cells.
                var selection = _excelApp.Selection as Excel.Range;
                if (selection == null)
                {
                    MessageBox.Show("请先选择单元格区域", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var uniqueValues = new HashSet<string>();
                foreach (Excel.Range cell in selection)
                {
                    // Empty cells have a null Value and are skipped. Other values go through
                    // ToString and Trim, so a number such as 12.5 becomes the term "12.5".
                    var value = cell.Value?.ToString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(value) && !uniqueValues.Contains(value))
                    {
                        // The HashSet removes duplicates within the selection; the list check
                        // below removes ones already present in the list.
                        uniqueValues.Add(value);
                    }
                }

                foreach (var val in uniqueValues)
                {
                    if (!_lstSearchItems.Items.Contains(val))
                    {
                        _lstSearchItems.Items.Add(val);
                    }
                }

                // The count is of distinct selection values, including any that were already in
                // the list and so were not added again.
                MessageBox.Show($"已导入 {uniqueValues.Count} 个非空值", "导入完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"导入失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Selects every cell on the active sheet that matches any search term, then reports how
        /// many were found.
        /// </summary>
        private void BtnFindAll_Click(object sender, EventArgs e)
        {
            try
            {
                if (_lstSearchItems.Items.Count == 0)
                {
                    MessageBox.Show("请先添加搜索内容", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var ws = _excelApp.ActiveSheet as Excel.Worksheet;
                if (ws == null) return;

                var usedRange = ws.UsedRange;
                if (usedRange == null) return;

                var foundRanges = new List<Excel.Range>();
                // Takes a snapshot of the list so the loop works on a plain array of terms.
                var searchItems = _lstSearchItems.Items.Cast<string>().ToArray();

                foreach (Excel.Range cell in usedRange)
                {
                    // The cell text is trimmed before comparing, so in exact mode " apple " equals
                    // the term "apple".
                    var cellValue = cell.Value?.ToString()?.Trim() ?? "";
                    if (string.IsNullOrEmpty(cellValue)) continue;

                    foreach (var item in searchItems)
                    {
                        // Ordinal, case-insensitive test. For the term "app": "APP" matches in
                        // both modes, while "Apple pie" matches only in substring mode.
                        bool matched = _chkExactMatch.Checked
                            ? string.Equals(cellValue, item, StringComparison.OrdinalIgnoreCase)
                            : cellValue.IndexOf(item, StringComparison.OrdinalIgnoreCase) >= 0;

                        if (matched)
                        {
                            foundRanges.Add(cell);
                            // Stops at the first matching term so each cell is recorded only once.
                            break;
                        }
                    }
                }

                if (foundRanges.Count > 0)
                {
                    // Selects the first hit, then unions each later hit with the current
                    // selection, building a single multi-area selection. All the ranges come from
                    // the same sheet, which Union requires.
                    foundRanges[0].Select();
                    for (int i = 1; i < foundRanges.Count; i++)
                    {
                        var sel = _excelApp.Selection as Excel.Range;
                        if (sel != null)
                        {
                            _excelApp.Union(sel, foundRanges[i]).Select();
                        }
                    }
                    MessageBox.Show($"找到 {foundRanges.Count} 个匹配项", "查找完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show("未找到匹配项", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"查找失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Overwrites every matched cell on the active sheet with the replacement text and counts
        /// the cells written.
        /// </summary>
        private void BtnReplaceAll_Click(object sender, EventArgs e)
        {
            try
            {
                if (_lstSearchItems.Items.Count == 0)
                {
                    MessageBox.Show("请先添加搜索内容", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // An empty or blank replacement is rejected, so this button cannot be used to
                // clear cells.
                if (string.IsNullOrWhiteSpace(_txtReplaceWith.Text))
                {
                    MessageBox.Show("请输入替换内容", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var ws = _excelApp.ActiveSheet as Excel.Worksheet;
                if (ws == null) return;

                var usedRange = ws.UsedRange;
                if (usedRange == null) return;

                int replaced = 0;
                var searchItems = _lstSearchItems.Items.Cast<string>().ToArray();
                // The replacement is trimmed once, outside the cell loop.
                var replaceText = _txtReplaceWith.Text.Trim();

                foreach (Excel.Range cell in usedRange)
                {
                    var cellValue = cell.Value?.ToString()?.Trim() ?? "";
                    if (string.IsNullOrEmpty(cellValue)) continue;

                    foreach (var item in searchItems)
                    {
                        bool matched = _chkExactMatch.Checked
                            ? string.Equals(cellValue, item, StringComparison.OrdinalIgnoreCase)
                            : cellValue.IndexOf(item, StringComparison.OrdinalIgnoreCase) >= 0;

                        if (matched)
                        {
                            // The whole cell is overwritten, even in substring mode: with the term
                            // "app", the cell "Apple pie" becomes just the replacement text.
                            cell.Value = replaceText;
                            replaced++;
                            break;
                        }
                    }
                }

                MessageBox.Show($"已替换 {replaced} 个单元格", "替换完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"替换失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Appends the suffix text to every matched cell on the active sheet.
        /// </summary>
        private void BtnAddSuffix_Click(object sender, EventArgs e)
        {
            try
            {
                if (_lstSearchItems.Items.Count == 0)
                {
                    MessageBox.Show("请先添加搜索内容", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (string.IsNullOrWhiteSpace(_txtSuffix.Text))
                {
                    MessageBox.Show("请输入后缀内容", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var ws = _excelApp.ActiveSheet as Excel.Worksheet;
                if (ws == null) return;

                var usedRange = ws.UsedRange;
                if (usedRange == null) return;

                int modified = 0;
                var searchItems = _lstSearchItems.Items.Cast<string>().ToArray();
                // Trimmed, so leading and trailing spaces typed into the suffix box are not
                // appended.
                var suffix = _txtSuffix.Text.Trim();

                foreach (Excel.Range cell in usedRange)
                {
                    var cellValue = cell.Value?.ToString()?.Trim() ?? "";
                    if (string.IsNullOrEmpty(cellValue)) continue;

                    foreach (var item in searchItems)
                    {
                        bool matched = _chkExactMatch.Checked
                            ? string.Equals(cellValue, item, StringComparison.OrdinalIgnoreCase)
                            : cellValue.IndexOf(item, StringComparison.OrdinalIgnoreCase) >= 0;

                        if (matched)
                        {
                            // Writes the trimmed value plus the suffix as text: "A01" with "-x"
                            // becomes "A01-x", and a number 12 becomes the text "12-x". Any
                            // surrounding whitespace in the original cell is dropped.
                            cell.Value = cellValue + suffix;
                            modified++;
                            break;
                        }
                    }
                }

                MessageBox.Show($"已为 {modified} 个单元格追加后缀", "操作完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"操作失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Adds the same comment text to every matched cell on the active sheet.
        /// </summary>
        private void BtnAddComment_Click(object sender, EventArgs e)
        {
            try
            {
                if (_lstSearchItems.Items.Count == 0)
                {
                    MessageBox.Show("请先添加搜索内容", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (string.IsNullOrWhiteSpace(_txtComment.Text))
                {
                    MessageBox.Show("请输入批注内容", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var ws = _excelApp.ActiveSheet as Excel.Worksheet;
                if (ws == null) return;

                var usedRange = ws.UsedRange;
                if (usedRange == null) return;

                int modified = 0;
                var searchItems = _lstSearchItems.Items.Cast<string>().ToArray();
                var commentText = _txtComment.Text.Trim();

                foreach (Excel.Range cell in usedRange)
                {
                    var cellValue = cell.Value?.ToString()?.Trim() ?? "";
                    if (string.IsNullOrEmpty(cellValue)) continue;

                    foreach (var item in searchItems)
                    {
                        bool matched = _chkExactMatch.Checked
                            ? string.Equals(cellValue, item, StringComparison.OrdinalIgnoreCase)
                            : cellValue.IndexOf(item, StringComparison.OrdinalIgnoreCase) >= 0;

                        if (matched)
                        {
                            // A separate comment is created on each matched cell; the count
                            // reports how many calls were made.
                            cell.AddComment(commentText);
                            modified++;
                            break;
                        }
                    }
                }

                MessageBox.Show($"已为 {modified} 个单元格添加批注", "操作完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"操作失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Copies the header row plus every data row that has at least one matching cell into a
        /// newly added sheet. Values are read in bulk through Value2 and written back as a single
        /// block.
        /// </summary>
        private void BtnFindCopy_Click(object sender, EventArgs e)
        {
            try
            {
                if (_lstSearchItems.Items.Count == 0)
                {
                    MessageBox.Show("请先添加搜索内容", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var ws = _excelApp.ActiveSheet as Excel.Worksheet;
                if (ws == null) return;

                var usedRange = ws.UsedRange;
                if (usedRange == null) return;

                // Absolute sheet bounds of the used range. For example, a range starting at B3
                // with 4 rows and 3 columns gives rows 3–6 and columns 2–4, so totalRows = 4 and
                // totalCols = 3.
                int rowStart = usedRange.Row;
                int rowEnd = usedRange.Row + usedRange.Rows.Count - 1;
                int colStart = usedRange.Column;
                int colEnd = usedRange.Column + usedRange.Columns.Count - 1;
                int totalRows = rowEnd - rowStart + 1;
                int totalCols = colEnd - colStart + 1;

                // For a multi-cell range, Value2 returns a 1-based object[,]; for a single cell it
                // returns a scalar, which the else branch handles.
                object cellValues = usedRange.Value2;
                object[,] arr = null;
                int arrLowerRow = 1;
                int arrUpperRow = 0;
                int arrLowerCol = 1;
                int arrUpperCol = 0;

                // Keeps the bounds the array actually reports rather than assuming they start at
                // 1.
                if (cellValues is object[,] oa2d)
                {
                    arr = oa2d;
                    arrLowerRow = arr.GetLowerBound(0);
                    arrUpperRow = arr.GetUpperBound(0);
                    arrLowerCol = arr.GetLowerBound(1);
                    arrUpperCol = arr.GetUpperBound(1);
                }
                else
                {
                    // Fallback: builds a 1-based array with one row, leaving row and column 0
                    // unused, so the indexing below works the same way as with a Value2 array.
                    arr = new object[2, totalCols + 1];
                    arrLowerRow = 1;
                    arrUpperRow = 1;
                    arrLowerCol = 1;
                    arrUpperCol = totalCols;
                    for (int c = 1; c <= totalCols; c++)
                    {
                        arr[1, c] = (usedRange.Cells[1, c] as Excel.Range)?.Value2;
                    }

                    // With more than one row, the array is rebuilt and filled cell by cell through
                    // Cells[r, c].
                    if (totalRows > 1)
                    {
                        arr = new object[totalRows + 1, totalCols + 1];
                        for (int r = 1; r <= totalRows; r++)
                        {
                            for (int c = 1; c <= totalCols; c++)
                            {
                                arr[r, c] = (usedRange.Cells[r, c] as Excel.Range)?.Value2;
                            }
                        }
                        arrUpperRow = totalRows;
                        arrLowerCol = 1;
                        arrUpperCol = totalCols;
                        arrLowerRow = 1;
                    }
                }

                // 使用第一行作为表头
                int headerRow = arrLowerRow;

                // 收集搜索内容
                var searchItems = _lstSearchItems.Items.Cast<string>().Select(s => s.Trim()).Where(s => !string.IsNullOrEmpty(s)).ToArray();
                // Before this flag is read, the search terms are re-trimmed and empty ones
                // dropped.
                bool exactMatch = _chkExactMatch.Checked;

                // 查找匹配的数据行（从表头下一行开始）
                var matchedRows = new List<int>();
                // Starts one row below the header, so the header itself is never tested. A used
                // range with only one row therefore always ends with "no matching rows".
                for (int r = headerRow + 1; r <= arrUpperRow; r++)
                {
                    bool rowMatched = false;
                    // A row matches as soon as any of its cells matches any term; the two breaks
                    // leave both inner loops at the first hit.
                    for (int c = arrLowerCol; c <= arrUpperCol; c++)
                    {
                        var cellValue = arr[r, c]?.ToString()?.Trim() ?? "";
                        if (string.IsNullOrEmpty(cellValue)) continue;

                        foreach (var item in searchItems)
                        {
                            bool matched = exactMatch
                                ? string.Equals(cellValue, item, StringComparison.OrdinalIgnoreCase)
                                : cellValue.IndexOf(item, StringComparison.OrdinalIgnoreCase) >= 0;

                            if (matched)
                            {
                                rowMatched = true;
                                break;
                            }
                        }
                        if (rowMatched) break;
                    }

                    if (rowMatched)
                    {
                        matchedRows.Add(r);
                    }
                }

                if (matchedRows.Count == 0)
                {
                    MessageBox.Show("未找到匹配的行", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // 创建新工作表
                var newSheet = _excelApp.Worksheets.Add() as Excel.Worksheet;
                // Worksheets.Add inserts the sheet before the active one; the original sheet stays
                // reachable through ws.
                if (newSheet == null) return;

                // 构建结果数组：表头 + 匹配的数据行
                int resultRows = matchedRows.Count + 1;
                // A 0-based block sized as the header plus the matches. For example, 3 matching
                // rows over 5 columns give a 4×5 array, which is written to A1:E4 on the new
                // sheet.
                var resultArr = new object[resultRows, totalCols];

                // 复制表头行
                resultArr[0, 0] = null;
                for (int c = 0; c < totalCols; c++)
                {
                    // The source array is offset by arrLowerCol, usually 1, while the result array
                    // starts at column 0.
                    resultArr[0, c] = arr[headerRow, arrLowerCol + c];
                }

                // 复制匹配的数据行
                for (int i = 0; i < matchedRows.Count; i++)
                {
                    int srcRow = matchedRows[i];
                    for (int c = 0; c < totalCols; c++)
                    {
                        // Matched rows keep their original top-to-bottom order, because
                        // matchedRows was filled in row order.
                        resultArr[i + 1, c] = arr[srcRow, arrLowerCol + c];
                    }
                }

                // 写入新工作表
                newSheet.Range[newSheet.Cells[1, 1], newSheet.Cells[resultRows, totalCols]].Value2 = resultArr;

                // 复制列宽
                var sourceHeaderRange = ws.Range[ws.Cells[rowStart, colStart], ws.Cells[rowStart, colEnd]];
                // Only column widths are carried over: the source header row is copied to the
                // clipboard and pasted with xlPasteColumnWidths. The values were already written
                // directly, and the clipboard's previous content is replaced.
                var destHeaderRange = newSheet.Range[newSheet.Cells[1, 1], newSheet.Cells[1, totalCols]];
                sourceHeaderRange.Copy();
                destHeaderRange.PasteSpecial(Excel.XlPasteType.xlPasteColumnWidths, Excel.XlPasteSpecialOperation.xlPasteSpecialOperationNone);

                // Brings the result sheet to the front so the user sees the copied rows.
                newSheet.Activate();

                MessageBox.Show($"已将表头及 {matchedRows.Count} 行数据复制到新建工作表", "查找复制完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"操作失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void BtnMultiReplaceCurrent_Click(object sender, EventArgs e)
        {
            // false restricts the pairs to the active sheet.
            PerformMultiReplace(false);
        }

        private void BtnMultiReplaceAll_Click(object sender, EventArgs e)
        {
            // true applies the pairs to every sheet of the active workbook.
            PerformMultiReplace(true);
        }

        /// <summary>
        /// Applies the parsed search==replacement pairs to the active sheet or to all sheets. For
        /// each non-empty cell, the first pair that matches replaces the whole cell value.
        /// </summary>
        private void PerformMultiReplace(bool allSheets)
        {
            try
            {
                var replacements = ParseMultiReplacePairs();
                // Zero pairs also results when every line lacks "==" or has nothing on one side of
                // it, for example after importing a selection with a double-click.
                if (replacements.Count == 0)
                {
                    MessageBox.Show("请输入替换对，格式：搜索词==替换词", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var worksheets = new List<Excel.Worksheet>();
                if (allSheets)
                {
                    // Each sheet is cast to Worksheet while the workbook's Sheets collection is
                    // enumerated.
                    foreach (Excel.Worksheet ws in _excelApp.ActiveWorkbook.Sheets)
                    {
                        worksheets.Add(ws);
                    }
                }
                else
                {
                    worksheets.Add(_excelApp.ActiveSheet as Excel.Worksheet);
                }

                int replaced = 0;
                foreach (var ws in worksheets)
                {
                    var usedRange = ws.UsedRange;
                    // A sheet without a used range is skipped, and the other sheets are still
                    // processed.
                    if (usedRange == null) continue;

                    foreach (Excel.Range cell in usedRange)
                    {
                        // Comparison uses the trimmed text, as on the first tab.
                        var cellValue = cell.Value?.ToString()?.Trim() ?? "";
                        if (string.IsNullOrEmpty(cellValue)) continue;

                        foreach (var kvp in replacements)
                        {
                            // Same case-insensitive exact-or-substring test as the first tab, but
                            // controlled by this tab's own check box.
                            bool matched = _chkMultiExactMatch.Checked
                                ? string.Equals(cellValue, kvp.Key, StringComparison.OrdinalIgnoreCase)
                                : cellValue.IndexOf(kvp.Key, StringComparison.OrdinalIgnoreCase) >= 0;

                            if (matched)
                            {
                                // The cell is set to the pair's value as a whole and the loop
                                // breaks, so a replaced cell is not tested against later pairs and
                                // is counted once.
                                cell.Value = kvp.Value;
                                replaced++;
                                break;
                            }
                        }
                    }
                }

                MessageBox.Show($"已替换 {replaced} 个单元格", "多对多替换完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"替换失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Replaces the whole text of the multi-replace box with the distinct non-blank values of
        /// the selection, one per line. These lines contain no "==", so they parse to no pairs
        /// until the user appends ==replacement to each.
        /// </summary>
        private void TxtMultiReplace_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                var selection = _excelApp.Selection as Excel.Range;
                if (selection == null)
                {
                    MessageBox.Show("请先选择单元格区域", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var uniqueValues = new HashSet<string>();
                foreach (Excel.Range cell in selection)
                {
                    var value = cell.Value?.ToString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(value) && !uniqueValues.Contains(value))
                    {
                        uniqueValues.Add(value);
                    }
                }

                // Checked before the text box is touched, so an empty selection leaves the
                // existing pairs in place.
                if (uniqueValues.Count == 0)
                {
                    MessageBox.Show("选中的单元格区域中没有有效内容", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var sb = new StringBuilder();
                foreach (var val in uniqueValues)
                {
                    sb.AppendLine(val);
                }
                _txtMultiReplace.Text = sb.ToString();

                MessageBox.Show($"已导入 {uniqueValues.Count} 个值到输入框", "导入完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"导入失败: {ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Parses one pair per line of the multi-replace box, splitting at the first "==". Both
        /// sides are trimmed, and a later line with the same search text overrides an earlier one.
        /// </summary>
        private Dictionary<string, string> ParseMultiReplacePairs()
        {
            var pairs = new Dictionary<string, string>();
            // Handles both CRLF and bare LF line endings; blank lines are dropped here or by the
            // check that follows.
            var lines = _txtMultiReplace.Text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines)
            {
                var trimmedLine = line.Trim();
                if (string.IsNullOrEmpty(trimmedLine)) continue;

                int separatorIndex = trimmedLine.IndexOf("==");
                // The separator must have at least one character before it and one after it.
                // "a==b" (index 1, length 4) is kept, while "a==" (index 1, length 3) and "==b"
                // (index 0) are skipped. So is the prefilled heading line, which contains no "==",
                // while its four sample lines parse as pairs.
                if (separatorIndex > 0 && separatorIndex < trimmedLine.Length - 2)
                {
                    var oldValue = trimmedLine.Substring(0, separatorIndex).Trim();
                    // This is never empty: trimmedLine ends in a non-space character, and that
                    // character falls after the separator. Text after the first "==" is kept
                    // as-is, so "a===b" maps "a" to "=b".
                    var newValue = trimmedLine.Substring(separatorIndex + 2).Trim();
                    if (!string.IsNullOrEmpty(oldValue))
                    {
                        // The dictionary key comparison is case-sensitive, so "Abc" and "abc"
                        // become two pairs even though cell matching ignores case.
                        pairs[oldValue] = newValue;
                    }
                }
            }

            return pairs;
        }
    }
}
