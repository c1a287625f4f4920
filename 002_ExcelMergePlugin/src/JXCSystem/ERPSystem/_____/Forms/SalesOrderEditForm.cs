/*
 * Runs a WinForms dialog that creates or edits one sales order, made of a header, a grid of
 * product lines and a running total. The constructor builds a three-row layout and, when the order
 * id is positive, fills the header and line grid from DatabaseService. Lines come from a modal
 * product picker. Every edit or removal reruns CalcTotal, which rewrites each line amount and puts
 * the formatted sum into lblTotal. On save, the total is parsed back out of that label, the grid
 * rows become SalesOrderDetail objects, and both go to SaveSalesOrder before the dialog closes
 * with OK.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Models;
using JXCSystem.ERPSystem.Services;
using JXCSystem.ERPSystem.Utils;
using JXCSystem.ERPSystem.Controls;
using ExcelMergePlugin;

namespace JXCSystem.ERPSystem.进销存系统.Forms
{
    /// <summary>
    /// The dialog result is set to OK only after SaveSalesOrder and LogAction both return without
    /// an exception. The cancel button sets it to Cancel.
    /// </summary>
    public class SalesOrderEditForm : Form
    {
        private readonly User _currentUser;
        /// <summary>
        /// A value of 0 means a new order, and a positive value loads that order. The same value is
        /// sent as the saved order's Id, and it chooses the status, the log action and the title
        /// text.
        /// </summary>
        private int _orderId;
        private ComboBox cmbCustomer, cmbWarehouse;
        private TextBox txtOrderNumber, txtNotes, txtDeliveryAddr;
        private DateTimePicker dtOrder, dtDelivery;
        /// <summary>
        /// The columns are addressed by name in CalcTotal, AddProductRow, LoadOrder and the save
        /// handler, so renaming a column means updating all four.
        /// </summary>
        private ModernDataGridView detailGrid;
        /// <summary>
        /// Besides displaying the sum, this label's text is the source of TotalAmount at save time.
        /// </summary>
        private Label lblTotal;

        public SalesOrderEditForm(User currentUser, int orderId)
        {
            _currentUser = currentUser;
            _orderId = orderId;
            Text = orderId == 0 ? "新建销售单" : "编辑销售单";
            Size = new Size(1200, 800); MinimumSize = new Size(1000, 700);
            StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.Sizable;
            BackColor = ThemeColors.BgMain;
            // The controls must exist before LoadOrder, because LoadOrder writes straight into
            // them. ScreenHelper.Adapt is called only after the controls are built and filled.
            InitializeUI();
            if (orderId > 0) LoadOrder();
            ScreenHelper.Adapt(this);
        }

        #region UI
        private void InitializeUI()
        {
            // Main layout: top form, middle grid, bottom totals
            TableLayoutPanel mainLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Padding = new Padding(15), BackColor = ThemeColors.BgMain };
            // The 250-pixel top row holds the title at y=10 and the 185-pixel field table at y=45,
            // which ends at 230, plus the one-pixel divider.
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 250)); // top form
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F)); // center grid (fills remaining)
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));  // bottom totals + buttons

            Panel topPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            BuildTopPanel(topPanel);
            mainLayout.Controls.Add(topPanel, 0, 0);

            Panel centerPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            BuildCenterPanel(centerPanel);
            mainLayout.Controls.Add(centerPanel, 0, 1);

            Panel bottomPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            BuildBottomPanel(bottomPanel);
            mainLayout.Controls.Add(bottomPanel, 0, 2);

            this.Controls.Add(mainLayout);
        }

        private void BuildTopPanel(Panel panel)
        {
            Label lblTitle = new Label
            {
                Text = _orderId == 0 ? "新建销售单" : "编辑销售单",
                Font = new Font("微软雅黑", 14f, FontStyle.Bold),
                ForeColor = ThemeColors.GridHeaderText,
                Location = new Point(15, 10),
                AutoSize = true,
                BackColor = Color.Transparent
            };
            panel.Controls.Add(lblTitle);

            // The table is placed absolutely rather than docked, so its width is set by hand here
            // and again in the panel's Resize handler below.
            TableLayoutPanel formLayout = new TableLayoutPanel
            {
                Location = new Point(15, 45),
                Size = new Size(panel.Width - 30, 185),
                BackColor = Color.White,
                ColumnCount = 4,
                RowCount = 4
            };
            formLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));   // label
            formLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            formLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));   // label
            formLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            formLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            formLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            formLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            // The row heights total 40+40+40+60=180, which fits the fixed table height of 185. The
            // taller last row gives the multiline notes box room.
            formLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60F));

            // Create controls
            txtOrderNumber = new TextBox
            {
                Font = new Font("微软雅黑", 10f),
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = ThemeColors.BgInput,
                Margin = new Padding(3, 5, 10, 5)
            };
            // A fresh number is generated on every construction. In edit mode LoadOrder overwrites
            // it with the stored number and makes the box read-only.
            txtOrderNumber.Text = Utils.Utils.GenerateOrderNumber("SO");

            cmbCustomer = new ComboBox
            {
                Font = new Font("微软雅黑", 10f),
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(3, 5, 3, 5)
            };
            // DropDownList style limits the choice to the loaded active customers. SelectedValue
            // is the row's Id, which the save handler converts to CustomerId.
            LoadCombo(cmbCustomer, "Customers", "CustomerName");

            dtOrder = new DateTimePicker
            {
                Font = new Font("微软雅黑", 10f),
                Dock = DockStyle.Fill,
                Format = DateTimePickerFormat.Short,
                Margin = new Padding(3, 5, 10, 5)
            };

            dtDelivery = new DateTimePicker
            {
                Font = new Font("微软雅黑", 10f),
                Dock = DockStyle.Fill,
                Format = DateTimePickerFormat.Short,
                Value = DateTime.Now.AddDays(15),
                Margin = new Padding(3, 5, 3, 5)
            };

            cmbWarehouse = new ComboBox
            {
                Font = new Font("微软雅黑", 10f),
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                Margin = new Padding(3, 5, 10, 5)
            };
            LoadCombo(cmbWarehouse, "Warehouses", "WarehouseName");

            txtDeliveryAddr = new TextBox
            {
                Font = new Font("微软雅黑", 10f),
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = ThemeColors.BgInput,
                Margin = new Padding(3, 5, 3, 5)
            };

            txtNotes = new TextBox
            {
                Font = new Font("微软雅黑", 10f),
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = ThemeColors.BgInput,
                Margin = new Padding(3, 5, 3, 5),
                Multiline = true
            };

            // Add controls to form layout in proper order
            // Row 0: Order Number | Customer
            Label lblOrderNumber = new Label
            {
                Text = "单号:",
                Font = new Font("微软雅黑", 10f),
                TextAlign = ContentAlignment.MiddleRight,
                Dock = DockStyle.Fill,
                Margin = new Padding(3, 5, 5, 5),
                BackColor = Color.Transparent
            };
            formLayout.Controls.Add(lblOrderNumber, 0, 0);
            formLayout.Controls.Add(txtOrderNumber, 1, 0);

            Label lblCustomer = new Label
            {
                Text = "客户:",
                Font = new Font("微软雅黑", 10f),
                TextAlign = ContentAlignment.MiddleRight,
                Dock = DockStyle.Fill,
                Margin = new Padding(3, 5, 5, 5),
                BackColor = Color.Transparent
            };
            formLayout.Controls.Add(lblCustomer, 2, 0);
            formLayout.Controls.Add(cmbCustomer, 3, 0);

            // Row 1: Order Date | Delivery Date
            Label lblOrderDate = new Label
            {
                Text = "销售日期:",
                Font = new Font("微软雅黑", 10f),
                TextAlign = ContentAlignment.MiddleRight,
                Dock = DockStyle.Fill,
                Margin = new Padding(3, 5, 5, 5),
                BackColor = Color.Transparent
            };
            formLayout.Controls.Add(lblOrderDate, 0, 1);
            formLayout.Controls.Add(dtOrder, 1, 1);

            Label lblDeliveryDate = new Label
            {
                Text = "交货日期:",
                Font = new Font("微软雅黑", 10f),
                TextAlign = ContentAlignment.MiddleRight,
                Dock = DockStyle.Fill,
                Margin = new Padding(3, 5, 5, 5),
                BackColor = Color.Transparent
            };
            formLayout.Controls.Add(lblDeliveryDate, 2, 1);
            formLayout.Controls.Add(dtDelivery, 3, 1);

            // Row 2: Warehouse | Delivery Address
            Label lblWarehouse = new Label
            {
                Text = "仓库:",
                Font = new Font("微软雅黑", 10f),
                TextAlign = ContentAlignment.MiddleRight,
                Dock = DockStyle.Fill,
                Margin = new Padding(3, 5, 5, 5),
                BackColor = Color.Transparent
            };
            formLayout.Controls.Add(lblWarehouse, 0, 2);
            formLayout.Controls.Add(cmbWarehouse, 1, 2);

            Label lblDeliveryAddr = new Label
            {
                Text = "收货地址:",
                Font = new Font("微软雅黑", 10f),
                TextAlign = ContentAlignment.MiddleRight,
                Dock = DockStyle.Fill,
                Margin = new Padding(3, 5, 5, 5),
                BackColor = Color.Transparent
            };
            formLayout.Controls.Add(lblDeliveryAddr, 2, 2);
            formLayout.Controls.Add(txtDeliveryAddr, 3, 2);

            // Row 3: Notes (spans 3 columns)
            Label lblNotes = new Label
            {
                Text = "备注:",
                Font = new Font("微软雅黑", 10f),
                TextAlign = ContentAlignment.MiddleRight,
                Dock = DockStyle.Fill,
                Margin = new Padding(3, 5, 5, 5),
                BackColor = Color.Transparent
            };
            formLayout.Controls.Add(lblNotes, 0, 3);
            formLayout.Controls.Add(txtNotes, 1, 3);
            // Spanning three columns lets the notes box fill columns 1 to 3 of the last row, next
            // to its label in column 0.
            formLayout.SetColumnSpan(txtNotes, 3);

            panel.Controls.Add(formLayout);

            // Docked to the bottom, the divider draws a one-pixel line under the field table.
            Panel divider = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = ThemeColors.Border };
            panel.Controls.Add(divider);

            // Update formLayout size when panel resizes
            panel.Resize += (s, e) =>
            {
                // The 15-pixel inset on each side is kept: a 1170-pixel-wide panel gives a
                // 1140-pixel table.
                formLayout.Size = new Size(panel.Width - 30, 185);
            };
        }

        private void BuildCenterPanel(Panel panel)
        {
            panel.Padding = new Padding(10, 5, 10, 5);
            Panel toolbarPanel = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Color.White };

            ModernButton btnAdd = new ModernButton
            {
                Text = "+ 添加明细行",
                Style = ModernButton.ButtonStyle.Success,
                Size = new Size(120, 30),
                Location = new Point(0, 5),
                Font = new Font("微软雅黑", 9.5f)
            };
            // Each click opens the modal picker. A confirmed choice appends one line through
            // AddProductRow.
            btnAdd.Click += (s, e) => SelectProductForDetail();
            toolbarPanel.Controls.Add(btnAdd);

            ModernButton btnDel = new ModernButton
            {
                Text = "删除选中行",
                Style = ModernButton.ButtonStyle.Danger,
                Size = new Size(110, 30),
                Location = new Point(130, 5),
                Font = new Font("微软雅黑", 9.5f)
            };
            btnDel.Click += (s, e) =>
            {
                // Only the first selected row is removed per click, and nothing happens when no
                // row is selected.
                if (detailGrid.SelectedRows.Count > 0)
                {
                    detailGrid.Rows.RemoveAt(detailGrid.SelectedRows[0].Index);
                    // Removing the row also raises RowsRemoved, whose handler runs CalcTotal as
                    // well.
                    CalcTotal();
                }
            };
            toolbarPanel.Controls.Add(btnDel);

            panel.Controls.Add(toolbarPanel);

            // Cells are editable so that quantity and price can be typed in. AllowUserToAddRows is
            // false, so the grid only holds rows added in code.
            detailGrid = new ModernDataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                BackColor = Color.White,
                ReadOnly = false
            };
            detailGrid.RowTemplate.Height = 36;
            detailGrid.ColumnHeadersHeight = 40;
            detailGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            detailGrid.EnableHeadersVisualStyles = false;
            detailGrid.ColumnHeadersDefaultCellStyle.BackColor = ThemeColors.GridHeader;
            detailGrid.ColumnHeadersDefaultCellStyle.ForeColor = ThemeColors.GridHeaderText;
            detailGrid.ColumnHeadersDefaultCellStyle.Font = new Font("微软雅黑", 9.5f, FontStyle.Bold);

            detailGrid.Columns.Add("ProductId", "产品ID");
            detailGrid.Columns.Add("ProductCode", "产品编码");
            detailGrid.Columns.Add("ProductName", "产品名称");
            detailGrid.Columns.Add("Specification", "规格");
            detailGrid.Columns.Add("Unit", "单位");
            detailGrid.Columns.Add("Quantity", "数量");
            detailGrid.Columns.Add("UnitPrice", "单价");
            detailGrid.Columns.Add("Amount", "金额");
            detailGrid.Columns.Add("Notes", "备注");
            // ProductId stays hidden but is still read on save to build each SalesOrderDetail.
            detailGrid.Columns["ProductId"].Visible = false;
            detailGrid.Columns["UnitPrice"].DefaultCellStyle.Format = "N4";
            // These formats affect display only. The stored cell values keep full precision, and
            // CalcTotal works on those.
            detailGrid.Columns["Amount"].DefaultCellStyle.Format = "N2";
            // Any finished cell edit recomputes every amount. A value typed directly into Amount
            // is therefore replaced by quantity times unit price.
            detailGrid.CellEndEdit += (s, e) => CalcTotal();
            detailGrid.RowsRemoved += (s, e) => CalcTotal();
            panel.Controls.Add(detailGrid);
        }

        private void BuildBottomPanel(Panel panel)
        {
            panel.BackColor = Color.White;
            lblTotal = new Label
            {
                Text = "合计金额: ¥0.00",
                Font = new Font("微软雅黑", 14f, FontStyle.Bold),
                ForeColor = ThemeColors.Danger,
                AutoSize = true,
                BackColor = Color.Transparent
            };

            ModernButton btnSave = new ModernButton
            {
                Text = "保存",
                Style = ModernButton.ButtonStyle.Accent,
                Size = new Size(120, 40),
                Font = new Font("微软雅黑", 11f, FontStyle.Bold)
            };
            btnSave.Click += BtnSave_Click;

            ModernButton btnCancel = new ModernButton
            {
                Text = "取消",
                Style = ModernButton.ButtonStyle.Outline,
                Size = new Size(100, 40),
                Font = new Font("微软雅黑", 11f)
            };
            // Setting DialogResult on a modal form closes it without saving anything.
            btnCancel.Click += (s, e) => DialogResult = DialogResult.Cancel;

            panel.Controls.Add(lblTotal);
            panel.Controls.Add(btnCancel);
            panel.Controls.Add(btnSave);

            // The buttons are kept right-aligned. With a 1000-pixel panel, Save sits at x=860 and
            // ends at 980, and Cancel sits at 740 and ends at 840.
            panel.Resize += (s, e) =>
            {
                lblTotal.Location = new Point(20, 25);
                btnSave.Location = new Point(panel.Width - 140, 20);
                btnCancel.Location = new Point(panel.Width - 260, 20);
            };

            // These are the same positions as in the handler, computed once for the panel's width
            // at creation time.
            lblTotal.Location = new Point(20, 25);
            btnSave.Location = new Point(panel.Width - 140, 20);
            btnCancel.Location = new Point(panel.Width - 260, 20);
        }

        /// <summary>
        /// The label is drawn 4 pixels below the given y, with a fixed height of 24 and
        /// left-aligned text.
        /// </summary>
        private void AddLabel(Panel parent, string text, int x, int y, int width)
        {
            parent.Controls.Add(new Label { Text = text, Font = new Font("微软雅黑", 9f), Location = new Point(x, y + 4), Size = new Size(width, 24), TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent });
        }
        #endregion

        #region 数据
        /// <summary>
        /// Binds a combo box to the Id and display column of a table's active rows. The connection
        /// is disposed when the using block ends, after the rows have been copied into the
        /// DataTable.
        /// </summary>
        private void LoadCombo(ComboBox cmb, string table, string displayField)
        {
            using (var conn = DatabaseService.Instance.GetConnection())
            {
                conn.Open();
                // Only rows with IsActive=1 are returned, ordered by Id. The table and column
                // names are inserted into the SQL text as given.
                var reader = new SQLiteCommand($"SELECT Id, {displayField} FROM {table} WHERE IsActive=1 ORDER BY Id", conn).ExecuteReader();
                DataTable dt = new DataTable(); dt.Load(reader);
                // ValueMember and DisplayMember are set before DataSource, so the binding uses Id
                // as the value and the named column as the text.
                cmb.ValueMember = "Id"; cmb.DisplayMember = displayField; cmb.DataSource = dt;
            }
        }

        /// <summary>
        /// Shows a modal picker with every product. Confirming by double-click or by the button
        /// appends one line to detailGrid and closes the picker.
        /// </summary>
        private void SelectProductForDetail()
        {
            // All products are loaded into the picker at once, without any filter.
            var products = DatabaseService.Instance.GetAllProducts();
            using (Form selector = new Form())
            {
                selector.Text = "选择产品"; selector.Size = new Size(700, 500); selector.StartPosition = FormStartPosition.CenterParent;
                selector.BackColor = ThemeColors.BgMain; selector.FormBorderStyle = FormBorderStyle.FixedDialog;
                selector.MaximizeBox = false; selector.MinimizeBox = false;

                TableLayoutPanel selLayout = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 2,
                    Padding = new Padding(10),
                    BackColor = Color.White
                };
                selLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                selLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 55));

                ModernDataGridView grid = new ModernDataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, BackColor = Color.White, SelectionMode = DataGridViewSelectionMode.FullRowSelect, ReadOnly = true };
                grid.RowTemplate.Height = 32;
                grid.ColumnHeadersHeight = 38;
                grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
                grid.EnableHeadersVisualStyles = false;
                grid.ColumnHeadersDefaultCellStyle.BackColor = ThemeColors.GridHeader;
                grid.ColumnHeadersDefaultCellStyle.ForeColor = ThemeColors.GridHeaderText;
                grid.ColumnHeadersDefaultCellStyle.Font = new Font("微软雅黑", 9f, FontStyle.Bold);

                grid.Columns.Add("Id", "ID"); grid.Columns.Add("ProductCode", "编码"); grid.Columns.Add("ProductName", "名称"); grid.Columns.Add("Specification", "规格"); grid.Columns.Add("Unit", "单位"); grid.Columns.Add("SalesPrice", "销售价");
                foreach (var p in products)
                    grid.Rows.Add(p.Id, p.ProductCode, p.ProductName, p.Specification, p.Unit, p.SalesPrice);

                // A double-click uses CurrentRow and closes the picker right away. With no current
                // row it does nothing.
                grid.DoubleClick += (s2, e2) => { if (grid.CurrentRow != null) { AddProductRow(grid, grid.CurrentRow); selector.DialogResult = DialogResult.OK; } };
                selLayout.Controls.Add(grid, 0, 0);

                Panel btnPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
                ModernButton btnSel = new ModernButton
                {
                    Text = "确定选择",
                    Style = ModernButton.ButtonStyle.Accent,
                    Size = new Size(120, 36),
                    Font = new Font("微软雅黑", 10f)
                };
                btnSel.Click += (s2, e2) =>
                {
                    // The button uses the first selected row instead, and warns when no row is
                    // selected.
                    if (grid.SelectedRows.Count > 0) { AddProductRow(grid, grid.SelectedRows[0]); selector.DialogResult = DialogResult.OK; }
                    else MessageBox.Show("请选择一个产品", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                };

                ModernButton btnCancel = new ModernButton
                {
                    Text = "取消",
                    Style = ModernButton.ButtonStyle.Outline,
                    Size = new Size(100, 36),
                    Font = new Font("微软雅黑", 10f)
                };
                btnCancel.Click += (s2, e2) => selector.DialogResult = DialogResult.Cancel;

                btnPanel.Controls.Add(btnCancel);
                btnPanel.Controls.Add(btnSel);
                btnPanel.Resize += (s2, e2) =>
                {
                    btnSel.Location = new Point(btnPanel.Width - 260, 8);
                    // Select is placed 110 pixels left of Cancel. Both positions are measured from
                    // the panel's right edge and set again on every resize.
                    btnCancel.Location = new Point(btnPanel.Width - 150, 8);
                };
                btnSel.Location = new Point(btnPanel.Width - 260, 8);
                btnCancel.Location = new Point(btnPanel.Width - 150, 8);

                selLayout.Controls.Add(btnPanel, 0, 1);
                selector.Controls.Add(selLayout);
                // ShowDialog blocks until a handler sets the picker's DialogResult. The using
                // block disposes the picker afterwards.
                selector.ShowDialog(this);
            }
        }

        /// <summary>
        /// Copies a picker row into detailGrid as a new line. The same product can be added more
        /// than once, and each time it becomes a separate line.
        /// </summary>
        private void AddProductRow(ModernDataGridView g, DataGridViewRow row)
        {
            decimal price;
            // A missing or unparsable sales price leaves price at 0, so the line starts at zero.
            decimal.TryParse(row.Cells["SalesPrice"].Value?.ToString(), out price);
            // Each new line starts with quantity 1, so its amount equals the unit price. For
            // example, a price of 12.5 gives an amount of 12.5.
            detailGrid.Rows.Add(row.Cells["Id"].Value, row.Cells["ProductCode"].Value, row.Cells["ProductName"].Value, row.Cells["Specification"].Value, row.Cells["Unit"].Value, 1, price, price, "");
            CalcTotal();
        }

        /// <summary>
        /// Recomputes every line amount as quantity times unit price and shows the sum. For
        /// example, lines of 3×12.5 and 2×4 give 37.5 and 8, shown as ¥45.50.
        /// </summary>
        private void CalcTotal()
        {
            decimal total = 0;
            foreach (DataGridViewRow row in detailGrid.Rows)
            {
                if (row.IsNewRow) continue;
                decimal qty, price;
                // A blank or non-numeric cell parses as 0, so that line contributes 0 instead of
                // raising an error.
                decimal.TryParse(row.Cells["Quantity"].Value?.ToString(), out qty);
                decimal.TryParse(row.Cells["UnitPrice"].Value?.ToString(), out price);
                decimal amt = qty * price;
                // The amount is written back to the cell, so any earlier amount is replaced,
                // including ones loaded from the database.
                row.Cells["Amount"].Value = amt;
                total += amt;
            }
            // The N2 format rounds to two decimals with group separators. The save handler parses
            // this exact text, so the prefix here and there must match.
            lblTotal.Text = $"合计金额: ¥{total:N2}";
        }

        /// <summary>
        /// Fills the header and lines of an existing order. When no order has this id, nothing is
        /// changed and the form keeps its new-order defaults.
        /// </summary>
        private void LoadOrder()
        {
            var svc = DatabaseService.Instance;
            // All sales orders are fetched and then filtered in memory for the one with this id.
            var order = svc.GetSalesOrders().FirstOrDefault(o => o.Id == _orderId);
            if (order != null)
            {
                txtOrderNumber.Text = order.OrderNumber;
                txtOrderNumber.ReadOnly = true;
                dtOrder.Value = order.OrderDate;
                if (order.DeliveryDate.HasValue) dtDelivery.Value = order.DeliveryDate.Value;
                txtNotes.Text = order.Notes;
                txtDeliveryAddr.Text = order.DeliveryAddress;
                // Any exception raised while setting the selection is ignored, so the rest of the
                // order still loads.
                try { cmbCustomer.SelectedValue = order.CustomerId; } catch { }
                try { cmbWarehouse.SelectedValue = order.WarehouseId; } catch { }

                // Each line shows only the quantity not yet shipped. For example, 10 ordered with
                // 4 shipped is shown as 6, and CalcTotal then recomputes the amount as 6 times the
                // unit price.
                foreach (var d in DatabaseService.Instance.GetSalesOrderDetails(_orderId))
                    detailGrid.Rows.Add(d.ProductId, d.ProductCode, d.ProductName, d.Specification, d.Unit, d.Quantity - d.ShippedQuantity, d.UnitPrice, d.Amount, "");
                CalcTotal();
            }
        }
        #endregion

        #region 保存
        private void BtnSave_Click(object sender, EventArgs e)
        {
            // A null SelectedValue, for example when no active customers were loaded, stops the
            // save with a message.
            if (cmbCustomer.SelectedValue == null) { MessageBox.Show("请选择客户"); return; }
            // An order with no lines is refused before any database call.
            if (detailGrid.Rows.Count == 0) { MessageBox.Show("请添加销售明细"); return; }
            try
            {
                // Recomputing first makes the label text match the grid at this moment, because
                // the total is read from that text next.
                CalcTotal();
                decimal total;
                // The label prefix is stripped and the rest parsed with NumberStyles.Any in the
                // current culture. For example, "合计金额: ¥1,234.50" gives 1234.50. If parsing fails,
                // total stays 0.
                decimal.TryParse(lblTotal.Text.Replace("合计金额: ¥", ""), System.Globalization.NumberStyles.Any, null, out total);

                SalesOrder o = new SalesOrder
                {
                    Id = _orderId,
                    OrderNumber = txtOrderNumber.Text.Trim(),
                    CustomerId = Convert.ToInt32(cmbCustomer.SelectedValue),
                    OrderDate = dtOrder.Value,
                    DeliveryDate = dtDelivery.Value,
                    Status = _orderId == 0 ? "待审核" : "已审核",
                    TotalAmount = total,
                    WarehouseId = Convert.ToInt32(cmbWarehouse?.SelectedValue ?? 3),
                    Creator = _currentUser.Username,
                    DeliveryAddress = txtDeliveryAddr.Text.Trim(),
                    Notes = txtNotes.Text.Trim()
                };

                List<SalesOrderDetail> details = new List<SalesOrderDetail>();
                // Quantity and UnitPrice are converted strictly here. A non-numeric cell throws,
                // the catch below shows the error, and nothing is saved.
                foreach (DataGridViewRow row in detailGrid.Rows)
                {
                    if (row.IsNewRow) continue;
                    details.Add(new SalesOrderDetail
                    {
                        ProductId = Convert.ToInt32(row.Cells["ProductId"].Value),
                        Quantity = Convert.ToDecimal(row.Cells["Quantity"].Value),
                        UnitPrice = Convert.ToDecimal(row.Cells["UnitPrice"].Value),
                        Amount = Convert.ToDecimal(row.Cells["Amount"].Value)
                    });
                }

                // The save runs before the log entry. If the save throws, no action is logged and
                // the dialog stays open.
                DatabaseService.Instance.SaveSalesOrder(o, details);
                // The action name follows _orderId, so an edited order is logged as Update with
                // its order number.
                DatabaseService.Instance.LogAction(_currentUser.Username, _orderId == 0 ? "Create" : "Update", "销售管理", "销售单:" + o.OrderNumber);
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { MessageBox.Show("保存失败: " + ex.Message); }
        }
        #endregion
    }
}
