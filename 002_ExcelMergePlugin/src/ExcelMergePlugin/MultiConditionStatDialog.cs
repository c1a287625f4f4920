/*
 * Counts, sums, averages or finds the maximum or minimum of Excel rows that meet a list of
 * user-defined conditions, then writes a small two-row result table back into the workbook.
 * Conditions live in the _conditions list and are mirrored in a DataGridView: edits flow back
 * through SyncGridToConditions and rebuilds flow out through RefreshConditionGrid. On execution
 * the conditions are validated, their comparison values are read from the cells they point to, and
 * they are split into OR-joined groups of AND-joined conditions. Each search sheet's ranges are
 * read in one bulk call, matched rows are collected, and the statistic is computed from the chosen
 * column. Named condition sets are stored as JSON under the user's application data folder and
 * reloaded through the saved-query combo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using System.IO;
using System.Management;
using System.Web.Script.Serialization;
using System.Diagnostics;
using System.Data;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace ExcelMergePlugin
{
    public class MultiConditionStatDialog : Form
    {
        /// <summary>
        /// Excel instance supplied by the caller; every sheet lookup, selection read and output
        /// write in this dialog goes through it.
        /// </summary>
        private readonly Excel.Application _excelApp;
        private DataGridView _dgvConditions;
        private Button _btnAddCondition, _btnDeleteCondition, _btnClearAll, _btnPickAddress;
        private Button _btnMoveUp, _btnMoveDown;
        private Button _btnSaveQuery;
        private ComboBox _cmbSavedQueries;
        private Button _btnDeleteSavedQuery;
        /// <summary>
        /// When checked, SearchSheet only tests rows that GetVisibleRows reports as visible.
        /// </summary>
        private CheckBox _chkVisibleOnly;
        private Label _lblHeaderRow;
        /// <summary>
        /// Header row range. A start of 0 means there is no header; otherwise ExecuteStat skips
        /// every row up to the end value.
        /// </summary>
        private NumericUpDown _numHeaderStart, _numHeaderEnd;
        private ComboBox _cmbStatType;
        /// <summary>
        /// Column letters of the column to aggregate; it may stay blank only for Count.
        /// </summary>
        private TextBox _txtStatColumn;
        /// <summary>
        /// Start cell for the output table; blank makes OutputStatResult add a new sheet.
        /// </summary>
        private TextBox _txtResultLocation;
        private Button _btnPickResultLocation;
        private Button _btnExecute, _btnStop, _btnClose;
        private Label _lblResultSummary;
        /// <summary>
        /// Set by the Stop button and polled by the sheet, row and statistic loops. The click can
        /// only register mid-run because those loops call Application.DoEvents. ExecuteStat resets
        /// it before each run.
        /// </summary>
        private bool _stopRequested;
        /// <summary>
        /// True while RefreshSavedQueryCombo rebuilds the combo, so clearing its items and
        /// selecting the placeholder do not reach LoadSavedQuery.
        /// </summary>
        private bool _suppressSavedSelection;

        /// <summary>
        /// Model behind the grid: item i corresponds to grid row i, and Index holds i+1 after
        /// ReIndexConditions. Delete, clear-all and load each put a default condition back when the
        /// list would otherwise be empty.
        /// </summary>
        private readonly List<SearchCondition> _conditions = new List<SearchCondition>();
        /// <summary>
        /// Saved queries read from and written back to the JSON file; combo item k+1 shows entry k
        /// because item 0 is a placeholder.
        /// </summary>
        private List<SavedStatQuery> _savedQueries = new List<SavedStatQuery>();

        /// <summary>
        /// Order matters: the grid columns must exist before sheet names go into the worksheet
        /// column and before the first row is added, and the saved list must be loaded before the
        /// combo is filled from it.
        /// </summary>
        public MultiConditionStatDialog(Excel.Application excelApp)
        {
            _excelApp = excelApp;
            InitializeComponent();
            PopulateSheetNames();
            AddDefaultCondition();
            LoadSavedQueries();
            RefreshSavedQueryCombo();
        }

        /// <summary>
        /// Builds every control in code, stacking the groups downward with the running y offset
        /// while top serves as the shared left margin. DataError is swallowed so a cell value
        /// missing from its combo's items, such as a sheet name from a saved query, raises no
        /// dialog. The two header spinners keep start at or below end from both sides: raising
        /// start above end lifts end, and lowering end below start pulls start down unless end is
        /// 0. Stop starts disabled and only ExecuteStat enables it during a run.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "多条件统计";
            this.ClientSize = new Size(1060, 765);
            this.TopMost = true;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.Font = new Font("Microsoft YaHei UI", 9F);

            int top = 15;
            int y = 10;

            // ===== Title =====
            var lblTitle = new Label
            {
                Text = "多条件统计", Font = new Font("Microsoft YaHei UI", 14F, FontStyle.Bold),
                Location = new Point(0, y), Size = new Size(1060, 30), TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(0, 120, 215)
            };
            this.Controls.Add(lblTitle);
            y += 38;

            // ===== Conditions Group =====
            var grpConditions = new GroupBox
            {
                Text = "统计条件（支持 AND/OR 逻辑组合）", Location = new Point(top, y), Size = new Size(1030, 290)
            };
            this.Controls.Add(grpConditions);

            _dgvConditions = new DataGridView
            {
                Location = new Point(10, 22), Size = new Size(1010, 200),
                AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                RowHeadersVisible = false, Font = new Font("Microsoft YaHei UI", 9F),
                BackgroundColor = Color.White, BorderStyle = BorderStyle.Fixed3D
            };
            _dgvConditions.CellValueChanged += DgvConditions_CellValueChanged;
            _dgvConditions.CurrentCellDirtyStateChanged += DgvConditions_CurrentCellDirtyStateChanged;
            _dgvConditions.CellEnter += DgvConditions_CellEnter;
            _dgvConditions.EditingControlShowing += DgvConditions_EditingControlShowing;
            _dgvConditions.DataError += (s, e) => { /* suppress invalid value dialogs */ };
            _dgvConditions.DefaultCellStyle.SelectionBackColor = Color.FromArgb(0, 120, 215);
            _dgvConditions.DefaultCellStyle.SelectionForeColor = Color.White;
            grpConditions.Controls.Add(_dgvConditions);

            SetupConditionColumns();

            int bY = 228;
            int bH = 30;
            _btnAddCondition = new Button
            {
                Text = "添加条件", Location = new Point(10, bY), Size = new Size(90, bH),
                BackColor = Color.FromArgb(0, 120, 215), ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold), FlatStyle = FlatStyle.Flat
            };
            _btnAddCondition.FlatAppearance.BorderSize = 0;
            _btnAddCondition.Click += (s, e) => AddCondition();
            grpConditions.Controls.Add(_btnAddCondition);

            _btnDeleteCondition = new Button
            {
                Text = "删除选中", Location = new Point(106, bY), Size = new Size(90, bH),
                BackColor = Color.FromArgb(200, 80, 80), ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 9F), FlatStyle = FlatStyle.Flat
            };
            _btnDeleteCondition.FlatAppearance.BorderSize = 0;
            _btnDeleteCondition.Click += (s, e) => DeleteSelectedCondition();
            grpConditions.Controls.Add(_btnDeleteCondition);

            _btnClearAll = new Button
            {
                Text = "清空全部", Location = new Point(202, bY), Size = new Size(90, bH),
                BackColor = Color.FromArgb(180, 180, 180), ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 9F), FlatStyle = FlatStyle.Flat
            };
            _btnClearAll.FlatAppearance.BorderSize = 0;
            _btnClearAll.Click += (s, e) => ClearAllConditions();
            grpConditions.Controls.Add(_btnClearAll);

            _btnPickAddress = new Button
            {
                Text = "获取选区", Location = new Point(298, bY), Size = new Size(90, bH),
                BackColor = Color.FromArgb(0, 150, 100), ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold), FlatStyle = FlatStyle.Flat
            };
            _btnPickAddress.FlatAppearance.BorderSize = 0;
            _btnPickAddress.Click += (s, e) => PickCurrentSelectionForCondition();
            grpConditions.Controls.Add(_btnPickAddress);

            _btnMoveUp = new Button
            {
                Text = "↑ 上移", Location = new Point(430, bY), Size = new Size(75, bH),
                BackColor = Color.FromArgb(100, 100, 100), ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 9F), FlatStyle = FlatStyle.Flat
            };
            _btnMoveUp.FlatAppearance.BorderSize = 0;
            _btnMoveUp.Click += (s, e) => MoveConditionUp();
            grpConditions.Controls.Add(_btnMoveUp);

            _btnMoveDown = new Button
            {
                Text = "↓ 下移", Location = new Point(511, bY), Size = new Size(75, bH),
                BackColor = Color.FromArgb(100, 100, 100), ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 9F), FlatStyle = FlatStyle.Flat
            };
            _btnMoveDown.FlatAppearance.BorderSize = 0;
            _btnMoveDown.Click += (s, e) => MoveConditionDown();
            grpConditions.Controls.Add(_btnMoveDown);

            _btnSaveQuery = new Button
            {
                Text = "保存查询", Location = new Point(600, bY), Size = new Size(90, bH),
                BackColor = Color.FromArgb(0, 120, 215), ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold), FlatStyle = FlatStyle.Flat
            };
            _btnSaveQuery.FlatAppearance.BorderSize = 0;
            _btnSaveQuery.Click += (s, e) => SaveCurrentQuery();
            grpConditions.Controls.Add(_btnSaveQuery);

            var lblHint = new Label
            {
                Text = "提示：点击「获取选区」可得到单元格地址；逻辑关系表示该行与下一行的连接方式(AND表示且，同时满足。OR表示或，满足一个即可)；结果位置留空则自动新建工作表",
                Location = new Point(10, 262), Size = new Size(1010, 20), Font = new Font("Microsoft YaHei UI", 8.25F), ForeColor = Color.Gray
            };
            grpConditions.Controls.Add(lblHint);

            y += 300;

            // ===== Saved Queries Group =====
            var grpSaved = new GroupBox
            {
                Text = "已保存的统计（选择即可加载到上方条件）",
                Location = new Point(top, y), Size = new Size(1030, 55)
            };
            this.Controls.Add(grpSaved);

            _cmbSavedQueries = new ComboBox
            {
                Location = new Point(15, 21), Size = new Size(560, 26),
                DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Microsoft YaHei UI", 9F)
            };
            _cmbSavedQueries.SelectedIndexChanged += CmbSavedQueries_SelectedIndexChanged;
            grpSaved.Controls.Add(_cmbSavedQueries);

            _btnDeleteSavedQuery = new Button
            {
                Text = "删除该查询", Location = new Point(585, 19), Size = new Size(100, 30),
                BackColor = Color.FromArgb(200, 80, 80), ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 9F), FlatStyle = FlatStyle.Flat
            };
            _btnDeleteSavedQuery.FlatAppearance.BorderSize = 0;
            _btnDeleteSavedQuery.Click += (s, e) => DeleteSelectedSavedQuery();
            grpSaved.Controls.Add(_btnDeleteSavedQuery);

            var lblSavedHint = new Label
            {
                Text = "点击「保存查询」可保存当前条件与统计配置",
                Location = new Point(700, 24), AutoSize = true, ForeColor = Color.Gray
            };
            grpSaved.Controls.Add(lblSavedHint);

            y += 65;

            // ===== Stat Settings Group =====
            var grpStatConfig = new GroupBox
            {
                Text = "统计配置", Location = new Point(top, y), Size = new Size(1030, 90)
            };
            this.Controls.Add(grpStatConfig);

            _chkVisibleOnly = new CheckBox { Text = "仅查找可见单元格（跳过隐藏行）", Location = new Point(15, 22), AutoSize = true, Checked = false };
            grpStatConfig.Controls.Add(_chkVisibleOnly);

            _lblHeaderRow = new Label { Text = "表头行范围：", Location = new Point(280, 24), AutoSize = true };
            grpStatConfig.Controls.Add(_lblHeaderRow);

            _numHeaderStart = new NumericUpDown
            {
                Location = new Point(365, 22), Size = new Size(55, 26),
                Minimum = 0, Maximum = 1000, Value = 1
            };
            _numHeaderStart.ValueChanged += (s, e) =>
            {
                if (_numHeaderStart.Value > _numHeaderEnd.Value)
                {
                    _numHeaderEnd.Value = _numHeaderStart.Value;
                }
            };
            grpStatConfig.Controls.Add(_numHeaderStart);

            var lblTo = new Label { Text = "至", Location = new Point(425, 24), AutoSize = true };
            grpStatConfig.Controls.Add(lblTo);

            _numHeaderEnd = new NumericUpDown
            {
                Location = new Point(445, 22), Size = new Size(55, 26),
                Minimum = 0, Maximum = 1000, Value = 1
            };
            _numHeaderEnd.ValueChanged += (s, e) =>
            {
                if (_numHeaderEnd.Value < _numHeaderStart.Value && _numHeaderEnd.Value > 0)
                {
                    _numHeaderStart.Value = _numHeaderEnd.Value;
                }
            };
            grpStatConfig.Controls.Add(_numHeaderEnd);

            var lblHeaderHint = new Label
            {
                Text = "（支持多行表头，如 1 至 2；表头不参与匹配；起始设为 0 表示无表头）",
                Location = new Point(510, 24), AutoSize = true, ForeColor = Color.Gray
            };
            grpStatConfig.Controls.Add(lblHeaderHint);

            var lblStatType = new Label { Text = "统计方式：", Location = new Point(15, 58), AutoSize = true };
            grpStatConfig.Controls.Add(lblStatType);

            _cmbStatType = new ComboBox
            {
                Location = new Point(90, 55), Size = new Size(110, 26),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Microsoft YaHei UI", 9F)
            };
            _cmbStatType.Items.AddRange(new object[] { "求和", "平均值", "计数", "最大值", "最小值" });
            _cmbStatType.SelectedIndex = 0;
            grpStatConfig.Controls.Add(_cmbStatType);

            var lblStatCol = new Label { Text = "统计列：", Location = new Point(220, 58), AutoSize = true };
            grpStatConfig.Controls.Add(lblStatCol);

            _txtStatColumn = new TextBox
            {
                Location = new Point(285, 55), Size = new Size(70, 26)
            };
            grpStatConfig.Controls.Add(_txtStatColumn);

            var lblStatColHint = new Label { Text = "（输入列字母，如 C；求和/平均值/最大值/最小值 必填，计数 可留空）",
                Location = new Point(365, 58), AutoSize = true, ForeColor = Color.Gray };
            grpStatConfig.Controls.Add(lblStatColHint);

            y += 100;

            // ===== Result Location Group =====
            var grpResult = new GroupBox
            {
                Text = "结果存放位置（选择起始单元格）", Location = new Point(top, y), Size = new Size(1030, 55)
            };
            this.Controls.Add(grpResult);

            _txtResultLocation = new TextBox
            {
                Location = new Point(15, 22), Size = new Size(400, 26)
            };
            grpResult.Controls.Add(_txtResultLocation);

            _btnPickResultLocation = new Button
            {
                Text = "获取选区", Location = new Point(425, 20), Size = new Size(90, 30),
                BackColor = Color.FromArgb(0, 150, 100), ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold), FlatStyle = FlatStyle.Flat
            };
            _btnPickResultLocation.FlatAppearance.BorderSize = 0;
            _btnPickResultLocation.Click += (s, e) => PickResultLocation();
            grpResult.Controls.Add(_btnPickResultLocation);

            var lblResultHint = new Label
            {
                Text = "统计结果汇总表将从此单元格开始输出。留空则自动创建新工作表。",
                Location = new Point(525, 24), AutoSize = true, ForeColor = Color.Gray
            };
            grpResult.Controls.Add(lblResultHint);

            y += 65;

            // ===== Buttons =====
            var pnlButtons = new Panel { Location = new Point(top, y), Size = new Size(1030, 45) };
            this.Controls.Add(pnlButtons);

            _btnExecute = new Button
            {
                Text = "执行统计", Location = new Point(0, 5), Size = new Size(130, 36),
                BackColor = Color.FromArgb(0, 120, 215), ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold), FlatStyle = FlatStyle.Flat
            };
            _btnExecute.FlatAppearance.BorderSize = 0;
            _btnExecute.Click += (s, e) => ExecuteStat();
            pnlButtons.Controls.Add(_btnExecute);

            _btnStop = new Button
            {
                Text = "停止", Location = new Point(140, 5), Size = new Size(80, 36),
                BackColor = Color.FromArgb(200, 80, 80), ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold), FlatStyle = FlatStyle.Flat,
                Enabled = false
            };
            _btnStop.FlatAppearance.BorderSize = 0;
            _btnStop.Click += (s, e) => { _stopRequested = true; };
            pnlButtons.Controls.Add(_btnStop);

            _btnClose = new Button
            {
                Text = "关闭", Location = new Point(230, 5), Size = new Size(80, 36),
                BackColor = Color.FromArgb(180, 180, 180), ForeColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold), FlatStyle = FlatStyle.Flat
            };
            _btnClose.FlatAppearance.BorderSize = 0;
            _btnClose.Click += (s, e) => this.Close();
            pnlButtons.Controls.Add(_btnClose);

            y += 55;

            // ===== Summary =====
            _lblResultSummary = new Label
            {
                Text = "就绪 — 请添加统计条件并设置统计方式后点击「执行统计」",
                Location = new Point(top, y), Size = new Size(1030, 40),
                Font = new Font("Microsoft YaHei UI", 9F), TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(80, 80, 80), BackColor = Color.FromArgb(245, 245, 245),
                BorderStyle = BorderStyle.FixedSingle
            };
            this.Controls.Add(_lblResultSummary);

            // ===== Video Link =====
            var videoLink = new LinkLabel
            {
                Text = "查看操作视频演示",
                AutoSize = true,
                Location = new Point(14, this.ClientSize.Height - 30),
                Font = new Font("微软雅黑", 9F),
                LinkColor = Color.FromArgb(0, 120, 215),
                ActiveLinkColor = Color.FromArgb(0, 90, 170),
                VisitedLinkColor = Color.FromArgb(100, 100, 100),
                Cursor = Cursors.Hand
            };
            videoLink.LinkClicked += (s, e) =>
            {
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "https://videos.example/multi-condition-stat",
                        UseShellExecute = true
                    });
                }
                catch
                {
                    MessageBox.Show("无法打开浏览器，请手动访问：https://videos.example/multi-condition-stat", 
                        "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            };
            this.Controls.Add(videoLink);

            ScreenHelper.Adapt(this);
        }

        /// <summary>
        /// Defines the nine grid columns. Their Name values are the keys for every cell lookup in
        /// this class, and with Fill sizing the FillWeight values set relative widths. Operator,
        /// data type and logic items must match the labels used by the mapping helpers, because
        /// conditions sit in the grid as these labels and are parsed back from them.
        /// </summary>
        private void SetupConditionColumns()
        {
            _dgvConditions.Columns.Clear();

            // 序号 (read-only)
            var colIndex = new DataGridViewTextBoxColumn
            {
                Name = "colIndex", HeaderText = "序号", Width = 45, ReadOnly = true, FillWeight = 5F
            };
            _dgvConditions.Columns.Add(colIndex);

            // 条件值地址
            var colAddress = new DataGridViewTextBoxColumn
            {
                Name = "colAddress", HeaderText = "条件值地址", Width = 130, FillWeight = 14F
            };
            _dgvConditions.Columns.Add(colAddress);

            // 查找工作表 (combobox)
            var colWorksheet = new DataGridViewComboBoxColumn
            {
                Name = "colWorksheet", HeaderText = "查找工作表", Width = 100, FillWeight = 11F,
                FlatStyle = FlatStyle.Flat
            };
            // Items come later from the active workbook through PopulateSheetNames and
            // RefreshSheetNamesOnDemand.
            _dgvConditions.Columns.Add(colWorksheet);

            // 查找范围
            var colRange = new DataGridViewTextBoxColumn
            {
                Name = "colRange", HeaderText = "查找范围", Width = 100, FillWeight = 11F
            };
            _dgvConditions.Columns.Add(colRange);

            // 匹配列 (column letter, editable combo based on range)
            var colMatchCol = new DataGridViewComboBoxColumn
            {
                Name = "colMatchCol", HeaderText = "匹配列", Width = 60, FillWeight = 7F, FlatStyle = FlatStyle.Flat
            };
            // No items here; AutoFillMatchColumns fills each cell's list from that row's range.
            _dgvConditions.Columns.Add(colMatchCol);

            // 比较方式
            var colOperator = new DataGridViewComboBoxColumn
            {
                Name = "colOperator", HeaderText = "比较方式", Width = 90, FillWeight = 10F, FlatStyle = FlatStyle.Flat
            };
            // Item order is independent of CompareOperator; OperatorToString and ParseOperator
            // translate by text.
            colOperator.Items.AddRange(new object[] { "等于", "大于", "小于", "不等于", "包含", "日期范围", "大于等于", "小于等于" });
            _dgvConditions.Columns.Add(colOperator);

            // 数据类型
            var colDataType = new DataGridViewComboBoxColumn
            {
                Name = "colDataType", HeaderText = "数据类型", Width = 75, FillWeight = 8F, FlatStyle = FlatStyle.Flat
            };
            colDataType.Items.AddRange(new object[] { "文本", "数值", "日期", "布尔", "百分比" });
            _dgvConditions.Columns.Add(colDataType);

            // 区分大小写
            var colCaseSensitive = new DataGridViewCheckBoxColumn
            {
                Name = "colCaseSensitive", HeaderText = "区分大小写", Width = 80, FillWeight = 9F
            };
            _dgvConditions.Columns.Add(colCaseSensitive);

            // 逻辑关系
            var colLogic = new DataGridViewComboBoxColumn
            {
                Name = "colLogic", HeaderText = "逻辑关系", Width = 75, FillWeight = 8F, FlatStyle = FlatStyle.Flat
            };
            colLogic.Items.AddRange(new object[] { "AND", "OR" });
            _dgvConditions.Columns.Add(colLogic);
        }

        /// <summary>
        /// Replaces the worksheet column's items with the active workbook's sheet names in workbook
        /// order; with no active workbook, or on any COM error, the list is left as it was.
        /// </summary>
        private void PopulateSheetNames()
        {
            try
            {
                var wb = _excelApp.ActiveWorkbook;
                if (wb == null) return;
                var sheetNames = new List<string>();
                foreach (Excel.Worksheet ws in wb.Worksheets)
                {
                    sheetNames.Add(ws.Name);
                }
                var col = (DataGridViewComboBoxColumn)_dgvConditions.Columns["colWorksheet"];
                col.Items.Clear();
                foreach (var name in sheetNames)
                {
                    col.Items.Add(name);
                }
            }
            catch { }
        }

        /// <summary>Re-enumerate sheet names on demand so newly-added / renamed / deleted
        /// worksheets are always reflected in the 查找工作表 combo.</summary>
        private void RefreshSheetNamesOnDemand()
        {
            try
            {
                var wb = _excelApp.ActiveWorkbook;
                if (wb == null) return;
                var sheetNames = new List<string>();
                foreach (Excel.Worksheet ws in wb.Worksheets)
                {
                    sheetNames.Add(ws.Name);
                }
                var col = (DataGridViewComboBoxColumn)_dgvConditions.Columns["colWorksheet"];
                var current = col.Items.Cast<string>().ToList();
                // Rebuilds only when the names or their order differ, so opening the dropdown
                // repeatedly does not clear an unchanged list.
                if (sheetNames.Count != current.Count || !sheetNames.SequenceEqual(current))
                {
                    col.Items.Clear();
                    foreach (var name in sheetNames) col.Items.Add(name);
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs when a cell enters edit mode; for the worksheet column the sheet list is refreshed
        /// right away, and again when the dropdown opens.
        /// </summary>
        private void DgvConditions_EditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            // Refresh sheet names whenever the worksheet cell's dropdown becomes available
            if (_dgvConditions.CurrentCell != null &&
                _dgvConditions.CurrentCell.OwningColumn.Name == "colWorksheet")
            {
                RefreshSheetNamesOnDemand();
            }
            if (e.Control is ComboBox combo)
            {
                // The grid reuses its editing ComboBox across cells, so the handler is removed
                // before it is added to keep exactly one subscription.
                combo.DropDown -= ComboBox_DropDown;
                combo.DropDown += ComboBox_DropDown;
            }
        }

        private void ComboBox_DropDown(object sender, EventArgs e)
        {
            if (_dgvConditions.CurrentCell != null &&
                _dgvConditions.CurrentCell.OwningColumn.Name == "colWorksheet")
            {
                RefreshSheetNamesOnDemand();
            }
        }

        /// <summary>
        /// Selects the whole row on entry so SelectedRows reflects the row being edited; delete,
        /// move and pick-selection all read SelectedRows.
        /// </summary>
        private void DgvConditions_CellEnter(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex >= 0 && e.RowIndex < _dgvConditions.Rows.Count)
            {
                _dgvConditions.Rows[e.RowIndex].Selected = true;
            }
        }

        /// <summary>
        /// Adds a blank condition numbered 1 without clearing; every caller has emptied the list
        /// first, so it becomes the only row.
        /// </summary>
        private void AddDefaultCondition()
        {
            var cond = new SearchCondition { Index = 1 };
            _conditions.Add(cond);
            RefreshConditionGrid();
        }

        private void AddCondition()
        {
            // The new condition copies the previous one's logic, so a run of OR rows stays OR;
            // with an empty list it defaults to AND.
            var cond = new SearchCondition { Index = _conditions.Count + 1, Logic = _conditions.Count > 0 ? _conditions.Last().Logic : LogicOperator.And };
            _conditions.Add(cond);
            RefreshConditionGrid();
            // Select the new row
            _dgvConditions.CurrentCell = _dgvConditions.Rows[_dgvConditions.Rows.Count - 1].Cells[1];
            _dgvConditions.BeginEdit(true);
        }

        private void DeleteSelectedCondition()
        {
            if (_dgvConditions.SelectedRows.Count == 0)
            {
                MessageBox.Show("请先选择要删除的条件行。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Indices are removed from largest to smallest so earlier removals do not shift
            // positions still to be removed: for selected rows 1 and 3, row 3 goes first, then row
            // 1. The bound check skips any index past the list.
            foreach (var row in _dgvConditions.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index).OrderByDescending(i => i).ToList())
            {
                if (row < _conditions.Count)
                    _conditions.RemoveAt(row);
            }
            // Keeps at least one row in the grid; otherwise numbers are rewritten to 1..n and the
            // grid is rebuilt from the list.
            if (_conditions.Count == 0)
            {
                AddDefaultCondition();
            }
            else
            {
                ReIndexConditions();
                RefreshConditionGrid();
            }
        }

        private void ClearAllConditions()
        {
            // There is nothing to confirm when the list is already empty; after confirmation the
            // list is reset to a single default row.
            if (_conditions.Count == 0) return;
            if (MessageBox.Show("确定要清空所有统计条件吗？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                _conditions.Clear();
                AddDefaultCondition();
            }
        }

        // ===== Move Up / Down =====
        private void MoveConditionUp()
        {
            // Swaps the first selected condition with the one above it, renumbers, rebuilds the
            // grid and moves the current cell to the new position, so repeated clicks keep moving
            // the same condition. Row 0, or an index past the list, does nothing.
            if (_dgvConditions.SelectedRows.Count == 0) return;
            int idx = _dgvConditions.SelectedRows[0].Index;
            if (idx <= 0 || idx >= _conditions.Count) return;

            var prev = _conditions[idx - 1];
            _conditions[idx - 1] = _conditions[idx];
            _conditions[idx] = prev;
            ReIndexConditions();
            RefreshConditionGrid();
            _dgvConditions.CurrentCell = _dgvConditions.Rows[idx - 1].Cells[1];
        }

        private void MoveConditionDown()
        {
            if (_dgvConditions.SelectedRows.Count == 0) return;
            int idx = _dgvConditions.SelectedRows[0].Index;
            // The last row has nothing below it, so idx must be at most Count-2.
            if (idx < 0 || idx >= _conditions.Count - 1) return;

            var next = _conditions[idx + 1];
            _conditions[idx + 1] = _conditions[idx];
            _conditions[idx] = next;
            ReIndexConditions();
            RefreshConditionGrid();
            _dgvConditions.CurrentCell = _dgvConditions.Rows[idx + 1].Cells[1];
        }

        /// <summary>
        /// The numbers in the first column are positions, so they are rewritten after every reorder
        /// or removal.
        /// </summary>
        private void ReIndexConditions()
        {
            for (int i = 0; i < _conditions.Count; i++) _conditions[i].Index = i + 1;
        }

        /// <summary>
        /// Rebuilds every grid row from _conditions. CellValueChanged is detached meanwhile because
        /// each cell assignment would otherwise run SyncGridToConditions on a partly filled row,
        /// copying its still-empty cells back over the condition's remaining fields.
        /// </summary>
        private void RefreshConditionGrid()
        {
            _dgvConditions.CellValueChanged -= DgvConditions_CellValueChanged;
            _dgvConditions.Rows.Clear();
            for (int i = 0; i < _conditions.Count; i++)
            {
                var c = _conditions[i];
                int rowIdx = _dgvConditions.Rows.Add();
                var row = _dgvConditions.Rows[rowIdx];
                row.Cells["colIndex"].Value = c.Index.ToString();
                row.Cells["colAddress"].Value = c.ConditionAddress;
                row.Cells["colWorksheet"].Value = c.SearchWorksheet;
                row.Cells["colRange"].Value = c.SearchRange;
                row.Cells["colMatchCol"].Value = c.MatchColumn;     // column letter, set as combo
                row.Cells["colOperator"].Value = OperatorToString(c.Operator);
                row.Cells["colDataType"].Value = DataTypeToString(c.DataType);
                row.Cells["colCaseSensitive"].Value = c.CaseSensitive;
                row.Cells["colLogic"].Value = LogicToString(c.Logic);
                row.Cells["colLogic"].ReadOnly = false;

                // Pre-fill match-column dropdown if range is already set
                if (!string.IsNullOrWhiteSpace(c.SearchRange))
                {
                    // AutoFillMatchColumns may replace the value with the range's first column, so
                    // the stored match column is written back afterwards.
                    AutoFillMatchColumns(rowIdx);
                    // Restore saved value
                    if (!string.IsNullOrWhiteSpace(c.MatchColumn))
                    {
                        row.Cells["colMatchCol"].Value = c.MatchColumn;
                    }
                }
            }
            // Re-attached only after all rows exist, so later user edits sync again.
            _dgvConditions.CellValueChanged += DgvConditions_CellValueChanged;
        }

        /// <summary>
        /// Copies each grid row back into the condition at the same position, stopping at the
        /// shorter of the two. Empty cells become empty strings, labels that do not parse fall back
        /// to Equal, Text and AND, and the check box counts only when its value is boolean true.
        /// </summary>
        private void SyncGridToConditions()
        {
            for (int i = 0; i < _conditions.Count && i < _dgvConditions.Rows.Count; i++)
            {
                var row = _dgvConditions.Rows[i];
                var cond = _conditions[i];
                cond.ConditionAddress = row.Cells["colAddress"].Value?.ToString() ?? "";
                cond.SearchWorksheet = row.Cells["colWorksheet"].Value?.ToString() ?? "";
                cond.SearchRange = row.Cells["colRange"].Value?.ToString() ?? "";
                cond.MatchColumn = row.Cells["colMatchCol"].Value?.ToString() ?? "";
                cond.Operator = ParseOperator(row.Cells["colOperator"].Value?.ToString());
                cond.DataType = ParseDataType(row.Cells["colDataType"].Value?.ToString());
                var cbVal = row.Cells["colCaseSensitive"].Value;
                cond.CaseSensitive = cbVal is bool b && b;
                cond.Logic = ParseLogic(row.Cells["colLogic"].Value?.ToString());
            }
        }

        // ===== Save / Load Queries =====
        private static string GetSavedQueriesFilePath()
        {
            // Resolves a fixed file in a folder under the user's roaming application data,
            // creating the folder on first use so the later write does not fail on a missing
            // directory.
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string dir = Path.Combine(appData, "RENRIFENTools");
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            return Path.Combine(dir, "multi_condition_stats.json");
        }

        /// <summary>
        /// A missing file, a blank file, a null deserializer result or any read or parse error all
        /// leave an empty list, so a corrupt file starts the user with no saved queries rather than
        /// blocking the dialog.
        /// </summary>
        private void LoadSavedQueries()
        {
            try
            {
                string path = GetSavedQueriesFilePath();
                if (!File.Exists(path))
                {
                    _savedQueries = new List<SavedStatQuery>();
                    return;
                }
                string json = File.ReadAllText(path);
                if (string.IsNullOrWhiteSpace(json))
                {
                    _savedQueries = new List<SavedStatQuery>();
                    return;
                }
                var serializer = new JavaScriptSerializer();
                _savedQueries = serializer.Deserialize<List<SavedStatQuery>>(json) ?? new List<SavedStatQuery>();
            }
            catch
            {
                _savedQueries = new List<SavedStatQuery>();
            }
        }

        /// <summary>
        /// Serializes the whole list and overwrites the file each time; on failure the error is
        /// shown while the in-memory list keeps the change.
        /// </summary>
        private void PersistSavedQueries()
        {
            try
            {
                var serializer = new JavaScriptSerializer();
                string json = serializer.Serialize(_savedQueries);
                File.WriteAllText(GetSavedQueriesFilePath(), json);
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存统计到文件失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Rebuilds the combo as a placeholder followed by the saved names in list order and ends
        /// on the placeholder; the suppression flag keeps these programmatic changes from loading a
        /// query.
        /// </summary>
        private void RefreshSavedQueryCombo()
        {
            _suppressSavedSelection = true;
            _cmbSavedQueries.Items.Clear();
            _cmbSavedQueries.Items.Add("（请选择已保存的统计）");
            foreach (var q in _savedQueries)
            {
                _cmbSavedQueries.Items.Add(q.Name);
            }
            _cmbSavedQueries.SelectedIndex = 0;
            _suppressSavedSelection = false;
        }

        private void SaveCurrentQuery()
        {
            try
            {
                // Pull pending grid edits into the list before checking or copying it.
                SyncGridToConditions();
                // Saving is refused only when every condition lacks both an address and a range;
                // one partly filled condition is enough to allow it.
                if (_conditions.Count == 0 || _conditions.All(c =>
                        string.IsNullOrWhiteSpace(c.ConditionAddress) && string.IsNullOrWhiteSpace(c.SearchRange)))
                {
                    MessageBox.Show("当前没有可保存的统计条件，请先配置条件。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // A cancelled prompt returns null, and a blank name is treated the same way.
                string name = PromptForQueryName();
                if (string.IsNullOrWhiteSpace(name)) return;
                name = name.Trim();

                // Enum fields and the stat type are stored as integers, so their numeric values
                // must stay stable for existing files to load the same way.
                var dto = new SavedStatQuery
                {
                    Name = name,
                    VisibleOnly = _chkVisibleOnly.Checked,
                    HeaderRow = (int)_numHeaderStart.Value,
                    HeaderRowEnd = (int)_numHeaderEnd.Value,
                    ResultLocation = _txtResultLocation.Text.Trim(),
                    StatType = _cmbStatType.SelectedIndex,
                    StatColumn = _txtStatColumn.Text.Trim(),
                    Conditions = _conditions.Select(c => new SavedConditionDto
                    {
                        ConditionAddress = c.ConditionAddress,
                        SearchWorksheet = c.SearchWorksheet,
                        SearchRange = c.SearchRange,
                        MatchColumn = c.MatchColumn,
                        Operator = (int)c.Operator,
                        DataType = (int)c.DataType,
                        CaseSensitive = c.CaseSensitive,
                        Logic = (int)c.Logic
                    }).ToList()
                };

                // Names match ignoring case, so saving Sales while sales exists asks to overwrite
                // that entry in place, keeping its position in the list.
                int existIndex = _savedQueries.FindIndex(q => string.Equals(q.Name, name, StringComparison.OrdinalIgnoreCase));
                if (existIndex >= 0)
                {
                    var confirm = MessageBox.Show($"已存在名为「{name}」的统计，是否覆盖？",
                        "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (confirm != DialogResult.Yes) return;
                    _savedQueries[existIndex] = dto;
                }
                else
                {
                    _savedQueries.Add(dto);
                }

                PersistSavedQueries();
                RefreshSavedQueryCombo();

                // The combo is offset by one for the placeholder. This assignment raises
                // SelectedIndexChanged with suppression off, so the just-saved query is loaded
                // back into the dialog.
                int newIndex = _savedQueries.FindIndex(q => string.Equals(q.Name, name, StringComparison.OrdinalIgnoreCase));
                if (newIndex >= 0) _cmbSavedQueries.SelectedIndex = newIndex + 1;

                _lblResultSummary.Text = $"统计「{name}」已保存。共 {dto.Conditions.Count} 个条件。";
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存统计失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Shows a modal name prompt owned by this dialog, prefilled from the next saved-query
        /// number (three saved queries give 统计4) and fully selected so typing replaces it. Enter
        /// and Escape map to OK and Cancel; the untrimmed text is returned on OK and null
        /// otherwise.
        /// </summary>
        private string PromptForQueryName()
        {
            using (var prompt = new Form())
            {
                prompt.Text = "保存统计";
                prompt.ClientSize = new Size(360, 130);
                prompt.FormBorderStyle = FormBorderStyle.FixedDialog;
                prompt.StartPosition = FormStartPosition.CenterParent;
                prompt.MaximizeBox = false;
                prompt.MinimizeBox = false;
                prompt.TopMost = true;
                prompt.Font = new Font("Microsoft YaHei UI", 9F);

                var lbl = new Label { Text = "请输入统计名称：", Location = new Point(15, 15), AutoSize = true };
                var txt = new TextBox { Location = new Point(15, 40), Size = new Size(330, 26) };
                var ok = new Button
                {
                    Text = "确定", Location = new Point(170, 85), Size = new Size(80, 32),
                    BackColor = Color.FromArgb(0, 120, 215), ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.OK
                };
                ok.FlatAppearance.BorderSize = 0;
                var cancel = new Button
                {
                    Text = "取消", Location = new Point(260, 85), Size = new Size(80, 32),
                    BackColor = Color.FromArgb(180, 180, 180), ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel
                };
                cancel.FlatAppearance.BorderSize = 0;

                prompt.Controls.Add(lbl);
                prompt.Controls.Add(txt);
                prompt.Controls.Add(ok);
                prompt.Controls.Add(cancel);
                prompt.AcceptButton = ok;
                prompt.CancelButton = cancel;

                txt.Text = $"统计{_savedQueries.Count + 1}";
                txt.SelectAll();

                return prompt.ShowDialog(this) == DialogResult.OK ? txt.Text : null;
            }
        }

        /// <summary>
        /// Combo index 0 is the placeholder, so the list index is SelectedIndex-1; choosing the
        /// placeholder loads nothing.
        /// </summary>
        private void CmbSavedQueries_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_suppressSavedSelection) return;
            int idx = _cmbSavedQueries.SelectedIndex - 1;
            if (idx < 0 || idx >= _savedQueries.Count) return;

            LoadSavedQuery(_savedQueries[idx]);
        }

        /// <summary>
        /// Replaces the current conditions and settings with a saved query. Null strings in the
        /// JSON become empty, integer fields are cast straight back to the enums, and a query with
        /// no conditions still leaves one default row.
        /// </summary>
        private void LoadSavedQuery(SavedStatQuery query)
        {
            try
            {
                _conditions.Clear();
                for (int i = 0; i < query.Conditions.Count; i++)
                {
                    var dto = query.Conditions[i];
                    _conditions.Add(new SearchCondition
                    {
                        Index = i + 1,
                        ConditionAddress = dto.ConditionAddress ?? "",
                        SearchWorksheet = dto.SearchWorksheet ?? "",
                        SearchRange = dto.SearchRange ?? "",
                        MatchColumn = dto.MatchColumn ?? "",
                        Operator = (CompareOperator)dto.Operator,
                        DataType = (ConditionDataType)dto.DataType,
                        CaseSensitive = dto.CaseSensitive,
                        Logic = (LogicOperator)dto.Logic
                    });
                }

                if (_conditions.Count == 0) AddDefaultCondition();
                else RefreshConditionGrid();

                _chkVisibleOnly.Checked = query.VisibleOnly;
                // Header values are clamped into the spinner bounds of 0 to 1000, so a stored 5000
                // becomes 1000, and end is kept at least as large as start.
                int startVal = Math.Max((int)_numHeaderStart.Minimum, Math.Min((int)_numHeaderStart.Maximum, query.HeaderRow));
                int endVal = query.HeaderRowEnd < startVal ? startVal : query.HeaderRowEnd;
                endVal = Math.Max((int)_numHeaderEnd.Minimum, Math.Min((int)_numHeaderEnd.Maximum, endVal));
                // End is set both before and after start because the two spinners' ValueChanged
                // handlers adjust each other; after the final assignment start equals startVal and
                // end equals max(startVal, endVal).
                _numHeaderEnd.Value = Math.Max(startVal, endVal);
                _numHeaderStart.Value = startVal;
                _numHeaderEnd.Value = Math.Max(startVal, endVal);
                _txtResultLocation.Text = query.ResultLocation ?? "";
                // An out-of-range stored stat type leaves the current selection unchanged.
                if (query.StatType >= 0 && query.StatType < _cmbStatType.Items.Count)
                    _cmbStatType.SelectedIndex = query.StatType;
                _txtStatColumn.Text = query.StatColumn ?? "";

                _lblResultSummary.Text = $"已加载统计「{query.Name}」，共 {_conditions.Count} 个条件。";
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载统计失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Delete the currently selected saved query
        private void DeleteSelectedSavedQuery()
        {
            // Deletes the combo's current saved query after confirmation, rewrites the file and
            // resets the combo to the placeholder; conditions already loaded into the grid stay in
            // place.
            int idx = _cmbSavedQueries.SelectedIndex - 1;
            if (idx < 0 || idx >= _savedQueries.Count)
            {
                MessageBox.Show("请先在下拉框中选择要删除的已保存统计。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string name = _savedQueries[idx].Name;
            var confirm = MessageBox.Show($"确定要删除已保存的统计「{name}」吗？",
                "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes) return;

            _savedQueries.RemoveAt(idx);
            PersistSavedQueries();
            RefreshSavedQueryCombo();
            _lblResultSummary.Text = "已删除统计「" + name + "」。";
        }

        // ===== Grid Event Handlers =====
        private void DgvConditions_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            // Commits combo and check box edits as soon as they change instead of when the cell
            // loses focus, so CellValueChanged and the model sync run right after a pick.
            if (_dgvConditions.IsCurrentCellDirty)
            {
                _dgvConditions.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        /// <summary>
        /// Any committed edit resyncs the entire list; a change in the range column also rebuilds
        /// that row's match-column choices.
        /// </summary>
        private void DgvConditions_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= _conditions.Count) return;
            SyncGridToConditions();

            // Auto-fill match column dropdown when range changes
            if (e.ColumnIndex >= 0 && _dgvConditions.Columns[e.ColumnIndex].Name == "colRange")
            {
                AutoFillMatchColumns(e.RowIndex);
            }
        }

        /// <summary>
        /// Replaces the row's match-column items with the column letters covered by its range, so
        /// A2:C9 gives A, B and C. If the current value is not among them (ignoring case), the
        /// first letter is chosen and synced back. A blank or unparseable range leaves the cell
        /// untouched.
        /// </summary>
        private void AutoFillMatchColumns(int rowIndex)
        {
            try
            {
                if (rowIndex < 0 || rowIndex >= _dgvConditions.Rows.Count) return;
                var row = _dgvConditions.Rows[rowIndex];
                string rangeText = row.Cells["colRange"].Value?.ToString() ?? "";
                if (string.IsNullOrWhiteSpace(rangeText)) return;

                var matches = ParseColumnLettersFromRange(rangeText);
                if (matches.Count == 0) return;

                var combo = (DataGridViewComboBoxCell)row.Cells["colMatchCol"];
                // Rebuild the items list each time so it always matches the current range
                combo.Items.Clear();
                foreach (var colLetter in matches) combo.Items.Add(colLetter);

                // If current value is not in the new list, default to the first column
                var currentVal = combo.Value?.ToString() ?? "";
                if (!matches.Contains(currentVal, StringComparer.OrdinalIgnoreCase))
                {
                    combo.Value = matches[0];
                    SyncGridToConditions();
                }
            }
            catch { }
        }

        /// <summary>
        /// Turns a range string into its column letters in order. The sheet prefix up to the last !
        /// and any $ signs are removed first, so Sheet1!$B$2:$D$10 becomes B2:D10 and yields B, C,
        /// D. A reversed span such as D:B yields nothing, as does text matching none of the three
        /// accepted shapes: span, single cell or single column. Letters are uppercased.
        /// </summary>
        private static List<string> ParseColumnLettersFromRange(string rangeText)
        {
            var result = new List<string>();
            try
            {
                // Strip sheet name prefix if present
                if (rangeText.Contains("!"))
                    rangeText = rangeText.Substring(rangeText.LastIndexOf('!') + 1);
                rangeText = rangeText.Replace("$", "");

                // Match A:H or A1:H1000 or A1:A100
                var match = Regex.Match(rangeText, @"^([A-Za-z]{1,3})(\d*):([A-Za-z]{1,3})(\d*)$");
                if (match.Success)
                {
                    string startCol = match.Groups[1].Value.ToUpper();
                    string endCol = match.Groups[3].Value.ToUpper();
                    int startIdx = ColumnLetterToIndex(startCol);
                    int endIdx = ColumnLetterToIndex(endCol);

                    if (startIdx <= endIdx && startIdx > 0)
                    {
                        for (int i = startIdx; i <= endIdx; i++)
                        {
                            result.Add(ColumnIndexToLetter(i));
                        }
                    }
                    return result;
                }

                // Single cell like A1
                match = Regex.Match(rangeText, @"^([A-Za-z]{1,3})\d+$");
                if (match.Success)
                {
                    result.Add(match.Groups[1].Value.ToUpper());
                    return result;
                }

                // Single column like A
                match = Regex.Match(rangeText, @"^([A-Za-z]{1,3})$");
                if (match.Success)
                {
                    result.Add(match.Groups[1].Value.ToUpper());
                    return result;
                }
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Reads the letters as a base-26 number with A=1 and no zero digit: C gives 3, AA gives
        /// 1*26+1 = 27, AZ gives 52. The characters are not checked here; callers pass text already
        /// matched against a letters-only pattern.
        /// </summary>
        private static int ColumnLetterToIndex(string colLetter)
        {
            int result = 0;
            string upper = colLetter.ToUpper();
            for (int i = 0; i < upper.Length; i++)
            {
                char c = upper[i];
                result = result * 26 + (c - 'A' + 1);
            }
            return result;
        }

        /// <summary>
        /// Copies Excel's current selection into a condition row, asking for the address without $
        /// signs. The target row is the first selected grid row, falling back to the current cell's
        /// row, and FillSelectionToRow decides which cell receives it. If Excel's selection is not
        /// a range, nothing changes.
        /// </summary>
        private void PickCurrentSelectionForCondition()
        {
            try
            {
                if (_excelApp.Selection is not Excel.Range sel)
                {
                    MessageBox.Show("请先在 Excel 中选择单元格或区域。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                string address = sel.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                var currentCol = _dgvConditions.CurrentCell?.OwningColumn?.Name ?? "";

                if (_dgvConditions.SelectedRows.Count > 0)
                {
                    int rowIdx = _dgvConditions.SelectedRows[0].Index;
                    if (rowIdx < _dgvConditions.Rows.Count)
                    {
                        FillSelectionToRow(rowIdx, currentCol, address, sel);
                        return;
                    }
                }

                if (_dgvConditions.CurrentCell != null)
                {
                    int rowIdx = _dgvConditions.CurrentCell.RowIndex;
                    FillSelectionToRow(rowIdx, currentCol, address, sel);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("获取选区失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// From the range column, the bare address is stored there and the match-column list is
        /// rebuilt. From any other column, the address with its sheet name in front goes to the
        /// condition-address column, so it later resolves on that sheet whichever sheet is active.
        /// If the sheet name cannot be read, the unprefixed address is kept.
        /// </summary>
        private void FillSelectionToRow(int rowIdx, string currentColumnName, string address, Excel.Range rng)
        {
            if (currentColumnName == "colRange")
            {
                _dgvConditions.Rows[rowIdx].Cells["colRange"].Value = address;
            }
            else if (currentColumnName == "colAddress")
            {
                string simple;
                try
                {
                    var ws = (Excel.Worksheet)rng.Worksheet;
                    string sheetName = ws.Name;
                    simple = address.Contains("!") ? address : sheetName + "!" + address;
                }
                catch { simple = address; }
                _dgvConditions.Rows[rowIdx].Cells["colAddress"].Value = simple;
            }
            else
            {
                // Default: set condition address
                string simple;
                try
                {
                    var ws = (Excel.Worksheet)rng.Worksheet;
                    string sheetName = ws.Name;
                    simple = address.Contains("!") ? address : sheetName + "!" + address;
                }
                catch { simple = address; }
                _dgvConditions.Rows[rowIdx].Cells["colAddress"].Value = simple;
            }

            SyncGridToConditions();
            // Refresh dependent dropdown (match column)
            if (currentColumnName == "colRange") AutoFillMatchColumns(rowIdx);
        }

        // ===== Operator Mappings =====
        private static string OperatorToString(CompareOperator op) => op switch
        {
            CompareOperator.Equal => "等于",
            CompareOperator.GreaterThan => "大于",
            CompareOperator.LessThan => "小于",
            CompareOperator.NotEqual => "不等于",
            CompareOperator.Contains => "包含",
            CompareOperator.DateRange => "日期范围",
            CompareOperator.GreaterOrEqual => "大于等于",
            CompareOperator.LessOrEqual => "小于等于",
            _ => "等于"
        };

        /// <summary>
        /// Reverse of OperatorToString; null or unknown text becomes Equal.
        /// </summary>
        private static CompareOperator ParseOperator(string s) => s switch
        {
            "等于" => CompareOperator.Equal,
            "大于" => CompareOperator.GreaterThan,
            "小于" => CompareOperator.LessThan,
            "不等于" => CompareOperator.NotEqual,
            "包含" => CompareOperator.Contains,
            "日期范围" => CompareOperator.DateRange,
            "大于等于" => CompareOperator.GreaterOrEqual,
            "小于等于" => CompareOperator.LessOrEqual,
            _ => CompareOperator.Equal
        };

        private static string DataTypeToString(ConditionDataType dt) => dt switch
        {
            ConditionDataType.Text => "文本",
            ConditionDataType.Numeric => "数值",
            ConditionDataType.Date => "日期",
            ConditionDataType.Boolean => "布尔",
            ConditionDataType.Percentage => "百分比",
            _ => "文本"
        };

        /// <summary>
        /// Reverse of DataTypeToString; null or unknown text becomes Text.
        /// </summary>
        private static ConditionDataType ParseDataType(string s) => s switch
        {
            "文本" => ConditionDataType.Text,
            "数值" => ConditionDataType.Numeric,
            "日期" => ConditionDataType.Date,
            "布尔" => ConditionDataType.Boolean,
            "百分比" => ConditionDataType.Percentage,
            _ => ConditionDataType.Text
        };

        /// <summary>
        /// Anything other than exactly OR, including a blank cell, parses as AND.
        /// </summary>
        private static string LogicToString(LogicOperator logic) => logic == LogicOperator.Or ? "OR" : "AND";
        private static LogicOperator ParseLogic(string s) => s == "OR" ? LogicOperator.Or : LogicOperator.And;

        /// <summary>
        /// Labels for messages and the result table, in the same order as the stat combo's items.
        /// </summary>
        private static string StatTypeToString(StatType st) => st switch
        {
            StatType.Sum => "求和",
            StatType.Average => "平均值",
            StatType.Count => "计数",
            StatType.Max => "最大值",
            StatType.Min => "最小值",
            _ => "求和"
        };

        // ===== Execute Stat =====
        private void ExecuteStat()
        {
            try
            {
                // Runs the whole pipeline: sync, validate, check the stat column, read condition
                // values, group the conditions, scan each sheet, then compute and write the
                // result. Failed checks surface as UserFriendlyException and show as warnings,
                // other exceptions show as errors, and the buttons are restored in finally either
                // way.
                SyncGridToConditions();
                ValidateConditions();

                // The combo index is cast to StatType directly, so the combo items and the enum
                // must stay in the same order.
                StatType statType = (StatType)_cmbStatType.SelectedIndex;
                string statColumn = _txtStatColumn.Text.Trim();
                // Count ignores the stat column, so it may be blank or hold anything.
                if (statType != StatType.Count)
                {
                    if (string.IsNullOrWhiteSpace(statColumn))
                        throw new UserFriendlyException($"「{StatTypeToString(statType)}」统计需要指定统计列，请填写列字母如 C。");
                    if (!Regex.IsMatch(statColumn, @"^[A-Za-z]{1,3}$"))
                        throw new UserFriendlyException($"统计列「{statColumn}」格式无效，请输入列字母如 A/B/C/AA。");
                }

                // Must follow validation because it resolves each condition's address; failures
                // inside it are swallowed, leaving that condition's value unset.
                ResolveConditionValues();

                // Groups are built once over all conditions and reused for every sheet searched.
                var conditionGroups = BuildConditionGroups();

                _btnExecute.Enabled = false;
                _btnStop.Enabled = true;
                _stopRequested = false;
                _lblResultSummary.Text = "正在统计中...";
                // Refresh paints the label now, before the long scan keeps the UI thread busy.
                _lblResultSummary.Refresh();

                var sw = Stopwatch.StartNew();
                int totalRowsScanned = 0;
                var allMatches = new List<MatchResult>();
                bool visibleOnly = _chkVisibleOnly.Checked;
                int headerRowStart = (int)_numHeaderStart.Value;
                int headerRowEnd = (int)_numHeaderEnd.Value;
                if (headerRowEnd < headerRowStart) headerRowEnd = headerRowStart;
                // Rows up to lastHeaderRow are skipped: with header 1 to 2, rows 1 and 2 are
                // skipped, while a start of 0 means no header, so nothing is skipped even if end
                // is above 0.
                int lastHeaderRow = headerRowStart > 0 ? headerRowEnd : 0;

                // Conditions are grouped by exact sheet name so each sheet is read once;
                // conditions without a sheet drop out here, though validation has already rejected
                // them.
                var conditionsPerSheet = _conditions
                    .Where(c => !string.IsNullOrWhiteSpace(c.SearchWorksheet))
                    .GroupBy(c => c.SearchWorksheet)
                    .ToList();

                foreach (var sheetGroup in conditionsPerSheet)
                {
                    if (_stopRequested) break;

                    Excel.Worksheet ws;
                    // A name the workbook no longer has skips that sheet.
                    try { ws = (Excel.Worksheet)_excelApp.Worksheets[sheetGroup.Key]; }
                    catch { continue; }

                    // totalRowsScanned is shared across sheets through ref and counts only rows
                    // past the header and visibility filters.
                    var sheetMatches = SearchSheet(ws, sheetGroup.ToList(), conditionGroups, visibleOnly, lastHeaderRow, ref totalRowsScanned);
                    if (_stopRequested) break;

                    allMatches.AddRange(sheetMatches);
                }

                // A stop reports progress so far and writes nothing to the workbook.
                if (_stopRequested)
                {
                    sw.Stop();
                    _lblResultSummary.Text = $"统计已停止。共扫描 {totalRowsScanned} 行，匹配 {allMatches.Count} 行，耗时 {sw.Elapsed.TotalSeconds:F1} 秒。";
                    return;
                }

                // Compute the statistic across all matched rows
                int numericCount;
                double statValue = ComputeStatValue(statType, statColumn, allMatches, out numericCount);

                sw.Stop();

                // With no matches the run reports and returns without writing output.
                if (allMatches.Count == 0)
                {
                    _lblResultSummary.Text = $"统计完成！共扫描 {totalRowsScanned} 行，匹配 0 行，无符合条件的数据。耗时 {sw.Elapsed.TotalSeconds:F1} 秒。";
                    MessageBox.Show("未找到匹配的数据行，统计结果为 0。", "统计结果", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Warn when the statistic column has no numeric values (e.g. all blanks)
                if (statType != StatType.Count && numericCount == 0)
                {
                    // This only warns; the zero result is still written below.
                    _lblResultSummary.Text = $"统计完成！共扫描 {totalRowsScanned} 行，匹配 {allMatches.Count} 行，但统计列「{statColumn}」中没有可用的数值，结果为 0。耗时 {sw.Elapsed.TotalSeconds:F1} 秒。";
                    MessageBox.Show($"匹配到 {allMatches.Count} 行，但统计列「{statColumn}」中没有可纳入统计的数值（空或非数值），结果为 0。",
                        "统计结果", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }

                // Output statistic result
                OutputStatResult(statType, statColumn, allMatches.Count, statValue);

                _lblResultSummary.Text = $"统计完成！共扫描 {totalRowsScanned} 行，匹配 {allMatches.Count} 行，结果={FormatStatValue(statType, statValue)}，耗时 {sw.Elapsed.TotalSeconds:F1} 秒。";
            }
            catch (UserFriendlyException ex)
            {
                _lblResultSummary.Text = "错误: " + ex.Message;
                MessageBox.Show(ex.Message, "统计条件错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            catch (Exception ex)
            {
                _lblResultSummary.Text = "统计出错: " + ex.Message;
                MessageBox.Show("统计出错: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _btnExecute.Enabled = true;
                _btnStop.Enabled = false;
            }
        }

        /// <summary>Compute the requested statistic for the matched rows.
        /// For Average, the denominator is the number of NUMERIC values found
        /// (blank/non-numeric cells in the stat column are ignored).</summary>
        private double ComputeStatValue(StatType statType, string statColumn, List<MatchResult> results, out int numericCount)
        {
            numericCount = 0;
            // For Count the result is the number of matched rows and numericCount mirrors it, so
            // the caller's no-numeric warning cannot fire.
            if (statType == StatType.Count)
            {
                numericCount = results.Count;
                return results.Count;
            }

            // Compute statistics per worksheet by reading the statistic column in bulk
            double sum = 0;
            // Starting max at double.MinValue and min at double.MaxValue lets the first number
            // replace both; they are returned only when numericCount is positive.
            double maxVal = double.MinValue;
            double minVal = double.MaxValue;

            int statColIdx = ColumnLetterToIndex(statColumn);

            int cnt = 0;
            // Matches are grouped per worksheet, and one block from the first to the last matched
            // row of the stat column is read per group; matches on rows 5 and 8 read rows 5 to 8
            // once and index them as 1 and 4.
            foreach (var grp in results.GroupBy(r => r.Worksheet))
            {
                if (_stopRequested) break;
                var ws = grp.Key;
                var rows = grp.Select(r => r.Row).ToList();
                if (rows.Count == 0) continue;

                int rowStart = rows.Min();
                int rowEnd = rows.Max();
                object[,] colData = null;
                object singleVal = null;
                // Value2 of a one-cell range is a bare value rather than a 2-D array, so that case
                // is kept separately.
                bool singleRow = rowStart == rowEnd;
                try
                {
                    var topLeft = ((Excel.Worksheet)ws).Cells[rowStart, statColIdx];
                    var bottomRight = ((Excel.Worksheet)ws).Cells[rowEnd, statColIdx];
                    var range = ((Excel.Worksheet)ws).Range[topLeft, bottomRight];
                    if (singleRow)
                    {
                        singleVal = range.Value2;
                    }
                    else
                    {
                        colData = (object[,])range.Value2;
                    }
                }
                catch { continue; }

                // Reached only when the read succeeded; a failed read has already skipped this
                // worksheet's rows.
                foreach (int row in rows)
                {
                    double d;
                    // Blank and non-numeric cells are left out, so for Average the values 10,
                    // blank and 20 give 30 / 2 = 15, not 30 / 3.
                    if (TryToDouble(singleRow ? singleVal : (colData != null ? colData[row - rowStart + 1, 1] : null), out d))
                    {
                        sum += d;
                        if (d > maxVal) maxVal = d;
                        if (d < minVal) minVal = d;
                        numericCount++;
                    }
                    cnt++;
                    // Yields to the message loop every 200 values so the Stop button can be
                    // clicked.
                    if (cnt % 200 == 0) Application.DoEvents();
                }
            }

            switch (statType)
            {
                case StatType.Sum: return sum;
                case StatType.Average: return numericCount > 0 ? sum / numericCount : 0;
                case StatType.Max: return numericCount > 0 ? maxVal : 0;
                case StatType.Min: return numericCount > 0 ? minVal : 0;
                default: return sum;
            }
        }

        /// <summary>Parse a cell value as a number. Returns false for null/empty/blank
        /// or non-numeric values (such as blank cells in the statistic column), so they
        /// are excluded rather than counted as 0.</summary>
        private static bool TryToDouble(object v, out double d)
        {
            d = 0;
            if (v == null || v is DBNull) return false;
            if (v is double dd) { d = dd; return true; }
            if (v is float ff) { d = ff; return true; }
            if (v is int ii) { d = ii; return true; }
            if (v is long ll) { d = ll; return true; }
            if (v is decimal dec) { d = (double)dec; return true; }
            // Other types, such as numeric text, are parsed with the current culture's number
            // format.
            var s = v.ToString();
            if (string.IsNullOrWhiteSpace(s)) return false;
            return double.TryParse(s, out d);
        }

        /// <summary>
        /// Count is rounded to a whole number; other results show up to six decimals with trailing
        /// zeros dropped, so 2.5 shows as 2.5 and 1/3 as 0.333333.
        /// </summary>
        private static string FormatStatValue(StatType statType, double value)
        {
            if (statType == StatType.Count) return ((long)Math.Round(value)).ToString();
            return value.ToString("0.######");
        }

        /// <summary>
        /// Writes a header row and a value row, four columns wide, in one Value2 assignment, then
        /// formats them and activates the sheet at the first cell. A blank location adds a new
        /// sheet after the active one, named with a timestamp to the second; otherwise the given
        /// range's top-left cell anchors the block, so Sheet2!D5 fills D5:G6. Screen updating is
        /// turned back on in finally even when writing fails.
        /// </summary>
        private void OutputStatResult(StatType statType, string statColumn, int matchCount, double statValue)
        {
            _excelApp.ScreenUpdating = false;
            try
            {
                var resultLoc = _txtResultLocation.Text.Trim();
                Excel.Worksheet resultSheet;
                int startRow;
                int startCol;

                if (string.IsNullOrWhiteSpace(resultLoc))
                {
                    var newSheet = (Excel.Worksheet)_excelApp.Worksheets.Add(Type.Missing, _excelApp.ActiveSheet, Type.Missing, Type.Missing);
                    newSheet.Name = $"多条件统计结果_{DateTime.Now:yyyyMMddHHmmss}";
                    resultSheet = newSheet;
                    startRow = 1;
                    startCol = 1;
                }
                else
                {
                    Excel.Range resultRange;
                    try
                    {
                        // An unparseable location becomes a UserFriendlyException, which
                        // ExecuteStat shows as a warning.
                        resultRange = _excelApp.Range[resultLoc];
                    }
                    catch
                    {
                        throw new UserFriendlyException($"结果存放位置「{resultLoc}」无效，请检查格式。");
                    }
                    resultSheet = resultRange.Worksheet;
                    startRow = resultRange.Row;
                    startCol = resultRange.Column;
                }

                string statColDisplay = statType == StatType.Count ? "—" : statColumn.ToUpper();
                // Header row: fixed columns at startCol..startCol+3
                // A: 统计方式  B: 统计列  C: 匹配行数  D: 统计结果
                var data = new object[2, 4];
                data[0, 0] = "统计方式";
                data[0, 1] = "统计列";
                data[0, 2] = "匹配行数";
                data[0, 3] = "统计结果";
                data[1, 0] = StatTypeToString(statType);
                data[1, 1] = statColDisplay;
                data[1, 2] = matchCount;
                // For Count the match count is also written as the result.
                data[1, 3] = statType == StatType.Count ? matchCount : statValue;

                var rngOut = resultSheet.Range[
                    resultSheet.Cells[startRow, startCol],
                    resultSheet.Cells[startRow + 1, startCol + 3]];
                rngOut.Value2 = data;

                // Formatting failures are ignored; the values are already written.
                try
                {
                    var headerRng = resultSheet.Range[
                        resultSheet.Cells[startRow, startCol],
                        resultSheet.Cells[startRow, startCol + 3]];
                    headerRng.Font.Bold = true;
                    headerRng.Interior.Color = ColorTranslator.ToOle(Color.FromArgb(217, 225, 242));
                    rngOut.Borders.LineStyle = Excel.XlLineStyle.xlContinuous;
                }
                catch { }

                var firstCell = resultSheet.Cells[startRow, startCol];
                ((Excel.Worksheet)resultSheet).Activate();
                firstCell.Select();
            }
            finally
            {
                _excelApp.ScreenUpdating = true;
            }
        }

        // ===== Validation =====
        private void ValidateConditions()
        {
            // Stops at the first problem, naming the 1-based condition in the message. Checks run
            // in this order: required fields, the sheet exists, the address resolves, the match
            // column is one to three letters, and a date range covers at least two cells.
            if (_conditions.Count == 0)
                throw new UserFriendlyException("请至少添加一个统计条件。");

            for (int i = 0; i < _conditions.Count; i++)
            {
                var cond = _conditions[i];
                int rowNum = i + 1;

                if (string.IsNullOrWhiteSpace(cond.ConditionAddress))
                    throw new UserFriendlyException($"条件 {rowNum}: 条件值地址不能为空，请填写或点击「获取选区」按钮。");

                if (string.IsNullOrWhiteSpace(cond.SearchWorksheet))
                    throw new UserFriendlyException($"条件 {rowNum}: 请选择查找工作表。");

                if (string.IsNullOrWhiteSpace(cond.SearchRange))
                    throw new UserFriendlyException($"条件 {rowNum}: 查找范围不能为空，请填写如 A:H 或 A1:H1000。");

                if (string.IsNullOrWhiteSpace(cond.MatchColumn))
                    throw new UserFriendlyException($"条件 {rowNum}: 匹配列不能为空，请填写列字母如 A/B/C。");

                // Check sheet exists
                try { _ = _excelApp.Worksheets[cond.SearchWorksheet]; }
                catch { throw new UserFriendlyException($"条件 {rowNum}: 工作表「{cond.SearchWorksheet}」不存在。"); }

                // Check address is valid format
                try { _ = _excelApp.Range[cond.ConditionAddress]; }
                catch { throw new UserFriendlyException($"条件 {rowNum}: 条件值地址「{cond.ConditionAddress}」无效，请检查格式。"); }

                // Check match column is a valid column letter
                if (!Regex.IsMatch(cond.MatchColumn, @"^[A-Za-z]{1,3}$"))
                    throw new UserFriendlyException($"条件 {rowNum}: 匹配列「{cond.MatchColumn}」格式无效，请输入列字母如 A/B/C/AA。");

                // For date range operator, address must contain 2 cells
                if (cond.Operator == CompareOperator.DateRange)
                {
                    // Only the user-facing error is rethrown; any other failure while counting
                    // cells is ignored here.
                    try
                    {
                        var rng = _excelApp.Range[cond.ConditionAddress];
                        if (rng.Cells.Count < 2)
                            throw new UserFriendlyException($"条件 {rowNum}: 日期范围需要选择两个单元格（起始日期和结束日期）。");
                    }
                    catch (UserFriendlyException) { throw; }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Reads each condition's comparison value from its address and stores it on the condition
        /// for EvaluateCondition. Only the first cell of a multi-cell address is used, except for
        /// date ranges, whose start and end come from the first cell and the cell to its right, so
        /// the two dates must sit side by side in a row. A failing condition stops being updated at
        /// the failing step.
        /// </summary>
        private void ResolveConditionValues()
        {
            _excelApp.ScreenUpdating = false;
            try
            {
                foreach (var cond in _conditions)
                {
                    try
                    {
                        var rng = _excelApp.Range[cond.ConditionAddress];
                        if (rng == null) continue;

                        if (cond.Operator == CompareOperator.DateRange && rng.Cells.Count >= 2)
                        {
                            var d1 = ((Excel.Range)rng.Cells[1, 1]).Value;
                            var d2 = ((Excel.Range)rng.Cells[1, 2]).Value;
                            cond.ConditionValue = ConvertToDate(d1);
                            cond.ConditionValue2 = ConvertToDate(d2);
                        }
                        else
                        {
                            var rawValue = ((Excel.Range)rng.Cells[1, 1]).Value;
                            cond.ConditionValue = ConvertConditionValue(rawValue, cond.DataType);
                        }
                    }
                    catch { }
                }
            }
            finally { _excelApp.ScreenUpdating = true; }
        }

        /// <summary>
        /// Converts by the chosen data type. If conversion fails, the value falls back to its text
        /// form, and the Evaluate methods convert again, where a conversion error makes the row
        /// fail that condition.
        /// </summary>
        private object ConvertConditionValue(object rawValue, ConditionDataType dataType)
        {
            if (rawValue == null || rawValue is DBNull) return null;
            try
            {
                switch (dataType)
                {
                    case ConditionDataType.Numeric:
                    case ConditionDataType.Percentage:
                        return Convert.ToDouble(rawValue);
                    case ConditionDataType.Date:
                        return ConvertToDate(rawValue);
                    case ConditionDataType.Boolean:
                        return Convert.ToBoolean(rawValue);
                    case ConditionDataType.Text:
                    default:
                        return (rawValue?.ToString()) ?? "";
                }
            }
            catch { return rawValue?.ToString() ?? ""; }
        }

        /// <summary>
        /// Accepts a DateTime, a number inside the bounds tested below read as an OLE Automation
        /// date, or text that DateTime.TryParse understands; anything else, including null, throws.
        /// Value2 returns dates as numbers, so the double path is what handles bulk-read cells.
        /// </summary>
        private static DateTime ConvertToDate(object rawValue)
        {
            if (rawValue is DateTime dt) return dt;
            if (rawValue is double dblVal)
            {
                if (dblVal > 1 && dblVal < 2958466) return DateTime.FromOADate(dblVal);
            }
            if (rawValue is string strVal && DateTime.TryParse(strVal, out var parsed))
                return parsed;
            throw new Exception($"无法将值「{rawValue}」转换为日期。");
        }

        // ===== Condition Group Evaluation (with AND/OR logic) =====
        private List<List<SearchCondition>> BuildConditionGroups()
        {
            // Splits the ordered conditions at each OR, since a condition's Logic joins it to the
            // next one: A(AND) B(OR) C(AND) D becomes [A,B] and [C,D], read as (A and B) or (C and
            // D). The last condition closes the final group whatever its Logic.
            var groups = new List<List<SearchCondition>>();
            var current = new List<SearchCondition>();

            for (int i = 0; i < _conditions.Count; i++)
            {
                current.Add(_conditions[i]);
                if (i == _conditions.Count - 1 || _conditions[i].Logic == LogicOperator.Or)
                {
                    groups.Add(current);
                    current = new List<SearchCondition>();
                }
            }
            if (current.Count > 0) groups.Add(current);
            return groups;
        }

        // ===== Search =====
        private List<MatchResult> SearchSheet(Excel.Worksheet sheet,
            List<SearchCondition> sheetConditions,
            List<List<SearchCondition>> conditionGroups,
            bool visibleOnly, int headerRow, ref int totalRowsScanned)
        {
            // Searches one sheet: unions its condition ranges, reads them in one call, then tests
            // each data row against the groups, OR across groups and AND within a group, with
            // early exit. Any error returns the matches collected so far.
            var results = new List<MatchResult>();
            try
            {
                // Collect ALL ranges from conditions for this sheet
                Excel.Range unionRange = null;
                foreach (var cond in sheetConditions)
                {
                    try
                    {
                        // Ranges that fail to parse are skipped; if none parse, the sheet yields
                        // no matches.
                        var rng = sheet.Range[cond.SearchRange];
                        if (unionRange == null)
                            unionRange = rng;
                        else
                            unionRange = _excelApp.Union(unionRange, rng);
                    }
                    catch { }
                }
                if (unionRange == null) return results;

                // ===== Bulk read the entire union range into memory =====
                // This converts per-cell COM calls (thousands → a few)
                object[,] allData;
                try
                {
                    // A single cell's Value is a scalar, so it is wrapped in a 1x1 array with
                    // lower bounds of 1 to match how Value2 arrays are indexed.
                    if (unionRange.Cells.Count == 1)
                    {
                        // 1-based like the arrays returned by Value2
                        allData = (object[,])Array.CreateInstance(typeof(object), new[] { 1, 1 }, new[] { 1, 1 });
                        allData[1, 1] = ((Excel.Range)unionRange.Cells[1, 1]).Value;
                    }
                    else
                    {
                        allData = unionRange.Value2 as object[,];
                        if (allData == null) return results;
                    }
                }
                catch { return results; }

                // Array row 1 is sheet row startRow and array column 1 is sheet column startCol;
                // for a union starting at B3, localRow 4 is sheet row 6.
                int rowCount = allData.GetLength(0);
                int colCount = allData.GetLength(1);
                int startRow = unionRange.Row;
                int startCol = unionRange.Column;

                // Pre-compute column mapping: column letter → local index (1-based within bulk array)
                var colLetterToLocal = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Maps each sheet column letter in the block to its array column; for a block
                // starting at B, B maps to 1 and C to 2. A match column outside the block is
                // absent and fails its condition.
                for (int localCol = 1; localCol <= colCount; localCol++)
                {
                    string colLetter = ColumnIndexToLetter(startCol + localCol - 1);
                    colLetterToLocal[colLetter] = localCol;
                }

                // Pre-compute visible rows if needed (1 COM call instead of per-row)
                HashSet<int> visibleRows = null;
                if (visibleOnly)
                {
                    // One SpecialCells call gives the visible set up front instead of a Hidden
                    // check per row.
                    visibleRows = GetVisibleRows(unionRange, startRow, rowCount);
                }

                // Iterate over bulk data in memory (no COM calls per cell)
                for (int localRow = 1; localRow <= rowCount; localRow++)
                {
                    if (_stopRequested) break;

                    int actualRow = startRow + localRow - 1;
                    // headerRow holds the last header row, or 0 when there is none; rows numbered
                    // up to it are never tested.
                    if (actualRow <= headerRow) continue;
                    if (visibleRows != null && !visibleRows.Contains(actualRow)) continue;

                    totalRowsScanned++;

                    bool rowMatched = false;

                    foreach (var group in conditionGroups)
                    {
                        bool allMatch = true;
                        foreach (var cond in group)
                        {
                            // Use match column directly
                            int localCol;
                            if (!colLetterToLocal.TryGetValue(cond.MatchColumn, out localCol))
                            {
                                allMatch = false;
                                break;
                            }

                            // Column bounds check
                            if (localCol < 1 || localCol > colCount)
                            {
                                allMatch = false;
                                break;
                            }

                            object cellValue = allData[localRow, localCol];
                            if (!EvaluateCondition(cond, cellValue))
                            {
                                allMatch = false;
                                break;
                            }
                        }
                        if (allMatch)
                        {
                            rowMatched = true;
                            break;
                        }
                    }

                    if (rowMatched)
                    {
                        // Extract row data from bulk array (no COM call)
                        var rowData = new object[colCount];
                        // The whole block row is copied into the result; ComputeStatValue reads
                        // the stat column from the sheet by row number rather than from this copy.
                        for (int c = 1; c <= colCount; c++)
                        {
                            rowData[c - 1] = allData[localRow, c];
                        }
                        results.Add(new MatchResult { Worksheet = sheet, Row = actualRow, RowData = rowData });
                    }

                    // Periodic UI yield
                    if (localRow % 100 == 0)
                    {
                        // Yields to the message loop every 100 array rows so Stop clicks are
                        // processed.
                        Application.DoEvents();
                    }
                }
            }
            catch (Exception) { }
            return results;
        }

        /// <summary>
        /// A blank cell matches only NotEqual, whatever the data type. Otherwise the data type
        /// picks the comparison, and any conversion error makes the cell fail the condition.
        /// </summary>
        private bool EvaluateCondition(SearchCondition condition, object cellValue)
        {
            if (cellValue == null || cellValue is DBNull)
                return condition.Operator == CompareOperator.NotEqual;

            try
            {
                switch (condition.DataType)
                {
                    case ConditionDataType.Text:
                        return EvaluateText(condition, cellValue.ToString());
                    case ConditionDataType.Numeric:
                    case ConditionDataType.Percentage:
                        return EvaluateNumeric(condition, cellValue);
                    case ConditionDataType.Date:
                        return EvaluateDate(condition, cellValue);
                    case ConditionDataType.Boolean:
                        return EvaluateBoolean(condition, cellValue);
                    default:
                        return EvaluateText(condition, cellValue.ToString());
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Equal and NotEqual compare trimmed text on both sides, while Contains trims only the
        /// condition value. Case sensitivity switches between ordinal comparison with and without
        /// case. Operators with no text meaning, such as GreaterThan, fall back to equality.
        /// </summary>
        private bool EvaluateText(SearchCondition condition, string cellText)
        {
            string condVal = condition.ConditionValue?.ToString() ?? "";
            StringComparison comp = condition.CaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            switch (condition.Operator)
            {
                case CompareOperator.Equal: return string.Equals(cellText.Trim(), condVal.Trim(), comp);
                case CompareOperator.NotEqual: return !string.Equals(cellText.Trim(), condVal.Trim(), comp);
                case CompareOperator.Contains: return cellText.IndexOf(condVal.Trim(), comp) >= 0;
                default: return string.Equals(cellText.Trim(), condVal.Trim(), comp);
            }
        }

        private bool EvaluateNumeric(SearchCondition condition, object cellValue)
        {
            double cv = Convert.ToDouble(cellValue);
            double condVal = Convert.ToDouble(condition.ConditionValue);
            switch (condition.Operator)
            {
                case CompareOperator.Equal: return Math.Abs(cv - condVal) < 1e-10;
                case CompareOperator.GreaterThan: return cv > condVal;
                case CompareOperator.LessThan: return cv < condVal;
                case CompareOperator.NotEqual: return Math.Abs(cv - condVal) >= 1e-10;
                case CompareOperator.GreaterOrEqual: return cv >= condVal;
                case CompareOperator.LessOrEqual: return cv <= condVal;
                default: return Math.Abs(cv - condVal) < 1e-10;
            }
        }

        /// <summary>
        /// Equal, NotEqual and the inclusive DateRange compare calendar days only, while the
        /// ordering operators compare full date and time, so a cell at noon is greater than a
        /// condition date at midnight of the same day.
        /// </summary>
        private bool EvaluateDate(SearchCondition condition, object cellValue)
        {
            DateTime cv = ConvertToDate(cellValue);
            DateTime condVal = ConvertToDate(condition.ConditionValue);
            if (condition.Operator == CompareOperator.DateRange)
            {
                // ResolveConditionValues sets ConditionValue2 only for DateRange conditions.
                DateTime condVal2 = ConvertToDate(condition.ConditionValue2);
                return cv.Date >= condVal.Date && cv.Date <= condVal2.Date;
            }
            switch (condition.Operator)
            {
                case CompareOperator.Equal: return cv.Date == condVal.Date;
                case CompareOperator.GreaterThan: return cv > condVal;
                case CompareOperator.LessThan: return cv < condVal;
                case CompareOperator.NotEqual: return cv.Date != condVal.Date;
                case CompareOperator.GreaterOrEqual: return cv >= condVal;
                case CompareOperator.LessOrEqual: return cv <= condVal;
                default: return cv.Date == condVal.Date;
            }
        }

        /// <summary>
        /// Equal tests equality; every other operator is treated as not-equal.
        /// </summary>
        private bool EvaluateBoolean(SearchCondition condition, object cellValue)
        {
            bool cv = Convert.ToBoolean(cellValue);
            bool condVal = Convert.ToBoolean(condition.ConditionValue);
            return condition.Operator switch
            {
                CompareOperator.Equal => cv == condVal,
                _ => cv != condVal
            };
        }

        // ===== Result Location =====
        private void PickResultLocation()
        {
            // Stores the selection's address with its sheet name in front, so OutputStatResult
            // writes to that sheet even if another sheet is active at run time. Only the top-left
            // cell of a larger selection is used later.
            try
            {
                if (_excelApp.Selection is not Excel.Range sel)
                {
                    MessageBox.Show("请先在 Excel 中选择一个起始单元格。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                string address = sel.get_Address(false, false, Excel.XlReferenceStyle.xlA1);
                try
                {
                    var activeSheetName = ((Excel.Worksheet)sel.Worksheet).Name;
                    if (!address.Contains("!"))
                        address = activeSheetName + "!" + address;
                }
                catch { }
                _txtResultLocation.Text = address;
            }
            catch (Exception ex)
            {
                MessageBox.Show("获取选区失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Unions the search ranges of every condition whose sheet name matches this sheet ignoring
        /// case; unparseable ranges are skipped, and null means none applied.
        /// </summary>
        private Excel.Range GetSheetUnionRange(Excel.Worksheet sheet)
        {
            Excel.Range union = null;
            foreach (var cond in _conditions)
            {
                if (string.Equals(cond.SearchWorksheet, sheet.Name, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        var rng = sheet.Range[cond.SearchRange];
                        union = union == null ? rng : _excelApp.Union(union, rng);
                    }
                    catch { }
                }
            }
            return union;
        }

        /// <summary>
        /// Inverse of ColumnLetterToIndex; decrementing before each modulo handles the missing zero
        /// digit: 28 becomes 27, giving B, then 27/26 = 1 becomes 0, giving A, so the result is AB.
        /// Values below 1 return A.
        /// </summary>
        private static string ColumnIndexToLetter(int colIndex)
        {
            if (colIndex < 1) return "A";
            string colStr = "";
            while (colIndex > 0)
            {
                colIndex--;
                colStr = (char)('A' + colIndex % 26) + colStr;
                colIndex /= 26;
            }
            return colStr;
        }

        // ===== Visible Row Helpers =====
        private HashSet<int> GetVisibleRows(Excel.Range range, int startRow, int rowCount)
        {
            // Collects the sheet row numbers of visible rows from the areas SpecialCells returns.
            // When SpecialCells throws, as it does when it finds no matching cells, each row's
            // Hidden flag is checked instead, one COM call per row.
            var visibleSet = new HashSet<int>();
            try
            {
                var cells = range.SpecialCells(Excel.XlCellType.xlCellTypeVisible);
                foreach (Excel.Range area in cells.Areas)
                {
                    // Each area adds its rows from first to last; a row covered by several areas
                    // is stored once because the set ignores duplicates.
                    for (int r = area.Row; r <= area.Row + area.Rows.Count - 1; r++)
                        visibleSet.Add(r);
                }
            }
            catch
            {
                for (int localRow = 1; localRow <= rowCount; localRow++)
                {
                    int actualRow = startRow + localRow - 1;
                    try
                    {
                        if (!(bool)((Excel.Range)range.Rows[localRow]).EntireRow.Hidden)
                            visibleSet.Add(actualRow);
                    }
                    catch { }
                }
            }
            return visibleSet;
        }
    }
}
