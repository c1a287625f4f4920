/*
 * Opens a modal dialog for editing an existing voucher and its entry lines, then writes the
 * changes back through FinanceDatabaseService. EditVoucher reads the voucher header and refuses to
 * go on when it is missing or its Status is 3 or higher. Otherwise it fills header controls and an
 * entry grid, with account cells held as "code - name" strings. The grid's event handlers keep
 * AccountName in step with AccountCode. The save handler turns that text back into account ids,
 * requires at least one non-zero line and equal debit and credit totals, calls UpdateVoucher, then
 * closes the dialog and reloads the review list.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

namespace JXCSystem.ERPSystem.财务软件系统.Forms
{
    public partial class FASystemForm : Form
    {
        private void EditVoucher(int id)
        {
            // 检查凭证是否存在
            dynamic vRow = Services.FinanceDatabaseService.Instance.QueryFirst("SELECT * FROM FS_Vouchers WHERE Id=@id", new { id });
            // vRow is dynamic, so the later reads of Status, VoucherNo, VoucherDate, VoucherType
            // and Summary bind at run time to whatever columns QueryFirst returned.
            if (vRow == null) { System.Windows.Forms.MessageBox.Show("凭证不存在", "错误", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error); return; }

            // 检查凭证状态，已过账的凭证不允许修改
            if (Convert.ToInt32(vRow.Status) >= 3)
            { System.Windows.Forms.MessageBox.Show("已过账凭证不能修改", "提示", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning); return; }

            var form = new System.Windows.Forms.Form
            {
                Text = "修改凭证", Width = 800, Height = 600,
                StartPosition = FormStartPosition.CenterParent,
                BackColor = Color.White,
                Font = new Font("微软雅黑", 9F),
                MinimizeBox = false, MaximizeBox = false, FormBorderStyle = FormBorderStyle.FixedDialog
            };

            var hdrPanel = new System.Windows.Forms.Panel { Dock = DockStyle.Top, Height = 120, BackColor = Color.White, Padding = new Padding(20) };

            // 基本信息
            var lblNo = new System.Windows.Forms.Label { Text = "凭证号:", Location = new Point(20, 15), AutoSize = true };
            // The voucher number is shown read-only, yet its text is still passed to UpdateVoucher
            // on save.
            var txtNo = new System.Windows.Forms.TextBox { Location = new Point(80, 12), Width = 200, BorderStyle = BorderStyle.FixedSingle, ReadOnly = true };
            txtNo.Text = vRow.VoucherNo ?? "";

            var lblDate = new System.Windows.Forms.Label { Text = "日期:", Location = new Point(320, 15), AutoSize = true };
            var dtpDate = new System.Windows.Forms.DateTimePicker { Location = new Point(370, 12), Width = 150, Format = DateTimePickerFormat.Short };
            // If VoucherDate is null or does not parse, the picker keeps its default value, and
            // that value is what gets saved.
            if (DateTime.TryParse(vRow.VoucherDate?.ToString(), out DateTime vDate))
                dtpDate.Value = vDate;

            var lblType = new System.Windows.Forms.Label { Text = "类型:", Location = new Point(20, 50), AutoSize = true };
            var cboType = new System.Windows.Forms.ComboBox
            {
                Location = new Point(80, 47), Width = 200,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cboType.Items.AddRange(new object[] { "记账", "收款", "付款", "转账" });
            // If the stored type is not one of the four listed items, the list keeps no selection,
            // and save then falls back to "记账".
            cboType.SelectedItem = vRow.VoucherType ?? "记账";

            var lblSum = new System.Windows.Forms.Label { Text = "摘要:", Location = new Point(320, 50), AutoSize = true };
            var txtSum = new System.Windows.Forms.TextBox { Location = new Point(370, 47), Width = 380, BorderStyle = BorderStyle.FixedSingle };
            txtSum.Text = vRow.Summary ?? "";

            hdrPanel.Controls.AddRange(new Control[] { lblNo, txtNo, lblDate, dtpDate, lblType, cboType, lblSum, txtSum });
            form.Controls.Add(hdrPanel);

            // 分录表格
            var entryGrid = new Controls.ModernDataGridView
            {
                Dock = DockStyle.Fill,
                AutoGenerateColumns = false
            };
            // Each account cell holds one display string in the form "code - name". The save
            // handler and CellEndEdit split that string on " - " to get the code and name back.
            var colAcCode = new System.Windows.Forms.DataGridViewComboBoxColumn { Name = "AccountCode", HeaderText = "科目编码", FillWeight = 20 };
            var colAcName = new System.Windows.Forms.DataGridViewTextBoxColumn { Name = "AccountName", HeaderText = "科目名称", FillWeight = 25, ReadOnly = true };
            var colSum = new System.Windows.Forms.DataGridViewTextBoxColumn { Name = "Summary", HeaderText = "摘要", FillWeight = 25 };
            var colDebit = new System.Windows.Forms.DataGridViewTextBoxColumn { Name = "Debit", HeaderText = "借方金额", FillWeight = 15 };
            var colCredit = new System.Windows.Forms.DataGridViewTextBoxColumn { Name = "Credit", HeaderText = "贷方金额", FillWeight = 15 };
            entryGrid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] { colAcCode, colAcName, colSum, colDebit, colCredit });

            // 加载科目自动完成列表
            LoadAccountAutoCompleteList();
            // When _accountAutoCompleteList is non-null, its strings replace the column's items.
            // When it is null, the column starts empty and only gains the items added by the loop
            // below.
            if (_accountAutoCompleteList != null)
            {
                var accountCodeCol = colAcCode as System.Windows.Forms.DataGridViewComboBoxColumn;
                accountCodeCol.Items.Clear();
                foreach (string item in _accountAutoCompleteList)
                {
                    ((System.Windows.Forms.DataGridViewComboBoxColumn)accountCodeCol).Items.Add(item);
                }
            }

            // 加载现有分录
            var existingEntries = Services.FinanceDatabaseService.Instance.GetVoucherEntries(id);
            foreach (System.Data.DataRow er in existingEntries.Rows)
            {
                // Example: Code "1001" and Name "Cash" give the cell value "1001 - Cash", which
                // matches the format of the autocomplete list.
                string code = er["Code"]?.ToString() ?? "";
                string name = er["Name"]?.ToString() ?? "";
                string comboText = code + " - " + name;

                // 确保项存在
                if (!colAcCode.Items.Contains(comboText))
                    colAcCode.Items.Add(comboText);

                // The values are given in column order: code, name, summary, debit, credit.
                // Amounts are formatted with N2, for example 1234.5 becomes "1,234.50", and the
                // save handler parses them back.
                entryGrid.Rows.Add(
                    comboText,
                    name,
                    er["Summary"]?.ToString() ?? "",
                    Convert.ToDecimal(er["Debit"]).ToString("N2"),
                    Convert.ToDecimal(er["Credit"]).ToString("N2")
                );
            }

            // 设置科目编码列为可编辑下拉列表，支持自动完成
            entryGrid.EditingControlShowing += (s, e) =>
            {
                // When there is no current cell, the index is -1 and the handler does nothing.
                int columnIndex = entryGrid.CurrentCell?.ColumnIndex ?? -1;
                if (columnIndex >= 0 && entryGrid.Columns[columnIndex].Name == "AccountCode")
                {
                    var comboBox = e.Control as System.Windows.Forms.ComboBox;
                    if (comboBox != null)
                    {
                        // The column itself only offers a fixed list. Switching its editing
                        // control to DropDown lets the user type a bare code, and CellEndEdit then
                        // resolves it.
                        comboBox.DropDownStyle = ComboBoxStyle.DropDown;
                        comboBox.AutoCompleteMode = AutoCompleteMode.Suggest;
                        comboBox.AutoCompleteSource = AutoCompleteSource.ListItems;
                        comboBox.Font = new Font("微软雅黑", 9F);
                    }
                }
            };

            // 科目编码变化时自动更新科目名称
            entryGrid.CellEndEdit += (s, e) =>
            {
                if (e.RowIndex >= 0 && e.ColumnIndex == entryGrid.Columns["AccountCode"].Index)
                {
                    var row = entryGrid.Rows[e.RowIndex];
                    var column = entryGrid.Columns["AccountCode"] as System.Windows.Forms.DataGridViewComboBoxColumn;
                    // The value is read after editing ends, so it is either a chosen "code - name"
                    // item or the text the user typed.
                    string selectedCode = row.Cells["AccountCode"].Value?.ToString() ?? "";

                    if (string.IsNullOrEmpty(selectedCode))
                    {
                        row.Cells["AccountName"].Value = "";
                        return;
                    }

                    // The index must be greater than 0, so a string that starts with " - " is
                    // treated as a bare code. Example: "1001 - Cash" gives an index of 4, and
                    // Substring(7) gives "Cash".
                    int dashIndex = selectedCode.IndexOf(" - ");
                    if (dashIndex > 0)
                    {
                        string name = selectedCode.Substring(dashIndex + 3);
                        row.Cells["AccountName"].Value = name;
                    }
                    else
                    {
                        // A typed bare code is looked up in FS_Accounts. A match rewrites the cell
                        // to the full "code - name" form and adds that text as an item, so the
                        // cell value stays valid. No match blanks the name but keeps the typed
                        // code.
                        var ds = Services.FinanceDatabaseService.Instance.QueryDataTable(
                            "SELECT * FROM FS_Accounts WHERE Code=@c", new { c = selectedCode });
                        if (ds.Rows.Count > 0)
                        {
                            string name = ds.Rows[0]["Name"]?.ToString() ?? "";
                            string comboText = selectedCode + " - " + name;
                            if (!column.Items.Contains(comboText))
                                column.Items.Add(comboText);
                            row.Cells["AccountCode"].Value = comboText;
                            row.Cells["AccountName"].Value = name;
                        }
                        else
                        {
                            row.Cells["AccountName"].Value = "";
                        }
                    }
                }
            };

            form.Controls.Add(entryGrid);

            // 底部
            var btnPanel = new System.Windows.Forms.Panel { Dock = DockStyle.Bottom, Height = 70, BackColor = Color.White };
            // Both total labels start at 0.00, and no shown code changes them.
            var lblDebit = new System.Windows.Forms.Label { Text = "借方合计: 0.00", Font = new Font("微软雅黑", 10, FontStyle.Bold), ForeColor = Color.FromArgb(24, 56, 96), AutoSize = true, Location = new Point(20, 25) };
            var lblCredit = new System.Windows.Forms.Label { Text = "贷方合计: 0.00", Font = new Font("微软雅黑", 10, FontStyle.Bold), ForeColor = Color.FromArgb(216, 67, 21), AutoSize = true, Location = new Point(180, 25) };

            var btnSave = new System.Windows.Forms.Button
            {
                Text = "保存修改", Size = new Size(100, 36),
                BackColor = Color.FromArgb(24, 56, 96), ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat, Font = new Font("微软雅黑", 10, FontStyle.Bold),
                Cursor = Cursors.Hand, Anchor = AnchorStyles.Right
            };
            btnSave.FlatAppearance.BorderSize = 0;
            // The X position is computed from btnPanel's width at this moment, before the panel is
            // docked into the form. The Right anchor then keeps that gap from the right edge as
            // the panel resizes.
            btnSave.Location = new Point(btnPanel.Width - btnSave.Width - 140, 18);
            btnSave.Click += (s, e) =>
            {
                try
                {
                    var entries = new System.Collections.Generic.List<dynamic>();
                    bool hasError = false;
                    decimal totalDebit = 0, totalCredit = 0;

                    // Rows are processed in grid order. The first row whose account cannot be
                    // found stops the whole save with one error message.
                    foreach (System.Windows.Forms.DataGridViewRow r in entryGrid.Rows)
                    {
                        string comboValue = r.Cells["AccountCode"].Value?.ToString() ?? "";
                        if (string.IsNullOrWhiteSpace(comboValue)) continue;

                        // 从组合值中提取科目编码
                        string code = comboValue;
                        // Example: "1001 - Cash" gives the code "1001". A value without " - " is
                        // used as the code unchanged.
                        int dashIndex = comboValue.IndexOf(" - ");
                        if (dashIndex > 0)
                        {
                            code = comboValue.Substring(0, dashIndex);
                        }

                        // decimal.TryParse with default styles accepts the thousands separators
                        // produced by N2. Text that fails to parse, or an empty cell, counts as 0.
                        decimal debit; decimal.TryParse(r.Cells["Debit"].Value?.ToString(), out debit);
                        decimal credit; decimal.TryParse(r.Cells["Credit"].Value?.ToString(), out credit);
                        // Lines with both amounts at 0 are skipped, like lines with no account, so
                        // blank grid rows do not count as entries.
                        if (debit == 0 && credit == 0) continue;

                        // Totals are added before the account check. This does not matter in
                        // practice, because a failed lookup ends the save anyway.
                        totalDebit += debit; totalCredit += credit;

                        var ds = Services.FinanceDatabaseService.Instance.QueryDataTable("SELECT Id FROM FS_Accounts WHERE Code=@c", new { c = code });
                        if (ds.Rows.Count == 0)
                        { System.Windows.Forms.MessageBox.Show($"科目编码 {code} 不存在", "错误", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error); hasError = true; break; }

                        entries.Add(new
                        {
                            AccountId = Convert.ToInt32(ds.Rows[0]["Id"]),
                            CounterName = "",
                            CounterAccountId = (int?)null,
                            Summary = r.Cells["Summary"].Value?.ToString() ?? txtSum.Text,
                            Debit = (decimal?)debit, Credit = (decimal?)credit
                        });
                    }

                    if (hasError) return;
                    if (entries.Count == 0) { System.Windows.Forms.MessageBox.Show("请至少填写一条分录", "提示", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning); return; }
                    // Exact decimal equality is required. Example: a debit of 100.00 against a
                    // credit of 99.99 is rejected with both totals shown.
                    if (totalDebit != totalCredit)
                    { System.Windows.Forms.MessageBox.Show($"借贷不平衡！借方 {totalDebit:N2}，贷方 {totalCredit:N2}", "错误", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error); return; }

                    // The header fields and the collected entry list are passed together in one
                    // call, with the date formatted as yyyy-MM-dd. An exception from this call, or
                    // from any earlier step, falls into the catch below and leaves the dialog
                    // open.
                    Services.FinanceDatabaseService.Instance.UpdateVoucher(
                        id,
                        txtNo.Text,
                        dtpDate.Value.ToString("yyyy-MM-dd"),
                        cboType.SelectedItem?.ToString() ?? "记账",
                        txtSum.Text,
                        entries);

                    ShowToast("凭证修改成功");
                    form.Close();
                    // The list is reloaded after the dialog is closed, so it shows the saved
                    // voucher.
                    LoadReviewVouchers();
                }
                catch (Exception ex) { System.Windows.Forms.MessageBox.Show($"保存失败：{ex.Message}", "错误", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error); }
            };

            var btnCancel = new System.Windows.Forms.Button
            {
                Text = "取消", Size = new Size(80, 36),
                FlatStyle = FlatStyle.Flat, Font = new Font("微软雅黑", 10),
                Cursor = Cursors.Hand, Anchor = AnchorStyles.Right
            };
            btnCancel.FlatAppearance.BorderSize = 0;
            btnCancel.Location = new Point(btnPanel.Width - btnCancel.Width - 30, 18);
            btnCancel.Click += (s, e) => form.Close();

            btnPanel.Controls.AddRange(new Control[] { lblDebit, lblCredit, btnSave, btnCancel });
            form.Controls.Add(btnPanel);

            // ShowDialog blocks until the dialog closes, whether by Save, Cancel or the window's
            // close box. Only Save writes anything.
            form.ShowDialog(this);
        }
    }
}
