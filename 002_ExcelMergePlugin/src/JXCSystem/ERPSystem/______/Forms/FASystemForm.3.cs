/*
 * Builds two pages of the finance form: opening-balance entry and finance-user management. The
 * opening page lists every leaf account with its period-1 debit and credit for a chosen year in an
 * editable grid, and saving writes each row back through FinanceDatabaseService. The user page
 * shows users in a grid with an action column, and offers add and export buttons and a modal
 * create/edit dialog. Every change on the user page ends by reloading the grid. Both load methods
 * do nothing until the matching Build method has assigned openingGrid or userGrid.
 */
#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Dapper;
using JXCSystem.ERPSystem.财务软件系统.Services;
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.Utils;

namespace JXCSystem.ERPSystem.财务软件系统.Forms
{
    public partial class FASystemForm : Form
    {
        #region 期初余额

        /// <summary>
        /// Creates the opening-balance page and fills its grid for the current year. The grid is
        /// added first, then the toolbar, then the title. WinForms docks the last-added control
        /// outermost, so the title sits on top, the toolbar below it, and the grid fills the rest.
        /// </summary>
        private Panel BuildOpeningPanel()
        {
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain, Padding = new Padding(20) };

            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 50, BackColor = Color.White, WrapContents = false, Padding = new Padding(15, 8, 15, 8) };
            toolbar.Controls.Add(new Label { Text = "年度:", AutoSize = true, Location = new Point(30, 10) });

            var cboYear = new ComboBox { Width = 100, DropDownStyle = ComboBoxStyle.DropDownList };
            int currentYear = DateTime.Now.Year;
            // Lists years from next year down to five years back, newest first: for year Y that is
            // Y+1 … Y-5, seven items.
            for (int y = currentYear + 1; y >= currentYear - 5; y--) cboYear.Items.Add(y.ToString());
            cboYear.SelectedItem = currentYear.ToString();

            var btnLoad = new ModernButton { Text = "加载", Style = ModernButton.ButtonStyle.Primary, Size = new Size(75, 30), Margin = new Padding(10, 0, 10, 0) };
            // Both buttons read the combo's selected year when clicked, so Load and Save always
            // work on the same year.
            btnLoad.Click += (s, e) => LoadOpeningBalances(cboYear.SelectedItem?.ToString());
            var btnSave = new ModernButton { Text = "保存", Style = ModernButton.ButtonStyle.Success, Size = new Size(75, 30), Margin = new Padding(0, 0, 10, 0) };
            btnSave.Click += (s, e) => SaveOpeningBalances(cboYear.SelectedItem?.ToString());
            toolbar.Controls.AddRange(new Control[] { cboYear, btnLoad, btnSave });

