/*
 * Collects the settings for building or updating a Word table of contents: start numbers and
 * number styles for the contents and body sections, where page numbers go and how they look, and a
 * list of page ranges whose orientation is to be changed. Page ranges are entered as counted
 * pages. Counting starts at the first contents page or the first body page, depending on the
 * checkbox. CurrentSnapshot picks the matching layout, and every change of mode or ranges reruns
 * UpdatePreview, which maps counted pages to physical pages and shows each page's resulting
 * orientation. The hasToc constructor opens in a waiting state, and CompletePreviewLoading later
 * supplies the real layout. OK closes the dialog only when
 * QuickTocLayoutFeatures.ResolvePhysicalOrientationRanges accepts the ranges; the caller then
 * reads the public properties.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Word = Microsoft.Office.Interop.Word;

namespace AlmeRia {
    internal sealed class QuickTocLayoutDialog : Form {
        /// <summary>
        /// Holds one layout snapshot that counts from the contents pages and one that counts from
        /// the body only; it is replaced when loading completes.
        /// </summary>
        QuickTocLayoutPreviewData _previewData;
        NumericUpDown _numTocStart, _numBodyStart;
        ComboBox _cboTocStyle, _cboBodyStyle;
        ComboBox _cboPageNumberPosition, _cboPageNumberFormat, _cboPageNumberAlignment;
        CheckBox _chkIncludeTocPages;
        Label _lblLayoutSummary, _lblRangeHint;
        NumericUpDown _numStartPage, _numEndPage;
        ComboBox _cboOrientation;
        ListView _lstRanges;
        ListView _lstPreview;
        GroupBox _grpLayout;
        Button _btnOK, _btnCancel;
        /// <summary>
        /// Message from the last failed range resolution in UpdatePreview, or null if it succeeded.
        /// </summary>
        string _previewError;

        public int TocStartNumber { get { return (int)_numTocStart.Value; } }
        public int BodyStartNumber { get { return (int)_numBodyStart.Value; } }
        public bool IncludeTocPages { get { return _chkIncludeTocPages.Checked; } }
        QuickTocLayoutSnapshot CurrentSnapshot {
            get { return IncludeTocPages ? _previewData.IncludingToc : _previewData.BodyOnly; }
        }
        public Word.WdPageNumberStyle TocNumberStyle { get { return ((NumberStyleItem)_cboTocStyle.SelectedItem).Value; } }
        public Word.WdPageNumberStyle BodyNumberStyle { get { return ((NumberStyleItem)_cboBodyStyle.SelectedItem).Value; } }
        /// <summary>
        /// Position index 1 means header and anything else means footer. The format index is cast
        /// straight to QuickPageNumberFormat, so the combo items must stay in enum order. Alignment
        /// index 1 is left, 2 is right and any other index is center.
        /// </summary>
        public PageNumberAppearanceSetting PageNumberAppearance {
            get {
                return new PageNumberAppearanceSetting {
                    InHeader = _cboPageNumberPosition.SelectedIndex == 1,
                    Format = (QuickPageNumberFormat)_cboPageNumberFormat.SelectedIndex,
                    Alignment = _cboPageNumberAlignment.SelectedIndex == 1 ? Word.WdParagraphAlignment.wdAlignParagraphLeft :
                        (_cboPageNumberAlignment.SelectedIndex == 2 ? Word.WdParagraphAlignment.wdAlignParagraphRight : Word.WdParagraphAlignment.wdAlignParagraphCenter)
                };
            }
        }
        /// <summary>
        /// Rebuilt from each row's Tag on every read, in list order; the pages are counted pages,
        /// not physical pages.
        /// </summary>
        public List<PageOrientationSetting> OrientationRanges {
            get {
                var ranges = new List<PageOrientationSetting>();
                foreach (ListViewItem item in _lstRanges.Items) ranges.Add((PageOrientationSetting)item.Tag);
                return ranges;
            }
        }

        public QuickTocLayoutDialog(QuickTocLayoutPreviewData previewData) {
            // _previewData must be set before InitializeComponent, because CreatePageNumber reads
            // CurrentSnapshot to size the page spinners.
            _previewData = previewData ?? throw new ArgumentNullException("previewData");
            InitializeComponent(previewData.HasToc);
            UpdateCountMode();
        }

        /// <summary>
        /// Placeholder layout of one page, so both page spinners are capped at 1 until
        /// CompletePreviewLoading supplies real data.
        /// </summary>
        public QuickTocLayoutDialog(bool hasToc) {
            var snapshot = new QuickTocLayoutSnapshot {
                TotalPages = 1, TocFirstPage = 1, BodyFirstPage = 1, LandscapeByPage = new[] { false, false }
            };
            _previewData = new QuickTocLayoutPreviewData { HasToc = hasToc, IncludingToc = snapshot, BodyOnly = snapshot };
            InitializeComponent(hasToc);
            UpdateCountMode();
            // The orientation group and OK stay disabled, so no ranges can be entered or applied
            // against the placeholder layout.
            _grpLayout.Enabled = false;
            _btnOK.Enabled = false;
            _lblLayoutSummary.Text = "正在分析目录生成后的实际页码，请稍候…";
            _lstPreview.Items.Clear();
            UseWaitCursor = true;
        }

        /// <summary>
        /// UpdateCountMode clamps both spinners to the new page count and redraws the summary and
        /// preview, replacing the waiting text.
        /// </summary>
        internal void CompletePreviewLoading(QuickTocLayoutPreviewData previewData) {
            _previewData = previewData ?? throw new ArgumentNullException("previewData");
            UpdateCountMode();
            _grpLayout.Enabled = true;
            _btnOK.Enabled = true;
            UseWaitCursor = false;
        }

        /// <summary>
        /// Builds every control in code. The page spinners are created before _lstPreview, so any
        /// preview update that runs during construction returns early. The checkbox's Checked is
        /// set before its handler is attached, so that handler does not fire here.
        /// </summary>
        void InitializeComponent(bool hasToc) {
            Text = "快速目录及页面布局";
            ClientSize = new Size(640, 704); AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            Font = new Font("Microsoft YaHei UI", 9F); BackColor = Color.FromArgb(245, 247, 250);

            var grpToc = new GroupBox { Text = "目录与页码", Location = new Point(14, 12), Size = new Size(612, 136) };
            Controls.Add(grpToc);
            grpToc.Controls.Add(new Label { Text = hasToc ? "自动识别并更新目录（1～5 级标题）" : "自动识别标题并在文档开头生成目录（1～5 级）", Location = new Point(14, 18), Size = new Size(560, 23), TextAlign = ContentAlignment.MiddleLeft });
            AddNumberRow(grpToc, 51, "目录页码：", out _numTocStart, out _cboTocStyle);
            AddNumberRow(grpToc, 91, "正文页码：", out _numBodyStart, out _cboBodyStyle);

            var grpAppearance = new GroupBox { Text = "页码外观", Location = new Point(14, 158), Size = new Size(612, 84) };
            Controls.Add(grpAppearance);
            AddAppearanceRow(grpAppearance);

            var grpOrientation = new GroupBox { Text = "页面方向（按目录生成后的实际页码，可设置多段）", Location = new Point(14, 254), Size = new Size(612, 380) };
            Controls.Add(grpOrientation);
            _grpLayout = grpOrientation;
            _lblLayoutSummary = new Label { Location = new Point(14, 17), Size = new Size(580, 23), TextAlign = ContentAlignment.MiddleLeft };
            grpOrientation.Controls.Add(_lblLayoutSummary);
            _chkIncludeTocPages = new CheckBox { Text = "是否包含目录页面", Location = new Point(14, 43), Size = new Size(190, 24), Checked = false };
            _chkIncludeTocPages.CheckedChanged += (s, e) => UpdateCountMode();
            grpOrientation.Controls.Add(_chkIncludeTocPages);
            grpOrientation.Controls.Add(new Label { Text = "第", Location = new Point(14, 76), Size = new Size(24, 24), TextAlign = ContentAlignment.MiddleLeft });
            _numStartPage = CreatePageNumber(40, 75);
            grpOrientation.Controls.Add(_numStartPage);
            grpOrientation.Controls.Add(new Label { Text = "至", Location = new Point(119, 76), Size = new Size(24, 24), TextAlign = ContentAlignment.MiddleCenter });
            _numEndPage = CreatePageNumber(145, 75);
            grpOrientation.Controls.Add(_numEndPage);
            grpOrientation.Controls.Add(new Label { Text = "页", Location = new Point(224, 76), Size = new Size(24, 24), TextAlign = ContentAlignment.MiddleLeft });

            _cboOrientation = new ComboBox { Location = new Point(258, 75), Size = new Size(100, 25), DropDownStyle = ComboBoxStyle.DropDownList };
            _cboOrientation.Items.AddRange(new object[] { "横向", "纵向" }); _cboOrientation.SelectedIndex = 0;
            grpOrientation.Controls.Add(_cboOrientation);
            Button addRangeBtn = CreateButton("添加", new Point(398, 73), new Size(76, 30));
            addRangeBtn.Click += BtnAdd_Click; grpOrientation.Controls.Add(addRangeBtn);
            Button deleteRangeBtn = CreateButton("删除", new Point(486, 73), new Size(76, 30));
            deleteRangeBtn.Click += (s, e) => DeleteSelectedRange(); grpOrientation.Controls.Add(deleteRangeBtn);

            _lstRanges = new ListView { Location = new Point(14, 112), Size = new Size(584, 88), View = View.Details, FullRowSelect = true, GridLines = true, MultiSelect = false, HeaderStyle = ColumnHeaderStyle.Nonclickable, HideSelection = false };
            _lstRanges.Columns.Add("起始页", 140, HorizontalAlignment.Center); _lstRanges.Columns.Add("结束页", 140, HorizontalAlignment.Center); _lstRanges.Columns.Add("页面方向", 280, HorizontalAlignment.Center);
            _lstRanges.DoubleClick += (s, e) => DeleteSelectedRange();
            grpOrientation.Controls.Add(_lstRanges);

            _lblRangeHint = new Label { Text = "未列出的页面保持原方向；双击列表行可删除。", Location = new Point(14, 204), Size = new Size(466, 23), ForeColor = Color.Gray, TextAlign = ContentAlignment.MiddleLeft };
            grpOrientation.Controls.Add(_lblRangeHint);
            Button clearBtn = CreateButton("清空列表", new Point(496, 200), new Size(96, 30));
            clearBtn.Click += (s, e) => { _lstRanges.Items.Clear(); UpdatePreview(); }; grpOrientation.Controls.Add(clearBtn);

            grpOrientation.Controls.Add(new Label { Text = "实时预览（计数页码 → 实际页码 → 设置后方向）", Location = new Point(14, 233), Size = new Size(570, 23), ForeColor = Color.Gray, TextAlign = ContentAlignment.MiddleLeft });
            _lstPreview = new ListView { Location = new Point(14, 260), Size = new Size(584, 102), View = View.Details, FullRowSelect = true, GridLines = true, MultiSelect = false, HeaderStyle = ColumnHeaderStyle.Nonclickable, HideSelection = false };
            _lstPreview.Columns.Add("计数页码", 85, HorizontalAlignment.Center); _lstPreview.Columns.Add("实际页码", 85, HorizontalAlignment.Center);
            _lstPreview.Columns.Add("区域", 80, HorizontalAlignment.Center); _lstPreview.Columns.Add("原方向", 110, HorizontalAlignment.Center);
            _lstPreview.Columns.Add("设置后方向", 150, HorizontalAlignment.Center);
            grpOrientation.Controls.Add(_lstPreview);

            _btnOK = CreateButton("确定", new Point(228, 658), new Size(86, 32));
            _btnOK.Click += (s, e) => { if (!ValidateRangesForApply()) return; DialogResult = DialogResult.OK; Close(); };
            Controls.Add(_btnOK);
            _btnCancel = CreateButton("取消", new Point(328, 658), new Size(86, 32));
            _btnCancel.DialogResult = DialogResult.Cancel; Controls.Add(_btnCancel);
            AcceptButton = _btnOK; CancelButton = _btnCancel; ActiveControl = _btnOK;
        }

        /// <summary>
        /// Builds the position, format and alignment combos; index 0 of each is the default read by
        /// PageNumberAppearance.
        /// </summary>
        void AddAppearanceRow(Control parent) {
            parent.Controls.Add(new Label { Text = "位置", Location = new Point(14, 22), Size = new Size(40, 27) });
            _cboPageNumberPosition = CreateAppearanceCombo(54, 21, 88);
            _cboPageNumberPosition.Items.AddRange(new object[] { "页脚", "页眉" });
            _cboPageNumberPosition.SelectedIndex = 0;
            parent.Controls.Add(_cboPageNumberPosition);
            parent.Controls.Add(new Label { Text = "格式", Location = new Point(158, 22), Size = new Size(40, 27) });
            _cboPageNumberFormat = CreateAppearanceCombo(198, 21, 180);
            // The order of these items sets the QuickPageNumberFormat value through the index
            // cast.
            _cboPageNumberFormat.Items.AddRange(new object[] { "仅数字", "第 X 页", "第 X 页 / 共 Y 页", "X / Y" });
            _cboPageNumberFormat.SelectedIndex = 0;
            parent.Controls.Add(_cboPageNumberFormat);
            parent.Controls.Add(new Label { Text = "对齐", Location = new Point(392, 22), Size = new Size(40, 27) });
            _cboPageNumberAlignment = CreateAppearanceCombo(432, 21, 110);
            _cboPageNumberAlignment.Items.AddRange(new object[] { "居中", "左对齐", "右对齐" });
            _cboPageNumberAlignment.SelectedIndex = 0;
            parent.Controls.Add(_cboPageNumberAlignment);
            parent.Controls.Add(new Label {
                Text = "使用动态页码域，Y 为全文总页数。",
                Location = new Point(14, 52), Size = new Size(500, 22), ForeColor = Color.Gray
            });
        }

        static ComboBox CreateAppearanceCombo(int x, int y, int width) {
            return new ComboBox { Location = new Point(x, y), Size = new Size(width, 25),
                DropDownStyle = ComboBoxStyle.DropDownList };
        }

        /// <summary>
        /// Caps the spinner at the current configurable page count, raised to at least 1 so it is
        /// never below Minimum.
        /// </summary>
        NumericUpDown CreatePageNumber(int x, int y) {
            return new NumericUpDown {
                Location = new Point(x, y), Size = new Size(76, 25), Minimum = 1,
                Maximum = Math.Max(1, CurrentSnapshot.GetConfigurablePageCount(IncludeTocPages)), Value = 1,
                TextAlign = HorizontalAlignment.Center, ThousandsSeparator = false
            };
        }

        /// <summary>
        /// Adds a start-number spinner (0 to 999999, default 1) and a style combo for one section;
        /// TocNumberStyle and BodyNumberStyle cast its selected item to NumberStyleItem.
        /// </summary>
        static void AddNumberRow(Control parent, int y, string text, out NumericUpDown number, out ComboBox style) {
            parent.Controls.Add(new Label { Text = text, Location = new Point(14, y), Size = new Size(86, 27), TextAlign = ContentAlignment.MiddleLeft });
            parent.Controls.Add(new Label { Text = "起始", Location = new Point(105, y), Size = new Size(40, 27), TextAlign = ContentAlignment.MiddleLeft });
            number = new NumericUpDown { Location = new Point(148, y + 1), Size = new Size(82, 25), Minimum = 0, Maximum = 999999, Value = 1, TextAlign = HorizontalAlignment.Center };
            parent.Controls.Add(number);
            parent.Controls.Add(new Label { Text = "样式", Location = new Point(254, y), Size = new Size(40, 27), TextAlign = ContentAlignment.MiddleLeft });
            style = new ComboBox { Location = new Point(298, y + 1), Size = new Size(154, 25), DropDownStyle = ComboBoxStyle.DropDownList };
            style.Items.AddRange(new object[] {
                new NumberStyleItem { Text = "1, 2, 3",     Value = Word.WdPageNumberStyle.wdPageNumberStyleArabic },
                new NumberStyleItem { Text = "i, ii, iii",  Value = Word.WdPageNumberStyle.wdPageNumberStyleLowercaseRoman },
                new NumberStyleItem { Text = "I, II, III",  Value = Word.WdPageNumberStyle.wdPageNumberStyleUppercaseRoman },
                new NumberStyleItem { Text = "a, b, c",    Value = Word.WdPageNumberStyle.wdPageNumberStyleLowercaseLetter },
                new NumberStyleItem { Text = "A, B, C",    Value = Word.WdPageNumberStyle.wdPageNumberStyleUppercaseLetter }
            });
            style.SelectedIndex = 0; parent.Controls.Add(style);
        }

        static Button CreateButton(string text, Point location, Size size) {
            return new Button { Text = text, Location = location, Size = size, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        }

        /// <summary>
        /// Returns early if the page spinners do not exist yet. Otherwise it re-caps them for the
        /// current counting mode and refreshes the preview.
        /// </summary>
        void UpdateCountMode() {
            if (_numStartPage == null || _numEndPage == null) return;
            int maximum = Math.Max(1, CurrentSnapshot.GetConfigurablePageCount(IncludeTocPages));
            SetPageMaximum(_numStartPage, maximum);
            SetPageMaximum(_numEndPage, maximum);
            UpdatePreview();
        }

        /// <summary>
        /// Pulls the value down first, so a value of 8 under a new maximum of 5 becomes 5.
        /// </summary>
        static void SetPageMaximum(NumericUpDown number, int maximum) {
            if (number.Value > maximum) number.Value = maximum;
            number.Maximum = maximum;
        }

        /// <summary>
        /// Redraws the summary, the hint and one preview row per counted page. A resolution error
        /// does not stop the redraw: it shows in red in the hint, and the pages keep their original
        /// orientation in the preview.
        /// </summary>
        void UpdatePreview() {
            if (_lstPreview == null) return;
            QuickTocLayoutSnapshot snapshot = CurrentSnapshot;
            int pageCount = snapshot.GetConfigurablePageCount(IncludeTocPages);
            int firstConfigurablePage = snapshot.GetFirstConfigurablePage(IncludeTocPages);
            string assumption = IncludeTocPages
                ? "从目录第 1 页计数，可设置"
                : "从正文第 1 页计数，可设置";
            _lblLayoutSummary.Text = IncludeTocPages
                ? string.Format("目录 {0} 页，正文 {1} 页；{2} 1-{3} 页。", snapshot.TocPageCount,
                    snapshot.BodyPageCount, assumption, pageCount)
                : string.Format("目录 {0} 页（统一纵向），正文 {1} 页；{2} 1-{3} 页。",
                    snapshot.TocPageCount, snapshot.BodyPageCount, assumption, pageCount);
            List<PageOrientationSetting> physicalRanges = null;
            _previewError = null;
            try { physicalRanges = QuickTocLayoutFeatures.ResolvePhysicalOrientationRanges(snapshot, OrientationRanges, IncludeTocPages); }
            catch (Exception ex) { _previewError = ex.Message; }
            _lblRangeHint.Text = _previewError ?? (IncludeTocPages
                ? "未列出的页面保持原方向；双击列表行可删除。"
                : "目录统一纵向；未列出的正文保持原方向；双击列表行可删除。");
            _lblRangeHint.ForeColor = _previewError == null ? Color.Gray : Color.Firebrick;
            _lstPreview.BeginUpdate();
            _lstPreview.Items.Clear();
            for (int pageNumber = 1; pageNumber <= pageCount; pageNumber++) {
                // Counted page 1 maps to the first configurable page; if that is physical page 4,
                // counted page 3 is physical page 6.
                int physicalPage = firstConfigurablePage + pageNumber - 1;
                bool originalLandscape = snapshot.IsLandscape(physicalPage);
                bool value = originalLandscape;
                // The first resolved range that contains the page wins; pages outside every range
                // keep their original orientation.
                if (physicalRanges != null) foreach (PageOrientationSetting range in physicalRanges)
                    if (physicalPage >= range.StartPage && physicalPage <= range.EndPage) { value = range.Landscape; break; }
                ListViewItem item = new ListViewItem(pageNumber.ToString());
                // Pages before BodyFirstPage are labelled as contents, all others as body.
                item.SubItems.Add(physicalPage.ToString()); item.SubItems.Add(physicalPage < snapshot.BodyFirstPage ? "目录" : "正文");
                item.SubItems.Add(originalLandscape ? "横向" : "纵向"); item.SubItems.Add(value ? "横向" : "纵向");
                _lstPreview.Items.Add(item);
            }
            _lstPreview.EndUpdate();
        }

        /// <summary>
        /// Reruns the same resolution as the preview, so the error shown in the hint blocks OK with
        /// a message box.
        /// </summary>
        bool ValidateRangesForApply() {
            try { QuickTocLayoutFeatures.ResolvePhysicalOrientationRanges(CurrentSnapshot, OrientationRanges, IncludeTocPages); return true; }
            catch (Exception ex) { WordHelper.Error(ex.Message); return false; }
        }

        /// <summary>
        /// Checks that end is not before start, that end is within the current page count, and that
        /// the new range does not overlap any listed range; the first failure shows an error and
        /// adds nothing.
        /// </summary>
        void BtnAdd_Click(object sender, EventArgs e) {
            int start = (int)_numStartPage.Value, end = (int)_numEndPage.Value;
            if (end < start) { WordHelper.Error("结束页不能小于起始页。"); return; }
            int maximum = CurrentSnapshot.GetConfigurablePageCount(IncludeTocPages);
            if (end > maximum) {
                WordHelper.Error(string.Format("页面范围 {0}-{1} 超出当前可设置范围 1-{2}。", start, end, maximum));
                return;
            }
            foreach (ListViewItem existing in _lstRanges.Items) {
                PageOrientationSetting existingRange = (PageOrientationSetting)existing.Tag;
                // Ranges count as overlapping when they share any page: with 3-5 listed, 5-7 is
                // rejected (5 <= 5 and 7 >= 3), while 6-7 passes.
                if (start <= existingRange.EndPage && end >= existingRange.StartPage) {
                    WordHelper.Error(string.Format("第 {0}-{1} 页与已添加的第 {2}-{3} 页重叠，请先删除原设置。",
                        start, end, existingRange.StartPage, existingRange.EndPage));
                    return;
                }
            }
            PageOrientationSetting range = new PageOrientationSetting { StartPage = start, EndPage = end, Landscape = _cboOrientation.SelectedIndex == 0 };
            ListViewItem item = new ListViewItem(start.ToString()) { Tag = range };
            item.SubItems.Add(end.ToString()); item.SubItems.Add(range.Landscape ? "横向" : "纵向"); _lstRanges.Items.Add(item); item.Selected = true;
            UpdatePreview();
            // Moves both spinners to the page after the new range, so with end 5 and 10 pages both
            // become 6; they are left alone when the range reaches the last page.
            if (end < maximum) { _numStartPage.Value = end + 1; _numEndPage.Value = end + 1; }
        }

        /// <summary>
        /// Removes at most one row, since MultiSelect is off; the preview is refreshed only when a
        /// row was removed.
        /// </summary>
        void DeleteSelectedRange() {
            if (_lstRanges.SelectedItems.Count > 0) { _lstRanges.Items.Remove(_lstRanges.SelectedItems[0]); UpdatePreview(); }
        }

        /// <summary>
        /// Combo item that pairs display text with a Word page-number style; ToString gives the
        /// text the combo shows.
        /// </summary>
        sealed class NumberStyleItem {
            public string Text { get; set; }
            public Word.WdPageNumberStyle Value { get; set; }
            public override string ToString() { return Text; }
        }
    }
}
