/*
 * Builds the voucher entry screen and keeps its totals and uppercase amount in step with what the
 * user types. BuildVoucherInputPanel assembles a header form, an editable entry grid and three
 * bottom bars. It wires grid events that resolve account codes through FinanceDatabaseService and
 * recompute totals through RefreshBalance. RefreshBalance sums the grid rows, writes the debit,
 * credit and difference labels, and passes the debit total to ConvertToChineseAmount for the
 * uppercase RMB line. The two save buttons hand the same controls to SaveVoucher and differ only
 * in the 0 or 1 they pass.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Linq;
using System.Collections.Generic;
using JXCSystem.ERPSystem.财务软件系统;
using JXCSystem.ERPSystem.财务软件系统.Services;
using JXCSystem.ERPSystem.Models;
using JXCSystem.ERPSystem.Utils;
using JXCSystem.ERPSystem.Controls;

namespace JXCSystem.ERPSystem.财务软件系统.Forms
{
    public partial class FASystemForm : Form
    {
        /// <summary>
        /// Builds the whole voucher form and returns it as a fill-docked panel; every control is a
        /// local, so the event lambdas and save buttons reach the others only through the closures
        /// created here.
        /// </summary>
        private Panel BuildVoucherInputPanel()
        {
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain, Padding = new Padding(20) };
            var lblTitle = new Label
            {
                Text = "凭证录入", Font = new Font("微软雅黑", 16F, FontStyle.Bold),
                ForeColor = ThemeColors.TextPrimary, AutoSize = true,
                Dock = DockStyle.Top, Height = 45, Padding = new Padding(0, 10, 0, 0)
            };
            panel.Controls.Add(lblTitle);

            var formPanel = new Panel
            {
                Dock = DockStyle.Fill, BackColor = Color.White,
                Padding = new Padding(15)
            };
            // Paints a white rounded shape with a light border over the panel, using the value 8
            // passed to RoundedRect; the rectangle is one pixel smaller than the panel so the
            // right and bottom border lines stay inside the drawable area.
            formPanel.Paint += (s, e) =>
            {
                var rect = new Rectangle(0, 0, formPanel.Width - 1, formPanel.Height - 1);
                using (var path = RoundedRect(rect, 8))
                using (var brush = new SolidBrush(Color.White))
                {
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    e.Graphics.FillPath(brush, path);
                    using (var pen = new Pen(ThemeColors.BorderLight))
                    {
                        e.Graphics.DrawPath(pen, path);
                    }
                }
            };

            var bottomPanel = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.White };
            // Separator line along the top edge of the button bar; the amount and signature bars
            // below draw the same line.
            bottomPanel.Paint += (s, e) =>
            {
                e.Graphics.DrawLine(new Pen(ThemeColors.BorderLight), 0, 0, bottomPanel.Width, 0);
            };

            // Two-row header grid: fixed 100-pixel label columns alternate with field columns that
            // share the remaining width by percentage, putting voucher number and date on row 0
            // and summary and type on row 1.
            var tableHeader = new TableLayoutPanel { Dock = DockStyle.Top, Height = 70, ColumnCount = 4, RowCount = 2, BackColor = Color.White };
            tableHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
            tableHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
            tableHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100F));
            tableHeader.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));

            var lblVoucherNo = new Label { Text = "凭证号:", Anchor = AnchorStyles.Left, TextAlign = ContentAlignment.MiddleLeft, ForeColor = ThemeColors.TextSecondary, Font = new Font("微软雅黑", 9F) };
            var txtVoucherNo = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, Font = new Font("微软雅黑", 9F) };
            var lblDate = new Label { Text = "日期:", Anchor = AnchorStyles.Left, TextAlign = ContentAlignment.MiddleLeft, ForeColor = ThemeColors.TextSecondary, Font = new Font("微软雅黑", 9F) };
            var dtpDate = new DateTimePicker { Dock = DockStyle.Fill, Format = DateTimePickerFormat.Short, Font = new Font("微软雅黑", 9F) };

            var lblSummary = new Label { Text = "摘要:", Anchor = AnchorStyles.Left, TextAlign = ContentAlignment.MiddleLeft, ForeColor = ThemeColors.TextSecondary, Font = new Font("微软雅黑", 9F) };
            var txtSummary = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, Font = new Font("微软雅黑", 9F) };
            var lblType = new Label { Text = "类型:", Anchor = AnchorStyles.Left, TextAlign = ContentAlignment.MiddleLeft, ForeColor = ThemeColors.TextSecondary, Font = new Font("微软雅黑", 9F) };
            var cboType = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("微软雅黑", 9F) };
            // The type list starts on its first entry, and the drop-down list style allows no free
            // text, so a type is selected from the start.
            cboType.Items.AddRange(new[] { "记账", "收款", "付款", "转账" }); cboType.SelectedIndex = 0;

            tableHeader.Controls.Add(lblVoucherNo, 0, 0); tableHeader.Controls.Add(txtVoucherNo, 1, 0);
            tableHeader.Controls.Add(lblDate, 2, 0); tableHeader.Controls.Add(dtpDate, 3, 0);
            tableHeader.Controls.Add(lblSummary, 0, 1); tableHeader.Controls.Add(txtSummary, 1, 1);
            tableHeader.Controls.Add(lblType, 2, 1); tableHeader.Controls.Add(cboType, 3, 1);

            // The next voucher number is fetched once, when the panel is built, and the text box
            // stays editable afterwards.
            txtVoucherNo.Text = FinanceDatabaseService.Instance.GetNextVoucherNo();
            dtpDate.Value = DateTime.Today;

            // EditOnEnter opens a cell's editor as soon as the cell gets focus, so the account
            // drop-down configured below accepts typing at once.
            var entryGrid = new ModernDataGridView
            {
                Dock = DockStyle.Fill,
                AutoGenerateColumns = false,
                ReadOnly = false,
                AllowUserToAddRows = true,
                AllowUserToDeleteRows = true,
                SelectionMode = DataGridViewSelectionMode.RowHeaderSelect,
                EditMode = DataGridViewEditMode.EditOnEnter
            };

            // The column named Id holds the row's sequence number; it is read-only and is written
            // only when rows are added in this method.
            var colSeq = new DataGridViewTextBoxColumn { Name = "Id", HeaderText = "#", FillWeight = 5, ReadOnly = true };
            // A combo cell can only display a value that is in its column's Items, so every
            // handler below adds a value to Items before writing it into an account cell.
            var colAccountCode = new DataGridViewComboBoxColumn { Name = "AccountCode", HeaderText = "科目编码", FillWeight = 15 };
            var colAccountName = new DataGridViewTextBoxColumn { Name = "AccountName", HeaderText = "科目名称", FillWeight = 20, ReadOnly = true };
            var colSummary = new DataGridViewTextBoxColumn { Name = "Summary", HeaderText = "摘要", FillWeight = 25 };
            var colDebit = new DataGridViewTextBoxColumn { Name = "Debit", HeaderText = "借方金额", FillWeight = 15 };
            var colCredit = new DataGridViewTextBoxColumn { Name = "Credit", HeaderText = "贷方金额", FillWeight = 15 };

            entryGrid.Columns.AddRange(new DataGridViewColumn[] { colSeq, colAccountCode, colAccountName, colSummary, colDebit, colCredit });

            // 填充科目自动补全
            LoadAccountAutoCompleteList();
            // When the shared list is loaded it replaces the column's items; when it is null the
            // column keeps the items it already has, which for this new column is none.
            if (_accountAutoCompleteList != null)
            {
                colAccountCode.Items.Clear();
                foreach (var item in _accountAutoCompleteList) colAccountCode.Items.Add(item);
            }

            // A combo column's editor defaults to a fixed drop-down list; switching it to DropDown
            // with list-item suggestions lets the user type a bare code or part of an entry.
            entryGrid.EditingControlShowing += (s, e) =>
            {
                int col = entryGrid.CurrentCell?.ColumnIndex ?? -1;
                if (col >= 0 && entryGrid.Columns[col].Name == "AccountCode")
                {
                    if (e.Control is ComboBox cb)
                    {
                        cb.DropDownStyle = ComboBoxStyle.DropDown;
                        cb.AutoCompleteMode = AutoCompleteMode.Suggest;
                        cb.AutoCompleteSource = AutoCompleteSource.ListItems;
                        cb.Font = new Font("微软雅黑", 9F);
                    }
                }
            };

            // Suppresses data-error exceptions for every cell. For the account column it also adds
            // the cell's current non-empty value to Items and repaints the cell so the value can
            // be shown.
            entryGrid.DataError += (s, e) =>
            {
                e.ThrowException = false;
                if (e.ColumnIndex == entryGrid.Columns["AccountCode"].Index && e.RowIndex >= 0)
                {
                    var combo = entryGrid.Columns["AccountCode"] as DataGridViewComboBoxColumn;
                    var val = entryGrid.Rows[e.RowIndex].Cells["AccountCode"].Value?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(val) && !combo.Items.Contains(val))
                    {
                        combo.Items.Add(val);
                        entryGrid.InvalidateCell(e.ColumnIndex, e.RowIndex);
                    }
                }
            };

            // These labels start at zero and are rewritten by RefreshBalance; their x positions
            // 15, 180 and 345 place them side by side at the left of the button bar.
            var lblDebitTotal = new Label { Text = "借方合计: 0.00", Font = new Font("微软雅黑", 10F, FontStyle.Bold), ForeColor = FinancePrimary, AutoSize = true, Location = new Point(15, 20) };
            var lblCreditTotal = new Label { Text = "贷方合计: 0.00", Font = new Font("微软雅黑", 10F, FontStyle.Bold), ForeColor = Color.FromArgb(216, 67, 21), AutoSize = true, Location = new Point(180, 20) };
            var lblDiff = new Label { Text = "差额: 0.00", Font = new Font("微软雅黑", 10F, FontStyle.Bold), ForeColor = ThemeColors.TextSecondary, AutoSize = true, Location = new Point(345, 20) };

            var amountPanel = new Panel { Dock = DockStyle.Bottom, Height = 42, BackColor = Color.White };
            amountPanel.Paint += (s, e) => { e.Graphics.DrawLine(new Pen(ThemeColors.BorderLight), 0, 0, amountPanel.Width, 0); };
            // Amount line shown above the signatures: the uppercase figure on the left and the
            // numeric figure on the right, both rewritten by RefreshBalance from the debit total.
            var lblUpperAmount = new Label { Text = "合计人民币（大写）：零元整", Font = new Font("微软雅黑", 10F, FontStyle.Bold), ForeColor = ThemeColors.TextPrimary, AutoSize = true, Location = new Point(15, 11) };
            var lblLowerAmount = new Label { Text = "（小写：¥0.00）", Font = new Font("微软雅黑", 10F, FontStyle.Bold), ForeColor = FinancePrimary, AutoSize = true, Location = new Point(330, 11) };
            amountPanel.Controls.AddRange(new Control[] { lblUpperAmount, lblLowerAmount });

            var signPanel = new Panel { Dock = DockStyle.Bottom, Height = 48, BackColor = Color.White };
            signPanel.Paint += (s, e) => { e.Graphics.DrawLine(new Pen(ThemeColors.BorderLight), 0, 0, signPanel.Width, 0); };
            var lblSignPreparer = new Label { Text = "制单人:", TextAlign = ContentAlignment.MiddleRight, Size = new Size(60, 26), Location = new Point(15, 12), ForeColor = ThemeColors.TextSecondary, Font = new Font("微软雅黑", 9F) };
            // The preparer defaults to the current user's real name, then the login name, then
            // empty text when there is no current user; reviewer and approver start blank.
            var txtPreparer = new TextBox { Text = _currentUser?.RealName ?? _currentUser?.Username ?? "", BorderStyle = BorderStyle.FixedSingle, Location = new Point(78, 13), Size = new Size(120, 26), Font = new Font("微软雅黑", 9F) };
            var lblSignReviewer = new Label { Text = "复核:", TextAlign = ContentAlignment.MiddleRight, Size = new Size(60, 26), Location = new Point(240, 12), ForeColor = ThemeColors.TextSecondary, Font = new Font("微软雅黑", 9F) };
            var txtReviewer = new TextBox { BorderStyle = BorderStyle.FixedSingle, Location = new Point(303, 13), Size = new Size(120, 26), Font = new Font("微软雅黑", 9F) };
            var lblSignApprover = new Label { Text = "财务主管:", TextAlign = ContentAlignment.MiddleRight, Size = new Size(72, 26), Location = new Point(465, 12), ForeColor = ThemeColors.TextSecondary, Font = new Font("微软雅黑", 9F) };
            var txtApprover = new TextBox { BorderStyle = BorderStyle.FixedSingle, Location = new Point(540, 13), Size = new Size(120, 26), Font = new Font("微软雅黑", 9F) };
            signPanel.Controls.AddRange(new Control[] { lblSignPreparer, txtPreparer, lblSignReviewer, txtReviewer, lblSignApprover, txtApprover });

            // After an edit, an account cell is normalised into a display string plus a name, and
            // a debit or credit cell triggers a recount; edits to other columns change nothing.
            entryGrid.CellEndEdit += (s, e) =>
            {
                // Events with a negative row index are ignored.
                if (e.RowIndex < 0) return;
                if (e.ColumnIndex == entryGrid.Columns["AccountCode"].Index)
                {
                    var row = entryGrid.Rows[e.RowIndex];
                    var combo = entryGrid.Columns["AccountCode"] as DataGridViewComboBoxColumn;
                    var input = row.Cells["AccountCode"].Value?.ToString() ?? "";
                    // Clearing the code also clears the name, so the row keeps no stale account
                    // name.
                    if (string.IsNullOrEmpty(input))
                    {
                        row.Cells["AccountName"].Value = "";
                        return;
                    }
                    var code = input;
                    // Input containing " - " is treated as a full display entry, "code - name" or
                    // "code - name-bankaccount", the same shape the lookup branch below builds.
                    int sep = input.IndexOf(" - ");
                    if (sep > 0)
                    {
                        code = input.Substring(0, sep);
                        var namePart = input.Substring(sep + 3);
                        // A trailing hyphen followed only by digits is taken as a bank account and
                        // dropped from the name: "1002 - Bank-6222" gives the name "Bank", while
                        // "Bank-Main" stays whole because "Main" does not parse as a number.
                        int dash = namePart.IndexOf('-');
                        if (dash > 0 && long.TryParse(namePart.Substring(dash + 1), out _))
                            namePart = namePart.Substring(0, dash);
                        row.Cells["AccountName"].Value = namePart;
                        // The full input, including any bank suffix, stays in the code cell, and
                        // it is added to Items first so the combo cell can display it.
                        var disp = input;
                        if (!combo.Items.Contains(disp)) combo.Items.Add(disp);
                        row.Cells["AccountCode"].Value = disp;
                    }
                    else
                    {
                        // Input without the separator is taken as a bare code and looked up in
                        // FS_Accounts. Any exception from the query or from reading its result is
                        // caught, and the row stays as it was.
                        try
                        {
                            var dt = FinanceDatabaseService.Instance.QueryDataTable("SELECT * FROM FS_Accounts WHERE Code=@c", new { c = code });
                            // Only the first matching row is used. With no match the name is
                            // cleared and the typed code is kept as it is.
                            if (dt.Rows.Count > 0)
                            {
                                string nm = dt.Rows[0]["Name"]?.ToString() ?? "";
                                string ba = dt.Columns.Contains("BankAccount") ? dt.Rows[0]["BankAccount"]?.ToString() ?? "" : "";
                                // Example: code 1002, name Bank and bank account 6222 give "1002 -
                                // Bank-6222"; without a bank account the result is "1002 - Bank".
                                string d = string.IsNullOrEmpty(ba) ? code + " - " + nm : code + " - " + nm + "-" + ba;
                                if (!combo.Items.Contains(d)) combo.Items.Add(d);
                                row.Cells["AccountCode"].Value = d;
                                row.Cells["AccountName"].Value = nm;
                            }
                            else { row.Cells["AccountName"].Value = ""; }
                        }
                        catch { }
                    }
                }
                else if (e.ColumnIndex == entryGrid.Columns["Debit"].Index || e.ColumnIndex == entryGrid.Columns["Credit"].Index)
                {
                    // Any debit or credit edit recomputes all totals from the whole grid rather
                    // than adjusting them by the changed cell.
                    RefreshBalance(entryGrid, lblDebitTotal, lblCreditTotal, lblDiff, lblUpperAmount, lblLowerAmount);
                }
            };

            // Seeds five blank entry lines numbered 1 to 5; the empty strings fill the other five
            // columns in column order.
            for (int i = 0; i < 5; i++) entryGrid.Rows.Add(i + 1, "", "", "", "", "");

            var btnSaveDraft = new Button
            {
                Text = "保存", Size = new Size(100, 36), BackColor = FinancePrimary, ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("微软雅黑", 10F, FontStyle.Bold), Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Right
            };
            btnSaveDraft.FlatAppearance.BorderSize = 0;
            // The position comes from the bar's width at this moment, and the right anchor then
            // keeps that gap to the right edge as the bar resizes. This button's right edge sits
            // 180 pixels in and the submit button's sits 50 pixels in.
            btnSaveDraft.Location = new Point(bottomPanel.Width - btnSaveDraft.Width - 180, 12);
            // Both buttons call SaveVoucher with the same controls; this one passes 0 and the
            // submit-for-review button passes 1.
            btnSaveDraft.Click += (s, e) => SaveVoucher(entryGrid, txtVoucherNo, dtpDate, cboType, txtSummary, 0, txtPreparer, txtReviewer, txtApprover);

            var btnSave = new Button
            {
                Text = "提交审核", Size = new Size(120, 36), BackColor = FinanceAccent, ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("微软雅黑", 10F, FontStyle.Bold), Cursor = Cursors.Hand,
                Anchor = AnchorStyles.Right
            };
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.Location = new Point(bottomPanel.Width - btnSave.Width - 50, 12);
            btnSave.Click += (s, e) => SaveVoucher(entryGrid, txtVoucherNo, dtpDate, cboType, txtSummary, 1, txtPreparer, txtReviewer, txtApprover);

            var btnAddRow = new Button
            {
                Text = "+ 增加分录", Size = new Size(90, 30), FlatStyle = FlatStyle.Flat,
                Font = new Font("微软雅黑", 9F), Cursor = Cursors.Hand
            };
            btnAddRow.FlatAppearance.BorderSize = 0;
            btnAddRow.Location = new Point(480, 15);
            btnAddRow.Click += (s, e) =>
            {
                // With AllowUserToAddRows on, the row count already includes the placeholder row.
                // Five entry lines therefore give a count of 6, and the new line is numbered 6.
                // Without the placeholder, one is added to reach the same number. Rows.Add inserts
                // above the placeholder.
                int nextRow = entryGrid.Rows.Count + (entryGrid.AllowUserToAddRows ? 0 : 1);
                entryGrid.Rows.Add(nextRow, "", "", "", "", "");
            };

            // The totals, both save buttons and the add-row button share the bottom bar.
            bottomPanel.Controls.AddRange(new Control[] { lblDebitTotal, lblCreditTotal, lblDiff, btnSaveDraft, btnSave, btnAddRow });
            // Docking is applied from the last-added control back to the first. The header
            // therefore docks at the top, and the signature bar takes the very bottom with the
            // amount bar and button bar stacked above it. The grid, added first, fills what
            // remains.
            formPanel.Controls.Add(entryGrid);
            formPanel.Controls.Add(bottomPanel);
            formPanel.Controls.Add(amountPanel);
            formPanel.Controls.Add(signPanel);
            formPanel.Controls.Add(tableHeader);
            panel.Controls.Add(formPanel);
            return panel;
        }

        /// <summary>
        /// Recomputes the totals from scratch on each call by summing every row, including the
        /// empty placeholder row. A cell that is empty or not a valid decimal counts as 0. The two
        /// amount labels are optional and, when given, show the debit total, not the difference.
        /// </summary>
        private void RefreshBalance(ModernDataGridView grid, Label lblDebit, Label lblCredit, Label lblDiff, Label lblUpper = null, Label lblLower = null)
        {
            decimal debit = 0, credit = 0;
            foreach (DataGridViewRow row in grid.Rows)
            {
                decimal.TryParse(row.Cells["Debit"].Value?.ToString(), out decimal d);
                decimal.TryParse(row.Cells["Credit"].Value?.ToString(), out decimal c);
                debit += d; credit += c;
            }
            lblDebit.Text = $"借方合计: {debit:N2}";
            lblCredit.Text = $"贷方合计: {credit:N2}";
            decimal diff = debit - credit;
            lblDiff.Text = $"差额: {diff:N2}";
            // The difference uses the primary colour only when the entry balances and is non-zero.
            // For example, 100.50 against 100.50 is balanced, while 0 against 0 or 100 against 90
            // shows in orange-red.
            lblDiff.ForeColor = (diff == 0 && debit > 0) ? FinancePrimary : Color.FromArgb(216, 67, 21);
            if (lblUpper != null) lblUpper.Text = "合计人民币（大写）：" + ConvertToChineseAmount(debit);
            if (lblLower != null) lblLower.Text = $"（小写：¥{debit:N2}）";
        }

        /// <summary>
        /// Spells an amount in Chinese uppercase financial numerals. It rounds to cents and keeps a
        /// negative prefix. It splits whole yuan into four-digit groups with 万/亿/兆 markers and
        /// writes a single 零 for each run of zeros between non-zero digits.
        /// </summary>
        private static string ConvertToChineseAmount(decimal amount)
        {
            amount = Math.Round(amount, 2);
            // Zero, including amounts that round to zero such as 0.004, returns the fixed text.
            if (amount == 0) return "零元整";
            string neg = amount < 0 ? "负" : "";
            amount = Math.Abs(amount);
            string[] dig = { "零", "壹", "贰", "叁", "肆", "伍", "陆", "柒", "捌", "玖" };
            string[] unit = { "", "拾", "佰", "仟" };
            string[] sect = { "", "万", "亿", "兆" };
            // The cast truncates to whole yuan and throws OverflowException for values outside the
            // long range. Because the amount was already rounded to two places, fenTotal is an
            // exact value from 0 to 99.
            long yuan = (long)amount;
            int fenTotal = (int)Math.Round((amount - yuan) * 100);
            int jiao = fenTotal / 10, fen = fenTotal % 10;
            var sb = new System.Text.StringBuilder(neg);
            if (yuan > 0)
            {
                string digStr = yuan.ToString();
                // Number of four-digit groups, rounded up: 10005 has 5 digits, so it forms 2
                // groups padded to "00010005" and spells as 壹万零伍.
                int sections = (digStr.Length + 3) / 4;
                string padded = digStr.PadLeft(sections * 4, '0');
                // needZero carries a pending 零 across digits and groups. Zeros set it only after
                // some digit has been written, which the comparison of sb.Length with the prefix
                // length detects, so leading zeros never produce 零.
                bool needZero = false;
                for (int si = 0; si < sections; si++)
                {
                    string part = padded.Substring(si * 4, 4);
                    bool start = true; bool pZero = false;
                    // An all-zero group writes neither digits nor its marker, only a pending 零:
                    // 100000005 yields 壹亿零伍元 with no 万.
                    if (long.Parse(part) == 0) { if (sb.Length > neg.Length) needZero = true; continue; }
                    for (int i = 0; i < 4; i++)
                    {
                        int d = part[i] - '0'; int u = 3 - i;
                        // Zeros before a group's first non-zero digit set needZero once output
                        // exists; zeros after it set pZero. The next non-zero digit writes one 零
                        // for either case.
                        if (d == 0) { if (start) { if (sb.Length > neg.Length) needZero = true; } else pZero = true; }
                        else
                        {
                            if (needZero || !start && pZero) sb.Append("零");
                            sb.Append(dig[d]).Append(unit[u]);
                            needZero = false; pZero = false; start = false;
                        }
                    }
                    // The group marker follows the group's digits. Indexes beyond 兆 are clamped to
                    // it, so any higher group reuses that marker.
                    sb.Append(sect[Math.Min(sections - 1 - si, sect.Length - 1)]);
                    // Trailing zeros in a group pass a pending 零 to the next group: 1000005 gives
                    // 壹佰万零伍.
                    if (pZero) needZero = true;
                }
                sb.Append("元");
            }
            // With no jiao or fen, 整 is added only after a yuan part. Jiao writes 角 followed by 整
            // or the fen digit. Fen alone gets a leading 零 only when there is a yuan part: 12.05
            // gives 壹拾贰元零伍分, 0.05 gives 伍分 and 0.50 gives 伍角整.
            if (jiao == 0 && fen == 0) { if (yuan > 0) sb.Append("整"); }
            else if (jiao > 0)
            {
                sb.Append(dig[jiao]).Append("角");
                if (fen == 0) sb.Append("整");
                else sb.Append(dig[fen]).Append("分");
            }
            else
            {
                if (yuan > 0) sb.Append("零");
                sb.Append(dig[fen]).Append("分");
            }
            return sb.ToString();
        }
    }
}
