/*
 * Helper members of the finance form. WriteGridToExcelFile drives Excel through late-bound COM to
 * copy a grid's visible columns into a new workbook, and ExportToExcel chooses between it and a
 * shared export helper. LoadExportVouchers fills a grid with vouchers in a date range, and
 * GenerateVoucherNo builds the next number for today from the highest stored one. The static
 * helpers add up balance-sheet and income-statement amounts by account-code prefix, and
 * AddProfitRow writes one numbered income-statement row into profitGrid.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.财务软件系统.Services;

namespace JXCSystem.ERPSystem.财务软件系统.Forms
{
    public partial class FASystemForm : Form
    {
        private ModernDataGridView profitGrid;
        private string _currentPageTag;
        /// <summary>
        /// Panels are cached by page tag; RefreshCurrentPage drops the current tag's entry before
        /// showing that page again.
        /// </summary>
        private readonly Dictionary<string, Panel> _panelCache;

        private static readonly Color FinancePrimary = Color.FromArgb(24, 56, 96);
        private static readonly Color FinancePrimaryDark = Color.FromArgb(16, 40, 72);
        private static readonly Color FinancePrimaryLight = Color.FromArgb(245, 247, 250);
        private static readonly Color FinanceAccent = Color.FromArgb(0, 150, 210);
        private static readonly Color FinanceBgSidebar = Color.FromArgb(20, 30, 48);
        private static readonly Color FinanceBgHeader = Color.FromArgb(255, 255, 255);
        private static readonly Color FinanceTextLight = Color.FromArgb(180, 190, 200);

        private void WriteGridToExcelFile(ModernDataGridView grid, string title, string filePath)
        {
            // Declared outside the try so the finally block can quit and release Excel even when a
            // later step throws.
            dynamic xlApp = null;
            try
            {
                var xlType = Type.GetTypeFromProgID("Excel.Application");
                xlApp = Activator.CreateInstance(xlType);
                xlApp.Visible = false;
                xlApp.DisplayAlerts = false;
                dynamic wb = xlApp.Workbooks.Add();
                dynamic ws = wb.Worksheets[1];
                // Excel sheet names may hold at most 31 characters, so a 40-character title keeps
                // only its first 31.
                ws.Name = title.Length > 31 ? title.Substring(0, 31) : title;

                int cols = grid.Columns.Count;
                int rows = grid.Rows.Count;

                // 表头
                for (int c = 0; c < cols; c++)
                {
                    // Hidden columns are skipped but keep their index, so each visible grid column
                    // c still lands in sheet column c+1 and hidden ones leave empty columns.
                    if (grid.Columns[c].Visible)
                        ws.Cells[1, c + 1] = grid.Columns[c].HeaderText;
                }
                // 数据
                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        if (grid.Columns[c].Visible)
                            ws.Cells[r + 2, c + 1] = grid.Rows[r].Cells[c].Value?.ToString() ?? "";
                    }
                }
                ws.Columns.AutoFit();
                wb.SaveAs(filePath, 51);
                wb.Close(true);
            }
            finally
            {
                if (xlApp != null)
                {
                    // Quit must run before the COM reference is released, or the Excel process can
                    // stay open.
                    xlApp.Quit();
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(xlApp);
                }
            }
        }

        // === 数据库操作辅助方法 ===
        
        private void LoadExportVouchers(ModernDataGridView grid, DateTime start, DateTime end)
        {
            try
            {
                // Both date bounds are inclusive, and the newest Id comes first.
                var dt = FinanceDatabaseService.Instance.QueryDataTable(
                    "SELECT * FROM FS_Vouchers WHERE VoucherDate >= @start AND VoucherDate <= @end ORDER BY Id DESC",
                    new { start = start.ToString("yyyy-MM-dd"), end = end.ToString("yyyy-MM-dd") });
                foreach (DataRow row in dt.Rows)
                {
                    string statusText = "";
                    // Only status codes 0 to 3 get a label; any other value leaves the status cell
                    // empty.
                    switch (Convert.ToInt32(row["Status"])) { case 0: statusText = "草稿"; break; case 1: statusText = "待审核"; break; case 2: statusText = "已驳回"; break; case 3: statusText = "已过账"; break; }
                    // A null TotalDebit or TotalCredit makes Convert.ToDecimal throw, and the
                    // empty catch then stops loading, keeping the rows already added.
                    grid.Rows.Add(new object[] { row["VoucherNo"]?.ToString() ?? "", row["VoucherDate"]?.ToString() ?? "", row["Summary"]?.ToString() ?? "",
                        Convert.ToDecimal(row["TotalDebit"]).ToString("N2"), Convert.ToDecimal(row["TotalCredit"]).ToString("N2"), statusText });
                }
            }
            catch { }
        }

        private string GenerateVoucherNo()
        {
            try
            {
                string today = DateTime.Today.ToString("yyyyMMdd");
                string prefix = $"记-{today}-";
                // MAX works on text, which matches numeric order while every sequence has the same
                // three-digit width.
                var dt = FinanceDatabaseService.Instance.QueryDataTable(
                    "SELECT MAX(VoucherNo) as MaxNo FROM FS_Vouchers WHERE VoucherNo LIKE @prefix",
                    new { prefix = prefix + "%" });
                int seq = 1;
                if (dt.Rows.Count > 0 && dt.Rows[0]["MaxNo"] != DBNull.Value)
                {
                    string maxNo = dt.Rows[0]["MaxNo"].ToString();
                    // If the highest number is the prefix followed by "007", the suffix parses to
                    // 7, seq becomes 8, and the result ends in "-008".
                    if (maxNo.Length > prefix.Length)
                    {
                        // A suffix that does not parse sets seq to 0, which the next line turns
                        // into 1.
                        int.TryParse(maxNo.Substring(prefix.Length), out seq);
                        seq++;
                    }
                }
                // D3 pads to three digits; from 1000 upward the number simply grows longer.
                return $"{prefix}{seq:D3}";
            }
            catch
            {
                // Any query failure falls back to sequence 001 for today.
                return $"记-{DateTime.Today:yyyyMMdd}-001";
            }
        }

        /// <summary>
        /// With opening 100, debit 30 and credit 10, direction 1 gives 120 and any other direction
        /// gives 80.
        /// </summary>
        private decimal CalculateBalance(decimal opening, decimal debit, decimal credit, int direction)
        {
            // direction: 1=debit, 0=credit
            return direction == 1 ? opening + debit - credit : opening + credit - debit;
        }

        private void ExportToExcel(ModernDataGridView grid, string title, string fileName = null)
        {
            if (grid == null || grid.Rows.Count == 0)
            { ShowToast("没有可导出的数据"); return; }
            // Without a file name, export is handed to the shared helper with an empty third
            // argument.
            if (string.IsNullOrEmpty(fileName))
            {
                JXCSystem.ERPSystem.Utils.ExcelExportHelper.ExportDataGridView(grid, title, "");
                return;
            }
            try
            {
                WriteGridToExcelFile(grid, title, fileName);
                ShowToast("导出成功：" + title);
            }
            catch (Exception ex)
            { MessageBox.Show("导出失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        private void RefreshCurrentPage()
        {
            // If no page has been shown yet, nothing is refreshed.
            if (string.IsNullOrEmpty(_currentPageTag))
                return;

            _panelCache.Remove(_currentPageTag);
            ShowPage(_currentPageTag);
        }

        /// <summary>
        /// An exact code match is used as it is; otherwise every entry whose code starts with the
        /// given code is summed. For example, if "1001" is absent but "100101" is 5 and "100102" is
        /// 7, the result is 12, and 0 if nothing matches.
        /// </summary>
        private static decimal GetBalByCode(string code, bool beg, ref BalanceSheetData data)
        {
            var map = beg ? data.begBalances : data.balances;
            if (map.ContainsKey(code)) return map[code];
            // 模糊匹配
            decimal sum = 0;
            foreach (var kv in map) if (kv.Key.StartsWith(code)) sum += kv.Value;
            return sum;
        }

        /// <summary>
        /// Each code is resolved on its own, so a code listed twice is counted twice.
        /// </summary>
        private static decimal SumByCodes(string[] codes, bool beg, ref BalanceSheetData data)
        {
            decimal sum = 0;
            foreach (var c in codes) sum += GetBalByCode(c, beg, ref data);
            return sum;
        }

        /// <summary>
        /// The amount is credit minus debit. lytd takes precedence over ytd, and with neither flag
        /// set the current-period columns are used.
        /// </summary>
        private static decimal GetProfitAmount(string code, bool ytd, bool lytd, ref IncomeStatementData data)
        {
            decimal sum = 0;
            foreach (DataRow r in data.dt.Rows)
            {
                string c = r["Code"]?.ToString() ?? "";
                if (c == code || c.StartsWith(code))
                {
                    if (lytd) sum += Convert.ToDecimal(r["CreditLY"]) - Convert.ToDecimal(r["DebitLY"]);
                    else if (ytd) sum += Convert.ToDecimal(r["CreditYTD"]) - Convert.ToDecimal(r["DebitYTD"]);
                    else sum += Convert.ToDecimal(r["Credit"]) - Convert.ToDecimal(r["Debit"]);
                }
            }
            return sum;
        }

        private void AddProfitRow(string item, decimal m, decimal y, decimal ly, ref IncomeStatementData data)
        {
            // The counter is incremented before it is used and written back through ref, so
            // consecutive rows get consecutive numbers.
            profitGrid.Rows.Add(new object[] { item, (++data.rowNum).ToString(), FmtP(m), FmtP(y), FmtP(ly) });
        }

        private partial class NavNode
        {
            public string Text { get; set; }
            public string Tag { get; set; }
        }
    }
}
