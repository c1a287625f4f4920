/*
 * Builds a read-only dialog that shows one contract's header fields, its signing, payment and
 * description details, and six grids of related rows. The constructor first sets the window
 * properties, then builds every control, then fills them. The filling has to come after the
 * building because LoadData finds each label and grid by its Name through a recursive
 * Controls.Find. Values pass from ContractDatabaseService through SetLabelText or through
 * anonymous-type projections bound to the grids. _contract is the only state shared between the
 * methods, and LoadData assigns it.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using JXCSystem.ERPSystem.合同管理系统.Models;
using JXCSystem.ERPSystem.合同管理系统.Services;
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.Utils;
using JXCSystem.ERPSystem.Models;

namespace JXCSystem.ERPSystem.合同管理系统.Forms
{
    /// <summary>
    /// 合同详情对话框
    /// </summary>
    public class ContractDetailDialog : Form
    {
        /// <summary>
        /// The key passed to every ContractDatabaseService query in LoadData, so all six grids and
        /// the header describe the same contract.
        /// </summary>
        private readonly int _contractId;
        private readonly User _currentUser;
        /// <summary>
        /// Null until LoadData runs. It stays null if the lookup finds nothing, and in that case no
        /// label is filled.
        /// </summary>
        private Contract _contract;

        /// <summary>
        /// The call order matters. InitializeControls must run before LoadData, or every named
        /// lookup returns nothing, SetLabelText silently skips, and the grid blocks are skipped by
        /// their null checks, which leaves the dialog blank without any error.
        /// </summary>
        public ContractDetailDialog(int contractId, User currentUser)
        {
            _contractId = contractId;
            _currentUser = currentUser;
            InitializeForm();
            InitializeControls();
            LoadData();
            ExcelMergePlugin.ScreenHelper.Adapt(this);
        }

        /// <summary>
        /// FixedDialog together with the disabled maximize and minimize buttons keeps the 960x800
        /// size. The fixed-position layout in AddDetailSection is computed against that size rather
        /// than reflowing.
        /// </summary>
        private void InitializeForm()
        {
            this.Text = "合同详情";
            this.Size = new Size(960, 800);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.White;
            this.Font = new Font("微软雅黑", 9);
        }

        /// <summary>
        /// All containers hang off mainPanel. Among the controls docked Top, the one added first
        /// sits highest, so the title appears above the info card because it is added before it.
        /// </summary>
        private void InitializeControls()
        {
            var mainPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20) };
            this.Controls.Add(mainPanel);

            var lblTitle = new Label
            {
                Text = "合同详情",
                Font = new Font("微软雅黑", 14, FontStyle.Bold),
                ForeColor = ThemeColors.Primary,
                Dock = DockStyle.Top,
                Height = 35
            };
            mainPanel.Controls.Add(lblTitle);

            // 基本信息卡片
            var infoPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 180,
                BackColor = Color.FromArgb(248, 250, 252),
                Padding = new Padding(15)
            };
            // The card gets its one-pixel border from a custom Paint handler rather than from
            // BorderStyle, which lets it use the theme's border colour.
            infoPanel.Paint += (s, e) =>
            {
                using (var pen = new Pen(ThemeColors.BorderLight))
                {
                    // The width and height are reduced by one because DrawRectangle includes the
                    // far edge. A 300-pixel-wide panel needs x from 0 to 299; drawing to 300 would
                    // clip the right and bottom lines.
                    e.Graphics.DrawRectangle(pen, 0, 0, infoPanel.Width - 1, infoPanel.Height - 1);
                }
            };
            mainPanel.Controls.Add(infoPanel);

            // A 4x4 grid of caption/value pairs. Columns 0 and 2 hold captions and columns 1 and 3
            // hold values, which is why AddInfoRow is called with col 0 or 2.
            var infoGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 4,
                Padding = new Padding(5)
            };
            infoGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            // Both value columns are 40 percent. Percent columns split whatever width is left
            // after the two 100-pixel caption columns, so equal percentages give the two value
            // columns equal widths.
            infoGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            infoGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            infoGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            // Four fixed 30-pixel rows take 120 pixels, which fits inside the 180-pixel card after
            // its 15-pixel padding.
            for (int i = 0; i < 4; i++) infoGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            infoPanel.Controls.Add(infoGrid);

            // 行0
            AddInfoRow(infoGrid, 0, "合同编号：", "lblContractNo", 0);
            // The ctrlName strings become the label Names. LoadData must pass the same strings to
            // SetLabelText, or the value is never shown.
            AddInfoRow(infoGrid, 0, "合同名称：", "lblContractName", 2);
            // 行1
            AddInfoRow(infoGrid, 1, "合同类型：", "lblContractType", 0);
            AddInfoRow(infoGrid, 1, "合同分类：", "lblCategory", 2);
            // 行2
            AddInfoRow(infoGrid, 2, "合作方：", "lblPartner", 0);
            AddInfoRow(infoGrid, 2, "签订方：", "lblSignSide", 2);
            // 行3
            AddInfoRow(infoGrid, 3, "合同金额：", "lblAmount", 0);
            AddInfoRow(infoGrid, 3, "状态：", "lblStatus", 2);

            // 详细Tab
            var tabControl = new TabControl
            {
                Dock = DockStyle.Fill,
                Font = new Font("微软雅黑", 9),
                Padding = new Point(10, 5)
            };
            mainPanel.Controls.Add(tabControl);

            // Tab1: 基本信息
            var tabSign = new TabPage("基本信息");
            tabControl.TabPages.Add(tabSign);
            var signPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(15),
                AutoScroll = true
            };
            tabSign.Controls.Add(signPanel);

            int yPos = 10;
            // yPos is passed by ref so that each section starts where the previous one ended.
            // Sections stack vertically in call order, and reordering these calls reorders them on
            // screen.
            AddDetailSection(signPanel, ref yPos, "签订信息", new[]
            {
                "签订日期", "生效日期", "到期日期", "签订人", "经办人", "所属部门"
            }, new[]
            {
                "lblSignDate", "lblStartDate", "lblEndDate", "lblSigner", "lblHandler", "lblDepartment"
            });

            AddDetailSection(signPanel, ref yPos, "付款信息", new[]
            {
                "付款方式", "交付日期"
            }, new[]
            {
                "lblPaymentMethod", "lblDeliveryDate"
            });

            // In multiline mode only ctrlNames[0] is used. The caption array is ignored, and the
            // section shows a single 60-pixel-high value label.
            AddDetailSection(signPanel, ref yPos, "合同描述", new[]
            {
                "内容"
            }, new[]
            {
                "lblDescription"
            }, isMultiline: true);

            AddDetailSection(signPanel, ref yPos, "备注", new[]
            {
                "内容"
            }, new[]
            {
                "lblRemarks"
            }, isMultiline: true);

            // Tab2: 合同条款
            var tabItems = new TabPage("合同条款");
            tabControl.TabPages.Add(tabItems);
            var itemsGrid = new ModernDataGridView { Dock = DockStyle.Fill };
            // With AutoGenerateColumns off, the grid shows only the columns declared by AddColumn,
            // whatever other properties the bound objects have.
            itemsGrid.AutoGenerateColumns = false;
            itemsGrid.AllowUserToAddRows = false;
            itemsGrid.ReadOnly = true;
            itemsGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // Turning off header visual styles is required for the header back colour, fore colour
            // and font set in AddColumn to take effect.
            itemsGrid.EnableHeadersVisualStyles = false;

            AddColumn(itemsGrid, "ItemName", "条款名称");
            AddColumn(itemsGrid, "Content", "条款内容");
            AddColumn(itemsGrid, "Quantity", "数量");
            AddColumn(itemsGrid, "Unit", "单位");
            AddColumn(itemsGrid, "UnitPrice", "单价");
            AddColumn(itemsGrid, "Amount", "金额");
            tabItems.Controls.Add(itemsGrid);
            // The Name is the key LoadData uses to find this grid again. Renaming it on only one
            // side leaves the grid empty.
            itemsGrid.Name = "itemsGrid";

            // Tab3: 收付款计划
            var tabPlans = new TabPage("收付款计划");
            tabControl.TabPages.Add(tabPlans);
            var plansGrid = new ModernDataGridView { Dock = DockStyle.Fill };
            plansGrid.AutoGenerateColumns = false;
            plansGrid.AllowUserToAddRows = false;
            plansGrid.ReadOnly = true;
            plansGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            plansGrid.EnableHeadersVisualStyles = false;

            AddColumn(plansGrid, "PlanNo", "计划编号");
            AddColumn(plansGrid, "PlanType", "类型");
            AddColumn(plansGrid, "PlanDate", "计划日期");
            AddColumn(plansGrid, "PlanAmount", "计划金额");
            AddColumn(plansGrid, "PaidAmount", "已收/付");
            AddColumn(plansGrid, "Stage", "阶段");
            AddColumn(plansGrid, "Status", "状态");
            tabPlans.Controls.Add(plansGrid);
            plansGrid.Name = "plansGrid";

            // Tab4: 收付款记录
            var tabRecords = new TabPage("收付款记录");
            tabControl.TabPages.Add(tabRecords);
            var recordsGrid = new ModernDataGridView { Dock = DockStyle.Fill };
            recordsGrid.AutoGenerateColumns = false;
            recordsGrid.AllowUserToAddRows = false;
            recordsGrid.ReadOnly = true;
            recordsGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            recordsGrid.EnableHeadersVisualStyles = false;

            AddColumn(recordsGrid, "RecordNo", "记录编号");
            AddColumn(recordsGrid, "RecordType", "类型");
            AddColumn(recordsGrid, "RecordDate", "日期");
            AddColumn(recordsGrid, "Amount", "金额");
            AddColumn(recordsGrid, "PaymentMethod", "方式");
            AddColumn(recordsGrid, "Handler", "经办人");
            AddColumn(recordsGrid, "Description", "说明");
            tabRecords.Controls.Add(recordsGrid);
            recordsGrid.Name = "recordsGrid";

            // Tab5: 发票
            var tabInvoices = new TabPage("发票");
            tabControl.TabPages.Add(tabInvoices);
            var invoicesGrid = new ModernDataGridView { Dock = DockStyle.Fill };
            invoicesGrid.AutoGenerateColumns = false;
            invoicesGrid.AllowUserToAddRows = false;
            invoicesGrid.ReadOnly = true;
            invoicesGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            invoicesGrid.EnableHeadersVisualStyles = false;

            AddColumn(invoicesGrid, "InvoiceNo", "发票号");
            AddColumn(invoicesGrid, "InvoiceType", "发票类型");
            AddColumn(invoicesGrid, "InvoiceDirection", "方向");
            AddColumn(invoicesGrid, "InvoiceDate", "开票日期");
            AddColumn(invoicesGrid, "Amount", "金额");
            AddColumn(invoicesGrid, "TaxAmount", "税额");
            AddColumn(invoicesGrid, "TotalAmount", "价税合计");
            AddColumn(invoicesGrid, "Status", "状态");
            tabInvoices.Controls.Add(invoicesGrid);
            invoicesGrid.Name = "invoicesGrid";

            // Tab6: 审批记录
            var tabApprovals = new TabPage("审批记录");
            tabControl.TabPages.Add(tabApprovals);
            var approvalsGrid = new ModernDataGridView { Dock = DockStyle.Fill };
            approvalsGrid.AutoGenerateColumns = false;
            approvalsGrid.AllowUserToAddRows = false;
            approvalsGrid.ReadOnly = true;
            approvalsGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            approvalsGrid.EnableHeadersVisualStyles = false;

            AddColumn(approvalsGrid, "ApprovalStage", "审批阶段");
            AddColumn(approvalsGrid, "ApproverName", "审批人");
            AddColumn(approvalsGrid, "ApprovalDate", "审批日期");
            AddColumn(approvalsGrid, "ApprovalResult", "审批结果");
            AddColumn(approvalsGrid, "ApprovalOpinion", "审批意见");
            tabApprovals.Controls.Add(approvalsGrid);
            approvalsGrid.Name = "approvalsGrid";

            // Tab7: 变更记录
            var tabChanges = new TabPage("变更记录");
            tabControl.TabPages.Add(tabChanges);
            var changesGrid = new ModernDataGridView { Dock = DockStyle.Fill };
            changesGrid.AutoGenerateColumns = false;
            changesGrid.AllowUserToAddRows = false;
            changesGrid.ReadOnly = true;
            changesGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            changesGrid.EnableHeadersVisualStyles = false;

            AddColumn(changesGrid, "ChangeNo", "变更编号");
            AddColumn(changesGrid, "ChangeDate", "变更日期");
            AddColumn(changesGrid, "ChangeType", "类型");
            AddColumn(changesGrid, "ChangeReason", "原因");
            AddColumn(changesGrid, "Handler", "经办人");
            tabChanges.Controls.Add(changesGrid);
            changesGrid.Name = "changesGrid";

            // 底部按钮
            var btnClose = new ModernButton
            {
                Text = "关闭",
                Style = ModernButton.ButtonStyle.Outline,
                Size = new Size(100, 36),
                Font = new Font("微软雅黑", 10),
                Dock = DockStyle.Bottom
            };
            // Close is the only action the dialog offers. No DialogResult is set, because nothing
            // is edited.
            btnClose.Click += (s, e) => Close();
            mainPanel.Controls.Add(btnClose);
        }

        /// <summary>
        /// Places a bold caption at (col, row) and an empty, named value label at (col + 1, row). A
        /// col of 3 would therefore address column 4, which lies outside the four declared columns.
        /// </summary>
        private void AddInfoRow(TableLayoutPanel grid, int row, string labelText, string ctrlName, int col = 0)
        {
            var lbl = new Label
            {
                Text = labelText,
                Font = new Font("微软雅黑", 9, FontStyle.Bold),
                ForeColor = ThemeColors.TextSecondary,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            };
            // Turning AutoSize off lets the label fill its cell, so long values are clipped to the
            // cell instead of widening the row.
            var val = new Label
            {
                Name = ctrlName,
                Font = new Font("微软雅黑", 9),
                ForeColor = ThemeColors.TextPrimary,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoSize = false
            };
            grid.Controls.Add(lbl, col, row);
            grid.Controls.Add(val, col + 1, row);
        }

        /// <summary>
        /// Name and DataPropertyName share one string, so the column binds to the projection
        /// property that has exactly that name in LoadData. A property renamed only in the
        /// projection produces a blank column, not an error.
        /// </summary>
        private void AddColumn(DataGridView grid, string name, string header)
        {
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                DataPropertyName = name,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells
            });
            // The cell and header styles are reached through grid.Columns[name], so names must be
            // unique within one grid.
            grid.Columns[name].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.Columns[name].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.Columns[name].HeaderCell.Style.BackColor = Color.FromArgb(245, 247, 250);
            grid.Columns[name].HeaderCell.Style.ForeColor = Color.FromArgb(21, 89, 148);
            grid.Columns[name].HeaderCell.Style.Font = new Font("微软雅黑", 9, FontStyle.Bold);
        }

        /// <summary>
        /// Lays out a titled block of labels with absolute positions, starting at y and advancing y
        /// past the block. The labels and ctrlNames arrays are paired by index, so ctrlNames needs
        /// at least as many entries as labels, or indexing throws.
        /// </summary>
        private void AddDetailSection(Panel parent, ref int y, string title, string[] labels, string[] ctrlNames, bool isMultiline = false)
        {
            var lblSection = new Label
            {
                Text = $"■ {title}",
                Font = new Font("微软雅黑", 10, FontStyle.Bold),
                ForeColor = ThemeColors.Primary,
                Location = new Point(0, y),
                AutoSize = true
            };
            parent.Controls.Add(lblSection);
            // The 28 pixels reserve room for the section title before the values begin.
            y += 28;

            if (isMultiline)
            {
                var lblValue = new Label
                {
                    Name = ctrlNames[0],
                    Font = new Font("微软雅黑", 9),
                    ForeColor = ThemeColors.TextPrimary,
                    Location = new Point(20, y),
                    Size = new Size(parent.Width - 40, 60),
                    AutoSize = false
                };
                parent.Controls.Add(lblValue);
                // Advances by the 60-pixel label height plus a 10-pixel gap.
                y += 70;
            }
            else
            {
                // Splits the row into two columns. Values fill left to right, then wrap to the
                // next row.
                int colWidth = (parent.Width - 40) / 2;
                for (int i = 0; i < labels.Length; i++)
                {
                    // For example, i = 3 gives col 1 and row 1, so the fourth entry sits at the
                    // right side of the second row.
                    int col = i % 2;
                    int row = i / 2;

                    var lblName = new Label
                    {
                        Text = labels[i] + "：",
                        Font = new Font("微软雅黑", 9),
                        ForeColor = ThemeColors.TextSecondary,
                        Location = new Point(20 + col * colWidth, y + row * 30),
                        AutoSize = true
                    };
                    parent.Controls.Add(lblName);

                    var lblValue = new Label
                    {
                        Name = ctrlNames[i],
                        Font = new Font("微软雅黑", 9),
                        ForeColor = ThemeColors.TextPrimary,
                        Location = new Point(20 + col * colWidth + 80, y + row * 30),
                        AutoSize = true
                    };
                    parent.Controls.Add(lblValue);
                }
                // (Length + 1) / 2 rounds the row count up. Six entries give (7/2)*30 + 10 = 100
                // pixels, and two entries give (3/2)*30 + 10 = 40 pixels. An odd count such as
                // three still reserves two rows: 2*30 + 10 = 70.
                y += ((labels.Length + 1) / 2 * 30) + 10;
            }
        }

        /// <summary>
        /// Reads the contract and its related lists through ContractDatabaseService. It fills the
        /// header labels by name, then binds each grid to a projection whose property names match
        /// that grid's column names.
        /// </summary>
        private void LoadData()
        {
            _contract = ContractDatabaseService.Instance.GetContractById(_contractId);
            // When no contract is found, a warning is shown, Close is called and the method
            // returns, so none of the related lists is queried.
            if (_contract == null)
            {
                MessageBox.Show("未找到合同信息", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Close();
                return;
            }

            // 填充基本信息
            SetLabelText("lblContractNo", _contract.ContractNo);
            SetLabelText("lblContractName", _contract.ContractName);
            SetLabelText("lblContractType", _contract.ContractType);
            // Optional text fields fall back to an empty string so that the label shows nothing.
            // Description and Remarks use a visible placeholder instead.
            SetLabelText("lblCategory", _contract.CategoryName ?? "");
            SetLabelText("lblPartner", _contract.PartnerName ?? "");
            SetLabelText("lblSignSide", _contract.SignSide ?? "");
            // The amount is formatted with N2, which gives group separators and two decimals per
            // the current culture, followed by the currency code, which defaults to CNY. For
            // example, 12345.6 with a null currency becomes "12,345.60 CNY" under a comma-grouping
            // culture.
            SetLabelText("lblAmount", _contract.Amount.ToString("N2") + " " + (_contract.Currency ?? "CNY"));
            SetLabelText("lblStatus", _contract.Status);

            // The dates are formatted without time. The approval grid below is the only place that
            // also shows hours and minutes.
            SetLabelText("lblSignDate", _contract.SignDate.ToString("yyyy-MM-dd"));
            SetLabelText("lblStartDate", _contract.StartDate.ToString("yyyy-MM-dd"));
            SetLabelText("lblEndDate", _contract.EndDate.ToString("yyyy-MM-dd"));
            SetLabelText("lblSigner", _contract.Signer ?? "");
            SetLabelText("lblHandler", _contract.Handler ?? "");
            SetLabelText("lblDepartment", _contract.Department ?? "");
            SetLabelText("lblPaymentMethod", _contract.PaymentMethod ?? "");
            SetLabelText("lblDeliveryDate", _contract.DeliveryDate ?? "");
            SetLabelText("lblDescription", _contract.Description ?? "无");
            SetLabelText("lblRemarks", _contract.Remarks ?? "无");

            // 加载合同条款
            var items = ContractDatabaseService.Instance.GetContractItems(_contractId);
            // The search is recursive because the grid sits inside a tab page, under a tab
            // control, under mainPanel, not directly in this.Controls.
            var itemsGrid = this.Controls.Find("itemsGrid", true).FirstOrDefault() as DataGridView;
            if (itemsGrid != null)
            {
                // The projection converts numbers and dates to preformatted strings, so the grid
                // shows exactly this text. Clicking a column header therefore sorts it as text,
                // not numerically.
                itemsGrid.DataSource = items.Select(i => new
                {
                    i.ItemName,
                    i.Content,
                    Quantity = i.Quantity.ToString(),
                    i.Unit,
                    UnitPrice = i.UnitPrice.ToString("N2"),
                    Amount = i.Amount.ToString("N2")
                }).ToList();
            }

            // 加载收付款计划
            var plans = ContractDatabaseService.Instance.GetPaymentPlans(_contractId);
            var plansGrid = this.Controls.Find("plansGrid", true).FirstOrDefault() as DataGridView;
            if (plansGrid != null)
            {
                // The property names in this anonymous type must equal the Name values given to
                // plansGrid's columns in InitializeControls.
                plansGrid.DataSource = plans.Select(p => new
                {
                    PlanNo = p.PlanNo ?? "",
                    p.PlanType,
                    PlanDate = p.PlanDate.ToString("yyyy-MM-dd"),
                    PlanAmount = p.PlanAmount.ToString("N2"),
                    PaidAmount = p.PaidAmount.ToString("N2"),
                    Stage = p.Stage ?? "",
                    p.Status
                }).ToList();
            }

            // 加载收付款记录
            var records = ContractDatabaseService.Instance.GetPaymentRecords(_contractId);
            var recordsGrid = this.Controls.Find("recordsGrid", true).FirstOrDefault() as DataGridView;
            if (recordsGrid != null)
            {
                // Null text fields become empty strings so that every cell shows text rather than
                // an empty value.
                recordsGrid.DataSource = records.Select(r => new
                {
                    RecordNo = r.RecordNo ?? "",
                    r.RecordType,
                    RecordDate = r.RecordDate.ToString("yyyy-MM-dd"),
                    Amount = r.Amount.ToString("N2"),
                    PaymentMethod = r.PaymentMethod ?? "",
                    Handler = r.Handler ?? "",
                    Description = r.Description ?? ""
                }).ToList();
            }

            // 加载发票
            var invoices = ContractDatabaseService.Instance.GetInvoices(_contractId);
            var invoicesGrid = this.Controls.Find("invoicesGrid", true).FirstOrDefault() as DataGridView;
            if (invoicesGrid != null)
            {
                // Amount, TaxAmount and TotalAmount are each formatted from the stored values. No
                // totals are computed here.
                invoicesGrid.DataSource = invoices.Select(i => new
                {
                    i.InvoiceNo,
                    i.InvoiceType,
                    i.InvoiceDirection,
                    InvoiceDate = i.InvoiceDate.ToString("yyyy-MM-dd"),
                    Amount = i.Amount.ToString("N2"),
                    TaxAmount = i.TaxAmount.ToString("N2"),
                    TotalAmount = i.TotalAmount.ToString("N2"),
                    i.Status
                }).ToList();
            }

            // 加载审批记录
            var approvals = ContractDatabaseService.Instance.GetApprovals(_contractId);
            var approvalsGrid = this.Controls.Find("approvalsGrid", true).FirstOrDefault() as DataGridView;
            if (approvalsGrid != null)
            {
                approvalsGrid.DataSource = approvals.Select(a => new
                {
                    ApprovalStage = a.ApprovalStage ?? "",
                    ApproverName = a.ApproverName ?? "",
                    ApprovalDate = a.ApprovalDate.ToString("yyyy-MM-dd HH:mm"),
                    a.ApprovalResult,
                    ApprovalOpinion = a.ApprovalOpinion ?? ""
                }).ToList();
            }

            // 加载变更记录
            var changes = ContractDatabaseService.Instance.GetChanges(_contractId);
            var changesGrid = this.Controls.Find("changesGrid", true).FirstOrDefault() as DataGridView;
            if (changesGrid != null)
            {
                // Changes are shown by date only, with all optional text fields falling back to
                // empty strings.
                changesGrid.DataSource = changes.Select(c => new
                {
                    ChangeNo = c.ChangeNo ?? "",
                    ChangeDate = c.ChangeDate.ToString("yyyy-MM-dd"),
                    ChangeType = c.ChangeType ?? "",
                    ChangeReason = c.ChangeReason ?? "",
                    Handler = c.Handler ?? ""
                }).ToList();
            }
        }

        /// <summary>
        /// Looks up the first control with the given Name anywhere in the form. If nothing matches,
        /// or the match is not a Label, it does nothing, so a misspelled name fails silently.
        /// </summary>
        private void SetLabelText(string controlName, string text)
        {
            var lbl = this.Controls.Find(controlName, true).FirstOrDefault() as Label;
            if (lbl != null)
                lbl.Text = text;
        }
    }
}
