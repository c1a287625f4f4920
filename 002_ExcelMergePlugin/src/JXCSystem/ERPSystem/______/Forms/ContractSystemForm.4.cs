/*
 * Builds three list pages of the contract window: payment records, invoices and approvals. Each
 * page is a filled panel holding a grid whose columns come from ConfigureGrid field-to-header
 * pairs; the payment and invoice pages also get a toolbar with filters and a 查询 button. Their load
 * routines read through ContractDatabaseService, turn each row into strings that SetGridData
 * shows, and report any error with ShowToast instead of throwing. The approval page loads only
 * once, while the page is being built.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Dapper;
using JXCSystem.ERPSystem.合同管理系统.Models;
using JXCSystem.ERPSystem.合同管理系统.Services;
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.Utils;

namespace JXCSystem.ERPSystem.合同管理系统.Forms
{
    /// <summary>
    /// 合同管理系统主窗口
    /// </summary>
    public partial class ContractSystemForm : Form
    {
        #region 补充构建方法（支付/发票/审批）

        /// <summary>支付记录列表页</summary>
        private Panel BuildPaymentRecordPanel()
        {
            var main = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain };
            var grid = new ModernDataGridView { Dock = DockStyle.Fill };
            // Each pair maps a property of the projected row objects to a Chinese column header,
            // so the names must match the anonymous type built in loadData.
            ConfigureGrid(grid,
                ("RecordNo", "记录编号"), ("RecordType", "类型"), ("RecordDate", "日期"),
                ("Amount", "金额"), ("PaymentMethod", "方式"), ("BankAccount", "账号"),
                ("Handler", "经办人"), ("Description", "说明"));
            AddGridWithHeader(main, grid);
            var toolbar = CreateToolbarPanel();
            main.Controls.Add(toolbar);

            var cboRecordType = CreateToolbarComboBox(100);
            cboRecordType.Items.AddRange(new object[] { "全部", "收款", "付款" });
            // SelectedIndex is set before the SelectedIndexChanged handler is attached further
            // down, so this line does not start a load before the grid is ready.
            cboRecordType.SelectedIndex = 0;

            AddToolbarControl(toolbar, CreateToolbarLabel("类型："));
            AddToolbarControl(toolbar, cboRecordType);

            // The lambda captures the grid and combo box, so every call reads the current filter.
            // It opens a new connection each time and disposes it when done.
            Action loadData = () =>
            {
                try
                {
                    using (var conn = ContractDatabaseService.Instance.GetConnection())
                    {
                        // The LEFT JOIN keeps payment records that have no matching contract;
                        // their contract fields then come back null and are turned into empty
                        // strings below. WHERE 1=1 lets the optional condition be added with a
                        // plain " AND ...".
                        string sql = @"SELECT r.*, c.ContractNo, c.ContractName, c.PartnerName 
                                    FROM CT_PaymentRecords r 
                                    LEFT JOIN CT_Contracts c ON r.ContractId=c.Id 
                                    WHERE 1=1";
                        var filterType = cboRecordType.SelectedItem?.ToString();
                        // "全部" and no selection both mean no type filter. The @type argument is
                        // still passed below, but the SQL only uses it when this condition was
                        // appended.
                        if (filterType != null && filterType != "全部")
                            sql += " AND r.RecordType=@type";
                        // Only the 100 newest records by date are fetched, whatever the filter.
                        sql += " ORDER BY r.RecordDate DESC LIMIT 100";

                        // Dapper returns dynamic rows here, so each field is cast before
                        // formatting. A null date becomes "", and a null amount becomes 0 and
                        // shows as "0.00" through the N2 format with thousands separators.
                        var rows = conn.Query(sql, new { type = cboRecordType.SelectedItem?.ToString() })
                            .Select(r => new
                            {
                                RecordNo = r.RecordNo ?? "",
                                RecordType = r.RecordType ?? "",
                                RecordDate = ((DateTime?)r.RecordDate)?.ToString("yyyy-MM-dd") ?? "",
                                Amount = ((decimal?)r.Amount).GetValueOrDefault().ToString("N2"),
                                PaymentMethod = r.PaymentMethod ?? "",
                                BankAccount = r.BankAccount ?? "",
                                Handler = r.Handler ?? "",
                                Description = r.Description ?? "",
                                ContractNo = r.ContractNo ?? ""
                            }).ToList();
                        SetGridData(grid, rows);
                    }
                }
                catch (Exception ex) { ShowToast("加载失败：" + ex.Message); }
            };

            // Changing the type reloads at once; the 查询 button runs the same routine again on
            // demand.
            cboRecordType.SelectedIndexChanged += (s, e) => loadData();
            AddToolbarButton(toolbar, "查询", ModernButton.ButtonStyle.Primary, (s, e) => loadData());
            // Loads once right away so the page shows data as soon as it is built.
            loadData();
            return main;
        }

        /// <summary>开票/收票列表页</summary>
        private Panel BuildInvoicePanel()
        {
            var main = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain };
            var grid = new ModernDataGridView { Dock = DockStyle.Fill };
            ConfigureGrid(grid,
                ("InvoiceNo", "发票号"), ("InvoiceCode", "发票代码"), ("InvoiceType", "发票类型"), ("InvoiceDirection", "方向"),
                ("InvoiceDate", "开票日期"), ("Amount", "金额"), ("TaxAmount", "税额"), ("TotalAmount", "价税合计"),
                ("Buyer", "购方"), ("Seller", "销方"), ("Status", "状态"));
            AddGridWithHeader(main, grid);
            var toolbar = CreateToolbarPanel();
            main.Controls.Add(toolbar);

            var txtSearch = CreateToolbarTextBox(180);
            var cboDirection = CreateToolbarComboBox(100);
            cboDirection.Items.AddRange(new object[] { "全部", "开票", "收票" });
            cboDirection.SelectedIndex = 0;

            AddToolbarControl(toolbar, CreateToolbarLabel("关键字："));
            AddToolbarControl(toolbar, txtSearch);
            AddToolbarControl(toolbar, CreateToolbarLabel("方向："));
            AddToolbarControl(toolbar, cboDirection);

            // Unlike the payment page, a change of direction does not reload by itself; both
            // filters apply only when 查询 is pressed or on the first load.
            Action loadData = () =>
            {
                try
                {
                    // The keyword is trimmed before use, and the direction is passed on as shown
                    // in the box, "全部" included, for GetAllInvoices to interpret.
                    var dt = ContractDatabaseService.Instance.GetAllInvoices(txtSearch.Text.Trim(), cboDirection.SelectedItem?.ToString());
                    // The typed invoice fields are formatted here: dates as yyyy-MM-dd and the
                    // three money fields with N2. InvoiceCode, Buyer and Seller fall back to ""
                    // when null.
                    var rows = dt.Select(i => new
                    {
                        InvoiceNo = i.InvoiceNo,
                        InvoiceCode = i.InvoiceCode ?? "",
                        InvoiceType = i.InvoiceType,
                        InvoiceDirection = i.InvoiceDirection,
                        InvoiceDate = i.InvoiceDate.ToString("yyyy-MM-dd"),
                        Amount = i.Amount.ToString("N2"),
                        TaxAmount = i.TaxAmount.ToString("N2"),
                        TotalAmount = i.TotalAmount.ToString("N2"),
                        Buyer = i.Buyer ?? "",
                        Seller = i.Seller ?? "",
                        Status = i.Status
                    }).ToList();
                    SetGridData(grid, rows);
                }
                catch (Exception ex) { ShowToast("加载失败：" + ex.Message); }
            };

            AddToolbarButton(toolbar, "查询", ModernButton.ButtonStyle.Primary, (s, e) => loadData());
            loadData();
            return main;
        }

        /// <summary>审批列表页</summary>
        private Panel BuildApprovalPanel()
        {
            var main = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain };
            var grid = new ModernDataGridView { Dock = DockStyle.Fill };
            ConfigureGrid(grid,
                ("ContractNo", "合同编号"), ("ContractName", "合同名称"), ("ApprovalStage", "审批阶段"),
                ("ApproverName", "审批人"), ("ApprovalDate", "审批日期"), ("ApprovalResult", "审批结果"),
                ("ApprovalOpinion", "审批意见"));
            AddGridWithHeader(main, grid);

            // This page has no toolbar or refresh, so the grid keeps what it loaded here until the
            // panel is built again.
            try
            {
                using (var conn = ContractDatabaseService.Instance.GetConnection())
                {
                    // All approvals are read with no row limit, newest first. The LEFT JOIN keeps
                    // approvals whose contract is missing, with empty contract number and name.
                    string sql = @"SELECT a.*, c.ContractNo, c.ContractName 
                                FROM CT_Approvals a 
                                LEFT JOIN CT_Contracts c ON a.ContractId=c.Id 
                                ORDER BY a.ApprovalDate DESC";
                    var rows = conn.Query(sql).Select(r => new
                    {
                        ContractNo = r.ContractNo ?? "",
                        ContractName = r.ContractName ?? "",
                        ApprovalStage = r.ApprovalStage ?? "",
                        ApproverName = r.ApproverName ?? "",
                        ApprovalDate = ((DateTime?)r.ApprovalDate)?.ToString("yyyy-MM-dd HH:mm") ?? "",
                        ApprovalResult = r.ApprovalResult ?? "",
                        ApprovalOpinion = r.ApprovalOpinion ?? ""
                    }).ToList();
                    SetGridData(grid, rows);
                }
            }
            catch (Exception ex) { ShowToast("加载失败：" + ex.Message); }

            return main;
        }

        #endregion
    }
}
