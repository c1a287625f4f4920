/*
 * Builds a WinForms dialog for Excel financial-ratio analysis: one row per statement item, each
 * with a value box, a cell picker and a saved cell address. Every item is known by one canonical
 * key, used in _financialData, the text boxes, the address map and the config file. Addresses load
 * from a per-user text file before the panel is built, are read back from the active workbook when
 * the dialog is shown or on request, and are saved on close. CalculateAllRatios re-parses every
 * value box, fills the results ListView, and WriteResultsToExcel copies that ListView into a
 * dedicated worksheet.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ExcelMergePlugin
{
    public class FinancialRatioDialog : Form
    {
        /// <summary>
        /// Selection and ActiveWorkbook are looked up on this instance at each call and never
        /// cached, so each action works on whatever is active in Excel at that moment.
        /// </summary>
        private readonly Microsoft.Office.Interop.Excel.Application _excelApp;

        /// <summary>
        /// Keyed by canonical data key; only keys that have a row in the panel get an entry, so
        /// keys such as 实收资本 or 所得税费用 live in _financialData without any box.
        /// </summary>
        private Dictionary<string, TextBox> _dataTextBoxes = new Dictionary<string, TextBox>();
        private Dictionary<string, TextBox> _addrTextBoxes = new Dictionary<string, TextBox>();
        /// <summary>
        /// Seeded with 0 for every keyword key and every prior-period key, then kept in step with
        /// the value boxes by their TextChanged handlers; GetData falls back to 0 for any key not
        /// present.
        /// </summary>
        private Dictionary<string, double> _financialData = new Dictionary<string, double>();
        /// <summary>
        /// Holds "SheetName!A1"-style addresses per data key; filled by LoadConfig before the panel
        /// is built, so AddDataRow can show a stored address as soon as its row is created.
        /// </summary>
        private Dictionary<string, string> _cellAddresses = new Dictionary<string, string>();

        private Panel _pnlDataDetail;
        private ListView _lvResults;
        private Button _btnCalc;
        private Button _btnWriteExcel;
        private Button _btnReset;

        private static readonly string ConfigDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DrareNo");
        /// <summary>
        /// One line per item in the form key|address, written as UTF-8.
        /// </summary>
        private static readonly string ConfigFile = Path.Combine(ConfigDir, "FinancialRatioConfig.txt");

        /// <summary>
        /// Each key is the canonical name used everywhere else, and each array holds its synonyms,
        /// matched as substrings with spaces removed. Synonyms can sit inside other items' names,
        /// e.g. 资产合计 inside 流动资产合计, which ExtractFromSheet resolves by preferring the longer
        /// canonical key.
        /// </summary>
        private static readonly Dictionary<string, string[]> BalanceSheetKeywords = new Dictionary<string, string[]>
        {
            { "流动资产合计", new[]{ "流动资产合计", "流动资产总计", "流动资产总额" } },
            { "货币资金", new[]{ "货币资金", "现金及现金等价物" } },
            { "应收账款", new[]{ "应收账款", "应收票据及应收账款", "应收款项" } },
            { "存货", new[]{ "存货", "库存" } },
            { "固定资产", new[]{ "固定资产", "固定资产净值", "固定资产合计", "固定资产净额" } },
            { "资产总计", new[]{ "资产总计", "资产总额", "资产合计", "总资产" } },
            { "流动负债合计", new[]{ "流动负债合计", "流动负债总计", "流动负债总额" } },
            { "负债合计", new[]{ "负债合计", "负债总额", "负债总计", "总负债" } },
            { "所有者权益合计", new[]{ "所有者权益合计", "股东权益合计", "所有者权益总额", "股东权益总额", "净资产", "股东权益", "所有者权益", "所有者权益(或股东权益)合计" } },
            { "实收资本", new[]{ "实收资本", "股本", "注册资本" } },
            { "未分配利润", new[]{ "未分配利润" } }
        };

        private static readonly Dictionary<string, string[]> IncomeSheetKeywords = new Dictionary<string, string[]>
        {
            { "营业收入", new[]{ "营业收入", "主营业务收入", "销售收入", "营业总收入" } },
            { "营业成本", new[]{ "营业成本", "主营业务成本", "销售成本" } },
            { "税金及附加", new[]{ "税金及附加", "营业税金及附加" } },
            { "销售费用", new[]{ "销售费用", "营业费用" } },
            { "管理费用", new[]{ "管理费用" } },
            { "财务费用", new[]{ "财务费用" } },
            { "利息费用", new[]{ "利息费用", "利息支出" } },
            { "营业利润", new[]{ "营业利润" } },
            { "利润总额", new[]{ "利润总额", "税前利润" } },
            { "净利润", new[]{ "净利润", "税后利润" } },
            { "所得税费用", new[]{ "所得税费用", "所得税" } }
        };

        private static readonly Dictionary<string, string[]> CashFlowKeywords = new Dictionary<string, string[]>
        {
            { "经营活动现金净流量", new[]{ "经营活动产生的现金流量净额", "经营活动现金净流量", "经营活动产生的现金净额", "经营现金流量净额" } },
            { "投资活动现金净流量", new[]{ "投资活动产生的现金流量净额", "投资活动现金净流量" } },
            { "筹资活动现金净流量", new[]{ "筹资活动产生的现金流量净额", "筹资活动现金净流量" } }
        };

        /// <summary>
        /// Maps a current-period key to the key that holds its prior-period or opening value;
        /// ExtractFromSheet fills the mapped key from the prior column of the same row, and
        /// CalculateAllRatios uses it for the growth rates.
        /// </summary>
        private static readonly Dictionary<string, string> PriorKeyMap = new Dictionary<string, string>
        {
            { "营业收入", "营业收入_上期" },
            { "利润总额", "利润总额_上期" },
            { "净利润", "净利润_上期" },
            { "资产总计", "资产总计_期初" },
            { "所有者权益合计", "所有者权益合计_期初" }
        };

        /// <summary>
        /// Order matters: keys must exist before any TextChanged handler writes to them, and
        /// addresses must be loaded before InitializeComponent builds the rows that display them.
        /// </summary>
        public FinancialRatioDialog(Microsoft.Office.Interop.Excel.Application excelApp)
        {
            _excelApp = excelApp;
            InitDataDictionary();
            LoadConfig();
            InitializeComponent();
            // SaveConfig writes the whole address map, so cells picked but never saved with a
            // row's 保存 button are still persisted when the dialog closes.
            this.FormClosed += (s, e) => SaveConfig();
            // Shown fires after the form first appears; the silent read fills values from stored
            // addresses without showing any message, even on failure.
            this.Shown += (s, e) => ReadAllConfiguredCells(silent: true);
            ScreenHelper.Adapt(this);
        }

        /// <summary>
        /// Writing through the indexer makes repeated keys harmless; every canonical and prior key
        /// ends up present with value 0.
        /// </summary>
        private void InitDataDictionary()
        {
            foreach (var kvp in BalanceSheetKeywords)
                _financialData[kvp.Key] = 0;
            foreach (var kvp in IncomeSheetKeywords)
                _financialData[kvp.Key] = 0;
            foreach (var kvp in CashFlowKeywords)
                _financialData[kvp.Key] = 0;
            foreach (var kvp in PriorKeyMap)
                _financialData[kvp.Value] = 0;
        }

        /// <summary>
        /// Builds three areas: the scrollable data panel on the left, the results ListView on the
        /// right, and the calculate, write and reset buttons at the bottom. TopMost keeps the
        /// dialog above other windows while the user selects cells in Excel.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "财务指标比率分析";
            this.ClientSize = new Size(1080, 620);
            this.TopMost = true;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.Font = new Font("Microsoft YaHei UI", 9F);
            this.BackColor = Color.White;

            var leftPanel = new Panel
            {
                Location = new Point(10, 10),
                Size = new Size(480, 550),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            this.Controls.Add(leftPanel);

            var lblDataTitle = new Label
            {
                Text = "第一步：查看/修改财务数据（选取单元格自动取值）",
                Location = new Point(10, 8),
                AutoSize = true,
                Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 80, 140)
            };
            leftPanel.Controls.Add(lblDataTitle);

            var lblDataTitle2 = new Label
            {
                Text = "（选取后点保存，下次自动读取）",
                Location = new Point(10, 26),
                AutoSize = true,
                ForeColor = Color.Gray,
                Font = new Font("Microsoft YaHei UI", 8f)
            };
            leftPanel.Controls.Add(lblDataTitle2);

            var btnAutoRead = new Button
            {
                Text = "数据更新",
                Location = new Point(380, 22),
                Size = new Size(85, 22),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 8.5F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnAutoRead.FlatAppearance.BorderSize = 0;
            btnAutoRead.Click += (s, e) => ReadAllConfiguredCells(silent: false);
            leftPanel.Controls.Add(btnAutoRead);

            _pnlDataDetail = new Panel
            {
                Location = new Point(5, 50),
                Size = new Size(470, 494),
                AutoScroll = true,
                BackColor = Color.White
            };
            leftPanel.Controls.Add(_pnlDataDetail);

            BuildDataDetailPanel();

            var rightPanel = new Panel
            {
                Location = new Point(500, 10),
                Size = new Size(570, 550),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle
            };
            this.Controls.Add(rightPanel);

            var lblResultTitle = new Label
            {
                Text = "第二步：分析结果（含计算公式与过程）",
                Location = new Point(10, 8),
                AutoSize = true,
                Font = new Font("Microsoft YaHei UI", 9.5F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 80, 140)
            };
            rightPanel.Controls.Add(lblResultTitle);

            _lvResults = new ListView
            {
                Location = new Point(5, 32),
                Size = new Size(560, 513),
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                BackColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 8.5F),
                LabelEdit = false
            };
            _lvResults.Columns.Add("指标类别", 80, HorizontalAlignment.Left);
            _lvResults.Columns.Add("指标名称", 110, HorizontalAlignment.Left);
            _lvResults.Columns.Add("计算公式", 120, HorizontalAlignment.Left);
            _lvResults.Columns.Add("计算过程", 150, HorizontalAlignment.Left);
            _lvResults.Columns.Add("结果", 80, HorizontalAlignment.Right);
            rightPanel.Controls.Add(_lvResults);

            var bottomPanel = new Panel
            {
                Location = new Point(10, 570),
                Size = new Size(1060, 50),
                BackColor = Color.White
            };
            this.Controls.Add(bottomPanel);

            _btnCalc = new Button
            {
                Text = "开始计算分析",
                Location = new Point(320, 10),
                Size = new Size(140, 34),
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold)
            };
            _btnCalc.FlatAppearance.BorderSize = 0;
            _btnCalc.Click += (s, e) => CalculateAllRatios();
            bottomPanel.Controls.Add(_btnCalc);

            _btnWriteExcel = new Button
            {
                Text = "写入Excel",
                Location = new Point(480, 10),
                Size = new Size(120, 34),
                BackColor = Color.FromArgb(0, 150, 100),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold)
            };
            _btnWriteExcel.FlatAppearance.BorderSize = 0;
            _btnWriteExcel.Click += (s, e) => WriteResultsToExcel();
            bottomPanel.Controls.Add(_btnWriteExcel);

            _btnReset = new Button
            {
                Text = "重置数据",
                Location = new Point(620, 10),
                Size = new Size(120, 34),
                BackColor = Color.FromArgb(160, 160, 160),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold)
            };
            _btnReset.FlatAppearance.BorderSize = 0;
            _btnReset.Click += (s, e) => ResetAllData();
            bottomPanel.Controls.Add(_btnReset);
        }

        /// <summary>
        /// Rebuilds the data panel from scratch. The running y offset grows by 24 for each section
        /// header and by rowH + 2 = 26 for each row; with 4 sections and 25 rows, y ends at 96 +
        /// 650 = 746.
        /// </summary>
        private void BuildDataDetailPanel()
        {
            _pnlDataDetail.Controls.Clear();
            _dataTextBoxes.Clear();

            int y = 0;
            int labelW = 140;
            int txtW = 90;
            int btnW = 40;
            int addrW = 155;
            int rowH = 24;

            // The dataKey argument must match a key used in _financialData and GetData, otherwise
            // the row's value never reaches the ratio calculations.
            y = AddDataSection(_pnlDataDetail, "【资产负债表】", y);
            y = AddDataRow(_pnlDataDetail, "流动资产合计", "流动资产合计", y, labelW, txtW, btnW, addrW, rowH);
            y = AddDataRow(_pnlDataDetail, "货币资金", "货币资金", y, labelW, txtW, btnW, addrW, rowH);
            y = AddDataRow(_pnlDataDetail, "应收账款", "应收账款", y, labelW, txtW, btnW, addrW, rowH);
            y = AddDataRow(_pnlDataDetail, "存货", "存货", y, labelW, txtW, btnW, addrW, rowH);
            y = AddDataRow(_pnlDataDetail, "固定资产", "固定资产", y, labelW, txtW, btnW, addrW, rowH);
            y = AddDataRow(_pnlDataDetail, "资产总计", "资产总计", y, labelW, txtW, btnW, addrW, rowH);
            y = AddDataRow(_pnlDataDetail, "流动负债合计", "流动负债合计", y, labelW, txtW, btnW, addrW, rowH);
            y = AddDataRow(_pnlDataDetail, "负债合计", "负债合计", y, labelW, txtW, btnW, addrW, rowH);
            y = AddDataRow(_pnlDataDetail, "所有者权益合计", "所有者权益合计", y, labelW, txtW, btnW, addrW, rowH);

            y = AddDataSection(_pnlDataDetail, "【利润表】", y);
            y = AddDataRow(_pnlDataDetail, "营业收入", "营业收入", y, labelW, txtW, btnW, addrW, rowH);
            y = AddDataRow(_pnlDataDetail, "营业成本", "营业成本", y, labelW, txtW, btnW, addrW, rowH);
            y = AddDataRow(_pnlDataDetail, "税金及附加", "税金及附加", y, labelW, txtW, btnW, addrW, rowH);
            y = AddDataRow(_pnlDataDetail, "销售费用", "销售费用", y, labelW, txtW, btnW, addrW, rowH);
            y = AddDataRow(_pnlDataDetail, "管理费用", "管理费用", y, labelW, txtW, btnW, addrW, rowH);
            y = AddDataRow(_pnlDataDetail, "财务费用", "财务费用", y, labelW, txtW, btnW, addrW, rowH);
            y = AddDataRow(_pnlDataDetail, "利息费用", "利息费用", y, labelW, txtW, btnW, addrW, rowH);
            y = AddDataRow(_pnlDataDetail, "营业利润", "营业利润", y, labelW, txtW, btnW, addrW, rowH);
            y = AddDataRow(_pnlDataDetail, "利润总额", "利润总额", y, labelW, txtW, btnW, addrW, rowH);
            y = AddDataRow(_pnlDataDetail, "净利润", "净利润", y, labelW, txtW, btnW, addrW, rowH);

            y = AddDataSection(_pnlDataDetail, "【现金流量表】", y);
            y = AddDataRow(_pnlDataDetail, "经营活动现金净流量", "经营活动现金净流量", y, labelW, txtW, btnW, addrW, rowH);

            y = AddDataSection(_pnlDataDetail, "【发展能力(上期/期初数据)】", y);
            // In these rows the visible label differs from the data key; the key must be the
            // PriorKeyMap value, e.g. 营业收入_上期.
            y = AddDataRow(_pnlDataDetail, "营业收入(上期)", "营业收入_上期", y, labelW, txtW, btnW, addrW, rowH);
            y = AddDataRow(_pnlDataDetail, "利润总额(上期)", "利润总额_上期", y, labelW, txtW, btnW, addrW, rowH);
            y = AddDataRow(_pnlDataDetail, "净利润(上期)", "净利润_上期", y, labelW, txtW, btnW, addrW, rowH);
            y = AddDataRow(_pnlDataDetail, "资产总计(期初)", "资产总计_期初", y, labelW, txtW, btnW, addrW, rowH);
            y = AddDataRow(_pnlDataDetail, "所有者权益(期初)", "所有者权益合计_期初", y, labelW, txtW, btnW, addrW, rowH);

            // Setting the minimum scroll height to y + 10 (756 here) lets the 494-pixel-high panel
            // scroll to the last row.
            _pnlDataDetail.AutoScrollMinSize = new Size(0, y + 10);
        }

        /// <summary>
        /// Adds a full-width header label and returns the next free y, 24 pixels lower.
        /// </summary>
        private int AddDataSection(Panel parent, string text, int y)
        {
            var lbl = new Label
            {
                Text = text,
                Location = new Point(5, y + 2),
                Size = new Size(460, 20),
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 100, 160),
                BackColor = Color.FromArgb(230, 240, 250),
                TextAlign = ContentAlignment.MiddleLeft
            };
            parent.Controls.Add(lbl);
            return y + 24;
        }

        /// <summary>
        /// Creates one row: label, value box, 选取 (pick) button, 保存 (save) button and a read-only
        /// address box. The closures capture dataKey and the row's own boxes, so each button acts
        /// only on its own item. Returns y advanced by rowH + 2.
        /// </summary>
        private int AddDataRow(Panel parent, string label, string dataKey, int y,
            int labelW, int txtW, int btnW, int addrW, int rowH)
        {
            var lbl = new Label
            {
                Text = label + "：",
                Location = new Point(10, y + 3),
                Size = new Size(labelW, rowH),
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = Color.FromArgb(60, 60, 60),
                Font = new Font("Microsoft YaHei UI", 8.5F)
            };
            parent.Controls.Add(lbl);

            // Controls are placed left to right, each x being the previous control's right edge
            // plus a small gap: 155 for the value box, then 249, 292 and 336.
            int x = labelW + 15;
            var txt = new TextBox
            {
                Location = new Point(x, y + 1),
                Size = new Size(txtW, rowH),
                TextAlign = HorizontalAlignment.Right,
                Text = "0.00",
                Font = new Font("Consolas", 8.5F)
            };
            txt.KeyPress += NumericOnly_KeyPress;
            // Any text change, whether typed, picked, read or reset, updates _financialData; text
            // that fails to parse, such as "" or "-", stores 0 because TryParse sets its out value
            // to 0 on failure.
            txt.TextChanged += (s, e) =>
            {
                double.TryParse(txt.Text, out double v);
                _financialData[dataKey] = v;
            };
            parent.Controls.Add(txt);
            _dataTextBoxes[dataKey] = txt;

            x += txtW + 4;
            var btn = new Button
            {
                Text = "选取",
                Location = new Point(x, y),
                Size = new Size(btnW, rowH),
                BackColor = Color.FromArgb(100, 160, 220),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 8F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderSize = 0;
            parent.Controls.Add(btn);

            x += btnW + 3;
            var btnSave = new Button
            {
                Text = "保存",
                Location = new Point(x, y),
                Size = new Size(btnW, rowH),
                BackColor = Color.FromArgb(80, 180, 120),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Microsoft YaHei UI", 8F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnSave.FlatAppearance.BorderSize = 0;
            parent.Controls.Add(btnSave);

            x += btnW + 4;
            var txtAddr = new TextBox
            {
                Location = new Point(x, y + 1),
                Size = new Size(addrW, rowH),
                TextAlign = HorizontalAlignment.Left,
                ReadOnly = true,
                BackColor = Color.FromArgb(245, 245, 245),
                Font = new Font("Consolas", 8f),
                ForeColor = Color.Gray
            };
            parent.Controls.Add(txtAddr);
            _addrTextBoxes[dataKey] = txtAddr;

            // Shows the address stored for this key, if any, when the row is built.
            if (_cellAddresses.ContainsKey(dataKey) && !string.IsNullOrEmpty(_cellAddresses[dataKey]))
            {
                txtAddr.Text = _cellAddresses[dataKey];
            }

            btn.Click += (s, e) => PickCellForItem(dataKey, txt, txtAddr);
            // Copies the address box into the map and rewrites the whole config file, so every
            // address picked so far is saved, not just this row's.
            btnSave.Click += (s, e) =>
            {
                _cellAddresses[dataKey] = txtAddr.Text;
                SaveConfig();
                MessageBox.Show("地址已保存。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };

            return y + rowH + 2;
        }

        /// <summary>
        /// Allows control keys, digits, '.' and '-'. A second '.' is refused even when the existing
        /// one is selected for replacement, and '-' is refused unless the caret is at position 0.
        /// For example, with "12" typed and the caret at the end, '-' is blocked but '.' is
        /// accepted.
        /// </summary>
        private void NumericOnly_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!char.IsControl(e.KeyChar) && !char.IsDigit(e.KeyChar) && e.KeyChar != '.' && e.KeyChar != '-')
                e.Handled = true;
            if (e.KeyChar == '.' && (sender as TextBox).Text.Contains("."))
                e.Handled = true;
            if (e.KeyChar == '-' && (sender as TextBox).SelectionStart != 0)
                e.Handled = true;
        }

        /// <summary>
        /// Records the address of the selection's top-left cell for this item and loads that cell's
        /// value into the value box, which in turn updates _financialData through TextChanged.
        /// </summary>
        private void PickCellForItem(string dataKey, TextBox valueBox, TextBox addrBox)
        {
            try
            {
                // When the selection is not a Range (for example a chart or shape), the as-cast
                // gives null and the user is prompted instead.
                var sel = _excelApp.Selection as Microsoft.Office.Interop.Excel.Range;
                if (sel == null)
                {
                    MessageBox.Show("请先在 Excel 中选择一个单元格，再点击「选取」。", "提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // For a multi-cell selection only the first cell, Cells[1,1], is used.
                var cell = (Microsoft.Office.Interop.Excel.Range)sel.Cells[1, 1];
                var ws = cell.Worksheet;
                // Relative A1 form without '$', e.g. "B5"; prefixing the sheet name gives
                // "Sheet1!B5", the form ReadAllConfiguredCells splits at the first '!'.
                string addrOnly = cell.get_Address(false, false,
                    Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1,
                    Type.Missing, Type.Missing);
                string fullAddr = ws.Name + "!" + addrOnly;
                _cellAddresses[dataKey] = fullAddr;
                addrBox.Text = fullAddr;

                // Value2 returns numbers as double, so a numeric cell shows as "N2" text (e.g.
                // 12345.6 becomes "12,345.60"); empty or non-numeric cells show "0.00".
                object val = cell.Value2;
                if (val != null && double.TryParse(val.ToString(), out double numVal))
                {
                    valueBox.Text = numVal.ToString("N2");
                }
                else
                {
                    valueBox.Text = "0.00";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("选取单元格失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Rewrites the config file in full with each non-empty address, creating the folder first.
        /// Any I/O error is swallowed, so saving never interrupts closing the dialog or the save
        /// button.
        /// </summary>
        private void SaveConfig()
        {
            try
            {
                if (!Directory.Exists(ConfigDir))
                    Directory.CreateDirectory(ConfigDir);

                var sb = new StringBuilder();
                foreach (var item in _cellAddresses)
                {
                    if (!string.IsNullOrEmpty(item.Value))
                    {
                        sb.AppendLine(item.Key + "|" + item.Value);
                    }
                }
                File.WriteAllText(ConfigFile, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// A missing file leaves the map empty. Blank lines and lines without '|' are skipped, only
        /// the first two '|' fields are used, and a later line for the same key overwrites an
        /// earlier one.
        /// </summary>
        private void LoadConfig()
        {
            try
            {
                if (!File.Exists(ConfigFile)) return;

                var lines = File.ReadAllLines(ConfigFile, Encoding.UTF8);
                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    var parts = line.Split('|');
                    if (parts.Length >= 2)
                    {
                        string key = parts[0];
                        string addr = parts[1];
                        _cellAddresses[key] = addr;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads every stored address from the active workbook into _financialData and the matching
        /// value box. The silent flag only controls the messages; the read itself is the same for
        /// the Shown event and for the update button.
        /// </summary>
        private void ReadAllConfiguredCells(bool silent = false)
        {
            try
            {
                // Checked first so that, with nothing configured, the user gets a hint instead of
                // a "0 succeeded, 0 failed" summary.
                bool hasAnyConfig = false;
                foreach (var item in _cellAddresses)
                {
                    if (!string.IsNullOrEmpty(item.Value)) { hasAnyConfig = true; break; }
                }

                if (!hasAnyConfig)
                {
                    if (!silent)
                        MessageBox.Show("还没有配置任何单元格地址。请先点击每行右侧的「选取」按钮选取取值单元格。",
                            "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Addresses are resolved against whichever workbook is active now, by sheet name
                // only; with no workbook open this returns without a message, even when not
                // silent.
                var wb = _excelApp.ActiveWorkbook;
                if (wb == null) return;

                int successCount = 0;
                int failCount = 0;

                foreach (var kvp in _cellAddresses)
                {
                    if (string.IsNullOrEmpty(kvp.Value)) continue;

                    string addrStr = kvp.Value;
                    // An address without '!' is skipped without being counted as a failure.
                    int sepIdx = addrStr.IndexOf('!');
                    if (sepIdx < 0) continue;

                    string sheetName = addrStr.Substring(0, sepIdx);
                    string cellAddr = addrStr.Substring(sepIdx + 1);

                    Microsoft.Office.Interop.Excel.Worksheet ws = null;
                    // The sheet name is compared with ==, so it must match exactly, including
                    // case; a sheet that was renamed or deleted counts as a failure.
                    foreach (Microsoft.Office.Interop.Excel.Worksheet s in wb.Worksheets)
                    {
                        if (s.Name == sheetName) { ws = s; break; }
                    }
                    if (ws == null) { failCount++; continue; }

                    try
                    {
                        var cell = ws.get_Range(cellAddr);
                        object val = cell.Value2;
                        // Only numeric content updates the value; an empty or text cell counts as
                        // a failure and leaves the previous value in place. Keys with no value box
                        // still update _financialData.
                        if (val != null && double.TryParse(val.ToString(), out double numVal))
                        {
                            _financialData[kvp.Key] = numVal;
                            if (_dataTextBoxes.ContainsKey(kvp.Key))
                                _dataTextBoxes[kvp.Key].Text = numVal.ToString("N2");
                            successCount++;
                        }
                        else
                        {
                            failCount++;
                        }
                    }
                    catch { failCount++; }
                }

                if (!silent)
                {
                    MessageBox.Show(
                        string.Format("读取完成！成功读取 {0} 个，失败 {1} 个。", successCount, failCount),
                        "结果", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                if (!silent)
                    MessageBox.Show("一键读取失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Scans a sheet range (or its UsedRange when no address is given) for statement items and
        /// copies their current and prior values into the matching keys. It first looks for value
        /// columns by their header titles; failing that, it takes the numbers in each row in order.
        /// Each row's first non-numeric text names the item, and that name is matched against the
        /// given keyword table.
        /// </summary>
        private void ExtractFromSheet(string sheetName, string rangeAddress,
            Dictionary<string, string[]> keywords, string sheetTypeName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sheetName))
                {
                    MessageBox.Show("请先选择" + sheetTypeName + "工作表。", "提示",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                var wb = _excelApp.ActiveWorkbook;
                if (wb == null) return;

                Microsoft.Office.Interop.Excel.Worksheet ws = null;
                foreach (Microsoft.Office.Interop.Excel.Worksheet s in wb.Worksheets)
                    if (s.Name == sheetName) { ws = s; break; }
                if (ws == null) return;

                Microsoft.Office.Interop.Excel.Range range = null;
                if (!string.IsNullOrWhiteSpace(rangeAddress))
                    range = ws.get_Range(rangeAddress);
                else
                    range = ws.UsedRange;

                if (range == null) return;

                int rowCount = range.Rows.Count;
                int colCount = range.Columns.Count;

                int matchedCount = 0;

                // Header titles are tested as substrings, in array order, after removing spaces;
                // for example "期末余额(元)" matches 期末余额 and marks that column as the current-period
                // column.
                string[] defaultCurTitles = new[] { "期末余额", "期末数", "期末", "本期金额", "本期数", "本期发生", "本年累计", "本年金额", "本年", "本期", "年末" };
                string[] defaultPriTitles = new[] { "年初余额", "期初余额", "期初数", "期初", "上期金额", "上期数", "上年同期", "上年累计", "上年金额", "上年", "上期", "年初" };

                int curValCol = -1;
                int priValCol = -1;
                int headerRow = -1;

                // Only the first six rows are searched for headers, and the search stops after the
                // first row in which both columns have been found. headerRow is set by whichever
                // match came last, and only that single row is skipped later.
                int scanRows = Math.Min(rowCount, 6);
                for (int r = 1; r <= scanRows && (curValCol == -1 || priValCol == -1); r++)
                {
                    for (int c = 1; c <= colCount; c++)
                    {
                        object hv = range.Cells[r, c].Value2;
                        if (hv == null) continue;
                        string hs = hv.ToString().Replace(" ", "");
                        // Numeric cells are skipped so that a value cannot be taken for a header.
                        if (double.TryParse(hs, out _)) continue;

                        if (curValCol == -1)
                        {
                            foreach (string t in defaultCurTitles)
                            {
                                if (hs.Contains(t)) { curValCol = c; headerRow = r; break; }
                            }
                        }
                        if (priValCol == -1)
                        {
                            foreach (string t in defaultPriTitles)
                            {
                                if (hs.Contains(t)) { priValCol = c; headerRow = r; break; }
                            }
                        }
                    }
                }

                for (int r = 1; r <= rowCount; r++)
                {
                    if (r == headerRow) continue;

                    string itemName = "";
                    // The first non-empty, non-numeric cell in the row is taken as the item name;
                    // rows without one, such as rows holding only numbers, are skipped.
                    for (int c = 1; c <= colCount; c++)
                    {
                        object cv = range.Cells[r, c].Value2;
                        if (cv == null) continue;
                        string cs = cv.ToString().Trim();
                        if (double.TryParse(cs, out _)) continue;
                        if (cs.Length == 0) continue;
                        itemName = cs;
                        break;
                    }
                    if (string.IsNullOrEmpty(itemName)) continue;

                    double curVal = 0;
                    double priVal = 0;
                    bool valueFound = false;

                    // With a current-period header found, the value is read only from that column;
                    // a non-numeric cell there leaves valueFound false and the row is skipped. The
                    // prior column is optional, and its value stays 0 if it is missing or not
                    // numeric.
                    if (curValCol != -1)
                    {
                        object val = range.Cells[r, curValCol].Value2;
                        if (val != null && double.TryParse(val.ToString().Trim(), out double v))
                        {
                            curVal = v;
                            valueFound = true;
                        }
                        if (priValCol != -1)
                        {
                            object priVal2 = range.Cells[r, priValCol].Value2;
                            if (priVal2 != null && double.TryParse(priVal2.ToString().Trim(), out double v2))
                                priVal = v2;
                        }
                    }
                    else
                    {
                        // Without headers, the row's numeric cells are collected left to right.
                        var valueCols = new List<double>();
                        for (int c = 1; c <= colCount; c++)
                        {
                            object cv = range.Cells[r, c].Value2;
                            if (cv != null && double.TryParse(cv.ToString().Trim(), out double v))
                                valueCols.Add(v);
                        }
                        if (valueCols.Count == 0) continue;

                        int startIdx = 0;
                        // With three or more numbers, a leading whole number of magnitude at most
                        // 999 is treated as a row-number column and skipped. For example, [5,
                        // 1200.5, 1100] gives current 1200.5 and prior 1100, while [5, 1200.5] has
                        // only two numbers, so it gives current 5 and prior 1200.5.
                        if (valueCols.Count >= 3)
                        {
                            double first = valueCols[0];
                            if (first == Math.Floor(first) && Math.Abs(first) <= 999)
                                startIdx = 1;
                        }

                        if (valueCols.Count > startIdx)
                        {
                            curVal = valueCols[startIdx];
                            valueFound = true;
                        }
                        if (valueCols.Count > startIdx + 1)
                            priVal = valueCols[startIdx + 1];
                    }

                    if (!valueFound) continue;

                    // Every canonical key with at least one synonym inside the item name is
                    // collected, one entry per key.
                    var matchedKeys = new List<string>();
                    foreach (var kv in keywords)
                    {
                        foreach (string kw in kv.Value)
                        {
                            if (itemName.Replace(" ", "").Contains(kw.Replace(" ", "")))
                            {
                                matchedKeys.Add(kv.Key);
                                break;
                            }
                        }
                    }
                    if (matchedKeys.Count == 0) continue;

                    // The longest canonical key wins; on a tie the first match is kept, since only
                    // strictly longer keys replace it. For example, "流动资产合计" matches both 流动资产合计
                    // (via itself) and 资产总计 (via 资产合计), and the six-character key beats the
                    // four-character one.
                    string bestKey = matchedKeys[0];
                    foreach (var mk in matchedKeys)
                    {
                        if (mk.Length > bestKey.Length)
                            bestKey = mk;
                    }

                    // A later row matching the same key overwrites the earlier value. Setting the
                    // box text with plain ToString also fires TextChanged, which re-parses that
                    // text into _financialData.
                    _financialData[bestKey] = curVal;
                    if (_dataTextBoxes.ContainsKey(bestKey))
                        _dataTextBoxes[bestKey].Text = curVal.ToString();
                    matchedCount++;

                    // Only keys listed in PriorKeyMap carry their prior-column value into the
                    // matching prior key; when no prior value was found, the prior key gets 0.
                    if (PriorKeyMap.ContainsKey(bestKey))
                    {
                        string priKey = PriorKeyMap[bestKey];
                        _financialData[priKey] = priVal;
                        if (_dataTextBoxes.ContainsKey(priKey))
                            _dataTextBoxes[priKey].Text = priVal.ToString();
                    }
                }

                // Refreshes every value box from _financialData, so boxes show the values just
                // extracted in plain ToString form.
                UpdateDataDisplay();
                string colAdvice = curValCol != -1
                    ? $"（已按表头识别：当期列第{curValCol}列" + (priValCol != -1 ? $"、上期列第{priValCol}列）" : "）")
                    : "（未识别表头，按数值列顺序提取，已自动跳过行次列）";
                MessageBox.Show(string.Format("{0}数据提取完成！成功匹配 {1} 个财务项目。\n{2}\n\n提示：如果提取的数据不准确，可以在左侧面板手动修改。",
                    sheetTypeName, matchedCount, colAdvice),
                    "提取成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("提取数据时出错: " + ex.Message, "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writing each box's Text fires its TextChanged handler, which parses the text back into
        /// _financialData.
        /// </summary>
        private void UpdateDataDisplay()
        {
            foreach (var kvp in _dataTextBoxes)
            {
                if (_financialData.ContainsKey(kvp.Key))
                {
                    kvp.Value.Text = _financialData[kvp.Key].ToString();
                }
            }
        }

        /// <summary>
        /// Zeroes every value and every box and clears the results list; cell addresses and the
        /// config file are left as they are.
        /// </summary>
        private void ResetAllData()
        {
            // The keys are copied into a list first so the dictionary is not being enumerated
            // while its values are written.
            foreach (var key in new List<string>(_financialData.Keys))
                _financialData[key] = 0;
            foreach (var kvp in _dataTextBoxes)
                kvp.Value.Text = "0.00";
            _lvResults.Items.Clear();
        }

        /// <summary>
        /// Rebuilds the results list from the current value boxes. Each ratio row records its
        /// formula, the numbers substituted into it and the result; a zero denominator yields 0
        /// rather than an error.
        /// </summary>
        private void CalculateAllRatios()
        {
            try
            {
                _lvResults.Items.Clear();

                // The boxes are the source of truth: each one is re-parsed here and a box that
                // fails to parse counts as 0. Keys without a box keep their current value.
                foreach (var kvp in _dataTextBoxes)
                {
                    double.TryParse(kvp.Value.Text, out double val);
                    _financialData[kvp.Key] = val;
                }

                double currentAssets = GetData("流动资产合计");
                double currentLiab = GetData("流动负债合计");
                double inventory = GetData("存货");
                // Quick assets are current assets minus inventory; e.g. 500 − 200 = 300.
                double quickAssets = currentAssets - inventory;
                double cfoNet = GetData("经营活动现金净流量");
                double totalAssets = GetData("资产总计");
                double totalLiabilities = GetData("负债合计");
                double equity = GetData("所有者权益合计");
                double interestExpense = GetData("利息费用");
                double totalProfit = GetData("利润总额");
                // Earnings before interest and tax are taken as total profit plus interest
                // expense; e.g. 80 + 20 = 100, which feeds both the interest coverage and the
                // return-on-assets rows.
                double ebit = totalProfit + interestExpense;
                double receivables = GetData("应收账款");
                double revenue = GetData("营业收入");
                double cogs = GetData("营业成本");
                double fixedAssets = GetData("固定资产");
                double netProfit = GetData("净利润");

                // Total cost and expense is the cost of sales plus taxes and surcharges, selling,
                // administrative and financial expenses; it is the denominator of the cost–profit
                // margin.
                double operatingCost = cogs + GetData("税金及附加") + GetData("销售费用")
                    + GetData("管理费用") + GetData("财务费用");

                double revGrowthPrior = GetData("营业收入_上期");
                double profitGrowthPrior = GetData("利润总额_上期");
                double netProfitGrowthPrior = GetData("净利润_上期");
                double assetGrowthPrior = GetData("资产总计_期初");
                double equityGrowthPrior = GetData("所有者权益合计_期初");

                // Row order here is the display order and the order written to Excel. Each row
                // passes category, name, formula text, substituted process text, the numeric
                // result and a unit suffix.
                AddResultRow("偿债能力", "流动比率",
                    "流动资产 ÷ 流动负债",
                    FormatNum(currentAssets) + " ÷ " + FormatNum(currentLiab),
                    CalcRatio(currentAssets, currentLiab), "倍");

                AddResultRow("偿债能力", "速动比率",
                    "速动资产 ÷ 流动负债",
                    FormatNum(quickAssets) + " ÷ " + FormatNum(currentLiab),
                    CalcRatio(quickAssets, currentLiab), "倍");

                AddResultRow("偿债能力", "现金流量比率",
                    "经营活动现金净流量 ÷ 流动负债",
                    FormatNum(cfoNet) + " ÷ " + FormatNum(currentLiab),
                    CalcRatio(cfoNet, currentLiab), "倍");

                AddResultRow("偿债能力", "资产负债率",
                    "负债总额 ÷ 资产总额 × 100%",
                    FormatNum(totalLiabilities) + " ÷ " + FormatNum(totalAssets) + " × 100%",
                    CalcPercent(totalLiabilities, totalAssets), "%");

                AddResultRow("偿债能力", "产权比率",
                    "负债总额 ÷ 所有者权益",
                    FormatNum(totalLiabilities) + " ÷ " + FormatNum(equity),
                    CalcRatio(totalLiabilities, equity), "");

                AddResultRow("偿债能力", "股东权益比率",
                    "所有者权益 ÷ 资产总额",
                    FormatNum(equity) + " ÷ " + FormatNum(totalAssets),
                    CalcRatio(equity, totalAssets), "");

                AddResultRow("偿债能力", "利息保障倍数",
                    "息税前利润 ÷ 利息费用",
                    FormatNum(ebit) + " ÷ " + FormatNum(interestExpense),
                    CalcRatio(ebit, interestExpense), "倍");

                AddResultRow("营运能力", "应收账款周转率",
                    "营业收入 ÷ 应收账款",
                    FormatNum(revenue) + " ÷ " + FormatNum(receivables),
                    CalcRatio(revenue, receivables), "次");

                AddResultRow("营运能力", "存货周转率",
                    "营业成本 ÷ 存货",
                    FormatNum(cogs) + " ÷ " + FormatNum(inventory),
                    CalcRatio(cogs, inventory), "次");

                AddResultRow("营运能力", "流动资产周转率",
                    "营业收入 ÷ 流动资产",
                    FormatNum(revenue) + " ÷ " + FormatNum(currentAssets),
                    CalcRatio(revenue, currentAssets), "次");

                AddResultRow("营运能力", "固定资产周转率",
                    "营业收入 ÷ 固定资产",
                    FormatNum(revenue) + " ÷ " + FormatNum(fixedAssets),
                    CalcRatio(revenue, fixedAssets), "次");

                AddResultRow("营运能力", "总资产周转率",
                    "营业收入 ÷ 资产总额",
                    FormatNum(revenue) + " ÷ " + FormatNum(totalAssets),
                    CalcRatio(revenue, totalAssets), "次");

                AddResultRow("盈利能力", "总资产报酬率",
                    "息税前利润 ÷ 资产总额 × 100%",
                    FormatNum(ebit) + " ÷ " + FormatNum(totalAssets) + " × 100%",
                    CalcPercent(ebit, totalAssets), "%");

                AddResultRow("盈利能力", "总资产净利率",
                    "净利润 ÷ 资产总额 × 100%",
                    FormatNum(netProfit) + " ÷ " + FormatNum(totalAssets) + " × 100%",
                    CalcPercent(netProfit, totalAssets), "%");

                AddResultRow("盈利能力", "净资产收益率",
                    "净利润 ÷ 所有者权益 × 100%",
                    FormatNum(netProfit) + " ÷ " + FormatNum(equity) + " × 100%",
                    CalcPercent(netProfit, equity), "%");

                AddResultRow("盈利能力", "主营业务毛利率",
                    "(营业收入-营业成本) ÷ 营业收入 × 100%",
                    "(" + FormatNum(revenue) + "-" + FormatNum(cogs) + ") ÷ " + FormatNum(revenue) + " × 100%",
                    CalcPercent(revenue - cogs, revenue), "%");

                AddResultRow("盈利能力", "主营业务净利率",
                    "净利润 ÷ 营业收入 × 100%",
                    FormatNum(netProfit) + " ÷ " + FormatNum(revenue) + " × 100%",
                    CalcPercent(netProfit, revenue), "%");

                AddResultRow("盈利能力", "成本费用利润率",
                    "利润总额 ÷ 成本费用总额 × 100%",
                    FormatNum(totalProfit) + " ÷ " + FormatNum(operatingCost) + " × 100%",
                    CalcPercent(totalProfit, operatingCost), "%");

                AddResultRow("发展能力", "主营业务收入增长率",
                    "(本期-上期)÷上期×100%",
                    "(" + FormatNum(revenue) + "-" + FormatNum(revGrowthPrior) + ")÷" + FormatNum(revGrowthPrior) + "×100%",
                    CalcGrowthRate(revenue, revGrowthPrior), "%");

                AddResultRow("发展能力", "总利润增长率",
                    "(本期-上期)÷上期×100%",
                    "(" + FormatNum(totalProfit) + "-" + FormatNum(profitGrowthPrior) + ")÷" + FormatNum(profitGrowthPrior) + "×100%",
                    CalcGrowthRate(totalProfit, profitGrowthPrior), "%");

                AddResultRow("发展能力", "净利润增长率",
                    "(本期-上期)÷上期×100%",
                    "(" + FormatNum(netProfit) + "-" + FormatNum(netProfitGrowthPrior) + ")÷" + FormatNum(netProfitGrowthPrior) + "×100%",
                    CalcGrowthRate(netProfit, netProfitGrowthPrior), "%");

                AddResultRow("发展能力", "总资产增长率",
                    "(期末-期初)÷期初×100%",
                    "(" + FormatNum(totalAssets) + "-" + FormatNum(assetGrowthPrior) + ")÷" + FormatNum(assetGrowthPrior) + "×100%",
                    CalcGrowthRate(totalAssets, assetGrowthPrior), "%");

                AddResultRow("发展能力", "股东权益增长率",
                    "(期末-期初)÷期初×100%",
                    "(" + FormatNum(equity) + "-" + FormatNum(equityGrowthPrior) + ")÷" + FormatNum(equityGrowthPrior) + "×100%",
                    CalcGrowthRate(equity, equityGrowthPrior), "%");
            }
            catch (Exception ex)
            {
                MessageBox.Show("计算时出错: " + ex.Message, "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private double GetData(string key)
        {
            // Returns 0 when the key is absent, so a misspelled key silently gives 0 instead of
            // throwing.
            if (_financialData.ContainsKey(key)) return _financialData[key];
            return 0;
        }

        /// <summary>
        /// Large or tiny magnitudes drop fixed decimals: 12345.678 gives "12345.678", 0.005 gives
        /// "0.005" and 0 gives "0", while 123.456 gives "123.46".
        /// </summary>
        private string FormatNum(double num)
        {
            if (Math.Abs(num) >= 10000 || Math.Abs(num) < 0.01)
                return num.ToString("0.####");
            return num.ToString("F2");
        }

        private double CalcRatio(double numerator, double denominator)
        {
            // A zero denominator returns 0 instead of Infinity or NaN, so the result shows as e.g.
            // "0.00倍".
            if (denominator == 0) return 0;
            return numerator / denominator;
        }

        private double CalcPercent(double numerator, double denominator)
        {
            // Same zero rule as CalcRatio, scaled by 100: 30 ÷ 120 gives 25.
            if (denominator == 0) return 0;
            return (numerator / denominator) * 100;
        }

        private double CalcGrowthRate(double current, double prior)
        {
            // A prior value of 0 returns 0. For example, 120 against 100 gives 20; with a negative
            // prior, −50 against −100 gives −50.
            if (prior == 0) return 0;
            return ((current - prior) / prior) * 100;
        }

        /// <summary>
        /// Adds one five-column row in the same order as the ListView columns and colours it by
        /// category; a category not listed keeps the default background.
        /// </summary>
        private void AddResultRow(string category, string name, string formula,
            string process, double result, string unit)
        {
            var item = new ListViewItem(category);
            item.SubItems.Add(name);
            item.SubItems.Add(formula);
            item.SubItems.Add(process);
            // The result is rounded to two decimals and the unit appended, e.g. 1.6667 with "倍"
            // becomes "1.67倍".
            string resultStr = double.IsNaN(result) || double.IsInfinity(result)
                ? "无法计算"
                : result.ToString("F2") + unit;
            item.SubItems.Add(resultStr);

            switch (category)
            {
                case "偿债能力":
                    item.BackColor = Color.FromArgb(240, 248, 255);
                    break;
                case "营运能力":
                    item.BackColor = Color.FromArgb(240, 255, 240);
                    break;
                case "盈利能力":
                    item.BackColor = Color.FromArgb(255, 250, 235);
                    break;
                case "发展能力":
                    item.BackColor = Color.FromArgb(255, 240, 245);
                    break;
            }

            _lvResults.Items.Add(item);
        }

        /// <summary>
        /// Copies the current results into a worksheet with a fixed name in the active workbook,
        /// creating it after the last sheet or clearing it if it already exists. The ListView must
        /// already be filled, which only CalculateAllRatios does.
        /// </summary>
        private void WriteResultsToExcel()
        {
            if (_lvResults.Items.Count == 0)
            {
                MessageBox.Show("请先点击「开始计算分析」生成结果。", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                var wb = _excelApp.ActiveWorkbook;
                if (wb == null)
                {
                    MessageBox.Show("没有打开的工作簿。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Microsoft.Office.Interop.Excel.Worksheet ws = null;
                foreach (Microsoft.Office.Interop.Excel.Worksheet s in wb.Worksheets)
                {
                    // The sheet is found by exact name, so rerunning the export reuses the same
                    // sheet rather than adding another.
                    if (s.Name == "财务指标比率分析") { ws = s; break; }
                }

                if (ws == null)
                {
                    ws = (Microsoft.Office.Interop.Excel.Worksheet)wb.Worksheets.Add(
                        Type.Missing, wb.Worksheets[wb.Worksheets.Count], Type.Missing, Type.Missing);
                    ws.Name = "财务指标比率分析";
                }
                else
                {
                    // Cells.Clear removes both contents and formatting, so no rows from an
                    // earlier, longer export remain.
                    ws.Cells.Clear();
                }

                // Headers go in row 2 starting at column A (A2:E2), data starts in row 3, and row
                // 1 is left empty, matching the "starts at A2" message.
                int startRow = 2;
                int startCol = 1;

                string[] headers = new[] { "指标类别", "指标名称", "计算公式", "计算过程", "结果" };
                for (int i = 0; i < headers.Length; i++)
                {
                    var hdrCell = (Microsoft.Office.Interop.Excel.Range)ws.Cells[startRow, startCol + i];
                    hdrCell.Value2 = headers[i];
                    hdrCell.Font.Bold = true;
                    hdrCell.Interior.Color = System.Drawing.Color.FromArgb(200, 220, 240);
                    hdrCell.HorizontalAlignment = Microsoft.Office.Interop.Excel.XlHAlign.xlHAlignCenter;
                }

                for (int i = 0; i < _lvResults.Items.Count; i++)
                {
                    var item = _lvResults.Items[i];
                    for (int j = 0; j < item.SubItems.Count; j++)
                    {
                        // Each sub-item's displayed text is written, so results carry their unit
                        // suffix, e.g. "25.00%".
                        ws.Cells[startRow + 1 + i, startCol + j] = item.SubItems[j].Text;
                    }
                }

                // Each of the five columns is auto-fitted after all rows are written, so the
                // widths account for every value.
                for (int c = 0; c < headers.Length; c++)
                {
                    ((Microsoft.Office.Interop.Excel.Range)ws.Columns[startCol + c, Type.Missing]).AutoFit();
                }

                // Activating the sheet brings it into view in Excel before the confirmation
                // message appears.
                ws.Activate();
                MessageBox.Show("已将分析结果写入工作表「财务指标比率分析」，从 A2 单元格起始。",
                    "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("写入Excel失败: " + ex.Message, "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
