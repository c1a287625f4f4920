using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Utils;
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.Models;
using JXCSystem.ERPSystem.Services;

namespace JXCSystem.ERPSystem.进销存系统.Forms
{
    /// <summary>
    /// 库存管理模块 - 查看库存、预警、入库出库
    /// </summary>
    public class InventoryForm : UserControl
    {
        private readonly User _currentUser;
        private ModernDataGridView grid;
        private ModernDataGridView transGrid;
        private ComboBox cmbWarehouse, cmbCategory;
        private TextBox txtSearch;
        private CheckBox chkLowStock;
        private TabControl tabControl;

        /// <summary>初始化 InventoryForm 实例。</summary>
        public InventoryForm(User currentUser)
        {
            _currentUser = currentUser;
            this.BackColor = ThemeColors.BgMain;
            InitializeUI();
            LoadInventory();
        }

        private void InitializeUI()
        {
            this.AutoScroll = true;
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain, Padding = new Padding(15, 10, 15, 10) };

            var lblTitle = new Label
            {
                Text = "库存管理",
                Font = new Font("微软雅黑", 15F, FontStyle.Bold),
                ForeColor = ThemeColors.TextPrimary,
                Location = new Point(0, 0), Size = new Size(300, 30),
                BackColor = Color.Transparent
            };
            panel.Controls.Add(lblTitle);

            tabControl = new TabControl
            {
                Location = new Point(0, 35), Size = new Size(0, 0),
                Dock = DockStyle.Fill
            };
            // Tab 1: 库存查询
            var tab1 = new TabPage("库存查询") { BackColor = Color.White };
            BuildInventoryTab(tab1);
            tabControl.TabPages.Add(tab1);
            // Tab 2: 库存流水
            var tab2 = new TabPage("库存流水") { BackColor = Color.White };
            BuildTransactionTab(tab2);
            tabControl.TabPages.Add(tab2);
            // Tab 3: 入库操作
            var tab3 = new TabPage("快速入库") { BackColor = Color.White };
            BuildStockInTab(tab3);
            tabControl.TabPages.Add(tab3);
            // Tab 4: 出库操作
            var tab4 = new TabPage("快速出库") { BackColor = Color.White };
            BuildStockOutTab(tab4);
            tabControl.TabPages.Add(tab4);

            panel.Controls.Add(tabControl);
            this.Controls.Add(panel);
        }

        private void BuildInventoryTab(TabPage tab)
        {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(10), BackColor = Color.White };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // 筛选区
            var toolbar = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            toolbar.Controls.Add(new Label
            {
                Text = "仓库:", Font = new Font("微软雅黑", 9F),
                Location = new Point(5, 10), Size = new Size(45, 24), TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent
            });
            cmbWarehouse = new ComboBox { Font = new Font("微软雅黑", 9F), Size = new Size(120, 28), Location = new Point(50, 8), DropDownStyle = ComboBoxStyle.DropDownList };
            cmbWarehouse.Items.Add("-- 全部仓库 --");
            foreach (var w in DatabaseService.Instance.GetAllWarehouses()) cmbWarehouse.Items.Add(w.WarehouseName);
            cmbWarehouse.SelectedIndex = 0;
            cmbWarehouse.SelectedIndexChanged += (s, e) => LoadInventory();
            toolbar.Controls.Add(cmbWarehouse);

            toolbar.Controls.Add(new Label
            {
                Text = "分类:", Font = new Font("微软雅黑", 9F),
                Location = new Point(180, 10), Size = new Size(40, 24), TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent
            });
            cmbCategory = new ComboBox { Font = new Font("微软雅黑", 9F), Size = new Size(120, 28), Location = new Point(220, 8), DropDownStyle = ComboBoxStyle.DropDownList };
            cmbCategory.Items.Add("-- 全部分类 --");
            foreach (var c in DatabaseService.Instance.GetAllCategories()) cmbCategory.Items.Add(c.CategoryName);
            cmbCategory.SelectedIndex = 0;
            cmbCategory.SelectedIndexChanged += (s, e) => LoadInventory();
            toolbar.Controls.Add(cmbCategory);

