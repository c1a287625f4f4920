/*
 * Builds two financial statements for this form from voucher totals per leaf account.
 * GenerateBalanceSheet fills balanceSheetGrid, and BuildProfitSheetPanel creates the profit
 * statement page, with year and month pickers that call GenerateProfitSheet. Each generator takes
 * a "yyyy-MM" month and derives date bounds from it. It queries
 * FinanceDatabaseService.Instance.QueryDataTable, turns account codes into line amounts through
 * Bal, BalSum or GetPL, formats them with FmtBS or FmtP, and adds grid rows that are then styled.
 * Both generators return at once while their grid field is null, so BuildProfitSheetPanel has to
 * assign profitGrid before a profit report can appear.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Data.SQLite;
using System.Linq;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Utils;
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.财务软件系统.Services;
using Dapper;
namespace JXCSystem.ERPSystem.财务软件系统.Forms {
    public partial class FASystemForm : Form {
        // ==================== 资产负债表生成引擎 ====================

        /// <summary>
        /// 生成资产负债表（月度：当月及年初两列）
        /// </summary>
        private void GenerateBalanceSheet(string month)
        {
            // Until the balance sheet grid has been created, a call does nothing and leaves no
            // rows.
            if (balanceSheetGrid == null) return;
            // SuspendLayout is paired with the ResumeLayout after the try/catch, so layout resumes
            // even when generation throws.
            balanceSheetGrid.SuspendLayout();
            // Old rows are cleared before anything is computed, so a failed run leaves the grid
            // empty or partly filled rather than showing the previous report.
            balanceSheetGrid.Rows.Clear();

            // Any exception inside, such as a query error, a DBNull conversion or a month string
            // too short for Substring, is swallowed by the empty catch below. The rows added so
            // far stay and no message is shown.
            try
            {
                // A null month falls back to the current month in the same "yyyy-MM" shape that
                // the Substring calls below expect.
                if (month == null) month = DateTime.Now.ToString("yyyy-MM");
                // 取当月截止日
                string endDate = month + "-31";
                // For month "2024-05", endDate is "2024-05-31" and yearStart is "2024-01-01". Day
                // 31 is appended whatever the month's length.
                var year = month.Substring(0, 4);
                // yearStart is used as an exclusive bound, so the "Beg" sums cover everything
                // posted before January 1 of the selected year.
                string yearStart = year + "-01-01";

                // 计算每个会计科目的余额（年初数+期末数）
                var data = FinanceDatabaseService.Instance.QueryDataTable(@"SELECT a.Code, a.Name, a.Type, a.Direction,
                             SUM(CASE WHEN v.VoucherDate <= @end THEN d.Debit ELSE 0 END) as Debit,
                             SUM(CASE WHEN v.VoucherDate <= @end THEN d.Credit ELSE 0 END) as Credit,
                             SUM(CASE WHEN v.VoucherDate < @beg THEN d.Debit ELSE 0 END) as DebitBeg,
                             SUM(CASE WHEN v.VoucherDate < @beg THEN d.Credit ELSE 0 END) as CreditBeg
                      FROM FS_Accounts a
                      LEFT JOIN FS_VoucherEntries d ON d.AccountId=a.Id
                      LEFT JOIN FS_Vouchers v ON v.Id=d.VoucherId AND v.Status=3
                      WHERE a.IsLeaf=1
                      GROUP BY a.Id, a.Code, a.Name, a.Type, a.Direction", new { end = endDate, beg = yearStart });

                // 构建科目余额映射
                var balances = new Dictionary<string, decimal>();   // 期末余额
                var begBalances = new Dictionary<string, decimal>();       // 年初余额
                // The query returns one row per leaf account. An entry whose voucher lacks Status
                // 3 fails the voucher join, so its VoucherDate is null and each CASE yields 0.
                // Accounts with no counted entries therefore get zero sums rather than nulls.
                // Debit and Credit run up to endDate inclusive, and DebitBeg and CreditBeg run
                // strictly before yearStart.
                foreach (DataRow r in data.Rows)
                {
                    string code = r["Code"]?.ToString() ?? "";
                    // A null Direction makes Convert.ToInt32 throw, which aborts the whole sheet
                    // through the catch.
                    int dir = Convert.ToInt32(r["Direction"]);
                    decimal totalD = Convert.ToDecimal(r["Debit"]);
                    decimal totalC = Convert.ToDecimal(r["Credit"]);
                    decimal begD = Convert.ToDecimal(r["DebitBeg"]);
                    decimal begC = Convert.ToDecimal(r["CreditBeg"]);

                    // With Direction 1, debit 800 and credit 300 give 500. Any other Direction
                    // reverses the subtraction, so the same totals give -500.
                    decimal endBal = dir == 1 ? totalD - totalC : totalC - totalD;
                    // The opening balance uses the same sign rule, applied only to entries dated
                    // before the year start.
                    decimal begBal = dir == 1 ? begD - begC : begC - begD;
                    // Indexer assignment means a second row with the same code overwrites the
                    // first instead of throwing.
                    balances[code] = endBal;
                    begBalances[code] = begBal;
                }

                // ====== 按资产负债表格式排列 ======
                // 行: [资产项目] [期末] [年初] [负债及权益项目] [期末] [年初]

                var rows = new string[50, 6];
                // rows stages the sheet as text with six columns: asset label, period-end amount
                // and year-start amount, then the same three for liabilities and equity. The
                // layout below fills indexes 0 through 28, well inside the 50 allocated rows.
                int ri = 0;

                // ---- 资产 ----
                // 流动资产
                rows[ri, 0] = "流动资产："; rows[ri, 1] = ""; rows[ri, 2] = ""; rows[ri, 3] = "流动负债："; rows[ri, 4] = ""; rows[ri, 5] = "";
                ri++;

                // 货币资金: 1001+1002+1012
                decimal m货币资金 = Bal("1001", false) + Bal("1002", false) + Bal("1012", false);
                // Each line is computed twice. Bal with false feeds the period-end column and Bal
                // with true feeds the year-start column. 货币资金 is the sum of accounts 1001, 1002
                // and 1012.
                decimal b货币资金 = Bal("1001", true) + Bal("1002", true) + Bal("1012", true);
                rows[ri, 0] = "  货币资金"; rows[ri, 1] = FmtBS(m货币资金); rows[ri, 2] = FmtBS(b货币资金);
                // Liability lines negate Bal. If Bal("2001", false) returns -1000, the cell shows
                // FmtBS(1000).
                rows[ri, 3] = "  短期借款"; rows[ri, 4] = FmtBS(-Bal("2001", false)); rows[ri, 5] = FmtBS(-Bal("2001", true));
                ri++;

                rows[ri, 0] = "  交易性金融资产"; rows[ri, 1] = FmtBS(Bal("1101", false)); rows[ri, 2] = FmtBS(Bal("1101", true));
                // 交易性金融负债 is a fixed "-" in both columns and does no account lookup.
                rows[ri, 3] = "  交易性金融负债"; rows[ri, 4] = "-"; rows[ri, 5] = "-";
                ri++;

                rows[ri, 0] = "  应收票据"; rows[ri, 1] = FmtBS(Bal("1121", false)); rows[ri, 2] = FmtBS(Bal("1121", true));
                rows[ri, 3] = "  应付票据"; rows[ri, 4] = FmtBS(-Bal("2201", false)); rows[ri, 5] = FmtBS(-Bal("2201", true));
                ri++;

                rows[ri, 0] = "  应收账款"; rows[ri, 1] = FmtBS(Bal("1122", false)); rows[ri, 2] = FmtBS(Bal("1122", true));
                rows[ri, 3] = "  应付账款"; rows[ri, 4] = FmtBS(-Bal("2202", false)); rows[ri, 5] = FmtBS(-Bal("2202", true));
                ri++;

                rows[ri, 0] = "  预付账款"; rows[ri, 1] = FmtBS(Bal("1123", false)); rows[ri, 2] = FmtBS(Bal("1123", true));
                rows[ri, 3] = "  预收账款"; rows[ri, 4] = FmtBS(-Bal("2203", false)); rows[ri, 5] = FmtBS(-Bal("2203", true));
                ri++;

                rows[ri, 0] = "  其他应收款"; rows[ri, 1] = FmtBS(Bal("1221", false)); rows[ri, 2] = FmtBS(Bal("1221", true));
                rows[ri, 3] = "  应付职工薪酬"; rows[ri, 4] = FmtBS(-Bal("2211", false)); rows[ri, 5] = FmtBS(-Bal("2211", true));
                ri++;

                // 存货 = 1401+1402+1403+1404+1405+1406
                decimal m存货 = BalSum(new[] { "1401", "1402", "1403", "1404", "1405", "1406" }, false);
                // BalSum receives the six inventory codes 1401 to 1406 with the same column flag
                // as the other lookups.
                decimal b存货 = BalSum(new[] { "1401", "1402", "1403", "1404", "1405", "1406" }, true);
                rows[ri, 0] = "  存货"; rows[ri, 1] = FmtBS(m存货); rows[ri, 2] = FmtBS(b存货);
                rows[ri, 3] = "  应交税费"; rows[ri, 4] = FmtBS(-Bal("2221", false)); rows[ri, 5] = FmtBS(-Bal("2221", true));
                ri++;

                // This row has blank asset cells so that 其他应付款 still gets its own row on the
                // liability side.
                rows[ri, 0] = ""; rows[ri, 1] = ""; rows[ri, 2] = "";
                rows[ri, 3] = "  其他应付款"; rows[ri, 4] = FmtBS(-Bal("2241", false)); rows[ri, 5] = FmtBS(-Bal("2241", true));
                ri++;

                // The current-asset subtotal repeats the same Bal calls as the individual rows
                // instead of reading them back. A new asset row needs its term added here too, or
                // the subtotal will not match the lines above it.
                decimal mCurSum = m货币资金 + Bal("1101", false) + Bal("1121", false) + Bal("1122", false) + Bal("1123", false) + Bal("1221", false) + m存货;
                decimal bCurSum = b货币资金 + Bal("1101", true) + Bal("1121", true) + Bal("1122", true) + Bal("1123", true) + Bal("1221", true) + b存货;
                // Current liabilities are the negated balances of the seven codes shown on the
                // right side above. Example: Bal values of -300 and -200 with the rest 0 give 500.
                decimal mCurLiab = -Bal("2001", false) - Bal("2201", false) - Bal("2202", false) - Bal("2203", false) - Bal("2211", false) - Bal("2221", false) - Bal("2241", false);
                decimal bCurLiab = -Bal("2001", true) - Bal("2201", true) - Bal("2202", true) - Bal("2203", true) - Bal("2211", true) - Bal("2221", true) - Bal("2241", true);

                rows[ri, 0] = "流动资产合计"; rows[ri, 1] = FmtBS(mCurSum); rows[ri, 2] = FmtBS(bCurSum);
                rows[ri, 3] = "流动负债合计"; rows[ri, 4] = FmtBS(mCurLiab); rows[ri, 5] = FmtBS(bCurLiab);
                // The index of each subtotal row is recorded so the styling loop can find it
                // without depending on hard-coded positions.
                int iCurTotalRow = ri;
                ri++;

                // 非流动资产
                rows[ri, 0] = "非流动资产："; rows[ri, 1] = ""; rows[ri, 2] = ""; rows[ri, 3] = "非流动负债："; rows[ri, 4] = ""; rows[ri, 5] = "";
                // The non-current header index is kept for title styling, along with row 0.
                int iNonHdr = ri;
                ri++;

                rows[ri, 0] = "  长期股权投资"; rows[ri, 1] = FmtBS(Bal("1511", false)); rows[ri, 2] = FmtBS(Bal("1511", true));
                rows[ri, 3] = "  长期借款"; rows[ri, 4] = FmtBS(-Bal("2501", false)); rows[ri, 5] = FmtBS(-Bal("2501", true));
                ri++;

                rows[ri, 0] = "  长期应收款"; rows[ri, 1] = FmtBS(Bal("1521", false)); rows[ri, 2] = FmtBS(Bal("1521", true));
                rows[ri, 3] = "  长期应付款"; rows[ri, 4] = FmtBS(-Bal("2601", false)); rows[ri, 5] = FmtBS(-Bal("2601", true));
                ri++;

                // 固定资产 adds the balances of 1601 and 1602 as they are, with no negation.
                decimal m固定资产 = Bal("1601", false) + Bal("1602", false);
                decimal b固定资产 = Bal("1601", true) + Bal("1602", true);
                rows[ri, 0] = "  固定资产"; rows[ri, 1] = FmtBS(m固定资产); rows[ri, 2] = FmtBS(b固定资产);
                rows[ri, 3] = "  递延收益"; rows[ri, 4] = FmtBS(-Bal("2801", false)); rows[ri, 5] = FmtBS(-Bal("2801", true));
                ri++;

                rows[ri, 0] = "  在建工程"; rows[ri, 1] = FmtBS(Bal("1604", false)); rows[ri, 2] = FmtBS(Bal("1604", true));
                rows[ri, 3] = "  递延所得税负债"; rows[ri, 4] = FmtBS(-Bal("2901", false)); rows[ri, 5] = FmtBS(-Bal("2901", true));
                ri++;

                // 无形资产 likewise adds the balances of 1701 and 1702 as they are.
                decimal m无形资产 = Bal("1701", false) + Bal("1702", false);
                decimal b无形资产 = Bal("1701", true) + Bal("1702", true);
                rows[ri, 0] = "  无形资产"; rows[ri, 1] = FmtBS(m无形资产); rows[ri, 2] = FmtBS(b无形资产);
                // The liability columns are blank here because the non-current liability items end
                // at 递延所得税负债.
                rows[ri, 3] = ""; rows[ri, 4] = ""; rows[ri, 5] = "";
                ri++;

                rows[ri, 0] = "  长期待摊费用"; rows[ri, 1] = FmtBS(Bal("1801", false)); rows[ri, 2] = FmtBS(Bal("1801", true));
                rows[ri, 3] = ""; rows[ri, 4] = ""; rows[ri, 5] = "";
                ri++;

                rows[ri, 0] = "  递延所得税资产"; rows[ri, 1] = FmtBS(Bal("1811", false)); rows[ri, 2] = FmtBS(Bal("1811", true));
                rows[ri, 3] = ""; rows[ri, 4] = ""; rows[ri, 5] = "";
                ri++;
                // This sum must list the same codes as the non-current asset rows above it. Fixed
                // and intangible assets enter through their two-account totals.
                decimal mNonSum = Bal("1511", false) + Bal("1521", false) + m固定资产 + Bal("1604", false) + m无形资产 + Bal("1801", false) + Bal("1811", false);
                decimal bNonSum = Bal("1511", true) + Bal("1521", true) + b固定资产 + Bal("1604", true) + b无形资产 + Bal("1801", true) + Bal("1811", true);
                // Non-current liabilities negate four codes: 2501, 2601, 2801 and 2901.
                decimal mNonLiab = -Bal("2501", false) - Bal("2601", false) - Bal("2801", false) - Bal("2901", false);
                decimal bNonLiab = -Bal("2501", true) - Bal("2601", true) - Bal("2801", true) - Bal("2901", true);

                rows[ri, 0] = "非流动资产合计"; rows[ri, 1] = FmtBS(mNonSum); rows[ri, 2] = FmtBS(bNonSum);
                rows[ri, 3] = "非流动负债合计"; rows[ri, 4] = FmtBS(mNonLiab); rows[ri, 5] = FmtBS(bNonLiab);
                int iNonTotalRow = ri;
                ri++;

                // Total liabilities are current plus non-current. Example: 500 plus 200 gives 700
                // in the 负债合计 row.
                decimal mLiabTotal = mCurLiab + mNonLiab;
                decimal bLiabTotal = bCurLiab + bNonLiab;

                // This row carries only the liability total, so its asset-side cells are blank.
                rows[ri, 0] = ""; rows[ri, 1] = ""; rows[ri, 2] = "";
                rows[ri, 3] = "负债合计"; rows[ri, 4] = FmtBS(mLiabTotal); rows[ri, 5] = FmtBS(bLiabTotal);
                int iLiabTotalRow = ri;
                ri++;

                // 所有者权益
                rows[ri, 0] = ""; rows[ri, 1] = ""; rows[ri, 2] = ""; rows[ri, 3] = "所有者权益："; rows[ri, 4] = ""; rows[ri, 5] = "";
                ri++;

                // Equity lines follow the liability convention and show the negated Bal value for
                // each equity code.
                rows[ri, 0] = ""; rows[ri, 1] = ""; rows[ri, 2] = ""; rows[ri, 3] = "  实收资本"; rows[ri, 4] = FmtBS(-Bal("3001", false)); rows[ri, 5] = FmtBS(-Bal("3001", true));
                ri++;

                rows[ri, 0] = ""; rows[ri, 1] = ""; rows[ri, 2] = ""; rows[ri, 3] = "  资本公积"; rows[ri, 4] = FmtBS(-Bal("3002", false)); rows[ri, 5] = FmtBS(-Bal("3002", true));
                ri++;

                rows[ri, 0] = ""; rows[ri, 1] = ""; rows[ri, 2] = ""; rows[ri, 3] = "  其他综合收益"; rows[ri, 4] = FmtBS(-Bal("3104", false)); rows[ri, 5] = FmtBS(-Bal("3104", true));
                ri++;

                rows[ri, 0] = ""; rows[ri, 1] = ""; rows[ri, 2] = ""; rows[ri, 3] = "  盈余公积"; rows[ri, 4] = FmtBS(-Bal("3101", false)); rows[ri, 5] = FmtBS(-Bal("3101", true));
                ri++;

                rows[ri, 0] = ""; rows[ri, 1] = ""; rows[ri, 2] = ""; rows[ri, 3] = "  未分配利润"; rows[ri, 4] = FmtBS(-Bal("3103", false)); rows[ri, 5] = FmtBS(-Bal("3103", true));
                ri++;

                // The 本年净利润 row shows CalculateNetProfit(month) in the period-end column and a
                // formatted 0 in the year-start column.
                decimal retainedYR = CalculateNetProfit(month);
                decimal retainedBeg = 0;

                rows[ri, 0] = ""; rows[ri, 1] = ""; rows[ri, 2] = ""; rows[ri, 3] = "  本年净利润"; rows[ri, 4] = FmtBS(retainedYR); rows[ri, 5] = FmtBS(retainedBeg);
                ri++;

                // Period-end equity adds the net profit figure to the negated equity balances,
                // while the year-start total on the next line leaves it out. Example: Bal("3001",
                // false) = -5000, the other codes 0 and retainedYR 800 give 5800.
                decimal mEqTotal = -Bal("3001", false) - Bal("3002", false) - Bal("3104", false) - Bal("3101", false) - Bal("3103", false) + retainedYR;
                decimal bEqTotal = -Bal("3001", true) - Bal("3002", true) - Bal("3104", true) - Bal("3101", true) - Bal("3103", true);

                rows[ri, 0] = ""; rows[ri, 1] = ""; rows[ri, 2] = ""; rows[ri, 3] = "所有者权益合计"; rows[ri, 4] = FmtBS(mEqTotal); rows[ri, 5] = FmtBS(bEqTotal);
                int iEqTotalRow = ri;
                ri++;

                // Total assets and total liabilities plus equity are computed independently and
                // shown side by side on the last row. Nothing here compares them.
                decimal mAssetTotal = mCurSum + mNonSum;
                decimal bAssetTotal = bCurSum + bNonSum;
                decimal mLiabEq = mLiabTotal + mEqTotal;
                decimal bLiabEq = bLiabTotal + bEqTotal;

                rows[ri, 0] = "资产总计"; rows[ri, 1] = FmtBS(mAssetTotal); rows[ri, 2] = FmtBS(bAssetTotal);
                rows[ri, 3] = "负债和所有者权益总计"; rows[ri, 4] = FmtBS(mLiabEq); rows[ri, 5] = FmtBS(bLiabEq);
                // ri is not incremented after the grand total row, so it holds the last filled
                // index. That is why the fill loop below runs to i <= ri.
                int iGrandTotalRow = ri;

                // 填充所有行
                for (int i = 0; i <= ri; i++)
                    balanceSheetGrid.Rows.Add(rows[i, 0], rows[i, 1], rows[i, 2], rows[i, 3], rows[i, 4], rows[i, 5]);

                // 样式
                int[] titleRows = { 0, iNonHdr };
                // With the current layout these arrays resolve to titles at rows 0 and 10,
                // subtotals at rows 9 and 18, and totals at rows 19 and 27. The grand total row is
                // 28.
                int[] curHeaderRows = { iCurTotalRow, iNonTotalRow };
                int[] grandHeaderRows = { iLiabTotalRow, iEqTotalRow };
                // The else-if chain gives each row at most one style. Rows not listed keep the
                // grid's default cell style.
                for (int r = 0; r < balanceSheetGrid.Rows.Count; r++)
                {
                    var row = balanceSheetGrid.Rows[r];
                    if (titleRows.Contains(r))
                    {
                        // Each styled row gets its own new Font instance.
                        row.DefaultCellStyle.Font = new System.Drawing.Font("微软雅黑", 9f, FontStyle.Bold);
                        row.DefaultCellStyle.BackColor = Color.FromArgb(230, 240, 250);
                    }
                    else if (curHeaderRows.Contains(r))
                    {
                        row.DefaultCellStyle.Font = new System.Drawing.Font("微软雅黑", 9f, FontStyle.Bold);
                        row.DefaultCellStyle.BackColor = Color.FromArgb(180, 210, 240);
                    }
                    else if (grandHeaderRows.Contains(r))
                    {
                        row.DefaultCellStyle.Font = new System.Drawing.Font("微软雅黑", 10f, FontStyle.Bold);
                        // The total rows use a dark fill with white text. The grand total row uses
                        // a darker fill and a larger font.
                        row.DefaultCellStyle.BackColor = Color.FromArgb(36, 80, 132);
                        row.DefaultCellStyle.ForeColor = Color.White;
                    }
                    else if (r == iGrandTotalRow)
                    {
                        row.DefaultCellStyle.Font = new System.Drawing.Font("微软雅黑", 11f, FontStyle.Bold);
                        row.DefaultCellStyle.BackColor = Color.FromArgb(16, 40, 72);
                        row.DefaultCellStyle.ForeColor = Color.White;
                    }
                }
            }
            catch { }

            // This runs after the catch, so the SuspendLayout at the start is always balanced.
            balanceSheetGrid.ResumeLayout();
        }

        // ==================== 利润及利润分配表生成引擎 ====================

        private Panel BuildProfitSheetPanel()
        {
            // The page panel fills its host. The grid, the toolbar and the title label are docked
            // inside it.
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = JXCSystem.ERPSystem.Utils.ThemeColors.BgMain,
                Padding = new Padding(20)
            };

            // WrapContents false keeps the pickers and buttons on a single line inside the
            // fixed-height toolbar.
            var toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 55,
                BackColor = Color.White,
                WrapContents = false,
                Padding = new Padding(15, 10, 15, 10)
            };

            var lblYear = new Label { Text = "年份:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) };
            // The year list holds strings, so the current year is selected with its string form,
            // not an int.
            var cboYear = new ComboBox { Width = 80, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 2, 10, 0) };
            int currentYear = DateTime.Now.Year;
            for (int y = 2021; y <= 9999; y++) cboYear.Items.Add(y.ToString());
            cboYear.SelectedItem = currentYear.ToString();

            var lblMonth = new Label { Text = "月份:", AutoSize = true, Margin = new Padding(0, 5, 5, 0) };
            var cboMonth = new ComboBox { Width = 60, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0, 2, 10, 0) };
            for (int m = 1; m <= 12; m++) cboMonth.Items.Add(m.ToString());
            // Month items are 1 to 12, so SelectedIndex is the month number minus one. January
            // maps to index 0.
            cboMonth.SelectedIndex = DateTime.Now.Month - 1;

            var generateButton = new ModernButton { Text = "生成报表", Style = ModernButton.ButtonStyle.Primary, Size = new Size(90, 30), Margin = new Padding(0, 0, 10, 0) };
            generateButton.Click += (s, e) => {
                // The report key is built as year plus a zero-padded month. Year "2024" with index
                // 4 gives "2024-05". If no year is selected, the key is "-05", which fails the
                // Substring in GenerateProfitSheet inside its try.
                string selected = cboYear.SelectedItem?.ToString() + "-" + (cboMonth.SelectedIndex + 1).ToString("D2");
                GenerateProfitSheet(selected);
            };

            var exportButton = new ModernButton { Text = "导出Excel", Style = ModernButton.ButtonStyle.Outline, Size = new Size(90, 30) };
            // Export takes whatever profitGrid currently shows, with the statement name as its
            // title.
            exportButton.Click += (s, e) => ExportToExcel(profitGrid, "利润及利润分配表");

            toolbar.Controls.AddRange(new Control[] { lblYear, cboYear, lblMonth, cboMonth, generateButton, exportButton });

            // This assignment is what lets GenerateProfitSheet get past its null check.
            // AutoGenerateColumns false keeps the grid to the five columns defined below.
            profitGrid = new ModernDataGridView
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 10, 0, 0),
                AutoGenerateColumns = false
            };
            // The FillWeight values add up to 100 (38 + 8 + 18 × 3), so in fill mode they act as
            // width percentages.
            var colItem = new DataGridViewTextBoxColumn { Name = "Item", HeaderText = "项目", FillWeight = 38 };
            var colRow = new DataGridViewTextBoxColumn { Name = "RowNum", HeaderText = "行次", FillWeight = 8 };
            var colMonth = new DataGridViewTextBoxColumn { Name = "Month", HeaderText = "本月数", FillWeight = 18 };
            var colYTD = new DataGridViewTextBoxColumn { Name = "YTD", HeaderText = "本年累计数", FillWeight = 18 };
            var colLYTD = new DataGridViewTextBoxColumn { Name = "LYTD", HeaderText = "上年同期累计数", FillWeight = 18 };

            profitGrid.Columns.AddRange(new DataGridViewColumn[] { colItem, colRow, colMonth, colYTD, colLYTD });
            profitGrid.AllowUserToAddRows = false;
            profitGrid.AllowUserToDeleteRows = false;
            profitGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            profitGrid.ReadOnly = true;

            // Every column starts centered with a dark bold header. The item column is then
            // switched to left alignment after the loop.
            foreach (DataGridViewColumn col in profitGrid.Columns)
            {
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                col.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                col.HeaderCell.Style.BackColor = Color.FromArgb(24, 56, 96);
                col.HeaderCell.Style.ForeColor = Color.White;
                col.HeaderCell.Style.Font = new System.Drawing.Font("微软雅黑", 9f, FontStyle.Bold);
                col.DefaultCellStyle.Font = new System.Drawing.Font("微软雅黑", 9f);
            }
            profitGrid.Columns["Item"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;

            // WinForms docks controls in reverse order of addition. The title added last takes the
            // top edge, the toolbar sits below it, and the grid, added first, fills the rest.
            panel.Controls.Add(profitGrid);
            panel.Controls.Add(toolbar);

            var lblTitle = new Label
            {
                Text = "利润及利润分配表",
                Font = new System.Drawing.Font("微软雅黑", 16f, FontStyle.Bold),
                ForeColor = JXCSystem.ERPSystem.Utils.ThemeColors.TextPrimary,
                AutoSize = true,
                Dock = DockStyle.Top,
                Height = 45,
                Padding = new Padding(0, 10, 0, 0)
            };
            // After the controls exist and profitGrid is set, the panel generates a report for the
            // preselected year and month before it is returned.
            panel.Controls.Add(lblTitle);

            // 默认生成
            GenerateProfitSheet(cboYear.SelectedItem?.ToString() + "-" + (cboMonth.SelectedIndex + 1).ToString("D2"));

            return panel;
        }

        /// <summary>
        /// A zero amount shows as "-" and any other amount as N2 under the current culture, for
        /// example 1234.5 as "1,234.50".
        /// </summary>
        private string FmtP(decimal val) => val == 0 ? "-" : val.ToString("N2");

        private void GenerateProfitSheet(string month)
        {
            // As with the balance sheet, nothing happens until the grid has been built.
            if (profitGrid == null) return;
            // SuspendLayout is matched by ResumeLayout after the catch at the end of the method.
            profitGrid.SuspendLayout();
            profitGrid.Rows.Clear();

            // Errors from bad month strings, int.Parse or the query end up in the empty catch,
            // leaving the grid cleared or partly filled.
            try
            {
                // A null month falls back to the current "yyyy-MM".
                if (month == null) month = DateTime.Now.ToString("yyyy-MM");
                string begDate = month + "-01";
                // For "2024-05" the month window is "2024-05-01" to "2024-05-31".
                string endDate = month + "-31";
                var year = month.Substring(0, 4);
                // The month number comes from characters 5 and 6. "2024-05" yields 5, and a
                // non-numeric value throws into the catch.
                int mo = int.Parse(month.Substring(5, 2));
                // The prior-year window starts on January 1 of the previous year. For "2024-05" it
                // begins at "2023-01-01".
                string lastYearBeg = (int.Parse(year) - 1) + "-01-01";
                // The window ends in the same month a year earlier, "2023-05-31" in that example.
                // The query that follows reads only leaf accounts with Type 5, and only entries on
                // vouchers with Status 3 add to its sums.
                string lastYearEnd = (int.Parse(year) - 1) + "-" + mo.ToString("D2") + "-31";

                // 一次性查询利润类科目数据
                var dt = FinanceDatabaseService.Instance.QueryDataTable(@"SELECT a.Code, a.Name, a.Type,
                             SUM(CASE WHEN v.VoucherDate >= @start AND v.VoucherDate <= @end THEN d.Debit ELSE 0 END) as Debit,
                             SUM(CASE WHEN v.VoucherDate >= @start AND v.VoucherDate <= @end THEN d.Credit ELSE 0 END) as Credit,
                             SUM(CASE WHEN v.VoucherDate <= @end THEN d.Debit ELSE 0 END) as DebitYTD,
                             SUM(CASE WHEN v.VoucherDate <= @end THEN d.Credit ELSE 0 END) as CreditYTD,
                             SUM(CASE WHEN v.VoucherDate >= @lyear AND v.VoucherDate <= @lend THEN d.Debit ELSE 0 END) as DebitLY,
                             SUM(CASE WHEN v.VoucherDate >= @lyear AND v.VoucherDate <= @lend THEN d.Credit ELSE 0 END) as CreditLY
                      FROM FS_Accounts a
                      LEFT JOIN FS_VoucherEntries d ON d.AccountId=a.Id
                      LEFT JOIN FS_Vouchers v ON v.Id=d.VoucherId AND v.Status=3
                      WHERE a.IsLeaf=1 AND a.Type=5
                      GROUP BY a.Id, a.Code, a.Name, a.Type", new { start = begDate, end = endDate, lyear = lastYearBeg, lend = lastYearEnd });

                // 本月数
                decimal 营收本 = GetPL("5001", false);
                // Each line item is fetched by account code. GetPL(code, false) feeds the month
                // column, GetPL(code, true) the year-to-date column, and GetPL(code, false, true)
                // the prior-year column.
                decimal 营成本 = GetPL("5401", false);
                decimal 税本 = GetPL("5403", false);
                decimal 销费本 = GetPL("5601", false);
                decimal 管费本 = GetPL("5602", false);
                decimal 研费本 = GetPL("5603", false);
                decimal 财费本 = GetPL("5604", false);
                decimal 营外收本 = GetPL("5301", false);
                decimal 营外支本 = GetPL("5801", false);
                decimal 投资本 = GetPL("5111", false);
                decimal 公变本 = GetPL("5201", false);
                decimal 资损本 = GetPL("5701", false);
                decimal 信损本 = GetPL("5702", false);
                decimal 处置本 = GetPL("5703", false);
                decimal 其他本 = GetPL("5902", false);
                decimal 所税本 = GetPL("5901", false);

                // 本年累计
                decimal 营收年 = GetPL("5001", true);
                decimal 营成本年 = GetPL("5401", true);
                decimal 税年 = GetPL("5403", true);
                decimal 销费年 = GetPL("5601", true);
                decimal 管费年 = GetPL("5602", true);
                decimal 研费年 = GetPL("5603", true);
                decimal 财费年 = GetPL("5604", true);
                decimal 营外收年 = GetPL("5301", true);
                decimal 营外支年 = GetPL("5801", true);
                decimal 投资年 = GetPL("5111", true);
                decimal 公变年 = GetPL("5201", true);
                decimal 所税年 = GetPL("5901", true);

                // 上年同期累计
                decimal 营收上年 = GetPL("5001", false, true);
                decimal 营成本上年 = GetPL("5401", false, true);
                decimal 销费上年 = GetPL("5601", false, true);
                decimal 管费上年 = GetPL("5602", false, true);
                decimal 财费上年 = GetPL("5604", false, true);
                decimal 营外收上年 = GetPL("5301", false, true);
                decimal 营外支上年 = GetPL("5801", false, true);
                decimal 所税上年 = GetPL("5901", false, true);

                // === 计算各行 ===
                decimal 营利本 = 营收本 - 营成本 - 税本 - 销费本 - 管费本 - 研费本 - 财费本;
                // The month's total profit adds investment, fair-value change, non-operating
                // income, disposal and other income to operating profit. It subtracts
                // non-operating expense and both impairment losses. Example: revenue 1000, cost
                // 600 and other items 0 give operating profit 400, and non-operating income of 50
                // lifts the total to 450.
                decimal 总利本 = 营利本 + 投资本 + 公变本 + 营外收本 - 营外支本
                    - 资损本 - 信损本 + 处置本 + 其他本;
                // Net profit subtracts income tax from total profit. Continuing the example, tax
                // of 100 leaves 350.
                decimal 净利本 = 总利本 - 所税本;

                // Year-to-date operating profit uses the same seven terms as the month.
                decimal 营利年 = 营收年 - 营成本年 - 税年 - 销费年 - 管费年 - 研费年 - 财费年;
                // The year-to-date total adds only investment, fair-value change and non-operating
                // income, and subtracts non-operating expense.
                decimal 总利年 = 营利年 + 投资年 + 公变年 + 营外收年 - 营外支年;
                decimal 净利年 = 总利年 - 所税年;

                // The prior-year operating profit subtracts cost, selling, administrative and
                // finance expenses from revenue.
                decimal 营利上年 = 营收上年 - 营成本上年 - 销费上年 - 管费上年 - 财费上年;
                decimal 总利上年 = 营利上年 + 营外收上年 - 营外支上年;
                decimal 净利上年 = 总利上年 - 所税上年;

                int rowNum = 0;
                // 一、营业收入
                int r营业收入 = rowNum;
                // Each call passes a label and three amounts, in the month, year-to-date and
                // prior-year column order.
                AddProfitRow("一、营业收入", 营收本, 营收年, 营收上年);

                int 营业成本行 = rowNum;
                AddProfitRow("  减：营业成本", 营成本, 营成本年, 营成本上年);
                // A literal 0 fills the prior-year column where no prior-year figure is fetched
                // for the item.
                AddProfitRow("      税金及附加", 税本, 税年, 0);
                AddProfitRow("      销售费用", 销费本, 销费年, 销费上年);
                AddProfitRow("      管理费用", 管费本, 管费年, 管费上年);
                AddProfitRow("      研发费用", 研费本, 研费年, 0);
                AddProfitRow("      财务费用", 财费本, 财费年, 财费上年);
                // The interest expense row repeats the finance expense figures for the month and
                // the year.
                AddProfitRow("        其中：利息费用", 财费本, 财费年, 0);
                // Interest income has no account lookup, so all three of its amounts are 0.
                AddProfitRow("        利息收入", 0, 0, 0);
                AddProfitRow("      其他收益", 其他本, 0, 0);
                AddProfitRow("      投资收益", 投资本, 投资年, 0);
                AddProfitRow("      公允价值变动收益", 公变本, 公变年, 0);
                AddProfitRow("      信用减值损失", 信损本, 信损本, 0);
                AddProfitRow("      资产减值损失", 资损本, 资损本, 0);
                AddProfitRow("      资产处置收益", 处置本, 处置本, 0);

                // 二、营业利润
                int r营业利润 = rowNum;
                // Operating profit is shown after the expense and income lines that feed it.
                AddProfitRow("二、营业利润", 营利本, 营利年, 营利上年);

                // 三、利润总额
                AddProfitRow("  加：营业外收入", 营外收本, 营外收年, 营外收上年);
                AddProfitRow("  减：营业外支出", 营外支本, 营外支年, 营外支上年);

                int r利润总额 = rowNum;
                AddProfitRow("三、利润总额", 总利本, 总利年, 总利上年);
                // Income tax is listed under total profit and subtracted from it to reach the net
                // profit row that follows.
                AddProfitRow("  减：所得税费用", 所税本, 所税年, 所税上年);

                // 四、净利润
                int r净利润 = rowNum;
                AddProfitRow("四、净利润", 净利本, 净利年, 净利上年);

                // 格式化
                for (int r = 0; r < profitGrid.Rows.Count; r++)
                {
                    // Only the first two checks form an else-if chain. The three ifs after it are
                    // independent, so when a row index matches several markers, the last matching
                    // block decides its font and colors.
                    var row = profitGrid.Rows[r];
                    if (r == r营业收入)
                    {
                        row.DefaultCellStyle.Font = new System.Drawing.Font("微软雅黑", 10f, FontStyle.Bold);
                        row.DefaultCellStyle.BackColor = Color.FromArgb(180, 210, 240);
                    }
                    else if (r == 营业成本行)
                    {
                        row.DefaultCellStyle.Font = new System.Drawing.Font("微软雅黑", 9f, FontStyle.Bold);
                        row.DefaultCellStyle.BackColor = Color.FromArgb(240, 248, 255);
                    }
                    if (r == r营业利润)
                    {
                        row.DefaultCellStyle.Font = new System.Drawing.Font("微软雅黑", 10f, FontStyle.Bold);
                        row.DefaultCellStyle.BackColor = Color.FromArgb(180, 210, 240);
                    }
                    if (r == r利润总额)
                    {
                        row.DefaultCellStyle.Font = new System.Drawing.Font("微软雅黑", 10f, FontStyle.Bold);
                        row.DefaultCellStyle.BackColor = Color.FromArgb(180, 210, 240);
                    }
                    if (r == r净利润)
                    {
                        // The net profit row gets the largest font and the darkest fill, with
                        // white text.
                        row.DefaultCellStyle.Font = new System.Drawing.Font("微软雅黑", 11f, FontStyle.Bold);
                        row.DefaultCellStyle.BackColor = Color.FromArgb(16, 40, 72);
                        row.DefaultCellStyle.ForeColor = Color.White;
                    }
                }
            }
            catch { }

            // Runs after the catch, so layout always resumes.
            profitGrid.ResumeLayout();
        }
    }
}
