/*
 * Hosts a loan calculator dialog. It reads principal, rate and term from the input row and passes
 * them to LoanCalculator.CalcAll. The returned results feed a comparison list, a stacked bar
 * chart, a "best option" highlight and a per-period schedule view. The results can also be
 * exported as a new Excel workbook through the host Excel application. Each saved calculation
 * becomes a history record, kept in a hand-written JSON file in the user's application data
 * folder. That record is loaded at startup, rewritten after every change, and can be pushed back
 * into the input controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelMergePlugin
{
    /// <summary>
    /// Form that owns every control, the latest calculation results and the history list; all work
    /// runs on the UI thread inside event handlers.
    /// </summary>
    public class LoanCalcDialog : Form
    {
        /// <summary>
        /// Host Excel instance, used only by OnExportExcel to create the export workbook.
        /// </summary>
        private readonly Excel.Application _excelApp;

        private TextBox _txtPrincipal;
        private NumericUpDown _numRate;
        private ComboBox _cmbRateUnit;
        private NumericUpDown _numTerm;
        private ComboBox _cmbTermUnit;
        private Button _btnCalc;
        private Label _lblCalcHint;

        private TabControl _tabMain;
        private TabPage _tabSummary;
        private TabPage _tabDetail;
        private TabPage _tabHistory;

        private ListView _lvSummary;
        private Panel _pnlChart;
        private ComboBox _cmbBestCriteria;
        private Label _lblBestResult;

        private ComboBox _cmbDetailMethod;
        private ListView _lvDetail;

        private ListView _lvHistory;
        private Button _btnSaveHistory;
        private Button _btnLoadHistory;
        private Button _btnDeleteHistory;
        private Button _btnClearHistory;

        private Button _btnExportExcel;
        private Button _btnClose;

        /// <summary>
        /// Results of the last successful DoCalc. The summary rows and chart bars follow this
        /// list's order, and UpdateDetailView indexes it by the detail combo's selected index. So
        /// CalcAll must return methods in the same order as that combo's five entries.
        /// </summary>
        private List<LoanCalcResult> _currentResults = new List<LoanCalcResult>();
        /// <summary>
        /// In-memory history; SaveHistoryFile writes the whole list back to disk after every
        /// insert, delete or clear.
        /// </summary>
        private List<LoanHistoryRecord> _history = new List<LoanHistoryRecord>();
        /// <summary>
        /// Per-user file under the roaming application data folder; SaveHistoryFile creates the
        /// subfolder on demand.
        /// </summary>
        private static readonly string HistoryFilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "RENRIFENTools",
            "LoanHistory.json"
        );

        /// <summary>
        /// Order matters here. InitializeComponent must run first because LoadHistory fills
        /// _lvHistory and DoCalc reads the input controls and refreshes the views. DoCalc then
        /// shows results for the default inputs before the form is adapted by ScreenHelper.
        /// </summary>
        public LoanCalcDialog(Excel.Application excelApp)
        {
            _excelApp = excelApp;
            InitializeComponent();
            LoadHistory();
            DoCalc();
            ScreenHelper.Adapt(this);
        }

        /// <summary>
        /// Builds three areas: an input row laid out by hand with a running x offset, a bottom bar
        /// of buttons, and the tab control. Controls are added Fill first, then Bottom, then Top,
        /// so the docked panels take their edges and the tabs fill what remains. The combo handlers
        /// are attached last. Setting SelectedIndex = 0 inside the Build methods therefore does not
        /// fire UpdateBestHighlight or UpdateDetailView before the lists exist.
        /// </summary>
        private void InitializeComponent()
        {
            Text = "贷款计算 - DZY办公方舟";
            Width = 960;
            Height = 680;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("微软雅黑", 9f);
            MinimumSize = new Size(800, 600);

            var inputPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 50,
                Padding = new Padding(10, 10, 10, 5)
            };
            int x = 10, y = 10;
            inputPanel.Controls.Add(new Label { Text = "贷款本金(元):", Left = x, Top = y + 3, Width = 85, TextAlign = ContentAlignment.MiddleRight });
            x += 90;
            _txtPrincipal = new TextBox { Left = x, Top = y, Width = 110, Text = "1000000" };
            inputPanel.Controls.Add(_txtPrincipal);
            x += 120;
            inputPanel.Controls.Add(new Label { Text = "利率:", Left = x, Top = y + 3, Width = 38, TextAlign = ContentAlignment.MiddleRight });
            x += 42;
            _numRate = new NumericUpDown { Left = x, Top = y, Width = 65, DecimalPlaces = 4, Value = 4.2m, Increment = 0.01m, Minimum = 0m, Maximum = 100m };
            inputPanel.Controls.Add(_numRate);
            x += 70;
            _cmbRateUnit = new ComboBox { Left = x, Top = y, Width = 80, DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbRateUnit.Items.AddRange(new object[] { "年利率(%)", "月利率(%)" });
            _cmbRateUnit.SelectedIndex = 0;
            inputPanel.Controls.Add(_cmbRateUnit);
            x += 90;
            inputPanel.Controls.Add(new Label { Text = "贷款期限:", Left = x, Top = y + 3, Width = 60, TextAlign = ContentAlignment.MiddleRight });
            x += 65;
            _numTerm = new NumericUpDown { Left = x, Top = y, Width = 60, Value = 30, Minimum = 1, Maximum = 360 };
            inputPanel.Controls.Add(_numTerm);
            x += 65;
            _cmbTermUnit = new ComboBox { Left = x, Top = y, Width = 55, DropDownStyle = ComboBoxStyle.DropDownList };
            _cmbTermUnit.Items.AddRange(new object[] { "年", "月" });
            _cmbTermUnit.SelectedIndex = 0;
            inputPanel.Controls.Add(_cmbTermUnit);
            x += 65;
            _btnCalc = new Button { Left = x, Top = y - 1, Width = 85, Height = 25, Text = "开始计算" };
            _btnCalc.Click += (s, ev) => { _lblCalcHint.Text = "正在计算..."; _lblCalcHint.ForeColor = Color.FromArgb(0, 120, 215); DoCalc(); _lblCalcHint.Text = "计算完成"; _lblCalcHint.ForeColor = Color.FromArgb(0, 150, 80); };
            inputPanel.Controls.Add(_btnCalc);
            x += 95;
            _lblCalcHint = new Label { Left = x, Top = y + 3, Width = 200, AutoSize = true, ForeColor = Color.Gray };
            inputPanel.Controls.Add(_lblCalcHint);

            var bottomPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 45,
                Padding = new Padding(10, 8, 10, 8)
            };
            _btnSaveHistory = new Button { Left = 10, Top = 8, Width = 90, Height = 28, Text = "保存到历史" };
            _btnSaveHistory.Click += OnSaveHistory;
            bottomPanel.Controls.Add(_btnSaveHistory);
            _btnExportExcel = new Button { Left = 110, Top = 8, Width = 120, Height = 28, Text = "导出到Excel" };
            _btnExportExcel.Click += OnExportExcel;
            bottomPanel.Controls.Add(_btnExportExcel);
            _btnClose = new Button { Text = "关闭", Width = 80, Height = 28, Anchor = AnchorStyles.Top | AnchorStyles.Right };
            _btnClose.Left = bottomPanel.Width - _btnClose.Width - 10;
            _btnClose.Click += (s, e) => Close();
            bottomPanel.Controls.Add(_btnClose);

            _tabMain = new TabControl { Dock = DockStyle.Fill };
            _tabSummary = new TabPage("方案对比");
            _tabDetail = new TabPage("还款明细");
            _tabHistory = new TabPage("历史记录");
            BuildSummaryTab();
            BuildDetailTab();
            BuildHistoryTab();
            _tabMain.TabPages.Add(_tabSummary);
            _tabMain.TabPages.Add(_tabDetail);
            _tabMain.TabPages.Add(_tabHistory);

            Controls.Add(_tabMain);
            Controls.Add(bottomPanel);
            Controls.Add(inputPanel);

            _cmbBestCriteria.SelectedIndexChanged += (s, e) => UpdateBestHighlight();
            _cmbDetailMethod.SelectedIndexChanged += (s, e) => UpdateDetailView();
        }

        /// <summary>
        /// Criteria bar on top, a fixed-height comparison list below it, and the chart panel
        /// filling the rest of the tab.
        /// </summary>
        private void BuildSummaryTab()
        {
            var criteriaPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 38,
                Padding = new Padding(10, 8, 10, 5)
            };
            criteriaPanel.Controls.Add(new Label { Text = "最划算判定:", Left = 10, Top = 10, Width = 80, AutoSize = false });
            _cmbBestCriteria = new ComboBox { Left = 90, Top = 7, Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
            // The item indices drive the switch in UpdateBestHighlight: 0 is total interest, 1 is
            // first-month payment and 2 is average monthly payment; reordering these items changes
            // the criterion chosen.
            _cmbBestCriteria.Items.AddRange(new object[] { "总利息最低", "首月月供最低", "平均月供最低" });
            _cmbBestCriteria.SelectedIndex = 0;
            criteriaPanel.Controls.Add(_cmbBestCriteria);
            _lblBestResult = new Label { Left = 270, Top = 10, AutoSize = true, ForeColor = Color.FromArgb(0, 150, 80), Font = new Font("微软雅黑", 9f, FontStyle.Bold) };
            criteriaPanel.Controls.Add(_lblBestResult);

            // Row i of this list always corresponds to _currentResults[i]; UpdateBestHighlight
            // relies on that to highlight by index.
            _lvSummary = new ListView
            {
                Dock = DockStyle.Top,
                Height = 160,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                MultiSelect = false
            };
            _lvSummary.Columns.Add("还款方式", 110);
            _lvSummary.Columns.Add("贷款本金", 100, HorizontalAlignment.Right);
            _lvSummary.Columns.Add("还款总额", 100, HorizontalAlignment.Right);
            _lvSummary.Columns.Add("总利息", 100, HorizontalAlignment.Right);
            _lvSummary.Columns.Add("首月还款", 100, HorizontalAlignment.Right);
            _lvSummary.Columns.Add("末月还款", 100, HorizontalAlignment.Right);
            _lvSummary.Columns.Add("平均月供", 100, HorizontalAlignment.Right);
            _lvSummary.Columns.Add("期数", 60, HorizontalAlignment.Right);

            _pnlChart = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10, 5, 10, 10)
            };
            // The chart is not stored anywhere; it is redrawn from _currentResults on each Paint.
            _pnlChart.Paint += OnChartPaint;
            // Bar sizes depend on ClientRectangle, so any resize must trigger a full repaint or
            // stale bars remain.
            _pnlChart.Resize += (s, e) => _pnlChart.Invalidate();

            // Fill control added before the Top-docked ones so it gets only the leftover space.
            _tabSummary.Controls.Add(_pnlChart);
            _tabSummary.Controls.Add(_lvSummary);
            _tabSummary.Controls.Add(criteriaPanel);
        }

        /// <summary>
        /// Method selector above a full-size schedule list for the chosen repayment method.
        /// </summary>
        private void BuildDetailTab()
        {
            var topPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                Padding = new Padding(10, 8, 10, 5)
            };
            topPanel.Controls.Add(new Label { Text = "选择还款方式:", Left = 10, Top = 10, Width = 90 });
            _cmbDetailMethod = new ComboBox { Left = 105, Top = 7, Width = 180, DropDownStyle = ComboBoxStyle.DropDownList };
            // These five entries are matched by position to _currentResults, not by name, so their
            // order must follow CalcAll's result order.
            _cmbDetailMethod.Items.AddRange(new object[] { "等额本金", "等额本息", "等本等息", "逐笔还息一次还本", "一次性还本付息" });
            _cmbDetailMethod.SelectedIndex = 0;
            topPanel.Controls.Add(_cmbDetailMethod);

            _lvDetail = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                MultiSelect = false
            };
            _lvDetail.Columns.Add("期数", 70, HorizontalAlignment.Right);
            _lvDetail.Columns.Add("每期还款额", 110, HorizontalAlignment.Right);
            _lvDetail.Columns.Add("本金部分", 110, HorizontalAlignment.Right);
            _lvDetail.Columns.Add("利息部分", 110, HorizontalAlignment.Right);
            _lvDetail.Columns.Add("剩余本金", 120, HorizontalAlignment.Right);

            _tabDetail.Controls.Add(_lvDetail);
            _tabDetail.Controls.Add(topPanel);
        }

        /// <summary>
        /// Buttons for load, delete and clear above the history list.
        /// </summary>
        private void BuildHistoryTab()
        {
            var btnPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                Padding = new Padding(10, 8, 10, 5)
            };
            _btnLoadHistory = new Button { Left = 10, Top = 7, Width = 90, Height = 26, Text = "载入所选" };
            _btnLoadHistory.Click += OnLoadHistory;
            _btnDeleteHistory = new Button { Left = 110, Top = 7, Width = 90, Height = 26, Text = "删除所选" };
            _btnDeleteHistory.Click += OnDeleteHistory;
            _btnClearHistory = new Button { Left = 210, Top = 7, Width = 90, Height = 26, Text = "清空全部" };
            _btnClearHistory.Click += OnClearHistory;
            btnPanel.Controls.Add(_btnLoadHistory);
            btnPanel.Controls.Add(_btnDeleteHistory);
            btnPanel.Controls.Add(_btnClearHistory);

            _lvHistory = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                MultiSelect = false
            };
            // Only the inputs and the total interest of two methods are shown, because
            // LoanHistoryRecord stores only those values.
            _lvHistory.Columns.Add("时间", 150);
            _lvHistory.Columns.Add("本金", 100, HorizontalAlignment.Right);
            _lvHistory.Columns.Add("利率", 80, HorizontalAlignment.Right);
            _lvHistory.Columns.Add("利率单位", 70);
            _lvHistory.Columns.Add("期限", 60, HorizontalAlignment.Right);
            _lvHistory.Columns.Add("期限单位", 60);
            _lvHistory.Columns.Add("等额本息总利息", 110, HorizontalAlignment.Right);
            _lvHistory.Columns.Add("等额本金总利息", 110, HorizontalAlignment.Right);
            // Double-clicking a row does the same as the load button, including the "select a
            // record first" prompt when nothing is selected.
            _lvHistory.DoubleClick += (s, e) => OnLoadHistory(s, e);

            _tabHistory.Controls.Add(_lvHistory);
            _tabHistory.Controls.Add(btnPanel);
        }

        /// <summary>
        /// Recalculates all methods from the current inputs and refreshes every view. An unparsable
        /// or non-positive principal makes it return silently, leaving the previous results and
        /// views in place. Any exception from the calculation or the view updates is swallowed, so
        /// views may be partly updated.
        /// </summary>
        private void DoCalc()
        {
            // Guard for calls made before InitializeComponent has created the controls.
            if (_txtPrincipal == null) return;

            decimal principal;
            // NumberStyles.Any with the current culture accepts group separators, so under a
            // culture using ',' for grouping the text "1,000,000" parses to 1000000.
            if (!decimal.TryParse(_txtPrincipal.Text, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.CurrentCulture, out principal) || principal <= 0)
                return;

            decimal rate = _numRate.Value;
            // Combo index 0 means annual/years; any other index is treated as monthly/months.
            RateUnit rateUnit = _cmbRateUnit.SelectedIndex == 0 ? RateUnit.Annual : RateUnit.Monthly;
            int term = (int)_numTerm.Value;
            TermUnit termUnit = _cmbTermUnit.SelectedIndex == 0 ? TermUnit.Year : TermUnit.Month;

            if (term <= 0) return;

            try
            {
                // The list is replaced whole. UpdateBestHighlight must run after UpdateSummaryView
                // because it styles the freshly created rows.
                _currentResults = LoanCalculator.CalcAll(principal, rate, rateUnit, term, termUnit);
                UpdateSummaryView();
                UpdateDetailView();
                UpdateBestHighlight();
                _pnlChart.Invalidate();
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Rebuilds one row per result in result order; Tag keeps the method value, and amounts use
        /// the current culture's N2 format.
        /// </summary>
        private void UpdateSummaryView()
        {
            _lvSummary.Items.Clear();
            foreach (var r in _currentResults)
            {
                var item = new ListViewItem(r.MethodName);
                item.Tag = r.Method;
                item.SubItems.Add(r.Principal.ToString("N2"));
                item.SubItems.Add(r.TotalPayment.ToString("N2"));
                item.SubItems.Add(r.TotalInterest.ToString("N2"));
                item.SubItems.Add(r.FirstMonthPayment.ToString("N2"));
                item.SubItems.Add(r.LastMonthPayment.ToString("N2"));
                item.SubItems.Add(r.AverageMonthlyPayment.ToString("N2"));
                item.SubItems.Add(r.Periods.ToString());
                _lvSummary.Items.Add(item);
            }
        }

        /// <summary>
        /// Shows the schedule of the result at the combo's index. If no calculation has succeeded
        /// yet, the index is out of range and the list is left empty.
        /// </summary>
        private void UpdateDetailView()
        {
            _lvDetail.Items.Clear();
            int idx = _cmbDetailMethod.SelectedIndex;
            if (idx < 0 || idx >= _currentResults.Count) return;
            var schedule = _currentResults[idx].Schedule;
            foreach (var s in schedule)
            {
                var item = new ListViewItem(s.Period.ToString());
                item.SubItems.Add(s.Payment.ToString("N2"));
                item.SubItems.Add(s.Principal.ToString("N2"));
                item.SubItems.Add(s.Interest.ToString("N2"));
                item.SubItems.Add(s.RemainingPrincipal.ToString("N2"));
                _lvDetail.Items.Add(item);
            }
        }

        /// <summary>
        /// Picks the result with the smallest key for the chosen criterion and highlights its
        /// summary row. The scan uses a strict '&lt;', so on a tie the earliest result in list
        /// order wins. If every key equals decimal.MaxValue, index 0 is kept.
        /// </summary>
        private void UpdateBestHighlight()
        {
            if (_currentResults == null || _currentResults.Count == 0) return;

            int bestIdx = 0;
            int criteria = _cmbBestCriteria.SelectedIndex;
            Func<LoanCalcResult, decimal> sortKey;
            switch (criteria)
            {
                case 1:
                    // A zero first payment is mapped to decimal.MaxValue so such a method never
                    // wins this criterion. For example, first payments of 0, 5000 and 4000 give
                    // keys Max, 5000 and 4000, so index 2 is chosen.
                    sortKey = r => r.FirstMonthPayment == 0 ? decimal.MaxValue : r.FirstMonthPayment;
                    break;
                case 2:
                    sortKey = r => r.AverageMonthlyPayment;
                    break;
                default:
                    sortKey = r => r.TotalInterest;
                    break;
            }

            decimal bestVal = decimal.MaxValue;
            for (int i = 0; i < _currentResults.Count; i++)
            {
                var v = sortKey(_currentResults[i]);
                if (v < bestVal)
                {
                    bestVal = v;
                    bestIdx = i;
                }
            }

            var best = _currentResults[bestIdx];
            // The label repeats the chosen criterion's text, but always quotes the winner's total
            // interest whatever the criterion.
            string label = _cmbBestCriteria.SelectedItem.ToString();
            _lblBestResult.Text = string.Format("按「{0}」最划算：{1}（总利息 {2:N2} 元）",
                label, best.MethodName, best.TotalInterest);

            // Every row is reset to white and the normal font before the winner is styled, so a
            // previous highlight never lingers after the criterion or inputs change.
            Color hlColor = Color.FromArgb(255, 248, 215);
            foreach (ListViewItem item in _lvSummary.Items)
            {
                item.BackColor = Color.White;
                item.Font = _lvSummary.Font;
            }
            // Guards against the summary list holding fewer rows than results, for example if
            // UpdateSummaryView failed midway.
            if (bestIdx < _lvSummary.Items.Count)
            {
                _lvSummary.Items[bestIdx].BackColor = hlColor;
                _lvSummary.Items[bestIdx].Font = new Font(_lvSummary.Font, FontStyle.Bold);
            }
        }

        /// <summary>
        /// Draws one stacked bar per result, with principal at the bottom and interest on top.
        /// Heights are scaled so the largest total payment fills the chart height. For example,
        /// chartH = 200 and a max total of 1,600,000: a result totalling 1,200,000 with 200,000
        /// interest gets totalH 150 and interestH 25. principalH is then 125.
        /// </summary>
        private void OnChartPaint(object sender, PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle rc = _pnlChart.ClientRectangle;

            int leftMargin = 60;
            int rightMargin = 20;
            int topMargin = 20;
            int bottomMargin = 40;

            int chartW = rc.Width - leftMargin - rightMargin;
            int chartH = rc.Height - topMargin - bottomMargin;
            // Skips drawing when the panel is too small to hold a meaningful chart or there is
            // nothing to draw.
            if (chartW < 50 || chartH < 30 || _currentResults == null || _currentResults.Count == 0)
                return;

            decimal maxValue = 0;
            foreach (var r in _currentResults)
            {
                if (r.TotalPayment > maxValue) maxValue = r.TotalPayment;
            }
            // Avoids dividing by zero in the height ratios below.
            if (maxValue == 0) return;

            Color principalColor = Color.FromArgb(91, 155, 213);
            Color interestColor = Color.FromArgb(237, 170, 90);
            Color borderP = Color.FromArgb(66, 122, 173);
            Color borderI = Color.FromArgb(201, 133, 58);

            int count = _currentResults.Count;
            int spacing = 18;
            // Splits the width into equal bars separated by count + 1 gaps, never narrower than 16
            // px. For example, chartW = 800 and 5 results gives (800 − 108) / 5 = 138 px.
            int barWidth = Math.Max(16, (chartW - spacing * (count + 1)) / count);

            for (int i = 0; i < count; i++)
            {
                var r = _currentResults[i];
                // The first bar starts one gap right of the left margin; each later bar moves by
                // one bar width plus one gap.
                int xStart = leftMargin + spacing + i * (barWidth + spacing);

                // The decimal ratio is converted to double before scaling, and the result is
                // truncated to whole pixels.
                int totalH = (int)(chartH * (double)(r.TotalPayment / maxValue));
                int interestH = (int)(chartH * (double)(r.TotalInterest / maxValue));
                // Principal height is taken as the difference so the two segments always add up
                // exactly to the truncated total height.
                int principalH = totalH - interestH;

                int baseY = topMargin + chartH;

                // Y grows downward, so the principal segment sits on the baseline and the interest
                // segment is stacked directly above it.
                int pY = baseY - principalH;
                int iY = pY - interestH;

                using (var brush = new SolidBrush(principalColor))
                    g.FillRectangle(brush, xStart, pY, barWidth, principalH);
                using (var pen = new Pen(borderP))
                    g.DrawRectangle(pen, xStart, pY, barWidth - 1, principalH - 1);

                using (var brush = new SolidBrush(interestColor))
                    g.FillRectangle(brush, xStart, iY, barWidth, interestH);
                using (var pen = new Pen(borderI))
                    g.DrawRectangle(pen, xStart, iY, barWidth - 1, interestH - 1);

                // Value label in units of ten thousand with two decimals; 1,234,567 becomes
                // "123.46" plus the unit character, centred above the bar.
                string valLabel = (r.TotalPayment / 10000m).ToString("0.00") + "万";
                var valSize = g.MeasureString(valLabel, this.Font);
                using (var brush = new SolidBrush(Color.Black))
                    g.DrawString(valLabel, this.Font, brush, xStart + barWidth / 2 - valSize.Width / 2f, iY - valSize.Height - 3);

                using (var brush = new SolidBrush(Color.DimGray))
                {
                    var nSize = g.MeasureString(r.MethodName, this.Font);
                    // Method name centred under the bar, 5 px below the axis line.
                    g.DrawString(r.MethodName, this.Font, brush, xStart + barWidth / 2 - nSize.Width / 2f, topMargin + chartH + 5);
                }
            }

            using (var pen = new Pen(Color.Gray))
                g.DrawLine(pen, leftMargin, topMargin + chartH, rc.Width - rightMargin, topMargin + chartH);

            using (var brush = new SolidBrush(Color.DimGray))
                g.DrawString("金额（元）", this.Font, brush, leftMargin - 55, topMargin);

            // Legend row sits below the method names, with two swatches 90 px apart starting at
            // the left margin.
            int legendY = topMargin + chartH + 22;
            int startX = leftMargin;
            DrawLegendItem(g, startX, legendY, principalColor, "本金");
            startX += 90;
            DrawLegendItem(g, startX, legendY, interestColor, "利息");
        }

        /// <summary>
        /// Draws a 14×12 swatch followed by its caption. With hatch set, a diagonal-cross hatch
        /// with a border is drawn instead of a solid fill; both calls in this class use the solid
        /// form.
        /// </summary>
        private void DrawLegendItem(Graphics g, int x, int y, Color c, string text, bool hatch = false)
        {
            Rectangle rc = new Rectangle(x, y + 1, 14, 12);
            if (hatch)
            {
                using (var brush = new HatchBrush(HatchStyle.DiagonalCross, c, Color.White))
                    g.FillRectangle(brush, rc);
                using (var pen = new Pen(c))
                    g.DrawRectangle(pen, rc.X, rc.Y, rc.Width - 1, rc.Height - 1);
            }
            else
            {
                using (var brush = new SolidBrush(c))
                    g.FillRectangle(brush, rc);
            }
            using (var brush = new SolidBrush(Color.DimGray))
                g.DrawString(text, this.Font, brush, x + 18, y);
        }

        /// <summary>
        /// Writes the results into a new workbook of the host Excel instance. It creates a
        /// comparison sheet with a title, header row, one row per result and explanatory notes.
        /// Then it appends one schedule sheet per result in result order. Any failure, such as a
        /// rejected sheet name, is reported in a message box, and the partly filled workbook stays
        /// open.
        /// </summary>
        private void OnExportExcel(object sender, EventArgs e)
        {
            if (_currentResults == null || _currentResults.Count == 0)
            {
                MessageBox.Show("没有可导出的数据", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                var wb = _excelApp.Workbooks.Add();

                // A new workbook's first sheet is reused for the summary; the title goes in row 1,
                // the headers in row 3 and the data from row 4.
                var ws = (Excel.Worksheet)wb.Worksheets[1];
                ws.Name = "方案对比汇总";

                int row = 1;
                var r1 = ws.Cells[row, 1];
                r1.Value = "贷款计算方案对比表";
                r1.Font.Size = 14;
                r1.Font.Bold = true;
                row += 2;

                string[] headers = { "还款方式", "贷款本金(元)", "还款总额(元)", "总利息(元)",
                    "首月还款(元)", "末月还款(元)", "平均月供(元)", "期数" };
                for (int i = 0; i < headers.Length; i++)
                {
                    var cell = ws.Cells[row, i + 1];
                    cell.Value = headers[i];
                    cell.Font.Bold = true;
                    cell.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;
                }
                row++;

                foreach (var r in _currentResults)
                {
                    ws.Cells[row, 1] = r.MethodName;
                    // Amounts are written as double values; columns 2 to 7 then get a two-decimal,
                    // thousands-separated number format.
                    ws.Cells[row, 2] = (double)r.Principal;
                    ws.Cells[row, 3] = (double)r.TotalPayment;
                    ws.Cells[row, 4] = (double)r.TotalInterest;
                    ws.Cells[row, 5] = (double)r.FirstMonthPayment;
                    ws.Cells[row, 6] = (double)r.LastMonthPayment;
                    ws.Cells[row, 7] = (double)r.AverageMonthlyPayment;
                    ws.Cells[row, 8] = r.Periods;
                    for (int c = 2; c <= 7; c++)
                        ((Excel.Range)ws.Cells[row, c]).NumberFormat = "#,##0.00";
                    row++;
                }

                // One blank row separates the data from the notes block.
                row++;
                var noteCell = ws.Cells[row, 1];
                noteCell.Value = "说明：";
                noteCell.Font.Bold = true;
                row++;
                ws.Cells[row, 1] = "1. 等额本金：每月还款本金相同，利息逐月递减，总利息较少";
                row++;
                ws.Cells[row, 1] = "2. 等额本息：每月还款总额相同，前期利息占比大、本金占比小";
                row++;
                ws.Cells[row, 1] = "3. 逐笔还息一次还本：每月只还利息，到期一次性归还本金";
                row++;
                ws.Cells[row, 1] = "4. 一次性还本付息：到期一次性归还本金和全部利息";

                // Auto-fit runs after all rows are written so widths account for every value.
                for (int c = 1; c <= 8; c++)
                    ws.Columns[c].AutoFit();

                foreach (var r in _currentResults)
                {
                    // Passing Type.Missing for Before and the current last sheet for After appends
                    // each new sheet at the end, keeping sheets in result order.
                    var ws2 = (Excel.Worksheet)wb.Worksheets.Add(
                        Type.Missing, wb.Worksheets[wb.Worksheets.Count]);
                    // The sheet name is the method name, so method names must be valid and
                    // distinct Excel sheet names or the export stops with an error.
                    ws2.Name = r.MethodName;

                    int r2 = 1;
                    var title = ws2.Cells[r2, 1];
                    title.Value = r.MethodName + "还款计划表";
                    title.Font.Size = 14;
                    title.Font.Bold = true;
                    r2 += 2;

                    string[] sh = { "期数", "每期还款额(元)", "本金部分(元)", "利息部分(元)", "剩余本金(元)" };
                    for (int i = 0; i < sh.Length; i++)
                    {
                        var cell = ws2.Cells[r2, i + 1];
                        cell.Value = sh[i];
                        cell.Font.Bold = true;
                        cell.HorizontalAlignment = Excel.XlHAlign.xlHAlignCenter;
                    }
                    r2++;

                    foreach (var item in r.Schedule)
                    {
                        ws2.Cells[r2, 1] = item.Period;
                        ws2.Cells[r2, 2] = (double)item.Payment;
                        ws2.Cells[r2, 3] = (double)item.Principal;
                        ws2.Cells[r2, 4] = (double)item.Interest;
                        ws2.Cells[r2, 5] = (double)item.RemainingPrincipal;
                        for (int c = 2; c <= 5; c++)
                            ((Excel.Range)ws2.Cells[r2, c]).NumberFormat = "#,##0.00";
                        r2++;
                    }

                    // The total row follows one blank row. Its sums come from the result's own
                    // totals rather than being added up from the schedule rows.
                    r2++;
                    var totalCell = ws2.Cells[r2, 1];
                    totalCell.Value = "合计";
                    totalCell.Font.Bold = true;
                    ws2.Cells[r2, 2] = (double)r.TotalPayment;
                    ws2.Cells[r2, 3] = (double)r.Principal;
                    ws2.Cells[r2, 4] = (double)r.TotalInterest;
                    for (int c = 2; c <= 4; c++)
                    {
                        var tc = ws2.Cells[r2, c];
                        tc.NumberFormat = "#,##0.00";
                        tc.Font.Bold = true;
                    }

                    for (int c = 1; c <= 5; c++)
                        ws2.Columns[c].AutoFit();
                }

                ((Excel.Worksheet)wb.Worksheets[1]).Activate();
                // Activating the first sheet afterwards brings the user back to the comparison
                // table.
                MessageBox.Show("导出完成", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reads the history file if it exists. A missing file keeps the empty list. Any read or
        /// parse error replaces the list with an empty one without telling the user.
        /// </summary>
        private void LoadHistory()
        {
            try
            {
                if (!File.Exists(HistoryFilePath)) return;
                string json = File.ReadAllText(HistoryFilePath);
                _history = ParseHistoryJson(json);
                RefreshHistoryView();
            }
            catch
            {
                _history = new List<LoanHistoryRecord>();
            }
        }

        /// <summary>
        /// Rewrites the whole file from _history, creating the folder first if needed. Any I/O
        /// error is discarded here, and the in-memory list keeps its changes either way.
        /// </summary>
        private void SaveHistoryFile()
        {
            try
            {
                string dir = Path.GetDirectoryName(HistoryFilePath);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                string json = SerializeHistoryJson(_history);
                File.WriteAllText(HistoryFilePath, json);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Hand-builds a JSON array with one object per line that ParseHistoryJson can read back.
        /// Decimals use the invariant culture, enums are written as integers and the time has no
        /// zone. An entry looks like {"Time":"2000-01-01
        /// 00:00:00","Principal":1000000,"Rate":4.2,"RateUnit":0,...}. An empty list produces the
        /// brackets with a blank line between them.
        /// </summary>
        private static string SerializeHistoryJson(List<LoanHistoryRecord> list)
        {
            var items = new List<string>();
            foreach (var h in list)
            {
                items.Add("  {" +
                    "\"Time\":\"" + h.Time.ToString("yyyy-MM-dd HH:mm:ss") + "\"," +
                    "\"Principal\":" + h.Principal.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                 "\"Rate\":" + h.Rate.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                    "\"RateUnit\":" + (int)h.RateUnit + "," +
                    "\"Term\":" + h.Term + "," +
                    "\"TermUnit\":" + (int)h.TermUnit + "," +
                    "\"EqualPrincipalInterest\":" + h.EqualPrincipalInterest.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," +
                    "\"EqualPrincipal\":" + h.EqualPrincipal.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    "}");
            }
            return "[\r\n" + string.Join(",\r\n", items) + "\r\n]";
        }

        /// <summary>
        /// One saved calculation: the inputs plus the total interest of the EqualPrincipalInterest
        /// and EqualPrincipal methods.
        /// </summary>
        class LoanHistoryRecord
        {
public DateTime Time { get; set; }
            public decimal Principal { get; set; }
            public decimal Rate { get; set; }
            public RateUnit RateUnit { get; set; }
            public int Term { get; set; }
            public TermUnit TermUnit { get; set; }
            public decimal EqualPrincipalInterest { get; set; }
            public decimal EqualPrincipal { get; set; }
        }

        /// <summary>
        /// Character scanner for the format SerializeHistoryJson emits, not a general JSON parser.
        /// Each '{' starts a record. Inside it, quoted keys are paired with either a quoted value,
        /// read up to the next quote with no escape handling, or raw text up to the next ',' or
        /// '}'. Every '{' yields a record, even an empty one. Absent or unparsable fields keep
        /// their defaults, e.g. Time stays DateTime.MinValue.
        /// </summary>
        private static List<LoanHistoryRecord> ParseHistoryJson(string json)
        {
            var result = new List<LoanHistoryRecord>();
            if (string.IsNullOrWhiteSpace(json)) return result;

            var dict = new Dictionary<string, string>();
            int i = 0;
            while (i < json.Length)
            {
                if (json[i] == '{')
                {
                    dict.Clear();
                    i++;
                    // Tracing {"Term":30,"TermUnit":0}: key Term, then raw value "30" ends at ','.
                    // The search for the next quote skips that comma and finds TermUnit, whose
                    // value "0" ends at '}', which ends this loop.
                    while (i < json.Length && json[i] != '}')
                    {
                        int ks = json.IndexOf('"', i);
                        if (ks < 0) break;
                        int ke = json.IndexOf('"', ks + 1);
                        if (ke < 0) break;
                        string key = json.Substring(ks + 1, ke - ks - 1);

                        // IndexOf returns −1 when no colon remains, making vs 0, which stops the
                        // record.
                        int vs = json.IndexOf(':', ke) + 1;
                        if (vs <= 0) break;
                        while (vs < json.Length && char.IsWhiteSpace(json[vs])) vs++;

                        string val;
                        if (vs < json.Length && json[vs] == '"')
                        {
                            int ve = json.IndexOf('"', vs + 1);
                            if (ve < 0) break;
                            val = json.Substring(vs + 1, ve - vs - 1);
                            i = ve + 1;
                        }
                        else
                        {
                            // Unquoted values, such as numbers, run to the next comma or closing
                            // brace and are trimmed of surrounding whitespace.
                            int ve = vs;
                            while (ve < json.Length && json[ve] != ',' && json[ve] != '}') ve++;
                            val = json.Substring(vs, ve - vs).Trim();
                            i = ve;
                        }
                        dict[key] = val;
                    }

                    var rec = new LoanHistoryRecord();
                    if (dict.ContainsKey("Time"))
                    {
                        DateTime dt;
                        // Only the exact serialized format is accepted.
                        if (DateTime.TryParseExact(dict["Time"], "yyyy-MM-dd HH:mm:ss",
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out dt))
                            rec.Time = dt;
                    }
                    if (dict.ContainsKey("Principal"))
                    {
                        decimal v;
                        if (decimal.TryParse(dict["Principal"], System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out v))
                            rec.Principal = v;
                    }
                    if (dict.ContainsKey("Rate"))
                    {
                        decimal v;
                        if (decimal.TryParse(dict["Rate"], System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out v))
                            rec.Rate = v;
                    }
                    if (dict.ContainsKey("RateUnit"))
                    {
                        int v;
                        // Any integer is cast to the enum unchecked. The display and load code
                        // treat every value other than Annual as monthly.
                        if (int.TryParse(dict["RateUnit"], out v)) rec.RateUnit = (RateUnit)v;
                    }
                    if (dict.ContainsKey("Term"))
                    {
                        int v;
                        if (int.TryParse(dict["Term"], out v)) rec.Term = v;
                    }
                    if (dict.ContainsKey("TermUnit"))
                    {
                        int v;
                        // As with RateUnit, every value other than Year is later shown and loaded
                        // as months.
                        if (int.TryParse(dict["TermUnit"], out v)) rec.TermUnit = (TermUnit)v;
                    }
                    if (dict.ContainsKey("EqualPrincipalInterest"))
                    {
                        decimal v;
                        if (decimal.TryParse(dict["EqualPrincipalInterest"], System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out v))
                            rec.EqualPrincipalInterest = v;
                    }
                    if (dict.ContainsKey("EqualPrincipal"))
                    {
                        decimal v;
                        if (decimal.TryParse(dict["EqualPrincipal"], System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out v))
                            rec.EqualPrincipal = v;
                    }

                    result.Add(rec);
                    // Steps past the closing brace so the outer loop continues after this record.
                    if (i < json.Length && json[i] == '}') i++;
                }
                else
                {
                    i++;
                }
            }
            return result;
        }

        /// <summary>
        /// Lists records newest first, whatever their order in _history. Tag holds the record
        /// itself, so load and delete work on the object rather than the row position.
        /// </summary>
        private void RefreshHistoryView()
        {
            _lvHistory.Items.Clear();
            foreach (var h in _history.OrderByDescending(h2 => h2.Time))
            {
                var item = new ListViewItem(h.Time.ToString("yyyy-MM-dd HH:mm:ss"));
                item.Tag = h;
                item.SubItems.Add(h.Principal.ToString("N2"));
                item.SubItems.Add(h.Rate.ToString());
                item.SubItems.Add(h.RateUnit == RateUnit.Annual ? "年利率" : "月利率");
                item.SubItems.Add(h.Term.ToString());
                item.SubItems.Add(h.TermUnit == TermUnit.Year ? "年" : "月");
                item.SubItems.Add(h.EqualPrincipalInterest.ToString("N2"));
                item.SubItems.Add(h.EqualPrincipal.ToString("N2"));
                _lvHistory.Items.Add(item);
            }
        }

        /// <summary>
        /// Saves the current calculation as a new record. The inputs are read from the controls at
        /// save time, while the two interest totals come from the last DoCalc. A method missing
        /// from the results is stored as 0.
        /// </summary>
        private void OnSaveHistory(object sender, EventArgs e)
        {
            if (_currentResults == null || _currentResults.Count == 0) return;
            try
            {
                RateUnit rateUnit = _cmbRateUnit.SelectedIndex == 0 ? RateUnit.Annual : RateUnit.Monthly;
                TermUnit termUnit = _cmbTermUnit.SelectedIndex == 0 ? TermUnit.Year : TermUnit.Month;

                decimal p;
                if (!decimal.TryParse(_txtPrincipal.Text, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.CurrentCulture, out p) || p <= 0)
                    return;

                var pmi = _currentResults.FirstOrDefault(r => r.Method == LoanCalcMethod.EqualPrincipalInterest);
                var pp = _currentResults.FirstOrDefault(r => r.Method == LoanCalcMethod.EqualPrincipal);

                var record = new LoanHistoryRecord
                {
                    Time = DateTime.Now,
                    Principal = p,
                    Rate = _numRate.Value,
                    RateUnit = rateUnit,
                    Term = (int)_numTerm.Value,
                    TermUnit = termUnit,
                    EqualPrincipalInterest = pmi != null ? pmi.TotalInterest : 0,
                    EqualPrincipal = pp != null ? pp.TotalInterest : 0
                };
                // Inserted at the front, then the file is rewritten and the list redrawn.
                _history.Insert(0, record);
                SaveHistoryFile();
                RefreshHistoryView();
                MessageBox.Show("已保存到历史记录", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Copies the selected record back into the input controls and switches to the comparison
        /// tab; it does not recalculate, so results update only when the user presses the calculate
        /// button.
        /// </summary>
        private void OnLoadHistory(object sender, EventArgs e)
        {
            if (_lvHistory.SelectedItems.Count == 0)
            {
                MessageBox.Show("请先选择一条历史记录", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var item = _lvHistory.SelectedItems[0];
            var rec = item.Tag as LoanHistoryRecord;
            if (rec == null) return;

            // Written with the current culture, matching the current-culture parse in DoCalc.
            _txtPrincipal.Text = rec.Principal.ToString();
            // NumericUpDown.Value throws when set outside Minimum..Maximum, so stored values are
            // clamped; a rate of 150 becomes 100.
            _numRate.Value = rec.Rate < _numRate.Minimum ? _numRate.Minimum : (rec.Rate > _numRate.Maximum ? _numRate.Maximum : rec.Rate);
            _cmbRateUnit.SelectedIndex = rec.RateUnit == RateUnit.Annual ? 0 : 1;
            // Same clamping for the term: a stored 400 becomes 360 and 0 becomes 1.
            int t = rec.Term < (int)_numTerm.Minimum ? (int)_numTerm.Minimum : (rec.Term > (int)_numTerm.Maximum ? (int)_numTerm.Maximum : rec.Term);
            _numTerm.Value = t;
            _cmbTermUnit.SelectedIndex = rec.TermUnit == TermUnit.Year ? 0 : 1;

            _tabMain.SelectedTab = _tabSummary;
        }

        /// <summary>
        /// Removes the selected record by reference after confirmation, then rewrites the file and
        /// redraws the list.
        /// </summary>
        private void OnDeleteHistory(object sender, EventArgs e)
        {
            if (_lvHistory.SelectedItems.Count == 0) return;
            var item = _lvHistory.SelectedItems[0];
            var rec = item.Tag as LoanHistoryRecord;
            if (rec == null) return;

            if (MessageBox.Show("确定删除所选记录？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            _history.Remove(rec);
            SaveHistoryFile();
            RefreshHistoryView();
        }

        /// <summary>
        /// Clears every record after confirmation; with an empty history it returns at once without
        /// asking.
        /// </summary>
        private void OnClearHistory(object sender, EventArgs e)
        {
            if (_history.Count == 0) return;
            if (MessageBox.Show("确定清空全部历史记录？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            _history.Clear();
            SaveHistoryFile();
            RefreshHistoryView();
        }
    }
}