            txtSearch = new TextBox
            {
                Font = new Font("微软雅黑", 9F), Size = new Size(150, 28), Location = new Point(355, 8),
                BorderStyle = BorderStyle.FixedSingle, BackColor = ThemeColors.BgInput
            };
            txtSearch.TextChanged += (s, e) => LoadInventory();
            toolbar.Controls.Add(txtSearch);

            chkLowStock = new CheckBox
            {
                Text = "仅显示预警", Font = new Font("微软雅黑", 9F),
                Location = new Point(515, 8), Size = new Size(100, 24), BackColor = Color.Transparent
            };
            chkLowStock.CheckedChanged += (s, e) => LoadInventory();
            toolbar.Controls.Add(chkLowStock);

            var btnRefresh = new ModernButton
            {
                Text = "刷新", Style = ModernButton.ButtonStyle.Accent,
                Size = new Size(80, 28), Location = new Point(630, 7), Font = new Font("微软雅黑", 9F)
            };
            btnRefresh.Click += (s, e) => LoadInventory();
            toolbar.Controls.Add(btnRefresh);

            var btnExport = new ModernButton
            {
                Text = "导出Excel", Style = ModernButton.ButtonStyle.Primary,
                Size = new Size(90, 28), Location = new Point(720, 7), Font = new Font("微软雅黑", 9F)
            };
            btnExport.Click += (s, e) => ExcelExportHelper.ExportDataGridView(grid, "库存清单", "库存列表");
            toolbar.Controls.Add(btnExport);

            layout.Controls.Add(toolbar, 0, 0);

            grid = new ModernDataGridView { Dock = DockStyle.Fill };
            grid.Columns.Add("ProductCode", "物料编码");
            grid.Columns.Add("ProductName", "物料名称");
            grid.Columns.Add("Specification", "规格型号");
            grid.Columns.Add("Unit", "单位");
            grid.Columns.Add("WarehouseName", "仓库");
            grid.Columns.Add("Quantity", "库存数量");
            grid.Columns.Add("LockedQuantity", "锁定数量");
            grid.Columns.Add("AvailableQuantity", "可用数量");
            grid.Columns.Add("AvgCost", "平均成本");
            grid.Columns.Add("TotalValue", "库存金额");
            grid.Columns.Add("Status", "状态");
            grid.Columns["AvgCost"].DefaultCellStyle.Format = "N4";
            grid.Columns["TotalValue"].DefaultCellStyle.Format = "N2";
            layout.Controls.Add(grid, 0, 1);

