/*
 * Builds the cash and bank journal tabs of the finance form, along with the dialogs that post new
 * entries to them. Each Build method creates a filter bar, a grid and a title, and stores the date
 * pickers and grid in form fields. It then sets a one-month range ending today and loads the grid
 * straight away. Each Load method queries voucher entries for one account code within the picker
 * range and works out a running balance row by row. Each dialog turns the typed amounts into a
 * two-line voucher, saves it through FinanceDatabaseService, and reloads the matching journal.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.财务软件系统.Services;
using JXCSystem.ERPSystem.Utils;

namespace JXCSystem.ERPSystem.财务软件系统.Forms
{
    public partial class FASystemForm : Form
    {
        /// <summary>
        /// 构建现金日记账面板
        /// </summary>
        private Panel BuildCashJournalPanel()
        {
            // The outer panel fills its host, and its 20-pixel padding frames the title, the
            // filter bar and the grid.
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain, Padding = new Padding(20) };

            // The filter bar is docked at the top. WrapContents is false, so all its controls stay
            // on one row and are clipped rather than wrapped when the panel is narrow.
            var controlPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 55,
                BackColor = Color.White,
                WrapContents = false,
                Padding = new Padding(15, 10, 15, 10)
            };
            var lblStart = new Label { Text = "起始:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) };
            // The start and end pickers are kept in form fields because LoadCashJournal reads
            // their values every time the query runs, not only on first build.
            dtpCashStart = new DateTimePicker { Width = 130, Format = DateTimePickerFormat.Short, Margin = new Padding(0, 2, 5, 0) };
            var lblEnd = new Label { Text = "结束:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) };
            dtpCashEnd = new DateTimePicker { Width = 130, Format = DateTimePickerFormat.Short, Margin = new Padding(0, 2, 10, 0) };
            var btnAdd = new ModernButton { Text = "+ 新增记录", Style = ModernButton.ButtonStyle.Success, Size = new Size(100, 30), Margin = new Padding(0, 0, 8, 0) };
            btnAdd.Click += (s, e) => ShowCashJournalDialog();
            var btnSearch = new ModernButton { Text = "查询", Style = ModernButton.ButtonStyle.Primary, Size = new Size(75, 30), Margin = new Padding(0, 0, 8, 0) };
            btnSearch.Click += (s, e) => LoadCashJournal();
            var btnExport = new ModernButton { Text = "导出Excel", Style = ModernButton.ButtonStyle.Outline, Size = new Size(90, 30) };
            btnExport.Click += (s, e) => ExportToExcel(cashJournalGrid, "现金日记账", null);

            controlPanel.Controls.AddRange(new Control[] { lblStart, dtpCashStart, lblEnd, dtpCashEnd, btnAdd, btnSearch, btnExport });

            // AutoGenerateColumns is off, so ConfigureGrid supplies the columns. LoadCashJournal
            // adds cells by position, so this column order and the argument order of its Rows.Add
            // call must stay in step.
            cashJournalGrid = new ModernDataGridView { Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0), AutoGenerateColumns = false };
            ConfigureGrid(cashJournalGrid, new[] {
                Tuple.Create("Date", "日期"), Tuple.Create("VoucherNo", "凭证号"), Tuple.Create("Summary", "摘要"),
                Tuple.Create("Income", "收入"), Tuple.Create("Expense", "支出"), Tuple.Create("Balance", "余额")
            });

            // Docked controls are laid out from the last added to the first. The title added last
            // therefore takes the very top, the filter bar sits under it, and the Fill grid added
            // first gets the remaining space. Changing this add order changes the layout.
            panel.Controls.Add(cashJournalGrid);
            panel.Controls.Add(controlPanel);

            var title = new Label { Text = "现金日记账", Font = new Font("微软雅黑", 16, FontStyle.Bold), ForeColor = ThemeColors.TextPrimary, AutoSize = true, Dock = DockStyle.Top, Height = 45, Padding = new Padding(0, 10, 0, 0) };
            panel.Controls.Add(title);

            // The dates are set before the first load, so the grid opens on the last month of
            // entries without the user pressing Query.
            dtpCashStart.Value = DateTime.Today.AddMonths(-1);
            dtpCashEnd.Value = DateTime.Today;
            LoadCashJournal();

            return panel;
        }

        /// <summary>
        /// Reloads the cash journal. It shows entries against account code 1001 from vouchers with
        /// Status 3 inside the picker range, sorted by voucher date and then Id, each with a
        /// running balance.
        /// </summary>
        private void LoadCashJournal()
        {
            // Returns without doing anything until BuildCashJournalPanel has created the grid, so
            // a call made before the panel exists is harmless.
            if (cashJournalGrid == null) return;
            // Layout is suspended while the rows are cleared and re-added, so the grid repaints
            // once. ResumeLayout sits after the try block, so it is still reached when the query
            // throws and the grid is left empty.
            cashJournalGrid.SuspendLayout();
            cashJournalGrid.Rows.Clear();
            try
            {
                // These fallbacks give the same one-month range as the panel defaults, for the
                // case where the pickers do not exist.
                var start = dtpCashStart?.Value ?? DateTime.Today.AddMonths(-1);
                var end = dtpCashEnd?.Value ?? DateTime.Today;
                // Both dates are sent as yyyy-MM-dd strings. The two bounds are inclusive
                // comparisons, so vouchers dated on the start or end day are listed.
                var dt = FinanceDatabaseService.Instance.QueryDataTable(
                    "SELECT v.VoucherDate as Date, v.VoucherNo, v.Summary,\n                             d.Debit as Income, d.Credit as Expense\n                      FROM FS_Vouchers v\n                      JOIN FS_VoucherEntries d ON d.VoucherId=v.Id\n                      JOIN FS_Accounts a ON a.Id=d.AccountId\n                      WHERE a.Code='1001' AND v.Status=3\n                      AND v.VoucherDate >= @start AND v.VoucherDate <= @end\n                      ORDER BY v.VoucherDate, v.Id", new { start = start.ToString("yyyy-MM-dd"), end = end.ToString("yyyy-MM-dd") });

                // The running balance starts at zero on every load, so it covers only entries
                // inside the selected range. For example, rows with income 1,000 and then expense
                // 300 show balances of 1,000.00 and 700.00.
                decimal balance = 0;
                foreach (System.Data.DataRow row in dt.Rows)
                {
                    // A database null counts as zero. A debit on the account line is shown as
                    // income and a credit as expense.
                    decimal income = row["Income"] != DBNull.Value ? Convert.ToDecimal(row["Income"]) : 0;
                    decimal expense = row["Expense"] != DBNull.Value ? Convert.ToDecimal(row["Expense"]) : 0;
                    balance += income - expense;
                    // Amounts of zero or less appear as blank cells, while the balance cell is
                    // always filled. N2 gives two decimals with group separators in the current
                    // culture.
                    cashJournalGrid.Rows.Add(
                        row["Date"]?.ToString() ?? "", row["VoucherNo"]?.ToString() ?? "",
                        row["Summary"]?.ToString() ?? "",
                        income > 0 ? income.ToString("N2") : "",
                        expense > 0 ? expense.ToString("N2") : "",
                        balance.ToString("N2"));
                }
            }
            catch { }
            cashJournalGrid.ResumeLayout();
        }

        /// <summary>
        /// Opens a modal dialog for one cash entry. A successful save posts a voucher, reloads the
        /// cash journal and closes the dialog. A failed save shows the error and leaves the dialog
        /// open so the input can be corrected.
        /// </summary>
        private void ShowCashJournalDialog()
        {
            var dialog = new Form
            {
                Text = "新增现金记录", Width = 450, Height = 300,
                StartPosition = FormStartPosition.CenterParent,
                BackColor = Color.White, Font = new Font("微软雅黑", 9F),
                MinimizeBox = false, MaximizeBox = false, FormBorderStyle = FormBorderStyle.FixedDialog
            };

            var lblDate = new Label { Text = "日期:", Location = new Point(30, 35), AutoSize = true };
            var dtpDate = new DateTimePicker { Location = new Point(120, 32), Width = 250, Format = DateTimePickerFormat.Short };
            var lblVoucher = new Label { Text = "凭证号:", Location = new Point(30, 70), AutoSize = true };
            var txtVoucher = new TextBox { Location = new Point(120, 67), Width = 250, BorderStyle = BorderStyle.FixedSingle };
            var lblSummary = new Label { Text = "摘要:", Location = new Point(30, 105), AutoSize = true };
            var txtSummary = new TextBox { Location = new Point(120, 102), Width = 250, BorderStyle = BorderStyle.FixedSingle };
            var lblIncome = new Label { Text = "收入金额:", Location = new Point(30, 140), AutoSize = true };
            var txtIncome = new TextBox { Location = new Point(120, 137), Width = 110, BorderStyle = BorderStyle.FixedSingle };
            var lblExpense = new Label { Text = "支出金额:", Location = new Point(260, 140), AutoSize = true };
            var txtExpense = new TextBox { Location = new Point(320, 137), Width = 80, BorderStyle = BorderStyle.FixedSingle };

            // The voucher number is prefilled from GenerateVoucherNo, but the box stays editable,
            // and whatever text it holds at save time is the number used.
            txtVoucher.Text = GenerateVoucherNo();
            dtpDate.Value = DateTime.Today;

            dialog.Controls.AddRange(new Control[] { lblDate, dtpDate, lblVoucher, txtVoucher, lblSummary, txtSummary, lblIncome, txtIncome, lblExpense, txtExpense });

            var btnSave = new Button { Text = "保存", Location = new Point(150, 210), Size = new Size(100, 38), BackColor = FinancePrimary, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("微软雅黑", 10F, FontStyle.Bold), Cursor = Cursors.Hand };
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.Click += (s, e) =>
            {
                // TryParse leaves the value at zero when the text is empty or not a number. A bad
                // entry in one box therefore counts as zero, and only both amounts being zero is
                // rejected.
                decimal.TryParse(txtIncome.Text, out decimal income);
                decimal.TryParse(txtExpense.Text, out decimal expense);
                if (income == 0 && expense == 0) { MessageBox.Show("请输入收入或支出金额", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                try
                {
                    // The two lines mirror each other, so total debits equal total credits. The
                    // code 1001 line debits income and credits expense, and the counter line swaps
                    // them. For example, income 200 and expense 0 give debit 200 on code 1001 and
                    // credit 200 on the counter account. The counter account is code 6001 when
                    // income is positive and code 5601 otherwise.
                    var entries = new List<object>
                    {
                        new { AccountId = GetAccountIdByCode("1001"), AccountName = "", DepartmentId = (int?)null, Summary = txtSummary.Text, Debit = (decimal?)income, Credit = (decimal?)expense },
                        new { AccountId = income > 0 ? GetAccountIdByCode("6001") : GetAccountIdByCode("5601"), AccountName = "", DepartmentId = (int?)null, Summary = txtSummary.Text, Debit = (decimal?)expense, Credit = (decimal?)income }
                    };
                    // The voucher date goes in as a yyyy-MM-dd string with voucher type 记. The
                    // creator is the current user name, or an empty string when no user is set.
                    FinanceDatabaseService.Instance.CreateVoucher(txtVoucher.Text, dtpDate.Value.ToString("yyyy-MM-dd"), "记", txtSummary.Text, entries, _currentUser?.Username ?? "", null, null);
                    ShowToast("现金记录保存成功");
                    // Reloading before closing shows the new entry at once, as long as its date
                    // falls inside the panel's current range.
                    LoadCashJournal();
                    dialog.Close();
                }
                catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            };
            var btnCancel = new Button { Text = "取消", Location = new Point(270, 210), Size = new Size(100, 38), FlatStyle = FlatStyle.Flat, Font = new Font("微软雅黑", 10F), Cursor = Cursors.Hand };
            btnCancel.FlatAppearance.BorderSize = 0;
            btnCancel.Click += (s, e) => dialog.Close();
            dialog.Controls.AddRange(new Control[] { btnSave, btnCancel });
            dialog.ShowDialog(this);
        }

        /// <summary>
        /// Returns the Id of the first account row with the given code. It returns 0 when no row
        /// matches or when the query throws, so callers get 0 instead of an exception.
        /// </summary>
        private int GetAccountIdByCode(string code)
        {
            try
            {
                var dt = FinanceDatabaseService.Instance.QueryDataTable("SELECT Id FROM FS_Accounts WHERE Code=@c", new { c = code });
                if (dt.Rows.Count > 0) return Convert.ToInt32(dt.Rows[0]["Id"]);
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// 构建银行日记账面板
        /// </summary>
        private Panel BuildBankJournalPanel()
        {
            // This panel uses the same outer layout as the cash journal panel: a filled panel with
            // 20-pixel padding holding the title, the filter bar and the grid.
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain, Padding = new Padding(20) };

            var controlPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top, Height = 55, BackColor = Color.White, WrapContents = false,
                Padding = new Padding(15, 10, 15, 10)
            };
            var lblAccount = new Label { Text = "银行账户:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) };
            cboBankAccount = new ComboBox { Width = 150, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 2, 10, 0) };
            // The bank names are a fixed list in code, and the first one is selected so the box
            // never starts empty.
            cboBankAccount.Items.AddRange(new[] { "工商银行(基本户)", "建设银行", "招商银行", "农业银行" });
            cboBankAccount.SelectedIndex = 0;
            var lblStart = new Label { Text = "起始:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) };
            dtpBankStart = new DateTimePicker { Width = 130, Format = DateTimePickerFormat.Short, Margin = new Padding(0, 2, 5, 0) };
            var lblEnd = new Label { Text = "结束:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) };
            dtpBankEnd = new DateTimePicker { Width = 130, Format = DateTimePickerFormat.Short, Margin = new Padding(0, 2, 10, 0) };
            var btnAdd = new ModernButton { Text = "+ 新增记录", Style = ModernButton.ButtonStyle.Success, Size = new Size(100, 30), Margin = new Padding(0, 0, 8, 0) };
            btnAdd.Click += (s, e) => ShowBankJournalDialog();
            var btnSearch = new ModernButton { Text = "查询", Style = ModernButton.ButtonStyle.Primary, Size = new Size(75, 30), Margin = new Padding(0, 0, 8, 0) };
            btnSearch.Click += (s, e) => LoadBankJournal();
            var btnExport = new ModernButton { Text = "导出Excel", Style = ModernButton.ButtonStyle.Outline, Size = new Size(90, 30) };
            btnExport.Click += (s, e) => ExportToExcel(bankJournalGrid, "银行日记账", null);

            controlPanel.Controls.AddRange(new Control[] { lblAccount, cboBankAccount, lblStart, dtpBankStart, lblEnd, dtpBankEnd, btnAdd, btnSearch, btnExport });

            // As with the cash grid, ConfigureGrid defines the columns, and LoadBankJournal fills
            // the cells by position in this same order.
            bankJournalGrid = new ModernDataGridView { Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0), AutoGenerateColumns = false };
            ConfigureGrid(bankJournalGrid, new[] {
                Tuple.Create("Date", "日期"), Tuple.Create("VoucherNo", "凭证号"), Tuple.Create("Summary", "摘要"),
                Tuple.Create("Income", "收入"), Tuple.Create("Expense", "支出"), Tuple.Create("Balance", "余额")
            });

            // The add order follows the same docking rule as the cash panel: grid first for Fill,
            // then the filter bar, then the title on top.
            panel.Controls.Add(bankJournalGrid);
            panel.Controls.Add(controlPanel);

            var title = new Label { Text = "银行日记账", Font = new Font("微软雅黑", 16, FontStyle.Bold), ForeColor = ThemeColors.TextPrimary, AutoSize = true, Dock = DockStyle.Top, Height = 45, Padding = new Padding(0, 10, 0, 0) };
            panel.Controls.Add(title);

            // The default range is set before the first load, so the grid opens on the month
            // ending today.
            dtpBankStart.Value = DateTime.Today.AddMonths(-1);
            dtpBankEnd.Value = DateTime.Today;
            LoadBankJournal();

            return panel;
        }

        /// <summary>
        /// Gives the reconciliation pickers the same one-month default as the journals. Each picker
        /// is skipped when it has not been created yet.
        /// </summary>
        private void InitReconDates()
        {
            if (dtpReconStart != null) dtpReconStart.Value = DateTime.Today.AddMonths(-1);
            if (dtpReconEnd != null) dtpReconEnd.Value = DateTime.Today;
        }

        /// <summary>
        /// Works like LoadCashJournal but reads account code 1002, and its running balance starts
        /// from a fixed figure instead of zero.
        /// </summary>
        private void LoadBankJournal()
        {
            if (bankJournalGrid == null) return;
            bankJournalGrid.SuspendLayout();
            bankJournalGrid.Rows.Clear();
            try
            {
                var start = dtpBankStart?.Value ?? DateTime.Today.AddMonths(-1);
                var end = dtpBankEnd?.Value ?? DateTime.Today;
                var dt = FinanceDatabaseService.Instance.QueryDataTable(
                    "SELECT v.VoucherDate as Date, v.VoucherNo, v.Summary,\n                             d.Debit as Income, d.Credit as Expense\n                      FROM FS_Vouchers v\n                      JOIN FS_VoucherEntries d ON d.VoucherId=v.Id\n                      JOIN FS_Accounts a ON a.Id=d.AccountId\n                      WHERE a.Code='1002' AND v.Status=3\n                      AND v.VoucherDate >= @start AND v.VoucherDate <= @end\n                      ORDER BY v.VoucherDate, v.Id", new { start = start.ToString("yyyy-MM-dd"), end = end.ToString("yyyy-MM-dd") });

                // For example, starting at 50,000, a receipt of 2,000 followed by a payment of 500
                // shows balances of 52,000.00 and 51,500.00.
                decimal balance = 50000; // 模拟期初余额
                foreach (System.Data.DataRow row in dt.Rows)
                {
                    decimal income = row["Income"] != DBNull.Value ? Convert.ToDecimal(row["Income"]) : 0;
                    decimal expense = row["Expense"] != DBNull.Value ? Convert.ToDecimal(row["Expense"]) : 0;
                    balance += income - expense;
                    bankJournalGrid.Rows.Add(
                        row["Date"]?.ToString() ?? "", row["VoucherNo"]?.ToString() ?? "",
                        row["Summary"]?.ToString() ?? "",
                        income > 0 ? income.ToString("N2") : "",
                        expense > 0 ? expense.ToString("N2") : "",
                        balance.ToString("N2"));
                }
            }
            catch { }
            bankJournalGrid.ResumeLayout();
        }

        /// <summary>
        /// Opens a modal dialog for one bank entry. It takes a single amount and a direction, and
        /// on save it posts a two-line voucher and reloads the bank journal.
        /// </summary>
        private void ShowBankJournalDialog()
        {
            var dialog = new Form { Text = "新增银行记录", Width = 450, Height = 320, StartPosition = FormStartPosition.CenterParent, BackColor = Color.White, Font = new Font("微软雅黑", 9F), MinimizeBox = false, MaximizeBox = false, FormBorderStyle = FormBorderStyle.FixedDialog };
            var lblDate = new Label { Text = "日期:", Location = new Point(30, 35), AutoSize = true };
            var dtpDate = new DateTimePicker { Location = new Point(120, 32), Width = 250, Format = DateTimePickerFormat.Short };
            var lblAccount = new Label { Text = "账户:", Location = new Point(30, 70), AutoSize = true };
            var cboAccount = new ComboBox { Location = new Point(120, 67), Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
            cboAccount.Items.AddRange(new[] { "工商银行(基本户)", "建设银行", "招商银行", "农业银行" });
            cboAccount.SelectedIndex = 0;
            var lblVoucher = new Label { Text = "凭证号:", Location = new Point(30, 105), AutoSize = true };
            var txtVoucher = new TextBox { Location = new Point(120, 102), Width = 250, BorderStyle = BorderStyle.FixedSingle };
            var lblSummary = new Label { Text = "摘要:", Location = new Point(30, 140), AutoSize = true };
            var txtSummary = new TextBox { Location = new Point(120, 137), Width = 250, BorderStyle = BorderStyle.FixedSingle };
            var lblAmount = new Label { Text = "金额:", Location = new Point(30, 175), AutoSize = true };
            var txtAmount = new TextBox { Location = new Point(120, 172), Width = 110, BorderStyle = BorderStyle.FixedSingle };
            var lblType = new Label { Text = "收付:", Location = new Point(260, 175), AutoSize = true };
            // Index 0 (收) means money received and index 1 (付) means money paid. The save handler
            // reads only the selected index, so the item order matters.
            var cboType = new ComboBox { Location = new Point(320, 172), Width = 60, DropDownStyle = ComboBoxStyle.DropDownList };
            cboType.Items.AddRange(new[] { "收", "付" });
            cboType.SelectedIndex = 0;
            // As in the cash dialog, the voucher number is prefilled but editable, and the text in
            // the box at save time is the number used.
            txtVoucher.Text = GenerateVoucherNo();

            dialog.Controls.AddRange(new Control[] { lblDate, dtpDate, lblAccount, cboAccount, lblVoucher, txtVoucher, lblSummary, txtSummary, lblAmount, txtAmount, lblType, cboType });

            var btnSave = new Button { Text = "保存", Location = new Point(150, 230), Size = new Size(100, 38), BackColor = FinancePrimary, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("微软雅黑", 10F, FontStyle.Bold), Cursor = Cursors.Hand };
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.Click += (s, e) =>
            {
                // Here the amount must parse as a number, or the save stops with a warning. The
                // direction comes from the 收付 box rather than from two separate amount fields.
                if (!decimal.TryParse(txtAmount.Text, out decimal amount)) { MessageBox.Show("请输入有效金额", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                try
                {
                    bool isIncome = cboType.SelectedIndex == 0;
                    // The code 1002 line and the counter line take opposite sides. A receipt
                    // debits code 1002 and credits code 6001; a payment credits code 1002 and
                    // debits code 5601. For example, paying 500 gives credit 500 on code 1002 and
                    // debit 500 on code 5601.
                    var entries = new List<object>
                    {
                        new { AccountId = GetAccountIdByCode("1002"), AccountName = "", DepartmentId = (int?)null, Summary = txtSummary.Text, Debit = isIncome ? (decimal?)amount : (decimal?)0, Credit = isIncome ? (decimal?)0 : (decimal?)amount },
                        new { AccountId = isIncome ? GetAccountIdByCode("6001") : GetAccountIdByCode("5601"), AccountName = "", DepartmentId = (int?)null, Summary = txtSummary.Text, Debit = isIncome ? (decimal?)0 : (decimal?)amount, Credit = isIncome ? (decimal?)amount : (decimal?)0 }
                    };
                    // This is the same save call as the cash dialog: voucher type 记, a yyyy-MM-dd
                    // date string, and the current user name or an empty string.
                    FinanceDatabaseService.Instance.CreateVoucher(txtVoucher.Text, dtpDate.Value.ToString("yyyy-MM-dd"), "记", txtSummary.Text, entries, _currentUser?.Username ?? "", null, null);
                    ShowToast("银行记录保存成功");
                    // The journal is reloaded with the panel's own picker range, so the new entry
                    // shows only if its date falls within that range.
                    LoadBankJournal();
                    dialog.Close();
                }
                catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            };
            var btnCancel = new Button { Text = "取消", Location = new Point(270, 230), Size = new Size(100, 38), FlatStyle = FlatStyle.Flat, Font = new Font("微软雅黑", 10F), Cursor = Cursors.Hand };
            btnCancel.FlatAppearance.BorderSize = 0;
            btnCancel.Click += (s, e) => dialog.Close();
            dialog.Controls.AddRange(new Control[] { btnSave, btnCancel });
            dialog.ShowDialog(this);
        }
    }
}
