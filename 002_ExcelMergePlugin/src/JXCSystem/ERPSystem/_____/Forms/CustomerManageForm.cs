/*
 * A WinForms user control that lists, searches, creates, edits and deletes customer records
 * through DatabaseService.Instance. The constructor builds a three-row layout: a header with
 * search and action buttons, a collapsible edit panel, and a grid. The grid is then filled. Shared
 * state runs through editingId: LoadCustomerForEdit sets it to the chosen customer's Id, ClearEdit
 * resets it to 0, and BtnSave_Click passes it as the saved Customer's Id and uses it to choose the
 * logged action. A successful save clears the fields, collapses the panel and reloads the grid.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.Models;
using JXCSystem.ERPSystem.Services;

namespace JXCSystem.ERPSystem.进销存系统.Forms
{
    public class CustomerManageForm : UserControl
    {
        /// <summary>
        /// Only its Username is read, for the action log written after each save.
        /// </summary>
        private readonly User _currentUser;
        private ModernDataGridView grid;
        private Panel editPanel;
        private TextBox txtSearch;
        /// <summary>
        /// 0 while entering a new customer; otherwise the Id of the customer loaded into the edit
        /// panel.
        /// </summary>
        private int editingId = 0;

        /// <summary>
        /// Assigned through the out parameter of AddEditField in InitializeUI, so they are null
        /// until that method runs.
        /// </summary>
        private TextBox txtCode, txtName, txtShort, txtContact, txtPhone, txtEmail;
        private TextBox txtAddr, txtTax, txtBank, txtAccount, txtType, txtRegion, txtNotes;
        private NumericUpDown numCredit, numRating;

        private TableLayoutPanel mainLayout;

        public CustomerManageForm(User currentUser)
        {
            _currentUser = currentUser;
            this.BackColor = JXCSystem.ERPSystem.Utils.ThemeColors.BgMain;
            // InitializeUI must run first because LoadCustomers writes into grid, which only
            // exists after the layout is built.
            InitializeUI();
            LoadCustomers();
        }

        private void InitializeUI()
        {
            this.AutoScroll = true;

            mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = JXCSystem.ERPSystem.Utils.ThemeColors.BgMain,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            // Rows are the 110 px header, the edit panel (0 px while hidden) and the grid taking
            // all remaining height.
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // ===== 标题栏 =====
            var titlePanel = new Panel { Dock = DockStyle.Fill, BackColor = JXCSystem.ERPSystem.Utils.ThemeColors.BgMain };
            var lblTitle = new Label { Text = "客户管理", Font = new Font("微软雅黑", 15, FontStyle.Bold), ForeColor = JXCSystem.ERPSystem.Utils.ThemeColors.TextPrimary, Location = new Point(15, 8), Size = new Size(300, 30), BackColor = Color.Transparent };
            titlePanel.Controls.Add(lblTitle);
            var lblSub = new Label { Text = "管理客户信息、信用额度、联系方式等", Font = new Font("微软雅黑", 9F), ForeColor = JXCSystem.ERPSystem.Utils.ThemeColors.TextSecondary, Location = new Point(15, 38), Size = new Size(500, 18), BackColor = Color.Transparent };
            titlePanel.Controls.Add(lblSub);

            txtSearch = new TextBox { Font = new Font("微软雅黑", 10F), Size = new Size(200, 28), Location = new Point(15, 68), BorderStyle = BorderStyle.FixedSingle, BackColor = JXCSystem.ERPSystem.Utils.ThemeColors.BgInput, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            // Fires on every keystroke, so each typed character re-queries the database and
            // rebuilds the grid.
            txtSearch.TextChanged += (s, e) => LoadCustomers();
            titlePanel.Controls.Add(txtSearch);

            var btnAdd = new ModernButton { Text = "+ 新增客户", Style = ModernButton.ButtonStyle.Accent, Size = new Size(120, 32), Location = new Point(225, 66), Font = new Font("微软雅黑", 9F) };
            // ClearEdit runs first so editingId returns to 0 and the next save is logged as a
            // create rather than reusing a previously edited record's Id.
            btnAdd.Click += (s, e) => { ClearEdit(); ShowEditPanel(); };
            titlePanel.Controls.Add(btnAdd);

            var btnRefresh = new ModernButton { Text = "刷新", Style = ModernButton.ButtonStyle.Accent, Size = new Size(80, 32), Location = new Point(355, 66), Font = new Font("微软雅黑", 9F) };
            btnRefresh.Click += (s, e) => LoadCustomers();
            titlePanel.Controls.Add(btnRefresh);

            var btnExport = new ModernButton { Text = "导出Excel", Style = ModernButton.ButtonStyle.Primary, Size = new Size(90, 32), Location = new Point(445, 66), Font = new Font("微软雅黑", 9F) };
            // The grid itself is handed over, so its rows hold the currently filtered,
            // display-formatted values built in LoadCustomers (star ratings, N2 credit strings).
            btnExport.Click += (s, e) => JXCSystem.ERPSystem.Utils.ExcelExportHelper.ExportDataGridView(grid, "客户清单", "客户列表");
            titlePanel.Controls.Add(btnExport);

            mainLayout.Controls.Add(titlePanel, 0, 0);

            // ===== 编辑面板 =====
            editPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Visible = false, BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(10) };
            var lblFormTitle = new Label { Text = "客户信息", Font = new Font("微软雅黑", 11, FontStyle.Bold), Location = new Point(15, 8), Size = new Size(200, 24), BackColor = Color.Transparent };
            editPanel.Controls.Add(lblFormTitle);

            // Running y position for the form rows, stepping 38 px per row: 42, 80, 118, 156
            // (address), 194, 232, 270 (region/credit/rating), then 312 for notes and 382 for the
            // buttons.
            int ey = 42;
            AddEditField(editPanel, "客户编码:", 15, ey, 80, out txtCode, 175, 28);
            AddEditField(editPanel, "客户名称:", 340, ey, 80, out txtName, 175, 28);
            ey += 38;
            AddEditField(editPanel, "简称:", 15, ey, 80, out txtShort, 175, 28);
            AddEditField(editPanel, "联系人:", 340, ey, 80, out txtContact, 175, 28);
            ey += 38;
            AddEditField(editPanel, "电话:", 15, ey, 80, out txtPhone, 175, 28);
            AddEditField(editPanel, "邮箱:", 340, ey, 80, out txtEmail, 175, 28);
            ey += 38;
            // The wider 500 px input runs from x 95 to 595, spanning both field columns.
            AddEditField(editPanel, "地址:", 15, ey, 80, out txtAddr, 500, 28);
            ey += 38;
            AddEditField(editPanel, "税号:", 15, ey, 80, out txtTax, 175, 28);
            AddEditField(editPanel, "开户行:", 340, ey, 80, out txtBank, 175, 28);
            ey += 38;
            AddEditField(editPanel, "银行账号:", 15, ey, 80, out txtAccount, 175, 28);
            AddEditField(editPanel, "客户类型:", 340, ey, 80, out txtType, 175, 28);
            ey += 38;
            AddEditField(editPanel, "区域:", 15, ey, 80, out txtRegion, 175, 28);
            var lblCredit = new Label { Text = "信用额度:", Font = new Font("微软雅黑", 9F), Location = new Point(340, ey + 4), Size = new Size(80, 24), TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent };
            editPanel.Controls.Add(lblCredit);
            // Minimum stays at the default 0, so credit is limited to 0–99,999,999.99; assigning a
            // Value outside this range throws ArgumentOutOfRangeException.
            numCredit = new NumericUpDown { Font = new Font("微软雅黑", 9F), Size = new Size(100, 28), Location = new Point(420, ey + 2), DecimalPlaces = 2, Maximum = 99999999 };
            editPanel.Controls.Add(numCredit);
            var lblRating = new Label { Text = "评级:", Font = new Font("微软雅黑", 9F), Location = new Point(480, ey + 4), Size = new Size(40, 24), TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent };
            editPanel.Controls.Add(lblRating);
            // Range 1–5 with default 3; ClearEdit restores the same default.
            numRating = new NumericUpDown { Font = new Font("微软雅黑", 9F), Size = new Size(135, 28), Location = new Point(520, ey + 2), Minimum = 1, Maximum = 5, Value = 3 };
            editPanel.Controls.Add(numRating);
            ey += 42;
            var lblNote = new Label { Text = "备注:", Font = new Font("微软雅黑", 9F), Location = new Point(15, ey + 4), Size = new Size(80, 24), BackColor = Color.Transparent };
            editPanel.Controls.Add(lblNote);
            txtNotes = new TextBox { Font = new Font("微软雅黑", 9F), Size = new Size(660, 60), Location = new Point(95, ey + 2), BorderStyle = BorderStyle.FixedSingle, Multiline = true, ScrollBars = ScrollBars.Vertical };
            editPanel.Controls.Add(txtNotes);
            ey += 70;

            var btnSave = new ModernButton { Text = "保存", Style = ModernButton.ButtonStyle.Accent, Size = new Size(100, 34), Location = new Point(95, ey), Font = new Font("微软雅黑", 10F) };
            btnSave.Click += BtnSave_Click;
            editPanel.Controls.Add(btnSave);
            var btnCancel = new ModernButton { Text = "取消", Style = ModernButton.ButtonStyle.Accent, Size = new Size(100, 34), Location = new Point(210, ey), Font = new Font("微软雅黑", 10F) };
            // Clearing after hiding also resets editingId to 0, so abandoning an edit leaves no
            // record selected for the next save.
            btnCancel.Click += (s, e) => { HideEditPanel(); ClearEdit(); };
            editPanel.Controls.Add(btnCancel);

            mainLayout.Controls.Add(editPanel, 0, 1);

            // ===== 数据表格 =====
            grid = new ModernDataGridView { Dock = DockStyle.Fill };
            // The first argument is the column name used by Cells["Id"] lookups; the order of
            // Columns.Add must match the argument order of Rows.Add in LoadCustomers.
            grid.Columns.Add("Id", "ID");
            grid.Columns.Add("CustomerCode", "编码");
            grid.Columns.Add("CustomerName", "名称");
            grid.Columns.Add("ContactPerson", "联系人");
            grid.Columns.Add("Phone", "电话");
            grid.Columns.Add("CustomerType", "类型");
            grid.Columns.Add("Region", "区域");
            grid.Columns.Add("CreditLimit", "信用额度");
            grid.Columns.Add("Rating", "评级");
            grid.Columns.Add("CreatedAt", "创建时间");
            // Header cells report RowIndex -1, so the check ignores double-clicks on column
            // headers.
            grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) LoadCustomerForEdit(Convert.ToInt32(grid.Rows[e.RowIndex].Cells["Id"].Value)); };
            ContextMenuStrip ctx = new ContextMenuStrip();
            // Only the first selected row is acted on.
            ctx.Items.Add("编辑", null, (s, e) => { if (grid.SelectedRows.Count > 0) LoadCustomerForEdit(Convert.ToInt32(grid.SelectedRows[0].Cells["Id"].Value)); });
            // Deletion happens only after a Yes answer, and the grid is reloaded with the current
            // search text so the removed row disappears.
            ctx.Items.Add("删除", null, (s, e) => { if (grid.SelectedRows.Count > 0 && MessageBox.Show("确定删除？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) { DatabaseService.Instance.DeleteCustomer(Convert.ToInt32(grid.SelectedRows[0].Cells["Id"].Value)); LoadCustomers(); } });
            grid.ContextMenuStrip = ctx;
            mainLayout.Controls.Add(grid, 0, 2);

            this.Controls.Add(mainLayout);
        }

        private void ShowEditPanel()
        {
            editPanel.Visible = true;
            // 520 px leaves room for the buttons, which end at y 416 (382 + 34).
            mainLayout.RowStyles[1] = new RowStyle(SizeType.Absolute, 520);
        }

        private void HideEditPanel()
        {
            editPanel.Visible = false;
            mainLayout.RowStyles[1] = new RowStyle(SizeType.Absolute, 0);
        }

        /// <summary>
        /// The input is placed directly after its label. For example, lblX 340 with lblWidth 80
        /// puts the TextBox at x 420. The label sits 2 px lower than the box so their text lines
        /// up.
        /// </summary>
        private void AddEditField(Panel p, string label, int lblX, int y, int lblWidth, out TextBox tb, int inputWidth = 175, int inputHeight = 28)
        {
            p.Controls.Add(new Label { Text = label, Font = new Font("微软雅黑", 9F), Location = new Point(lblX, y + 4), Size = new Size(lblWidth, 24), TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent });
            tb = new TextBox { Font = new Font("微软雅黑", 9F), Size = new Size(inputWidth, inputHeight), Location = new Point(lblX + lblWidth, y + 2), BorderStyle = BorderStyle.FixedSingle, BackColor = JXCSystem.ERPSystem.Utils.ThemeColors.BgInput };
            p.Controls.Add(tb);
        }

        private void LoadCustomers()
        {
            // Clearing first stops rows from piling up across reloads.
            grid.Rows.Clear();
            // The null-conditionals pass null when txtSearch is not yet created. An empty box
            // passes an empty string after Trim.
            var data = DatabaseService.Instance.GetAllCustomers(txtSearch?.Text?.Trim());
            foreach (var c in data)
            {
                // PadLeft repeats the one-char star up to Rating characters: 3 gives three stars,
                // and 1 or 0 leaves one star. Credit 12345.6 formats as "12,345.60" under N2, with
                // separators following the current culture.
                grid.Rows.Add(c.Id, c.CustomerCode, c.CustomerName, c.ContactPerson, c.Phone, c.CustomerType, c.Region, c.CreditLimit.ToString("N2"), "⭐".PadLeft(c.Rating, '⭐'), c.CreatedAt.ToString("yyyy-MM-dd"));
            }
        }

        private void LoadCustomerForEdit(int id)
        {
            // The full unfiltered list is fetched and searched by Id. If no customer matches,
            // nothing changes and the panel is not shown.
            var customers = DatabaseService.Instance.GetAllCustomers(null);
            var c = System.Linq.Enumerable.FirstOrDefault(customers, x => x.Id == id);
            if (c != null)
            {
                editingId = c.Id;
                txtCode.Text = c.CustomerCode;
                txtName.Text = c.CustomerName;
                txtShort.Text = c.ShortName;
                txtContact.Text = c.ContactPerson;
                txtPhone.Text = c.Phone;
                txtEmail.Text = c.Email;
                txtAddr.Text = c.Address;
                txtTax.Text = c.TaxNumber;
                txtBank.Text = c.BankName;
                txtAccount.Text = c.BankAccount;
                txtType.Text = c.CustomerType;
                txtRegion.Text = c.Region;
                // Both assignments throw if the stored value lies outside the NumericUpDown range
                // (0–99,999,999 for credit, 1–5 for rating).
                numCredit.Value = c.CreditLimit;
                numRating.Value = c.Rating;
                txtNotes.Text = c.Notes;
                ShowEditPanel();
            }
        }

        /// <summary>
        /// Restores the same defaults the controls start with: empty text, credit 0, rating 3, and
        /// no customer being edited.
        /// </summary>
        private void ClearEdit()
        {
            editingId = 0;
            txtCode.Text = txtName.Text = txtShort.Text = txtContact.Text = txtPhone.Text = txtEmail.Text = "";
            txtAddr.Text = txtTax.Text = txtBank.Text = txtAccount.Text = txtType.Text = txtRegion.Text = txtNotes.Text = "";
            numCredit.Value = 0;
            numRating.Value = 3;
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            // Only code and name are required; whitespace-only input counts as empty. The panel
            // stays open with the entered values intact.
            if (string.IsNullOrWhiteSpace(txtCode.Text) || string.IsNullOrWhiteSpace(txtName.Text))
            {
                MessageBox.Show("编码和名称为必填");
                return;
            }
            try
            {
                // All text is trimmed before saving. Id carries editingId, so 0 marks a new record
                // and any other value the customer loaded for editing.
                var c = new Customer
                {
                    Id = editingId,
                    CustomerCode = txtCode.Text.Trim(),
                    CustomerName = txtName.Text.Trim(),
                    ShortName = txtShort.Text.Trim(),
                    ContactPerson = txtContact.Text.Trim(),
                    Phone = txtPhone.Text.Trim(),
                    Email = txtEmail.Text.Trim(),
                    Address = txtAddr.Text.Trim(),
                    TaxNumber = txtTax.Text.Trim(),
                    BankName = txtBank.Text.Trim(),
                    BankAccount = txtAccount.Text.Trim(),
                    CreditLimit = numCredit.Value,
                    CustomerType = txtType.Text.Trim(),
                    Region = txtRegion.Text.Trim(),
                    Rating = (int)numRating.Value,
                    Notes = txtNotes.Text.Trim()
                };
                DatabaseService.Instance.SaveCustomer(c);
                // This must run before ClearEdit, because it reads editingId to choose between
                // "Create"/新增 and "Update"/编辑.
                DatabaseService.Instance.LogAction(_currentUser.Username, editingId == 0 ? "Create" : "Update", "客户管理", (editingId == 0 ? "新增" : "编辑") + "客户:" + c.CustomerCode);
                // Reached only when both calls succeed, so after a failure the panel keeps the
                // user's input for another attempt.
                ClearEdit();
                HideEditPanel();
                LoadCustomers();
            }
            catch (Exception ex)
            {
                // Covers exceptions from both SaveCustomer and LogAction, showing only the
                // exception message.
                MessageBox.Show("保存失败: " + ex.Message);
            }
        }
    }
}
