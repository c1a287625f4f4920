/*
 * Provides the finance form's reset-accounting action and its Excel export actions. Reset asks for
 * two confirmations, then hands the whole wipe to the shared FinanceDatabaseService instance and
 * returns the form to the dashboard page. Single and batch export both read the date range from
 * the export date pickers and send every file through ExportDataByType. That method prefers the
 * rows already shown in the matching on-screen grid and otherwise builds a temporary grid with
 * that report's columns before calling WriteGridToExcelFile. Export failures end as a false return
 * or a message box rather than an exception leaving the form.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Controls;
using JXCSystem.ERPSystem.财务软件系统.Services;

namespace JXCSystem.ERPSystem.财务软件系统.Forms
{
    public partial class FASystemForm : Form
    {
        /// <summary>
        /// 重置开账（清空所有数据）
        /// </summary>
        private void ResetAccounting()
        {
            // The first dialog lists everything that will be removed; any answer other than Yes,
            // including closing the dialog, stops here before anything is touched.
            if (MessageBox.Show(
                "【重置开账】\n\n" +
                "此操作将删除以下所有数据：\n" +
                "• 所有凭证和凭证分录\n" +
                "• 所有账套\n" +
                "• 所有非1级会计科目\n" +
                "• 所有现金/银行日记账\n" +
                "• 所有银行对账记录\n" +
                "• 所有期初余额\n" +
                "• 所有应收应付记录\n" +
                "• 所有客户和供应商信息\n" +
                "• 所有辅助核算数据\n\n" +
                "此操作不可恢复，确定要执行吗？",
                "严重警告",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Error) != DialogResult.Yes)
            {
                return;
            }
            
            // 二次确认
            if (MessageBox.Show(
                "请再次确认：\n\n" +
                "您确定要重置所有财务数据吗？\n" +
                "建议先备份数据库文件！",
                "最终确认",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            
            try
            {
                // The wait cursor is set before the database call and cleared in finally, so it is
                // restored whether the reset succeeds or throws.
                this.UseWaitCursor = true;
                
                var db = FinanceDatabaseService.Instance;
                // All deletion happens inside the service's ResetAccounting; this form only
                // confirms, reports and refreshes.
                db.ResetAccounting();
                
                MessageBox.Show(
                    "开账已重置成功！\n\n" +
                    "系统已恢复到初始状态：\n" +
                    "• 仅保留1级会计科目\n" +
                    "• 所有数据已清空\n" +
                    "• 可以开始新的账套设置",
                    "重置成功",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                
                // 刷新界面
                ShowPage("dashboard");
            }
            catch (Exception ex)
            {
                // An exception from the reset is shown with its message and not rethrown; the
                // dashboard is then not reloaded, because ShowPage sits after the call inside the
                // try block.
                MessageBox.Show($"重置失败：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                this.UseWaitCursor = false;
            }
        }
        
        /// <summary>
        /// 执行导出
        /// </summary>
        private void PerformExport()
        {
            try
            {
                // Null-conditional reads let the method run even when the export controls are
                // absent: no selected item gives an empty type, the start falls back to one month
                // before today and the end to today.
                string exportType = cboExportType?.SelectedItem?.ToString() ?? "";
                DateTime start = dtpExportStart?.Value ?? DateTime.Today.AddMonths(-1);
                DateTime end = dtpExportEnd?.Value ?? DateTime.Today;
                
                // The suggested name is the type followed by both dates as yyyyMMdd, joined with
                // underscores; the filter supplies the .xlsx extension.
                var saveDialog = new System.Windows.Forms.SaveFileDialog
                {
                    Filter = "Excel文件|*.xlsx",
                    FileName = $"{exportType}_{start:yyyyMMdd}_{end:yyyyMMdd}",
                    Title = "保存Excel文件"
                };
                
                if (saveDialog.ShowDialog() == DialogResult.OK)
                {
                    string fileName = saveDialog.FileName;
                    // The chosen path goes to ExportDataByType unchanged, and its true or false
                    // result alone decides which message the user sees.
                    bool success = ExportDataByType(exportType, start, end, fileName);
                    
                    if (success)
                    {
                        MessageBox.Show($"导出成功！文件已保存到：{fileName}", "导出完成", 
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        MessageBox.Show("导出失败，请重试", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                // ExportDataByType catches its own exceptions, so what reaches this handler comes
                // from reading the controls or from the save dialog.
                MessageBox.Show($"导出异常：{ex.Message}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        /// <summary>
        /// 批量导出全部报表
        /// </summary>
        private void PerformExportAll()
        {
            // These eight names match the case labels in ExportDataByType exactly; a name that
            // matched no case would get neither a source grid nor columns.
            string[] types = { "凭证列表", "科目余额表", "资产负债表", "利润表", "应收明细", "应付明细", "总账", "明细账" };
            // The same null fallbacks for the date range as in PerformExport.
            DateTime start = dtpExportStart?.Value ?? DateTime.Today.AddMonths(-1);
            DateTime end = dtpExportEnd?.Value ?? DateTime.Today;
            
            var folderDialog = new FolderBrowserDialog
            {
                Description = "选择导出文件夹"
            };
            
            if (folderDialog.ShowDialog() == DialogResult.OK)
            {
                string folder = folderDialog.SelectedPath;
                int count = 0;
                
                foreach (string type in types)
                {
                    // A report that fails, by a false result or an exception, is only left out of
                    // the count; the loop goes on with the next name.
                    try
                    {
                        // Each file goes straight into the chosen folder under the same
                        // type_start_end naming as a single export, with .xlsx added here since no
                        // save dialog supplies it.
                        string fileName = Path.Combine(folder, $"{type}_{start:yyyyMMdd}_{end:yyyyMMdd}.xlsx");
                        if (ExportDataByType(type, start, end, fileName))
                            count++;
                    }
                    catch { }
                }
                
                // The count is shown against types.Length, so three successful reports read as
                // 3/8.
                MessageBox.Show($"批量导出完成！成功导出 {count}/{types.Length} 个文件。", "批量导出",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
        
        /// <summary>
        /// Returns true only after WriteGridToExcelFile has been called on a grid holding at least
        /// one row; start and end are used only when the voucher list has to be reloaded.
        /// </summary>
        private bool ExportDataByType(string type, DateTime start, DateTime end, string fileName)
        {
            try
            {
                ModernDataGridView sourceGrid = null;
                // The report name is passed unchanged as the second argument of
                // WriteGridToExcelFile.
                string dataType = type;
                
                switch (type)
                {
                    case "凭证列表": sourceGrid = queryGrid; break;
                    case "科目余额表": sourceGrid = trialGrid; break;
                    case "资产负债表": sourceGrid = balanceSheetGrid; break;
                    case "利润表": sourceGrid = profitGrid; break;
                    case "应收明细": sourceGrid = arGrid; break;
                    case "应付明细": sourceGrid = apGrid; break;
                    case "总账": sourceGrid = generalLedgerGrid; break;
                    case "明细账": sourceGrid = detailLedgerGrid; break;
                }
                
                // A populated on-screen grid wins, so the file carries whatever the user last
                // loaded there, whatever start and end say.
                if (sourceGrid != null && sourceGrid.Rows.Count > 0)
                {
                    WriteGridToExcelFile(sourceGrid, dataType, fileName);
                    return true;
                }
                
                // Fallback when the matching grid is missing or has no rows: a grid built only for
                // this export.
                var tempGrid = new ModernDataGridView();
                
                switch (type)
                {
                    case "凭证列表":
                        // ConfigureGrid receives pairs of internal column name and header text, in
                        // display order.
                        ConfigureGrid(tempGrid, new[] { 
                            Tuple.Create("VoucherNo", "凭证号"),
                            Tuple.Create("VoucherDate", "日期"),
                            Tuple.Create("Summary", "摘要"),
                            Tuple.Create("TotalDebit", "借方"),
                            Tuple.Create("TotalCredit", "贷方"),
                            Tuple.Create("Status", "状态")
                        });
                        // Fills the temporary grid with vouchers between start and end.
                        LoadExportVouchers(tempGrid, start, end);
                        break;
                    case "科目余额表":
                        ConfigureGrid(tempGrid, new[] {
                            Tuple.Create("Code", "编码"),
                            Tuple.Create("Name", "名称"),
                            Tuple.Create("Opening", "期初"),
                            Tuple.Create("Debit", "借方"),
                            Tuple.Create("Credit", "贷方"),
                            Tuple.Create("Closing", "期末")
                        });
                        break;
                    case "资产负债表":
                        // The balance sheet layout places two item and amount pairs side by side,
                        // so the 项目 and 金额 headers each appear twice.
                        ConfigureGrid(tempGrid, new[] {
                            Tuple.Create("Item", "项目"),
                            Tuple.Create("Amount", "金额"),
                            Tuple.Create("Item2", "项目"),
                            Tuple.Create("Amount2", "金额")
                        });
                        break;
                    case "利润表":
                        // The profit layout has one item column and two amounts, headed 本期 and 累计.
                        ConfigureGrid(tempGrid, new[] {
                            Tuple.Create("Item", "项目"),
                            Tuple.Create("Amount", "本期"),
                            Tuple.Create("Amount2", "累计")
                        });
                        break;
                    case "应收明细":
                        ConfigureGrid(tempGrid, new[] {
                            Tuple.Create("Customer", "客户"),
                            Tuple.Create("Amount", "应收"),
                            Tuple.Create("Received", "已收"),
                            Tuple.Create("Unreceived", "未收"),
                            Tuple.Create("DueDate", "到期日"),
                            Tuple.Create("Status", "状态")
                        });
                        break;
                    case "应付明细":
                        ConfigureGrid(tempGrid, new[] {
                            Tuple.Create("Supplier", "供应商"),
                            Tuple.Create("Amount", "应付"),
                            Tuple.Create("Paid", "已付"),
                            Tuple.Create("Unpaid", "未付"),
                            Tuple.Create("DueDate", "到期日"),
                            Tuple.Create("Status", "状态")
                        });
                        break;
                    case "总账":
                        ConfigureGrid(tempGrid, new[] {
                            Tuple.Create("Period", "月份"),
                            Tuple.Create("Account", "科目"),
                            Tuple.Create("Opening", "期初"),
                            Tuple.Create("Debit", "借方"),
                            Tuple.Create("Credit", "贷方"),
                            Tuple.Create("Closing", "期末")
                        });
                        break;
                    case "明细账":
                        ConfigureGrid(tempGrid, new[] {
                            Tuple.Create("Date", "日期"),
                            Tuple.Create("VoucherNo", "凭证号"),
                            Tuple.Create("Summary", "摘要"),
                            Tuple.Create("Debit", "借方"),
                            Tuple.Create("Credit", "贷方"),
                            Tuple.Create("Balance", "余额")
                        });
                        break;
                }
                
                // Writes only if the temporary grid ended up with rows; otherwise false tells the
                // caller that nothing was exported.
                if (tempGrid.Rows.Count > 0)
                {
                    WriteGridToExcelFile(tempGrid, dataType, fileName);
                    return true;
                }
                
                return false;
            }
            catch
            {
                // Any exception from configuring, loading or writing becomes false, so callers
                // only count or report the failure and never see the exception itself.
                return false;
            }
        }
    }
}
