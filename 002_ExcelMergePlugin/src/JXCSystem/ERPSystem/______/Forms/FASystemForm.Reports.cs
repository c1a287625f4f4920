/*
 * Builds four finance report screens of the form (bank reconciliation, receivables detail,
 * payables detail and the voucher journal), each as a docked Panel with a title, a filter toolbar
 * and one or two grids, and supplies the loaders that refill those grids. Each Build method stores
 * its pickers, combo box and grid in form fields, and the matching Load method reads those fields
 * later, so a loader returns at once until its Build method has assigned the grid. The
 * reconciliation loader queries posted voucher entries through FinanceDatabaseService and keeps a
 * running balance, while the receivable and payable loaders filter fixed in-memory rows by the
 * chosen customer or supplier.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.财务软件系统.Services;
using JXCSystem.ERPSystem.Utils;
using JXCSystem.ERPSystem.Services;

namespace JXCSystem.ERPSystem.财务软件系统.Forms
{
    public partial class FASystemForm
    {
        // ==================== 银行对账 ====================
        private Panel BuildReconciliationPanel()
        {
            // Returns a ready panel holding the bank statement grid on the left and the
            // book-record grid on the right. Both grids start with fixed rows, and only the right
            // grid, stored in reconGrid, is refilled by the query button.
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain, Padding = new Padding(20) };
            
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 55, BackColor = Color.White, WrapContents = false, Padding = new Padding(15, 10, 15, 10) };
            
            var lblBank = new Label { Text = "银行账户:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) };
            // The selected bank text is passed to LoadReconciliationData on each query. The list
            // is fixed, and SelectedIndex 0 ensures a value is always selected.
            var cboBank = new ComboBox { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 2, 10, 0) };
            cboBank.Items.AddRange(new[] { "工商银行(基本户)", "建设银行", "招商银行", "农业银行" });
            cboBank.SelectedIndex = 0;
            
            var lblStart = new Label { Text = "起始:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) };
            // Stored in a field rather than a local so LoadReconciliationData can read the date
            // range when the query button is clicked.
            dtpReconStart = new DateTimePicker { Width = 130, Format = DateTimePickerFormat.Short, Margin = new Padding(0, 2, 5, 0) };
            
            var lblEnd = new Label { Text = "结束:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) };
            dtpReconEnd = new DateTimePicker { Width = 130, Format = DateTimePickerFormat.Short, Margin = new Padding(0, 2, 10, 0) };
            
            var btnSearch = new ModernButton { Text = "查询", Style = ModernButton.ButtonStyle.Primary, Size = new Size(75, 30), Margin = new Padding(0, 0, 8, 0) };
            // The lambda captures cboBank, so it passes whatever bank is selected at click time,
            // not at build time.
            btnSearch.Click += (s, e) => { LoadReconciliationData(cboBank.Text); };
            
            var btnExport = new ModernButton { Text = "导出对账单", Style = ModernButton.ButtonStyle.Outline, Size = new Size(100, 30) };
            // reconGrid is read when the button is clicked, not when the handler is attached, so
            // the export uses the grid assigned further down.
            btnExport.Click += (s, e) => { ExportToExcel(reconGrid, "银行对账单"); };
            
            toolbar.Controls.AddRange(new Control[] { lblBank, cboBank, lblStart, dtpReconStart, lblEnd, dtpReconEnd, btnSearch, btnExport });
            // Runs only after both reconciliation pickers have been created and assigned to their
            // fields.
            InitReconDates();
            
            // The panel's width at this point is whatever it has before being docked into the
            // form, so this splitter position is only a starting value.
            var hSplit = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = panel.Width / 2, BackColor = ThemeColors.BgMain };
            
            var leftPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(10) };
            var bankGrid = new ModernDataGridView { Dock = DockStyle.Fill, AutoGenerateColumns = false, Margin = new Padding(0, 35, 0, 0) };
            ConfigureGrid(bankGrid, new[] { Tuple.Create("Date", "日期"), Tuple.Create("Summary", "摘要"), Tuple.Create("Amount", "发生额"), Tuple.Create("Balance", "余额") });
            // Each tuple is date, summary, amount, balance, in the same order as the four columns
            // configured above. The balances run 50,000.00, 65,000.00, 57,000.00, 56,950.00 and
            // 76,950.00, each following from the previous balance and the row's amount.
            foreach (var r in new[] { ("2026-08-01", "上期余额", "0.00", "50000.00"), ("2026-08-05", "转账收入", "15000.00", "65000.00"), ("2026-08-10", "支付货款", "8000.00", "57000.00"), ("2026-08-15", "手续费", "50.00", "56950.00"), ("2026-08-20", "转账收入", "20000.00", "76950.00") })
                bankGrid.Rows.Add(r.Item1, r.Item2, r.Item3, r.Item4);
            leftPanel.Controls.Add(bankGrid);
            // The header is added after the Fill grid. WinForms docks the last-added control
            // first, so the header takes the top 35 pixels and the grid fills the rest.
            var bankHeader = new Label { Text = "📄 银行对账单", Dock = DockStyle.Top, Height = 35, Font = new Font("微软雅黑", 10f, FontStyle.Bold), ForeColor = FinancePrimary };
            leftPanel.Controls.Add(bankHeader);
            
            hSplit.Panel1.Controls.Add(leftPanel);
            
            var rightPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(10) };
            reconGrid = new ModernDataGridView { Dock = DockStyle.Fill, AutoGenerateColumns = false, Margin = new Padding(0, 35, 0, 0) };
            ConfigureGrid(reconGrid, new[] { Tuple.Create("Date", "日期"), Tuple.Create("VoucherNo", "凭证号"), Tuple.Create("Summary", "摘要"), Tuple.Create("Income", "收入"), Tuple.Create("Expense", "支出"), Tuple.Create("Balance", "余额"), Tuple.Create("MatchStatus", "核对") });
            // Seven values per row, matching the seven columns in order; income and expense are
            // left blank when they do not apply. The ✗ marks the 120.00 entry on 08-18, which has
            // no counterpart in the bank grid.
            foreach (var r in new[] { ("2026-08-01", "-", "上期余额", "", "", "50000.00", "✓"), ("2026-08-05", "记-001", "转账收入", "15000.00", "", "65000.00", "✓"), ("2026-08-10", "记-002", "支付货款", "", "8000.00", "57000.00", "✓"), ("2026-08-18", "记-003", "利息收入", "120.00", "", "57120.00", "✗"), ("2026-08-20", "记-004", "转账收入", "20000.00", "", "77120.00", "✓") })
                reconGrid.Rows.Add(r.Item1, r.Item2, r.Item3, r.Item4, r.Item5, r.Item6, r.Item7);
            rightPanel.Controls.Add(reconGrid);
            var rightHeader = new Label { Text = "📒 企业账面记录", Dock = DockStyle.Top, Height = 35, Font = new Font("微软雅黑", 10f, FontStyle.Bold), ForeColor = FinancePrimary };
            rightPanel.Controls.Add(rightHeader);
            
            hSplit.Panel2.Controls.Add(rightPanel);
            
            // Add order matters for docking. The Fill split container goes in first and the title
            // last, so the layout stacks as title, toolbar, split area, and the bottom summary
            // bar.
            panel.Controls.Add(hSplit);
            panel.Controls.Add(toolbar);
            var reconSummary = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 55, BackColor = Color.White, WrapContents = false, Padding = new Padding(15, 8, 15, 8) };
            // The text is fixed and is not recomputed after a query. Its numbers come from the
            // last balances of the two starting grids: 77,120.00 − 76,950.00 = 170.00, which is
            // the 120.00 interest income plus the 50.00 fee.
            var lblDiff = new Label { Text = "差异调节：账面余额 ¥77,120.00 vs 银行余额 ¥76,950.00，差异 ¥170.00（未达账项）", Font = new Font("微软雅黑", 10f), ForeColor = Color.FromArgb(216, 67, 21), AutoSize = true, Margin = new Padding(0, 8, 20, 0) };
            var btnReconExport = new ModernButton { Text = "导出对账单", Style = ModernButton.ButtonStyle.Outline, Size = new Size(100, 30), Margin = new Padding(0, 8, 10, 0) };
            // Same action as the toolbar export button, so either button exports the current
            // contents of reconGrid.
            btnReconExport.Click += (s, e) => { ExportToExcel(reconGrid, "银行对账单"); };
            reconSummary.Controls.AddRange(new Control[] { lblDiff, btnReconExport });
            panel.Controls.Add(reconSummary);
            var title = new Label { Text = "银行对账", Font = new Font("微软雅黑", 16f, FontStyle.Bold), ForeColor = ThemeColors.TextPrimary, AutoSize = true, Dock = DockStyle.Top, Height = 45, Padding = new Padding(0, 10, 0, 0) };
            panel.Controls.Add(title);
            
            return panel;
        }

        /// <summary>
        /// Rebuilds reconGrid as opening row, one row per matching voucher entry, then closing row,
        /// with a running balance carried across them. The bankAccount argument is not read in the
        /// body.
        /// </summary>
        private void LoadReconciliationData(string bankAccount)
        {
            // Returns before any work if called before BuildReconciliationPanel has created the
            // grid.
            if (reconGrid == null) return;
            reconGrid.Rows.Clear();
            // If either picker has not been created, a window from one month ago to today is used
            // instead.
            var start = dtpReconStart?.Value ?? DateTime.Today.AddMonths(-1);
            var end = dtpReconEnd?.Value ?? DateTime.Today;
            decimal runBal = 50000; // opening balance placeholder
            // The opening row goes in before the query, so it stays even when the query returns
            // nothing or throws.
            reconGrid.Rows.Add(start.ToString("yyyy-MM-dd"), "-", "期初余额", "", "", runBal.ToString("N2"), "");
            try
            {
                // Only entries on vouchers with Status 3, on accounts whose code is one of the
                // three listed, and dated within the inclusive range are returned. Ordering by
                // date, then voucher number, makes the running balance below build up in posting
                // order. Dates are passed as yyyy-MM-dd text, so the time part of the pickers is
                // dropped.
                var dt = FinanceDatabaseService.Instance.QueryDataTable(@"SELECT v.VoucherDate, v.VoucherNo, d.Summary, a.Name as AccountName,
                             d.Debit, d.Credit
                      FROM FS_Vouchers v
                      JOIN FS_VoucherEntries d ON d.VoucherId = v.Id
                      JOIN FS_Accounts a ON a.Id = d.AccountId
                      WHERE v.Status = 3 AND a.Code IN ('1002','100201','100202')
                      AND v.VoucherDate >= @start AND v.VoucherDate <= @end
                      ORDER BY v.VoucherDate, v.VoucherNo",
                    new { start = start.ToString("yyyy-MM-dd"), end = end.ToString("yyyy-MM-dd") });
                // Each row maps to one grid row. The column order date, voucher number, summary,
                // income, expense, balance, status matches the grid's seven columns.
                foreach (System.Data.DataRow row in dt.Rows)
                {
                    var date = row["VoucherDate"].ToString();
                    var no = row["VoucherNo"].ToString();
                    var sum = row["Summary"]?.ToString() ?? "";
                    // Convert.ToDecimal throws on a DBNull value. That exception is caught by the
                    // empty catch below, which keeps the rows already added and skips the rest.
                    decimal debit = Convert.ToDecimal(row["Debit"]);
                    decimal credit = Convert.ToDecimal(row["Credit"]);
                    // A debit raises the balance as income and a credit lowers it as expense; only
                    // the larger side counts, by its excess. Example: debit 15,000, credit 0 gives
                    // net 15,000 and net2 0, so 50,000 becomes 65,000 and only the income cell is
                    // filled. Equal sides add nothing and leave both cells blank.
                    decimal net = debit > credit ? debit - credit : 0;
                    decimal net2 = credit > debit ? credit - debit : 0;
                    runBal += net - net2;
                    reconGrid.Rows.Add(date, no, sum, net > 0 ? net.ToString("N2") : "", net2 > 0 ? net2.ToString("N2") : "", runBal.ToString("N2"), "");
                }
            }
            catch { }
            // The closing row always shows the final running balance. If no entries matched, that
            // is still the opening 50,000.00.
            reconGrid.Rows.Add(end.ToString("yyyy-MM-dd"), "-", "期末余额", "", "", runBal.ToString("N2"), "");
            // Bolds the opening and closing rows by their summary text. Rows shown before any
            // query use a different summary text and stay unbolded.
            foreach (DataGridViewRow dr in reconGrid.Rows)
            {
                if (!dr.IsNewRow)
                {
                    var txt = dr.Cells["Summary"].Value?.ToString() ?? "";
                    // A new Font object is created for each matched row. At most two rows match
                    // after a load.
                    if (txt.Contains("期初") || txt.Contains("期末")) dr.DefaultCellStyle.Font = new Font("微软雅黑", 9f, FontStyle.Bold);
                }
            }
        }

        // ==================== 应收明细 ====================
        private Panel BuildARPanel()
        {
            // Same layout as the reconciliation panel, with a single Fill grid for receivables per
            // customer.
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain, Padding = new Padding(20) };
            
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 55, BackColor = Color.White, WrapContents = false, Padding = new Padding(15, 10, 15, 10) };
            
            var lblCust = new Label { Text = "客户:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) };
            // "全部" is the first item and acts as the no-filter value in LoadARDetails. Only the
            // four named customers can be picked individually.
            cboARCustomer = new ComboBox { Width = 130, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 2, 10, 0) };
            cboARCustomer.Items.AddRange(new[] { "全部", "上海贸易公司", "北京科技公司", "广州实业公司", "深圳电子公司" });
            cboARCustomer.SelectedIndex = 0;
            
            var lblStart = new Label { Text = "起始:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) };
            dtpARStart = new DateTimePicker { Width = 120, Format = DateTimePickerFormat.Short, Margin = new Padding(0, 2, 5, 0) };
            
            var lblEnd = new Label { Text = "结束:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) };
            dtpAREnd = new DateTimePicker { Width = 120, Format = DateTimePickerFormat.Short, Margin = new Padding(0, 2, 10, 0) };
            
            var btnSearch = new ModernButton { Text = "查询", Style = ModernButton.ButtonStyle.Primary, Size = new Size(75, 30), Margin = new Padding(0, 0, 8, 0) };
            btnSearch.Click += (s, e) => { LoadARDetails(); };
            
            var btnExport = new ModernButton { Text = "导出Excel", Style = ModernButton.ButtonStyle.Outline, Size = new Size(90, 30) };
            btnExport.Click += (s, e) => { ExportToExcel(arGrid, "应收明细"); };
            
            toolbar.Controls.AddRange(new Control[] { lblCust, cboARCustomer, lblStart, dtpARStart, lblEnd, dtpAREnd, btnSearch, btnExport });
            
            // Assigned to the field before LoadARDetails is called at the end of this method, so
            // the first load is not skipped by its null check.
            arGrid = new ModernDataGridView { Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0), AutoGenerateColumns = false };
            ConfigureGrid(arGrid, new[] { Tuple.Create("CustomerName", "客户名称"), Tuple.Create("Amount", "应收金额"), Tuple.Create("Received", "已收金额"), Tuple.Create("Unreceived", "未收金额"), Tuple.Create("DueDate", "到期日"), Tuple.Create("Status", "状态") });
            
            panel.Controls.Add(arGrid);
            panel.Controls.Add(toolbar);
            var title = new Label { Text = "应收明细", Font = new Font("微软雅黑", 16f, FontStyle.Bold), ForeColor = ThemeColors.TextPrimary, AutoSize = true, Dock = DockStyle.Top, Height = 45, Padding = new Padding(0, 10, 0, 0) };
            panel.Controls.Add(title);
            
            // The dates are set after the pickers are placed in the toolbar. LoadARDetails does
            // not read these dates; they only show the default three-month window.
            dtpARStart.Value = DateTime.Today.AddMonths(-3);
            dtpAREnd.Value = DateTime.Today;
            
            LoadARDetails();
            return panel;
        }

        /// <summary>
        /// Fills arGrid from six fixed records, keeps those matching the selected customer and
        /// colours the status cells. Layout is suspended while rows are cleared and added, then
        /// resumed once at the end.
        /// </summary>
        private void LoadARDetails()
        {
            if (arGrid == null) return;
            arGrid.SuspendLayout();
            arGrid.Rows.Clear();
            var data = new[]
            {
                (Customer: "上海贸易公司", Amount: 58500m, Received: 30000m, DueDate: "2026-09-15", Status: "未到期"),
                (Customer: "北京科技公司", Amount: 120000m, Received: 120000m, DueDate: "2026-08-01", Status: "已结清"),
                (Customer: "广州实业公司", Amount: 45000m, Received: 0m, DueDate: "2026-07-20", Status: "已逾期"),
                (Customer: "深圳电子公司", Amount: 88000m, Received: 44000m, DueDate: "2026-09-30", Status: "未到期"),
                (Customer: "杭州机械公司", Amount: 32000m, Received: 32000m, DueDate: "2026-07-10", Status: "已结清"),
                (Customer: "苏州化工公司", Amount: 67500m, Received: 20000m, DueDate: "2026-08-25", Status: "即将到期"),
            };
            // Falls back to "全部" if the combo box does not exist yet or has nothing selected, so
            // all records are shown.
            var customer = cboARCustomer?.SelectedItem?.ToString() ?? "全部";
            foreach (var d in data)
            {
                // The filter is an exact name match. The Hangzhou and Suzhou records are not in
                // the combo list, so they appear only under "全部".
                if (customer != "全部" && d.Customer != customer) continue;
                // The unreceived amount is derived, not stored. For the first record, 58,500 −
                // 30,000 = 28,500.00, and a fully received record shows 0.00.
                decimal unrec = d.Amount - d.Received;
                arGrid.Rows.Add(d.Customer, d.Amount.ToString("N2"), d.Received.ToString("N2"), unrec.ToString("N2"), d.DueDate, d.Status);
            }
            // 状态着色
            foreach (DataGridViewRow row in arGrid.Rows)
            {
                if (!row.IsNewRow)
                {
                    var status = row.Cells["Status"].Value?.ToString() ?? "";
                    // Overdue is shown in red-orange, settled in the finance theme colour and
                    // due-soon in orange. Any other status, such as not yet due, keeps the default
                    // colour.
                    if (status == "已逾期") row.Cells["Status"].Style.ForeColor = Color.FromArgb(216, 67, 21);
                    else if (status == "已结清") row.Cells["Status"].Style.ForeColor = FinancePrimary;
                    else if (status == "即将到期") row.Cells["Status"].Style.ForeColor = Color.FromArgb(230, 145, 56);
                }
            }
            arGrid.ResumeLayout();
        }

        // ==================== 应付明细 ====================
        private Panel BuildAPPanel()
        {
            // Mirrors BuildARPanel for payables, with a supplier filter in place of the customer
            // filter.
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain, Padding = new Padding(20) };
            
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 55, BackColor = Color.White, WrapContents = false, Padding = new Padding(15, 10, 15, 10) };
            
            var lblSup = new Label { Text = "供应商:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) };
            // As with customers, "全部" is the no-filter item. The Northeast and Central records in
            // LoadAPDetails have no entry here.
            cboAPSupplier = new ComboBox { Width = 130, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 2, 10, 0) };
            cboAPSupplier.Items.AddRange(new[] { "全部", "华东供应商", "华北供应商", "华南供应商", "西部供应商" });
            cboAPSupplier.SelectedIndex = 0;
            
            var lblStart = new Label { Text = "起始:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) };
            dtpAPStart = new DateTimePicker { Width = 120, Format = DateTimePickerFormat.Short, Margin = new Padding(0, 2, 5, 0) };
            
            var lblEnd = new Label { Text = "结束:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) };
            dtpAPEnd = new DateTimePicker { Width = 120, Format = DateTimePickerFormat.Short, Margin = new Padding(0, 2, 10, 0) };
            
            var btnSearch = new ModernButton { Text = "查询", Style = ModernButton.ButtonStyle.Primary, Size = new Size(75, 30), Margin = new Padding(0, 0, 8, 0) };
            btnSearch.Click += (s, e) => { LoadAPDetails(); };
            
            var btnExport = new ModernButton { Text = "导出Excel", Style = ModernButton.ButtonStyle.Outline, Size = new Size(90, 30) };
            btnExport.Click += (s, e) => { ExportToExcel(apGrid, "应付明细"); };
            
            toolbar.Controls.AddRange(new Control[] { lblSup, cboAPSupplier, lblStart, dtpAPStart, lblEnd, dtpAPEnd, btnSearch, btnExport });
            
            apGrid = new ModernDataGridView { Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0), AutoGenerateColumns = false };
            ConfigureGrid(apGrid, new[] { Tuple.Create("SupplierName", "供应商名称"), Tuple.Create("Amount", "应付金额"), Tuple.Create("Paid", "已付金额"), Tuple.Create("Unpaid", "未付金额"), Tuple.Create("DueDate", "到期日"), Tuple.Create("Status", "状态") });
            
            panel.Controls.Add(apGrid);
            panel.Controls.Add(toolbar);
            var title = new Label { Text = "应付明细", Font = new Font("微软雅黑", 16f, FontStyle.Bold), ForeColor = ThemeColors.TextPrimary, AutoSize = true, Dock = DockStyle.Top, Height = 45, Padding = new Padding(0, 10, 0, 0) };
            panel.Controls.Add(title);
            
            // Default three-month window, set before the first load. LoadAPDetails does not read
            // these dates.
            dtpAPStart.Value = DateTime.Today.AddMonths(-3);
            dtpAPEnd.Value = DateTime.Today;
            
            LoadAPDetails();
            return panel;
        }

        /// <summary>
        /// Same shape as LoadARDetails, but the supplier filter is a substring match on the name
        /// with the word "供应商" removed.
        /// </summary>
        private void LoadAPDetails()
        {
            if (apGrid == null) return;
            apGrid.SuspendLayout();
            apGrid.Rows.Clear();
            var data = new[]
            {
                (Supplier: "华东供应商", Amount: 125000m, Paid: 80000m, DueDate: "2026-09-10", Status: "未到期"),
                (Supplier: "华北供应商", Amount: 68000m, Paid: 68000m, DueDate: "2026-07-30", Status: "已结清"),
                (Supplier: "华南供应商", Amount: 42000m, Paid: 0m, DueDate: "2026-07-15", Status: "已逾期"),
                (Supplier: "西部供应商", Amount: 95000m, Paid: 50000m, DueDate: "2026-09-25", Status: "未到期"),
                (Supplier: "东北供应商", Amount: 35000m, Paid: 35000m, DueDate: "2026-07-05", Status: "已结清"),
                (Supplier: "中原供应商", Amount: 58000m, Paid: 20000m, DueDate: "2026-08-20", Status: "即将到期"),
            };
            // No selection or no combo box yet falls back to "全部", which shows every record.
            var supplier = cboAPSupplier?.SelectedItem?.ToString() ?? "全部";
            foreach (var d in data)
            {
                // The selected item has "供应商" stripped, and the remainder must occur in the record
                // name. Selecting "华东供应商" leaves "华东", which matches only the "华东供应商" record.
                // Stripping "全部" is never reached because that case is checked first.
                if (supplier != "全部" && !d.Supplier.Contains(supplier.Replace("供应商", ""))) continue;
                // Example: 125,000 − 80,000 leaves 45,000.00 unpaid for the first supplier.
                decimal unpaid = d.Amount - d.Paid;
                apGrid.Rows.Add(d.Supplier, d.Amount.ToString("N2"), d.Paid.ToString("N2"), unpaid.ToString("N2"), d.DueDate, d.Status);
            }
            // 状态着色
            foreach (DataGridViewRow row in apGrid.Rows)
            {
                if (!row.IsNewRow)
                {
                    var status = row.Cells["Status"].Value?.ToString() ?? "";
                    // Same colour rules as the receivables grid, keyed on the same status strings.
                    if (status == "已逾期") row.Cells["Status"].Style.ForeColor = Color.FromArgb(216, 67, 21);
                    else if (status == "已结清") row.Cells["Status"].Style.ForeColor = FinancePrimary;
                    else if (status == "即将到期") row.Cells["Status"].Style.ForeColor = Color.FromArgb(230, 145, 56);
                }
            }
            apGrid.ResumeLayout();
        }
        // ==================== 序时账（凭证日记账） ====================
        private Panel BuildJournalBookPanel()
        {
            // Builds the journal screen with a date range and a text box labelled for summary
            // search. LoadJournalBook, which fills the grid, is called once the pickers have their
            // values.
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain, Padding = new Padding(20) };
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 55, BackColor = Color.White, WrapContents = false, Padding = new Padding(15, 10, 15, 10) };
            
            var lblStart = new Label { Text = "起始:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) };
            dtpJournalStart = new DateTimePicker { Width = 120, Format = DateTimePickerFormat.Short, Margin = new Padding(0, 2, 5, 0) };
            
            var lblEnd = new Label { Text = "结束:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) };
            dtpJournalEnd = new DateTimePicker { Width = 120, Format = DateTimePickerFormat.Short, Margin = new Padding(0, 2, 10, 0) };
            
            var lblSearch = new Label { Text = "摘要:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) };
            // Stored in the txtAccountSearch field so the loader can read the search text when the
            // query button is clicked.
            txtAccountSearch = new TextBox { Width = 140, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(0, 2, 10, 0) };
            
            var btnSearch = new ModernButton { Text = "查询", Style = ModernButton.ButtonStyle.Primary, Size = new Size(75, 30), Margin = new Padding(0, 0, 8, 0) };
            btnSearch.Click += (s, e) => { LoadJournalBook(); };
            
            var btnExport = new ModernButton { Text = "导出Excel", Style = ModernButton.ButtonStyle.Outline, Size = new Size(90, 30) };
            btnExport.Click += (s, e) => { ExportToExcel(journalBookGrid, "序时账"); };
            
            toolbar.Controls.AddRange(new Control[] { lblStart, dtpJournalStart, lblEnd, dtpJournalEnd, lblSearch, txtAccountSearch, btnSearch, btnExport });
            
            // Assigned to journalBookGrid before LoadJournalBook runs below. The export button
            // reads this field when clicked.
            journalBookGrid = new ModernDataGridView { Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0), AutoGenerateColumns = false };
            // Seven columns: date, voucher number, account name, summary, debit, credit and
            // balance, in this order.
            ConfigureGrid(journalBookGrid, new[] { 
                Tuple.Create("Date", "日期"), Tuple.Create("VoucherNo", "凭证号"), Tuple.Create("AccountName", "科目名称"), 
                Tuple.Create("Summary", "摘要"), Tuple.Create("Debit", "借方"), Tuple.Create("Credit", "贷方"), Tuple.Create("Balance", "余额") 
            });
            
            // Added before the toolbar and title so that, with WinForms' reverse docking order, it
            // fills the space left under them.
            panel.Controls.Add(journalBookGrid);
            panel.Controls.Add(toolbar);
            var title = new Label { Text = "序时账（凭证日记账）", Font = new Font("微软雅黑", 16f, FontStyle.Bold), ForeColor = ThemeColors.TextPrimary, AutoSize = true, Dock = DockStyle.Top, Height = 45, Padding = new Padding(0, 10, 0, 0) };
            panel.Controls.Add(title);
            
            // The range is set to the last month before the first load, so the initial query
            // covers one month ending today.
            dtpJournalStart.Value = DateTime.Today.AddMonths(-1);
            dtpJournalEnd.Value = DateTime.Today;
            LoadJournalBook();
            return panel;
        }
    }
}
