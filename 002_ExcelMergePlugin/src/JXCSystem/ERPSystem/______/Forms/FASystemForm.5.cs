/*
 * Saves accounting vouchers from an entry grid and runs a review panel where pending vouchers can
 * be approved, rejected, edited, deleted or viewed, one at a time or in batches. SaveVoucher reads
 * the grid rows, looks up each account code in FS_Accounts and checks that debits equal credits.
 * It then passes the entries to FinanceDatabaseService.CreateVoucher and resets the entry grid to
 * five blank rows. BuildVoucherReviewPanel creates the shared reviewGrid field, which
 * LoadReviewVouchers and the three batch methods then use; LoadReviewVouchers does nothing until
 * that panel exists. Every status change or delete reloads the grid from the database, so it only
 * lists vouchers whose status is 0 or 1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.财务软件系统.Services;
using JXCSystem.ERPSystem.Models;
using JXCSystem.ERPSystem.Utils;

namespace JXCSystem.ERPSystem.财务软件系统.Forms
{
    public partial class FASystemForm : Form
    {
        /// <summary>
        /// Used as the fallback preparer name when saving and as the reviewer name recorded on
        /// approval; every use accepts null and falls back to an empty string or null.
        /// </summary>
        private readonly User _currentUser;

        /// <summary>
        /// The status argument only matters when it is 3: the voucher is created and then
        /// immediately updated to status 3, while any other value just creates it. When the
        /// optional text boxes are null, the preparer falls back to the current username and
        /// reviewer and approver go through as null. Any exception shows a message and leaves the
        /// grid as it was.
        /// </summary>
        private void SaveVoucher(ModernDataGridView grid, TextBox txtNo, DateTimePicker dtp, ComboBox cboType, TextBox txtSum, int status, TextBox txtPreparer = null, TextBox txtReviewer = null, TextBox txtApprover = null)
        {
            try
            {
                // 验证分录
                var validEntries = new List<object>();
                // Rows with a blank account code, or with both amounts zero, are skipped without a
                // message. The first unknown code aborts the whole save before anything is
                // written, so a voucher is never created from only part of the grid.
                foreach (DataGridViewRow row in grid.Rows)
                {
                    var acctCode = row.Cells["AccountCode"].Value?.ToString() ?? "";
                    if (string.IsNullOrWhiteSpace(acctCode)) continue;
                    // 从组合格式 "1001 - 现金" 中提取编码
                    int dashIdx = acctCode.IndexOf(" - ");
                    // The check is greater than zero rather than not -1, so a value that starts
                    // with the separator is not cut down to an empty code. Codes without the
                    // separator pass through unchanged, and "1001 - 现金" becomes "1001".
                    if (dashIdx > 0) acctCode = acctCode.Substring(0, dashIdx);
                    
                    // An empty or unparseable cell leaves the amount at 0 through TryParse. A row
                    // with debit 100 and credit 0 is kept, while a row with both cells blank is
                    // dropped by the next check.
                    decimal.TryParse(row.Cells["Debit"].Value?.ToString(), out decimal debit);
                    decimal.TryParse(row.Cells["Credit"].Value?.ToString(), out decimal credit);
                    if (debit == 0 && credit == 0) continue;
                    
                    // 验证科目编码是否存在
                    var acctCheck = FinanceDatabaseService.Instance.QueryDataTable("SELECT Id FROM FS_Accounts WHERE Code=@c", new { c = acctCode });
                    if (acctCheck.Rows.Count == 0)
                    {
                        MessageBox.Show($"科目编码 {acctCode} 不存在", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    // If several accounts share the code, only the first returned Id is used.
                    int acctId = Convert.ToInt32(acctCheck.Rows[0]["Id"]);
                    
                    // The entries are anonymous objects, so the totals below read Debit and Credit
                    // back through reflection; these property names must stay in step with those
                    // lookups. The row summary falls back to the header summary only when the cell
                    // value is null, not when it is an empty string.
                    validEntries.Add(new { AccountId = acctId, SubjectName = "", DepartmentId = (int?)null, 
                        Summary = row.Cells["Summary"].Value?.ToString() ?? txtSum.Text, 
                        Debit = (decimal?)debit, Credit = (decimal?)credit });
                }
                
                if (validEntries.Count == 0) 
                { 
                    MessageBox.Show("请至少填写一条分录", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); 
                    return; 
                }
                
                // 验证借贷平衡
                decimal totalDebit = validEntries.Sum(e => (decimal?)e.GetType().GetProperty("Debit").GetValue(e)) ?? 0;
                decimal totalCredit = validEntries.Sum(e => (decimal?)e.GetType().GetProperty("Credit").GetValue(e)) ?? 0;
                
                if (totalDebit != totalCredit)
                {
                    MessageBox.Show($"借贷不平衡！借方 {totalDebit:N2}，贷方 {totalCredit:N2}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                
                // A blank number box takes the service's next voucher number; a typed number is
                // used exactly as entered.
                string voucherNo = string.IsNullOrWhiteSpace(txtNo.Text) ? FinanceDatabaseService.Instance.GetNextVoucherNo() : txtNo.Text;
                string voucherDate = dtp.Value.ToString("yyyy-MM-dd");
                // When no voucher type is selected, the type defaults to 记账.
                string voucherType = cboType.SelectedItem?.ToString() ?? "记账";
                string summary = txtSum.Text;
                
                int voucherId = FinanceDatabaseService.Instance.CreateVoucher(
                    voucherNo, voucherDate, voucherType, summary, validEntries,
                    txtPreparer?.Text ?? _currentUser?.Username ?? "",
                    txtReviewer?.Text?.Trim(),
                    txtApprover?.Text?.Trim());
                // Posting straight from entry passes null as the third argument, whereas approval
                // in the review grid passes the current username.
                if (status == 3) FinanceDatabaseService.Instance.UpdateVoucherStatus(voucherId, 3, null);
                
                ShowToast(status == 3 ? "凭证已过账" : "凭证保存成功");
                // The number box is refilled with the next voucher number so the following voucher
                // starts already numbered.
                txtNo.Text = FinanceDatabaseService.Instance.GetNextVoucherNo();
                txtSum.Clear();
                // The new-row placeholder cannot be removed with RemoveAt, so adding rows is
                // switched off first. The loop then removes every row, working backwards so the
                // remaining indexes stay valid, before five numbered rows with empty cells are
                // added.
                grid.AllowUserToAddRows = false;
                for (int i = grid.Rows.Count - 1; i >= 0; i--) grid.Rows.RemoveAt(i);
                for (int i = 1; i <= 5; i++)
                    grid.Rows.Add(i, "", "", "", "", "");
                grid.AllowUserToAddRows = true;
            }
            catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Stays null until BuildVoucherReviewPanel runs; each call to that method replaces it with
        /// a new grid.
        /// </summary>
        private ModernDataGridView reviewGrid;

        /// <summary>
        /// The column order here must match the positional values that LoadReviewVouchers passes to
        /// Rows.Add. The Action column is a dropdown that acts as soon as a value is picked.
        /// </summary>
        private Panel BuildVoucherReviewPanel()
        {
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain, Padding = new Padding(20) };
            reviewGrid = new ModernDataGridView { Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0), AutoGenerateColumns = false };
            var cols = reviewGrid.Columns;
            cols.Add(new DataGridViewCheckBoxColumn { Name = "Select", HeaderText = "选择", FillWeight = 5 });
            cols.Add(new DataGridViewTextBoxColumn { Name = "Id", HeaderText = "ID", FillWeight = 5 });
            cols.Add(new DataGridViewTextBoxColumn { Name = "VoucherNo", HeaderText = "凭证号", FillWeight = 12, ReadOnly = true });
            cols.Add(new DataGridViewTextBoxColumn { Name = "VoucherDate", HeaderText = "日期", FillWeight = 10, ReadOnly = true });
            cols.Add(new DataGridViewTextBoxColumn { Name = "Summary", HeaderText = "摘要", FillWeight = 20, ReadOnly = true });
            cols.Add(new DataGridViewTextBoxColumn { Name = "TotalDebit", HeaderText = "借方合计", FillWeight = 10, ReadOnly = true });
            cols.Add(new DataGridViewTextBoxColumn { Name = "TotalCredit", HeaderText = "贷方合计", FillWeight = 10, ReadOnly = true });
            cols.Add(new DataGridViewTextBoxColumn { Name = "CreatedBy", HeaderText = "制单人", FillWeight = 8, ReadOnly = true });
            var actionCol = new DataGridViewComboBoxColumn { Name = "Action", HeaderText = "操作", FillWeight = 15 };
            actionCol.Items.AddRange(new object[] { "审核通过", "驳回", "修改", "删除", "查看详情" });
            cols.Add(actionCol);
            // Id is hidden but still read by every row action and batch method to identify the
            // voucher.
            reviewGrid.Columns["Id"].Visible = false;
            reviewGrid.Columns["Action"].ReadOnly = false;
            panel.Controls.Add(reviewGrid);

            // 顶部操作栏
            var topPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 50, BackColor = Color.White, WrapContents = false, Padding = new Padding(15, 8, 15, 8) };
            
            var btnSelectAll = new ModernButton { Text = "全选", Style = ModernButton.ButtonStyle.Outline, Size = new Size(65, 30), Margin = new Padding(0, 0, 5, 0) };
            btnSelectAll.Click += (s, e) => { foreach (DataGridViewRow r in reviewGrid.Rows) r.Cells["Select"].Value = true; };
            topPanel.Controls.Add(btnSelectAll);
            
            var btnDeselectAll = new ModernButton { Text = "取消全选", Style = ModernButton.ButtonStyle.Outline, Size = new Size(80, 30), Margin = new Padding(0, 0, 5, 0) };
            btnDeselectAll.Click += (s, e) => { foreach (DataGridViewRow r in reviewGrid.Rows) r.Cells["Select"].Value = false; };
            topPanel.Controls.Add(btnDeselectAll);
            
            var btnBatchApprove = new ModernButton { Text = "批量审核通过", Style = ModernButton.ButtonStyle.Primary, Size = new Size(110, 30), Margin = new Padding(10, 0, 5, 0) };
            btnBatchApprove.Click += (s, e) => BatchApproveVouchers();
            topPanel.Controls.Add(btnBatchApprove);

            var btnBatchReject = new ModernButton { Text = "批量驳回", Style = ModernButton.ButtonStyle.Warning, Size = new Size(90, 30), Margin = new Padding(0, 0, 5, 0) };
            btnBatchReject.Click += (s, e) => BatchRejectVouchers();
            topPanel.Controls.Add(btnBatchReject);
            
            var btnBatchDelete = new ModernButton { Text = "批量删除", Style = ModernButton.ButtonStyle.Danger, Size = new Size(90, 30), Margin = new Padding(0, 0, 10, 0) };
            btnBatchDelete.Click += (s, e) => BatchDeleteVouchers();
            topPanel.Controls.Add(btnBatchDelete);
            
            var btnRefresh = new ModernButton { Text = "刷新", Style = ModernButton.ButtonStyle.Primary, Size = new Size(75, 30), Margin = new Padding(10, 0, 5, 0) };
            btnRefresh.Click += (s, e) => LoadReviewVouchers();
            topPanel.Controls.Add(btnRefresh);
            
            var btnExport = new ModernButton { Text = "导出Excel", Style = ModernButton.ButtonStyle.Outline, Size = new Size(90, 30) };
            btnExport.Click += (s, e) => ExcelExportHelper.ExportDataGridView(reviewGrid, "待审核凭证", "");
            topPanel.Controls.Add(btnExport);

            // Docked controls added later sit outside those added earlier, so the Fill grid takes
            // the space left under the action bar, and the title, added last, sits above the bar.
            panel.Controls.Add(topPanel);

            // 标题
            var lblTitle = new Label
            {
                Text = "凭证审核",
                Font = new Font("微软雅黑", 16, FontStyle.Bold),
                ForeColor = ThemeColors.TextPrimary,
                AutoSize = true,
                Dock = DockStyle.Top,
                Height = 45,
                Padding = new Padding(0, 10, 0, 0)
            };
            panel.Controls.Add(lblTitle);

            // The grid is filled before the handlers below are attached; adding rows from code
            // does not raise CellContentClick.
            LoadReviewVouchers();

            reviewGrid.CellContentClick += (s, e) =>
            {
                // Header clicks come in with RowIndex -1 and are ignored. Only the Action column
                // triggers anything.
                if (e.ColumnIndex == reviewGrid.Columns["Action"].Index && e.RowIndex >= 0)
                {
                    var action = reviewGrid.Rows[e.RowIndex].Cells["Action"].Value?.ToString() ?? "";
                    int voucherId = Convert.ToInt32(reviewGrid.Rows[e.RowIndex].Cells["Id"].Value);
                    if (action == "审核通过")
                    {
                        if (MessageBox.Show("确定审核通过此凭证？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            // Approval sets status 3 and records the current username, so after
                            // the reload the voucher drops out of the list, which only shows
                            // statuses 0 and 1.
                            FinanceDatabaseService.Instance.UpdateVoucherStatus(voucherId, 3, _currentUser?.Username);
                            ShowToast("审核通过，凭证已过账");
                            LoadReviewVouchers();
                        }
                    }
                    else if (action == "驳回")
                    {
                        if (MessageBox.Show("确定驳回此凭证？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                        {
                            // Rejection sets status 2 with no user name, which also removes the
                            // voucher from the list on reload.
                            FinanceDatabaseService.Instance.UpdateVoucherStatus(voucherId, 2, null);
                            ShowToast("凭证已驳回");
                            LoadReviewVouchers();
                        }
                    }
                    else if (action == "修改")
                    {
                        EditVoucher(voucherId);
                    }
                    else if (action == "删除")
                    {
                        if (MessageBox.Show("确定删除此凭证？此操作不可恢复！", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                        {
                            try
                            {
                                // If the delete throws, the message is shown and the reload is
                                // skipped, so the row stays in the grid.
                                FinanceDatabaseService.Instance.DeleteVoucher(voucherId);
                                ShowToast("凭证已删除");
                                LoadReviewVouchers();
                            }
                            catch (Exception ex) { MessageBox.Show("删除失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
                        }
                    }
                    else if (action == "查看详情")
                    {
                        ShowVoucherDetail(voucherId);
                    }
                    // 重置下拉框，让用户可以再次选择
                    reviewGrid.Rows[e.RowIndex].Cells["Action"].Value = null;
                }
            };

            // 双击凭证号查看详情
            reviewGrid.CellDoubleClick += (s, e) =>
            {
                // A double click on the header row gives RowIndex -1 and does nothing; only the
                // voucher-number column opens the detail view.
                if (e.RowIndex < 0) return;
                if (e.ColumnIndex == reviewGrid.Columns["VoucherNo"].Index)
                {
                    int voucherId = Convert.ToInt32(reviewGrid.Rows[e.RowIndex].Cells["Id"].Value);
                    ShowVoucherDetail(voucherId);
                }
            };

            return panel;
        }

        /// <summary>
        /// Clears and refills the review grid with vouchers of status 0 or 1, newest Id first. The
        /// placeholder row is turned off while filling. If the query or a conversion throws, the
        /// grid keeps whatever rows were already added.
        /// </summary>
        private void LoadReviewVouchers()
        {
            if (reviewGrid == null) return;
            reviewGrid.SuspendLayout();
            reviewGrid.AllowUserToAddRows = false;
            reviewGrid.Rows.Clear();
            try
            {
                var dt = FinanceDatabaseService.Instance.QueryDataTable("SELECT * FROM FS_Vouchers WHERE Status IN (0,1) ORDER BY Id DESC", null);
                foreach (DataRow row in dt.Rows)
                {
                    // The values are positional and match the column order: Select starts unticked
                    // and Action starts empty. The totals are stored as N2 text, so for example
                    // 1234.5 shows as 1,234.50 with group separators that depend on the culture.
                    reviewGrid.Rows.Add(
                        false,
                        row["Id"],
                        row["VoucherNo"]?.ToString() ?? "",
                        row["VoucherDate"]?.ToString() ?? "",
                        row["Summary"]?.ToString() ?? "",
                        Convert.ToDecimal(row["TotalDebit"]).ToString("N2"),
                        Convert.ToDecimal(row["TotalCredit"]).ToString("N2"),
                        row["CreatedBy"]?.ToString() ?? "",
                        null
                    );
                }
            }
            catch { }
            // Turning this back on adds the blank new row. Its Select value is null, so the batch
            // methods' bool pattern skips it.
            reviewGrid.AllowUserToAddRows = true;
            reviewGrid.ResumeLayout();
        }

        /// <summary>
        /// Collects the Ids of ticked rows, confirms using the count, sets each voucher to status 3
        /// with the current username, then reloads. If one update throws, the earlier updates stay
        /// applied and the grid is not reloaded.
        /// </summary>
        private void BatchApproveVouchers()
        {
            var selectedIds = new List<int>();
            foreach (DataGridViewRow row in reviewGrid.Rows)
            {
                var val = row.Cells["Select"].Value;
                // The pattern match treats null and false alike, so unticked rows and the new-row
                // placeholder are both left out.
                if (val is bool b && b)
                    selectedIds.Add(Convert.ToInt32(row.Cells["Id"].Value));
            }

            if (selectedIds.Count == 0)
            {
                MessageBox.Show("请先选择要审核的凭证", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (MessageBox.Show($"确定批量审核通过 {selectedIds.Count} 条凭证？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                try
                {
                    foreach (int id in selectedIds)
                        FinanceDatabaseService.Instance.UpdateVoucherStatus(id, 3, _currentUser?.Username);
                    ShowToast($"已审核通过 {selectedIds.Count} 条凭证");
                    LoadReviewVouchers();
                }
                catch (Exception ex) { MessageBox.Show("批量审核失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }

        /// <summary>
        /// Works like the batch approval but sets each selected voucher to status 2 with no user
        /// name. The confirmation uses a warning icon instead of a question icon.
        /// </summary>
        private void BatchRejectVouchers()
        {
            var selectedIds = new List<int>();
            foreach (DataGridViewRow row in reviewGrid.Rows)
            {
                var val = row.Cells["Select"].Value;
                if (val is bool b && b)
                    selectedIds.Add(Convert.ToInt32(row.Cells["Id"].Value));
            }

            if (selectedIds.Count == 0)
            {
                MessageBox.Show("请先选择要驳回的凭证", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (MessageBox.Show($"确定批量驳回 {selectedIds.Count} 条凭证？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                try
                {
                    foreach (int id in selectedIds)
                        FinanceDatabaseService.Instance.UpdateVoucherStatus(id, 2, null);
                    ShowToast($"已驳回 {selectedIds.Count} 条凭证");
                    LoadReviewVouchers();
                }
                catch (Exception ex) { MessageBox.Show("批量驳回失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }
        
        /// <summary>
        /// Deletes the ticked vouchers one at a time after a warning that cannot be undone. If a
        /// delete throws, the vouchers already deleted stay deleted and the grid is not reloaded.
        /// </summary>
        private void BatchDeleteVouchers()
        {
            var selectedIds = new List<int>();
            foreach (DataGridViewRow row in reviewGrid.Rows)
            {
                var val = row.Cells["Select"].Value;
                if (val is bool b && b)
                    selectedIds.Add(Convert.ToInt32(row.Cells["Id"].Value));
            }

            if (selectedIds.Count == 0)
            {
                MessageBox.Show("请先选择要删除的凭证", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (MessageBox.Show($"确定批量删除 {selectedIds.Count} 条凭证？此操作不可恢复！", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
            {
                try
                {
                    foreach (int id in selectedIds)
                        FinanceDatabaseService.Instance.DeleteVoucher(id);
                    ShowToast($"已删除 {selectedIds.Count} 条凭证");
                    LoadReviewVouchers();
                }
                catch (Exception ex) { MessageBox.Show("批量删除失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            }
        }
        
    }
}
