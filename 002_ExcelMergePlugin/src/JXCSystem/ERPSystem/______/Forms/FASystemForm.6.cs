/*
 * Builds and shows a modal dialog for one voucher. It shows the header fields read from
 * FS_Vouchers and the entry lines from GetVoucherEntries in a grid. It also shows the debit total
 * in words from ConvertToChineseAmount and in figures, followed by the preparer, reviewer and
 * approver names. Every control sits at a fixed position on a fixed-size popup. Any exception
 * while loading is swallowed, so the dialog still opens with whatever controls were added before
 * the failure.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using JXCSystem.ERPSystem.财务软件系统.Services;
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.Utils;

namespace JXCSystem.ERPSystem.财务软件系统.Forms
{
    public partial class FASystemForm : Form
    {
        // ════════════════════════════════════
        // 凭证详情弹窗
        // ════════════════════════════════════
        private void ShowVoucherDetail(int id)
        {
            // The popup is created outside the try block so that ShowDialog at the end always has
            // a form to show, even if loading fails.
            var popup = new Form
            {
                Text = "凭证详情", Width = 700, Height = 560,
                StartPosition = FormStartPosition.CenterParent,
                BackColor = Color.White, Font = new Font("微软雅黑", 9f),
                MinimizeBox = false, MaximizeBox = false,
                FormBorderStyle = FormBorderStyle.FixedDialog
            };

            try
            {
                var hdr = FinanceDatabaseService.Instance.QueryFirst(
                    "SELECT * FROM FS_Vouchers WHERE Id=@id",
                    new { id = id });
                // When no header row is found, the four header labels are skipped, but the entry
                // grid, totals and audit line are still built.
                if (hdr != null)
                {
                    string status = "";
                    // Only codes 0 to 3 get a label; any other value leaves the status text empty.
                    switch (Convert.ToInt32(hdr.Status))
                    {
                        case 0: status = "草稿"; break;
                        case 1: status = "待审核"; break;
                        case 2: status = "已驳回"; break;
                        case 3: status = "已过账"; break;
                    }

                    var lblTitle = new Label
                    {
                        Text = $"凭证号: {hdr.VoucherNo}", AutoSize = true,
                        Location = new Point(30, 30),
                        Font = new Font("微软雅黑", 11f, FontStyle.Bold)
                    };
                    var meta = new Label
                    {
                        Text = $"日期: {hdr.VoucherDate}", AutoSize = true,
                        Location = new Point(30, 60)
                    };
                    var remark = new Label
                    {
                        Text = $"摘要: {hdr.Summary}", AutoSize = true,
                        Location = new Point(30, 85)
                    };
                    var statusLbl = new Label
                    {
                        Text = $"状态: {status}", AutoSize = true,
                        Location = new Point(30, 110)
                    };
                    popup.Controls.AddRange(new Control[] { lblTitle, meta, remark, statusLbl });
                }

                // 明细表
                var grid = new ModernDataGridView { Location = new Point(30, 140), Width = 620, Height = 220, AutoGenerateColumns = false };
                ConfigureGrid(grid, new[] { Tuple.Create("Code", "科目编码"), Tuple.Create("Name", "科目名称"),
                    Tuple.Create("Summary", "摘要"), Tuple.Create("Debit", "借方"), Tuple.Create("Credit", "贷方") });

                // Only debits are summed; credits are displayed but not totalled. For example,
                // debit rows of 100 and 50 give 150.00.
                decimal totalDebit = 0;
                foreach (System.Data.DataRow row in FinanceDatabaseService.Instance.GetVoucherEntries(id).Rows)
                {
                    // A DBNull debit or credit makes Convert.ToDecimal throw, which jumps to the
                    // empty catch and leaves the grid and all later controls off the dialog.
                    decimal d = Convert.ToDecimal(row["Debit"]);
                    totalDebit += d;
                    // Amounts are formatted with N2, so 1234.5 shows as 1,234.50 under the current
                    // culture.
                    grid.Rows.Add(row["Code"]?.ToString() ?? "", row["Name"]?.ToString() ?? "",
                        row["Summary"]?.ToString() ?? "", d.ToString("N2"),
                        Convert.ToDecimal(row["Credit"]).ToString("N2"));
                }
                popup.Controls.Add(grid);

                // 大写金额
                string bigCap = ConvertToChineseAmount(totalDebit);
                var lblWord = new Label
                {
                    Text = $"合计人民币（大写）：{bigCap}    （小写：¥{totalDebit:N2}）",
                    AutoSize = true, Location = new Point(30, 370),
                    Font = new Font("微软雅黑", 10f, FontStyle.Bold),
                    ForeColor = ThemeColors.TextPrimary
                };
                popup.Controls.Add(lblWord);

                // 审核信息
                string createdBy = hdr?.CreatedBy?.ToString() ?? "";
                string reviewedBy = hdr?.ReviewedBy?.ToString() ?? "";
                string approvedBy = hdr?.ApprovedBy?.ToString() ?? "";

                var lblAudit = new Label
                {
                    Text = $"制单：{createdBy}        复核：{reviewedBy}        财务主管：{approvedBy}",
                    AutoSize = true, Location = new Point(30, 402),
                    Font = new Font("微软雅黑", 9.5f),
                    ForeColor = ThemeColors.TextSecondary
                };
                popup.Controls.Add(lblAudit);

                // 关闭按钮
                var btnClose = new Button
                {
                    Text = "关闭", Location = new Point(280, 445), Size = new Size(120, 38),
                    FlatStyle = FlatStyle.Flat, Font = new Font("微软雅黑", 10f), Cursor = Cursors.Hand
                };
                btnClose.FlatAppearance.BorderSize = 0;
                // Closing the popup ends the ShowDialog call below and returns control to this
                // form.
                btnClose.Click += (s, e) => popup.Close();
                popup.Controls.Add(btnClose);
            }
            catch { }

            // The dialog is modal and owned by this form, so the caller waits here until it is
            // closed.
            popup.ShowDialog(this);
        }
    }
}
