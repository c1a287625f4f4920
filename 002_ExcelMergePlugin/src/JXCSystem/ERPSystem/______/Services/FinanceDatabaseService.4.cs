/*
 * Updates and deletes receivable/payable rows and builds a trial balance and a dashboard summary
 * from the finance tables, using Dapper over SQLite. Each method opens its own connection from
 * GetConnection, so the methods share no state and need no calling order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using Dapper;

namespace JXCSystem.ERPSystem.财务软件系统.Services
{
    public partial class FinanceDatabaseService
    {
        public void UpdateReceivablePayable(int id, decimal paid)
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                // An unknown id returns silently without updating anything.
                var item = conn.QueryFirstOrDefault("SELECT * FROM FS_ReceivablePayable WHERE Id=@id", new { id });
                if (item == null) return;
                // Payment accumulates, and the balance is recomputed from Amount. For example,
                // Amount 1000, Paid 300 and paid 200 give Paid 500, Balance 500 and Status 1.
                decimal newPaid = (decimal)item.Paid + paid;
                decimal newBalance = (decimal)item.Amount - newPaid;
                // Status becomes 2 once the balance reaches zero or goes below it, which covers
                // overpayment; otherwise it is 1.
                int status = newBalance <= 0 ? 2 : 1;
                conn.Execute("UPDATE FS_ReceivablePayable SET Paid=@p, Balance=@b, Status=@s WHERE Id=@id",
                    new { p = newPaid, b = newBalance, s = status, id });
            }
        }

        public void DeleteReceivablePayable(int id)
        {
            Execute("DELETE FROM FS_ReceivablePayable WHERE Id=@id", new { id });
        }

        public DataTable GetTrialBalance(string date)
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                // Only vouchers with Status 3 join in. Entries from other vouchers get a NULL
                // VoucherDate, so their CASE yields 0. Accounts with no entries still appear with
                // zero totals.
                string sql = @"SELECT a.Code, a.Name, a.Type, a.Direction,
                    COALESCE(SUM(CASE WHEN ve.Debit > 0 AND v.VoucherDate <= @d THEN ve.Debit ELSE 0 END), 0) as PeriodDebit,
                    COALESCE(SUM(CASE WHEN ve.Credit > 0 AND v.VoucherDate <= @d THEN ve.Credit ELSE 0 END), 0) as PeriodCredit
                    FROM FS_Accounts a
                    LEFT JOIN FS_VoucherEntries ve ON a.Id = ve.AccountId
                    LEFT JOIN FS_Vouchers v ON ve.VoucherId = v.Id AND v.Status = 3
                    GROUP BY a.Id, a.Code, a.Name, a.Type, a.Direction
                    ORDER BY a.Code";
                return QueryDataTable(sql, new { d = date });
            }
        }

        public Dictionary<string, object> GetFinanceDashboard()
        {
            using (var conn = GetConnection())
            {
                var result = new Dictionary<string, object>();
                result["accountCount"] = conn.ExecuteScalar<int>("SELECT COUNT(1) FROM FS_Accounts");
                result["customerCount"] = conn.ExecuteScalar<int>("SELECT COUNT(1) FROM FS_Customers WHERE IsActive=1");
                result["supplierCount"] = conn.ExecuteScalar<int>("SELECT COUNT(1) FROM FS_Suppliers WHERE IsActive=1");
                result["voucherCount"] = conn.ExecuteScalar<int>("SELECT COUNT(1) FROM FS_Vouchers");
                // Vouchers with Status 0 or 1 count as pending.
                result["pendingVoucher"] = conn.ExecuteScalar<int>("SELECT COUNT(1) FROM FS_Vouchers WHERE Status IN (0,1)");
                // Rows count only while Status is 0 or 1, and Type is matched as the text '1' or
                // '2'. Math.Max turns a negative total into 0.
                result["receivableTotal"] = Math.Max(0, conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(Balance),0) FROM FS_ReceivablePayable WHERE Type='1' AND Status IN (0,1)"));
                result["payableTotal"] = Math.Max(0, conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(Balance),0) FROM FS_ReceivablePayable WHERE Type='2' AND Status IN (0,1)"));
                // Sums leaf accounts whose code starts with 1001 and negates the balance when
                // Direction is not 1.
                result["cashBalance"] = Math.Max(0, conn.ExecuteScalar<decimal>(@"
                    SELECT COALESCE(SUM(CASE WHEN a.Direction=1 THEN a.Balance ELSE -a.Balance END),0)
                    FROM FS_Accounts a WHERE a.Code LIKE '1001%' AND a.IsLeaf=1"));
                result["bankBalance"] = Math.Max(0, conn.ExecuteScalar<decimal>(@"
                    SELECT COALESCE(SUM(CASE WHEN a.Direction=1 THEN a.Balance ELSE -a.Balance END),0)
                    FROM FS_Accounts a WHERE a.Code LIKE '1002%' AND a.IsLeaf=1"));
                return result;
            }
        }
    }
}
