/*
 * Shows purchase orders in a filterable grid inside a user control and sends row actions to the
 * database service or an edit dialog. The constructor builds the controls first and then calls
 * LoadOrders. LoadOrders clears the grid and refills it from
 * DatabaseService.Instance.GetPurchaseOrders, using the status combo and the two date pickers as
 * filters. Changing a filter, pressing refresh or finishing an action calls LoadOrders again, so
 * the grid is rebuilt from the service each time instead of being patched in place. Each action
 * reads the order id back from the Id column of the double-clicked or selected row.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Services;
using JXCSystem.ERPSystem.Models;
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.Utils;

namespace JXCSystem.ERPSystem.
进销存系统.Forms
{
    public class PurchaseOrderForm : UserControl
    {
        /// <summary>
        /// The signed-in user; its Username is recorded when an order is approved, and the whole
        /// object is handed to each edit dialog.
        /// </summary>
        private readonly User _currentUser;
        /// <summary>
        /// Rebuilt row by row by LoadOrders; every row action reads the order id from the column
        /// named Id, so that column name must not change.
        /// </summary>
        private ModernDataGridView grid;
        private ComboBox cmbStatus;
        private DateTimePicker dtStart;
        private DateTimePicker dtEnd;

        public PurchaseOrderForm(User currentUser)
        {
            _currentUser = currentUser;
            this.BackColor = ThemeColors.BgMain;
            // InitializeUI must run before LoadOrders, because LoadOrders clears and fills grid,
            // which only exists once the UI has been built.
            InitializeUI();
            LoadOrders();
        }

        private void InitializeUI()
        {
            // 标题
            Label lblTitle = new Label
            {
                Text = "采购管理",
                Font = new Font("微软雅黑", 16F, FontStyle.Bold),
                ForeColor = ThemeColors.TextPrimary,
                Location = new Point(10, 5),
                Size = new Size(300, 40)
            };
            this.Controls.Add(lblTitle);

            Label lblDesc = new Label
            {
                Text = "管理采购订单：创建、审核、入库、付款跟踪",
                Font = new Font("微软雅黑", 9F),
                ForeColor = ThemeColors.TextSecondary,
                Location = new Point(10, 45),
                Size = new Size(500, 20)
            };
            this.Controls.Add(lblDesc);

            // 工具栏
            Panel toolbar = new Panel
            {
                Location = new Point(10, 70),
                Height = 40,
                BackColor = Color.Transparent,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };

            Label lblStatus = new Label
            {
                Text = "状态:",
                Font = new Font("微软雅黑", 9F),
                Location = new Point(0, 8),
                Size = new Size(40, 24),
                TextAlign = ContentAlignment.MiddleLeft
            };
            toolbar.Controls.Add(lblStatus);

            cmbStatus = new ComboBox
            {
                Font = new Font("微软雅黑", 9F),
                Size = new Size(120, 28),
                Location = new Point(40, 5),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // Index 0 is the all-orders choice; LoadOrders does not treat it specially and passes
            // its text to GetPurchaseOrders unchanged, like the other entries.
            cmbStatus.Items.AddRange(new string[] { "全部", "待审核", "已审核", "部分入库", "已完成", "已取消" });
            cmbStatus.SelectedIndex = 0;
            // The handler is attached after SelectedIndex is set, so the initial selection does
            // not trigger a load; the constructor's own LoadOrders call does that.
            cmbStatus.SelectedIndexChanged += (s, e) => LoadOrders();
            toolbar.Controls.Add(cmbStatus);

            Label lblDate = new Label
            {
                Text = "日期:",
                Font = new Font("微软雅黑", 9F),
                Location = new Point(180, 8),
                Size = new Size(40, 24),
                TextAlign = ContentAlignment.MiddleLeft
            };
            toolbar.Controls.Add(lblDate);

            dtStart = new DateTimePicker
            {
                Font = new Font("微软雅黑", 9F),
                Size = new Size(120, 28),
                Location = new Point(220, 5),
                Format = DateTimePickerFormat.Short
            };
            // Each picker reloads on every value change, so stepping through several dates runs
            // one query per change.
            dtStart.ValueChanged += (s, e) => LoadOrders();
            toolbar.Controls.Add(dtStart);

            Label lblTo = new Label
            {
                Text = "~",
                Font = new Font("微软雅黑", 9F),
                Location = new Point(345, 8),
                Size = new Size(20, 24),
                TextAlign = ContentAlignment.MiddleCenter
            };
            toolbar.Controls.Add(lblTo);

            dtEnd = new DateTimePicker
            {
                Font = new Font("微软雅黑", 9F),
                Size = new Size(120, 28),
                Location = new Point(365, 5),
                Format = DateTimePickerFormat.Short
            };
            dtEnd.ValueChanged += (s, e) => LoadOrders();
            toolbar.Controls.Add(dtEnd);

            ModernButton btnAdd = new ModernButton
            {
                Text = "+ 新建采购单",
                Style = ModernButton.ButtonStyle.Accent,
                Size = new Size(120, 32),
                Location = new Point(510, 4),
                Font = new Font("微软雅黑", 9F)
            };
            // Id 0 is passed when the add button is used, while existing rows pass their stored
            // Id.
            btnAdd.Click += (s, e) => OpenEditForm(0);
            toolbar.Controls.Add(btnAdd);

            ModernButton btnRefresh = new ModernButton
            {
                Text = "刷新",
                Style = ModernButton.ButtonStyle.Accent,
                Size = new Size(70, 32),
                Location = new Point(640, 4),
                Font = new Font("微软雅黑", 9F)
            };
            btnRefresh.Click += (s, e) => LoadOrders();
            toolbar.Controls.Add(btnRefresh);

            ModernButton btnExport = new ModernButton
            {
                Text = "导出Excel",
                Style = ModernButton.ButtonStyle.Primary,
                Size = new Size(90, 32),
                Location = new Point(720, 4),
                Font = new Font("微软雅黑", 9F)
            };
            // Passes the grid control itself, whose rows are whatever the last LoadOrders produced
            // under the current filters.
            btnExport.Click += (s, e) => ExcelExportHelper.ExportDataGridView(grid, "采购订单清单", "采购订单列表");
            toolbar.Controls.Add(btnExport);

            this.Controls.Add(toolbar);

            // 列表
            grid = new ModernDataGridView
            {
                Location = new Point(10, 120),
                Size = new Size(this.Width - 20, this.Height - 140),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            // The grid size above comes from the control's size at construction time, before any
            // parent lays it out. The four-side anchor then keeps the margins as the control is
            // resized. With the 150 by 150 default UserControl size, the grid starts at 130 by 10.
            grid.Columns.Add("Id", "ID");
            grid.Columns.Add("OrderNumber", "单号");
            grid.Columns.Add("SupplierName", "供应商");
            grid.Columns.Add("OrderDate", "采购日期");
            grid.Columns.Add("ExpectedDate", "预计到货");
            grid.Columns.Add("TotalAmount", "总额");
            grid.Columns.Add("Status", "状态");
            grid.Columns.Add("PaymentStatus", "付款状态");
            grid.Columns.Add("Creator", "制单人");

            // This format works only because LoadOrders stores TotalAmount as a number rather than
            // text; 1234.5 then shows as 1,234.50 under a culture with comma grouping.
            grid.Columns["TotalAmount"].DefaultCellStyle.Format = "N2";

            grid.CellDoubleClick += (s, e) =>
            {
                // RowIndex is -1 for the column header, which has no order behind it.
                if (e.RowIndex >= 0)
                {
                    int id = Convert.ToInt32(grid.Rows[e.RowIndex].Cells["Id"].Value);
                    OpenEditForm(id);
                }
            };

            // 右键菜单
            ContextMenuStrip ctxMenu = new ContextMenuStrip();
            ctxMenu.Items.Add("查看/编辑", null, (s, e) =>
            {
                if (grid.SelectedRows.Count > 0)
                {
                    int id = Convert.ToInt32(grid.SelectedRows[0].Cells["Id"].Value);
                    OpenEditForm(id);
                }
            });
            ctxMenu.Items.Add("审核", null, (s, e) =>
            {
                if (grid.SelectedRows.Count > 0)
                {
                    int id = Convert.ToInt32(grid.SelectedRows[0].Cells["Id"].Value);
                    // Approval records the current user's name; cancelling below passes null in
                    // that position instead.
                    DatabaseService.Instance.UpdatePurchaseOrderStatus(id, "已审核", _currentUser.Username);
                    LoadOrders();
                }
            });
            ctxMenu.Items.Add("取消", null, (s, e) =>
            {
                // The && shows the confirmation only when a row is selected; answering No leaves
                // the order untouched.
                if (grid.SelectedRows.Count > 0 && MessageBox.Show("确定取消该采购单？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    int id = Convert.ToInt32(grid.SelectedRows[0].Cells["Id"].Value);
                    DatabaseService.Instance.UpdatePurchaseOrderStatus(id, "已取消", null);
                    LoadOrders();
                }
            });
            ctxMenu.Items.Add(new ToolStripSeparator());
            ctxMenu.Items.Add("删除", null, (s, e) =>
            {
                if (grid.SelectedRows.Count > 0 && MessageBox.Show("确定删除？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    int id = Convert.ToInt32(grid.SelectedRows[0].Cells["Id"].Value);
                    // Deletion is confirmed the same way, and the reload that follows drops the
                    // removed row from the grid.
                    DatabaseService.Instance.DeletePurchaseOrder(id);
                    LoadOrders();
                }
            });
            grid.ContextMenuStrip = ctxMenu;

            this.Controls.Add(grid);
        }

        private void LoadOrders()
        {
            // Rows are cleared first so each call shows only the latest query result instead of
            // adding to the old rows.
            grid.Rows.Clear();
            // The null-conditional operators turn a missing control or an empty selection into
            // null filter values instead of throwing.
            var status = cmbStatus?.SelectedItem?.ToString();

            foreach (var o in DatabaseService.Instance.GetPurchaseOrders(status, dtStart?.Value, dtEnd?.Value))
            {
                // Values go in the same order as the columns created in InitializeUI. Dates become
                // yyyy-MM-dd text, and a missing ExpectedDate becomes a null, blank cell.
                grid.Rows.Add(new object[]
                {
                    o.Id,
                    o.OrderNumber,
                    o.SupplierName,
                    o.OrderDate.ToString("yyyy-MM-dd"),
                    o.ExpectedDate?.ToString("yyyy-MM-dd"),
                    o.TotalAmount,
                    o.Status,
                    o.PaymentStatus,
                    o.Creator
                });
            }
        }

        private void OpenEditForm(int id)
        {
            var form = new PurchaseOrderEditForm(_currentUser, id);
            // The list reloads only when the dialog returns OK; any other result leaves the grid
            // as it was.
            if (form.ShowDialog() == DialogResult.OK)
            {
                LoadOrders();
            }
        }
    }
}
