/*
 * Part of FinanceDatabaseService that uses Dapper on SQLite to store vouchers and their entry
 * lines, cash and bank journals, bank reconciliations, finance users, auxiliary items and
 * receivable/payable records. Read methods start from a WHERE 1=1 query, add one condition for
 * each filter that is supplied, and pass the text and an anonymous parameter object to
 * QueryDataTable. Write methods either call Execute or open their own connection from
 * GetConnection. Inserts end with SELECT last_insert_rowid(), so ExecuteScalar returns the new row
 * Id. Journal inserts take the running balance from the newest row of the same account, so rows
 * must be added in the order they should be balanced.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using Dapper;
using JXCSystem.ERPSystem.Utils;

namespace JXCSystem.ERPSystem.财务软件系统.Services
{
    #region 凭证
    public partial class FinanceDatabaseService
    {
        /// <summary>
        /// Replaces a voucher's header and all its entry lines in one transaction: it sums the
        /// totals, updates the header, deletes the old lines, then inserts each entry again. Each
        /// dynamic entry must expose AccountId, AuxType, AuxId, Summary, Debit and Credit, and a
        /// null Debit or Credit counts as 0.
        /// </summary>
        public void UpdateVoucher(int id, string voucherNo, string voucherDate, string voucherType,
            string summary, List<dynamic> entries)
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                using (var tran = conn.BeginTransaction())
                {
                    try
                    {
                        decimal totalDebit = 0, totalCredit = 0;
                        // For example, one entry with Debit 100 and Credit null and another with
                        // Debit null and Credit 100 store TotalDebit 100 and TotalCredit 100.
                        // Nothing here checks that the two totals match.
                        foreach (var e in entries) { totalDebit += (decimal)(e.Debit ?? 0); totalCredit += (decimal)(e.Credit ?? 0); }

                        conn.Execute(
                            @"UPDATE FS_Vouchers SET VoucherNo=@no, VoucherDate=@date, VoucherType=@type, 
                            Summary=@sum, TotalDebit=@td, TotalCredit=@tc WHERE Id=@id",
                            new { no = voucherNo, date = voucherDate, type = voucherType, sum = summary,
                                  td = totalDebit, tc = totalCredit, id }, tran);

                        // Deleting first makes the call a full replacement. Lines left out of the
                        // list disappear, and an empty list leaves the voucher with no lines and
                        // totals of 0.
                        conn.Execute("DELETE FROM FS_VoucherEntries WHERE VoucherId=@id", new { id }, tran);

                        foreach (var e in entries)
                        {
                            // The casts on dynamic members fail at run time if a member is missing
                            // or has another type. The exception reaches the catch, which also
                            // rolls back the header update and the deletion.
                            conn.Execute(
                                @"INSERT INTO FS_VoucherEntries (VoucherId, AccountId, AuxType, AuxId, Summary, Debit, Credit)
                                VALUES (@vid, @aid, @at, @auxId, @sum, @d, @c)",
                                new { vid = id, aid = (int)e.AccountId, at = (string)e.AuxType,
                                      auxId = (int?)e.AuxId, sum = (string)e.Summary,
                                      d = (decimal)(e.Debit ?? 0), c = (decimal)(e.Credit ?? 0) }, tran);
                        }
                        // Commit runs only after every insert has succeeded. Any exception rolls
                        // back all the changes and is rethrown unchanged.
                        tran.Commit();
                    }
                    catch { tran.Rollback(); throw; }
                }
            }
        }

        /// <summary>
        /// The number is PZ, then today's local date as yyyyMMdd, then a sequence of at least four
        /// digits. For example, if three VoucherNo values already start with today's prefix, the
        /// result ends in 0004. After 9999 the suffix grows to five digits.
        /// </summary>
        public string GetNextVoucherNo()
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                var date = DateTime.Now.ToString("yyyyMMdd");
                var prefix = "PZ" + date;
                // The count matches on the prefix only, so every stored VoucherNo that starts with
                // it is counted, however it was created.
                var count = conn.ExecuteScalar<int>("SELECT COUNT(1) FROM FS_Vouchers WHERE VoucherNo LIKE @p",
                    new { p = prefix + "%" });
                return $"{prefix}{(count + 1):D4}";
            }
        }
        #endregion

        #region 银行/现金
        /// <summary>
        /// Both date bounds are inclusive. A null or empty bound is left out of the WHERE clause,
        /// but it is still passed as an unused parameter.
        /// </summary>
        public System.Data.DataTable GetCashJournal(string startDate = null, string endDate = null)
        {
            var sql = "SELECT cj.*, a.Code, a.Name FROM FS_CashJournal cj " +
                "JOIN FS_Accounts a ON cj.AccountId=a.Id WHERE 1=1";
            if (!string.IsNullOrEmpty(startDate)) sql += " AND cj.VoucherDate>=@sd";
            if (!string.IsNullOrEmpty(endDate)) sql += " AND cj.VoucherDate<=@ed";
            sql += " ORDER BY cj.VoucherDate, cj.Id";
            return QueryDataTable(sql, new { sd = startDate, ed = endDate });
        }

        /// <summary>
        /// Appends a cash row whose Balance is the previous balance plus receipt minus payment. For
        /// example, a previous balance of 500 with receipt 200 and payment 50 gives 650. The
        /// previous balance comes from the account's row with the highest Id, not the latest
        /// VoucherDate, and is 0 when the account has no rows.
        /// </summary>
        public int AddCashJournal(string voucherNo, string voucherDate, int accountId,
            string summary, decimal receipt, decimal payment)
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                // 计算余额
                var lastBalance = conn.QueryFirstOrDefault<decimal>(
                    "SELECT COALESCE(Balance,0) FROM FS_CashJournal WHERE AccountId=@aid ORDER BY Id DESC LIMIT 1", new { aid = accountId });
                var balance = lastBalance + receipt - payment;

                var sql = @"INSERT INTO FS_CashJournal (VoucherNo, VoucherDate, AccountId, Summary, Receipt, Payment, Balance)
                    VALUES (@no, @date, @aid, @sum, @r, @p, @bal);
                    SELECT last_insert_rowid();";
                // last_insert_rowid runs in the same command on the same connection, so it returns
                // the Id of the row just inserted.
                return conn.ExecuteScalar<int>(sql, new { no = voucherNo, date = voucherDate, aid = accountId,
                    sum = summary, r = receipt, p = payment, bal = balance });
            }
        }

        /// <summary>
        /// Filters like GetCashJournal, plus an exact match on BankAccount when one is given.
        /// </summary>
        public System.Data.DataTable GetBankJournal(string bankAccount = null, string startDate = null, string endDate = null)
        {
            var sql = "SELECT bj.*, a.Code, a.Name FROM FS_BankJournal bj " +
                "JOIN FS_Accounts a ON bj.AccountId=a.Id WHERE 1=1";
            if (!string.IsNullOrEmpty(bankAccount)) sql += " AND bj.BankAccount=@ba";
            if (!string.IsNullOrEmpty(startDate)) sql += " AND bj.VoucherDate>=@sd";
            if (!string.IsNullOrEmpty(endDate)) sql += " AND bj.VoucherDate<=@ed";
            sql += " ORDER BY bj.VoucherDate, bj.Id";
            return QueryDataTable(sql, new { ba = bankAccount, sd = startDate, ed = endDate });
        }

        /// <summary>
        /// The running balance is chained by the BankAccount string, not by accountId, so rows that
        /// share a BankAccount share one balance even if their AccountId differs. Deposit adds,
        /// withdrawal subtracts, and the first row for a bank account starts from 0.
        /// </summary>
        public int AddBankJournal(string voucherNo, string voucherDate, string bankAccount,
            int accountId, string summary, decimal deposit, decimal withdrawal)
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                var lastBalance = conn.QueryFirstOrDefault<decimal>(
                    "SELECT COALESCE(Balance,0) FROM FS_BankJournal WHERE BankAccount=@ba ORDER BY Id DESC LIMIT 1", new { ba = bankAccount });
                var balance = lastBalance + deposit - withdrawal;

                var sql = @"INSERT INTO FS_BankJournal (VoucherNo, VoucherDate, BankAccount, AccountId, Summary, Deposit, Withdrawal, Balance)
                    VALUES (@no, @date, @ba, @aid, @sum, @d, @w, @bal);
                    SELECT last_insert_rowid();";
                return conn.ExecuteScalar<int>(sql, new { no = voucherNo, date = voucherDate, ba = bankAccount,
                    aid = accountId, sum = summary, d = deposit, w = withdrawal, bal = balance });
            }
        }

        /// <summary>
        /// Returns the newest statements first. A null status returns rows of every status.
        /// </summary>
        public System.Data.DataTable GetBankReconciliations(string bankAccount = null, int? status = null)
        {
            var sql = "SELECT * FROM FS_BankReconciliation WHERE 1=1";
            if (!string.IsNullOrEmpty(bankAccount)) sql += " AND BankAccount=@ba";
            if (status.HasValue) sql += " AND Status=@s";
            sql += " ORDER BY StatementDate DESC";
            return QueryDataTable(sql, new { ba = bankAccount, s = status });
        }

        /// <summary>
        /// DiffAmount is book minus bank: a book balance of 1000 and a bank balance of 950 give 50,
        /// and a negative value means the bank shows more. Status is not written here;
        /// UpdateBankReconciliationStatus sets it later.
        /// </summary>
        public int CreateBankReconciliation(string bankAccount, string statementDate,
            decimal bookBalance, decimal bankBalance)
        {
            var diff = bookBalance - bankBalance;
            using (var conn = GetConnection())
            {
                conn.Open();
                var sql = @"INSERT INTO FS_BankReconciliation (BankAccount, StatementDate, BookBalance, BankBalance, DiffAmount)
                    VALUES (@ba, @sd, @bb, @bank, @diff);
                    SELECT last_insert_rowid();";
                return conn.ExecuteScalar<int>(sql, new { ba = bankAccount, sd = statementDate,
                    bb = bookBalance, bank = bankBalance, diff });
            }
        }

        public void UpdateBankReconciliationStatus(int id, int status)
        {
            Execute("UPDATE FS_BankReconciliation SET Status=@s WHERE Id=@id", new { s = status, id });
        }
        #endregion

        #region 用户权限
        public System.Data.DataTable GetFinanceUsers()
        {
            // The query leaves out PasswordHash.
            return QueryDataTable("SELECT Id, Username, RealName, Role, IsActive, CreatedAt FROM FS_Users ORDER BY Id", null);
        }

        /// <summary>
        /// Stores the result of Utils.Utils.MD5Hash instead of the password.
        /// AuthenticateFinanceUser and ResetFinanceUserPassword call the same function, so a login
        /// matches only while all three use it. IsActive and CreatedAt are not written here.
        /// </summary>
        public int CreateFinanceUser(string username, string password, string realName, string role)
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                var hash = Utils.Utils.MD5Hash(password);
                var sql = @"INSERT INTO FS_Users (Username, PasswordHash, RealName, Role)
                    VALUES (@u, @h, @r, @role);
                    SELECT last_insert_rowid();";
                return conn.ExecuteScalar<int>(sql, new { u = username, h = hash, r = realName, role });
            }
        }

        public void UpdateFinanceUser(int id, string realName, string role, bool isActive)
        {
            // IsActive is written as 1 or 0, and AuthenticateFinanceUser accepts only 1.
            Execute("UPDATE FS_Users SET RealName=@r, Role=@role, IsActive=@a WHERE Id=@id",
                new { r = realName, role, a = isActive ? 1 : 0, id });
        }

        /// <summary>
        /// Removes the row completely, unlike DeleteAuxiliary, which only clears IsActive.
        /// </summary>
        public void DeleteFinanceUser(int id)
        {
            Execute("DELETE FROM FS_Users WHERE Id=@id", new { id });
        }

        /// <summary>
        /// Returns true only when a row has this username, the hash of the given password and
        /// IsActive 1. A deactivated user fails even with the correct password.
        /// </summary>
        public bool AuthenticateFinanceUser(string username, string password)
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                var hash = Utils.Utils.MD5Hash(password);
                var count = conn.ExecuteScalar<int>("SELECT COUNT(1) FROM FS_Users WHERE Username=@u AND PasswordHash=@h AND IsActive=1",
                    new { u = username, h = hash });
                return count > 0;
            }
        }

        /// <summary>
        /// Hashes the new password with the same function as CreateFinanceUser, so the next
        /// AuthenticateFinanceUser call matches it.
        /// </summary>
        public void ResetFinanceUserPassword(int id, string newPassword)
        {
            var hash = Utils.Utils.MD5Hash(newPassword);
            Execute("UPDATE FS_Users SET PasswordHash=@h WHERE Id=@id", new { h = hash, id });
        }
        #endregion

        #region 辅助核算
        /// <summary>
        /// Lists active items only, so items removed by DeleteAuxiliary are hidden. Results are
        /// ordered by Type, then Code.
        /// </summary>
        public System.Data.DataTable GetAuxiliary(string type = null)
        {
            var sql = "SELECT * FROM FS_Auxiliary WHERE IsActive=1";
            if (!string.IsNullOrEmpty(type)) sql += " AND Type=@t";
            sql += " ORDER BY Type, Code";
            return QueryDataTable(sql, new { t = type });
        }

        public int CreateAuxiliary(string type, string code, string name)
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                var sql = @"INSERT INTO FS_Auxiliary (Type, Code, Name)
                    VALUES (@t, @c, @n);
                    SELECT last_insert_rowid();";
                return conn.ExecuteScalar<int>(sql, new { t = type, c = code, n = name });
            }
        }

        public void UpdateAuxiliary(int id, string code, string name)
        {
            Execute("UPDATE FS_Auxiliary SET Code=@c, Name=@n WHERE Id=@id", new { c = code, n = name, id });
        }

        public void DeleteAuxiliary(int id)
        {
            // A soft delete: the row stays in the table, but GetAuxiliary no longer returns it.
            Execute("UPDATE FS_Auxiliary SET IsActive=0 WHERE Id=@id", new { id });
        }
        #endregion

        #region 应收应付
        /// <summary>
        /// Type '1' rows take CustomerName from FS_Customers and type '2' rows take SupplierName
        /// from FS_Suppliers, both matched through TargetId. The join conditions leave the other
        /// name column null.
        /// </summary>
        public System.Data.DataTable GetReceivablePayable(string type = null, int? status = null)
        {
            var sql = @"SELECT rp.*, c.Name as CustomerName, s.Name as SupplierName
                FROM FS_ReceivablePayable rp
                LEFT JOIN FS_Customers c ON rp.Type='1' AND rp.TargetId=c.Id
                LEFT JOIN FS_Suppliers s ON rp.Type='2' AND rp.TargetId=s.Id
                WHERE 1=1";
            if (!string.IsNullOrEmpty(type)) sql += " AND rp.Type=@t";
            if (status.HasValue) sql += " AND rp.Status=@s";
            sql += " ORDER BY rp.CreatedAt DESC";
            return QueryDataTable(sql, new { t = type, s = status });
        }

        public int CreateReceivablePayable(string type, int targetId, string targetName,
            int voucherId, decimal amount, decimal paid, string dueDate)
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                // Balance is the amount still open: an amount of 1000 with 300 paid gives 700.
                // Paying more than the amount gives a negative balance.
                var balance = amount - paid;
                var sql = @"INSERT INTO FS_ReceivablePayable (Type, TargetId, TargetName, VoucherId, Amount, Paid, Balance, DueDate)
                    VALUES (@t, @tid, @tn, @vid, @amt, @p, @bal, @dd);
                    SELECT last_insert_rowid();";
                return conn.ExecuteScalar<int>(sql, new { t = type, tid = targetId, tn = targetName, vid = voucherId,
                    amt = amount, p = paid, bal = balance, dd = dueDate });
            }
        }
        #endregion
    }
}
