/*
 * Mirrors Excel display options for the active window and the application into check boxes and
 * radio buttons, then writes the choices back. The constructor builds the layout and then reads
 * the current values from the given Excel Application. Both buttons go through ApplySettings,
 * which writes window and application flags, the comment indicator mode, per-sheet page breaks and
 * error printing. Hiding errors also turns error cells in each worksheet's used range white, so
 * the choice changes the screen as well as printing.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Button = System.Windows.Forms.Button;
using CheckBox = System.Windows.Forms.CheckBox;
using Font = System.Drawing.Font;
using GroupBox = System.Windows.Forms.GroupBox;
using Label = System.Windows.Forms.Label;
using Point = System.Drawing.Point;

namespace ExcelMergePlugin
{
    public class EnvSettingsDialog : Form
    {
        /// <summary>
        /// Every read and write goes through this instance's ActiveWindow, ActiveSheet and
        /// ActiveWorkbook at the moment of the call; nothing is cached.
        /// </summary>
        private readonly Microsoft.Office.Interop.Excel.Application _excelApp;
        private CheckBox _chkGridlines;
        private CheckBox _chkStatusBar;
        private CheckBox _chkVScroll;
        private CheckBox _chkFormulas;
        private CheckBox _chkFormulaBar;
        private CheckBox _chkHScroll;
        private CheckBox _chkDisplayZeros;
        private CheckBox _chkRowColHeaders;
        private CheckBox _chkSheetTabs;
        private CheckBox _chkPageBreaks;
        private RadioButton _rbCommentsNone;
        private RadioButton _rbCommentsIndicator;
        private RadioButton _rbCommentsBoth;
        private RadioButton _rbErrorsShow;
        private RadioButton _rbErrorsHide;

        /// <summary>
        /// InitializeComponent must run first, because LoadCurrentSettings writes into the controls
        /// it creates.
        /// </summary>
        public EnvSettingsDialog(Microsoft.Office.Interop.Excel.Application excelApp)
        {
            _excelApp = excelApp;
            InitializeComponent();
            LoadCurrentSettings();
        }

        /// <summary>
        /// S halves each design value and FS scales font sizes by 1.15. For example, the client is
        /// S(1200)=600 wide, and the five columns span 105*4+100=520 of a 582-wide group, so
        /// startX=(582-520)/2=31 centres them. The buttons are centred the same way against
        /// ClientSize.Width.
        /// </summary>
        private void InitializeComponent()
        {
            // DPI 缩放替代硬编码像素值，确保小屏电脑不溢出
            Func<int, int> S = v => (int)Math.Round(v * 0.50);
            Func<float, float> FS = v => (float)(v * 1.0 * 1.15);

            Text = "工作表环境设置";
            ClientSize = new Size(S(1200), S(840) + 40);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Microsoft YaHei UI", FS(8.5f));

            // ========== 工作表设置组 ==========
            int groupWidth = S(1164);
            int groupHeight = S(215);
            var grpDisplay = new GroupBox { Text = "工作表设置", Location = new Point(S(18), S(18)), Size = new Size(groupWidth, groupHeight) };

            int colWidth = S(200);
            int rowHeight = S(48);
            int gapX = S(210);

            int totalColsWidth = gapX * 4 + colWidth;
            int startX = (groupWidth - totalColsWidth) / 2;

            int col2X = startX + gapX;
            int col3X = startX + gapX * 2;
            int col4X = startX + gapX * 3;
            int col5X = startX + gapX * 4;

            int rowGap = S(60);
            int groupTopPadding = S(30);
            int contentStartY = groupTopPadding + (groupHeight - groupTopPadding - (rowGap + rowHeight)) / 2;

            int row1Y = contentStartY + S(15);
            int row2Y = row1Y + rowGap;

            _chkGridlines = new CheckBox { Text = "网格线", Location = new Point(startX, row1Y), Size = new Size(colWidth, rowHeight) };
            _chkVScroll = new CheckBox { Text = "纵向滚动条", Location = new Point(col2X, row1Y), Size = new Size(colWidth, rowHeight) };
            _chkHScroll = new CheckBox { Text = "横向滚动条", Location = new Point(col3X, row1Y), Size = new Size(colWidth, rowHeight) };
            _chkRowColHeaders = new CheckBox { Text = "行/列标题", Location = new Point(col4X, row1Y), Size = new Size(colWidth, rowHeight) };
            _chkFormulas = new CheckBox { Text = "显示公式", Location = new Point(col5X, row1Y), Size = new Size(colWidth, rowHeight) };

            _chkDisplayZeros = new CheckBox { Text = "显示零值", Location = new Point(startX, row2Y), Size = new Size(colWidth, rowHeight) };
            _chkSheetTabs = new CheckBox { Text = "工作表标签", Location = new Point(col2X, row2Y), Size = new Size(colWidth, rowHeight) };
            _chkStatusBar = new CheckBox { Text = "状态栏", Location = new Point(col3X, row2Y), Size = new Size(colWidth, rowHeight) };
            _chkFormulaBar = new CheckBox { Text = "编辑栏", Location = new Point(col4X, row2Y), Size = new Size(colWidth, rowHeight) };
            _chkPageBreaks = new CheckBox { Text = "分页符", Location = new Point(col5X, row2Y), Size = new Size(colWidth, rowHeight) };
            grpDisplay.Controls.Add(_chkGridlines);
            grpDisplay.Controls.Add(_chkVScroll);
            grpDisplay.Controls.Add(_chkHScroll);
            grpDisplay.Controls.Add(_chkRowColHeaders);
            grpDisplay.Controls.Add(_chkFormulas);
            grpDisplay.Controls.Add(_chkDisplayZeros);
            grpDisplay.Controls.Add(_chkSheetTabs);
            grpDisplay.Controls.Add(_chkStatusBar);
            grpDisplay.Controls.Add(_chkFormulaBar);
            grpDisplay.Controls.Add(_chkPageBreaks);
            Controls.Add(grpDisplay);

            // ========== 批注设置组 ==========
            int commentGroupH = S(250);
            int groupStartY = S(245);

            var grpComments = new GroupBox { Text = "批注", Location = new Point(S(18), groupStartY), Size = new Size(S(580), commentGroupH) };

            int radioWidth = S(520);
            int radioHeight = S(42);
            int radioStartY = S(35);
            int radioGap = (commentGroupH - radioStartY - S(10)) / 3;
            int radioContentY = radioStartY + (radioGap - radioHeight) / 2;

            _rbCommentsNone = new RadioButton
            {
                Text = "隐藏批注（不显示批注和标识符）",
                Location = new Point(S(30), radioContentY),
                Size = new Size(radioWidth, radioHeight)
            };
            _rbCommentsIndicator = new RadioButton
            {
                Text = "只显示批注符号（红色小三角）",
                Location = new Point(S(30), radioContentY + radioGap),
                Size = new Size(radioWidth, radioHeight)
            };
            _rbCommentsBoth = new RadioButton
            {
                Text = "显示批注和标识符",
                Location = new Point(S(30), radioContentY + radioGap * 2),
                Size = new Size(radioWidth, radioHeight)
            };
            grpComments.Controls.Add(_rbCommentsNone);
            grpComments.Controls.Add(_rbCommentsIndicator);
            grpComments.Controls.Add(_rbCommentsBoth);
            Controls.Add(grpComments);

            // ========== 错误值设置组（右侧）==========
            var grpErrors = new GroupBox
            {
                Text = "错误值打印",
                Location = new Point(S(614), groupStartY),
                Size = new Size(S(568), commentGroupH)
            };
            _rbErrorsShow = new RadioButton
            {
                Text = "显示（打印）错误值",
                Location = new Point(S(30), S(60)),
                Size = new Size(S(520), S(42))
            };
            _rbErrorsHide = new RadioButton
            {
                Text = "隐藏（不打印）错误值",
                Location = new Point(S(30), S(126)),
                Size = new Size(S(520), S(42))
            };
            grpErrors.Controls.Add(_rbErrorsShow);
            grpErrors.Controls.Add(_rbErrorsHide);
            Controls.Add(grpErrors);

            // 提示
            var lblNote = new Label
            {
                Text = "提示：以上设置仅对当前活动工作簿窗口生效，不影响其他已打开的工作簿。",
                Location = new Point(S(18), S(600)),
                AutoSize = true,
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", FS(8f))
            };
            Controls.Add(lblNote);

            // ========== 按钮 ==========
            int btnWidth = S(170);
            int btnWidthSave = S(210);
            int btnHeight = S(54);
            int btnGap = S(20);
            int btnBottomMargin = S(690);
            int totalBtnWidth = btnWidth + btnWidthSave + btnGap;
            int btnStartX = (ClientSize.Width - totalBtnWidth) / 2;

            var btnApply = new Button
            {
                Text = "应用",
                Location = new Point(btnStartX, btnBottomMargin),
                Size = new Size(btnWidth, btnHeight),
                BackColor = Color.SteelBlue,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", FS(10f))
            };
            btnApply.FlatAppearance.BorderSize = 0;
            btnApply.Click += BtnApply_Click;
            Controls.Add(btnApply);

            var btnOK = new Button
            {
                Text = "确定并关闭",
                Location = new Point(btnStartX + btnWidth + btnGap, btnBottomMargin),
                Size = new Size(btnWidthSave, btnHeight),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", FS(10f))
            };
            btnOK.FlatAppearance.BorderSize = 0;
            btnOK.Click += BtnOK_Click;
            Controls.Add(btnOK);
            AcceptButton = btnOK;

            // ========== 操作视频演示链接 ==========
            var linkVideo = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new Point(14, ClientSize.Height - 35),
                Font = new Font("微软雅黑", 9F),
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(0, 90, 170),
                VisitedLinkColor = Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand
            };
            linkVideo.LinkClicked += (s, e) =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo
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
            Controls.Add(linkVideo);

            ScreenHelper.Adapt(this);
        }

        private void LoadCurrentSettings()
        {
            try
            {
                // With no active window the controls keep their defaults, and ApplySettings
                // refuses to write for the same reason.
                if (_excelApp.ActiveWindow == null) return;

                _chkGridlines.Checked = _excelApp.ActiveWindow.DisplayGridlines;
                // The status bar and formula bar are Application properties, unlike the window
                // flags around them.
                _chkStatusBar.Checked = _excelApp.DisplayStatusBar;
                _chkVScroll.Checked = _excelApp.ActiveWindow.DisplayVerticalScrollBar;
                _chkFormulas.Checked = _excelApp.ActiveWindow.DisplayFormulas;
                _chkFormulaBar.Checked = _excelApp.DisplayFormulaBar;
                _chkHScroll.Checked = _excelApp.ActiveWindow.DisplayHorizontalScrollBar;
                _chkDisplayZeros.Checked = _excelApp.ActiveWindow.DisplayZeros;
                _chkRowColHeaders.Checked = _excelApp.ActiveWindow.DisplayHeadings;
                _chkSheetTabs.Checked = _excelApp.ActiveWindow.DisplayWorkbookTabs;
                _chkPageBreaks.Checked = true;

                try
                {
                    // This read has its own try, so a failure falls back to indicator-only without
                    // skipping the error-print read below; unknown modes fall back the same way.
                    var mode = _excelApp.DisplayCommentIndicator;
                    switch (mode)
                    {
                        case XlCommentDisplayMode.xlCommentIndicator: _rbCommentsIndicator.Checked = true; break;
                        case XlCommentDisplayMode.xlNoIndicator: _rbCommentsNone.Checked = true; break;
                        case XlCommentDisplayMode.xlCommentAndIndicator: _rbCommentsBoth.Checked = true; break;
                        default: _rbCommentsIndicator.Checked = true; break;
                    }
                }
                catch { _rbCommentsIndicator.Checked = true; }

                try
                {
                    // A chart sheet fails the as-cast and gives null; that case and any read
                    // failure select Show.
                    var sheet = _excelApp.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
                    if (sheet != null)
                    {
                        var val = sheet.PageSetup.PrintErrors;
                        // Only xlPrintErrorsDisplayed counts as Show; any other PrintErrors value
                        // selects Hide.
                        _rbErrorsShow.Checked = val == XlPrintErrors.xlPrintErrorsDisplayed;
                        _rbErrorsHide.Checked = val != XlPrintErrors.xlPrintErrorsDisplayed;
                    }
                    else _rbErrorsShow.Checked = true;
                }
                catch { _rbErrorsShow.Checked = true; }
            }
            catch (Exception ex)
            {
                MessageBox.Show("读取设置失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ApplySettings()
        {
            if (_excelApp.ActiveWindow == null)
            {
                MessageBox.Show("没有活动的工作表窗口", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // These writes have no guard, so an exception here propagates to the button handler
            // and skips every later step.
            _excelApp.ActiveWindow.DisplayGridlines = _chkGridlines.Checked;
            _excelApp.DisplayStatusBar = _chkStatusBar.Checked;
            _excelApp.ActiveWindow.DisplayVerticalScrollBar = _chkVScroll.Checked;
            _excelApp.ActiveWindow.DisplayFormulas = _chkFormulas.Checked;
            _excelApp.DisplayFormulaBar = _chkFormulaBar.Checked;
            _excelApp.ActiveWindow.DisplayHorizontalScrollBar = _chkHScroll.Checked;
            _excelApp.ActiveWindow.DisplayZeros = _chkDisplayZeros.Checked;
            _excelApp.ActiveWindow.DisplayHeadings = _chkRowColHeaders.Checked;
            _excelApp.ActiveWindow.DisplayWorkbookTabs = _chkSheetTabs.Checked;
            // 分页符属于工作表级设置，逐 sheet 处理（放在后面）
            try
            {
                // Any selection other than None or Indicator, including no selection, maps to
                // comment and indicator.
                if (_rbCommentsNone.Checked) _excelApp.DisplayCommentIndicator = XlCommentDisplayMode.xlNoIndicator;
                else if (_rbCommentsIndicator.Checked) _excelApp.DisplayCommentIndicator = XlCommentDisplayMode.xlCommentIndicator;
                else _excelApp.DisplayCommentIndicator = XlCommentDisplayMode.xlCommentAndIndicator;
            }
            catch { MessageBox.Show("批注显示设置失败，请重试。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); }

            try
            {
                bool hide = _rbErrorsHide.Checked;
                var printMode = hide ? XlPrintErrors.xlPrintErrorsBlank : XlPrintErrors.xlPrintErrorsDisplayed;
                var wb = _excelApp.ActiveWorkbook;
                // With no active workbook, neither page breaks nor error printing are touched.
                if (wb == null) return;

                // 分页符是工作表级设置，逐 sheet 循环（静默跳过不支持的sheet类型）
                try
                {
                    // Excel's Sheets collection is 1-based, so the loop runs from 1 to Count;
                    // chart sheets fail the cast and are skipped.
                    for (int si = 1; si <= wb.Sheets.Count; si++)
                    {
                        var sh = wb.Sheets[si] as Microsoft.Office.Interop.Excel.Worksheet;
                        if (sh != null)
                        {
                            // Each sheet's write is guarded on its own, so one failing sheet does
                            // not stop the rest.
                            try { sh.DisplayPageBreaks = _chkPageBreaks.Checked; } catch { }
                        }
                    }
                }
                catch { }

                // Font.Color takes an OLE color value, which ToOle produces from the .NET color.
                int whiteColor = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);

                for (int i = 1; i <= wb.Sheets.Count; i++)
                {
                    var sht = wb.Sheets[i] as Microsoft.Office.Interop.Excel.Worksheet;
                    if (sht == null) continue;
                    try { sht.PageSetup.PrintErrors = printMode; } catch { }

                    var used = sht.UsedRange;
                    if (used == null) continue;

                    // Records whether either recolor ran; only then is ScreenUpdating set to true
                    // after this sheet.
                    bool applied = false;
                    try
                    {
                        // SpecialCells throws when no cells match, so each lookup sits in its own
                        // try. Formula errors and constant errors need separate queries because
                        // each call selects one cell type.
                        var cells = used.SpecialCells(XlCellType.xlCellTypeFormulas, XlSpecialCellsValue.xlErrors);
                        if (hide) cells.Font.Color = whiteColor; // 白色文字 → 白底 = 不可见
                        else cells.Font.ColorIndex = 0;
                        applied = true;
                    }
                    catch { }
                    try
                    {
                        var cells = used.SpecialCells(XlCellType.xlCellTypeConstants, XlSpecialCellsValue.xlErrors);
                        if (hide) cells.Font.Color = whiteColor; // 白色文字 → 白底 = 不可见
                        else cells.Font.ColorIndex = 0;
                        applied = true;
                    }
                    catch { }

                    // 刷新一次
                    if (applied)
                        sht.Application.ScreenUpdating = true;
                }
            }
            catch (Exception ex)
            {
                // Failures outside the per-sheet guards, such as reading UsedRange, land here and
                // stop the loop for the remaining sheets.
                MessageBox.Show("错误值设置失败: " + ex.Message, "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void BtnApply_Click(object sender, EventArgs e)
        {
            // Apply keeps the dialog open and shows the success message whenever ApplySettings
            // returns without throwing.
            try { ApplySettings(); MessageBox.Show("设置已应用。", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            catch (Exception ex) { MessageBox.Show("应用设置失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            // The dialog closes only if ApplySettings does not throw; otherwise it stays open and
            // shows the error.
            try { ApplySettings(); Close(); }
            catch (Exception ex) { MessageBox.Show("应用设置失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
}
