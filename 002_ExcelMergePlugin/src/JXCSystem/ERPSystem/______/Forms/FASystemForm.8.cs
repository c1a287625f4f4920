/*
 * Builds the voucher query page, the trial balance page and the balance sheet page of the finance
 * main form, and adds exporting of the current view and a monthly net profit calculation. Each
 * Build method creates a filter toolbar, a grid and a title, loads the first data itself, and
 * wires its toolbar buttons to call the same load method again. The load methods read the filter
 * controls, run parameterized SQL through FinanceDatabaseService.Instance.QueryDataTable and add
 * grid rows in the same order as the columns set up at build time. Only vouchers with Status 3
 * contribute amounts to the trial balance and the net profit figures. ExportCurrentView uses
 * _currentPageTag to pick which grid to export.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.Utils;

namespace JXCSystem.ERPSystem.财务软件系统.Forms
{
    /// <summary>
    /// 财务软件主窗体
    /// 包含：账套管理、初始化向导、凭证处理、账簿查询、报表生成、现金流量表、
    ///        凭证序号、系统管理（用户/密码/备份）、结账工具
    /// </summary>
    public partial class FASystemForm : Form
    {
        // ==================== 凭证管理 ====================

        private Panel BuildVoucherListPanel()
        {
            // The grid, the toolbar and the title are added in that order, so WinForms docking
            // puts the title at the very top, the toolbar below it, and lets the grid fill the
            // rest of the space.
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain, Padding = new Padding(20) };

            // 工具栏
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 55, BackColor = Color.White,
                WrapContents = false, Padding = new Padding(15, 10, 15, 10) };

            toolbar.Controls.Add(new Label { Text = "状态:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) });
            // Item order must match the status labels that LoadVoucherList turns into Status
            // values 0 to 3; index 0 means no status filter.
            cboVoucherStatus = new ComboBox { Width = 100, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 2, 10, 0) };
            cboVoucherStatus.Items.AddRange(new object[] { "全部", "草稿", "待审核", "已驳回", "已过账" });
            cboVoucherStatus.SelectedIndex = 0;
            toolbar.Controls.Add(cboVoucherStatus);

            toolbar.Controls.Add(new Label { Text = "起始:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) });
            // The date pickers have no range set, so each starts at the picker's default date, and
            // LoadVoucherList uses both as an inclusive date range.
            dtpQueryStart = new DateTimePicker { Width = 130, Format = DateTimePickerFormat.Short, Margin = new Padding(0, 2, 5, 0) };
            toolbar.Controls.Add(dtpQueryStart);
            toolbar.Controls.Add(new Label { Text = "结束:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) });
            dtpQueryEnd = new DateTimePicker { Width = 130, Format = DateTimePickerFormat.Short, Margin = new Padding(0, 2, 10, 0) };
            toolbar.Controls.Add(dtpQueryEnd);

            toolbar.Controls.Add(new Label { Text = "关键字:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) });
            txtQueryKeyword = new TextBox { Width = 150, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 2, 10, 0) };
            toolbar.Controls.Add(txtQueryKeyword);

            var btnSearch = new ModernButton { Text = "查询", Style = ModernButton.ButtonStyle.Primary, Size = new Size(75, 30), Margin = new Padding(0, 0, 10, 0) };
            // A search clears the grid and queries again with the current toolbar values; it does
            // not add to the rows already shown.
            btnSearch.Click += (s, e) => LoadVoucherList();
            toolbar.Controls.Add(btnSearch);

            var btnExport = new ModernButton { Text = "导出Excel", Style = ModernButton.ButtonStyle.Outline, Size = new Size(90, 30), Margin = new Padding(0, 0, 5, 0) };
            // The lambda reads the queryGrid field when the button is clicked, so it sees the grid
            // assigned further down even though it is wired up before that assignment.
            btnExport.Click += (s, e) => ExcelExportHelper.ExportDataGridView(queryGrid, "凭证列表");
            toolbar.Controls.Add(btnExport);

            // 数据表格
            queryGrid = new ModernDataGridView
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 10, 0, 0),
                AutoGenerateColumns = false,
            };
            // The order of these twelve columns must match the twelve values that LoadVoucherList
            // passes to Rows.Add, because rows are added by position and not by name.
            ConfigureGrid(queryGrid, new[] {
                Tuple.Create("Id", "ID"),
                Tuple.Create("VoucherNo", "凭证号"),
                Tuple.Create("VoucherDate", "日期"),
                Tuple.Create("VoucherType", "类型"),
                Tuple.Create("Summary", "摘要"),
                Tuple.Create("TotalDebit", "借方"),
                Tuple.Create("TotalCredit", "贷方"),
                Tuple.Create("StatusText", "状态"),
                Tuple.Create("CreatedBy", "制单人"),
                Tuple.Create("ReviewedBy", "复核"),
                Tuple.Create("ApprovedBy", "财务主管"),
                Tuple.Create("Action", "操作"),
            });
            // The Id column stays in the grid but is hidden, because the click handler reads the
            // voucher id from it.
            queryGrid.Columns["Id"].Visible = false;
            // Only the Action column is made editable, so clicks on its content still raise
            // CellContentClick.
            queryGrid.Columns["Action"].ReadOnly = false;
            panel.Controls.Add(queryGrid);
            panel.Controls.Add(toolbar);

            var titleLabel = new Label
            {
                Text = "凭证查询",
                Font = new Font("微软雅黑", 16, FontStyle.Bold),
                ForeColor = ThemeColors.TextPrimary,
                AutoSize = true,
                Dock = DockStyle.Top,
                Height = 45,
                Padding = new Padding(0, 10, 0, 0),
            };
            // The first load runs while the panel is being built, so the grid already has data
            // when the page is first shown.
            panel.Controls.Add(titleLabel);

            // 初始化加载
            LoadVoucherList();

            // 操作按钮列事件
            queryGrid.CellContentClick += (s, e) => {
                // RowIndex is -1 for the header row, so this check ignores clicks on column
                // headers.
                if (e.ColumnIndex == queryGrid.Columns["Action"].Index && e.RowIndex >= 0)
                {
                    // The cell text picks the action. A null value becomes an empty string, which
                    // matches neither branch, so nothing happens.
                    var action = queryGrid.Rows[e.RowIndex].Cells["Action"].Value?.ToString() ?? "";
                    // Convert.ToInt32 reads the hidden Id cell, which LoadVoucherList fills from
                    // row["Id"].
                    var id = Convert.ToInt32(queryGrid.Rows[e.RowIndex].Cells["Id"].Value);
                    if (action == "查看详情")
                    {
                        ShowVoucherDetail(id);
                    }
                    else if (action == "删除")
                    {
                        // Deletion asks the user first; answering No leaves both the database and
                        // the grid unchanged.
                        if (MessageBox.Show("确定删除此凭证？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                        {
                            JXCSystem.ERPSystem.财务软件系统.Services.FinanceDatabaseService.Instance.DeleteVoucher(id);
                            // The list is loaded again after deleting so the deleted voucher no
                            // longer appears under the current filters.
                            LoadVoucherList();
                        }
                    }
                }
            };

            return panel;
        }

        /// <summary>
        /// Replaces the grid contents with the vouchers that match the status, date range and
        /// keyword in the toolbar, newest Id first.
        /// </summary>
        private void LoadVoucherList()
        {
            // If the panel has not been built yet, queryGrid is null and there is nothing to fill.
            if (queryGrid == null) return;
            queryGrid.SuspendLayout();
            // Rows are cleared before the query, so if the query fails the grid is left empty.
            queryGrid.Rows.Clear();
            try
            {
                // Each filter has a null-conditional fallback: no status combo means "全部", and no
                // keyword box means an empty keyword.
                var status = cboVoucherStatus?.SelectedItem?.ToString() ?? "全部";
                // Dates go to SQL as yyyy-MM-dd text, for example 2024-03-05. If a picker is
                // missing, the parameter is null.
                var startDate = dtpQueryStart?.Value.ToString("yyyy-MM-dd");
                var endDate = dtpQueryEnd?.Value.ToString("yyyy-MM-dd");
                var keyword = txtQueryKeyword?.Text ?? "";

                // Converts the status label to its stored code. For example, "已驳回" gives 2, and
                // "全部" gives null, which is never used because the Status condition is then left
                // out.
                object statusVal = status == "草稿" ? (object)0 : status == "待审核" ? (object)1 : status == "已驳回" ? (object)2 : status == "已过账" ? (object)3 : null;

                // WHERE 1=1 lets every optional condition start with AND. All four parameters are
                // always passed, even when a condition is left out. The keyword is wrapped in %
                // signs, so it matches anywhere in the number or the summary.
                var dt = JXCSystem.ERPSystem.财务软件系统.Services.FinanceDatabaseService.Instance.QueryDataTable(
                    "SELECT * FROM FS_Vouchers WHERE 1=1" +
                    (status != "全部" ? " AND Status=@s" : "") +
                    " AND VoucherDate>=@sd AND VoucherDate<=@ed" +
                    (!string.IsNullOrEmpty(keyword) ? " AND (VoucherNo LIKE @kw OR Summary LIKE @kw)" : "") +
                    " ORDER BY Id DESC",
                    new { s = statusVal, sd = startDate, ed = endDate, kw = "%" + keyword + "%" });

                foreach (DataRow row in dt.Rows)
                {
                    string statusText = "";
                    // The reverse of the mapping above. A Status outside 0 to 3 leaves the status
                    // text empty.
                    switch (Convert.ToInt32(row["Status"]))
                    {
                        case 0: statusText = "草稿"; break;
                        case 1: statusText = "待审核"; break;
                        case 2: statusText = "已驳回"; break;
                        case 3: statusText = "已过账"; break;
                    }
                    // Amounts are shown with N2 formatting, such as 1,234.50. The three person
                    // columns are read only if the result table has them; otherwise they show
                    // empty text. The last value puts the "查看详情" action text in every row.
                    queryGrid.Rows.Add(
                        row["Id"],
                        row["VoucherNo"]?.ToString() ?? "",
                        row["VoucherDate"]?.ToString() ?? "",
                        row["VoucherType"]?.ToString() ?? "",
                        row["Summary"]?.ToString() ?? "",
                        Convert.ToDecimal(row["TotalDebit"]).ToString("N2"),
                        Convert.ToDecimal(row["TotalCredit"]).ToString("N2"),
                        statusText,
                        row.Table.Columns.Contains("CreatedBy") ? row["CreatedBy"]?.ToString() ?? "" : "",
                        row.Table.Columns.Contains("ReviewedBy") ? row["ReviewedBy"]?.ToString() ?? "" : "",
                        row.Table.Columns.Contains("ApprovedBy") ? row["ApprovedBy"]?.ToString() ?? "" : "",
                        "查看详情"
                    );
                }
            }
            catch { }
            // The empty catch means any exception still reaches this line, so layout always
            // resumes, and rows added before the failure stay in the grid.
            queryGrid.ResumeLayout();
        }

        // ==================== 导出 ====================

        private void ExportCurrentView()
        {
            // 根据当前页面导出
            switch (_currentPageTag)
            {
                // Each page tag maps to one grid and an export name. A null check skips the export
                // when that page was never built, and the user gets no message in that case.
                case "ledgers": if (ledgerGrid != null) ExcelExportHelper.ExportDataGridView(ledgerGrid, "账套列表"); break;
                case "accounts": if (accountGrid != null) ExcelExportHelper.ExportDataGridView(accountGrid, "会计科目"); break;
                case "users": if (userGrid != null) ExcelExportHelper.ExportDataGridView(userGrid, "用户列表"); break;
                case "review": if (reviewGrid != null) ExcelExportHelper.ExportDataGridView(reviewGrid, "待审核凭证"); break;
                case "vlist": if (queryGrid != null) ExcelExportHelper.ExportDataGridView(queryGrid, "凭证列表"); break;
                case "trial": if (trialGrid != null) ExcelExportHelper.ExportDataGridView(trialGrid, "科目余额表"); break;
                case "balance": if (balanceSheetGrid != null) ExcelExportHelper.ExportDataGridView(balanceSheetGrid, "资产负债表"); break;
                case "profit": if (profitGrid != null) ExcelExportHelper.ExportDataGridView(profitGrid, "利润表"); break;
                case "cash_j": if (cashJournalGrid != null) ExcelExportHelper.ExportDataGridView(cashJournalGrid, "现金日记账"); break;
                case "bank_j": if (bankJournalGrid != null) ExcelExportHelper.ExportDataGridView(bankJournalGrid, "银行日记账"); break;
                case "ar": if (arGrid != null) ExcelExportHelper.ExportDataGridView(arGrid, "应收明细"); break;
                case "ap": if (apGrid != null) ExcelExportHelper.ExportDataGridView(apGrid, "应付明细"); break;
                case "journal": if (journalBookGrid != null) ExcelExportHelper.ExportDataGridView(journalBookGrid, "序时账"); break;
                case "general": if (generalLedgerGrid != null) ExcelExportHelper.ExportDataGridView(generalLedgerGrid, "总账"); break;
                case "detail": if (detailLedgerGrid != null) ExcelExportHelper.ExportDataGridView(detailLedgerGrid, "明细账"); break;
                // Any tag not listed here, including a null tag, only shows a toast and exports
                // nothing.
                default: ShowToast("当前视图暂不支持导出"); break;
            }
        }

        // ==================== 报表 ====================

        private Panel BuildTrialBalancePanel()
        {
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain, Padding = new Padding(20) };

            // 条件
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 55, BackColor = Color.White, WrapContents = false, Padding = new Padding(15, 10, 15, 10) };
            toolbar.Controls.Add(new Label { Text = "年份:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) });
            cboTrialYear = new ComboBox { Width = 80, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 2, 10, 0) };
            // The year list runs from 2021 to 9999. If the current year is not in that range, no
            // year ends up selected.
            int curYear = DateTime.Now.Year;
            for (int y = 2021; y <= 9999; y++) cboTrialYear.Items.Add(y.ToString());
            // The item is selected by its string value, so the current year must be formatted the
            // same way as the list items.
            cboTrialYear.SelectedItem = curYear.ToString();
            toolbar.Controls.Add(cboTrialYear);

            toolbar.Controls.Add(new Label { Text = "月份:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) });
            cboTrialMonth = new ComboBox { Width = 60, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 2, 10, 0) };
            for (int m = 1; m <= 12; m++) cboTrialMonth.Items.Add(m.ToString());
            // SelectedIndex is zero-based, so March (month 3) selects index 2, whose text is "3".
            cboTrialMonth.SelectedIndex = DateTime.Now.Month - 1;
            toolbar.Controls.Add(cboTrialMonth);

            var btnQuery = new ModernButton { Text = "查询", Style = ModernButton.ButtonStyle.Primary, Size = new Size(75, 30), Margin = new Padding(0, 0, 10, 0) };
            btnQuery.Click += (s, e) => LoadTrialBalance();
            toolbar.Controls.Add(btnQuery);

            var btnExport = new ModernButton { Text = "导出Excel", Style = ModernButton.ButtonStyle.Outline, Size = new Size(90, 30), Margin = new Padding(0, 0, 5, 0) };
            // This button calls ExportToExcel, while the voucher page calls
            // ExcelExportHelper.ExportDataGridView directly.
            btnExport.Click += (s, e) => ExportToExcel(trialGrid, "科目余额表");
            toolbar.Controls.Add(btnExport);

            // 数据表格
            trialGrid = new ModernDataGridView { Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0), AutoGenerateColumns = false };
            // Seven columns, in the same order as the values passed to Rows.Add in
            // LoadTrialBalance.
            ConfigureGrid(trialGrid, new[] {
                Tuple.Create("Code", "科目编码"),
                Tuple.Create("Name", "科目名称"),
                Tuple.Create("Direction", "方向"),
                Tuple.Create("Opening", "期初余额"),
                Tuple.Create("Debit", "借方发生额"),
                Tuple.Create("Credit", "贷方发生额"),
                Tuple.Create("Ending", "期末余额"),
            });
            panel.Controls.Add(trialGrid);
            panel.Controls.Add(toolbar);

            var titleLabel = new Label { Text = "科目余额表（试算平衡）", Font = new Font("微软雅黑", 16, FontStyle.Bold),
                ForeColor = ThemeColors.TextPrimary, AutoSize = true, Dock = DockStyle.Top, Height = 45, Padding = new Padding(0, 10, 0, 0) };
            panel.Controls.Add(titleLabel);

            // 初始化加载
            LoadTrialBalance();

            return panel;
        }

        /// <summary>
        /// Fills the trial balance for the selected month with one row per leaf account and a final
        /// total row.
        /// </summary>
        private void LoadTrialBalance()
        {
            if (trialGrid == null) return;
            trialGrid.SuspendLayout();
            trialGrid.Rows.Clear();
            try
            {
                var ym = cboTrialYear?.SelectedItem?.ToString() ?? DateTime.Now.Year.ToString();
                // A selected index of 2 becomes month 3, and with year 2024 the text is "2024-03".
                // Without a month combo, the current month is used.
                var mon = cboTrialMonth?.SelectedIndex + 1 ?? DateTime.Now.Month;
                var monthStr = ym + "-" + mon.ToString("D2");

                // The year is parsed again as an integer for the opening-balance join. A
                // non-numeric item would throw, and the empty catch would then leave the grid
                // empty.
                var year = int.Parse(cboTrialYear?.SelectedItem?.ToString() ?? DateTime.Now.Year.ToString());
                // The opening balance always comes from period 1 of the selected year, whatever
                // month is chosen. Debits and credits count only entries inside the month. Because
                // the Status=3 test is in the join condition, entries of other vouchers join with
                // a null v, fail the date test and add 0. Both date bounds are built as text, for
                // example 2024-03-01 and 2024-03-31.
                var dt = JXCSystem.ERPSystem.财务软件系统.Services.FinanceDatabaseService.Instance.QueryDataTable(
                    @"SELECT a.Code, a.Name, a.Direction,
                             ISNULL(ob.OpeningDebit,0) - ISNULL(ob.OpeningCredit,0) as Opening,
                             ISNULL(SUM(CASE WHEN v.VoucherDate >= @start AND v.VoucherDate <= @end THEN d.Debit ELSE 0 END),0) as Debit,
                             ISNULL(SUM(CASE WHEN v.VoucherDate >= @start AND v.VoucherDate <= @end THEN d.Credit ELSE 0 END),0) as Credit,
                             0 as Ending
                      FROM FS_Accounts a
                      LEFT JOIN FS_OpeningBalance ob ON ob.AccountId=a.Id AND ob.Year=@year AND ob.Period=1
                      LEFT JOIN FS_VoucherEntries d ON d.AccountId=a.Id
                      LEFT JOIN FS_Vouchers v ON v.Id=d.VoucherId AND v.Status=3
                      WHERE a.IsLeaf=1
                      GROUP BY a.Id, a.Code, a.Name, a.Direction, ob.OpeningDebit, ob.OpeningCredit
                      ORDER BY a.Code",
                    new { start = monthStr + "-01", end = monthStr + "-31", year });

                // Running totals for the 合计 row, collected while the account rows are added.
                decimal totalOpening = 0, totalDebit = 0, totalCredit = 0, totalEnding = 0;
                foreach (DataRow row in dt.Rows)
                {
                    decimal opening = Convert.ToDecimal(row["Opening"]);
                    decimal debit = Convert.ToDecimal(row["Debit"]);
                    decimal credit = Convert.ToDecimal(row["Credit"]);
                    // The ending balance is worked out here, not in SQL, and is opening plus debit
                    // minus credit whatever the account's direction. For example, 1,000 + 300 -
                    // 200 gives 1,100.
                    decimal ending = opening + debit - credit;
                    totalOpening += opening; totalDebit += debit; totalCredit += credit; totalEnding += ending;
                    // A Direction value of 1 is shown as 借, and any other value is shown as 贷.
                    trialGrid.Rows.Add(
                        row["Code"]?.ToString() ?? "",
                        row["Name"]?.ToString() ?? "",
                        Convert.ToInt32(row["Direction"]) == 1 ? "借" : "贷",
                        opening.ToString("N2"),
                        debit.ToString("N2"),
                        credit.ToString("N2"),
                        ending.ToString("N2"));
                }
                // The total row puts 合计 in the direction column and leaves the code and name
                // empty.
                trialGrid.Rows.Add("", "", "合计", totalOpening.ToString("N2"), totalDebit.ToString("N2"), totalCredit.ToString("N2"), totalEnding.ToString("N2"));
                // Every row is given a white background; the new-row placeholder is skipped.
                foreach (DataGridViewRow r in trialGrid.Rows)
                    if (!r.IsNewRow) r.DefaultCellStyle.BackColor = Color.White;
            }
            catch { }
            trialGrid.ResumeLayout();
        }

        private Panel BuildBalanceSheetPanel()
        {
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain, Padding = new Padding(20) };

            // 条件工具栏
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 55, BackColor = Color.White, WrapContents = false, Padding = new Padding(15, 10, 15, 10) };
            toolbar.Controls.Add(new Label { Text = "年份:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) });
            // The year and month combos here are local variables, not fields. Only the lambdas of
            // this panel read them, so other methods cannot change the balance sheet period.
            var cboYear = new ComboBox { Width = 80, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 2, 10, 0) };
            int bsCurYear = DateTime.Now.Year;
            for (int y = 2021; y <= 9999; y++) cboYear.Items.Add(y.ToString());
            cboYear.SelectedItem = bsCurYear.ToString();
            toolbar.Controls.Add(cboYear);
            toolbar.Controls.Add(new Label { Text = "月份:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) });
            var cboMonth = new ComboBox { Width = 60, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 2, 10, 0) };
            for (int m = 1; m <= 12; m++) cboMonth.Items.Add(m.ToString());
            cboMonth.SelectedIndex = DateTime.Now.Month - 1;
            toolbar.Controls.Add(cboMonth);
            var btnGen = new ModernButton { Text = "生成报表", Style = ModernButton.ButtonStyle.Primary, Size = new Size(90, 30), Margin = new Padding(0, 0, 10, 0) };
            btnGen.Click += (s, e) => {
                // Builds the period text in yyyy-MM form, for example 2024-03. If no year is
                // selected, the text starts with the hyphen.
                var month = cboYear.SelectedItem?.ToString() + "-" + ((cboMonth.SelectedIndex + 1).ToString("D2"));
                GenerateBalanceSheet(month);
            };
            toolbar.Controls.Add(btnGen);
            var btnExp = new ModernButton { Text = "导出Excel", Style = ModernButton.ButtonStyle.Outline, Size = new Size(90, 30) };
            btnExp.Click += (s, e) => ExportToExcel(balanceSheetGrid, "资产负债表");
            toolbar.Controls.Add(btnExp);

            // 用 DataGridView 展示左右表
            balanceSheetGrid = new ModernDataGridView { Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0), AutoGenerateColumns = false };
            // One grid shows both sides of the statement: the three left columns are the item, its
            // ending amount and its year-start amount, and the three right columns are the same
            // for the other side. The 35/15/15 fill weights repeat on each side.
            var colA = new DataGridViewTextBoxColumn { Name = "ItemL", HeaderText = "资产", FillWeight = 35 };
            var colB = new DataGridViewTextBoxColumn { Name = "EndL", HeaderText = "期末数", FillWeight = 15 };
            var colC = new DataGridViewTextBoxColumn { Name = "BegL", HeaderText = "年初数", FillWeight = 15 };
            var colD = new DataGridViewTextBoxColumn { Name = "ItemR", HeaderText = "负债和所有者权益", FillWeight = 35 };
            var colE = new DataGridViewTextBoxColumn { Name = "EndR", HeaderText = "期末数", FillWeight = 15 };
            var colF = new DataGridViewTextBoxColumn { Name = "BegR", HeaderText = "年初数", FillWeight = 15 };
            balanceSheetGrid.Columns.AddRange(new DataGridViewColumn[] { colA, colB, colC, colD, colE, colF });
            // Users cannot add, delete or edit rows, so the grid only shows what
            // GenerateBalanceSheet puts in it.
            balanceSheetGrid.AllowUserToAddRows = false;
            balanceSheetGrid.AllowUserToDeleteRows = false;
            balanceSheetGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            balanceSheetGrid.ReadOnly = true;
            foreach (DataGridViewColumn col in balanceSheetGrid.Columns)
            {
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                col.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                col.HeaderCell.Style.BackColor = Color.FromArgb(24, 56, 96);
                col.HeaderCell.Style.ForeColor = Color.White;
                col.HeaderCell.Style.Font = new Font("微软雅黑", 9, FontStyle.Bold);
                col.DefaultCellStyle.Font = new Font("微软雅黑", 9);
            }
            // Item names are left-aligned, overriding the centered alignment that the loop above
            // sets on every column.
            balanceSheetGrid.Columns["ItemL"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            balanceSheetGrid.Columns["ItemR"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;

            panel.Controls.Add(balanceSheetGrid);
            panel.Controls.Add(toolbar);
            var titleLabel = new Label { Text = "资产负债表", Font = new Font("微软雅黑", 16, FontStyle.Bold),
                ForeColor = ThemeColors.TextPrimary, AutoSize = true, Dock = DockStyle.Top, Height = 45, Padding = new Padding(0, 10, 0, 0) };
            panel.Controls.Add(titleLabel);

            // 初始化加载
            var initMonth = cboYear.SelectedItem?.ToString() + "-" + ((cboMonth.SelectedIndex + 1).ToString("D2"));
            // The current year and month are generated once while the panel is built, so the
            // statement is shown before any click.
            GenerateBalanceSheet(initMonth);
            return panel;
        }

        /// <summary>
        /// Zero is shown as "-" and any other value with N2, for example 1234.5 becomes 1,234.50.
        /// </summary>
        private string FmtBS(decimal val) { return val == 0 ? "-" : val.ToString("N2"); }

        /// <summary>计算本期净利润</summary>
        private decimal CalculateNetProfit(string monthStr)
        {
            // monthStr must have yyyy-MM form. Text shorter than seven characters makes Substring
            // throw, and the catch then returns 0.
            try
            {
                var year = monthStr.Substring(0, 4);
                var mon = int.Parse(monthStr.Substring(5, 2));
                var start = monthStr + "-01";
                var end = monthStr + "-31";

                // Reads only leaf accounts whose Type is 5, with debit and credit totals from
                // posted vouchers dated inside the month. The join works the same way as in the
                // trial balance query.
                var dt = JXCSystem.ERPSystem.财务软件系统.Services.FinanceDatabaseService.Instance.QueryDataTable(
                    @"SELECT a.Code,
                             SUM(CASE WHEN v.VoucherDate >= @start AND v.VoucherDate <= @end THEN d.Debit ELSE 0 END) as Debit,
                             SUM(CASE WHEN v.VoucherDate >= @start AND v.VoucherDate <= @end THEN d.Credit ELSE 0 END) as Credit
                      FROM FS_Accounts a
                      LEFT JOIN FS_VoucherEntries d ON d.AccountId=a.Id
                      LEFT JOIN FS_Vouchers v ON v.Id=d.VoucherId AND v.Status=3
                      WHERE a.IsLeaf=1 AND a.Type=5
                      GROUP BY a.Id, a.Code",
                    new { start, end });

                // Adds up credit minus debit for every account whose code starts with the given
                // prefix. For example, an account 500101 with credit 800 and debit 100 adds 700 to
                // the "5001" amount.
                decimal GetAmt(string code)
                {
                    decimal result = 0;
                    foreach (DataRow r in dt.Rows)
                    {
                        var c = r["Code"]?.ToString() ?? "";
                        if (c == code || c.StartsWith(code))
                            result += Convert.ToDecimal(r["Credit"]) - Convert.ToDecimal(r["Debit"]);
                    }
                    return result;
                }

                // Each prefix is looked up separately, and each lookup scans every row of the
                // query result.
                decimal revenue = GetAmt("5001");
                decimal costD = GetAmt("5401");
                decimal costS = GetAmt("5403");
                decimal costE = GetAmt("5601");
                decimal expS = GetAmt("5602");
                decimal expA = GetAmt("5603");
                decimal expF = GetAmt("5604");
                decimal invInc = GetAmt("5301");
                decimal taxSur = GetAmt("5801");
                decimal otherIn = GetAmt("5111");
                decimal nonOpIn = GetAmt("5201");
                decimal impLoss = GetAmt("5701");
                decimal credLoss = GetAmt("5702");
                decimal asstLoss = GetAmt("5703");
                decimal otherExp = GetAmt("5902");
                decimal taxExp = GetAmt("5901");

                // The amounts for prefixes 5001, 5111, 5201, 5301, 5703 and 5902 are added, and
                // all the others are subtracted. Each amount is already credit minus debit, so an
                // account with a debit balance takes a negative value into this sum.
                return revenue - costD - costS - costE - expS - expA - expF + otherIn + nonOpIn + invInc
                       - taxSur - impLoss - credLoss + asstLoss + otherExp - taxExp;
            }
            catch { return 0; }
        }
    }
}
