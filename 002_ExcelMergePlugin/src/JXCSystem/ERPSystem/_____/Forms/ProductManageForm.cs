/*
 * Lets the user list, filter, create, edit, delete and export product records inside a single user
 * control. The constructor builds a three-row layout with a toolbar, a collapsible edit panel and
 * a grid, and selecting the first category at the end of setup triggers the first LoadProducts.
 * Search text and category changes reload the grid through DatabaseService, while double-click or
 * the context menu loads one product into the edit panel by its hidden id. The editingId field is
 * shared state: ClearEdit sets it to 0, LoadProductForEdit sets it to a product id, and
 * BtnSave_Click reads it to build the saved record and its log entry.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.Models;
using JXCSystem.ERPSystem.Utils;
using JXCSystem.ERPSystem.Services;

namespace JXCSystem.ERPSystem.进销存系统.Forms
{
    public class ProductManageForm : UserControl
    {
        /// <summary>
        /// Only its Username is read, when logging a save.
        /// </summary>
        private readonly User _currentUser;
        private ModernDataGridView grid;
        private Panel editPanel;
        private TableLayoutPanel mainLayout;
        private TextBox txtSearch;
        private ComboBox cmbCategory;
        /// <summary>
        /// 0 while the panel holds a new product; otherwise the Id of the product loaded by
        /// LoadProductForEdit. It becomes the saved product's Id.
        /// </summary>
        private int editingId = 0;
        private TextBox txtCode, txtName, txtSpec, txtUnit, txtBarcode, txtMaterial, txtColor, txtSize;
        private NumericUpDown numMinStock, numMaxStock, numSafetyStock, numPurchasePrice, numSalesPrice, numWholesalePrice;
        private TextBox txtDesc;
        private ComboBox cmbEditCategory;

        /// <summary>
        /// InitializeUI runs after the theme colour is set, and it ends by filling the grid, so a
        /// new instance shows data without further calls.
        /// </summary>
        public ProductManageForm(User currentUser)
        {
            _currentUser = currentUser;
            BackColor = Utils.ThemeColors.BgMain;
            InitializeUI();
        }

        private void InitializeUI()
        {
            AutoScroll = true;
            mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = Utils.ThemeColors.BgMain,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Row 0 is a fixed 110px toolbar, row 1 is the edit panel at 0px until ShowEditPanel
            // resizes it, and row 2 takes the remaining height for the grid.
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // Toolbar
            Panel topPanel = new Panel { Dock = DockStyle.Fill, BackColor = Utils.ThemeColors.BgMain };
            Label lblTitle = new Label { Text = "产品/物料管理", Font = new Font("微软雅黑", 15, FontStyle.Bold), ForeColor = Utils.ThemeColors.TextPrimary, Location = new Point(15, 8), Size = new Size(300, 30), BackColor = Color.Transparent };
            topPanel.Controls.Add(lblTitle);

            txtSearch = new TextBox { Font = new Font("微软雅黑", 10), Size = new Size(200, 28), Location = new Point(15, 50), BorderStyle = BorderStyle.FixedSingle, BackColor = Utils.ThemeColors.BgInput, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            txtSearch.TextChanged += (_, __) => LoadProducts();
            topPanel.Controls.Add(txtSearch);

            Label lblCat = new Label { Text = "分类:", Font = new Font("微软雅黑", 9), Location = new Point(225, 54), Size = new Size(40, 24), TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent };
            topPanel.Controls.Add(lblCat);
            cmbCategory = new ComboBox { Font = new Font("微软雅黑", 9), Size = new Size(150, 28), Location = new Point(265, 50), DropDownStyle = ComboBoxStyle.DropDownList };
            topPanel.Controls.Add(cmbCategory);

            ModernButton btnNew = new ModernButton { Text = "+ 新增产品", Style = ModernButton.ButtonStyle.Accent, Size = new Size(110, 32), Location = new Point(430, 48), Font = new Font("微软雅黑", 9) };
            // Clearing first sets editingId to 0 and empties the fields, so a save from here
            // carries Id 0 rather than the last edited product's.
            btnNew.Click += (_, __) => { ClearEdit(); ShowEditPanel(); };
            topPanel.Controls.Add(btnNew);

            ModernButton btnExport = new ModernButton { Text = "导出Excel", Style = ModernButton.ButtonStyle.Primary, Size = new Size(90, 32), Location = new Point(545, 48), Font = new Font("微软雅黑", 9) };
            btnExport.Click += (_, __) => ExcelExportHelper.ExportDataGridView(grid, "产品清单", "产品列表");
            topPanel.Controls.Add(btnExport);

            mainLayout.Controls.Add(topPanel, 0, 0);

            // Edit Panel
            editPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Visible = false, BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(10) };
            Label lblEditTitle = new Label { Text = "产品信息", Font = new Font("微软雅黑", 11, FontStyle.Bold), Location = new Point(15, 8), Size = new Size(200, 24), BackColor = Color.Transparent };
            editPanel.Controls.Add(lblEditTitle);

            // Each form row is 38px below the previous one, so the rows sit at y 42, 80, 118, 156
            // and 194, the stock row at 232, prices at 270, the note at 312 and the buttons at
            // 382, inside the 480px row height ShowEditPanel sets.
            int y = 42;
            AddField(editPanel, "产品编码:", 15, y, 80, out txtCode);
            AddField(editPanel, "规格型号:", 340, y, 80, out txtSpec);
            y += 38;
            AddField(editPanel, "产品名称:", 15, y, 80, out txtName);
            AddField(editPanel, "计量单位:", 340, y, 80, out txtUnit);
            y += 38;
            AddField(editPanel, "条码:", 15, y, 80, out txtBarcode);
            // Category combo
            var lblEditCat = new Label { Text = "分类:", Font = new Font("微软雅黑", 9), Location = new Point(340, y + 4), Size = new Size(80, 24), TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent };
            editPanel.Controls.Add(lblEditCat);
            cmbEditCategory = new ComboBox { Font = new Font("微软雅黑", 9), Size = new Size(175, 28), Location = new Point(420, y + 2), DropDownStyle = ComboBoxStyle.DropDownList };
            // A lookup failure is swallowed and leaves the combo empty. When categories exist, the
            // first one is preselected.
            try { var cats = DatabaseService.Instance.GetAllCategories(); if (cats != null) { foreach (var c in cats) cmbEditCategory.Items.Add(c.CategoryName); if (cats.Any()) cmbEditCategory.SelectedIndex = 0; } } catch { }
            editPanel.Controls.Add(cmbEditCategory);
            y += 38;
            AddField(editPanel, "颜色:", 15, y, 80, out txtColor);
            AddField(editPanel, "材质:", 340, y, 80, out txtMaterial);
            y += 38;
            AddField(editPanel, "尺寸:", 15, y, 80, out txtSize);
            y += 38;

            // Stock & price fields
            AddNumericField(editPanel, "最低库存:", 15, y, 80, out numMinStock);
            AddNumericField(editPanel, "最高库存:", 340, y, 80, out numMaxStock);
            // The third column starts at x 610, so its inputs begin at 690 and are narrowed to
            // 120px.
            AddNumericField(editPanel, "安全库存:", 610, y, 80, out numSafetyStock, 120);
            y += 38;
            AddNumericField(editPanel, "采购价(元):", 15, y, 80, out numPurchasePrice);
            AddNumericField(editPanel, "销售价(元):", 340, y, 80, out numSalesPrice);
            AddNumericField(editPanel, "批发价(元):", 610, y, 80, out numWholesalePrice, 120);
            y += 42;

            Label lblDesc = new Label { Text = "备注:", Font = new Font("微软雅黑", 9), Location = new Point(15, y+4), Size = new Size(80, 24), BackColor = Color.Transparent };
            editPanel.Controls.Add(lblDesc);
            txtDesc = new TextBox { Font = new Font("微软雅黑", 9), Size = new Size(660, 60), Location = new Point(95, y+2), BorderStyle = BorderStyle.FixedSingle, Multiline = true, ScrollBars = ScrollBars.Vertical };
            editPanel.Controls.Add(txtDesc);
            y += 70;

            // Buttons
            ModernButton btnSave = new ModernButton { Text = "保存", Style = ModernButton.ButtonStyle.Accent, Size = new Size(100, 34), Location = new Point(95, y), Font = new Font("微软雅黑", 10) };
            btnSave.Click += BtnSave_Click;
            editPanel.Controls.Add(btnSave);
            ModernButton btnCancel = new ModernButton { Text = "取消", Style = ModernButton.ButtonStyle.Accent, Size = new Size(100, 34), Location = new Point(210, y), Font = new Font("微软雅黑", 10) };
            // Hiding happens before ClearEdit, and the cleared editingId of 0 means a later save
            // without reloading is treated as new.
            btnCancel.Click += (_, __) => { HideEditPanel(); ClearEdit(); };
            editPanel.Controls.Add(btnCancel);

            mainLayout.Controls.Add(editPanel, 0, 1);

            // Grid
            grid = new ModernDataGridView
            {
                Dock = DockStyle.Fill
            };
            // Seq is a 1-based display counter rebuilt on every load, while the hidden RealId
            // column holds the product Id that edit and delete read.
            grid.Columns.Add("Seq", "ID");
            grid.Columns.Add("RealId", "RealId"); grid.Columns["RealId"].Visible = false;
            grid.Columns.Add("ProductCode", "编码");
            grid.Columns.Add("ProductName", "名称");
            grid.Columns.Add("CategoryName", "分类");
            grid.Columns.Add("Specification", "规格");
            grid.Columns.Add("Unit", "单位");
            grid.Columns.Add("Material", "材质");
            grid.Columns.Add("SafetyStock", "安全库存");
            grid.Columns.Add("PurchasePrice", "采购价");
            grid.Columns.Add("SalesPrice", "销售价");
            grid.Columns["PurchasePrice"].DefaultCellStyle.Format = "N2";
            grid.Columns["SalesPrice"].DefaultCellStyle.Format = "N2";
            grid.CellDoubleClick += (s, e) =>
            {
                // Header clicks report RowIndex -1 and are ignored.
                if (e.RowIndex >= 0) LoadProductForEdit(Convert.ToInt32(grid.Rows[e.RowIndex].Cells["RealId"].Value));
            };
            var ctx = new ContextMenuStrip();
            ctx.Items.Add("编辑", null, (s, e) => { if (grid.SelectedRows.Count > 0) LoadProductForEdit(Convert.ToInt32(grid.SelectedRows[0].Cells["RealId"].Value)); });
            ctx.Items.Add("删除", null, (s, e) =>
            {
                // Only the first selected row is deleted, and only after the user answers Yes. The
                // grid is then reloaded from the database.
                if (grid.SelectedRows.Count > 0 && MessageBox.Show("确定删除？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    DatabaseService.Instance.DeleteProduct(Convert.ToInt32(grid.SelectedRows[0].Cells["RealId"].Value));
                    LoadProducts();
                }
            });
            grid.ContextMenuStrip = ctx;

            mainLayout.Controls.Add(grid, 0, 2);
            Controls.Add(mainLayout);

            // Populate categories
            cmbCategory.Items.Add("-- 全部分类 --");
            try { var cats = DatabaseService.Instance.GetAllCategories(); if (cats != null) foreach (var c in cats) cmbCategory.Items.Add(c.CategoryName); } catch { }
            cmbCategory.SelectedIndexChanged += (_, __) => LoadProducts();
            txtSearch.TextChanged += (_, __) => LoadProducts();
            // Moving from no selection to index 0 raises SelectedIndexChanged, which performs the
            // initial LoadProducts.
            cmbCategory.SelectedIndex = 0;
        }

        /// <summary>
        /// Visibility and the layout row height change together: a hidden panel keeps a 0px row,
        /// and showing it gives the row 480px so the grid shrinks below it.
        /// </summary>
        private void ShowEditPanel() { editPanel.Visible = true; mainLayout.RowStyles[1] = new RowStyle(SizeType.Absolute, 480); }
        private void HideEditPanel() { editPanel.Visible = false; mainLayout.RowStyles[1] = new RowStyle(SizeType.Absolute, 0); }

        /// <summary>
        /// The input box starts right after the label at lblX + lblWidth. For example, 15 + 80 puts
        /// it at x 95. Both controls are offset from y so their text lines up.
        /// </summary>
        private void AddField(Panel p, string label, int lblX, int y, int lblWidth, out TextBox tb, int inputWidth = 175, int inputHeight = 28)
        {
            p.Controls.Add(new Label { Text = label, Font = new Font("微软雅黑", 9), Location = new Point(lblX, y + 4), Size = new Size(lblWidth, 24), TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent });
            tb = new TextBox { Font = new Font("微软雅黑", 9), Size = new Size(inputWidth, inputHeight), Location = new Point(lblX + lblWidth, y + 2), BorderStyle = BorderStyle.FixedSingle, BackColor = Utils.ThemeColors.BgInput };
            p.Controls.Add(tb);
        }

        private void AddNumericField(Panel p, string label, int lblX, int y, int lblWidth, out NumericUpDown num, int inputWidth = 175, int inputHeight = 28)
        {
            p.Controls.Add(new Label { Text = label, Font = new Font("微软雅黑", 9), Location = new Point(lblX, y + 4), Size = new Size(lblWidth, 24), TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent });
            // Values are limited to 0 through 99999999 with two decimals, and assigning a value
            // outside that range raises an exception.
            num = new NumericUpDown { Font = new Font("微软雅黑", 9), Size = new Size(inputWidth, inputHeight), Location = new Point(lblX + lblWidth, y + 2), DecimalPlaces = 2, Maximum = 99999999, Minimum = 0 };
            p.Controls.Add(num);
        }

        private void LoadProducts()
        {
            // Text or category events can fire before the grid exists, and this guard makes those
            // calls do nothing.
            if (grid == null) return;
            // Clearing happens before the try, so a failed query leaves an empty grid and shows no
            // message.
            grid.Rows.Clear();
            try
            {
                string search = txtSearch?.Text?.Trim();
                int? catId = null;
                // Only a real category (index above 0) is turned into an id. Categories are
                // re-read and matched by display name, and the first match wins. If no name
                // matches, catId stays null and the list is not filtered.
                if (cmbCategory?.SelectedIndex > 0)
                {
                    var cats = DatabaseService.Instance.GetAllCategories();
                    if (cats != null) { var cat = cats.FirstOrDefault(c => c.CategoryName == cmbCategory.SelectedItem?.ToString()); catId = cat?.Id; }
                }
                var products = DatabaseService.Instance.GetAllProducts(search, catId);
                if (products != null)
                {
                    int seq = 0;
                    foreach (var p in products)
                    {
                        seq++;
                        // Values are added in column order, so this argument list must change
                        // whenever the grid columns are added or reordered.
                        grid.Rows.Add(seq, p.Id, p.ProductCode, p.ProductName, p.CategoryName, p.Specification, p.Unit, p.Material, p.SafetyStock, p.PurchasePrice, p.SalesPrice);
                    }
                }
            }
            catch { }
        }

        private void LoadProductForEdit(int id)
        {
            try
            {
                // The product is found by reading the unfiltered list and matching Id. If no
                // product matches, nothing changes and the panel stays as it was.
                var products = DatabaseService.Instance.GetAllProducts(null, null);
                if (products != null)
                {
                    var p = products.FirstOrDefault(x => x.Id == id);
                    if (p != null)
                    {
                        editingId = p.Id;
                        txtCode.Text = p.ProductCode; txtName.Text = p.ProductName; txtSpec.Text = p.Specification;
                        txtUnit.Text = p.Unit; txtBarcode.Text = p.Barcode; txtMaterial.Text = p.Material;
                        txtColor.Text = p.Color; txtSize.Text = p.Size;
                        // These assignments go through NumericUpDown range checks. A stored value
                        // outside 0 to 99999999 throws, the catch swallows it, and the panel is
                        // not shown.
                        numMinStock.Value = p.MinStock; numMaxStock.Value = p.MaxStock; numSafetyStock.Value = p.SafetyStock;
                        numPurchasePrice.Value = p.PurchasePrice; numSalesPrice.Value = p.SalesPrice; numWholesalePrice.Value = p.WholesalePrice;
                        txtDesc.Text = p.Description;
                        // The category is matched by name and a null name becomes an empty string.
                        cmbEditCategory.Text = p.CategoryName ?? "";
                        ShowEditPanel();
                    }
                }
            }
            catch { }
        }

        private void ClearEdit()
        {
            editingId = 0;
            // The category combo is not reset here, so a new product keeps whatever category was
            // last selected.
            txtCode.Text = txtName.Text = txtSpec.Text = txtUnit.Text = txtBarcode.Text = txtMaterial.Text = txtColor.Text = txtSize.Text = txtDesc.Text = "";
            numMinStock.Value = numMaxStock.Value = numSafetyStock.Value = numPurchasePrice.Value = numSalesPrice.Value = numWholesalePrice.Value = 0;
        }

        private void BtnSave_Click(object sender, EventArgs e)
        {
            // Code and name are required, and whitespace alone counts as empty. All text values
            // are trimmed before saving.
            if (string.IsNullOrWhiteSpace(txtCode.Text) || string.IsNullOrWhiteSpace(txtName.Text)) { MessageBox.Show("产品编码和名称为必填"); return; }
            try
            {
                // The category id comes from matching the selected display name. With no selection
                // or no match, catId falls back to 1.
                var cat = DatabaseService.Instance.GetAllCategories().FirstOrDefault(c => c.CategoryName == cmbEditCategory.SelectedItem?.ToString());
                int catId = cat?.Id ?? 1;

                var product = new Product
                {
                    Id = editingId, ProductCode = txtCode.Text.Trim(), ProductName = txtName.Text.Trim(),
                    CategoryId = catId, Specification = txtSpec.Text.Trim(), Unit = txtUnit.Text.Trim(),
                    Barcode = txtBarcode.Text.Trim(), Material = txtMaterial.Text.Trim(), Color = txtColor.Text.Trim(),
                    Size = txtSize.Text.Trim(), MinStock = numMinStock.Value, MaxStock = numMaxStock.Value,
                    SafetyStock = numSafetyStock.Value, PurchasePrice = numPurchasePrice.Value,
                    SalesPrice = numSalesPrice.Value, WholesalePrice = numWholesalePrice.Value,
                    Description = txtDesc.Text.Trim()
                };
                // The save runs before logging, so if it throws, nothing is logged and the panel
                // stays open with the error message.
                DatabaseService.Instance.SaveProduct(product);
                // editingId is read here before ClearEdit resets it, so the log records Create for
                // 0 and Update otherwise.
                DatabaseService.Instance.LogAction(_currentUser.Username, editingId == 0 ? "Create" : "Update", "产品管理", (editingId == 0 ? "新增" : "编辑") + "产品:" + product.ProductCode);
                HideEditPanel(); ClearEdit(); LoadProducts();
            }
            catch (Exception ex) { MessageBox.Show("保存失败: " + ex.Message); }
        }
    }
}
