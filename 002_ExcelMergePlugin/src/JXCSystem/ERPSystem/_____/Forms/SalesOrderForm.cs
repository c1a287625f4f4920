/*
 * Shows sales orders in a filterable grid and lets the user create, edit, approve, ship, cancel,
 * delete and export them. The constructor builds the controls and then calls LoadOrders, which
 * clears the grid and refills it from DatabaseService using the current status and date filters.
 * Each filter change, the refresh button, every context-menu action and each edit dialog closed
 * with OK calls LoadOrders again. Each action reads the order Id from the Id column of the clicked
 * or first selected row.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Services;
using JXCSystem.ERPSystem.Models;
using JXCSystem.ERPSystem.Utils;
using JXCSystem.ERPSystem.Controls;

namespace JXCSystem.ERPSystem.进销存系统.Forms
{
    public class SalesOrderForm : UserControl
    {
        /// <summary>
        /// Stored once in the constructor; its Username is recorded when approving an order and
        /// when posting stock movements.
        /// </summary>
        private readonly User _currentUser;
        private ModernDataGridView grid;
        private ComboBox cmbStatus;
        private DateTimePicker dtStart, dtEnd;
        private TableLayoutPanel mainLayout;

        /// <summary>
        /// InitializeUI must run before LoadOrders because LoadOrders writes into grid, which
        /// InitializeUI creates.
        /// </summary>
        public SalesOrderForm(User currentUser)
        {
            _currentUser = currentUser;
            this.BackColor = ThemeColors.BgMain;
            InitializeUI();
            LoadOrders();
        }

        private void InitializeUI()
        {
            this.AutoScroll = true;
            mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = ThemeColors.BgMain,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The first row is fixed at 110 pixels for the title, filters and buttons, and the
            // grid takes all remaining height.
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 110));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // Top panel
            Panel topPanel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain };

            Label title = new Label { Text = "销售管理", Font = new Font("微软雅黑", 15F, FontStyle.Bold), ForeColor = ThemeColors.GridHeaderText, Location = new Point(15, 8), Size = new Size(300, 30), BackColor = Color.Transparent };
            topPanel.Controls.Add(title);
            Label desc = new Label { Text = "管理销售订单：创建、审核、出库、收款跟踪", Font = new Font("微软雅黑", 9F), ForeColor = ThemeColors.TextSecondary, Location = new Point(15, 38), Size = new Size(500, 18), BackColor = Color.Transparent };
            topPanel.Controls.Add(desc);

            topPanel.Controls.Add(new Label { Text = "状态:", Font = new Font("微软雅黑", 9F), Location = new Point(15, 68), Size = new Size(45, 24), TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent });
            cmbStatus = new ComboBox { Font = new Font("微软雅黑", 9F), Size = new Size(120, 28), Location = new Point(60, 65), DropDownStyle = ComboBoxStyle.DropDownList };
            cmbStatus.Items.AddRange(new object[] { "全部", "待审核", "已审核", "部分出库", "已完成", "已取消" });
            // The index is set before the handler below is attached, so this selection does not
            // call LoadOrders while grid is still null.
            cmbStatus.SelectedIndex = 0;
            // The selected text, such as "待审核", is passed unchanged as the status filter,
            // including "全部".
            cmbStatus.SelectedIndexChanged += (s, e) => LoadOrders();
            topPanel.Controls.Add(cmbStatus);

            topPanel.Controls.Add(new Label { Text = "日期:", Font = new Font("微软雅黑", 9F), Location = new Point(195, 68), Size = new Size(40, 24), TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent });
            dtStart = new DateTimePicker { Font = new Font("微软雅黑", 9F), Size = new Size(120, 28), Location = new Point(235, 65), Format = DateTimePickerFormat.Short };
            dtStart.ValueChanged += (s, e) => LoadOrders();
            topPanel.Controls.Add(dtStart);
            topPanel.Controls.Add(new Label { Text = "~", Font = new Font("微软雅黑", 9F), Location = new Point(360, 68), Size = new Size(15, 24), TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent });
            dtEnd = new DateTimePicker { Font = new Font("微软雅黑", 9F), Size = new Size(120, 28), Location = new Point(375, 65), Format = DateTimePickerFormat.Short };
            dtEnd.ValueChanged += (s, e) => LoadOrders();
            topPanel.Controls.Add(dtEnd);

            ModernButton btnAdd = new ModernButton { Text = "+ 新建销售单", Style = ModernButton.ButtonStyle.Accent, Size = new Size(120, 32), Location = new Point(520, 63), Font = new Font("微软雅黑", 9F) };
            // Id 0 is passed for a new order, while double-click and the view/edit menu pass the
            // Id of an existing row.
            btnAdd.Click += (s, e) => OpenEditForm(0);
            topPanel.Controls.Add(btnAdd);

            ModernButton btnRefresh = new ModernButton { Text = "刷新", Style = ModernButton.ButtonStyle.Accent, Size = new Size(80, 32), Location = new Point(650, 63), Font = new Font("微软雅黑", 9F) };
            btnRefresh.Click += (s, e) => LoadOrders();
            topPanel.Controls.Add(btnRefresh);

            ModernButton btnExport = new ModernButton { Text = "导出Excel", Style = ModernButton.ButtonStyle.Primary, Size = new Size(90, 32), Location = new Point(740, 63), Font = new Font("微软雅黑", 9F) };
            // Exports whatever rows the grid holds now, so the current status and date filters
            // decide what is written.
            btnExport.Click += (s, e) => ExcelExportHelper.ExportDataGridView(grid, "销售订单清单", "销售订单列表");
            topPanel.Controls.Add(btnExport);

            mainLayout.Controls.Add(topPanel, 0, 0);

            // Grid
            grid = new ModernDataGridView { Dock = DockStyle.Fill };
            grid.Columns.Add("Id", "ID");
            grid.Columns.Add("OrderNumber", "单号");
            grid.Columns.Add("CustomerName", "客户");
            grid.Columns.Add("OrderDate", "销售日期");
            grid.Columns.Add("DeliveryDate", "交货日期");
            grid.Columns.Add("TotalAmount", "总额");
            grid.Columns.Add("Status", "状态");
            grid.Columns.Add("PaymentStatus", "收款状态");
            grid.Columns.Add("Creator", "制单人");
            // Shows totals with two decimals and group separators, so 1234.5 appears as 1,234.50
            // under an en-US culture.
            grid.Columns["TotalAmount"].DefaultCellStyle.Format = "N2";
            // RowIndex is -1 for the header row, so double-clicking a header does not open the
            // editor.
            grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) OpenEditForm(Convert.ToInt32(grid.Rows[e.RowIndex].Cells["Id"].Value)); };

            ContextMenuStrip ctx = new ContextMenuStrip();
            ctx.Items.Add("查看/编辑", null, (s, e) => { if (grid.SelectedRows.Count > 0) OpenEditForm(Convert.ToInt32(grid.SelectedRows[0].Cells["Id"].Value)); });
            ctx.Items.Add("审核", null, (s, e) => {
                if (grid.SelectedRows.Count > 0)
                {
                    // Approval records the current user's name, unlike cancel and shipping, which
                    // pass null.
                    DatabaseService.Instance.UpdateSalesOrderStatus(Convert.ToInt32(grid.SelectedRows[0].Cells["Id"].Value), "已审核", _currentUser.Username);
                    LoadOrders();
                }
            });
            ctx.Items.Add("出库 (审核通过后可出库)", null, (s, e) => {
                if (grid.SelectedRows.Count > 0)
                {
                    int id = Convert.ToInt32(grid.SelectedRows[0].Cells["Id"].Value);
                    var details = DatabaseService.Instance.GetSalesOrderDetails(id);
                    // All orders are fetched with no filters and searched by Id to read this
                    // order's Status, WarehouseId and OrderNumber.
                    var orders = DatabaseService.Instance.GetSalesOrders(null, null, null);
                    var order = orders.FirstOrDefault(o => o.Id == id);
                    // Shipping is blocked with a warning unless the order is "已审核" or "部分出库"; for
                    // example, a "待审核" order stops here and no stock changes.
                    if (order != null && order.Status != "已审核" && order.Status != "部分出库")
                    {
                        MessageBox.Show("只有已审核的订单可以出库！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    if (order != null)
                    {
                        foreach (var d in details)
                        {
                            // Each detail line posts an "Out" movement to the order's warehouse,
                            // with the quantity negated, the line's unit price, the order number
                            // as reference and the current user; a line of 5 units therefore
                            // lowers stock by 5.
                            DatabaseService.Instance.UpdateInventory(d.ProductId, order.WarehouseId, -d.Quantity, "销售出库", "Out", d.UnitPrice, order.OrderNumber, _currentUser.Username);
                        }
                    }
                    // After the stock postings, the order is set to "已完成" and the grid is reloaded
                    // before the confirmation message appears.
                    DatabaseService.Instance.UpdateSalesOrderStatus(id, "已完成", null);
                    LoadOrders();
                    MessageBox.Show("出库完成！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            });
            ctx.Items.Add("取消", null, (s, e) => {
                // The confirmation prompt is shown only when a row is selected, and the status
                // changes only on Yes.
                if (grid.SelectedRows.Count > 0 && MessageBox.Show("确定取消？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    DatabaseService.Instance.UpdateSalesOrderStatus(Convert.ToInt32(grid.SelectedRows[0].Cells["Id"].Value), "已取消", null);
                    LoadOrders();
                }
            });
            ctx.Items.Add(new ToolStripSeparator());
            ctx.Items.Add("删除", null, (s, e) => {
                // Deletion needs a selected row and a Yes answer; the row then disappears through
                // the reload that follows.
                if (grid.SelectedRows.Count > 0 && MessageBox.Show("确定删除？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    DatabaseService.Instance.DeleteSalesOrder(Convert.ToInt32(grid.SelectedRows[0].Cells["Id"].Value));
                    LoadOrders();
                }
            });
            grid.ContextMenuStrip = ctx;
            mainLayout.Controls.Add(grid, 0, 1);

            this.Controls.Add(mainLayout);
        }

        private void LoadOrders()
        {
            // Clearing first makes each call a full rebuild, so rows never pile up across repeated
            // filter changes.
            grid.Rows.Clear();
            // The null-conditional operators return null for any filter control that does not yet
            // exist, so that filter is passed as null.
            string status = cmbStatus?.SelectedItem?.ToString();
            var orders = DatabaseService.Instance.GetSalesOrders(status, dtStart?.Value, dtEnd?.Value);
            foreach (var o in orders)
            {
                // Values are added in column order, with dates formatted as yyyy-MM-dd; a missing
                // DeliveryDate leaves its cell empty.
                grid.Rows.Add(o.Id, o.OrderNumber, o.CustomerName, o.OrderDate.ToString("yyyy-MM-dd"), o.DeliveryDate?.ToString("yyyy-MM-dd"), o.TotalAmount, o.Status, o.PaymentStatus, o.Creator);
            }
        }

        private void OpenEditForm(int id)
        {
            var form = new SalesOrderEditForm(_currentUser, id);
            // The grid reloads only when the dialog returns OK, so a cancelled edit leaves the
            // list unchanged.
            if (form.ShowDialog() == DialogResult.OK) LoadOrders();
        }
    }
}
