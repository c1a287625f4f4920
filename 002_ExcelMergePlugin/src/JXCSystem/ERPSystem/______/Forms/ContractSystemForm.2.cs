/*
 * Builds the contract dashboard page: a statistics card grid on top, an empty chart area in the
 * middle, and a bottom row with a recent-contracts grid and a pending-payments grid. The layout is
 * returned at once with a loading label, and the data is filled in later by a callback queued on
 * the form's message loop with BeginInvoke. That callback first compares the current page tag with
 * the one captured at build time and returns without querying if the user has moved to another
 * page. All data comes from ContractDatabaseService.Instance, and any exception during loading is
 * shown in red in the loading label.
 */
using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using JXCSystem.ERPSystem.合同管理系统.Services;
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.Utils;
using Dapper;

namespace JXCSystem.ERPSystem.合同管理系统.Forms
{
    /// <summary>
    /// 合同管理系统主窗体
    /// 提供首页概览、合同列表、收付款、归档、模板、统计、设置、用户手册
    /// </summary>
    public partial class ContractSystemForm : Form
    {
        private Panel BuildDashboard()
        {
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = ThemeColors.BgMain,
                Padding = new Padding(15),
                RowCount = 3,
                ColumnCount = 1
            };
            // Fixed 210-pixel first row fits the two 95-pixel card rows plus the stats panel's
            // 15-pixel bottom padding (95 + 95 + 15 = 205); the remaining height is split 30/70
            // between chart and bottom row.
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 210));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 30));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 70));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // 统计卡片区
            var statsPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 5,
                BackColor = ThemeColors.BgMain,
                Padding = new Padding(0, 0, 0, 15)
            };
            // Five equal 20% columns and two rows give ten card slots, which the load callback
            // fills at columns 0 to 4 of rows 0 and 1.
            for (int i = 0; i < 5; i++)
                statsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            statsPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 95));
            statsPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 95));
            panel.Controls.Add(statsPanel, 0, 0);

            // 图表区
            var chartPanel = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = ThemeColors.BgMain
            };
            panel.Controls.Add(chartPanel, 0, 1);

            // 底部：最近合同 + 待收付款
            var bottomPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 1,
                ColumnCount = 2,
                Padding = new Padding(0, 15, 0, 0),
                BackColor = ThemeColors.BgMain
            };
            // Recent contracts get 60% of the width and payment reminders 40%.
            bottomPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
            bottomPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));

            var recentGrid = new JXCSystem.ERPSystem.Controls.GridWithHeader();
            recentGrid.ConfigureGrid(new[]
            {
                Tuple.Create("ContractNo", "合同编号"),
                Tuple.Create("ContractName", "合同名称"),
                Tuple.Create("PartnerName", "合作方"),
                Tuple.Create("Amount", "合同金额"),
                Tuple.Create("SignDate", "签订日期"),
                Tuple.Create("Status", "状态")
            });
            // Row index -1 is the header row, so only data rows open the edit dialog; the contract
            // id is read from the Id value the load callback puts in each recent-contract row, not
            // from a configured column.
            recentGrid.CellDoubleClick += (s, e) =>
            {
                if (e.RowIndex >= 0)
                {
                    var row = recentGrid.Grid.Rows[e.RowIndex];
                    if (row.Cells["Id"] != null && row.Cells["Id"].Value != null)
                    {
                        int contractId = Convert.ToInt32(row.Cells["Id"].Value);
                        ShowContractEditDialog(contractId);
                    }
                }
            };
            // The card panel wrapping this grid is also the parent of the loading label added
            // below.
            var recentPanel = CreateCardPanel("📋 最近合同", recentGrid);
            bottomPanel.Controls.Add(recentPanel, 0, 0);

            var todoGrid = new JXCSystem.ERPSystem.Controls.GridWithHeader();
            todoGrid.ConfigureGrid(new[]
            {
                Tuple.Create("ContractNo", "合同编号"),
                Tuple.Create("PlanType", "类型"),
                Tuple.Create("PlanDate", "计划日期"),
                Tuple.Create("PlanAmount", "计划金额"),
                Tuple.Create("Status", "状态")
            });
            var todoPanel = CreateCardPanel("🔔 待收付款提醒", todoGrid);
            bottomPanel.Controls.Add(todoPanel, 1, 0);

            panel.Controls.Add(bottomPanel, 0, 2);

            // 异步加载数据
            Label loadingLabel = new Label
            {
                Text = "⏳ 正在加载数据...",
                Font = new System.Drawing.Font("微软雅黑", 10),
                ForeColor = ThemeColors.TextSecondary,
                AutoSize = true,
                Location = new System.Drawing.Point(10, 5),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            // The label sits at the top-left of the card, and BringToFront draws it above the grid
            // until it is hidden.
            recentPanel.Controls.Add(loadingLabel);
            loadingLabel.BringToFront();

            // Captured now so the queued callback can tell whether this dashboard is still the
            // page being shown when it finally runs.
            string targetTag = _currentPageTag;
            // BeginInvoke only queues the work, so the empty layout is returned and displayed
            // first; the queries themselves still run on the UI thread when the queue reaches
            // them.
            this.BeginInvoke(new Action(() =>
            {
                if (_currentPageTag != targetTag) return;
                try
                {
                    var stats = ContractDatabaseService.Instance.GetDashboardStats();
                    // Missing keys fall back to 0, so an absent statistic shows as 0 instead of
                    // throwing; for example, with no "archivedCount" entry the archived card reads
                    // 0.
                    Func<string, object> gv = k => stats.ContainsKey(k) ? stats[k] : 0;

                    AddStatCard(statsPanel, CreateStatCard("合同总数", gv("totalContracts"), "个", ContractPrimary), 0, 0);
                    AddStatCard(statsPanel, CreateStatCard("执行中", gv("executingCount"), "个", Color.FromArgb(34, 197, 94)), 1, 0);
                    AddStatCard(statsPanel, CreateStatCard("待审批", gv("pendingApprovalCount"), "个", Color.FromArgb(245, 158, 11)), 2, 0);
                    AddStatCard(statsPanel, CreateStatCard("已完成", gv("completedCount"), "个", Color.FromArgb(99, 102, 241)), 3, 0);
                    AddStatCard(statsPanel, CreateStatCard("已归档", gv("archivedCount"), "个", Color.FromArgb(107, 114, 128)), 4, 0);

                    // Amount statistics are converted to decimal for the money cards; the int 0
                    // fallback converts to 0m.
                    AddStatCard(statsPanel, CreateStatCard("合同总额", Convert.ToDecimal(gv("totalAmount")), "元", Color.FromArgb(5, 150, 105)), 0, 1);
                    AddStatCard(statsPanel, CreateStatCard("已收款", Convert.ToDecimal(gv("receivedAmount")), "元", Color.FromArgb(34, 197, 94)), 1, 1);
                    AddStatCard(statsPanel, CreateStatCard("已付款", Convert.ToDecimal(gv("paidAmount")), "元", Color.FromArgb(239, 68, 68)), 2, 1);
                    AddStatCard(statsPanel, CreateStatCard("即将到期", gv("expiringCount"), "个", Color.FromArgb(245, 158, 11)), 3, 1);
                    AddStatCard(statsPanel, CreateStatCard("本月新增", gv("monthNewCount"), "个", ContractPrimary), 4, 1);

                    // 最近合同（带Id列）
                    var recentData = ContractDatabaseService.Instance.GetRecentContracts(10);
                    // Nulls become empty strings, dates are shown as yyyy-MM-dd and amounts use
                    // N2, so 12345.6 displays as 12,345.60 under a culture with comma grouping.
                    var gridData = recentData.Select(r => new
                    {
                        Id = Convert.ToInt32(r.Id),
                        ContractNo = r.ContractNo?.ToString() ?? "",
                        ContractName = r.ContractName?.ToString() ?? "",
                        PartnerName = r.PartnerName?.ToString() ?? "",
                        Amount = Convert.ToDecimal(r.Amount).ToString("N2"),
                        SignDate = r.SignDate == null ? "" : Convert.ToDateTime(r.SignDate).ToString("yyyy-MM-dd"),
                        Status = r.Status?.ToString() ?? ""
                    }).ToList();
                    SetGridData(recentGrid, gridData);

                    // 待收付款
                    var paymentData = ContractDatabaseService.Instance.GetPendingPayments();
                    // Rows carry no Id, which matches the absence of a double-click handler on
                    // this grid.
                    var paymentGridData = paymentData.Select(r => new
                    {
                        ContractNo = r.ContractNo?.ToString() ?? "",
                        PlanType = r.PlanType?.ToString() ?? "",
                        PlanDate = r.PlanDate == null ? "" : Convert.ToDateTime(r.PlanDate).ToString("yyyy-MM-dd"),
                        PlanAmount = Convert.ToDecimal(r.PlanAmount).ToString("N2"),
                        Status = r.Status?.ToString() ?? ""
                    }).ToList();
                    SetGridData(todoGrid, paymentGridData);
                    // Hidden only after both grids are filled; if a later step throws, cards and
                    // grids already set stay visible and the label shows the error instead.
                    loadingLabel.Visible = false;
                }
                catch (Exception ex)
                {
                    loadingLabel.Text = "数据加载失败：" + ex.Message;
                    loadingLabel.ForeColor = Color.Red;
                }
            }));

            // Returned before the queued load runs, so callers get an unfilled panel.
            return panel;
        }
    }
}
