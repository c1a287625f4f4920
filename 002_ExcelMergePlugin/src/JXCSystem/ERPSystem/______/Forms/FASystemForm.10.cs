/*
 * Builds the finance form's ledger views (journal, general ledger, detail ledger) and its export
 * page, and handles generating and clearing simulated finance data. Each Build*Panel method
 * creates its toolbar controls, stores them in form fields, defines the grid columns, sets a
 * default date range and then calls its Load* method. The Load* methods read those fields, query
 * FinanceDatabaseService.Instance and add grid rows with running balances. Only vouchers with
 * Status 3 are included, and the account dropdowns hold "Code - Name" strings that the loaders
 * match or split to recover the account code.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.Utils;
using JXCSystem.ERPSystem.财务软件系统.Services;

namespace JXCSystem.ERPSystem.财务软件系统.Forms
{
    public partial class FASystemForm : Form
    {
        #region 面板版本（Panel，供主窗口直接集成）
        /// <summary>
        /// Fills the journal grid with every voucher entry in the date range whose summary matches
        /// the keyword, in posting order. It keeps one running balance across all accounts,
        /// computed as debit minus credit, starting from zero.
        /// </summary>
        private void LoadJournalBook()
        {
            // Returns when the grid field has not been created yet, so callers can invoke this
            // before the journal panel is built.
            if (journalBookGrid == null) return;
            // Layout is suspended while rows are added; the empty catch below ensures ResumeLayout
            // is still reached when the query or a conversion throws, leaving whatever rows were
            // added so far.
            journalBookGrid.SuspendLayout();
            journalBookGrid.Rows.Clear();

            try
            {
                // When a picker field is null, the range falls back to the last month ending
                // today.
                DateTime start = dtpJournalStart?.Value ?? DateTime.Today.AddMonths(-1);
                DateTime end = dtpJournalEnd?.Value ?? DateTime.Today;
                // An empty search box passes an empty string, not null, so the @kw IS NULL branch
                // is not taken and the pattern becomes '%%', which matches every non-null Summary.
                string keyword = txtAccountSearch?.Text ?? "";

                // The || operator concatenates strings in this SQL dialect. The ORDER BY date,
                // voucher number and entry Id fixes the sequence in which the running balance
                // below accumulates.
                string sql = @"SELECT v.VoucherDate as Date, v.VoucherNo, a.Name as AccountName,
                             d.Summary, d.Debit, d.Credit
                      FROM FS_Vouchers v
                      JOIN FS_VoucherEntries d ON d.VoucherId=v.Id
                      JOIN FS_Accounts a ON a.Id=d.AccountId
                      WHERE v.Status=3
                      AND v.VoucherDate >= @start AND v.VoucherDate <= @end
                      AND (@kw IS NULL OR d.Summary LIKE '%' || @kw || '%')
                      ORDER BY v.VoucherDate, v.VoucherNo, d.Id";

                // Dates are passed as yyyy-MM-dd strings, so the range test compares them against
                // VoucherDate as text; the anonymous object's property names supply the @start,
                // @end and @kw parameters.
                var dt = FinanceDatabaseService.Instance.QueryDataTable(sql,
                    new { start = start.ToString("yyyy-MM-dd"), end = end.ToString("yyyy-MM-dd"), kw = keyword });

                // The balance has no opening amount. For example, a debit of 500 followed by a
                // credit of 200 shows balances of 500.00 and then 300.00.
                decimal balance = 0;
                foreach (System.Data.DataRow r in dt.Rows)
                {
                    // A database null in either amount column counts as zero.
                    decimal debit = r["Debit"] != DBNull.Value ? Convert.ToDecimal(r["Debit"]) : 0;
                    decimal credit = r["Credit"] != DBNull.Value ? Convert.ToDecimal(r["Credit"]) : 0;
                    balance += debit - credit; // 简化：借正贷负

                    // Values are added by position, so their order must match the journal grid's
                    // column order. Zero debit or credit cells are left blank, but the balance is
                    // always shown with N2 formatting.
                    journalBookGrid.Rows.Add(
                        r["Date"]?.ToString() ?? "",
                        r["VoucherNo"]?.ToString() ?? "",
                        r["AccountName"]?.ToString() ?? "",
                        r["Summary"]?.ToString() ?? "",
                        debit > 0 ? debit.ToString("N2") : "",
                        credit > 0 ? credit.ToString("N2") : "",
                        balance.ToString("N2")
                    );
                }
            }
            catch { }

            journalBookGrid.ResumeLayout();
        }


        // ==================== 总账 ====================

        private Panel BuildGeneralLedgerPanel()
        {
            // Creates the general ledger page. cboGeneralAccount, dtpGeneralStart, dtpGeneralEnd
            // and generalLedgerGrid are assigned here as form fields because LoadGeneralLedger
            // reads them on every query.
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain, Padding = new Padding(20) };

            var toolTop = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 55,
                BackColor = Color.White,
                WrapContents = false,
                Padding = new Padding(15, 10, 15, 10)
            };

            var lblAcc = new Label { Text = "科目:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) };
            // DropDownList means SelectedItem can only be one of the strings that
            // LoadAccountOptions adds.
            cboGeneralAccount = new ComboBox { Width = 180, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 2, 10, 0) };
            LoadAccountOptions(cboGeneralAccount);

            var lblStart = new Label { Text = "起始:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) };
            dtpGeneralStart = new DateTimePicker { Width = 120, Format = DateTimePickerFormat.Short, Margin = new Padding(0, 2, 5, 0) };

            var lblEnd = new Label { Text = "结束:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) };
            dtpGeneralEnd = new DateTimePicker { Width = 120, Format = DateTimePickerFormat.Short, Margin = new Padding(0, 2, 10, 0) };

            var btnQuery = new ModernButton { Text = "查询", Style = ModernButton.ButtonStyle.Primary, Size = new Size(75, 30), Margin = new Padding(0, 0, 8, 0) };
            btnQuery.Click += (s, e) => LoadGeneralLedger();

            var btnPrint = new ModernButton { Text = "打印", Style = ModernButton.ButtonStyle.Success, Size = new Size(75, 30), Margin = new Padding(0, 0, 8, 0) };
            // The print button only shows a toast message; nothing else is called.
            btnPrint.Click += (s, e) => ShowToast("打印功能：总账打印已发送到打印机");

            var btnExport = new ModernButton { Text = "导出Excel", Style = ModernButton.ButtonStyle.Outline, Size = new Size(90, 30) };
            btnExport.Click += (s, e) => ExportToExcel(generalLedgerGrid, "总账");

            toolTop.Controls.AddRange(new Control[] { lblAcc, cboGeneralAccount, lblStart, dtpGeneralStart, lblEnd, dtpGeneralEnd, btnQuery, btnPrint, btnExport });

            generalLedgerGrid = new ModernDataGridView { Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0), AutoGenerateColumns = false };
            // LoadGeneralLedger adds row values by position, so this column order (period,
            // account, opening, debit, credit, closing) must match the order of its Rows.Add
            // arguments.
            ConfigureGrid(generalLedgerGrid, new[] {
                Tuple.Create("Period", "月份"),
                Tuple.Create("AccountName", "科目名称"),
                Tuple.Create("Opening", "期初余额"),
                Tuple.Create("Debit", "借方发生额"),
                Tuple.Create("Credit", "贷方发生额"),
                Tuple.Create("Closing", "期末余额")
            });

            var lblTitle = new Label
            {
                Text = "总账（总分类账）",
                Font = new Font("微软雅黑", 16, FontStyle.Bold),
                ForeColor = ThemeColors.TextPrimary,
                AutoSize = true,
                Dock = DockStyle.Top,
                Height = 45,
                Padding = new Padding(0, 10, 0, 0)
            };

            // WinForms docks the last-added control first. Adding the title last puts it at the
            // very top, the toolbar sits below it, and the Fill grid takes the remaining space.
            panel.Controls.Add(generalLedgerGrid);
            panel.Controls.Add(toolTop);
            panel.Controls.Add(lblTitle);

            // The default three-month range is set before the first load so that load uses it. No
            // ValueChanged handler is attached, so later date changes only take effect when Query
            // is clicked.
            dtpGeneralStart.Value = DateTime.Today.AddMonths(-3);
            dtpGeneralEnd.Value = DateTime.Today;

            LoadGeneralLedger();
            return panel;
        }

        /// <summary>
        /// Resets the combo to a first entry "全部科目" followed by one "Code - Name" entry per leaf
        /// account in code order, then selects the first entry. If the query throws, SelectedIndex
        /// may stay -1; the loaders then treat the null SelectedItem as "全部科目".
        /// </summary>
        private void LoadAccountOptions(ComboBox cbo)
        {
            try
            {
                cbo.Items.Clear();
                cbo.Items.Add("全部科目");
                var dt = FinanceDatabaseService.Instance.QueryDataTable(
                    "SELECT Code, Name FROM FS_Accounts WHERE IsLeaf=1 ORDER BY Code");
                foreach (System.Data.DataRow r in dt.Rows)
                    cbo.Items.Add($"{r["Code"]} - {r["Name"]}");
                cbo.SelectedIndex = 0;
            }
            catch { }
        }

        /// <summary>
        /// Builds one row per account per month: for each leaf account it sums that account's
        /// debits and credits by year-month within the range and carries a running closing balance
        /// from month to month.
        /// </summary>
        private void LoadGeneralLedger()
        {
            if (generalLedgerGrid == null) return;
            generalLedgerGrid.SuspendLayout();
            generalLedgerGrid.Rows.Clear();

            try
            {
                // A null selection or a missing picker falls back to all accounts and the last
                // three months.
                string accName = cboGeneralAccount?.SelectedItem?.ToString() ?? "全部科目";
                DateTime start = dtpGeneralStart?.Value ?? DateTime.Today.AddMonths(-3);
                DateTime end = dtpGeneralEnd?.Value ?? DateTime.Today;

                // One monthly query is issued per leaf account, so the number of database calls
                // grows with the size of the chart of accounts.
                var accounts = FinanceDatabaseService.Instance.QueryDataTable(
                    "SELECT Id, Code, Name, Direction FROM FS_Accounts WHERE IsLeaf=1 ORDER BY Code");

                foreach (System.Data.DataRow acc in accounts.Rows)
                {
                    // The filter is a prefix test on the selected text. An account passes when its
                    // code is a leading part of the chosen "Code - Name" string, e.g. code 1001
                    // passes for "1001 - 库存现金".
                    if (accName != "全部科目")
                    {
                        string code = acc["Code"]?.ToString() ?? "";
                        if (!accName.StartsWith(code)) continue;
                    }

                    int accId = Convert.ToInt32(acc["Id"]);
                    string code2 = acc["Code"]?.ToString() ?? "";
                    string name = acc["Name"]?.ToString() ?? "";
                    // Direction 1 makes debits increase the balance; any other value makes credits
                    // increase it.
                    int direction = Convert.ToInt32(acc["Direction"]);

                    // The CASE expressions turn null amounts into 0 before summing, so each
                    // month's Debit and Credit are non-null. An account with no entries in the
                    // range returns no rows and so gets no grid lines.
                    var vouchers = FinanceDatabaseService.Instance.QueryDataTable(@"SELECT strftime('%Y-%m', v.VoucherDate) as Period,
                                 SUM(CASE WHEN d.Debit IS NOT NULL THEN d.Debit ELSE 0 END) as Debit,
                                 SUM(CASE WHEN d.Credit IS NOT NULL THEN d.Credit ELSE 0 END) as Credit
                          FROM FS_VoucherEntries d
                          JOIN FS_Vouchers v ON v.Id=d.VoucherId AND v.Status=3
                          WHERE d.AccountId=@aid AND v.VoucherDate >= @start AND v.VoucherDate <= @end
                          GROUP BY strftime('%Y-%m', v.VoucherDate)
                          ORDER BY Period",
                        new { aid = accId, start = start.ToString("yyyy-MM-dd"), end = end.ToString("yyyy-MM-dd") });

                    // The balance restarts at zero for each account and does not include activity
                    // before the start date.
                    decimal runningBalance = 0;

                    foreach (System.Data.DataRow row in vouchers.Rows)
                    {
                        decimal debit = Convert.ToDecimal(row["Debit"]);
                        decimal credit = Convert.ToDecimal(row["Credit"]);
                        // Worked example for Direction 1: January debit 1000 and credit 300 gives
                        // 700; February debit 0 and credit 200 gives 500.
                        runningBalance = direction == 1 ? runningBalance + debit - credit : runningBalance + credit - debit;

                        // The opening column is derived backward from the closing value. For a
                        // Direction 1 account it equals the prior month's closing, e.g. February:
                        // 500 - 0 + 200 = 700.
                        generalLedgerGrid.Rows.Add(
                            row["Period"]?.ToString() ?? "",
                            code2 + " " + name,
                            (runningBalance - debit + credit).ToString("N2"),
                            debit.ToString("N2"),
                            credit.ToString("N2"),
                            runningBalance.ToString("N2")
                        );
                    }
                }
            }
            catch { }

            generalLedgerGrid.ResumeLayout();
        }

        // ==================== 明细账 ====================

        private Panel BuildDetailLedgerPanel()
        {
            // Creates the detail ledger page in the same way as the general ledger, with a
            // one-month default range and no print button. Its combo, pickers and grid are stored
            // in fields that LoadDetailLedger reads.
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain, Padding = new Padding(20) };

            var toolTop = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 55,
                BackColor = Color.White,
                WrapContents = false,
                Padding = new Padding(15, 10, 15, 10)
            };

            var lblAcc = new Label { Text = "科目:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) };
            cboDetailAccount = new ComboBox { Width = 180, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 2, 10, 0) };
            LoadAccountOptions(cboDetailAccount);

            var lblStart = new Label { Text = "起始:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) };
            dtpDetailStart = new DateTimePicker { Width = 120, Format = DateTimePickerFormat.Short, Margin = new Padding(0, 2, 5, 0) };

            var lblEnd = new Label { Text = "结束:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) };
            dtpDetailEnd = new DateTimePicker { Width = 120, Format = DateTimePickerFormat.Short, Margin = new Padding(0, 2, 10, 0) };

            var btnQuery = new ModernButton { Text = "查询", Style = ModernButton.ButtonStyle.Primary, Size = new Size(75, 30), Margin = new Padding(0, 0, 8, 0) };
            btnQuery.Click += (s, e) => LoadDetailLedger();

            var btnExport = new ModernButton { Text = "导出Excel", Style = ModernButton.ButtonStyle.Outline, Size = new Size(90, 30) };
            btnExport.Click += (s, e) => ExportToExcel(detailLedgerGrid, "明细账");

            toolTop.Controls.AddRange(new Control[] { lblAcc, cboDetailAccount, lblStart, dtpDetailStart, lblEnd, dtpDetailEnd, btnQuery, btnExport });

            detailLedgerGrid = new ModernDataGridView { Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0), AutoGenerateColumns = false };
            // LoadDetailLedger adds values positionally in this order, including its subtotal
            // rows, which put text in the Summary column and the balance in the last column.
            ConfigureGrid(detailLedgerGrid, new[] {
                Tuple.Create("Date", "日期"),
                Tuple.Create("VoucherNo", "凭证号"),
                Tuple.Create("Summary", "摘要"),
                Tuple.Create("Debit", "借方金额"),
                Tuple.Create("Credit", "贷方金额"),
                Tuple.Create("Balance", "余额")
            });

            var lblTitle = new Label
            {
                Text = "明细账（明细分类账）",
                Font = new Font("微软雅黑", 16, FontStyle.Bold),
                ForeColor = ThemeColors.TextPrimary,
                AutoSize = true,
                Dock = DockStyle.Top,
                Height = 45,
                Padding = new Padding(0, 10, 0, 0)
            };

            panel.Controls.Add(detailLedgerGrid);
            panel.Controls.Add(toolTop);
            panel.Controls.Add(lblTitle);

            // The default range is set before the initial load, which runs immediately so the page
            // opens with data.
            dtpDetailStart.Value = DateTime.Today.AddMonths(-1);
            dtpDetailEnd.Value = DateTime.Today;

            LoadDetailLedger();
            return panel;
        }

        /// <summary>
        /// Lists each voucher entry in the range grouped by account code, with a running balance
        /// per account. A "本期合计" row showing the closing balance follows each account's group.
        /// </summary>
        private void LoadDetailLedger()
        {
            if (detailLedgerGrid == null) return;
            detailLedgerGrid.SuspendLayout();
            detailLedgerGrid.Rows.Clear();

            try
            {
                string accName = cboDetailAccount?.SelectedItem?.ToString() ?? "全部科目";
                DateTime start = dtpDetailStart?.Value ?? DateTime.Today.AddMonths(-1);
                DateTime end = dtpDetailEnd?.Value ?? DateTime.Today;

                string accCode = "";
                // The selected text "1001 - 库存现金" splits on spaces into "1001", "-" and "库存现金", so
                // the first piece is the account code.
                if (accName != "全部科目")
                {
                    var arr = accName.Split(' ');
                    if (arr.Length > 0) accCode = arr[0];
                }

                string sql = @"SELECT v.VoucherDate as Date, v.VoucherNo, d.Summary, d.Debit, d.Credit,
                                     a.Code, a.Name, a.Direction
                              FROM FS_VoucherEntries d
                              JOIN FS_Vouchers v ON v.Id=d.VoucherId AND v.Status=3
                              JOIN FS_Accounts a ON a.Id=d.AccountId
                              WHERE v.VoucherDate >= @start AND v.VoucherDate <= @end";

                // No wildcard is added around @code, so LIKE matches the chosen code itself rather
                // than codes that begin with it, apart from any % or _ characters inside the code.
                if (accName != "全部科目") sql += " AND a.Code LIKE @code";
                // Sorting by code first keeps each account's rows contiguous. The loop below
                // relies on this: it closes a group and prints its subtotal whenever the code
                // changes.
                sql += " ORDER BY a.Code, v.VoucherDate, v.VoucherNo";

                // Two separate calls are made because only the filtered SQL contains @code, and
                // each call's parameter object supplies exactly the parameters its SQL uses.
                var dt = accName != "全部科目"
                    ? FinanceDatabaseService.Instance.QueryDataTable(sql,
                        new { start = start.ToString("yyyy-MM-dd"), end = end.ToString("yyyy-MM-dd"), code = accCode })
                    : FinanceDatabaseService.Instance.QueryDataTable(sql,
                        new { start = start.ToString("yyyy-MM-dd"), end = end.ToString("yyyy-MM-dd") });

                // Because rows arrive grouped by code, an account is first seen at the start of
                // its own group, so its balance there starts from 0 and is stored back after every
                // row.
                var accBalances = new System.Collections.Generic.Dictionary<string, decimal>();
                string currentAcc = "";
                decimal currentBalance = 0;

                foreach (System.Data.DataRow r in dt.Rows)
                {
                    string code = r["Code"]?.ToString() ?? "";
                    string name = r["Name"]?.ToString() ?? "";
                    int dir = Convert.ToInt32(r["Direction"]);
                    decimal debit = r["Debit"] != DBNull.Value ? Convert.ToDecimal(r["Debit"]) : 0;
                    decimal credit = r["Credit"] != DBNull.Value ? Convert.ToDecimal(r["Credit"]) : 0;

                    // At a change of account, the previous account's subtotal is emitted, unless
                    // this is the first row, where currentAcc is still empty.
                    if (code != currentAcc)
                    {
                        if (!string.IsNullOrEmpty(currentAcc))
                            detailLedgerGrid.Rows.Add("", "", "本期合计", "", "", currentBalance.ToString("N2"));
                        currentAcc = code;
                        currentBalance = accBalances.ContainsKey(code) ? accBalances[code] : 0;
                    }

                    // Same direction rule as the general ledger. For example, with direction 2, a
                    // credit of 800 followed by a debit of 300 gives balances of 800.00 and
                    // 500.00.
                    currentBalance = dir == 1 ? currentBalance + debit - credit : currentBalance + credit - debit;
                    accBalances[code] = currentBalance;

                    // The summary cell combines account code, account name and the entry's own
                    // summary text so that entries stay identifiable inside each group.
                    detailLedgerGrid.Rows.Add(
                        r["Date"]?.ToString() ?? "",
                        r["VoucherNo"]?.ToString() ?? "",
                        code + " " + name + " - " + r["Summary"],
                        debit > 0 ? debit.ToString("N2") : "",
                        credit > 0 ? credit.ToString("N2") : "",
                        currentBalance.ToString("N2")
                    );
                }

                // The last account's group has no following code change, so its subtotal is added
                // here. With no rows at all, nothing is added.
                if (!string.IsNullOrEmpty(currentAcc))
                    detailLedgerGrid.Rows.Add("", "", "本期合计", "", "", currentBalance.ToString("N2"));
            }
            catch { }

            detailLedgerGrid.ResumeLayout();
        }

        // ==================== 数据导出 ====================

        private Panel BuildExportPanel()
        {
            // Creates the export page. Its type combo and date pickers are kept in the fields
            // cboExportType, dtpExportStart and dtpExportEnd, and its two buttons call
            // PerformExport and PerformExportAll.
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain, Padding = new Padding(20) };

            var title = new Label
            {
                Text = "数据导出",
                Font = new Font("微软雅黑", 16, FontStyle.Bold),
                ForeColor = ThemeColors.TextPrimary,
                AutoSize = true,
                Dock = DockStyle.Top,
                Height = 45,
                Padding = new Padding(0, 10, 0, 0)
            };

            Panel mainPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Padding = new Padding(20)
            };
            // The rounded white card is redrawn on each paint. The rectangle is one pixel smaller
            // than the panel so the right and bottom border lines stay inside the drawable area,
            // and the using blocks dispose the path, brush and pen after each paint.
            mainPanel.Paint += (s, e) =>
            {
                var rect = new Rectangle(0, 0, mainPanel.Width - 1, mainPanel.Height - 1);
                using (var path = RoundedRect(rect, 8))
                using (var brush = new SolidBrush(Color.White))
                {
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    e.Graphics.FillPath(brush, path);
                    using (var pen = new Pen(ThemeColors.BorderLight))
                        e.Graphics.DrawPath(pen, path);
                }
            };

            var lblType = new Label { Text = "选择导出类型：", Font = new Font("微软雅黑", 11), ForeColor = ThemeColors.TextPrimary, AutoSize = true, Location = new Point(30, 30) };
            cboExportType = new ComboBox
            {
                Location = new Point(30, 60),
                Width = 250,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("微软雅黑", 10)
            };
            // Index 0 ("凭证列表") is selected so the combo never starts empty.
            cboExportType.Items.AddRange(new[] { "凭证列表", "科目余额表", "资产负债表", "利润表", "应收明细", "应付明细", "总账", "明细账" });
            cboExportType.SelectedIndex = 0;

            var lblDate = new Label { Text = "选择日期范围：", Font = new Font("微软雅黑", 11), ForeColor = ThemeColors.TextPrimary, AutoSize = true, Location = new Point(30, 100) };
            dtpExportStart = new DateTimePicker { Location = new Point(30, 130), Width = 150, Format = DateTimePickerFormat.Short, Font = new Font("微软雅黑", 10) };
            var lblExportTo = new Label { Text = "至", Font = new Font("微软雅黑", 10), AutoSize = true, Location = new Point(190, 133) };
            dtpExportEnd = new DateTimePicker { Location = new Point(220, 130), Width = 150, Format = DateTimePickerFormat.Short, Font = new Font("微软雅黑", 10) };
            // Defaults to the month ending today, the same range the detail ledger uses.
            dtpExportStart.Value = DateTime.Today.AddMonths(-1);
            dtpExportEnd.Value = DateTime.Today;

            var btnExport = new Button
            {
                Text = "📤 导出Excel",
                Location = new Point(30, 180),
                Size = new Size(150, 45),
                BackColor = FinancePrimary,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("微软雅黑", 12, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            // Removing the flat border lets the button show only its back color.
            btnExport.FlatAppearance.BorderSize = 0;
            btnExport.Click += (s, e) => PerformExport();

            var btnExportAll = new Button
            {
                Text = "📦 全部导出",
                Location = new Point(200, 180),
                Size = new Size(150, 45),
                BackColor = FinanceAccent,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("微软雅黑", 12, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            btnExportAll.FlatAppearance.BorderSize = 0;
            btnExportAll.Click += (s, e) => PerformExportAll();

            var infoLabel = new Label
            {
                Text = "💡 提示：选择导出类型和日期范围后，点击导出按钮即可生成Excel文件。",
                Font = new Font("微软雅黑", 9),
                ForeColor = ThemeColors.TextSecondary,
                AutoSize = true,
                Location = new Point(30, 285)
            };

            // Child controls here use absolute Location values rather than docking, so the layout
            // does not reflow when the panel is resized.
            Panel infoPanel = new Panel
            {
                Location = new Point(30, 305),
                Width = 500,
                Height = 180,
                BackColor = FinancePrimaryLight
            };
            // Same rounded drawing as the main card, with radius 6 and a border in FinancePrimary.
            infoPanel.Paint += (s, e) =>
            {
                var rect = new Rectangle(0, 0, infoPanel.Width - 1, infoPanel.Height - 1);
                using (var path = RoundedRect(rect, 6))
                using (var brush = new SolidBrush(FinancePrimaryLight))
                {
                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    e.Graphics.FillPath(brush, path);
                    using (var pen = new Pen(FinancePrimary))
                        e.Graphics.DrawPath(pen, path);
                }
            };

            var infoTitle = new Label { Text = "📋 导出说明", Font = new Font("微软雅黑", 10, FontStyle.Bold), ForeColor = FinancePrimaryDark, AutoSize = true, Location = new Point(15, 10) };
            var infoBody = new Label
            {
                Text = "• 凭证列表：导出指定日期范围内的所有凭证\n" +
                       "• 科目余额表：按月份汇总各科目余额\n" +
                       "• 资产负债表：生成财务状况报表\n" +
                       "• 利润表：生成经营成果报表\n" +
                       "• 应收/应付明细：导出往来账款明细\n" +
                       "• 总账/明细账：导出分类账簿数据",
                Font = new Font("微软雅黑", 9),
                ForeColor = ThemeColors.TextPrimary,
                AutoSize = true,
                Location = new Point(15, 35),
                Height = 130
            };

            infoPanel.Controls.AddRange(new Control[] { infoTitle, infoBody });

            mainPanel.Controls.AddRange(new Control[] {
                lblType, cboExportType, lblDate, dtpExportStart, lblExportTo, dtpExportEnd,
                btnExport, btnExportAll, infoLabel, infoPanel
            });

            // The Fill panel is added before the Top-docked title so that the title is laid out at
            // the top first.
            panel.Controls.Add(mainPanel);
            panel.Controls.Add(title);

            return panel;
        }
        #endregion

        /// <summary>
        /// Asks for confirmation, then generates simulated finance data and reports how many
        /// vouchers were created before returning to the dashboard page. Declining the dialog does
        /// nothing.
        /// </summary>
        private void GenerateSimData()
        {
            if (MessageBox.Show(
                "确定要生成详细的模拟财务数据吗？\n\n" +
                "将生成以下数据：\n" +
                "• 二级会计科目（50+个）\n" +
                "• 期初余额\n" +
                "• 每月100+张凭证（全年1200+张）\n" +
                "• 现金日记账和银行日记账\n" +
                "• 应收应付记录\n" +
                "• 客户和供应商信息\n" +
                "• 辅助核算数据\n\n" +
                "生成时间较长，请耐心等待。",
                "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            try
            {
                // DoEvents lets the wait cursor show before the generation call, which runs on the
                // UI thread and blocks the form until it returns.
                this.UseWaitCursor = true;
                Application.DoEvents();
                // The returned count is reported to the user as the number of vouchers generated.
                int count = FinanceDatabaseService.Instance.GenerateSimulatedData();
                MessageBox.Show(
                    $"模拟数据生成成功！\n\n" +
                    $"共生成 {count} 张凭证\n" +
                    $"涵盖当年所有月份\n" +
                    $"包含二级科目、期初余额、现金/银行日记账、应收应付等数据",
                    "生成成功",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                // Switching to the dashboard after success shows the new data. On failure the
                // message box reports the exception text and the current page stays.
                ShowPage("dashboard");
            }
            catch (Exception ex)
            {
                MessageBox.Show("生成失败：" + ex.Message, "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The finally block clears the wait cursor whether generation succeeds or throws.
                this.UseWaitCursor = false;
            }
        }

        /// <summary>
        /// Asks for confirmation, then clears the simulated data through the database service and
        /// returns to the dashboard. As in GenerateSimData, failures are reported in a message box
        /// and the wait cursor is reset in finally.
        /// </summary>
        private void ClearSimData()
        {
            if (MessageBox.Show(
                "确定要清除所有模拟数据吗？\n" +
                "将删除所有凭证、账簿记录，科目余额将重置为0。\n" +
                "此操作不可恢复！",
                "警告", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            try
            {
                this.UseWaitCursor = true;
                // Unlike generation, there is no DoEvents before this call, so the wait cursor may
                // not appear until the call returns.
                FinanceDatabaseService.Instance.ClearSimulatedData();
                MessageBox.Show("模拟数据已清除！\n您可以重新录入期初数据。", "清除成功",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                ShowPage("dashboard");
            }
            catch (Exception ex)
            {
                MessageBox.Show("清除失败：" + ex.Message, "错误",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                this.UseWaitCursor = false;
            }
        }
    }
}
