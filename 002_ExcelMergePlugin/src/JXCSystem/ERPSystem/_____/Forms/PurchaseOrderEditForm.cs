/*
 * Shows a resizable dialog for creating or editing one purchase order, with a header of order
 * fields, an editable grid of detail lines, and a footer holding the running total and the save
 * and cancel buttons. The constructor builds every control first and only then, for a positive
 * order id, fills them from stored data, so LoadOrder depends on InitializeUI having run. Detail
 * rows enter through a modal product picker or by loading an existing order. Every add, edit or
 * removal re-runs CalcTotal, which rewrites each line's amount and the total label. Saving
 * validates the input, rebuilds the order and its lines from the controls, persists them through
 * DatabaseService, logs the action and closes with OK.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.Services;
using JXCSystem.ERPSystem.Models;
using JXCSystem.ERPSystem.Utils;

namespace JXCSystem.ERPSystem.进销存系统.Forms
{
    public class PurchaseOrderEditForm : Form
    {
        private ModernDataGridView detailGrid;
        private ComboBox cmbSupplier, cmbWarehouse;
        private TextBox txtOrderNumber, txtNotes;
        private DateTimePicker dtOrder, dtExpected;
        /// <summary>
        /// Shows the running total to two decimals. BtnSave_Click also parses this text back into
        /// the saved order total, so its prefix and format must stay in step with CalcTotal.
        /// </summary>
        private Label lblTotal;
        private readonly User _currentUser;
        /// <summary>
        /// Zero means a new order. A positive value is the stored order id that LoadOrder reads and
        /// the save passes back as the order Id. The same test also picks the title, the status and
        /// the logged action.
        /// </summary>
        private int _orderId;

        public PurchaseOrderEditForm(User currentUser, int orderId)
        {
            _currentUser = currentUser;
            _orderId = orderId;
            Text = orderId == 0 ? "新建采购单" : "编辑采购单";
            Size = new Size(1200, 800);
            MinimumSize = new Size(1000, 700);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            BackColor = ThemeColors.BgMain;
            InitializeUI();
            // Loading must follow InitializeUI because it writes into the controls built there. A
            // negative id gets the edit title but loads nothing.
            if (orderId > 0) LoadOrder();
            ExcelMergePlugin.ScreenHelper.Adapt(this);
        }

        private void InitializeUI()
        {
            TableLayoutPanel mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(15),
                BackColor = ThemeColors.BgMain
            };
            // The header has a fixed 180 px for the order fields, the detail grid takes all
            // remaining height, and the footer has a fixed 80 px for the total and buttons.
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 180));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 80));

            Panel topPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            BuildTopPanel(topPanel);
            mainLayout.Controls.Add(topPanel, 0, 0);

            Panel centerPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            BuildCenterPanel(centerPanel);
            mainLayout.Controls.Add(centerPanel, 0, 1);

            Panel bottomPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            BuildBottomPanel(bottomPanel);
            mainLayout.Controls.Add(bottomPanel, 0, 2);

            Controls.Add(mainLayout);
        }

        private void BuildTopPanel(Panel panel)
        {
            Label lblTitle = new Label
            {
                Text = _orderId == 0 ? "新建采购单" : "编辑采购单",
                Font = new Font("微软雅黑", 14F, FontStyle.Bold),
                ForeColor = ThemeColors.TextPrimary,
                Location = new Point(15, 10),
                AutoSize = true,
                BackColor = Color.Transparent
            };
            panel.Controls.Add(lblTitle);

            TableLayoutPanel formLayout = new TableLayoutPanel
            {
                Location = new Point(15, 45),
                Size = new Size(panel.Width - 30, 125),
                BackColor = Color.White,
                ColumnCount = 4,
                RowCount = 3
            };
            formLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            formLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            formLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            formLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            for (int i = 0; i < 3; i++)
                formLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));

            txtOrderNumber = new TextBox { Font = new Font("微软雅黑", 10F), Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, BackColor = ThemeColors.BgInput, Margin = new Padding(3, 5, 10, 5) };
            // A fresh number is generated even when editing; LoadOrder then overwrites it with the
            // stored number and makes the box read-only.
            txtOrderNumber.Text = Utils.Utils.GenerateOrderNumber("PO");

            cmbSupplier = new ComboBox { Font = new Font("微软雅黑", 10F), Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(3, 5, 3, 5) };
            LoadCombo(cmbSupplier, "Suppliers", "SupplierName");

            dtOrder = new DateTimePicker { Font = new Font("微软雅黑", 10F), Dock = DockStyle.Fill, Format = DateTimePickerFormat.Short, Margin = new Padding(3, 5, 10, 5) };
            // New orders default the expected date to seven days ahead, and LoadOrder keeps this
            // default when the stored order has no expected date.
            dtExpected = new DateTimePicker { Font = new Font("微软雅黑", 10F), Dock = DockStyle.Fill, Format = DateTimePickerFormat.Short, Value = DateTime.Now.AddDays(7), Margin = new Padding(3, 5, 3, 5) };

            cmbWarehouse = new ComboBox { Font = new Font("微软雅黑", 10F), Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(3, 5, 10, 5) };
            LoadCombo(cmbWarehouse, "Warehouses", "WarehouseName");

            txtNotes = new TextBox { Font = new Font("微软雅黑", 10F), Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, BackColor = ThemeColors.BgInput, Margin = new Padding(3, 5, 3, 5) };

            string[] labels = { "单号:", "供应商:", "采购日期:", "预计到货:", "仓库:", "备注:" };
            Control[] fields = { txtOrderNumber, cmbSupplier, dtOrder, dtExpected, cmbWarehouse, txtNotes };
            int col = 0, row = 0;
            // Labels and fields are paired by index and laid out two pairs per row. Pairs 0 and 1
            // fill row 0 at columns 0 and 2, pairs 2 and 3 fill row 1, and pairs 4 and 5 fill row
            // 2, with each field in the column right after its label. Both arrays must keep six
            // entries in matching order.
            for (int i = 0; i < 6; i++)
            {
                Label lbl = new Label
                {
                    Text = labels[i],
                    Font = new Font("微软雅黑", 10F),
                    TextAlign = ContentAlignment.MiddleRight,
                    Dock = DockStyle.Fill,
                    Margin = new Padding(3, 5, 5, 5),
                    BackColor = Color.Transparent
                };
                formLayout.Controls.Add(lbl, col, row);
                formLayout.Controls.Add(fields[i], col + 1, row);
                col += 2;
                if (col >= 4) { col = 0; row++; }
            }

            panel.Controls.Add(formLayout);

            Panel divider = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = ThemeColors.Border };
            panel.Controls.Add(divider);

            // The layout is positioned rather than docked, so its width is reset to the panel
            // width minus 15 px on each side whenever the panel resizes. The width set at
            // construction is taken before the parent has sized the panel.
            panel.Resize += (s, e) => { formLayout.Size = new Size(panel.Width - 30, 125); };
        }

        private void BuildCenterPanel(Panel panel)
        {
            panel.Padding = new Padding(10, 5, 10, 5);
            Panel toolbar = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Color.White };
            ModernButton btnAdd = new ModernButton
            {
                Text = "+ 添加明细行",
                Style = ModernButton.ButtonStyle.Success,
                Size = new Size(120, 30),
                Location = new Point(0, 5),
                Font = new Font("微软雅黑", 9.5F)
            };
            btnAdd.Click += (s, e) => SelectProductForDetail();
            toolbar.Controls.Add(btnAdd);

            ModernButton btnDel = new ModernButton
            {
                Text = "删除选中行",
                Style = ModernButton.ButtonStyle.Danger,
                Size = new Size(110, 30),
                Location = new Point(130, 5),
                Font = new Font("微软雅黑", 9.5F)
            };
            btnDel.Click += (s, e) =>
            {
                // Only the first selected row is removed, and the grid's trailing new-entry row is
                // never removed.
                if (detailGrid.SelectedRows.Count > 0 && !detailGrid.SelectedRows[0].IsNewRow)
                {
                    detailGrid.Rows.RemoveAt(detailGrid.SelectedRows[0].Index);
                    CalcTotal();
                }
            };
            toolbar.Controls.Add(btnDel);
            panel.Controls.Add(toolbar);

            // The grid stays editable and keeps a trailing new-entry row, so every loop over its
            // rows skips IsNewRow and the save check treats a count of one as empty.
            detailGrid = new ModernDataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = true,
                BackColor = Color.White,
                ReadOnly = false
            };
            detailGrid.RowTemplate.Height = 36;
            detailGrid.ColumnHeadersHeight = 40;
            detailGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            detailGrid.EnableHeadersVisualStyles = false;
            detailGrid.ColumnHeadersDefaultCellStyle.BackColor = ThemeColors.GridHeader;
            detailGrid.ColumnHeadersDefaultCellStyle.ForeColor = ThemeColors.GridHeaderText;
            detailGrid.ColumnHeadersDefaultCellStyle.Font = new Font("微软雅黑", 9.5F, FontStyle.Bold);
            // Column order here is the positional order that AddProductRow and LoadOrder pass to
            // Rows.Add. The column names are what CalcTotal and the save read.
            detailGrid.Columns.Add("ProductId", "产品ID");
            detailGrid.Columns.Add("ProductCode", "产品编码");
            detailGrid.Columns.Add("ProductName", "产品名称");
            detailGrid.Columns.Add("Specification", "规格");
            detailGrid.Columns.Add("Unit", "单位");
            detailGrid.Columns.Add("Quantity", "数量");
            detailGrid.Columns.Add("UnitPrice", "单价");
            detailGrid.Columns.Add("Amount", "金额");
            detailGrid.Columns.Add("Notes", "备注");
            detailGrid.Columns["ProductId"].Visible = false;
            detailGrid.Columns["UnitPrice"].DefaultCellStyle.Format = "N4";
            detailGrid.Columns["Amount"].DefaultCellStyle.Format = "N2";
            // Any cell edit recomputes every line amount, so a hand-typed Amount is replaced by
            // quantity times unit price when the edit ends.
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
                Font = new Font("微软雅黑", 14F, FontStyle.Bold),
                ForeColor = ThemeColors.Danger,
                AutoSize = true,
                BackColor = Color.Transparent
            };
            panel.Controls.Add(lblTotal);

            ModernButton btnSave = new ModernButton
            {
                Text = "保存",
                Style = ModernButton.ButtonStyle.Accent,
                Size = new Size(120, 40),
                Font = new Font("微软雅黑", 11F, FontStyle.Bold)
            };
            btnSave.Click += BtnSave_Click;

            ModernButton btnCancel = new ModernButton
            {
                Text = "取消",
                Style = ModernButton.ButtonStyle.Outline,
                Size = new Size(100, 40),
                Font = new Font("微软雅黑", 11F)
            };
            // When the form is shown with ShowDialog, setting DialogResult closes it and returns
            // Cancel to the caller.
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; };

            panel.Controls.Add(btnCancel);
            panel.Controls.Add(btnSave);

            // The buttons are kept against the right edge by hand. With a 1000 px panel, save sits
            // at x 860 and cancel at x 740; because cancel is 100 px wide, that leaves a 20 px gap
            // between them.
            panel.Resize += (s, e) =>
            {
                lblTotal.Location = new Point(20, 25);
                btnSave.Location = new Point(panel.Width - 140, 20);
                btnCancel.Location = new Point(panel.Width - 260, 20);
            };

            // The same positions are applied once up front, so the controls are placed before the
            // first resize event.
            lblTotal.Location = new Point(20, 25);
            btnSave.Location = new Point(panel.Width - 140, 20);
            btnCancel.Location = new Point(panel.Width - 260, 20);
        }

        /// <summary>
        /// Fills a drop-down with the active rows of the given table, valued by Id, showing
        /// displayField and ordered by Id. The rows are copied into a DataTable, so the binding
        /// keeps working after the reader and connection are disposed.
        /// </summary>
        private void LoadCombo(ComboBox cmb, string table, string displayField)
        {
            var db = Services.DatabaseService.Instance;
            using (var conn = db.GetConnection())
            {
                conn.Open();
                using (var cmd = new System.Data.SQLite.SQLiteCommand(
                    $"SELECT Id, {displayField} FROM {table} WHERE IsActive=1 ORDER BY Id", conn))
                using (var reader = cmd.ExecuteReader())
                {
                    var dt = new System.Data.DataTable();
                    dt.Load(reader);
                    // Members are set before DataSource so the list binds straight to the right
                    // columns. When rows are present the bound list selects the first one; when
                    // there are none, SelectedValue stays null and the save stops at its supplier
                    // check.
                    cmb.ValueMember = "Id";
                    cmb.DisplayMember = displayField;
                    cmb.DataSource = dt;
                }
            }
        }

        /// <summary>
        /// Opens a modal picker listing every product from GetAllProducts and appends the chosen
        /// one as a new detail line. Picking the same product again adds a second line, because
        /// nothing merges them. The picker is disposed when ShowDialog returns.
        /// </summary>
        private void SelectProductForDetail()
        {
            var products = DatabaseService.Instance.GetAllProducts();
            using (var selector = new Form())
            {
                selector.Text = "选择产品";
                selector.Size = new Size(650, 450);
                selector.StartPosition = FormStartPosition.CenterParent;
                selector.FormBorderStyle = FormBorderStyle.FixedDialog;
                selector.MaximizeBox = false;
                selector.MinimizeBox = false;

                TableLayoutPanel panel = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 1,
                    RowCount = 2,
                    BackColor = Color.White
                };
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 50));

                ModernDataGridView grid = new ModernDataGridView
                {
                    Dock = DockStyle.Fill,
                    AllowUserToAddRows = false,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    ReadOnly = true,
                    BackgroundColor = Color.White
                };
                // These column names must match the names AddProductRow reads from the picked row.
                grid.Columns.Add("Id", "ID");
                grid.Columns.Add("ProductCode", "编码");
                grid.Columns.Add("ProductName", "名称");
                grid.Columns.Add("Specification", "规格");
                grid.Columns.Add("Unit", "单位");
                grid.Columns.Add("PurchasePrice", "采购价");
                foreach (var p in products)
                    grid.Rows.Add(p.Id, p.ProductCode, p.ProductName, p.Specification, p.Unit, p.PurchasePrice);

                Panel btnPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
                ModernButton btnSel = new ModernButton
                {
                    Text = "确定选择",
                    Style = ModernButton.ButtonStyle.Accent,
                    Size = new Size(100, 32),
                    Font = new Font("微软雅黑", 9.5F)
                };
                btnSel.Click += (s2, e2) =>
                {
                    // A full-row selection is preferred; otherwise the row of the first selected
                    // cell is used. With nothing selected the click does nothing and the picker
                    // stays open.
                    if (grid.SelectedRows.Count > 0)
                    {
                        AddProductRow(grid, grid.SelectedRows[0]);
                        selector.DialogResult = DialogResult.OK;
                    }
                    else if (grid.SelectedCells.Count > 0)
                    {
                        AddProductRow(grid, grid.Rows[grid.SelectedCells[0].RowIndex]);
                        selector.DialogResult = DialogResult.OK;
                    }
                };
                ModernButton btnCancel = new ModernButton
                {
                    Text = "取消",
                    Style = ModernButton.ButtonStyle.Outline,
                    Size = new Size(80, 32),
                    Font = new Font("微软雅黑", 9.5F)
                };
                btnCancel.Click += (s2, e2) => selector.DialogResult = DialogResult.Cancel;

                btnPanel.Controls.Add(btnCancel);
                btnPanel.Controls.Add(btnSel);
                // Centres the pair: select is 100 px wide and ends 10 px left of the centre, and
                // cancel starts 10 px right of it. A 634 px panel puts them at x 207 and x 327.
                btnPanel.Resize += (s2, e2) =>
                {
                    btnSel.Location = new Point(btnPanel.Width / 2 - 110, 8);
                    btnCancel.Location = new Point(btnPanel.Width / 2 + 10, 8);
                };

                panel.Controls.Add(grid, 0, 0);
                panel.Controls.Add(btnPanel, 0, 1);
                selector.Controls.Add(panel);

                grid.DoubleClick += (s2, e2) =>
                {
                    // CurrentRow is checked so that a double-click with no current row adds
                    // nothing.
                    if (grid.CurrentRow != null && grid.CurrentRow.Index >= 0)
                    {
                        AddProductRow(grid, grid.CurrentRow);
                        selector.DialogResult = DialogResult.OK;
                    }
                };
                // The grid gets focus once the picker is visible, so the keyboard acts on the
                // product list first.
                selector.Shown += (s2, e2) => grid.Focus();
                selector.ShowDialog(this);
            }
        }

        /// <summary>
        /// Appends one detail line for a picked product, with quantity 1, unit price and amount
        /// both set to the purchase price, and empty notes. A price that does not parse becomes 0,
        /// because TryParse leaves its out value at zero. The values are positional and follow
        /// detailGrid's column order.
        /// </summary>
        private void AddProductRow(ModernDataGridView g, DataGridViewRow row)
        {
            decimal.TryParse(row.Cells["PurchasePrice"].Value?.ToString(), out decimal price);
            detailGrid.Rows.Add(
                row.Cells["Id"].Value,
                row.Cells["ProductCode"].Value,
                row.Cells["ProductName"].Value,
                row.Cells["Specification"].Value,
                row.Cells["Unit"].Value,
                1,
                price,
                price,
                ""
            );
            CalcTotal();
        }

        /// <summary>
        /// Recomputes each non-new line's amount as quantity times unit price, writes it back into
        /// the Amount cell, and sums the amounts into the label. Empty or unparseable cells count
        /// as 0. For example, quantity 3 at price 2.5 gives 7.5, and lines of 7.5 and 12 show a
        /// total of 19.50.
        /// </summary>
        private void CalcTotal()
        {
            decimal total = 0;
            foreach (DataGridViewRow row in detailGrid.Rows)
            {
                if (!row.IsNewRow)
                {
                    decimal.TryParse(row.Cells["Quantity"].Value?.ToString(), out decimal qty);
                    decimal.TryParse(row.Cells["UnitPrice"].Value?.ToString(), out decimal price);
                    decimal amount = qty * price;
                    row.Cells["Amount"].Value = amount;
                    total += amount;
                }
            }
            lblTotal.Text = $"合计金额: ¥{total:N2}";
        }

        /// <summary>
        /// Looks up the order by id in the full order list; if no order matches, the form keeps its
        /// new-order defaults. A found order has its header fields, selections and detail lines
        /// copied in.
        /// </summary>
        private void LoadOrder()
        {
            var db = Services.DatabaseService.Instance;
            var order = db.GetPurchaseOrders().FirstOrDefault(o => o.Id == _orderId);
            if (order != null)
            {
                txtOrderNumber.Text = order.OrderNumber;
                txtOrderNumber.ReadOnly = true;
                dtOrder.Value = order.OrderDate;
                if (order.ExpectedDate.HasValue) dtExpected.Value = order.ExpectedDate.Value;
                txtNotes.Text = order.Notes;
                // Any exception from setting the selection is swallowed, leaving whichever item
                // was selected before.
                try { cmbSupplier.SelectedValue = order.SupplierId; } catch { }
                try { cmbWarehouse.SelectedValue = order.WarehouseId; } catch { }

                var details = DatabaseService.Instance.GetPurchaseOrderDetails(_orderId);
                foreach (var detail in details)
                {
                    // Each line shows only the quantity still outstanding, ordered minus received,
                    // so 10 ordered and 4 received loads as 6. CalcTotal below then replaces the
                    // passed Amount with that quantity times the unit price: 6 at 5 shows 30,
                    // whatever amount was stored.
                    detailGrid.Rows.Add(
                        detail.ProductId,
                        detail.ProductCode,
                        detail.ProductName,
                        detail.Specification,
                        detail.Unit,
                        detail.Quantity - detail.ReceivedQuantity,
                        detail.UnitPrice,
                        detail.Amount,
                        ""
                    );
                }
                CalcTotal();
            }
        }

        /// <summary>
        /// Validates the input, rebuilds the order and its lines from the controls, and saves them.
        /// The form closes with OK only after both saving and logging complete. Any exception,
        /// including a cell that cannot convert to a number, shows a message and leaves the form
        /// open with its data intact.
        /// </summary>
        private void BtnSave_Click(object sender, EventArgs e)
        {
            if (cmbSupplier.SelectedValue == null)
            {
                MessageBox.Show("请选择供应商");
                return;
            }

            // The trailing new-entry row is always counted, so a count of one means there are no
            // real lines.
            if (detailGrid.Rows.Count <= 1)
            {
                MessageBox.Show("请添加采购明细");
                return;
            }

            try
            {
                CalcTotal();
                // The total is read back from the label by stripping its prefix and parsing with
                // the current culture and any number style, so thousands separators are accepted:
                // a label ending in 1,234.50 gives 1234.50. The saved total is therefore the sum
                // rounded to two decimals by the N2 format.
                decimal.TryParse(lblTotal.Text.Replace("合计金额: ¥", ""), System.Globalization.NumberStyles.Any, null, out decimal totalAmount);

                // New orders get one status and existing orders the other. WarehouseId falls back
                // to 1 when no warehouse is selected.
                var order = new PurchaseOrder
                {
                    Id = _orderId,
                    OrderNumber = txtOrderNumber.Text.Trim(),
                    SupplierId = Convert.ToInt32(cmbSupplier.SelectedValue),
                    OrderDate = dtOrder.Value,
                    ExpectedDate = dtExpected.Value,
                    Status = _orderId == 0 ? "待审核" : "已审核",
                    TotalAmount = totalAmount,
                    WarehouseId = Convert.ToInt32(cmbWarehouse?.SelectedValue ?? 1),
                    Creator = _currentUser.Username,
                    Notes = txtNotes.Text.Trim()
                };

                var details = new System.Collections.Generic.List<PurchaseOrderDetail>();
                // Lines are rebuilt from the grid. A null ProductId converts to 0, and a text cell
                // that is not a number makes Convert throw, which lands in the catch below.
                foreach (DataGridViewRow row in detailGrid.Rows)
                {
                    if (!row.IsNewRow)
                    {
                        details.Add(new PurchaseOrderDetail
                        {
                            ProductId = Convert.ToInt32(row.Cells["ProductId"].Value),
                            Quantity = Convert.ToDecimal(row.Cells["Quantity"].Value),
                            UnitPrice = Convert.ToDecimal(row.Cells["UnitPrice"].Value),
                            Amount = Convert.ToDecimal(row.Cells["Amount"].Value)
                        });
                    }
                }

                DatabaseService.Instance.SavePurchaseOrder(order, details);
                // The log entry is written only after SavePurchaseOrder returns, and its action
                // name depends on whether the order was new.
                DatabaseService.Instance.LogAction(_currentUser.Username,
                    _orderId == 0 ? "Create" : "Update", "采购管理", "采购单:" + order.OrderNumber);
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存失败: " + ex.Message);
            }
        }
    }
}