            openingGrid = new ModernDataGridView { Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0), AutoGenerateColumns = false };
            openingGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Code", HeaderText = "科目编码", FillWeight = 20 });
            openingGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "科目名称", FillWeight = 35 });
            openingGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Direction", HeaderText = "方向", FillWeight = 10 });
            openingGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "OpeningDebit", HeaderText = "期初借方", FillWeight = 20 });
            openingGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "OpeningCredit", HeaderText = "期初贷方", FillWeight = 20 });
            openingGrid.AllowUserToAddRows = false; openingGrid.AllowUserToDeleteRows = false;
            openingGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; openingGrid.EditMode = DataGridViewEditMode.EditOnEnter;
            // The whole grid is left editable. Save finds each row's account by the text in its
            // Code cell, so that cell decides which account gets written.
            openingGrid.ReadOnly = false;
            openingGrid.Columns["OpeningDebit"].ReadOnly = false;
            openingGrid.Columns["OpeningCredit"].ReadOnly = false;
            foreach (DataGridViewColumn c in openingGrid.Columns)
            {
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                c.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                c.HeaderCell.Style.BackColor = FinancePrimaryLight;
                c.HeaderCell.Style.ForeColor = FinancePrimaryDark;
                c.HeaderCell.Style.Font = new Font("微软雅黑", 9.0f, FontStyle.Bold);
            }
            panel.Controls.Add(openingGrid);
            panel.Controls.Add(toolbar);

            var lblTitle = new Label { Text = "期初余额录入", Font = new Font("微软雅黑", 16, FontStyle.Bold), ForeColor = ThemeColors.TextPrimary, AutoSize = true, Dock = DockStyle.Top, Height = 45, Padding = new Padding(0, 10, 0, 0) };
            panel.Controls.Add(lblTitle);

            // Fills the grid right away for the year preselected in the combo. openingGrid has
            // been assigned just above, so the null guard in LoadOpeningBalances passes.
            LoadOpeningBalances(currentYear.ToString());
            return panel;
        }

        /// <summary>
        /// Replaces the grid rows with one row per leaf account, ordered by code. The LEFT JOIN
        /// keeps accounts that have no opening-balance record for the year; their debit and credit
        /// cells stay empty. Only period 1 is read. If the query throws, the exception is swallowed
        /// and the grid keeps whatever rows were added. ResumeLayout follows the catch, so it runs
        /// in both cases.
        /// </summary>
        private void LoadOpeningBalances(string year)
        {
            if (openingGrid == null) return;
            openingGrid.SuspendLayout();
            openingGrid.Rows.Clear();
            try
            {
                var dt = FinanceDatabaseService.Instance.QueryDataTable(
                    @"SELECT a.Id, a.Code, a.Name, a.Direction, ob.OpeningDebit, ob.OpeningCredit
                      FROM FS_Accounts a
                      LEFT JOIN FS_OpeningBalance ob ON ob.AccountId=a.Id AND ob.Year=@y AND ob.Period=1
                      WHERE a.IsLeaf=1
                      ORDER BY a.Code", new { y = year });

                foreach (DataRow row in dt.Rows)
                {
                    // A Direction of 1 is shown as debit (借); any other value is shown as credit
                    // (贷).
                    string dir = Convert.ToInt32(row["Direction"]) == 1 ? "借" : "贷";
                    // Amounts are shown with thousands separators and two decimals, for example
                    // 1234.5 becomes "1,234.50".
                    string od = row["OpeningDebit"] != DBNull.Value ? Convert.ToDecimal(row["OpeningDebit"]).ToString("N2") : "";
                    string oc = row["OpeningCredit"] != DBNull.Value ? Convert.ToDecimal(row["OpeningCredit"]).ToString("N2") : "";
                    openingGrid.Rows.Add(
                        row["Code"]?.ToString() ?? "",
                        row["Name"]?.ToString() ?? "",
                        dir,
                        od,
                        oc);
                }
            }
            catch { }
            openingGrid.ResumeLayout();
        }

        /// <summary>
        /// Writes every grid row as the period-1 opening balance of the given year. The toast
        /// appears only if all rows were saved. An exception stops the loop, so rows before it stay
        /// saved and a message box reports the error.
        /// </summary>
        private void SaveOpeningBalances(string year)
        {
            if (openingGrid == null) return;
            try
            {
                using (var conn = FinanceDatabaseService.Instance.GetConnection())
                {
                    conn.Open();
                    foreach (DataGridViewRow row in openingGrid.Rows)
                    {
                        string code = row.Cells["Code"].Value?.ToString() ?? "";
                        // decimal.TryParse with default styles accepts the thousands separators
                        // added by the "N2" format, so "1,234.50" reads back as 1234.50. An empty
                        // or unparsable cell leaves 0, and that zero is saved.
                        decimal od; decimal.TryParse(row.Cells["OpeningDebit"].Value?.ToString(), out od);
                        decimal oc; decimal.TryParse(row.Cells["OpeningCredit"].Value?.ToString(), out oc);
                        // Looks up the account id one row at a time on the open connection. A row
                        // whose code matches no account is skipped without notice.
                        var accId = conn.Query("SELECT Id FROM FS_Accounts WHERE Code=@c", new { c = code }).FirstOrDefault();
                        if (accId != null)
                            FinanceDatabaseService.Instance.SaveOpeningBalance(Convert.ToInt32(accId.Id), year, 1, od, oc);
                    }
                }
                ShowToast("期初余额保存成功");
            }
            catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        #endregion

        #region 用户权限管理

        /// <summary>
        /// Creates the user page: a hidden Id column used for lookups, an Action column read on
        /// click, an add button that opens the dialog with no id, and an export of the visible
        /// grid.
        /// </summary>
        private Panel BuildUserPermissionPanel()
        {
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain, Padding = new Padding(20) };

            userGrid = new ModernDataGridView { Dock = DockStyle.Fill, Margin = new Padding(0, 10, 0, 0), AutoGenerateColumns = false };
            ConfigureGrid(userGrid, Tuple.Create("Id", "ID"), Tuple.Create("Username", "用户名"), Tuple.Create("RealName", "姓名"), Tuple.Create("Role", "角色"), Tuple.Create("IsActiveText", "状态"), Tuple.Create("Action", "操作"));
            userGrid.Columns["Id"].Visible = false; userGrid.Columns["Action"].ReadOnly = false;
            panel.Controls.Add(userGrid);

            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 50, BackColor = Color.White, WrapContents = false, Padding = new Padding(15, 8, 15, 8) };
            var btnAdd = new ModernButton { Text = "+ 新增用户", Style = ModernButton.ButtonStyle.Success, Size = new Size(100, 32), Margin = new Padding(0, 0, 10, 0) };
            btnAdd.Click += (s, e) => ShowUserDialog(null);
            bar.Controls.Add(btnAdd);
            var btnExp = new ModernButton { Text = "导出Excel", Style = ModernButton.ButtonStyle.Outline, Size = new Size(90, 32) };
            btnExp.Click += (s, e) => ExcelExportHelper.ExportDataGridView(userGrid, "财务用户", "");
            bar.Controls.Add(btnExp);
            panel.Controls.Add(bar);

            var lblTitle = new Label { Text = "用户权限管理", Font = new Font("微软雅黑", 16, FontStyle.Bold), ForeColor = ThemeColors.TextPrimary, AutoSize = true, Dock = DockStyle.Top, Height = 45, Padding = new Padding(0, 10, 0, 0) };
            panel.Controls.Add(lblTitle);

            // Fills the grid before the click handler is attached. The handler only reacts to
            // later clicks, so the order does not matter.
            LoadFinanceUsers();

            userGrid.CellContentClick += (s, e) =>
            {
                // A RowIndex of -1 means the header was clicked, so only data cells in the Action
                // column go on. The cell's text picks the operation.
                if (e.ColumnIndex == userGrid.Columns["Action"].Index && e.RowIndex >= 0)
                {
                    string action = userGrid.Rows[e.RowIndex].Cells["Action"].Value?.ToString() ?? "";
                    int id = Convert.ToInt32(userGrid.Rows[e.RowIndex].Cells["Id"].Value);
                    if (action == "编辑") ShowUserDialog(id);
                    else if (action == "重置密码") { if (MessageBox.Show("确定重置密码为 123456？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) { FinanceDatabaseService.Instance.ResetFinanceUserPassword(id, "123456"); ShowToast("密码已重置"); } }
                    else if (action == "启用") FinanceDatabaseService.Instance.UpdateFinanceUser(id, null, null, true);
                    else if (action == "停用") FinanceDatabaseService.Instance.UpdateFinanceUser(id, null, null, false);
                    else if (action == "删除") { if (MessageBox.Show("确定删除此用户？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) FinanceDatabaseService.Instance.DeleteFinanceUser(id); }
                    // Reloads after every branch, including cancelled confirmations, so the grid
                    // always matches the database after a click.
                    LoadFinanceUsers();
                }
            };
            return panel;
        }

        /// <summary>
        /// Rebuilds the user grid from GetFinanceUsers. An IsActive of 1 shows as enabled (启用) and
        /// anything else as disabled (停用). Every row gets the edit (编辑) text in its Action column.
        /// Errors are swallowed like in the opening-balance load.
        /// </summary>
        private void LoadFinanceUsers()
        {
            if (userGrid == null) return;
            userGrid.SuspendLayout(); userGrid.Rows.Clear();
            try
            {
                var users = FinanceDatabaseService.Instance.GetFinanceUsers();
                foreach (DataRow row in users.Rows)
                {
                    int active = Convert.ToInt32(row["IsActive"]);
                    userGrid.Rows.Add(row["Id"], row["Username"]?.ToString() ?? "", row["RealName"]?.ToString() ?? "", row["Role"]?.ToString() ?? "", active == 1 ? "启用" : "停用", "编辑");
                }
            }
            catch { }
            userGrid.ResumeLayout();
        }

        /// <summary>
        /// Opens a modal dialog for creating a user when id is null, or editing one otherwise. In
        /// edit mode the username is locked and the password box is not used when saving.
        /// </summary>
        private void ShowUserDialog(int? id)
        {
            var dialog = new Form { Text = id.HasValue ? "编辑用户" : "新增用户", Width = 420, Height = 350, StartPosition = FormStartPosition.CenterParent, BackColor = Color.White, Font = new Font("微软雅黑", 9), MinimizeBox = false, MaximizeBox = false, FormBorderStyle = FormBorderStyle.FixedDialog };

            var lblUser = new Label { Text = "用户名:", Location = new Point(30, 35), AutoSize = true };
            var txtUser = new TextBox { Location = new Point(120, 32), Width = 250, BorderStyle = BorderStyle.FixedSingle };
            var lblPwd = new Label { Text = "密码:", Location = new Point(30, 70), AutoSize = true };
            var txtPwd = new TextBox { Location = new Point(120, 67), Width = 250, BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = true };
            var lblName = new Label { Text = "姓名:", Location = new Point(30, 105), AutoSize = true };
            var txtName = new TextBox { Location = new Point(120, 102), Width = 250, BorderStyle = BorderStyle.FixedSingle };
            var lblRole = new Label { Text = "角色:", Location = new Point(30, 140), AutoSize = true };
            var cboRole = new ComboBox { Location = new Point(120, 137), Width = 250, DropDownStyle = ComboBoxStyle.DropDownList };
            cboRole.Items.AddRange(new[] { "系统管理员", "主管", "操作员", "查看者" });
            // Index 2 is the operator role (操作员). It stays selected when creating a user, or when
            // the stored role matches no list item.
            cboRole.SelectedIndex = 2;
            var chkActive = new CheckBox { Text = "启用", Location = new Point(120, 175), Checked = true };

            if (id.HasValue)
            {
                try
                {
                    var dt = FinanceDatabaseService.Instance.QueryDataTable("SELECT * FROM FS_Users WHERE Id=@id", new { id = id.Value });
                    // Fills the fields from the stored user. The role is picked by comparing item
                    // text with the stored string, and a null role is treated as operator.
                    if (dt.Rows.Count > 0) { var r = dt.Rows[0]; txtUser.Text = r["Username"]?.ToString() ?? ""; txtUser.ReadOnly = true; txtName.Text = r["RealName"]?.ToString() ?? ""; string role = r["Role"]?.ToString() ?? "操作员"; for (int i = 0; i < cboRole.Items.Count; i++) if (cboRole.Items[i].ToString() == role) { cboRole.SelectedIndex = i; break; } chkActive.Checked = Convert.ToInt32(r["IsActive"]) == 1; }
                }
                catch { }
            }

            dialog.Controls.AddRange(new Control[] { lblUser, txtUser, lblPwd, txtPwd, lblName, txtName, lblRole, cboRole, chkActive });

            var btnSave = new Button { Text = "保存", Location = new Point(170, 230), Size = new Size(100, 38), BackColor = FinancePrimary, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("微软雅黑", 10, FontStyle.Bold), Cursor = Cursors.Hand };
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.Click += (s, ev) =>
            {
                try
                {
                    // Only creation checks for a username and password. On success the grid is
                    // reloaded before the dialog closes. On any exception the dialog stays open
                    // with the error shown.
                    if (id.HasValue)
                    {
                        FinanceDatabaseService.Instance.UpdateFinanceUser(id.Value, txtName.Text, cboRole.SelectedItem?.ToString() ?? "", chkActive.Checked);
                        ShowToast("更新成功");
                    }
                    else
                    {
                        if (string.IsNullOrWhiteSpace(txtUser.Text) || string.IsNullOrWhiteSpace(txtPwd.Text))
                        { MessageBox.Show("请填写用户名和密码", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                        FinanceDatabaseService.Instance.CreateFinanceUser(txtUser.Text, txtPwd.Text, txtName.Text, cboRole.SelectedItem?.ToString() ?? "");
                        ShowToast("新增成功");
                    }
                    LoadFinanceUsers(); dialog.Close();
                }
                catch (Exception ex) { MessageBox.Show("保存失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error); }
            };
            var btnCancel = new Button { Text = "取消", Location = new Point(290, 230), Size = new Size(100, 38), FlatStyle = FlatStyle.Flat, Font = new Font("微软雅黑", 10), Cursor = Cursors.Hand };
            btnCancel.FlatAppearance.BorderSize = 0;
            btnCancel.Click += (s, ev) => dialog.Close();
            dialog.Controls.AddRange(new Control[] { btnSave, btnCancel });
            // Passing the form as owner centres the dialog on it (CenterParent) and blocks the
            // form until the dialog closes.
            dialog.ShowDialog(this);
        }

        #endregion
    }
}
