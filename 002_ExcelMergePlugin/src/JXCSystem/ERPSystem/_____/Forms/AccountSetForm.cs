/*
 * Manages account sets: it lists them, creates, edits, deletes and switches between them, and
 * shows a second grid comparing business statistics across all sets. The constructor builds the
 * controls first and then fills both grids. Every change goes through DatabaseService.Instance and
 * is followed by reloading both the list and the comparison, so the list, the current-set banner
 * and the comparison agree. The edit panel shares state with its buttons through _editingId. After
 * a successful switch the host's callback runs so other pages can reload for the new set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.Models;
using JXCSystem.ERPSystem.Services;
using JXCSystem.ERPSystem.Utils;

namespace JXCSystem.ERPSystem.进销存系统.Forms
{
    internal class SavedAccount
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }
    /// <summary>
    /// A user control hosted by the main window; it keeps no list of account sets of its own and
    /// re-reads them from the database service for every load and action.
    /// </summary>
    public class AccountSetForm : UserControl
    {
        private TableLayoutPanel mainLayout;
        private Panel editPanel;
        private ModernDataGridView grid;
        private ModernDataGridView cmpGrid;
        private Label lblCurrent;
        private TextBox txtName;
        private ComboBox cmbType;
        private TextBox txtRemark;
        /// <summary>
        /// 0 makes SaveAccountSet create a new set; any other value is the id passed to
        /// UpdateAccountSet. EditSelected sets it and ClearEdit resets it.
        /// </summary>
        private int _editingId;

        private readonly User _currentUser;
        /// <summary>
        /// May be null; it is checked before being invoked and runs only after a switch succeeds.
        /// </summary>
        private readonly Action _onSwitched; // 账套切换后通知主界面刷新各页面

        public AccountSetForm(User currentUser, Action onSwitched)
        {
            _currentUser = currentUser;
            _onSwitched = onSwitched;
            BackColor = JXCSystem.ERPSystem.Utils.ThemeColors.BgMain;
            // InitializeUI must run before the two loads, because they use grid, cmpGrid and
            // lblCurrent; each load returns early if its grid does not exist yet.
            InitializeUI();
            LoadAccountSets();
            LoadComparison();
        }

        private void InitializeUI()
        {
            AutoScroll = true;

            // ---- 主布局：上部为账套列表与操作，下部为多账套经营对比 ----
            mainLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = JXCSystem.ERPSystem.Utils.ThemeColors.BgMain,
                ColumnCount = 1,
                RowCount = 5,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            // A single full-width column; every section below is docked into its own row.
            mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The 105 + 0 + 40 pixel absolute rows are reserved first, and the remaining height is
            // split 42:58 between the account list and the comparison grid.
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 105)); // 0 顶部区（标题+当前账套+按钮）
            // Height 0 collapses the edit area; ShowEditPanel raises it to 115 and HideEditPanel
            // sets it back to 0.
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));   // 1 编辑区
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 42));   // 2 账套列表
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));  // 3 对比标题
            mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 58));   // 4 对比表格

            // ===== 顶部：标题 + 当前账套 + 操作按钮 =====
            Panel topPanel = new Panel { Dock = DockStyle.Fill, BackColor = JXCSystem.ERPSystem.Utils.ThemeColors.BgMain };

            Label lblTitle = new Label
            {
                Text = "账套选择",
                Font = new Font("微软雅黑", 15F, FontStyle.Bold),
                ForeColor = ThemeColors.TextPrimary,
                Location = new Point(15, 6),
                Size = new Size(200, 28),
                BackColor = Color.Transparent
            };
            topPanel.Controls.Add(lblTitle);

            lblCurrent = new Label
            {
                Font = new Font("微软雅黑", 10F, FontStyle.Bold),
                ForeColor = ThemeColors.Primary,
                Location = new Point(15, 38),
                Size = new Size(460, 24),
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent
            };
            topPanel.Controls.Add(lblCurrent);

            ModernButton btnAdd = new ModernButton { Text = "+ 新增账套", Style = ModernButton.ButtonStyle.Accent, Size = new Size(110, 32), Location = new Point(500, 30), Font = new Font("微软雅黑", 9F), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            // ClearEdit runs first so _editingId is 0 and the following save creates a new set
            // instead of overwriting one that was being edited.
            btnAdd.Click += delegate { ClearEdit(); ShowEditPanel(); };
            topPanel.Controls.Add(btnAdd);

            ModernButton btnEdit = new ModernButton { Text = "编辑", Style = ModernButton.ButtonStyle.Primary, Size = new Size(80, 32), Location = new Point(620, 30), Font = new Font("微软雅黑", 9F), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            btnEdit.Click += delegate { EditSelected(); };
            topPanel.Controls.Add(btnEdit);

            ModernButton btnDelete = new ModernButton { Text = "删除", Style = ModernButton.ButtonStyle.Danger, Size = new Size(80, 32), Location = new Point(710, 30), Font = new Font("微软雅黑", 9F), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            btnDelete.Click += delegate { DeleteSelected(); };
            topPanel.Controls.Add(btnDelete);

            ModernButton btnSwitch = new ModernButton { Text = "切换到此账套", Style = ModernButton.ButtonStyle.Success, Size = new Size(120, 32), Location = new Point(800, 30), Font = new Font("微软雅黑", 9F), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            btnSwitch.Click += delegate { SwitchSelected(); };
            topPanel.Controls.Add(btnSwitch);

            // 顶部按钮随窗口宽度自动右对齐，避免窗口大小变化时按钮错位遮挡
            topPanel.Resize += delegate
            {
                // Lays the buttons out right to left, each 10 pixels left of the previous one. For
                // a panel 1000 wide: Switch at 865, Delete at 775, Edit at 685, Add at 565. The
                // banner width is then max(200, 540) = 540.
                int right = topPanel.Width - 15;
                btnSwitch.Location = new Point(right - btnSwitch.Width, 30);
                right = btnSwitch.Left - 10;
                btnDelete.Location = new Point(right - btnDelete.Width, 30);
                right = btnDelete.Left - 10;
                btnEdit.Location = new Point(right - btnEdit.Width, 30);
                right = btnEdit.Left - 10;
                btnAdd.Location = new Point(right - btnAdd.Width, 30);
                // 当前账套提示文字自动缩短
                lblCurrent.Width = Math.Max(200, btnAdd.Left - 25);
            };

            // The left and right anchors stretch the tip with the panel; AutoSize is off so the
            // text wraps within the fixed 36-pixel height.
            Label lblTip = new Label
            {
                Text = "提示：不同账套（公司/组织/门店）的数据相互独立，产品、客户、供应商、订单、库存等均分账套保存；可随时切换，并在下方对比各账套经营数据。",
                Font = new Font("微软雅黑", 8.5F),
                ForeColor = ThemeColors.TextSecondary,
                Location = new Point(15, 66),
                Size = new Size(760, 36),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                AutoSize = false,
                BackColor = Color.Transparent
            };
            topPanel.Controls.Add(lblTip);

            mainLayout.Controls.Add(topPanel, 0, 0);

            // ===== 编辑面板 =====
            editPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.White,
                Visible = false,
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(10)
            };

            Label lblEdit = new Label
            {
                Text = "账套信息",
                Font = new Font("微软雅黑", 11F, FontStyle.Bold),
                Location = new Point(15, 8),
                Size = new Size(200, 24),
                BackColor = Color.Transparent
            };
            editPanel.Controls.Add(lblEdit);

            Label lblN = new Label { Text = "账套名称:", Font = new Font("微软雅黑", 9F), Location = new Point(15, 42), Size = new Size(80, 24), TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent };
            editPanel.Controls.Add(lblN);
            txtName = new TextBox { Font = new Font("微软雅黑", 10F), Size = new Size(240, 28), Location = new Point(100, 40), BorderStyle = BorderStyle.FixedSingle };
            editPanel.Controls.Add(txtName);

            Label lblT = new Label { Text = "类型:", Font = new Font("微软雅黑", 9F), Location = new Point(370, 42), Size = new Size(60, 24), TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent };
            editPanel.Controls.Add(lblT);
            // DropDownList limits the type to the three listed items, and its Text is what the
            // save calls send to the service.
            cmbType = new ComboBox { Font = new Font("微软雅黑", 10F), Size = new Size(120, 28), Location = new Point(435, 40), DropDownStyle = ComboBoxStyle.DropDownList };
            cmbType.Items.AddRange(new object[] { "公司", "组织", "门店" });
            cmbType.SelectedIndex = 0;
            editPanel.Controls.Add(cmbType);

            Label lblR = new Label { Text = "备注:", Font = new Font("微软雅黑", 9F), Location = new Point(15, 80), Size = new Size(80, 24), TextAlign = ContentAlignment.MiddleLeft, BackColor = Color.Transparent };
            editPanel.Controls.Add(lblR);
            txtRemark = new TextBox { Font = new Font("微软雅黑", 9F), Size = new Size(540, 26), Location = new Point(100, 78), BorderStyle = BorderStyle.FixedSingle };
            editPanel.Controls.Add(txtRemark);

            ModernButton btnSave = new ModernButton { Text = "保存", Style = ModernButton.ButtonStyle.Success, Size = new Size(90, 30), Location = new Point(660, 42), Font = new Font("微软雅黑", 9F) };
            btnSave.Click += delegate { SaveAccountSet(); };
            editPanel.Controls.Add(btnSave);

            ModernButton btnCancel = new ModernButton { Text = "取消", Style = ModernButton.ButtonStyle.Outline, Size = new Size(80, 30), Location = new Point(760, 42), Font = new Font("微软雅黑", 9F) };
            btnCancel.Click += delegate { HideEditPanel(); };
            editPanel.Controls.Add(btnCancel);

            mainLayout.Controls.Add(editPanel, 0, 1);

            // ===== 账套列表 =====
            grid = new ModernDataGridView { Dock = DockStyle.Fill };
            // The hidden column holds AccountSet.Id. Every list action reads the id from this cell
            // and does not rely on the row position.
            grid.Columns.Add("RealId", "RealId");
            grid.Columns["RealId"].Visible = false;
            grid.Columns.Add("Name", "账套名称");
            grid.Columns.Add("Type", "类型");
            grid.Columns.Add("Remark", "备注");
            grid.Columns.Add("IsCurrent", "状态");
            grid.Columns.Add("CreatedAt", "创建时间");

            grid.Columns["Name"].Width = 180;
            grid.Columns["Type"].Width = 80;
            grid.Columns["Remark"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            grid.Columns["IsCurrent"].Width = 100;
            grid.Columns["CreatedAt"].Width = 150;

            // 双击直接切换账套
            grid.CellDoubleClick += delegate(object s, DataGridViewCellEventArgs e)
            {
                // Double-clicking the column header gives RowIndex -1, which is ignored here.
                if (e.RowIndex >= 0)
                {
                    int id = Convert.ToInt32(grid.Rows[e.RowIndex].Cells["RealId"].Value);
                    // Goes through the same confirm-and-switch path as the switch button.
                    SwitchAccountSetById(id);
                }
            };

            mainLayout.Controls.Add(grid, 0, 2);

            // ===== 多账套经营数据对比 =====
            Panel cmpTitlePanel = new Panel { Dock = DockStyle.Fill, BackColor = JXCSystem.ERPSystem.Utils.ThemeColors.BgMain };
            Label lblCmp = new Label
            {
                Text = "📊 多账套数据对比",
                Font = new Font("微软雅黑", 11F, FontStyle.Bold),
                ForeColor = ThemeColors.TextPrimary,
                Location = new Point(15, 6),
                Size = new Size(220, 26),
                BackColor = Color.Transparent
            };
            cmpTitlePanel.Controls.Add(lblCmp);

            ModernButton btnRefreshCmp = new ModernButton { Text = "刷新对比", Style = ModernButton.ButtonStyle.Primary, Size = new Size(95, 28), Location = new Point(250, 5), Font = new Font("微软雅黑", 9F), Anchor = AnchorStyles.Top | AnchorStyles.Right };
            btnRefreshCmp.Click += delegate { LoadComparison(); };
            cmpTitlePanel.Controls.Add(btnRefreshCmp);

            cmpTitlePanel.Resize += delegate
            {
                // Keeps the refresh button 15 pixels from the right edge; for a panel 800 wide it
                // sits at 800 - 15 - 95 = 690.
                btnRefreshCmp.Location = new Point(cmpTitlePanel.Width - 15 - btnRefreshCmp.Width, 5);
            };

            mainLayout.Controls.Add(cmpTitlePanel, 0, 3);

            cmpGrid = new ModernDataGridView { Dock = DockStyle.Fill };
            cmpGrid.Columns.Add("Name", "账套名称");
            cmpGrid.Columns.Add("Type", "类型");
            cmpGrid.Columns.Add("ProductCount", "产品数");
            cmpGrid.Columns.Add("CustomerCount", "客户数");
            cmpGrid.Columns.Add("SupplierCount", "供应商数");
            cmpGrid.Columns.Add("PurchaseOrderCount", "采购单数");
            cmpGrid.Columns.Add("PurchaseAmount", "采购金额");
            // N2 applies only to numeric cell values; the "-" strings placed in failed rows are
            // shown unchanged.
            cmpGrid.Columns["PurchaseAmount"].DefaultCellStyle.Format = "N2";
            cmpGrid.Columns.Add("SalesOrderCount", "销售单数");
            cmpGrid.Columns.Add("SalesAmount", "销售金额");
            cmpGrid.Columns["SalesAmount"].DefaultCellStyle.Format = "N2";
            cmpGrid.Columns.Add("InventoryValue", "库存总价值");
            cmpGrid.Columns["InventoryValue"].DefaultCellStyle.Format = "N2";
            // Eleven columns in total; both Rows.Add calls in LoadComparison supply values in
            // exactly this order.
            cmpGrid.Columns.Add("LowStockCount", "库存预警");

            // 让对比表格以“账套名称”和“类型”为首列
            cmpGrid.Columns["Name"].Width = 140;
            cmpGrid.Columns["Type"].Width = 70;

            mainLayout.Controls.Add(cmpGrid, 0, 4);

            Controls.Add(mainLayout);
        }

        // ---------------- 数据加载 ----------------
        private void LoadAccountSets()
        {
            // Guards against being called before InitializeUI has created the grid.
            if (grid == null) return;
            // The selected id is saved before the rows are cleared so the same set can be
            // reselected after the reload; -1 stands for no selection.
            int selectedId = grid.SelectedRows.Count > 0 ? Convert.ToInt32(grid.SelectedRows[0].Cells["RealId"].Value) : -1;
            grid.Rows.Clear();
            try
            {
                List<AccountSet> list = DatabaseService.Instance.GetAccountSets();
                foreach (AccountSet a in list)
                {
                    // Values follow the column order: RealId, Name, Type, Remark, status, creation
                    // time formatted to the minute.
                    int r = grid.Rows.Add(a.Id, a.Name, a.Type, a.Remark,
                        a.IsCurrent ? "★ 当前使用" : "—",
                        a.CreatedAt.ToString("yyyy-MM-dd HH:mm"));
                    // The current set gets the primary colour and a bold font, and its status cell
                    // is recoloured to the success colour.
                    if (a.IsCurrent)
                    {
                        grid.Rows[r].DefaultCellStyle.ForeColor = ThemeColors.Primary;
                        grid.Rows[r].DefaultCellStyle.Font = new Font("微软雅黑", 9F, FontStyle.Bold);
                        grid.Rows[r].Cells["IsCurrent"].Style.ForeColor = ThemeColors.Success;
                    }
                    // A set removed since the last load simply has no row, so nothing is
                    // reselected for it.
                    if (a.Id == selectedId) grid.Rows[r].Selected = true;
                }

                // Inside the try block, so the banner is refreshed only when the list loaded
                // without an exception.
                UpdateCurrentBanner();
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载账套列表失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Asks the service for the current set separately from the list. For a set named A of type
        /// 公司 the banner reads 当前账套：A（公司）.
        /// </summary>
        private void UpdateCurrentBanner()
        {
            try
            {
                AccountSet cur = DatabaseService.Instance.GetCurrentAccountSet();
                lblCurrent.Text = cur == null ? "当前账套：—" : ("当前账套：" + cur.Name + "（" + cur.Type + "）");
            }
            catch
            {
                lblCurrent.Text = "当前账套：—";
            }
        }

        private void LoadComparison()
        {
            // Returns early if called before the comparison grid exists; the refresh button and
            // every change reload this grid.
            if (cmpGrid == null) return;
            cmpGrid.Rows.Clear();
            try
            {
                List<AccountSetStats> list = DatabaseService.Instance.GetAccountSetComparison();
                foreach (AccountSetStats s in list)
                {
                    // A set whose statistics could not be read still gets a row: its name is
                    // marked as failed, its type defaults to empty when null, the nine figures are
                    // dashes, and the row is coloured red.
                    if (!string.IsNullOrEmpty(s.Error))
                    {
                        int errRow = cmpGrid.Rows.Add(s.Name + "（读取失败）", s.Type ?? "", "-", "-", "-", "-", "-", "-", "-", "-", "-");
                        cmpGrid.Rows[errRow].DefaultCellStyle.ForeColor = ThemeColors.Danger;
                        continue;
                    }
                    // The current set is marked with a star after its name as well as in bold,
                    // matching the list above.
                    int r = cmpGrid.Rows.Add(
                        s.Name + (s.IsCurrent ? " ★" : ""),
                        s.Type,
                        s.ProductCount,
                        s.CustomerCount,
                        s.SupplierCount,
                        s.PurchaseOrderCount,
                        s.PurchaseAmount,
                        s.SalesOrderCount,
                        s.SalesAmount,
                        s.InventoryValue,
                        s.LowStockCount);
                    if (s.IsCurrent)
                    {
                        cmpGrid.Rows[r].DefaultCellStyle.ForeColor = ThemeColors.Primary;
                        cmpGrid.Rows[r].DefaultCellStyle.Font = new Font("微软雅黑", 9F, FontStyle.Bold);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("加载对比数据失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ---------------- 编辑面板 ----------------
        private void ShowEditPanel()
        {
            // Makes the panel visible and widens its layout row from 0 to 115 pixels; the caller
            // fills or clears the fields before this.
            editPanel.Visible = true;
            mainLayout.RowStyles[1].Height = 115;
            txtName.Focus();
        }

        private void HideEditPanel()
        {
            editPanel.Visible = false;
            mainLayout.RowStyles[1].Height = 0;
            // Clearing here means Cancel throws away the typed input and resets _editingId, so the
            // next open starts clean.
            ClearEdit();
        }

        private void ClearEdit()
        {
            _editingId = 0;
            txtName.Text = "";
            txtRemark.Text = "";
            cmbType.SelectedIndex = 0;
        }

        private void SaveAccountSet()
        {
            // Names that are empty or only whitespace are rejected before any database call; other
            // names are passed on untrimmed.
            if (string.IsNullOrWhiteSpace(txtName.Text))
            {
                MessageBox.Show("请输入账套名称！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                txtName.Focus();
                return;
            }
            try
            {
                if (_editingId == 0)
                {
                    // The panel is closed and both grids reloaded before the switch prompt, so the
                    // new set is already listed when the user answers.
                    AccountSet newSet = DatabaseService.Instance.AddAccountSet(txtName.Text, cmbType.Text, txtRemark.Text);
                    HideEditPanel();
                    LoadAccountSets();
                    LoadComparison();
                    DialogResult r = MessageBox.Show("账套“" + newSet.Name + "”创建成功！\n\n是否立即切换到该账套？", "创建成功", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    // Switching goes through SwitchAccountSetById, which shows its own
                    // confirmation, so the user confirms twice.
                    if (r == DialogResult.Yes && newSet != null)
                    {
                        SwitchAccountSetById(newSet.Id);
                    }
                }
                else
                {
                    // Sends the id recorded by EditSelected together with the current field
                    // values.
                    DatabaseService.Instance.UpdateAccountSet(_editingId, txtName.Text, cmbType.Text, txtRemark.Text);
                    HideEditPanel();
                    LoadAccountSets();
                    LoadComparison();
                    MessageBox.Show("账套信息已更新！", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // An exception from add or update skips HideEditPanel, so the panel stays open
                // with the input kept for another attempt.
                MessageBox.Show(ex.Message, "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ---------------- 列表操作 ----------------
        private void EditSelected()
        {
            // Only the first selected row is used by each list action.
            if (grid.SelectedRows.Count == 0)
            {
                MessageBox.Show("请先选择要编辑的账套！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            int id = Convert.ToInt32(grid.SelectedRows[0].Cells["RealId"].Value);
            // Reads the set again from the database instead of from the grid cells, so the fields
            // show the stored values; if the set no longer exists the method returns without a
            // message.
            AccountSet target = DatabaseService.Instance.GetAccountSets().FirstOrDefault(a => a.Id == id);
            if (target == null) return;

            _editingId = target.Id;
            txtName.Text = target.Name;
            // An empty stored type falls back to the first option, 公司.
            cmbType.Text = string.IsNullOrEmpty(target.Type) ? "公司" : target.Type;
            txtRemark.Text = target.Remark;
            ShowEditPanel();
        }

        private void DeleteSelected()
        {
            if (grid.SelectedRows.Count == 0)
            {
                MessageBox.Show("请先选择要删除的账套！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            int id = Convert.ToInt32(grid.SelectedRows[0].Cells["RealId"].Value);
            // The name comes from the grid cell, only for the messages; the null-conditional call
            // gives null for an empty cell instead of throwing.
            string name = grid.SelectedRows[0].Cells["Name"].Value?.ToString();

            // Only an explicit Yes continues; closing the dialog counts as No.
            if (MessageBox.Show("确定要删除账套“" + name + "”吗？\n\n该账套的全部业务数据（产品、订单、库存等）将一并删除！\n\n此操作不可恢复！", "确认删除账套", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            try
            {
                // After deletion the saved selection id matches no row, so the reloaded list has
                // nothing reselected.
                DatabaseService.Instance.DeleteAccountSet(id);
                LoadAccountSets();
                LoadComparison();
                MessageBox.Show("账套“" + name + "”已删除！", "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "删除失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void SwitchSelected()
        {
            if (grid.SelectedRows.Count == 0)
            {
                MessageBox.Show("请先选择要切换到的账套！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            int id = Convert.ToInt32(grid.SelectedRows[0].Cells["RealId"].Value);
            SwitchAccountSetById(id);
        }

        /// <summary>
        /// Shared by the double-click, the switch button and the offer after creating a set; it
        /// looks up the set again so it sees the latest IsCurrent flag.
        /// </summary>
        private void SwitchAccountSetById(int id)
        {
            AccountSet target = DatabaseService.Instance.GetAccountSets().FirstOrDefault(a => a.Id == id);
            // An id that no longer matches any set is ignored silently.
            if (target == null) return;

            // Choosing the set that is already current only shows a notice; the database is not
            // touched and the callback does not run.
            if (target.IsCurrent)
            {
                MessageBox.Show("该账套已是当前使用的账套。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (MessageBox.Show("确定要切换到账套“" + target.Name + "”吗？\n\n切换后：产品/物料、客户、供应商、采购/销售订单、库存等页面将显示该账套的数据。", "确认切换账套", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            try
            {
                // Order matters: the database switch comes first, then both grids reload so the
                // star moves, then the modal message, and only after it is closed does the host
                // callback run. An exception skips both the reload and the callback.
                DatabaseService.Instance.SwitchAccountSet(id);
                LoadAccountSets();
                LoadComparison();
                MessageBox.Show("已切换到账套“" + target.Name + "”！\n\n所有业务页面已刷新为该账套的数据。", "切换成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (_onSwitched != null) _onSwitched();
            }
            catch (Exception ex)
            {
                MessageBox.Show("切换账套失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
