/*
 * Builds four read-only grid panels for the contract system form, covering contract changes,
 * archives, operation logs and users. Each method follows the same sequence: create a filling
 * panel and grid, define columns with ConfigureGrid, attach the grid with AddGridWithHeader, then
 * load rows and bind them with SetGridData. Loading sits in a try block, so a failure shows a
 * ShowToast message and the panel is still returned. The change panel runs its own Dapper query,
 * while the others call ContractDatabaseService methods. Rows are projected into anonymous objects
 * whose property names repeat the column keys, with nulls turned into empty strings and dates and
 * amounts formatted as text.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Dapper;
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.合同管理系统.Services;
using JXCSystem.ERPSystem.Models;
using JXCSystem.ERPSystem.Utils;

namespace JXCSystem.ERPSystem.合同管理系统.Forms
{
    partial class ContractSystemForm
    {
        // ===================== 合同变更 =====================
        private Panel BuildChangePanel()
        {
            var pnl = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain };
            var g = new ModernDataGridView { Dock = DockStyle.Fill };
            // Each pair is a data key and its Chinese header text, and the anonymous projection
            // below uses the same keys as its property names.
            ConfigureGrid(g, new[]
            {
                Tuple.Create("ContractNo",    "合同编号"),
                Tuple.Create("ContractName",  "合同名称"),
                Tuple.Create("ChangeNo",      "变更编号"),
                Tuple.Create("ChangeDate",    "变更日期"),
                Tuple.Create("ChangeType",    "变更类型"),
                Tuple.Create("ChangeReason",  "变更原因"),
                Tuple.Create("BeforeAmount",  "变更前金额"),
                Tuple.Create("AfterAmount",   "变更后金额"),
                Tuple.Create("Handler",       "经办人"),
                Tuple.Create("Approver",      "审批人"),
            });
            // The grid is attached before any data loads, so if the query fails the panel still
            // shows an empty grid under its header.
            AddGridWithHeader(pnl, g);
            try
            {
                // The connection is disposed when this using block ends, which is why the rows are
                // materialized with ToList inside it.
                using (var conn = ContractDatabaseService.Instance.GetConnection())
                {
                    // The LEFT JOIN keeps change rows that have no matching contract, and for
                    // those ContractNo and ContractName come back null and display as empty
                    // strings; the newest changes are listed first.
                    const string sql = @"SELECT ch.*, c.ContractNo, c.ContractName 
                                FROM CT_Changes ch 
                                LEFT JOIN CT_Contracts c ON ch.ContractId=c.Id 
                                ORDER BY ch.ChangeDate DESC";
                    // Non-generic Query yields dynamic rows, so the explicit casts to DateTime?
                    // and decimal are resolved at runtime, and a column of another type throws and
                    // is caught below; with N2 an amount of 12345.6 becomes "12,345.60" under a
                    // culture that uses comma grouping.
                    var rows = conn.Query(sql).Select(r => new
                    {
                        ContractNo = r.ContractNo ?? "",
                        ContractName = r.ContractName ?? "",
                        ChangeNo = r.ChangeNo ?? "",
                        ChangeDate = ((DateTime?)r.ChangeDate)?.ToString("yyyy-MM-dd") ?? "",
                        ChangeType = r.ChangeType ?? "",
                        ChangeReason = r.ChangeReason ?? "",
                        BeforeAmount = r.BeforeAmount != null ? ((decimal)r.BeforeAmount).ToString("N2") : "",
                        AfterAmount = r.AfterAmount != null ? ((decimal)r.AfterAmount).ToString("N2") : "",
                        Handler = r.Handler ?? "",
                        Approver = r.Approver ?? ""
                    }).ToList();
                    // The list is fully built by this point, so binding does not depend on the
                    // open connection.
                    SetGridData(g, rows);
                }
            }
            catch (Exception ex) { ShowToast("加载失败：" + ex.Message); }
            // The panel is returned whether or not the load succeeded.
            return pnl;
        }

        // ===================== 合同归档 =====================
        private Panel BuildArchivePanel()
        {
            var pnl = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain };
            var g = new ModernDataGridView { Dock = DockStyle.Fill };
            ConfigureGrid(g, new[]
            {
                Tuple.Create("ArchiveNo",       "归档编号"),
                Tuple.Create("ContractNo",      "合同编号"),
                Tuple.Create("ContractName",    "合同名称"),
                Tuple.Create("PartnerName",     "合作方"),
                Tuple.Create("Amount",          "合同金额"),
                Tuple.Create("ArchiveDate",     "归档日期"),
                Tuple.Create("ArchiveLocation", "归档位置"),
                Tuple.Create("ArchiveType",     "归档类型"),
                Tuple.Create("Handler",         "经办人"),
            });
            AddGridWithHeader(pnl, g);
            try
            {
                // Amount is nullable and shows as empty when it has no value, while ArchiveDate is
                // formatted directly with no null handling.
                var rows = ContractDatabaseService.Instance.GetArchives().Select(r => new
                {
                    ArchiveNo       = r.ArchiveNo       ?? "",
                    ContractNo      = r.ContractNo      ?? "",
                    ContractName    = r.ContractName    ?? "",
                    PartnerName     = r.PartnerName     ?? "",
                    Amount          = r.Amount.HasValue ? r.Amount.Value.ToString("N2") : "",
                    ArchiveDate     = r.ArchiveDate.ToString("yyyy-MM-dd"),
                    ArchiveLocation = r.ArchiveLocation ?? "",
                    ArchiveType     = r.ArchiveType     ?? "",
                    Handler         = r.Handler         ?? ""
                }).ToList();
                SetGridData(g, rows);
            }
            catch (Exception ex) { ShowToast("加载失败：" + ex.Message); }
            return pnl;
        }

        // ===================== 操作日志 =====================
        private Panel BuildLogPanel()
        {
            var pnl = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain };
            var g = new ModernDataGridView { Dock = DockStyle.Fill };
            ConfigureGrid(g, new[]
            {
                Tuple.Create("OperationTime",    "操作时间"),
                Tuple.Create("Username",         "操作人"),
                Tuple.Create("Module",           "模块"),
                Tuple.Create("OperationType",    "操作类型"),
                Tuple.Create("OperationContent", "操作内容"),
            });
            AddGridWithHeader(pnl, g);
            try
            {
                // The cutoff is exactly thirty days before the current local time, including the
                // time of day, so a call at 15:00 passes 15:00 on the date thirty days earlier.
                var rows = ContractDatabaseService.Instance.GetOperationLogs(DateTime.Now.AddDays(-30))
                    .Select(l => new
                    {
                        OperationTime    = l.OperationTime.ToString("yyyy-MM-dd HH:mm:ss"),
                        Username         = l.Username  ?? "",
                        Module           = l.Module    ?? "",
                        OperationType    = l.OperationType ?? "",
                        OperationContent = l.OperationContent ?? ""
                    }).ToList();
                SetGridData(g, rows);
            }
            catch (Exception ex) { ShowToast("加载失败：" + ex.Message); }
            return pnl;
        }

        // ===================== 用户管理（复用主用户表）=====================
        private Panel BuildUserPanel()
        {
            var pnl = new Panel { Dock = DockStyle.Fill, BackColor = ThemeColors.BgMain };
            var g = new ModernDataGridView { Dock = DockStyle.Fill };
            ConfigureGrid(g, new[]
            {
                Tuple.Create("Id",         "ID"),
                Tuple.Create("Username",   "用户名"),
                Tuple.Create("RealName",   "真实姓名"),
                Tuple.Create("Role",       "角色"),
                Tuple.Create("Department", "部门"),
                Tuple.Create("Phone",      "电话"),
                Tuple.Create("Email",      "邮箱"),
            });
            // This has to come after ConfigureGrid, because Columns["Id"] returns null until the
            // column exists; the column stays in the grid and is only hidden.
            g.Columns["Id"].Visible = false;
            AddGridWithHeader(pnl, g);
            try
            {
                // Unlike the other panels, the result goes straight to SetGridData with no
                // projection, so no null-to-empty or date formatting is applied here.
                var rows = ContractDatabaseService.Instance.GetAllUsers();
                SetGridData(g, rows);
            }
            catch (Exception ex) { ShowToast("加载失败：" + ex.Message); }
            return pnl;
        }
    }
}
