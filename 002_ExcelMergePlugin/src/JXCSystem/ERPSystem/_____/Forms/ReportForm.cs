/*
 * Builds a four-tab report panel for sales, purchases, inventory and per-product stock, where each
 * tab pairs a date filter strip with a grid filled from DatabaseService.Instance. The constructor
 * calls InitializeUI, which calls the four Build methods in turn. Each Build method creates its
 * grid, stores it in a field, wires its query button to its Load method through a closure over the
 * date pickers, and runs one load at once so the tab opens with data. The Load methods clear and
 * refill their grid, and the sales, purchase and inventory grids get a bold totals row at the end.
 * Each tab's export button hands its grid to ExportGridToExcel, which copies the grid's rows into
 * a new workbook through Excel automation.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Models;
using JXCSystem.ERPSystem.Services;
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.Utils;

namespace JXCSystem.ERPSystem.进销存系统.Forms
{
    /// <summary>
    /// 报表中心 - 多维度报表
    /// </summary>
    public class ReportForm : UserControl
    {
        private readonly User _currentUser;
        /// <summary>
        /// Holds the four report pages; TabControl_DrawItem paints their headers instead of the
        /// system.
        /// </summary>
        private TabControl tabControl;

        // 销售报表
        private ModernDataGridView salesReportGrid;
        // 采购报表
        private ModernDataGridView purchaseReportGrid;
        // 库存报表
        private ModernDataGridView inventoryReportGrid;
        // 产品统计报表
        private ModernDataGridView productReportGrid;

        /// <summary>
        /// All four reports are built and loaded once during construction, so the first database
        /// queries run here. An exception from the inventory or product loads, which have no try
        /// block, propagates out of this constructor.
        /// </summary>
        public ReportForm(User currentUser)
        {
            _currentUser = currentUser;
            this.BackColor = ThemeColors.BgMain;
            InitializeUI();
        }

        private void InitializeUI()
        {
            var lblTitle = new Label
            {
                Text = "数据报表中心",
                Font = new Font("微软雅黑", 16, FontStyle.Bold),
                ForeColor = ThemeColors.TextPrimary,
                Location = new Point(20, 12), Size = new Size(300, 40), BackColor = Color.Transparent
            };
            Controls.Add(lblTitle);

            // The size comes from the control's size at construction. The four-side anchor then
            // keeps the same distances to each edge as the control resizes: 20 pixels left and
            // right and 25 at the bottom. OwnerDrawFixed is what makes the control raise DrawItem
            // for each tab.
            tabControl = new TabControl
            {
                Location = new Point(20, 55), Size = new Size(this.Width - 40, this.Height - 80),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                DrawMode = TabDrawMode.OwnerDrawFixed,
                Font = new Font("微软雅黑", 10),
                Padding = new Point(20, 10)
            };
            tabControl.DrawItem += TabControl_DrawItem;
            Controls.Add(tabControl);

            // 销售报表
            var tabSales = new TabPage("销售报表");
            tabSales.BackColor = Color.White;
            // Each Build method runs before its page is added, so the grid and filter strip are in
            // place when the tab joins the control. The order of these blocks sets the order of
            // the tabs.
            BuildSalesReport(tabSales);
            tabControl.TabPages.Add(tabSales);

            // 采购报表
            var tabPurchase = new TabPage("采购报表");
            tabPurchase.BackColor = Color.White;
            BuildPurchaseReport(tabPurchase);
            tabControl.TabPages.Add(tabPurchase);

            // 库存报表
            var tabInventory = new TabPage("库存报表");
            tabInventory.BackColor = Color.White;
            BuildInventoryReport(tabInventory);
            tabControl.TabPages.Add(tabInventory);

            // 产品统计
            var tabProduct = new TabPage("产品统计");
            tabProduct.BackColor = Color.White;
            BuildProductReport(tabProduct);
            tabControl.TabPages.Add(tabProduct);
        }

        /// <summary>
        /// Paints one tab header per call, with e.Index choosing the page. The selected tab gets a
        /// Primary fill with bold white text; the others get a BgMain fill, a BorderLight outline
        /// and TextPrimary text.
        /// </summary>
        private void TabControl_DrawItem(object sender, DrawItemEventArgs e)
        {
            var tabControl = (TabControl)sender;
            var tab = tabControl.TabPages[e.Index];
            var rect = tabControl.GetTabRect(e.Index);
            bool isSelected = tabControl.SelectedIndex == e.Index;

            using (var g = e.Graphics)
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                if (isSelected)
                {
                    using (var bg = new SolidBrush(ThemeColors.Primary)) g.FillRectangle(bg, rect);
                    // The outline is one pixel short in width and height so its right and bottom
                    // edges fall inside rect. At full size, DrawRectangle would paint one pixel
                    // past the tab's bounds.
                    using (var pen = new Pen(ThemeColors.Primary)) g.DrawRectangle(pen, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
                    // Centering on both axes places the label in the middle of the rectangle
                    // returned by GetTabRect.
                    var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g.DrawString(tab.Text, new Font("微软雅黑", 10, FontStyle.Bold), Brushes.White, rect, sf);
                }
                else
                {
                    using (var bg = new SolidBrush(ThemeColors.BgMain)) g.FillRectangle(bg, rect);
                    using (var pen = new Pen(ThemeColors.BorderLight)) g.DrawRectangle(pen, rect.X, rect.Y, rect.Width - 1, rect.Height - 1);
                    var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    using (var brush = new SolidBrush(ThemeColors.TextPrimary))
                        g.DrawString(tab.Text, new Font("微软雅黑", 10), brush, rect, sf);
                }
            }
        }

        /// <summary>
        /// Lays out a six-column filter strip above the sales grid: start label, start picker, end
        /// label, end picker, query, export. It then performs the first load.
        /// </summary>
        private void BuildSalesReport(TabPage tab)
        {
            var filterPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = 52, ColumnCount = 6, BackColor = ThemeColors.BgMain,
                Padding = new Padding(10, 12, 10, 8), AutoSize = false
            };
            // The two label columns size to their text, and the four percent columns share the
            // width that remains.
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 15F));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 15F));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));

            var lblStart = new Label
            {
                Text = " 开始日期:", Font = new Font("微软雅黑", 9), AutoSize = true,
                TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 8, 4, 0)
            };
            filterPanel.Controls.Add(lblStart, 0, 0);
            // The start date defaults to one year before now. The end picker keeps its default
            // value, the current date and time, so the first query covers the past year.
            var dtStart = new DateTimePicker
            {
                Dock = DockStyle.Fill, Font = new Font("微软雅黑", 9),
                Format = DateTimePickerFormat.Short, Value = DateTime.Now.AddYears(-1),
                Margin = new Padding(0, 6, 6, 4)
            };
            filterPanel.Controls.Add(dtStart, 1, 0);
            var lblEnd = new Label
            {
                Text = " 结束日期:", Font = new Font("微软雅黑", 9), AutoSize = true,
                TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 8, 4, 0)
            };
            filterPanel.Controls.Add(lblEnd, 2, 0);
            var dtEnd = new DateTimePicker
            {
                Dock = DockStyle.Fill, Font = new Font("微软雅黑", 9),
                Format = DateTimePickerFormat.Short,
                Margin = new Padding(0, 6, 6, 4)
            };
            filterPanel.Controls.Add(dtEnd, 3, 0);
            var btnQuery = new ModernButton
            {
                Text = "🔍 查询", Style = ModernButton.ButtonStyle.Primary, Dock = DockStyle.Fill,
                Font = new Font("微软雅黑", 9), Margin = new Padding(2, 4, 2, 2)
            };
            filterPanel.Controls.Add(btnQuery, 4, 0);
            var btnExport = new ModernButton
            {
                Text = "📤 导出Excel", Style = ModernButton.ButtonStyle.Success, Dock = DockStyle.Fill,
                Font = new Font("微软雅黑", 9), Margin = new Padding(2, 4, 2, 2)
            };
            // The lambda reads the salesReportGrid field at click time, so it sees the grid
            // assigned below even though it is wired first.
            btnExport.Click += (s, e) => ExportGridToExcel(salesReportGrid, "销售报表");
            filterPanel.Controls.Add(btnExport, 5, 0);

            salesReportGrid = new ModernDataGridView { Dock = DockStyle.Fill };
            salesReportGrid.Columns.Add("OrderNumber", "销售单号");
            salesReportGrid.Columns.Add("CustomerName", "客户");
            salesReportGrid.Columns.Add("OrderDate", "日期");
            salesReportGrid.Columns.Add("TotalAmount", "销售金额");
            salesReportGrid.Columns.Add("ReceivedAmount", "已收金额");
            salesReportGrid.Columns.Add("UnreceivedAmount", "未收金额");
            salesReportGrid.Columns.Add("Status", "状态");

            // N2 changes only how the cells display; the stored values stay decimal, and export
            // reads these raw values.
            salesReportGrid.Columns["TotalAmount"].DefaultCellStyle.Format = "N2";
            salesReportGrid.Columns["ReceivedAmount"].DefaultCellStyle.Format = "N2";
            salesReportGrid.Columns["UnreceivedAmount"].DefaultCellStyle.Format = "N2";

            // The Fill grid is added before the Top-docked panel because docking is laid out in
            // reverse z-order. The panel claims its top strip first and the grid fills what is
            // left; in the other order the grid would extend under the panel.
            tab.Controls.Add(salesReportGrid);
            tab.Controls.Add(filterPanel);

            // The closure reads the pickers on every call, so each query uses the dates selected
            // at that moment rather than those at build time. Calling it once here fills the tab
            // when it first opens.
            Action loadSales = () => LoadSalesReport(dtStart.Value, dtEnd.Value);
            btnQuery.Click += (s, e) => loadSales();
            loadSales();
        }

        /// <summary>
        /// Refills the sales grid with one row per order between start and end, then appends a
        /// totals row. Unreceived is TotalAmount minus ReceivedAmount. For example, orders of 100
        /// and 50 with 80 and 50 received give rows owing 20 and 0, and a totals row of 150, 130,
        /// 20.
        /// </summary>
        private void LoadSalesReport(DateTime start, DateTime end)
        {
            // Guards against calls made before BuildSalesReport has created the grid.
            if (salesReportGrid == null) return;
            // Clearing first keeps repeated queries from stacking results and old totals rows.
            salesReportGrid.Rows.Clear();
            // Any exception from the query or a row add is caught and discarded. That leaves
            // whatever rows were already added, and no message is shown.
            try
            {
                // The first argument is passed as null, and the start and end dates bound the
                // query.
                var orders = DatabaseService.Instance.GetSalesOrders(null, start, end);
                decimal totalSales = 0, totalReceived = 0;
                foreach (var order in orders)
                {
                    salesReportGrid.Rows.Add(order.OrderNumber, order.CustomerName,
                        order.OrderDate.ToString("yyyy-MM-dd"),
                        order.TotalAmount, order.ReceivedAmount,
                        order.TotalAmount - order.ReceivedAmount, order.Status);
                    totalSales += order.TotalAmount;
                    totalReceived += order.ReceivedAmount;
                }
                // The totals row is added even when no orders match, giving a row of zeros. As the
                // row just added, it is the last row, which is why Rows.Count - 1 addresses it
                // below.
                salesReportGrid.Rows.Add("合计", "", "", totalSales, totalReceived, totalSales - totalReceived, "");
                salesReportGrid.Rows[salesReportGrid.Rows.Count - 1].DefaultCellStyle.Font =
                    new Font("微软雅黑", 9, FontStyle.Bold);
                salesReportGrid.Rows[salesReportGrid.Rows.Count - 1].DefaultCellStyle.BackColor = ThemeColors.GridHeader;
            }
            catch { }
        }

        /// <summary>
        /// Mirrors BuildSalesReport for purchase orders, with the same filter strip, date defaults,
        /// dock order and initial load. The grid has supplier and paid or unpaid columns instead.
        /// </summary>
        private void BuildPurchaseReport(TabPage tab)
        {
            var filterPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = 52, ColumnCount = 6, BackColor = ThemeColors.BgMain,
                Padding = new Padding(10, 12, 10, 8), AutoSize = false
            };
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 15F));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 15F));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));

            var lblStart = new Label { Text = " 开始日期:", Font = new Font("微软雅黑", 9), AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 8, 4, 0) };
            filterPanel.Controls.Add(lblStart, 0, 0);
            var dtStart = new DateTimePicker { Dock = DockStyle.Fill, Font = new Font("微软雅黑", 9), Format = DateTimePickerFormat.Short, Value = DateTime.Now.AddYears(-1), Margin = new Padding(0, 6, 6, 4) };
            filterPanel.Controls.Add(dtStart, 1, 0);
            var lblEnd = new Label { Text = " 结束日期:", Font = new Font("微软雅黑", 9), AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 8, 4, 0) };
            filterPanel.Controls.Add(lblEnd, 2, 0);
            var dtEnd = new DateTimePicker { Dock = DockStyle.Fill, Font = new Font("微软雅黑", 9), Format = DateTimePickerFormat.Short, Margin = new Padding(0, 6, 6, 4) };
            filterPanel.Controls.Add(dtEnd, 3, 0);
            var btnQuery = new ModernButton { Text = "🔍 查询", Style = ModernButton.ButtonStyle.Primary, Dock = DockStyle.Fill, Font = new Font("微软雅黑", 9), Margin = new Padding(2, 4, 2, 2) };
            filterPanel.Controls.Add(btnQuery, 4, 0);
            var btnExport = new ModernButton { Text = "📤 导出Excel", Style = ModernButton.ButtonStyle.Success, Dock = DockStyle.Fill, Font = new Font("微软雅黑", 9), Margin = new Padding(2, 4, 2, 2) };
            // As with sales, the field is read when the button is clicked, after the assignment
            // below.
            btnExport.Click += (s, e) => ExportGridToExcel(purchaseReportGrid, "采购报表");
            filterPanel.Controls.Add(btnExport, 5, 0);

            purchaseReportGrid = new ModernDataGridView { Dock = DockStyle.Fill };
            purchaseReportGrid.Columns.Add("OrderNumber", "采购单号");
            purchaseReportGrid.Columns.Add("SupplierName", "供应商");
            purchaseReportGrid.Columns.Add("OrderDate", "日期");
            purchaseReportGrid.Columns.Add("TotalAmount", "采购金额");
            purchaseReportGrid.Columns.Add("PaidAmount", "已付金额");
            purchaseReportGrid.Columns.Add("UnpaidAmount", "未付金额");
            purchaseReportGrid.Columns.Add("Status", "状态");

            purchaseReportGrid.Columns["TotalAmount"].DefaultCellStyle.Format = "N2";
            purchaseReportGrid.Columns["PaidAmount"].DefaultCellStyle.Format = "N2";
            purchaseReportGrid.Columns["UnpaidAmount"].DefaultCellStyle.Format = "N2";

            tab.Controls.Add(purchaseReportGrid);
            tab.Controls.Add(filterPanel);

            // Each query click reruns LoadPurchaseReport with the pickers' current values.
            Action loadPurchase = () => LoadPurchaseReport(dtStart.Value, dtEnd.Value);
            btnQuery.Click += (s, e) => loadPurchase();
            loadPurchase();
        }

        /// <summary>
        /// Same shape as LoadSalesReport: unpaid is TotalAmount minus PaidAmount, and the totals
        /// row is appended even for an empty result. Exceptions are caught and discarded by the
        /// surrounding try.
        /// </summary>
        private void LoadPurchaseReport(DateTime start, DateTime end)
        {
            if (purchaseReportGrid == null) return;
            purchaseReportGrid.Rows.Clear();
            try
            {
                var orders = DatabaseService.Instance.GetPurchaseOrders(null, start, end);
                decimal totalPurchase = 0, totalPaid = 0;
                foreach (var order in orders)
                {
                    purchaseReportGrid.Rows.Add(order.OrderNumber, order.SupplierName,
                        order.OrderDate.ToString("yyyy-MM-dd"),
                        order.TotalAmount, order.PaidAmount,
                        order.TotalAmount - order.PaidAmount, order.Status);
                    totalPurchase += order.TotalAmount;
                    totalPaid += order.PaidAmount;
                }
                // For example, purchases of 200 and 300 with only the first paid give a totals row
                // of 500, 200, 300.
                purchaseReportGrid.Rows.Add("合计", "", "", totalPurchase, totalPaid, totalPurchase - totalPaid, "");
                purchaseReportGrid.Rows[purchaseReportGrid.Rows.Count - 1].DefaultCellStyle.Font =
                    new Font("微软雅黑", 9, FontStyle.Bold);
                purchaseReportGrid.Rows[purchaseReportGrid.Rows.Count - 1].DefaultCellStyle.BackColor = ThemeColors.GridHeader;
            }
            catch { }
        }

        /// <summary>
        /// Builds the inventory tab with the same filter strip, defaults and dock order. Its grid
        /// lists stock per warehouse and product with a status column.
        /// </summary>
        private void BuildInventoryReport(TabPage tab)
        {
            var filterPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = 52, ColumnCount = 6, BackColor = ThemeColors.BgMain,
                Padding = new Padding(10, 12, 10, 8), AutoSize = false
            };
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 15F));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 15F));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));

            var lblStart2 = new Label { Text = " 开始日期:", Font = new Font("微软雅黑", 9), AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 8, 4, 0) };
            filterPanel.Controls.Add(lblStart2, 0, 0);
            var dtStart = new DateTimePicker { Dock = DockStyle.Fill, Font = new Font("微软雅黑", 9), Format = DateTimePickerFormat.Short, Value = DateTime.Now.AddYears(-1), Margin = new Padding(0, 6, 6, 4) };
            filterPanel.Controls.Add(dtStart, 1, 0);
            var lblEnd = new Label { Text = " 结束日期:", Font = new Font("微软雅黑", 9), AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 8, 4, 0) };
            filterPanel.Controls.Add(lblEnd, 2, 0);
            var dtEnd = new DateTimePicker { Dock = DockStyle.Fill, Font = new Font("微软雅黑", 9), Format = DateTimePickerFormat.Short, Margin = new Padding(0, 6, 6, 4) };
            filterPanel.Controls.Add(dtEnd, 3, 0);
            var btnQuery = new ModernButton { Text = "🔍 查询", Style = ModernButton.ButtonStyle.Primary, Dock = DockStyle.Fill, Font = new Font("微软雅黑", 9), Margin = new Padding(2, 4, 2, 2) };
            filterPanel.Controls.Add(btnQuery, 4, 0);
            var btnExport = new ModernButton { Text = "📤 导出Excel", Style = ModernButton.ButtonStyle.Success, Dock = DockStyle.Fill, Font = new Font("微软雅黑", 9), Margin = new Padding(2, 4, 2, 2) };
            btnExport.Click += (s, e) => ExportGridToExcel(inventoryReportGrid, "库存报表");
            filterPanel.Controls.Add(btnExport, 5, 0);

            inventoryReportGrid = new ModernDataGridView { Dock = DockStyle.Fill };
            inventoryReportGrid.Columns.Add("WarehouseName", "仓库");
            inventoryReportGrid.Columns.Add("ProductName", "物料名称");
            inventoryReportGrid.Columns.Add("Specification", "规格");
            inventoryReportGrid.Columns.Add("Quantity", "库存数量");
            inventoryReportGrid.Columns.Add("AvgCost", "平均成本");
            inventoryReportGrid.Columns.Add("TotalValue", "库存金额");
            inventoryReportGrid.Columns.Add("SafetyStock", "安全库存");
            inventoryReportGrid.Columns.Add("Status", "状态");

            // Only TotalValue gets N2 here; Quantity and AvgCost display in their default format.
            inventoryReportGrid.Columns["TotalValue"].DefaultCellStyle.Format = "N2";

            tab.Controls.Add(inventoryReportGrid);
            tab.Controls.Add(filterPanel);

            Action loadInventory = () => LoadInventoryReport(dtStart.Value, dtEnd.Value);
            btnQuery.Click += (s, e) => loadInventory();
            loadInventory();
        }

        /// <summary>
        /// Refills the inventory grid from GetInventory called with three null arguments and false,
        /// one row per returned record. A TotalValue totals row is added only when records came
        /// back.
        /// </summary>
        private void LoadInventoryReport(DateTime start, DateTime end)
        {
            // There is no null guard or try block here: the method relies on BuildInventoryReport
            // having set the grid, and any exception from the query reaches the caller.
            inventoryReportGrid.Rows.Clear();
            var inventory = DatabaseService.Instance.GetInventory(null, null, null, false);
            decimal totalValue = 0;
            foreach (var item in inventory)
            {
                // Quantity 0 or below is out of stock, above 0 up to 10 is low, and above 10 is
                // normal. For example, 7 gives 低库存 and 11 gives 正常.
                string status = item.Quantity <= 0 ? "⚠缺货" : (item.Quantity <= 10 ? "低库存" : "正常");
                // The safety stock column always shows the constant 10, the same bound the
                // low-stock test uses.
                inventoryReportGrid.Rows.Add(item.WarehouseName, item.ProductName, item.Specification,
                    item.Quantity, item.AvgCost, item.TotalValue, 10, status);
                totalValue += item.TotalValue;
            }
            // Unlike the sales and purchase reports, an empty result gets no totals row.
            if (inventory.Any())
            {
                // Only the value column carries a total; the other columns get empty strings.
                inventoryReportGrid.Rows.Add("合计", "", "", "", "", totalValue, "", "");
                inventoryReportGrid.Rows[inventoryReportGrid.Rows.Count - 1].DefaultCellStyle.Font =
                    new Font("微软雅黑", 9, FontStyle.Bold);
                inventoryReportGrid.Rows[inventoryReportGrid.Rows.Count - 1].DefaultCellStyle.BackColor = ThemeColors.GridHeader;
            }
        }

        /// <summary>
        /// Builds the product tab with the same filter strip and dock order. Its grid shows each
        /// product's prices alongside stock quantity and value summed over all warehouses.
        /// </summary>
        private void BuildProductReport(TabPage tab)
        {
            var filterPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Top, Height = 52, ColumnCount = 6, BackColor = ThemeColors.BgMain,
                Padding = new Padding(10, 12, 10, 8), AutoSize = false
            };
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 15F));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 15F));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            filterPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));

            var lblStart3 = new Label { Text = " 开始日期:", Font = new Font("微软雅黑", 9), AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 8, 4, 0) };
            filterPanel.Controls.Add(lblStart3, 0, 0);
            var dtStart = new DateTimePicker { Dock = DockStyle.Fill, Font = new Font("微软雅黑", 9), Format = DateTimePickerFormat.Short, Value = DateTime.Now.AddYears(-1), Margin = new Padding(0, 6, 6, 4) };
            filterPanel.Controls.Add(dtStart, 1, 0);
            var lblEnd = new Label { Text = " 结束日期:", Font = new Font("微软雅黑", 9), AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 8, 4, 0) };
            filterPanel.Controls.Add(lblEnd, 2, 0);
            var dtEnd = new DateTimePicker { Dock = DockStyle.Fill, Font = new Font("微软雅黑", 9), Format = DateTimePickerFormat.Short, Margin = new Padding(0, 6, 6, 4) };
            filterPanel.Controls.Add(dtEnd, 3, 0);
            var btnQuery = new ModernButton { Text = "🔍 查询", Style = ModernButton.ButtonStyle.Primary, Dock = DockStyle.Fill, Font = new Font("微软雅黑", 9), Margin = new Padding(2, 4, 2, 2) };
            filterPanel.Controls.Add(btnQuery, 4, 0);
            var btnExport = new ModernButton { Text = "📤 导出Excel", Style = ModernButton.ButtonStyle.Success, Dock = DockStyle.Fill, Font = new Font("微软雅黑", 9), Margin = new Padding(2, 4, 2, 2) };
            btnExport.Click += (s, e) => ExportGridToExcel(productReportGrid, "产品统计");
            filterPanel.Controls.Add(btnExport, 5, 0);

            productReportGrid = new ModernDataGridView { Dock = DockStyle.Fill };
            productReportGrid.Columns.Add("ProductCode", "编码");
            productReportGrid.Columns.Add("ProductName", "名称");
            productReportGrid.Columns.Add("CategoryName", "分类");
            productReportGrid.Columns.Add("Specification", "规格");
            productReportGrid.Columns.Add("Unit", "单位");
            productReportGrid.Columns.Add("PurchasePrice", "采购价");
            productReportGrid.Columns.Add("SalesPrice", "销售价");
            productReportGrid.Columns.Add("TotalInventory", "总库存量");
            productReportGrid.Columns.Add("TotalValue", "库存总价值");

            productReportGrid.Columns["PurchasePrice"].DefaultCellStyle.Format = "N2";
            productReportGrid.Columns["SalesPrice"].DefaultCellStyle.Format = "N2";
            productReportGrid.Columns["TotalValue"].DefaultCellStyle.Format = "N2";

            tab.Controls.Add(productReportGrid);
            tab.Controls.Add(filterPanel);

            Action loadProduct = () => LoadProductReport(dtStart.Value, dtEnd.Value);
            btnQuery.Click += (s, e) => loadProduct();
            loadProduct();
        }

        /// <summary>
        /// Fetches every product and every inventory record once, then sums the records whose
        /// ProductId matches each product's Id. A product with records of 3 and 4 units in two
        /// warehouses shows 7. A product with no records shows 0, because Sum over an empty
        /// sequence returns 0.
        /// </summary>
        private void LoadProductReport(DateTime start, DateTime end)
        {
            productReportGrid.Rows.Clear();
            var products = DatabaseService.Instance.GetAllProducts(null, null);
            var inventory = DatabaseService.Instance.GetInventory(null, null, null, false);

            foreach (var p in products)
            {
                // Each product scans the whole inventory list twice, once per sum, so the work
                // grows with products times inventory records.
                var totalQty = inventory.Where(i => i.ProductId == p.Id).Sum(i => i.Quantity);
                var totalValue = inventory.Where(i => i.ProductId == p.Id).Sum(i => i.TotalValue);
                // No totals row is added for this report.
                productReportGrid.Rows.Add(p.ProductCode, p.ProductName, p.CategoryName, p.Specification,
                    p.Unit, p.PurchasePrice, p.SalesPrice, totalQty, totalValue);
            }
        }

        /// <summary>
        /// Copies the grid's header texts and cell values into a new Excel workbook through COM
        /// automation and saves it where the user chooses. It needs Excel installed, and any
        /// failure is shown in an error message box.
        /// </summary>
        private void ExportGridToExcel(DataGridView grid, string title)
        {
            // The totals row counts toward Rows.Count, so the sales and purchase grids pass this
            // check even when no orders matched.
            if (grid.Rows.Count == 0)
            {
                MessageBox.Show("没有数据可导出，请先点击\"刷新\"加载数据", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                using (var sfd = new SaveFileDialog())
                {
                    sfd.Filter = "Excel文件|*.xlsx";
                    // The default name is the report title, an underscore, then a yyyyMMdd_HHmmss
                    // timestamp, which keeps repeated exports from sharing a name.
                    sfd.FileName = $"{title}_{DateTime.Now:yyyyMMdd_HHmmss}";
                    sfd.DefaultExt = "xlsx";

                    // Cancelling the dialog returns before Excel is started.
                    if (sfd.ShowDialog() != DialogResult.OK) return;

                    // These are declared outside the inner try so the finally block can release
                    // whichever COM objects were created before a failure.
                    Microsoft.Office.Interop.Excel.Application excelApp = null;
                    Microsoft.Office.Interop.Excel.Workbook workbook = null;

                    try
                    {
                        excelApp = new Microsoft.Office.Interop.Excel.Application();
                        // Excel runs hidden, and with alerts off SaveAs does not stop to ask about
                        // the target file; the save dialog has already chosen the path.
                        excelApp.Visible = false;
                        excelApp.DisplayAlerts = false;

                        workbook = excelApp.Workbooks.Add();
                        // Excel collections are 1-based, so index 1 is the first sheet of the new
                        // workbook.
                        var sheet = (Microsoft.Office.Interop.Excel.Worksheet)workbook.Worksheets[1];
                        sheet.Name = title;

                        // 写表头
                        for (int c = 0; c < grid.Columns.Count; c++)
                        {
                            // Header texts go in row 1, with grid column c at Excel column c+1.
                            sheet.Cells[1, c + 1] = grid.Columns[c].HeaderText;
                        }

                        // 表头样式
                        var headerRange = sheet.get_Range(sheet.Cells[1, 1], sheet.Cells[1, grid.Columns.Count]);
                        headerRange.Font.Bold = true;
                        headerRange.Interior.Color = Microsoft.Office.Interop.Excel.XlRgbColor.rgbLightSteelBlue;
                        headerRange.Borders.LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlContinuous;

                        // 写数据
                        for (int r = 0; r < grid.Rows.Count; r++)
                        {
                            for (int c = 0; c < grid.Columns.Count; c++)
                            {
                                // Grid row r goes to sheet row r+2, below the header; for example,
                                // grid row 0 lands on row 2. Values are converted with ToString,
                                // so the grid's N2 display format is not carried over, and a null
                                // cell becomes an empty string.
                                var val = grid.Rows[r].Cells[c].Value;
                                sheet.Cells[r + 2, c + 1] = val?.ToString() ?? "";
                            }
                        }

                        // 自动调整列宽
                        var dataRange = sheet.UsedRange;
                        // UsedRange spans the header and every written row, so AutoFit and the
                        // borders cover the whole table.
                        dataRange.Columns.AutoFit();
                        dataRange.Borders.LineStyle = Microsoft.Office.Interop.Excel.XlLineStyle.xlContinuous;

                        // xlOpenXMLWorkbook matches the .xlsx extension offered by the dialog's
                        // filter.
                        workbook.SaveAs(sfd.FileName, Microsoft.Office.Interop.Excel.XlFileFormat.xlOpenXMLWorkbook);
                        workbook.Close(true, Type.Missing, Type.Missing);

                        // The reported count is grid.Rows.Count, which includes the totals row
                        // when the grid has one.
                        MessageBox.Show($"导出成功！\n共导出 {grid.Rows.Count} 行数据\n\n文件路径：{sfd.FileName}",
                            "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    finally
                    {
                        // Runs whether or not saving succeeded. Releasing the workbook, then
                        // quitting and releasing the application, keeps the hidden Excel process
                        // from staying alive after the export.
                        if (workbook != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(workbook);
                        if (excelApp != null)
                        {
                            excelApp.Quit();
                            System.Runtime.InteropServices.Marshal.ReleaseComObject(excelApp);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures from the dialog, Excel start-up, writing or saving. By this
                // point the inner finally has already run and shut Excel down.
                MessageBox.Show("导出失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
