/*
 * Builds the tab panels of the contract form: contracts, contract categories, partners and payment
 * plans. Each builder creates a themed panel, a grid whose columns map data property names to
 * headers, and a toolbar of filters and buttons, then fills the grid once before returning.
 * Filters and buttons call a load method that asks ContractDatabaseService.Instance for rows and
 * binds them through SetGridData. Edit and delete actions read the hidden Id column of the first
 * selected row, and a list reloads only when its dialog returns OK or a delete succeeds.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Models;
using JXCSystem.ERPSystem.合同管理系统.Models;
using JXCSystem.ERPSystem.合同管理系统.Services;
using JXCSystem.ERPSystem.Services;
using JXCSystem.ERPSystem.Utils;
using JXCSystem.ERPSystem.Controls;

namespace JXCSystem.ERPSystem.合同管理系统.Forms
{
    public partial class ContractSystemForm : Form
    {
        /// <summary>
        /// Assigns the _contractGrid, _txtContractSearch, _cboContractStatus and _cboContractType
        /// fields that LoadContractData reads, so those fields hold only the controls of the latest
        /// panel built.
        /// </summary>
        private Panel BuildContractListPanel()
        {
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain };

            // 表格
            _contractGrid = new ModernDataGridView { Dock = DockStyle.Fill };
            // Each tuple pairs a bound property name with its header text, and the property names
            // must match those in the projection in LoadContractData. The Id column is listed so
            // that row handlers can read the key from it.
            ConfigureGrid(_contractGrid,
                Tuple.Create("Id", "ID"),
                Tuple.Create("ContractNo", "合同编号"),
                Tuple.Create("ContractName", "合同名称"),
                Tuple.Create("ContractType", "合同类型"),
                Tuple.Create("PartnerName", "合作方"),
                Tuple.Create("Amount", "合同金额"),
                Tuple.Create("SignDate", "签订日期"),
                Tuple.Create("StartDate", "生效日期"),
                Tuple.Create("EndDate", "到期日期"),
                Tuple.Create("Handler", "经办人"),
                Tuple.Create("Status", "状态")
            );
            _contractGrid.Columns["Id"].Visible = false;
            // Double-clicking a header cell gives RowIndex -1, which the check skips, and a row
            // whose Id cell is empty opens nothing.
            _contractGrid.CellDoubleClick += (s, e) =>
            {
                if (e.RowIndex >= 0 && _contractGrid.Rows[e.RowIndex].Cells["Id"]?.Value != null)
                {
                    ShowContractDetail(Convert.ToInt32(_contractGrid.Rows[e.RowIndex].Cells["Id"].Value));
                }
            };

            // The grid goes in before the toolbar. WinForms docking lays controls out by their
            // order in the Controls collection, so changing this order can change how the grid and
            // toolbar share the panel.
            AddGridWithHeader(panel, _contractGrid);

            // 工具栏
            var toolbar = CreateToolbarPanel();
            panel.Controls.Add(toolbar);

            AddToolbarControl(toolbar, CreateToolbarLabel("关键字："));
            _txtContractSearch = CreateToolbarTextBox(180);
            // Only Enter triggers a search, so typing alone does not query the database.
            _txtContractSearch.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) LoadContractData(); };
            AddToolbarControl(toolbar, _txtContractSearch);

            AddToolbarControl(toolbar, CreateToolbarLabel("状态："));
            _cboContractStatus = CreateToolbarComboBox(100);
            _cboContractStatus.Items.AddRange(new object[] { "全部", "草稿", "待审批", "已审批", "执行中", "已完成", "已终止", "已归档" });
            // The default index is set before the change handler is attached, so building the
            // combo does not start a load. The selected text, including 全部, is passed as it stands
            // to the service.
            _cboContractStatus.SelectedIndex = 0;
            _cboContractStatus.SelectedIndexChanged += (s, e) => LoadContractData();
            AddToolbarControl(toolbar, _cboContractStatus);

            AddToolbarControl(toolbar, CreateToolbarLabel("类型："));
            _cboContractType = CreateToolbarComboBox(110);
            _cboContractType.Items.AddRange(new object[] { "全部", "采购合同", "销售合同", "服务合同", "租赁合同", "劳动合同", "工程合同", "合作协议", "其他" });
            _cboContractType.SelectedIndex = 0;
            _cboContractType.SelectedIndexChanged += (s, e) => LoadContractData();
            AddToolbarControl(toolbar, _cboContractType);

            AddToolbarButton(toolbar, "查询", ModernButton.ButtonStyle.Primary, (s, e) => LoadContractData());
            AddToolbarButton(toolbar, "新建", ModernButton.ButtonStyle.Success, (s, e) => ShowContractEditDialog(0));
            // Only the first selected row is used. If that row has an empty Id cell, the click
            // does nothing and shows no message.
            AddToolbarButton(toolbar, "编辑", ModernButton.ButtonStyle.Warning, (s, e) => { if (_contractGrid?.SelectedRows.Count > 0) { var row = _contractGrid.SelectedRows[0]; if (row.Cells["Id"]?.Value != null) ShowContractEditDialog(Convert.ToInt32(row.Cells["Id"].Value)); } else ShowToast("请先选择合同"); });
            AddToolbarButton(toolbar, "删除", ModernButton.ButtonStyle.Danger, (s, e) => DeleteSelectedContract());
            AddToolbarButton(toolbar, "详情", ModernButton.ButtonStyle.Outline, (s, e) => { if (_contractGrid?.SelectedRows.Count > 0) { var row = _contractGrid.SelectedRows[0]; if (row.Cells["Id"]?.Value != null) ShowContractDetail(Convert.ToInt32(row.Cells["Id"].Value)); } else ShowToast("请先选择合同"); });

            // The first load runs only after all three filter controls exist, so the first query
            // uses the default filters.
            LoadContractData();
            return panel;
        }

        /// <summary>
        /// Returns at once if the grid has not been built. Filter controls that are still null send
        /// null instead of a value.
        /// </summary>
        private void LoadContractData()
        {
            if (_contractGrid == null) return;

            try
            {
                var keyword = _txtContractSearch?.Text.Trim();
                var status = _cboContractStatus?.SelectedItem?.ToString();
                var type = _cboContractType?.SelectedItem?.ToString();

                // The two trailing arguments are passed as null, so only keyword, status and type
                // narrow the query.
                var data = ContractDatabaseService.Instance.GetContracts(keyword, status, type, null, null);
                // The grid is bound to display strings, not raw values. Amount 12345.5 becomes
                // "12,345.50" under N2, with separators from the current culture, and dates become
                // e.g. "2024-03-01". Because the columns hold formatted text, any code reading
                // these cells gets strings.
                SetGridData(_contractGrid, data.Select(c => new
                {
                    c.Id,
                    c.ContractNo,
                    c.ContractName,
                    c.ContractType,
                    c.PartnerName,
                    Amount = c.Amount.ToString("N2"),
                    SignDate = c.SignDate.ToString("yyyy-MM-dd"),
                    StartDate = c.StartDate.ToString("yyyy-MM-dd"),
                    EndDate = c.EndDate.ToString("yyyy-MM-dd"),
                    c.Handler,
                    c.Status
                }).ToList());
            }
            catch (Exception ex)
            {
                // On failure the grid keeps whatever it showed before, because SetGridData is not
                // reached.
                ShowToast("加载失败：" + ex.Message);
            }
        }

        /// <summary>
        /// Reads the Id and ContractNo cells of the first selected row. It asks for confirmation,
        /// deletes the contract, logs the action, and then reloads the list. Declining the prompt
        /// leaves the data untouched.
        /// </summary>
        private void DeleteSelectedContract()
        {
            if (_contractGrid?.SelectedRows.Count > 0)
            {
                var row = _contractGrid.SelectedRows[0];
                if (row.Cells["Id"]?.Value != null)
                {
                    var id = Convert.ToInt32(row.Cells["Id"].Value);
                    // An empty ContractNo cell yields an empty name in the prompt and the log text
                    // instead of an exception.
                    var contractNo = row.Cells["ContractNo"]?.Value?.ToString() ?? "";
                    if (MessageBox.Show($"确定要删除合同【{contractNo}】吗？\n此操作将同时删除相关的条款、收付款记录、发票等数据。", "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    {
                        try
                        {
                            ContractDatabaseService.Instance.DeleteContract(id);
                            // The log is written only after DeleteContract returns. If the delete
                            // throws, no log entry is made and the failure toast is shown. The
                            // entry records the deleted id together with the current user's Id and
                            // Username.
                            ContractDatabaseService.Instance.WriteLog(id, "删除", $"删除合同 {contractNo}", "合同管理", _currentUser.Id, _currentUser.Username);
                            ShowToast("删除成功");
                            LoadContractData();
                        }
                        catch (Exception ex) { ShowToast("删除失败：" + ex.Message); }
                    }
                }
            }
            else { ShowToast("请先选择要删除的合同"); }
        }

        /// <summary>
        /// Id 0 is what the 新建 button passes. Any other value is an existing contract's Id taken
        /// from the grid. The list reloads only when the dialog closes with OK, and the using block
        /// disposes the dialog afterwards.
        /// </summary>
        private void ShowContractEditDialog(int contractId)
        {
            using (var dialog = new ContractEditDialog(contractId, _currentUser))
            {
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    LoadContractData();
                }
            }
        }

        /// <summary>
        /// Opens the read-only detail dialog modally. The list is not reloaded when it closes.
        /// </summary>
        private void ShowContractDetail(int contractId)
        {
            using (var dialog = new ContractDetailDialog(contractId, _currentUser))
            {
                dialog.ShowDialog();
            }
        }

        /// <summary>
        /// The category panel has no filters. Its delete handler is inline and repeats the pattern
        /// of DeleteSelectedContract, without writing a log entry.
        /// </summary>
        private Panel BuildCategoryPanel()
        {
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain };

            _categoryGrid = new ModernDataGridView { Dock = DockStyle.Fill };
            ConfigureGrid(_categoryGrid,
                Tuple.Create("Id", "ID"),
                Tuple.Create("CategoryCode", "分类编码"),
                Tuple.Create("CategoryName", "分类名称"),
                Tuple.Create("Description", "说明"),
                Tuple.Create("SortOrder", "排序")
            );
            // The Id column stays in the grid but hidden, because the edit and delete handlers
            // read the key from it.
            _categoryGrid.Columns["Id"].Visible = false;
            AddGridWithHeader(panel, _categoryGrid);

            var toolbar = CreateToolbarPanel();
            panel.Controls.Add(toolbar);

            AddToolbarButton(toolbar, "新建分类", ModernButton.ButtonStyle.Success, (s, e) => ShowCategoryEditDialog(0));
            AddToolbarButton(toolbar, "编辑", ModernButton.ButtonStyle.Warning, (s, e) => { if (_categoryGrid?.SelectedRows.Count > 0) { var row = _categoryGrid.SelectedRows[0]; if (row.Cells["Id"]?.Value != null) ShowCategoryEditDialog(Convert.ToInt32(row.Cells["Id"].Value)); } else ShowToast("请先选择分类"); });
            // After confirmation the category is deleted by Id and the grid reloads. A service
            // exception is caught and shown as a toast, so the grid stays as it was.
            AddToolbarButton(toolbar, "删除", ModernButton.ButtonStyle.Danger, (s, e) => { if (_categoryGrid?.SelectedRows.Count > 0) { var row = _categoryGrid.SelectedRows[0]; if (row.Cells["Id"]?.Value != null) { var id = Convert.ToInt32(row.Cells["Id"].Value); var name = row.Cells["CategoryName"]?.Value?.ToString() ?? ""; if (MessageBox.Show($"确定要删除分类【{name}】吗？", "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) { try { ContractDatabaseService.Instance.DeleteCategory(id); ShowToast("删除成功"); LoadCategoryData(); } catch (Exception ex) { ShowToast("删除失败：" + ex.Message); } } } } else ShowToast("请先选择要删除的分类"); });

            LoadCategoryData();
            return panel;
        }

        private void LoadCategoryData()
        {
            if (_categoryGrid == null) return;
            // Passes null to GetCategories and binds the returned objects directly, so the grid
            // columns depend on their property names matching the tuples in BuildCategoryPanel.
            try { var data = ContractDatabaseService.Instance.GetCategories(null); SetGridData(_categoryGrid, data); }
            catch (Exception ex) { ShowToast("加载失败：" + ex.Message); }
        }

        private void ShowCategoryEditDialog(int id)
        {
            using (var dialog = new CategoryEditDialog(id))
            {
                if (dialog.ShowDialog() == DialogResult.OK) LoadCategoryData();
            }
        }

        /// <summary>
        /// Follows the same layout as the contract panel and assigns the _partnerGrid,
        /// _txtPartnerSearch and _cboPartnerType fields that LoadPartnerData reads.
        /// </summary>
        private Panel BuildPartnerPanel()
        {
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain };

            _partnerGrid = new ModernDataGridView { Dock = DockStyle.Fill };
            ConfigureGrid(_partnerGrid,
                Tuple.Create("Id", "ID"),
                Tuple.Create("PartnerCode", "编码"),
                Tuple.Create("PartnerName", "名称"),
                Tuple.Create("ShortName", "简称"),
                Tuple.Create("PartnerType", "类型"),
                Tuple.Create("ContactPerson", "联系人"),
                Tuple.Create("Phone", "电话"),
                Tuple.Create("Email", "邮箱"),
                Tuple.Create("Address", "地址"),
                Tuple.Create("Rating", "评级")
            );
            _partnerGrid.Columns["Id"].Visible = false;
            AddGridWithHeader(panel, _partnerGrid);

            var toolbar = CreateToolbarPanel();
            panel.Controls.Add(toolbar);

            AddToolbarControl(toolbar, CreateToolbarLabel("关键字："));
            _txtPartnerSearch = CreateToolbarTextBox(180);
            _txtPartnerSearch.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) LoadPartnerData(); };
            AddToolbarControl(toolbar, _txtPartnerSearch);

            AddToolbarControl(toolbar, CreateToolbarLabel("类型："));
            _cboPartnerType = CreateToolbarComboBox(100);
            _cboPartnerType.Items.AddRange(new object[] { "全部", "客户", "供应商", "其他" });
            // As with the contract filters, the default index is set before the handler is
            // attached, so construction does not start a load.
            _cboPartnerType.SelectedIndex = 0;
            _cboPartnerType.SelectedIndexChanged += (s, e) => LoadPartnerData();
            AddToolbarControl(toolbar, _cboPartnerType);

            AddToolbarButton(toolbar, "查询", ModernButton.ButtonStyle.Primary, (s, e) => LoadPartnerData());
            AddToolbarButton(toolbar, "新建", ModernButton.ButtonStyle.Success, (s, e) => ShowPartnerEditDialog(0));
            AddToolbarButton(toolbar, "编辑", ModernButton.ButtonStyle.Warning, (s, e) => { if (_partnerGrid?.SelectedRows.Count > 0) { var row = _partnerGrid.SelectedRows[0]; if (row.Cells["Id"]?.Value != null) ShowPartnerEditDialog(Convert.ToInt32(row.Cells["Id"].Value)); } else ShowToast("请先选择合作方"); });
            // Deletes the first selected partner after confirmation and reloads only on success.
            // No log entry is written.
            AddToolbarButton(toolbar, "删除", ModernButton.ButtonStyle.Danger, (s, e) => { if (_partnerGrid?.SelectedRows.Count > 0) { var row = _partnerGrid.SelectedRows[0]; if (row.Cells["Id"]?.Value != null) { var id = Convert.ToInt32(row.Cells["Id"].Value); var name = row.Cells["PartnerName"]?.Value?.ToString() ?? ""; if (MessageBox.Show($"确定要删除合作方【{name}】吗？", "确认删除", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) { try { ContractDatabaseService.Instance.DeletePartner(id); ShowToast("删除成功"); LoadPartnerData(); } catch (Exception ex) { ShowToast("删除失败：" + ex.Message); } } } } else ShowToast("请先选择要删除的合作方"); });

            LoadPartnerData();
            return panel;
        }

        private void LoadPartnerData()
        {
            if (_partnerGrid == null) return;
            try
            {
                // The keyword is trimmed, and the selected type text, 全部 included, is passed as it
                // stands. Both stay null if their controls do not exist yet.
                var keyword = _txtPartnerSearch?.Text.Trim();
                var type = _cboPartnerType?.SelectedItem?.ToString();
                var data = ContractDatabaseService.Instance.GetPartners(keyword, type);
                // Partner objects are bound without projection, so their property names must match
                // the column names set up in BuildPartnerPanel.
                SetGridData(_partnerGrid, data);
            }
            catch (Exception ex) { ShowToast("加载失败：" + ex.Message); }
        }

        private void ShowPartnerEditDialog(int id)
        {
            using (var dialog = new PartnerEditDialog(id))
            {
                if (dialog.ShowDialog() == DialogResult.OK) LoadPartnerData();
            }
        }

        /// <summary>
        /// Unlike the other panels, the grid and status combo stay local. The loadData closure
        /// captures them, so nothing outside this panel can refresh it.
        /// </summary>
        private Panel BuildPaymentPlanPanel()
        {
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain };

            var grid = new ModernDataGridView { Dock = DockStyle.Fill };
            ConfigureGrid(grid,
                Tuple.Create("ContractNo", "合同编号"),
                Tuple.Create("ContractName", "合同名称"),
                Tuple.Create("PartnerName", "合作方"),
                Tuple.Create("PlanNo", "计划编号"),
                Tuple.Create("PlanType", "类型"),
                Tuple.Create("PlanDate", "计划日期"),
                Tuple.Create("PlanAmount", "计划金额"),
                Tuple.Create("PaidAmount", "已收/付"),
                Tuple.Create("Stage", "阶段"),
                Tuple.Create("Status", "状态")
            );
            AddGridWithHeader(panel, grid);

            var toolbar = CreateToolbarPanel();
            panel.Controls.Add(toolbar);

            var cboStatus = CreateToolbarComboBox(100);
            cboStatus.Items.AddRange(new object[] { "全部", "待执行", "部分执行", "已完成", "已逾期" });
            cboStatus.SelectedIndex = 0;
            AddToolbarControl(toolbar, CreateToolbarLabel("状态："));
            AddToolbarControl(toolbar, cboStatus);

            Action loadData = () =>
            {
                try
                {
                    // Passes an empty keyword, so only the selected status narrows the list.
                    var plans = ContractDatabaseService.Instance.GetAllPaymentPlans("", cboStatus.SelectedItem?.ToString());
                    // ContractNo, ContractName and PartnerName are read by reflection on each
                    // plan's runtime type. A missing property or a null value becomes an empty
                    // string, so plans without these properties still display.
                    var display = plans.Select(p => new
                    {
                        ContractNo = p.GetType().GetProperty("ContractNo")?.GetValue(p) ?? "",
                        ContractName = p.GetType().GetProperty("ContractName")?.GetValue(p) ?? "",
                        PartnerName = p.GetType().GetProperty("PartnerName")?.GetValue(p) ?? "",
                        p.PlanNo,
                        p.PlanType,
                        PlanDate = p.PlanDate.ToString("yyyy-MM-dd"),
                        PlanAmount = p.PlanAmount.ToString("N2"),
                        PaidAmount = p.PaidAmount.ToString("N2"),
                        p.Stage,
                        p.Status
                    }).ToList();
                    SetGridData(grid, display);
                }
                catch (Exception ex) { ShowToast("加载失败：" + ex.Message); }
            };

            // The handler is attached after the default index is set, so only the explicit
            // loadData call below fills the grid at creation.
            cboStatus.SelectedIndexChanged += (s, e) => loadData();
            AddToolbarButton(toolbar, "查询", ModernButton.ButtonStyle.Primary, (s, e) => loadData());

            loadData();
            return panel;
        }
    }
}
