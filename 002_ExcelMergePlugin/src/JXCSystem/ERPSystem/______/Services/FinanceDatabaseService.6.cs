/*
 * Supplies demo data and bulk wipes for the finance service: a fixed catalogue of six-digit
 * sub-account rows, a helper that picks which bank pays an amount, and two resets.
 * ClearSimulatedData removes admin-created vouchers, journals and CUST/SUP partners but keeps the
 * chart of accounts with zeroed balances. ResetAccounting empties every accounting table and cuts
 * the chart back to its level-1 accounts. Each wipe runs in its own transaction and undoes
 * everything if any statement throws.
 */
using System;
using System.Linq;
using Dapper;

namespace JXCSystem.ERPSystem.财务软件系统.Services
{
    public partial class FinanceDatabaseService
    {
        /// <summary>
        /// Static, so every instance of the service shares this one lock object.
        /// </summary>
        private static readonly object _lock = new object();

        // ═══════ 模拟数据 ═══════

        private static readonly string[][] SimSubAccounts = new[]
        {
            new[] { "100101|库存现金-人民币|1|1", "100102|库存现金-美元|1|1" },
            new[] { "100201|工商银行|1|1", "100202|建设银行|1|1", "100203|中国银行|1|1", "100204|农业银行|1|1" },
            new[] { "112201|应收账款-华北区|1|1", "112202|应收账款-华东区|1|1", "112203|应收账款-华南区|1|1" },
            new[] { "122101|其他应收款-员工借款|1|1", "122102|其他应收款-保证金|1|1" },
            new[] { "140301|原材料-钢材|1|1", "140302|原材料-塑料|1|1", "140303|原材料-电子元件|1|1" },
            new[] { "140501|库存商品-成品A|1|1", "140502|库存商品-成品B|1|1", "140503|库存商品-成品C|1|1" },
            new[] { "160101|固定资产-办公设备|1|1", "160102|固定资产-生产设备|1|1", "160103|固定资产-运输车辆|1|1" },
            new[] { "170101|无形资产-软件|1|1", "170102|无形资产-专利|1|1" },
            new[] { "220201|应付账款-华东供应商|2|2", "220202|应付账款-华南供应商|2|2", "220203|应付账款-华北供应商|2|2" },
            new[] { "221101|应付工资|2|2", "221102|应付社保|2|2", "221103|应付公积金|2|2" },
            new[] { "222101|应交增值税|2|2", "222102|应交城建税|2|2", "222103|应交教育费附加|2|2", "222104|应交企业所得税|2|2", "222105|应交个人所得税|2|2" },
            new[] { "224101|其他应付款-押金|2|2", "224102|其他应付款-暂收款|2|2" },
            new[] { "300101|实收资本-法人资本|3|2", "300102|实收资本-个人资本|3|2" },
            new[] { "310101|法定盈余公积|3|2", "310102|任意盈余公积|3|2" },
            new[] { "310301|未分配利润|3|2", "310302|提取法定盈余公积|3|2" },
            new[] { "400101|直接材料|4|1", "400102|直接人工|4|1", "400103|制造费用分摊|4|1" },
            new[] { "410101|车间水电费|4|1", "410102|车间折旧费|4|1", "410103|车间人工费|4|1" },
            new[] { "500101|产品销售收入|5|2", "500102|技术服务收入|5|2", "500103|咨询服务收入|5|2" },
            new[] { "505101|材料销售收入|5|2", "505102|租金收入|5|2" },
            new[] { "540101|产品销售成本|5|1", "540102|技术服务成本|5|1" },
            new[] { "560101|广告费|5|1", "560102|差旅费|5|1", "560103|运输费|5|1", "560104|业务招待费|5|1" },
            new[] { "560201|办公费|5|1", "560202|水电费|5|1", "560203|工资及福利|5|1", "560204|折旧费|5|1", "560205|差旅费|5|1", "560206|通讯费|5|1" },
            new[] { "560301|利息支出|5|1", "560302|手续费|5|1", "560303|汇兑损益|5|1" }
        };

