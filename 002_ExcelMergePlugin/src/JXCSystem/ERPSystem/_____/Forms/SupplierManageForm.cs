/*
 * A user control for listing, searching, creating, editing and deleting supplier records through
 * DatabaseService.Instance. The constructor builds a three-row layout (a toolbar, a collapsible
 * edit panel and the grid) and then fills the grid. Each search keystroke, refresh, delete and
 * successful save reloads the grid from the database. Double-clicking a row or choosing Edit loads
 * that supplier into the edit fields and expands the panel, while New clears the fields first. The
 * shared editingId field carries which record is being edited from load to save, with 0 meaning a
 * new supplier.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Models;
using JXCSystem.ERPSystem.Services;
using JXCSystem.ERPSystem.Utils;
using JXCSystem.ERPSystem.Controls;

namespace JXCSystem.ERPSystem.进销存系统.Forms
{
    public class SupplierManageForm : UserControl
    {
        /// <summary>
        /// Only its Username is read, to attribute the audit log entry written after each save.
        /// </summary>
        private User _currentUser;
        private ModernDataGridView grid;
        private Panel editPanel;
        private TextBox txtSearch;
        /// <summary>
        /// Holds the Id of the supplier loaded into the edit fields, with 0 marking a new record.
        /// ClearEdit resets it to 0, and BtnSave_Click sends it as the Supplier Id and uses it to
        /// choose Create or Update for the log.
        /// </summary>
        private int editingId = 0;
        private TextBox txtCode, txtName, txtShort, txtContact, txtPhone, txtEmail, txtAddr, txtTax, txtBank, txtAccount, txtTerms, txtSupplyCat, txtNotes;
        private NumericUpDown numRating;
        private TableLayoutPanel mainLayout;

        public SupplierManageForm(User currentUser)
        {
            _currentUser = currentUser;
            BackColor = ThemeColors.BgMain;
            // The UI must exist before LoadSuppliers runs, because that method fills grid and
            // reads txtSearch.
            InitializeUI();
            LoadSuppliers();
        }

        private void InitializeUI()
        {
            AutoScroll = true;
            // Row 0 holds the toolbar at a fixed 110 px, row 1 holds the edit panel, and row 2
            // gives the grid the remaining height.
            mainLayout = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain, ColumnCount = 1, RowCount = 3, Padding = new Padding(0), Margin = new Padding(0) };
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));
            // The edit row starts at height 0 so the hidden panel takes no space. ShowEditPanel
            // and HideEditPanel switch this style between 520 and 0.
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // 工具栏
            var toolPanel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain };
            var lblTitle = new Label { Text = "供应商管理", Font = new Font("微软雅黑", 15f, FontStyle.Bold), ForeColor = ThemeColors.TextPrimary, Location = new Point(15, 8), Size = new Size(300, 30), BackColor = Color.Transparent };
            toolPanel.Controls.Add(lblTitle);
            var lblSub = new Label { Text = "管理供应商基础信息、联系方式、付款条件等", Font = new Font("微软雅黑", 9f), ForeColor = ThemeColors.TextSecondary, Location = new Point(15, 38), Size = new Size(500, 18), BackColor = Color.Transparent };
            toolPanel.Controls.Add(lblSub);

            txtSearch = new TextBox { Font = new Font("微软雅黑", 10f), Size = new Size(200, 28), Location = new Point(15, 68), BorderStyle = BorderStyle.FixedSingle, BackColor = ThemeColors.BgInput, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            // Filtering is live: each change of the text queries the database again with the
            // trimmed search text.
            txtSearch.TextChanged += (s, e) => LoadSuppliers();
            toolPanel.Controls.Add(txtSearch);

            var btnNew = new ModernButton { Text = "+ 新增供应商", Style = ModernButton.ButtonStyle.Accent, Size = new Size(120, 32), Location = new Point(225, 66), Font = new Font("微软雅黑", 9f) };
            // The fields are cleared before the panel is shown so a previously loaded supplier is
            // not overwritten by mistake. ClearEdit also resets editingId to 0, so the save is
            // logged as a create.
            btnNew.Click += (s, e) => { ClearEdit(); ShowEditPanel(); };
            toolPanel.Controls.Add(btnNew);
            var btnRef = new ModernButton { Text = "刷新", Style = ModernButton.ButtonStyle.Accent, Size = new Size(80, 32), Location = new Point(355, 66), Font = new Font("微软雅黑", 9f) };
            btnRef.Click += (s, e) => LoadSuppliers();
            toolPanel.Controls.Add(btnRef);
            var btnExport = new ModernButton { Text = "导出Excel", Style = ModernButton.ButtonStyle.Primary, Size = new Size(90, 32), Location = new Point(445, 66), Font = new Font("微软雅黑", 9f) };
            // The export is given the grid itself, so it works from whatever rows the current
            // search left on screen.
            btnExport.Click += (s, e) => Utils.ExcelExportHelper.ExportDataGridView(grid, "供应商清单", "供应商列表");
            toolPanel.Controls.Add(btnExport);
            mainLayout.Controls.Add(toolPanel, 0, 0);

            // 编辑面板
            editPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Visible = false, BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(10) };
            var editTitle = new Label { Text = "供应商信息", Font = new Font("微软雅黑", 11f, FontStyle.Bold), Location = new Point(15, 8), Size = new Size(200, 24), BackColor = Color.Transparent };
            editPanel.Controls.Add(editTitle);
            // y is the top of the current field row, and each row of fields moves it down by 38
            // px. Each label sits at x and its text box starts at x plus the 80 px label width.
            int y = 42;
            AddEditField(editPanel, "供应商编码:", 15, y, 80, out txtCode, 175);
            AddEditField(editPanel, "供应商名称:", 340, y, 80, out txtName, 175);
            y += 38;
            AddEditField(editPanel, "简称:", 15, y, 80, out txtShort, 175);
            AddEditField(editPanel, "联系人:", 340, y, 80, out txtContact, 175);
            y += 38;
            AddEditField(editPanel, "电话:", 15, y, 80, out txtPhone, 175);
            AddEditField(editPanel, "邮箱:", 340, y, 80, out txtEmail, 175);
            y += 38;
            AddEditField(editPanel, "地址:", 15, y, 80, out txtAddr, 500);
            y += 38;
            AddEditField(editPanel, "税号:", 15, y, 80, out txtTax, 175);
            AddEditField(editPanel, "开户行:", 340, y, 80, out txtBank, 175);
            y += 38;
            AddEditField(editPanel, "银行账号:", 15, y, 80, out txtAccount, 175);
            AddEditField(editPanel, "付款条件:", 340, y, 80, out txtTerms, 175);
            y += 38;
            AddEditField(editPanel, "供应类别:", 15, y, 80, out txtSupplyCat, 175);
            var lblR = new Label { Text = "评级:", Font = new Font("微软雅黑", 9f), Location = new Point(340, y + 4), Size = new Size(80, 24), TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent };
            editPanel.Controls.Add(lblR);
            // The default of 3 matches ClearEdit, which resets the rating to 3.
            numRating = new NumericUpDown { Font = new Font("微软雅黑", 9f), Size = new Size(175, 28), Location = new Point(420, y + 2), Minimum = 1, Maximum = 5, Value = 3 };
            editPanel.Controls.Add(numRating);
            y += 42;
            var lblN = new Label { Text = "备注:", Font = new Font("微软雅黑", 9f), Location = new Point(15, y + 4), Size = new Size(80, 24), BackColor = Color.Transparent };
            editPanel.Controls.Add(lblN);
            txtNotes = new TextBox { Font = new Font("微软雅黑", 9f), Size = new Size(660, 60), Location = new Point(95, y + 2), BorderStyle = BorderStyle.FixedSingle, Multiline = true, ScrollBars = ScrollBars.Vertical };
            editPanel.Controls.Add(txtNotes);
            y += 70;
            var btnSave = new ModernButton { Text = "保存", Style = ModernButton.ButtonStyle.Accent, Size = new Size(100, 34), Location = new Point(95, y), Font = new Font("微软雅黑", 10f) };
            btnSave.Click += BtnSave_Click;
            editPanel.Controls.Add(btnSave);
            var btnCancel = new ModernButton { Text = "取消", Style = ModernButton.ButtonStyle.Accent, Size = new Size(100, 34), Location = new Point(210, y), Font = new Font("微软雅黑", 10f) };
            // Hiding and then clearing leaves the panel collapsed with blank fields and editingId
            // back at 0, so the next edit starts as a new record.
            btnCancel.Click += (s, e) => { HideEditPanel(); ClearEdit(); };
            editPanel.Controls.Add(btnCancel);
            mainLayout.Controls.Add(editPanel, 0, 1);

            // 数据表格
            grid = new ModernDataGridView { Dock = DockStyle.Fill };
            // The column names also serve as cell keys. The handlers below read the "Id" cell by
            // name, and the value order in LoadSuppliers must match this column order.
            grid.Columns.Add("Id", "ID");
            grid.Columns.Add("SupplierCode", "编码");
            grid.Columns.Add("SupplierName", "名称");
            grid.Columns.Add("ContactPerson", "联系人");
            grid.Columns.Add("Phone", "电话");
            grid.Columns.Add("Email", "邮箱");
            grid.Columns.Add("SupplyCategory", "供应类别");
            grid.Columns.Add("PaymentTerms", "付款条件");
            grid.Columns.Add("Rating", "评级");
            grid.Columns.Add("CreatedAt", "创建时间");
            // RowIndex is -1 for the header row, so double-clicking a column header does nothing.
            grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) LoadSupplierForEdit(Convert.ToInt32(grid.Rows[e.RowIndex].Cells["Id"].Value)); };
            var ctx = new ContextMenuStrip();
            ctx.Items.Add("编辑", null, (s, e) => { if (grid.SelectedRows.Count > 0) LoadSupplierForEdit(Convert.ToInt32(grid.SelectedRows[0].Cells["Id"].Value)); });
            ctx.Items.Add("删除", null, (s, e) =>
            {
                // Nothing happens unless a row is selected and the user confirms. After the
                // delete, the whole grid is reloaded from the database.
                if (grid.SelectedRows.Count > 0 && MessageBox.Show("确定删除？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    DatabaseService.Instance.DeleteSupplier(Convert.ToInt32(grid.SelectedRows[0].Cells["Id"].Value));
                    LoadSuppliers();
                }
            });
            grid.ContextMenuStrip = ctx;
            mainLayout.Controls.Add(grid, 0, 2);

            this.Controls.Add(mainLayout);
        }

        /// <summary>
        /// Visibility and row height change together; making the panel visible without the height
        /// change would leave it in a 0 px row.
        /// </summary>
        private void ShowEditPanel() { editPanel.Visible = true; mainLayout.RowStyles[1] = new RowStyle(SizeType.Absolute, 520); }
        private void HideEditPanel() { editPanel.Visible = false; mainLayout.RowStyles[1] = new RowStyle(SizeType.Absolute, 0); }

        private void AddEditField(Panel p, string label, int x, int y, int w, out TextBox tb, int tw, int th = 28)
        {
            // The label is shifted down 4 px and the text box 2 px so their text lines up on the
            // same row.
            var lbl = new Label { Text = label, Font = new Font("微软雅黑", 9f), Location = new Point(x, y + 4), Size = new Size(w, 24), TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent };
            p.Controls.Add(lbl);
            tb = new TextBox { Font = new Font("微软雅黑", 9f), Size = new Size(tw, th), Location = new Point(x + w, y + 2), BorderStyle = BorderStyle.FixedSingle, BackColor = ThemeColors.BgInput };
            p.Controls.Add(tb);
        }

        private void LoadSuppliers()
        {
            // The grid is rebuilt from scratch on each call, so the current selection and scroll
            // position are lost.
            grid.Rows.Clear();
            // When there is no search box, null is passed as the filter; LoadSupplierForEdit also
            // passes null to get the unfiltered list.
            var list = DatabaseService.Instance.GetAllSuppliers(txtSearch?.Text?.Trim());
            // The rating column pads the star literal to Rating characters. With a one-character
            // star, a rating of 4 shows four stars and a rating of 1 or lower shows one. Creation
            // time is shown as the date only.
            foreach (var s in list)
                grid.Rows.Add(s.Id, s.SupplierCode, s.SupplierName, s.ContactPerson, s.Phone, s.Email, s.SupplyCategory, s.PaymentTerms, "⭐".PadLeft(s.Rating, '⭐'), s.CreatedAt.ToString("yyyy-MM-dd"));
        }

        private void LoadSupplierForEdit(int id)
        {
            // The record is found by scanning the full unfiltered list, so a supplier hidden by
            // the current search can still be opened. If the id is not found, the fields and the
            // panel are left as they were.
            var list = DatabaseService.Instance.GetAllSuppliers(null);
            var s = list.FirstOrDefault(x => x.Id == id);
            if (s != null)
            {
                editingId = s.Id; txtCode.Text = s.SupplierCode; txtName.Text = s.SupplierName; txtShort.Text = s.ShortName;
                txtContact.Text = s.ContactPerson; txtPhone.Text = s.Phone; txtEmail.Text = s.Email;
                txtAddr.Text = s.Address; txtTax.Text = s.TaxNumber; txtBank.Text = s.BankName;
                txtAccount.Text = s.BankAccount; txtTerms.Text = s.PaymentTerms; txtSupplyCat.Text = s.SupplyCategory;
                // NumericUpDown only accepts values from 1 to 5, so a stored rating outside that
                // range throws here before the panel is shown.
                numRating.Value = s.Rating; txtNotes.Text = s.Notes;
                ShowEditPanel();
            }
        }

        private void ClearEdit()
        {
            editingId = 0; txtCode.Text = txtName.Text = txtShort.Text = txtContact.Text = txtPhone.Text = txtEmail.Text = "";
            txtAddr.Text = txtTax.Text = txtBank.Text = txtAccount.Text = txtTerms.Text = txtSupplyCat.Text = txtNotes.Text = "";
            numRating.Value = 3;
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            // Only the code and the name are required. Input made only of whitespace counts as
            // empty, and nothing is written when either field is missing.
            if (string.IsNullOrWhiteSpace(txtCode.Text) || string.IsNullOrWhiteSpace(txtName.Text)) { MessageBox.Show("编码和名称为必填"); return; }
            // Any exception from saving or logging is shown in a message box. The panel stays open
            // with the entered values, so the user can correct them and retry.
            try
            {
                // Every text value is trimmed first, so leading and trailing spaces never reach
                // SaveSupplier.
                var s = new Supplier
                {
                    Id = editingId, SupplierCode = txtCode.Text.Trim(), SupplierName = txtName.Text.Trim(), ShortName = txtShort.Text.Trim(),
                    ContactPerson = txtContact.Text.Trim(), Phone = txtPhone.Text.Trim(), Email = txtEmail.Text.Trim(),
                    Address = txtAddr.Text.Trim(), TaxNumber = txtTax.Text.Trim(), BankName = txtBank.Text.Trim(), BankAccount = txtAccount.Text.Trim(),
                    PaymentTerms = txtTerms.Text.Trim(), SupplyCategory = txtSupplyCat.Text.Trim(), Rating = (int)numRating.Value, Notes = txtNotes.Text.Trim()
                };
                DatabaseService.Instance.SaveSupplier(s);
                // The log entry must be written before ClearEdit, because ClearEdit resets
                // editingId to 0 and would make every save log as Create. For example, editing the
                // supplier with Id 12 logs Update together with its code.
                DatabaseService.Instance.LogAction(_currentUser.Username, editingId == 0 ? "Create" : "Update", "供应商管理", (editingId == 0 ? "新增" : "编辑") + "供应商:" + s.SupplierCode);
                ClearEdit(); HideEditPanel();
                LoadSuppliers();
            }
            catch (Exception ex) { MessageBox.Show("保存失败: " + ex.Message); }
        }
    }
}