            tab.Controls.Add(layout);
        }

        private void BuildTransactionTab(TabPage tab)
        {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(10), BackColor = Color.White };
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var toolbar = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            toolbar.Controls.Add(new Label
            {
                Text = "类型:", Font = new Font("微软雅黑", 9F),
                Location = new Point(5, 10), Size = new Size(45, 24), TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent
            });
            var cmbTransType = new ComboBox
            {
                Font = new Font("微软雅黑", 9F), Size = new Size(130, 28), Location = new Point(50, 8),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cmbTransType.Items.AddRange(new[] { "全部", "采购入库", "销售出库", "生产领料", "生产入库", "盘点", "调拨", "退货", "其他" });
            cmbTransType.SelectedIndex = 0;
            toolbar.Controls.Add(cmbTransType);

            var btnQuery = new ModernButton
            {
                Text = "查询", Style = ModernButton.ButtonStyle.Accent,
                Size = new Size(80, 28), Location = new Point(195, 7), Font = new Font("微软雅黑", 9F)
            };
            toolbar.Controls.Add(btnQuery);

            layout.Controls.Add(toolbar, 0, 0);

            transGrid = new ModernDataGridView { Dock = DockStyle.Fill };
            transGrid.Columns.Add("ProductName", "物料名称");
            transGrid.Columns.Add("WarehouseName", "仓库");
            transGrid.Columns.Add("TransactionType", "操作类型");
            transGrid.Columns.Add("Direction", "方向");
            transGrid.Columns.Add("Quantity", "数量");
            transGrid.Columns.Add("UnitPrice", "单价");
            transGrid.Columns.Add("Amount", "金额");
            transGrid.Columns.Add("BalanceQuantity", "结存数量");
            transGrid.Columns.Add("ReferenceNo", "关联单号");
            transGrid.Columns.Add("CreatedBy", "操作人");
            transGrid.Columns.Add("CreatedAt", "时间");
            transGrid.Columns["Amount"].DefaultCellStyle.Format = "N2";
            transGrid.Columns["CreatedAt"].DefaultCellStyle.Format = "yyyy-MM-dd HH:mm";

            btnQuery.Click += (s, e) => {
                transGrid.Rows.Clear();
                var txns = DatabaseService.Instance.GetTransactions(
                    transactionType: cmbTransType.SelectedItem?.ToString() == "全部" ? null : cmbTransType.SelectedItem?.ToString(),
                    limit: 300);
                foreach (var t in txns)
                {
                    transGrid.Rows.Add(t.ProductName, t.WarehouseName, t.TransactionType,
                        t.Direction == "In" ? "入库" : "出库", t.Quantity, t.UnitPrice, t.Amount,
                        t.BalanceQuantity, t.ReferenceNo, t.CreatedBy, t.CreatedAt);
                }
            };

            layout.Controls.Add(transGrid, 0, 1);
            tab.Controls.Add(layout);
        }

        private void BuildStockInTab(TabPage tab)
        {
            var panel = BuildStockForm(tab, isIn: true);
            tab.Controls.Add(panel);
        }

        private void BuildStockOutTab(TabPage tab)
        {
            var panel = BuildStockForm(tab, isIn: false);
            tab.Controls.Add(panel);
        }

        private Panel BuildStockForm(TabPage tab, bool isIn)
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20), BackColor = Color.White };

            var lblTitle = new Label
            {
                Text = isIn ? "快速入库" : "快速出库",
                Font = new Font("微软雅黑", 14F, FontStyle.Bold),
                ForeColor = ThemeColors.Primary,
                Location = new Point(0, 0), Size = new Size(200, 35),
                BackColor = Color.Transparent
            };
            panel.Controls.Add(lblTitle);

            var form = new Panel { Location = new Point(0, 40), Size = new Size(480, 320), BackColor = Color.White };
            int y = 0;

            AddFormRow(form, "产品:", 0, y, out var productInput, 350, 30);
            var cmbProduct = (ComboBox)productInput;
            var products = DatabaseService.Instance.GetAllProducts();
            foreach (var p in products) cmbProduct.Items.Add(p.ProductCode + " - " + p.ProductName + " (" + p.Specification + ")");
            if (cmbProduct.Items.Count > 0) cmbProduct.SelectedIndex = 0;
            y += 42;

            AddFormRow(form, "仓库:", 0, y, out var warehouseInput, 250, 30);
            var cmbWh = (ComboBox)warehouseInput;
            foreach (var w in DatabaseService.Instance.GetAllWarehouses()) cmbWh.Items.Add(w.WarehouseName);
            if (cmbWh.Items.Count > 0) cmbWh.SelectedIndex = 0;
            y += 42;

            AddFormRow(form, "数量:", 0, y, out var qtyInput, 150, 30);
            var numQty = (NumericUpDown)qtyInput;
            numQty.DecimalPlaces = 2; numQty.Maximum = 99999999; numQty.Minimum = 0.01M; numQty.Value = 1;
            y += 42;

            AddFormRow(form, "单价:", 0, y, out var priceInput, 150, 30);
            var numPrice = (NumericUpDown)priceInput;
            numPrice.DecimalPlaces = 4; numPrice.Maximum = 99999999;
            y += 42;

            AddFormRow(form, "备注:", 0, y, out var noteInput, 350, 28);
            var txtNote = (TextBox)noteInput;
            y += 50;

            var btnSubmit = new ModernButton
            {
                Text = isIn ? "确认入库" : "确认出库",
                Style = isIn ? ModernButton.ButtonStyle.Success : ModernButton.ButtonStyle.Danger,
                Size = new Size(130, 36), Location = new Point(80, y),
                Font = new Font("微软雅黑", 11F, FontStyle.Bold)
            };
            btnSubmit.Click += (s, e) => {
                if (cmbProduct.SelectedIndex < 0) { MessageBox.Show("请选择产品"); return; }
                if (cmbWh.SelectedIndex < 0) { MessageBox.Show("请选择仓库"); return; }
                var nqty = numQty; var np = numPrice; var ntxt = txtNote;
                try
                {
                    var product = products[cmbProduct.SelectedIndex];
                    var wh = DatabaseService.Instance.GetAllWarehouses()[cmbWh.SelectedIndex];
                    decimal qty = isIn ? nqty.Value : -nqty.Value;
                    string dir = isIn ? "In" : "Out";
                    string txnType = isIn ? "采购入库" : "销售出库";
                    string billNo = Utils.Utils.GenerateOrderNumber(isIn ? "SI" : "SO");
                    DatabaseService.Instance.UpdateInventory(product.Id, wh.Id, qty, txnType, dir, np.Value, billNo, _currentUser.Username);
                    DatabaseService.Instance.LogAction(_currentUser.Username, txnType, "库存管理", $"{txnType}:{product.ProductName} x{Math.Abs(qty)}");
                    MessageBox.Show((isIn ? "入库" : "出库") + "成功！", "提示", 
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    nqty.Value = 1; np.Value = 0; ntxt.Text = "";
                }
                catch (Exception ex) { MessageBox.Show("操作失败: " + ex.Message); }
            };
            form.Controls.Add(btnSubmit);

            panel.Controls.Add(form);
            return panel;
        }

        private void AddFormRow(Panel p, string label, int x, int y, out Control input, int inputW, int inputH)
        {
            p.Controls.Add(new Label
            {
                Text = label, Font = new Font("微软雅黑", 9F),
                Location = new Point(x, y + 4), Size = new Size(75, 24),
                TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent
            });
            
            if (label.StartsWith("产品") || label.StartsWith("仓库"))
            {
                var cmb = new ComboBox { Font = new Font("微软雅黑", 10F), Size = new Size(inputW, inputH), Location = new Point(x + 75, y), DropDownStyle = ComboBoxStyle.DropDownList };
                p.Controls.Add(cmb);
                input = cmb;
            }
            else if (label.StartsWith("数量") || label.StartsWith("单价"))
            {
                var num = new NumericUpDown { Font = new Font("微软雅黑", 10F), Size = new Size(inputW, inputH), Location = new Point(x + 75, y) };
                p.Controls.Add(num);
                input = num;
            }
            else
            {
                var txt = new TextBox { Font = new Font("微软雅黑", 9F), Size = new Size(inputW, inputH), Location = new Point(x + 75, y), BorderStyle = BorderStyle.FixedSingle, BackColor = ThemeColors.BgInput };
                p.Controls.Add(txt);
                input = txt;
            }
        }

        private void LoadInventory()
        {
            grid.Rows.Clear();
            int? warehouseId = null, categoryId = null;
            if (cmbWarehouse?.SelectedIndex > 0)
            {
                warehouseId = DatabaseService.Instance.GetAllWarehouses().FirstOrDefault(w => w.WarehouseName == cmbWarehouse.SelectedItem?.ToString())?.Id;
            }
            if (cmbCategory?.SelectedIndex > 0)
            {
                categoryId = DatabaseService.Instance.GetAllCategories().FirstOrDefault(c => c.CategoryName == cmbCategory.SelectedItem?.ToString())?.Id;
            }
            var list = DatabaseService.Instance.GetInventory(warehouseId, categoryId, txtSearch?.Text?.Trim(), chkLowStock?.Checked ?? false);
            foreach (var inv in list)
            {
                string status = "";
                if (inv.AvailableQuantity <= 0) status = "缺货";
                else if (inv.Quantity <= 10) status = "低库存";
                else status = "正常";
                grid.Rows.Add(inv.ProductCode, inv.ProductName, inv.Specification, inv.Unit,
                    inv.WarehouseName, inv.Quantity, inv.LockedQuantity, inv.AvailableQuantity,
                    inv.AvgCost, inv.TotalValue, status);
            }
        }
    }
}