        /// <summary>
        /// Returns the id and display name of one of four banks, or (0, "") when none has a
        /// positive id. The ref tuple is only read here.
        /// </summary>
        private static (int bankId, string bankName) PickBankForPayment(decimal paymentAmount,
            ref (int bankIcbcId, decimal curIcbcBal, int bankCcbId, decimal curCcbBal, 
                 int bankBocId, decimal curBocBal, int bankAbcId, decimal curAbcBal) refs)
        {
            // Banks with id 0 or less are dropped, and the rest are sorted by balance, highest
            // first. The sort is stable, so tied balances keep the listed order, starting with
            // 工商银行.
            var candidates = new (int, string, decimal)[]
            {
                (refs.bankIcbcId, "工商银行", refs.curIcbcBal),
                (refs.bankCcbId, "建设银行", refs.curCcbBal),
                (refs.bankBocId, "中国银行", refs.curBocBal),
                (refs.bankAbcId, "农业银行", refs.curAbcBal)
            }.Where(b => b.Item1 > 0).OrderByDescending(b => b.Item3).ToList();
            if (candidates.Count == 0) return (0, "");
            // Because the list is sorted descending, any bank that covers the amount is found at
            // index 0. With balances 500/800/0/200 and a payment of 300, 建设银行 (800) is chosen. A
            // missing match yields a default tuple whose id is 0.
            var sufficient = candidates.FirstOrDefault(b => b.Item3 >= paymentAmount);
            if (sufficient.Item1 > 0) return (sufficient.Item1, sufficient.Item2);
            // If no bank covers the amount, for example a payment of 1000 with those balances, the
            // richest bank (800) is still returned.
            return (candidates[0].Item1, candidates[0].Item2);
        }

        public void ClearSimulatedData()
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                using (var tx = conn.BeginTransaction())
                {
                    try
                    {
                        // Entries are deleted before their vouchers so no entry is left pointing
                        // at a removed voucher. Only vouchers with CreatedBy 'admin' are touched.
                        conn.Execute("DELETE FROM FS_VoucherEntries WHERE VoucherId IN (SELECT Id FROM FS_Vouchers WHERE CreatedBy='admin')");
                        conn.Execute("DELETE FROM FS_Vouchers WHERE CreatedBy='admin'");
                        conn.Execute("DELETE FROM FS_CashJournal");
                        conn.Execute("DELETE FROM FS_BankJournal");
                        conn.Execute("DELETE FROM FS_BankReconciliation");
                        conn.Execute("DELETE FROM FS_OpeningBalance");
                        conn.Execute("DELETE FROM FS_ReceivablePayable");
                        // Accounts are kept; each balance is reset to 0 row by row.
                        foreach (var row in conn.Query("SELECT * FROM FS_Accounts").ToList())
                            conn.Execute("UPDATE FS_Accounts SET Balance=0 WHERE Id=@id", new { id = Convert.ToInt32(row.Id) });
                        // Only customers whose code starts with CUST, and suppliers starting with
                        // SUP, are deleted; other partners survive.
                        foreach (var c in conn.Query("SELECT * FROM FS_Customers WHERE Code LIKE 'CUST%'").ToList())
                            conn.Execute("DELETE FROM FS_Customers WHERE Id=@id", new { id = Convert.ToInt32(c.Id) });
                        foreach (var s in conn.Query("SELECT * FROM FS_Suppliers WHERE Code LIKE 'SUP%'").ToList())
                            conn.Execute("DELETE FROM FS_Suppliers WHERE Id=@id", new { id = Convert.ToInt32(s.Id) });
                        // Nothing is kept unless every statement succeeded. The catch rolls back
                        // and rethrows the original exception.
                        tx.Commit();
                    }
                    catch { tx.Rollback(); throw; }
                }
            }
        }

        public void ResetAccounting()
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                using (var tx = conn.BeginTransaction())
                {
                    try
                    {
                        // Unlike ClearSimulatedData, this removes every voucher regardless of
                        // creator, plus customers, suppliers, auxiliary and ledger rows.
                        conn.Execute("DELETE FROM FS_VoucherEntries");
                        conn.Execute("DELETE FROM FS_Vouchers");
                        conn.Execute("DELETE FROM FS_CashJournal");
                        conn.Execute("DELETE FROM FS_BankJournal");
                        conn.Execute("DELETE FROM FS_BankReconciliation");
                        conn.Execute("DELETE FROM FS_OpeningBalance");
                        conn.Execute("DELETE FROM FS_ReceivablePayable");
                        conn.Execute("DELETE FROM FS_Customers");
                        conn.Execute("DELETE FROM FS_Suppliers");
                        conn.Execute("DELETE FROM FS_Auxiliary");
                        conn.Execute("DELETE FROM FS_Ledger");
                        // Every account below level 1 is deleted.
                        foreach (var row in conn.Query("SELECT * FROM FS_Accounts WHERE Level > 1").ToList())
                            conn.Execute("DELETE FROM FS_Accounts WHERE Id=@id", new { id = Convert.ToInt32(row.Id) });
                        // With their children gone, the surviving level-1 accounts are marked as
                        // leaves and their balances are set to 0.
                        foreach (var row in conn.Query("SELECT * FROM FS_Accounts WHERE Level = 1").ToList())
                            conn.Execute("UPDATE FS_Accounts SET Balance=0, IsLeaf=1 WHERE Id=@id", new { id = Convert.ToInt32(row.Id) });
                        tx.Commit();
                    }
                    catch { tx.Rollback(); throw; }
                }
            }
        }
    }
}
