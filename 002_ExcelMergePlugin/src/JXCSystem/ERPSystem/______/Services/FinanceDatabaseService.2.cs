/*
 * Data operations for the finance module on SQLite through Dapper: editing and deleting accounts,
 * opening balances, customers, suppliers and vouchers. Single statements go through the shared
 * Execute and QueryDataTable helpers. Methods that insert and then read back the new id, or that
 * need a transaction, open their own connection from GetConnection so that last_insert_rowid and
 * the transaction stay on one connection. Customers and suppliers are soft-deleted through
 * IsActive, and their list queries hide inactive rows; accounts and vouchers are deleted outright.
 * Voucher creation writes the header with summed totals and then its entries, all in one
 * transaction; voucher deletion removes the entries and then the header, likewise in one
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Dapper;
using System.Data.SQLite;

namespace JXCSystem.ERPSystem.财务软件系统.Services
{
    public partial class FinanceDatabaseService
    {
        #region 会计科目

        /// <summary>更新会计科目</summary>
        public void UpdateAccount(int id, string name, int type, int direction, string description, string bankAccount = null)
        {
            // All five columns are always written, so leaving bankAccount at its default stores
            // NULL and clears any bank account saved earlier.
            Execute("UPDATE FS_Accounts SET Name=@n, Type=@t, Direction=@d, BankAccount=@bank, Description=@desc WHERE Id=@id",
                new { id, n = name, t = type, d = direction, bank = bankAccount, desc = description });
        }

        /// <summary>删除会计科目</summary>
        public void DeleteAccount(int id)
        {
            // This is a physical delete, unlike customers and suppliers, which are only marked
            // inactive.
            Execute("DELETE FROM FS_Accounts WHERE Id=@id", new { id });
        }

        #endregion

        #region 期初余额

        /// <summary>获取指定科目/年份的期初余额</summary>
        public DataTable GetOpeningBalances(int? accountId = null, string year = null)
        {
            // WHERE 1=1 lets each optional filter below be appended with a plain AND. The inner
            // join drops balance rows whose account no longer exists.
            string sql = "SELECT ob.*, a.Code, a.Name FROM FS_OpeningBalance ob JOIN FS_Accounts a ON ob.AccountId=a.Id WHERE 1=1";
            if (accountId.HasValue) sql += " AND ob.AccountId=@aid";
            if (!string.IsNullOrEmpty(year)) sql += " AND ob.Year=@y";
            sql += " ORDER BY a.Code";
            // Both parameters are always passed; when a filter was not appended, its parameter is
            // simply unused. An empty year is treated the same as null.
            return QueryDataTable(sql, new { aid = accountId, y = year });
        }

        /// <summary>保存期初余额</summary>
        public int SaveOpeningBalance(int accountId, string year, int period, decimal debit, decimal credit)
        {
            // Upsert keyed on AccountId, Year and Period. The count, the write and the id lookup
            // all run on this one connection.
            using (var conn = GetConnection())
            {
                conn.Open();
                bool existingRecord = conn.QueryFirstOrDefault<int>(
                    @"SELECT COUNT(1) FROM FS_OpeningBalance WHERE AccountId=@aid AND Year=@y AND Period=@p",
                    new { aid = accountId, y = year, p = period }) > 0;

                // A count above zero means a row for this account and period already exists, so
                // its debit and credit are overwritten rather than a second row being added.
                if (existingRecord)
                {
                    conn.Execute(@"UPDATE FS_OpeningBalance SET OpeningDebit=@d, OpeningCredit=@c
                        WHERE AccountId=@aid AND Year=@y AND Period=@p",
                        new { aid = accountId, y = year, p = period, d = debit, c = credit });
                    // UPDATE returns no id, so the id is read back with the same key; if several
                    // rows shared the key, only the first one found is returned.
                    return conn.QueryFirstOrDefault<int>(
                        "SELECT Id FROM FS_OpeningBalance WHERE AccountId=@aid AND Year=@y AND Period=@p",
                        new { aid = accountId, y = year, p = period });
                }
                else
                {
                    // last_insert_rowid is per connection, which is why the INSERT and the SELECT
                    // run in one command on the connection opened above.
                    string insertSql = @"INSERT INTO FS_OpeningBalance (AccountId, Year, Period, OpeningDebit, OpeningCredit)
                    VALUES (@aid, @y, @p, @d, @c);
                    SELECT last_insert_rowid();";
                    return conn.ExecuteScalar<int>(insertSql,
                        new { aid = accountId, y = year, p = period, d = debit, c = credit });
                }
            }
        }

        #endregion

        #region 财务客户

        /// <summary>获取财务客户列表</summary>
        public DataTable GetFinanceCustomers(string keyword = null)
        {
            // Only active customers are listed, so rows removed by DeleteCustomer no longer appear
            // here.
            string sql = @"SELECT * FROM FS_Customers WHERE IsActive=1";
            if (!string.IsNullOrEmpty(keyword))
                sql += " AND (Code LIKE @k OR Name LIKE @k OR ContactPerson LIKE @k)";
            sql += " ORDER BY Code";
            // The keyword is wrapped in % for a contains match on code, name or contact. With no
            // keyword the value becomes "%%", but the filter was not appended, so it is ignored.
            return QueryDataTable(sql, new { k = "%" + keyword + "%" });
        }

        /// <summary>创建财务客户</summary>
        public int CreateCustomer(string code, string name, string contactPerson, string phone,
            string email, string address, string taxNo, string bankName, string bankAccount, decimal creditLimit)
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                // Code is set only here; UpdateCustomer does not change it.
                string sql = @"INSERT INTO FS_Customers (Code, Name, ContactPerson, Phone, Email, Address, TaxNo, BankName, BankAccount, CreditLimit)
                    VALUES (@code, @name, @cp, @phone, @email, @addr, @tax, @bank, @ba, @cl);
                    SELECT last_insert_rowid();";
                // Returns the new row id, read on the same connection that did the insert.
                return conn.ExecuteScalar<int>(sql, new { code, name, cp = contactPerson, phone, email, addr = address, tax = taxNo, bank = bankName, ba = bankAccount, cl = creditLimit });
            }
        }

        /// <summary>更新财务客户</summary>
        public void UpdateCustomer(int id, string name, string contactPerson, string phone,
            string email, string address, string taxNo, string bankName, string bankAccount, decimal creditLimit)
        {
            // Every editable field is overwritten, so callers must pass current values for fields
            // they do not mean to change.
            Execute(@"UPDATE FS_Customers SET Name=@n, ContactPerson=@cp, Phone=@p, Email=@e, Address=@a,
                TaxNo=@t, BankName=@bn, BankAccount=@ba, CreditLimit=@cl WHERE Id=@id",
                new { id, n = name, cp = contactPerson, p = phone, e = email, a = address, t = taxNo, bn = bankName, ba = bankAccount, cl = creditLimit });
        }

        /// <summary>删除财务客户（软删除）</summary>
        public void DeleteCustomer(int id)
        {
            // The row is kept and only hidden from GetFinanceCustomers, so the same id stays valid
            // for any records that already refer to it.
            Execute("UPDATE FS_Customers SET IsActive=0 WHERE Id=@id", new { id });
        }

        #endregion

        #region 供应商(财务版)

        /// <summary>获取财务供应商列表</summary>
        public DataTable GetFinanceSuppliers(string keyword = null)
        {
            // Same active-only, contains-match listing as customers, over the supplier table.
            string sql = @"SELECT * FROM FS_Suppliers WHERE IsActive=1";
            if (!string.IsNullOrEmpty(keyword))
                sql += " AND (Code LIKE @k OR Name LIKE @k OR ContactPerson LIKE @k)";
            sql += " ORDER BY Code";
            return QueryDataTable(sql, new { k = "%" + keyword + "%" });
        }

        /// <summary>创建财务供应商</summary>
        public int CreateSupplier(string code, string name, string contactPerson, string phone,
            string email, string address, string taxNo, string bankName, string bankAccount, int payTerm)
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                // Matches CreateCustomer, except that PayTerm, an integer, takes the place of a
                // credit limit.
                string sql = @"INSERT INTO FS_Suppliers (Code, Name, ContactPerson, Phone, Email, Address, TaxNo, BankName, BankAccount, PayTerm)
                    VALUES (@code, @name, @cp, @phone, @email, @addr, @tax, @bank, @ba, @pt);
                    SELECT last_insert_rowid();";
                return conn.ExecuteScalar<int>(sql, new { code, name, cp = contactPerson, phone, email, addr = address, tax = taxNo, bank = bankName, ba = bankAccount, pt = payTerm });
            }
        }

        /// <summary>更新财务供应商</summary>
        public void UpdateSupplier(int id, string name, string contactPerson, string phone,
            string email, string address, string taxNo, string bankName, string bankAccount, int payTerm)
        {
            // Code is not in the SET list, so a supplier's code stays as created.
            Execute(@"UPDATE FS_Suppliers SET Name=@n, ContactPerson=@cp, Phone=@p, Email=@e, Address=@a,
                TaxNo=@t, BankName=@bn, BankAccount=@ba, PayTerm=@pt WHERE Id=@id",
                new { id, n = name, cp = contactPerson, p = phone, e = email, a = address, t = taxNo, bn = bankName, ba = bankAccount, pt = payTerm });
        }

        /// <summary>删除财务供应商（软删除）</summary>
        public void DeleteSupplier(int id)
        {
            // Soft delete: GetFinanceSuppliers stops listing the row, but the row remains.
            Execute("UPDATE FS_Suppliers SET IsActive=0 WHERE Id=@id", new { id });
        }

        #endregion

        #region 会计凭证

        /// <summary>获取凭证列表（按状态/日期筛选）</summary>
        public DataTable GetVouchers(string status = null, string startDate = null, string endDate = null)
        {
            // Dates are compared as text, so the bounds work chronologically only when VoucherDate
            // and the arguments use the same sortable format, such as yyyy-MM-dd. Both bounds are
            // inclusive.
            string sql = "SELECT * FROM FS_Vouchers WHERE 1=1";
            if (!string.IsNullOrEmpty(status)) sql += " AND Status=@s";
            if (!string.IsNullOrEmpty(startDate)) sql += " AND VoucherDate>=@sd";
            if (!string.IsNullOrEmpty(endDate)) sql += " AND VoucherDate<=@ed";
            // Newest first; VoucherNo breaks ties between vouchers on the same date.
            sql += " ORDER BY VoucherDate DESC, VoucherNo DESC";
            return QueryDataTable(sql, new { s = status, sd = startDate, ed = endDate });
        }

        /// <summary>获取凭证分录</summary>
        public DataTable GetVoucherEntries(int voucherId)
        {
            // Ordering by entry Id returns lines in insertion order, which is the order of the
            // list given to CreateVoucher.
            return QueryDataTable(@"SELECT ve.*, a.Code, a.Name
                FROM FS_VoucherEntries ve
                JOIN FS_Accounts a ON ve.AccountId=a.Id
                WHERE ve.VoucherId=@id
                ORDER BY ve.Id", new { id = voucherId });
        }

        /// <summary>创建凭证（含分录）</summary>
        public int CreateVoucher(string voucherNo, string voucherDate, string voucherType, string summary,
            List<object> entries, string createdBy, string reviewedBy = null, string approvedBy = null)
        {
            // Each entry is a dynamic object that must expose AccountId, AuxType, AuxId, Summary,
            // Debit and Credit. A missing member throws at runtime inside the try, which rolls the
            // voucher back.
            using (var conn = GetConnection())
            {
                conn.Open();
                using (var trans = conn.BeginTransaction())
                {
                    try
                    {
                        // The header totals are summed before the insert, with a null amount
                        // counted as 0. For example, entries {Debit 100, Credit null} and {Debit
                        // null, Credit 100} give TotalDebit 100 and TotalCredit 100.
                        decimal totalDebit = 0, totalCredit = 0;
                        foreach (dynamic entry in entries)
                        {
                            totalDebit += (decimal)(entry.Debit ?? 0);
                            totalCredit += (decimal)(entry.Credit ?? 0);
                        }

                        // The header is inserted first with Status 0 because its rowid becomes the
                        // VoucherId of every entry. Every call passes trans so it joins the
                        // transaction.
                        int voucherId = conn.ExecuteScalar<int>(
                            @"INSERT INTO FS_Vouchers (VoucherNo, VoucherDate, VoucherType, Summary, TotalDebit, TotalCredit, Status, CreatedBy, ReviewedBy, ApprovedBy)
                            VALUES (@no, @date, @type, @sum, @td, @tc, 0, @cb, @rb, @ab);
                            SELECT last_insert_rowid();",
                            new { no = voucherNo, date = voucherDate, type = voucherType, sum = summary, td = totalDebit, tc = totalCredit, cb = createdBy, rb = reviewedBy, ab = approvedBy }, trans);

                        // The second pass over the same list writes one entry row per item,
                        // converting each amount the same way as in the totals loop.
                        foreach (dynamic entry in entries)
                        {
                            conn.Execute(
                                @"INSERT INTO FS_VoucherEntries (VoucherId, AccountId, AuxType, AuxId, Summary, Debit, Credit)
                                VALUES (@vid, @aid, @at, @auxId, @sum, @d, @c)",
                                new {
                                    vid = voucherId,
                                    aid = (int)entry.AccountId,
                                    at = (string)entry.AuxType,
                                    auxId = (int?)entry.AuxId != null ? (int?)((int?)entry.AuxId).Value : (int?)null,
                                    sum = (string)entry.Summary,
                                    d = (decimal)((dynamic)entry.Debit ?? 0),
                                    c = (decimal)((dynamic)entry.Credit ?? 0)
                                }, trans);
                        }

                        // Commit happens only after every entry is written, so a voucher never
                        // exists without its lines.
                        trans.Commit();
                        return voucherId;
                    }
                    catch
                    {
                        // Rollback removes the header and any entries already inserted; the
                        // rethrow passes the original exception to the caller.
                        trans.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>更新凭证状态</summary>
        public void UpdateVoucherStatus(int id, int status, string reviewedBy = null)
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                // Only status 3 stamps PostedAt with local time. It replaces ReviewedBy only when
                // a reviewer is given, because COALESCE keeps the stored value when the argument
                // is null.
                if (status == 3)
                {
                    Execute(@"UPDATE FS_Vouchers SET Status=@s, ReviewedBy=COALESCE(@rb, ReviewedBy), PostedAt=datetime('now','localtime') WHERE Id=@id",
                        new { s = status, rb = reviewedBy, id });
                }
                else
                {
                    // For any other status, only Status changes, and reviewedBy is ignored.
                    Execute("UPDATE FS_Vouchers SET Status=@s WHERE Id=@id", new { s = status, id });
                }
            }
        }

        /// <summary>删除凭证</summary>
        public void DeleteVoucher(int id)
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                using (var trans = conn.BeginTransaction())
                {
                    try
                    {
                        // Entry rows go before their header in one transaction, so either both are
                        // removed or neither is.
                        conn.Execute("DELETE FROM FS_VoucherEntries WHERE VoucherId=@id", new { id }, trans);
                        conn.Execute("DELETE FROM FS_Vouchers WHERE Id=@id", new { id }, trans);
                        trans.Commit();
                    }
                    catch
                    {
                        trans.Rollback();
                        throw;
                    }
                }
            }
        }

        #endregion
    }
}
