/*
 * Rebuilds the finance tables with a year-to-date set of simulated bookkeeping data, all inside
 * one SQLite transaction. It first clears vouchers, journals, balances and generated master data.
 * It then inserts second-level accounts from SimSubAccounts, sample customers, suppliers and
 * auxiliary items, plus opening balances with one balancing opening voucher. Month by month it
 * generates 100 to 130 random business vouchers from twelve scenarios, drops any that would push a
 * tracked cash or bank balance below zero, and adds a month-end revenue closing voucher. Cash and
 * bank lines collected along the way feed the journals, and every account balance is then
 * recomputed from posted vouchers before the commit.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Dapper;
using System.Linq;

namespace JXCSystem.ERPSystem.财务软件系统.Services
{
    public partial class FinanceDatabaseService
    {
        /// <summary>
        /// Returns the number of vouchers written in the monthly loop, counting both business
        /// vouchers and month-end closing vouchers but not the opening-balance voucher. Every step
        /// uses the same connection and transaction, so a failure anywhere leaves the tables as
        /// they were before the call.
        /// </summary>
        public int GenerateSimulatedData()
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                // One transaction covers the deletes and all the inserts, so readers never see a
                // half-cleared or half-filled ledger, and the rollback in the catch block can undo
                // the whole run.
                using (var tx = conn.BeginTransaction())
                {
                    try
                    {
                        // Voucher entries are deleted before their vouchers, so no entry is left
                        // pointing at a removed voucher even for a moment.
                        conn.Execute("DELETE FROM FS_VoucherEntries", null, tx);
                        conn.Execute("DELETE FROM FS_Vouchers", null, tx);
                        conn.Execute("DELETE FROM FS_CashJournal", null, tx);
                        conn.Execute("DELETE FROM FS_BankJournal", null, tx);
                        conn.Execute("DELETE FROM FS_BankReconciliation", null, tx);
                        conn.Execute("DELETE FROM FS_OpeningBalance", null, tx);
                        conn.Execute("DELETE FROM FS_ReceivablePayable", null, tx);
                        // Only customers and suppliers whose codes carry the generated prefixes
                        // are removed. Other rows survive, and the CUST001-style and SUP001-style
                        // codes inserted below do not pile up across runs.
                        conn.Execute("DELETE FROM FS_Customers WHERE Code LIKE 'CUST%'", null, tx);
                        conn.Execute("DELETE FROM FS_Suppliers WHERE Code LIKE 'SUP%'", null, tx);
                        conn.Execute("DELETE FROM FS_Auxiliary", null, tx);
                        // Every sub-account is dropped and each top-level account is reset to a
                        // zero-balance leaf. The sub-accounts are inserted again below, and their
                        // parents are flipped back to non-leaf as they gain children.
                        conn.Execute("DELETE FROM FS_Accounts WHERE Level > 1", null, tx);
                        conn.Execute("UPDATE FS_Accounts SET Balance=0, IsLeaf=1 WHERE Level=1", null, tx);

                        // The fixed seed makes the sequence of random draws repeat from run to
                        // run. The number of months and the days in the last month still depend on
                        // the current date, so the output changes with the run date.
                        var rnd = new System.Random(42);

                        var parents = conn.Query("SELECT * FROM FS_Accounts WHERE Level=1 ORDER BY Code", null, tx).ToList();
                        // Maps each top-level account code to its Id so that sub-account codes can
                        // find their parent. ToDictionary throws if two top-level rows share a
                        // code.
                        var parentIds = parents.ToDictionary(a => (string)a.Code, a => Convert.ToInt32(a.Id));

                        // 3. 基础数据 - 明细科目
                        var allIds = new List<(int Id, string Code, string Name, int Type, int Direction)>();

                        // allIds starts with every top-level account. Each sub-account inserted
                        // below is appended to it.
                        foreach (var p in parents)
                        {
                            int pid = Convert.ToInt32(p.Id);
                            var pcode = (string)p.Code;
                            var pname = (string)p.Name;
                            var ptype = (int)p.Type;
                            var pdir = (int)p.Direction;
                            allIds.Add((pid, pcode, pname, ptype, pdir));
                        }

                        var allSubIdsByParent = new Dictionary<string, List<(int, string, string)>>();
                        // Each group is an array of strings in the form code|name|type|direction,
                        // split on the pipe character below.
                        string[][] groups = SimSubAccounts;

                        foreach (var group in groups)
                        {
                            foreach (var item in group)
                            {
                                var parts = item.Split('|');
                                string code = parts[0]; string name = parts[1];
                                // int.Parse throws on a non-numeric type or direction. The catch
                                // block then rolls back everything done so far.
                                int type = int.Parse(parts[2]); int dir = int.Parse(parts[3]);

                                // The parent is found from the first four characters of the
                                // sub-account code. For example, a code such as 100201 maps to
                                // parent 1002. A code shorter than four characters throws, and a
                                // code whose prefix is not a top-level code is skipped without an
                                // insert.
                                string parentCode = code.Substring(0, 4);
                                if (parentIds.ContainsKey(parentCode))
                                {
                                    int pid = parentIds[parentCode];
                                    // The parent stops being a leaf as soon as it gets a child.
                                    // Later queries filtered on IsLeaf=1 then return only the
                                    // postable bottom accounts.
                                    conn.Execute("UPDATE FS_Accounts SET IsLeaf=0 WHERE Id=@id", new { id = pid }, tx);
                                    // The new account is always inserted at level 2 as a leaf with
                                    // a zero balance. last_insert_rowid in the same batch returns
                                    // its Id, which ExecuteScalar reads back.
                                    int newId = conn.ExecuteScalar<int>(
                                        @"INSERT INTO FS_Accounts (Code, Name, Type, ParentId, Level, IsLeaf, Direction, Balance)
                                    VALUES (@code, @name, @type, @pid, 2, 1, @dir, 0);
                                    SELECT last_insert_rowid();",
                                        new { code, name, type, pid, dir }, tx);
                                    allIds.Add((newId, code, name, type, dir));
                                    if (!allSubIdsByParent.ContainsKey(parentCode))
                                        allSubIdsByParent[parentCode] = new List<(int, string, string)>();
                                    allSubIdsByParent[parentCode].Add((newId, code, name));
                                }
                            }
                        }

                        var custNames = new string[] { "北京宏达科技有限公司", "上海汇丰贸易公司", "广州创新实业集团",
                        "深圳恒通科技", "杭州盛达贸易", "南京华信实业" };
                        // Six customers get codes CUST001 to CUST006. The phone number, tax number
                        // and bank account are random digits appended to fixed prefixes, and the
                        // credit limit is a fixed 500000.
                        for (int i = 0; i < custNames.Length; i++)
                        {
                            conn.Execute(@"INSERT INTO FS_Customers (Code, Name, ContactPerson, Phone, Email, Address, TaxNo, BankName, BankAccount, CreditLimit, Balance, IsActive)
                                VALUES (@c, @n, @p, @ph, @e, @a, @t, @bn, @ba, @cl, 0, 1)",
                                new
                                {
                                    c = $"CUST{i + 1:D3}",
                                    n = custNames[i],
                                    p = $"张经理{i + 1}",
                                    ph = $"138{rnd.Next(10000000, 99999999)}",
                                    e = $"cust{i + 1}@example.com",
                                    a = $"地址{i + 1}号",
                                    t = $"91{rnd.Next(100000000, 999999999)}",
                                    bn = "工商银行",
                                    ba = $"6222{rnd.Next(100000, 999999)}{rnd.Next(100000, 999999)}{rnd.Next(100000, 999999)}",
                                    cl = 500000m
                                }, tx);
                        }

                        var suppNames = new string[] { "杭州原材料供应商", "苏州包装材料厂", "南京物流公司",
                        "武汉配件供应商", "成都钢铁供应商", "重庆五金制品" };
                        // Six suppliers get codes SUP001 to SUP006 with the same kind of
                        // random-digit fields and a fixed payment term of 30.
                        for (int i = 0; i < suppNames.Length; i++)
                        {
                            conn.Execute(@"INSERT INTO FS_Suppliers (Code, Name, ContactPerson, Phone, Email, Address, TaxNo, BankName, BankAccount, PayTerm, Balance, IsActive)
                                VALUES (@c, @n, @p, @ph, @e, @a, @t, @bn, @ba, @pt, 0, 1)",
                                new
                                {
                                    c = $"SUP{i + 1:D3}",
                                    n = suppNames[i],
                                    p = $"李经理{i + 1}",
                                    ph = $"139{rnd.Next(10000000, 99999999)}",
                                    e = $"sup{i + 1}@example.com",
                                    a = $"供应商地址{i + 1}号",
                                    t = $"91{rnd.Next(100000000, 999999999)}",
                                    bn = "建设银行",
                                    ba = $"6227{rnd.Next(100000, 999999)}{rnd.Next(100000, 999999)}{rnd.Next(100000, 999999)}",
                                    pt = 30
                                }, tx);
                        }

                        var auxTypes = new string[] { "客户", "供应商", "部门", "员工" };
                        // Four auxiliary types with three items each give twelve rows. Each code
                        // is the type text followed by a three-digit index, for example the type
                        // text plus 001.
                        for (int t2 = 0; t2 < auxTypes.Length; t2++)
                        {
                            for (int i = 1; i <= 3; i++)
                            {
                                conn.Execute("INSERT INTO FS_Auxiliary (Type, Code, Name) VALUES (@t, @c, @n)",
                                    new { t = auxTypes[t2], c = $"{auxTypes[t2]}{i:D3}", n = $"{auxTypes[t2]}-{i}" }, tx);
                            }
                        }

                        // 5. 科目ID缓存
                        int cashId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='100101'", null, tx);
                        // The small-cash id and the cash id refer to the same account. The balance
                        // checks and the cash journal test both names, but they always match the
                        // same Id.
                        int smallId = cashId;
                        int pettyId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='100102'", null, tx);
                        int bankIcbcId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='100201'", null, tx);
                        // The four bank account ids are stored in fields rather than locals.
                        // _bankIcbcId is also passed by ref to GetFromBank each time a scenario
                        // pays out money.
                        _bankIcbcId = bankIcbcId;
                        _bankCcbId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='100202'", null, tx);
                        _bankBocId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='100203'", null, tx);
                        _bankAbcId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='100204'", null, tx);
                        // QueryFirstOrDefault<int> returns 0 when a code does not exist. Each
                        // scenario below only adds entries when the ids it needs are positive, so
                        // a missing account silently removes that scenario's vouchers.
                        int receivableId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='112201'", null, tx);
                        int payableId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='220201'", null, tx);
                        int purchaseId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='140301'", null, tx);
                        int inventoryId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='140501'", null, tx);
                        int productId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='160101'", null, tx);
                        int accumDepreId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='1602'", null, tx);
                        int intangibleId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='170101'", null, tx);
                        int amortId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='1702'", null, tx);
                        int shortLoanId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='2001'", null, tx);
                        int payrollId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='221101'", null, tx);
                        int taxPayId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='222104'", null, tx);
                        int shareCapId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='300101'", null, tx);
                        int retainedId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='310301'", null, tx);
                        int productionId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='400101'", null, tx);
                        int overheadId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='410101'", null, tx);
                        int revenueId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='500101'", null, tx);
                        int otherRevenueId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='505101'", null, tx);
                        int incomeTaxId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='540101'", null, tx);
                        var profitAllId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='5403'", null, tx);
                        int sellingId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='560101'", null, tx);
                        int mgmtId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='560201'", null, tx);
                        int finanId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='560301'", null, tx);
                        int taxOpId = conn.QueryFirstOrDefault<int>("SELECT Id FROM FS_Accounts WHERE Code='5901'", null, tx);

                        // This list is read after the sub-accounts exist. It therefore holds the
                        // level-2 accounts plus any top-level accounts that received no children,
                        // ordered by code.
                        var allAccounts = conn.Query("SELECT Id, Code, Name, Direction FROM FS_Accounts WHERE IsLeaf=1 ORDER BY Code", null, tx).ToList();

                        // 6. 期初余额
                        var ob = DateTime.Now;
                        // The whole simulation covers the current calendar year only. Opening
                        // balances are stored for period 1 of this year.
                        var year = ob.Year;
                        var yearStr = year.ToString();
                        var balances = new List<(int, decimal, decimal)>();
                        // These are the opening amounts per account code, given as (debit, credit)
                        // pairs. Only codes that belong to leaf accounts are ever looked up,
                        // because the loop below walks allAccounts.
                        var ibA = new Dictionary<string, (decimal, decimal)>
                        {
                        { "100101",(50000m,0) },{ "100102",(10000m,0) },{ "100201",(800000m,0) },{ "100202",(700000m,0) },{ "100203",(200000m,0) },{ "100204",(150000m,0) },
                        { "1012",(50000m,0) },
                        { "1101",(100000m,0) },
                        { "1121",(80000m,0) },{ "112201",(60000m,0) },{ "112202",(40000m,0) },{ "112203",(20000m,0) },
                        { "1123",(60000m,0) },{ "122101",(25000m,0) },{ "122102",(15000m,0) },
                        { "1401",(30000m,0) },{ "1402",(20000m,0) },
                        { "140301",(80000m,0) },{ "140302",(70000m,0) },{ "140303",(50000m,0) },{ "1404",(10000m,0) },
                        { "140501",(120000m,0) },{ "140502",(100000m,0) },{ "140503",(80000m,0) },
                        { "1406",(50000m,0) },{ "1511",(200000m,0) },{ "1521",(100000m,0) },
                        { "160101",(500000m,0) },{ "160102",(400000m,0) },{ "160103",(300000m,0) },
                        { "1602",(0,360000m) },{ "1604",(150000m,0) },{ "1605",(80000m,0) },
                        { "170101",(50000m,0) },{ "170102",(30000m,0) },{ "1702",(0,16000m) },
                        { "1801",(40000m,0) },{ "1811",(20000m,0) },
                        { "2001",(0,500000m) },{ "2201",(0,60000m) },
                        { "220201",(0,80000m) },{ "220202",(0,60000m) },{ "220203",(0,40000m) },
                        { "2203",(0,50000m) },{ "221101",(0,70000m) },{ "221102",(0,30000m) },{ "221103",(0,20000m) },
                        { "222101",(0,25000m) },{ "222102",(0,12000m) },{ "222103",(0,8000m) },
                        { "222104",(0,15000m) },{ "222105",(0,5000m) },{ "2231",(0,10000m) },
                        { "2232",(0,20000m) },{ "224101",(0,18000m) },{ "224102",(0,12000m) },
                        { "2501",(0,300000m) },{ "2601",(0,100000m) },{ "2801",(0,40000m) },
                        { "2901",(0,15000m) },{ "300101",(0,2000000m) },{ "300102",(0,1000000m) },
                        { "3002",(0,200000m) },{ "310101",(0,100000m) },{ "310102",(0,50000m) },
                        { "3102",(0,0m) },{ "310301",(0,659000m) },{ "310302",(0,0m) },
                        { "3104",(0,30000m) },{ "4001",(0,0m) },{ "4101",(0,0m) },{ "4201",(0,0m) },
                        { "5001",(0,0m) },{ "5051",(0,0m) },{ "5111",(0,0m) },
                        { "5201",(0,0m) },{ "5301",(0,0m) },{ "5401",(0,0m) },{ "5402",(0,0m) },
                        { "5403",(0,0m) },{ "5601",(0,0m) },{ "5602",(0,0m) },{ "5603",(0,0m) },
                        { "5604",(0,0m) },{ "5701",(0,0m) },{ "5702",(0,0m) },{ "5703",(0,0m) },
                        { "5801",(0,0m) },{ "5901",(0,0m) },{ "5902",(0,0m) }
                    };

                        // Every leaf account gets an opening balance. A code missing from the
                        // table falls back to 10000 on its normal side: debit when Direction is 1,
                        // credit otherwise. For example, an unlisted Direction 2 account gets (0,
                        // 10000).
                        foreach (var a in allAccounts)
                        {
                            int aid = Convert.ToInt32(a.Id);
                            // A null code becomes an empty string so the dictionary lookup cannot
                            // throw.
                            string code = a.Code?.ToString() ?? "";
                            decimal bd = 0, bc = 0;
                            if (ibA.ContainsKey(code)) { bd = ibA[code].Item1; bc = ibA[code].Item2; }
                            else if ((int)a.Direction == 1) { bd = 10000m; } else { bc = 10000m; }
                            balances.Add((aid, bd, bc));
                        }
                        foreach (var b in balances)
                        {
                            // One row per leaf account is written, including accounts whose
                            // opening debit and credit are both zero.
                            conn.Execute(
                                @"INSERT INTO FS_OpeningBalance (AccountId, Year, Period, OpeningDebit, OpeningCredit)
                                VALUES (@aid, @y, 1, @d, @c)",
                                new { aid = b.Item1, y = yearStr, d = b.Item2, c = b.Item3 }, tx);
                        }
                        // The opening voucher number is OB, then the year, then 0001. It is dated
                        // January 1st, and its created time is set to that same date.
                        var obVoucherNo = $"OB{yearStr}0001";
                        var obDate = new DateTime(year, 1, 1);
                        // Status 3 matters here. Every later balance query filters on Status=3, so
                        // the opening amounts count toward the closing sums and the refreshed
                        // balances.
                        var obId = conn.ExecuteScalar<int>(
                            @"INSERT INTO FS_Vouchers (VoucherNo, VoucherDate, VoucherType, Summary, Status, CreatedBy, CreatedAt)
                            VALUES (@no, @dt, '记', '期初余额', 3, 'system', @dt);
                            SELECT last_insert_rowid();",
                            new { no = obVoucherNo, dt = obDate.ToString("yyyy-MM-dd") }, tx);

                        var obEntries = new List<(int, decimal, decimal, string)>();
                        foreach (var bal in balances)
                        {
                            // Accounts with no opening amount on either side are left out of the
                            // opening voucher.
                            if (bal.Item2 > 0 || bal.Item3 > 0)
                                obEntries.Add((bal.Item1, bal.Item2, bal.Item3, "期初余额"));
                        }
                        var totalDUnbalanced = obEntries.Sum(e => e.Item2);
                        var totalCUnbalanced = obEntries.Sum(e => e.Item3);
                        // Any imbalance in the opening table is plugged into retained earnings on
                        // the opposite side. For example, total debits of 1000 against credits of
                        // 900 give diff 100, which adds a 100 credit line to retainedId so the
                        // voucher balances.
                        var diff = totalDUnbalanced - totalCUnbalanced;
                        if (diff > 0)
                            obEntries.Add((retainedId, 0, diff, "期初余额"));
                        else if (diff < 0)
                            obEntries.Add((retainedId, -diff, 0, "期初余额"));

                        foreach (var e in obEntries)
                        {
                            conn.Execute(
                                @"INSERT INTO FS_VoucherEntries (VoucherId, AccountId, Summary, Debit, Credit)
                                VALUES (@vid, @aid, @s, @d, @c)",
                                new { vid = obId, aid = e.Item1, s = e.Item4, d = e.Item2, c = e.Item3 }, tx);
                        }

                        // 8. 凭证（每月100+张，截至当月）
                        var customers = custNames;
                        var suppliers = suppNames;
                        // vNo runs across all months of the year. It also advances for vouchers
                        // that are later skipped, so posted voucher numbers can have gaps.
                        var vNo = 1;
                        var vCount = 0;
                        // These lists collect cash and bank movements while vouchers are posted.
                        // They are written as journals only after all months are done, sorted by
                        // date.
                        var cashEntries = new List<(DateTime, string, decimal, decimal)>();
                        var bankEntries = new List<(DateTime, string, string, decimal, decimal)>();
                        var recPayList = new List<object>();
                        // Running balances start at the opening amounts of the cash and bank
                        // accounts. They are used only to reject vouchers that would overdraw one
                        // of these accounts.
                        var curCashBal = 50000m;
                        var curPettyBal = 10000m;
                        _curIcbcBal = 800000m;
                        _curCcbBal = 700000m;
                        _curBocBal = 200000m;
                        _curAbcBal = 150000m;

                        var start = new DateTime(DateTime.Now.Year, 1, 1);
                        var end = DateTime.Now;
                        // Counts the months from January through the current month inclusive. For
                        // example, a run in March gives (0 × 12) + 3 − 1 + 1 = 3 months.
                        var totalMonths = (end.Year - start.Year) * 12 + end.Month - start.Month + 1;

                        for (var m = 0; m < totalMonths; m++)
                        {
                            var monthDate = start.AddMonths(m);
                            var y = monthDate.Year;
                            var mo = monthDate.Month;
                            var daysInM = DateTime.DaysInMonth(y, mo);
                            // In the current month, days are drawn only up to today so no voucher
                            // is dated in the future. Earlier months use their full length.
                            var maxDay = (mo == end.Month && y == end.Year) ? end.Day : daysInM;
                            // Random.Next excludes its upper bound, so each month plans between
                            // 100 and 130 vouchers.
                            var vpm = 100 + rnd.Next(0, 31);

                            // dayPool spreads vouchers over different days. Once every day of the
                            // month has been used, duplicates are accepted.
                            var dayPool = new HashSet<int>();
                            for (var vc = 0; vc < vpm; vc++)
                            {
                                var attempts = 0;
                                var day = 0;
                                do
                                {
                                    day = rnd.Next(1, maxDay + 1);
                                    attempts++;
                                } while (dayPool.Contains(day) && attempts < 20 && dayPool.Count < maxDay);
                                if (dayPool.Count < maxDay) dayPool.Add(day);
                                var date = new DateTime(y, mo, day);
                                // The number is PZ, then the four-digit year, the two-digit month
                                // and vNo padded to at least four digits. For example, month 3
                                // with vNo 215 gives PZ, the year, 03 and 0215.
                                var vNo2 = $"PZ{y}{mo:D2}{vNo:D4}";
                                vNo++;

                                var entries = new List<(int, decimal, decimal, string)>();
                                string dir = "";
                                // The amount is a whole number from 1000 to 99999 plus a random
                                // fraction, rounded to two decimals. For example, 10000 + 0.456
                                // gives 10000.46.
                                decimal amt = Math.Round((decimal)rnd.Next(1000, 100000) + (decimal)rnd.NextDouble(), 2);

                                // Random.Next(12) yields 0 to 11, one value for each case below.
                                var scene = rnd.Next(12);
                                // A customer and a supplier index are drawn for every voucher,
                                // whether or not the chosen scenario uses them.
                                int custIdx = rnd.Next(customers.Length);
                                int suppIdx = rnd.Next(suppliers.Length);
                                // Output tax at 13% of the amount. For example, an amount of
                                // 10000.00 gives tax of 1300.00.
                                decimal tax = Math.Round(amt * 0.13m, 2);

                                switch (scene)
                                {
                                    // A cash sale is recorded as bank debit amt + tax, revenue
                                    // credit amt and tax-payable credit tax. With amt 10000 that
                                    // is 11300 = 10000 + 1300. A receivable row marked fully paid
                                    // is also recorded.
                                    case 0:
                                    {
                                        dir = "销售商品给" + customers[custIdx];
                                        if (revenueId > 0 && _bankIcbcId > 0)
                                        {
                                            entries.Add((_bankIcbcId, amt + tax, 0, dir));
                                            entries.Add((revenueId, 0, amt, dir));
                                            if (taxPayId > 0)
                                                entries.Add((taxPayId, 0, tax, dir));
                                        }
                                        recPayList.Add(new { Type = "1", TargetId = custIdx + 1, TargetName = customers[custIdx], Amount = amt + tax, Paid = amt + tax, Balance = 0, DueDate = date.AddDays(30).ToString("yyyy-MM-dd"), Status = 1, CreatedAt = date.ToString("yyyy-MM-dd") });
                                        break;
                                    }
                                    // A credit sale puts amt + tax on receivables instead of the
                                    // bank. It also records an unpaid receivable row due 60 days
                                    // after the voucher date.
                                    case 1:
                                    {
                                        dir = "赊销商品给" + customers[custIdx];
                                        if (revenueId > 0 && receivableId > 0)
                                        {
                                            entries.Add((receivableId, amt + tax, 0, dir));
                                            entries.Add((revenueId, 0, amt, dir));
                                            if (taxPayId > 0)
                                                entries.Add((taxPayId, 0, tax, dir));
                                        }
                                        recPayList.Add(new { Type = "1", TargetId = custIdx + 1, TargetName = customers[custIdx], Amount = amt + tax, Paid = 0, Balance = amt + tax, DueDate = date.AddDays(60).ToString("yyyy-MM-dd"), Status = 0, CreatedAt = date.ToString("yyyy-MM-dd") });
                                        break;
                                    }
                                    // A cash purchase debits materials and credits the account id
                                    // that GetFromBank returns as Item1. No entries are added when
                                    // that id is not positive.
                                    case 2:
                                    {
                                        dir = "向" + suppliers[suppIdx] + "采购原材料付款";
                                        var fid = GetFromBank(amt, ref _bankIcbcId);
                                        if (purchaseId > 0 && fid.Item1 > 0)
                                        {
                                            entries.Add((purchaseId, amt, 0, dir));
                                            entries.Add((fid.Item1, 0, amt, dir));
                                        }
                                        break;
                                    }
                                    // A credit purchase debits materials and credits payables. It
                                    // also records an unpaid payable row due 30 days after the
                                    // voucher date.
                                    case 3:
                                    {
                                        dir = "向" + suppliers[suppIdx] + "赊购原材料";
                                        if (purchaseId > 0 && payableId > 0)
                                        {
                                            entries.Add((purchaseId, amt, 0, dir));
                                            entries.Add((payableId, 0, amt, dir));
                                        }
                                        recPayList.Add(new { Type = "2", TargetId = suppIdx + 1, TargetName = suppliers[suppIdx], Amount = amt, Paid = 0, Balance = amt, DueDate = date.AddDays(30).ToString("yyyy-MM-dd"), Status = 0, CreatedAt = date.ToString("yyyy-MM-dd") });
                                        break;
                                    }
                                    // Collecting from a customer moves amt from receivables into
                                    // the bank account held in _bankIcbcId.
                                    case 4:
                                    {
                                        dir = "收到" + customers[custIdx] + "货款";
                                        if (receivableId > 0 && _bankIcbcId > 0)
                                        {
                                            entries.Add((_bankIcbcId, amt, 0, dir));
                                            entries.Add((receivableId, 0, amt, dir));
                                        }
                                        break;
                                    }
                                    // Paying a supplier debits payables and credits the account id
                                    // returned by GetFromBank for the amount.
                                    case 5:
                                    {
                                        dir = "支付" + suppliers[suppIdx] + "货款";
                                        var fid = GetFromBank(amt, ref _bankIcbcId);
                                        if (payableId > 0 && fid.Item1 > 0)
                                        {
                                            entries.Add((payableId, amt, 0, dir));
                                            entries.Add((fid.Item1, 0, amt, dir));
                                        }
                                        break;
                                    }
                                    // The payroll accrual is three times the amount, split
                                    // 60/20/20 across management, selling and production costs.
                                    // With amt 10000, gross is 30000, which splits into 18000,
                                    // 6000 and 6000 against a 30000 payroll credit.
                                    case 6:
                                    {
                                        dir = "计提本月工资";
                                        var gross = Math.Round(amt * 3m, 2);
                                        if (mgmtId > 0 && payrollId > 0)
                                        {
                                            entries.Add((mgmtId, gross * 0.6m, 0, dir));
                                            entries.Add((sellingId, gross * 0.2m, 0, dir));
                                            entries.Add((productionId, gross * 0.2m, 0, dir));
                                            entries.Add((payrollId, 0, gross, dir));
                                        }
                                        break;
                                    }
                                    // The salary payment is 2.5 times the amount. 5% is withheld
                                    // to tax payable and the rest is paid from a bank. For
                                    // example, amt 10000 gives gross 25000, tax 1250 and a net
                                    // payment of 23750.
                                    case 7:
                                    {
                                        dir = "支付上月工资";
                                        var gross = Math.Round(amt * 2.5m, 2);
                                        var tPer = Math.Round(gross * 0.05m, 2);
                                        var net = gross - tPer;
                                        var bFid = GetFromBank(net, ref _bankIcbcId).Item1;
                                        if (payrollId > 0 && bFid > 0 && taxPayId > 0)
                                        {
                                            entries.Add((payrollId, gross, 0, dir));
                                            entries.Add((bFid, 0, net, dir));
                                            entries.Add((taxPayId, 0, tPer, dir));
                                        }
                                        break;
                                    }
                                    // Depreciation is half the amount, split 70/30 between
                                    // overhead and management. For example, amt 10000 gives 5000,
                                    // debited as 3500 and 1500, against a 5000 credit to
                                    // accumulated depreciation.
                                    case 8:
                                    {
                                        dir = "计提本月折旧";
                                        var dep = Math.Round(amt * 0.5m, 2);
                                        if (accumDepreId > 0 && overheadId > 0 && mgmtId > 0)
                                        {
                                            entries.Add((overheadId, dep * 0.7m, 0, dir));
                                            entries.Add((mgmtId, dep * 0.3m, 0, dir));
                                            entries.Add((accumDepreId, 0, dep, dir));
                                        }
                                        break;
                                    }
                                    // Amortisation is a tenth of the amount. For example, amt
                                    // 10000 charges 1000 to management and credits accumulated
                                    // amortisation.
                                    case 9:
                                    {
                                        dir = "无形资产摊销";
                                        var amort = Math.Round(amt * 0.1m, 2);
                                        if (amortId > 0 && mgmtId > 0)
                                        {
                                            entries.Add((mgmtId, amort, 0, dir));
                                            entries.Add((amortId, 0, amort, dir));
                                        }
                                        break;
                                    }
                                    case 10:
                                    {
                                        // A coin flip chooses between borrowing five times the
                                        // amount into the bank and repaying twice the amount from
                                        // GetFromBank's account. With amt 10000 that means
                                        // borrowing 50000 or repaying 20000.
                                        if (rnd.Next(2) == 0)
                                        {
                                            dir = "向银行借入短期借款";
                                            if (shortLoanId > 0 && _bankIcbcId > 0)
                                            {
                                                var la = Math.Round(amt * 5m, 2);
                                                entries.Add((_bankIcbcId, la, 0, dir));
                                                entries.Add((shortLoanId, 0, la, dir));
                                            }
                                        }
                                        else
                                        {
                                            dir = "归还短期借款";
                                            var la = Math.Round(amt * 2m, 2);
                                            var fid = GetFromBank(la, ref _bankIcbcId).Item1;
                                            if (shortLoanId > 0 && fid > 0)
                                            {
                                                entries.Add((shortLoanId, la, 0, dir));
                                                entries.Add((fid, 0, la, dir));
                                            }
                                        }
                                        break;
                                    }
                                    case 11:
                                    {
                                        var subjs = new string[] { "办公费", "差旅费", "水电费", "通讯费", "广告费", "业务招待费" };
                                        var sub = subjs[rnd.Next(subjs.Length)];
                                        dir = "支付" + sub;
                                        // Advertising and travel go to selling expense, and every
                                        // other expense type goes to management expense.
                                        var eId = sub == "广告费" ? sellingId : (sub == "差旅费" ? sellingId : mgmtId);
                                        int sId;
                                        // Expenses of at most 5000 are paid in cash when the
                                        // tracked cash balance covers them. Otherwise the paying
                                        // account comes from GetFromBank.
                                        if (amt <= 5000 && smallId > 0 && curCashBal >= amt)
                                        {
                                            sId = smallId;
                                        }
                                        else
                                        {
                                            var fid = GetFromBank(amt, ref _bankIcbcId);
                                            sId = fid.Item1;
                                        }
                                        if (eId > 0 && sId > 0)
                                        {
                                            entries.Add((eId, amt, 0, dir));
                                            entries.Add((sId, 0, amt, dir));
                                        }
                                        break;
                                    }
                                }

                                // A scenario whose accounts were missing produces no entries. Its
                                // voucher is skipped, but vNo has already advanced.
                                if (entries.Count == 0) continue;

                                bool skip = false;
                                // Every line is checked against the tracked cash and bank balances
                                // before any balance is changed. One overdraft rejects the whole
                                // voucher, so the tracked balances never go below zero. For
                                // example, a 60000 credit to cash with 50000 tracked is refused.
                                foreach (var e in entries)
                                {
                                    int eid = e.Item1;
                                    decimal eD = e.Item2;
                                    decimal eC = e.Item3;
                                    decimal net = eD - eC;
                                    if (eid == smallId && curCashBal + net < 0) { skip = true; break; }
                                    if (eid == pettyId && curPettyBal + net < 0) { skip = true; break; }
                                    if (eid == _bankIcbcId && _curIcbcBal + net < 0) { skip = true; break; }
                                    if (eid == _bankCcbId && _curCcbBal + net < 0) { skip = true; break; }
                                    if (eid == _bankBocId && _curBocBal + net < 0) { skip = true; break; }
                                    if (eid == _bankAbcId && _curAbcBal + net < 0) { skip = true; break; }
                                }
                                if (skip) continue;

                                // Balances are applied only after the whole voucher has passed the
                                // check, so the tracked balances always match what is posted.
                                foreach (var e in entries)
                                {
                                    int eid = e.Item1;
                                    decimal eD = e.Item2;
                                    decimal eC = e.Item3;
                                    decimal net = eD - eC;
                                    if (eid == smallId) curCashBal += net;
                                    if (eid == pettyId) curPettyBal += net;
                                    if (eid == _bankIcbcId) _curIcbcBal += net;
                                    if (eid == _bankCcbId) _curCcbBal += net;
                                    if (eid == _bankBocId) _curBocBal += net;
                                    if (eid == _bankAbcId) _curAbcBal += net;
                                }

                                decimal totalD = 0, totalC = 0;
                                foreach (var e in entries) { totalD += e.Item2; totalC += e.Item3; }
                                var gapVal = totalD - totalC;
                                // When debits and credits differ by more than a cent, the last
                                // line absorbs the gap. This keeps the voucher within the one-cent
                                // tolerance used below.
                                if (Math.Abs(gapVal) > 0.01m)
                                {
                                    var last = entries[entries.Count - 1];
                                    if (gapVal > 0)
                                        entries[entries.Count - 1] = (last.Item1, last.Item2, last.Item3 + gapVal, last.Item4);
                                    else
                                        entries[entries.Count - 1] = (last.Item1, last.Item2 - gapVal, last.Item3, last.Item4);
                                    totalC += gapVal;
                                }
                                // A voucher still out by more than a cent is not posted.
                                if (Math.Abs(totalD - totalC) > 0.01m) continue;

                                // Business vouchers are stored as posted (status 3) with their
                                // posting date equal to the voucher date. Because of that, the
                                // month-end query below counts them immediately.
                                int id = conn.ExecuteScalar<int>(
                                    @"INSERT INTO FS_Vouchers (VoucherNo, VoucherDate, VoucherType, Summary, TotalDebit, TotalCredit, Status, CreatedBy, PostedAt)
                                    VALUES (@no, @date, '记账', @sum, @td, @tc, 3, 'admin', @date);
                                    SELECT last_insert_rowid();",
                                    new { no = vNo2, date = date.ToString("yyyy-MM-dd"), sum = dir, td = totalD, tc = totalC }, tx);
                                vCount++;

                                foreach (var e in entries)
                                {
                                    var eid = e.Item1;
                                    var ed = e.Item2;
                                    var ec = e.Item3;
                                    var es = e.Item4;
                                    conn.Execute(
                                        @"INSERT INTO FS_VoucherEntries (VoucherId, AccountId, Summary, Debit, Credit)
                                        VALUES (@vid, @aid, @sum, @d, @c)",
                                        new { vid = id, aid = eid, sum = es, d = ed, c = ec }, tx);

                                    // Each cash line is copied to the cash journal list. A line
                                    // with both a debit and a credit would produce two journal
                                    // rows.
                                    if (eid == cashId || eid == smallId)
                                    {
                                        if (ed > 0) cashEntries.Add((date, dir, ed, 0));
                                        if (ec > 0) cashEntries.Add((date, dir, 0, ec));
                                    }
                                    // Each of the four bank accounts gets its own label in the
                                    // bank journal list. The Id > 0 test stops a missing account
                                    // (Id 0) from matching anything.
                                    if (eid == _bankIcbcId && _bankIcbcId > 0)
                                    {
                                        if (ed > 0) bankEntries.Add((date, "工商银行", dir, ed, 0));
                                        if (ec > 0) bankEntries.Add((date, "工商银行", dir, 0, ec));
                                    }
                                    if (eid == _bankCcbId && _bankCcbId > 0)
                                    {
                                        if (ed > 0) bankEntries.Add((date, "建设银行", dir, ed, 0));
                                        if (ec > 0) bankEntries.Add((date, "建设银行", dir, 0, ec));
                                    }
                                    if (eid == _bankBocId && _bankBocId > 0)
                                    {
                                        if (ed > 0) bankEntries.Add((date, "中国银行", dir, ed, 0));
                                        if (ec > 0) bankEntries.Add((date, "中国银行", dir, 0, ec));
                                    }
                                    if (eid == _bankAbcId && _bankAbcId > 0)
                                    {
                                        if (ed > 0) bankEntries.Add((date, "农业银行", dir, ed, 0));
                                        if (ec > 0) bankEntries.Add((date, "农业银行", dir, 0, ec));
                                    }
                                }
                            }

                            // 月结
                            if (m < totalMonths - 1 || end.Day >= 28)
                            {
                                // Closing is dated the 28th, or today if that is earlier. Vouchers
                                // dated after the 28th are not included in this close and fall
                                // into the next month's cumulative sum.
                                var closeDate = new DateTime(y, mo, Math.Min(28, maxDay)).ToString("yyyy-MM-dd");
                                var closeVNo = $"PZ{y}{mo:D2}{vNo:D4}";
                                vNo++;
                                var closeEntries = new List<(int, decimal, decimal, string)>();
                                // The revenue balance is cumulative up to the close date. Earlier
                                // closing vouchers already debited revenue, so the sum yields only
                                // the revenue not yet closed. For example, 30000 earned with 20000
                                // already closed leaves 10000.
                                decimal revenueBal = conn.ExecuteScalar<decimal>(
                                    "SELECT COALESCE(SUM(ve.Credit-ve.Debit),0) FROM FS_VoucherEntries ve JOIN FS_Vouchers v ON ve.VoucherId=v.Id WHERE ve.AccountId=@aid AND v.Status=3 AND v.VoucherDate<=@d",
                                    new { aid = revenueId, d = closeDate }, tx);
                                // Only a positive net credit on revenue is closed. The revenue is
                                // debited and the same amount is credited to retained earnings.
                                if (Math.Abs(revenueBal) > 0.01m && revenueBal > 0)
                                {
                                    closeEntries.Add((revenueId, revenueBal, 0, "结转收入"));
                                    closeEntries.Add((retainedId, 0, revenueBal, "结转收入"));
                                }
                                decimal expenseBal = conn.ExecuteScalar<decimal>(
                                    "SELECT COALESCE(SUM(ve.Debit-ve.Credit),0) FROM FS_VoucherEntries ve JOIN FS_Vouchers v ON ve.VoucherId=v.Id WHERE ve.AccountId IN (SELECT Id FROM FS_Accounts WHERE Type=5) AND v.Status=3 AND v.VoucherDate<=@d",
                                    new { d = closeDate }, tx);
                                // No closing voucher is written when there is nothing to close,
                                // but its voucher number has already been consumed.
                                if (closeEntries.Count > 0)
                                {
                                    decimal closeD = 0, closeC = 0;
                                    foreach (var e in closeEntries) { closeD += e.Item2; closeC += e.Item3; }
                                    var closeGap = closeD - closeC;
                                    // Any gap of more than a cent is credited to retained earnings
                                    // as a balancing line.
                                    if (Math.Abs(closeGap) > 0.01m)
                                        closeEntries.Add((retainedId, 0, closeGap, "平衡"));
                                    // The closing voucher gets type 结转 and status 3. Its revenue
                                    // debit therefore reduces the revenue sums of every later
                                    // close.
                                    var closeId = conn.ExecuteScalar<int>(
                                        @"INSERT INTO FS_Vouchers (VoucherNo, VoucherDate, VoucherType, Summary, TotalDebit, TotalCredit, Status, CreatedBy, PostedAt)
                                        VALUES (@no, @date, '结转', '月末结转损益', @td, @tc, 3, 'admin', @date);
                                        SELECT last_insert_rowid();",
                                        new { no = closeVNo, date = closeDate, td = closeD, tc = closeC }, tx);
                                    vCount++;
                                    foreach (var e in closeEntries)
                                    {
                                        conn.Execute(
                                            @"INSERT INTO FS_VoucherEntries (VoucherId, AccountId, Summary, Debit, Credit) VALUES (@vid, @aid, @s, @d, @c)",
                                            new { vid = closeId, aid = e.Item1, s = e.Item4, d = e.Item2, c = e.Item3 }, tx);
                                    }
                                }
                            }
                        }

                        // Cash journal
                        var cashBal = 50000m;
                        // Cash movements are replayed in date order from the 50000 opening figure.
                        // OrderBy is stable, so lines on the same date keep the order in which
                        // they were posted.
                        foreach (var c in cashEntries.OrderBy(c => c.Item1))
                        {
                            cashBal += c.Item3 - c.Item4;
                            // The running journal balance is held at zero rather than shown
                            // negative.
                            if (cashBal < 0) cashBal = 0;
                            // All rows of one day share the journal number CJ followed by the date
                            // in yyyyMMdd form. The rows are booked against the small-cash id, or
                            // the cash id when that one is 0.
                            conn.Execute(
                                @"INSERT INTO FS_CashJournal (VoucherNo, VoucherDate, AccountId, Summary, Receipt, Payment, Balance)
                                VALUES (@no, @date, @aid, @sum, @r, @p, @bal)",
                                new { no = $"CJ{c.Item1:yyyyMMdd}", date = c.Item1.ToString("yyyy-MM-dd"), aid = (smallId > 0 ? smallId : cashId), sum = c.Item2, r = c.Item3, p = c.Item4, bal = cashBal }, tx);
                        }

                        // 银行日记账
                        var icbcBalJ = 800000m;
                        var ccbBalJ = 700000m;
                        var bocBalJ = 200000m;
                        var abcBalJ = 150000m;
                        foreach (var b in bankEntries.OrderBy(b => b.Item1))
                        {
                            var aid = 0;
                            var bal = 0m;
                            // The label stored with each movement selects which bank's running
                            // balance and account id to use. A negative running balance is held at
                            // zero.
                            if (b.Item2 == "工商银行") { icbcBalJ += b.Item4 - b.Item5; if (icbcBalJ < 0) icbcBalJ = 0; aid = _bankIcbcId; bal = icbcBalJ; }
                            else if (b.Item2 == "建设银行") { ccbBalJ += b.Item4 - b.Item5; if (ccbBalJ < 0) ccbBalJ = 0; aid = _bankCcbId; bal = ccbBalJ; }
                            else if (b.Item2 == "中国银行") { bocBalJ += b.Item4 - b.Item5; if (bocBalJ < 0) bocBalJ = 0; aid = _bankBocId; bal = bocBalJ; }
                            else if (b.Item2 == "农业银行") { abcBalJ += b.Item4 - b.Item5; if (abcBalJ < 0) abcBalJ = 0; aid = _bankAbcId; bal = abcBalJ; }
                            // Movements whose bank account id is 0 are not written to the journal.
                            if (aid > 0)
                            {
                                conn.Execute(
                                    @"INSERT INTO FS_BankJournal (VoucherNo, VoucherDate, BankAccount, AccountId, Summary, Deposit, Withdrawal, Balance)
                                    VALUES (@no, @date, @ba, @aid, @sum, @d, @w, @bal)",
                                    new { no = $"BJ{b.Item1:yyyyMMdd}", date = b.Item1.ToString("yyyy-MM-dd"), ba = b.Item2, aid = aid, sum = b.Item3, d = b.Item4, w = b.Item5, bal = bal }, tx);
                            }
                        }

                        // 应收应付
                        foreach (dynamic r in recPayList)
                        {
                            // The receivable and payable rows are stored without a voucher link.
                            // Their values come back from the anonymous objects through dynamic
                            // access and casts.
                            conn.Execute(
                                @"INSERT INTO FS_ReceivablePayable (Type, TargetId, TargetName, VoucherId, Amount, Paid, Balance, DueDate, Status, CreatedAt)
                                VALUES (@t, @tid, @tn, NULL, @amt, @paid, @bal, @dd, @st, @ca)",
                                new
                                {
                                    t = (string)r.Type,
                                    tid = (int)r.TargetId,
                                    tn = (string)r.TargetName,
                                    amt = (decimal)r.Amount,
                                    paid = (decimal)r.Paid,
                                    bal = (decimal)r.Balance,
                                    dd = (string)r.DueDate,
                                    st = (int)r.Status,
                                    ca = (string)r.CreatedAt
                                }, tx);
                        }

                        // 刷新科目余额
                        foreach (var a in allAccounts)
                        {
                            int aid = Convert.ToInt32(a.Id);
                            string code = a.Code?.ToString() ?? "";
                            // Debits minus credits over posted vouchers. COALESCE returns 0 for
                            // accounts with no lines.
                            var bal = conn.ExecuteScalar<decimal>(
                                @"
                                SELECT COALESCE(SUM(ve.Debit),0) - COALESCE(SUM(ve.Credit),0)
                                FROM FS_VoucherEntries ve
                                JOIN FS_Vouchers v ON ve.VoucherId = v.Id
                                WHERE ve.AccountId=@aid AND v.Status=3", new { aid }, tx);

                            var dir = (int)a.Direction;
                            // Credit-normal accounts (Direction 2) have the sign flipped so their
                            // balance reads positive. For example, 500000 of credits shows as
                            // 500000 rather than −500000.
                            if (dir == 2) bal = -bal;

                            // Cash and bank accounts (codes starting 1001 or 1002) never show a
                            // negative balance.
                            if (code.StartsWith("1001") || code.StartsWith("1002"))
                                if (bal < 0) bal = 0;

                            conn.Execute("UPDATE FS_Accounts SET Balance=@b WHERE Id=@id",
                                new { b = bal, id = aid }, tx);
                        }

                        // Top-level balances come from the lines of the account itself plus its
                        // direct children. This works because the children are all level 2.
                        var ups = conn.Query("SELECT Id FROM FS_Accounts WHERE Level=1", null, tx).ToList();
                        foreach (var p in ups)
                        {
                            int pid = Convert.ToInt32(p.Id);
                            // Each line is signed by the direction of its own account rather than
                            // the parent's. For example, a debit-normal child contributes debit
                            // minus credit even when the parent is credit-normal.
                            var sum = conn.ExecuteScalar<decimal>(
                                @"SELECT COALESCE(SUM(CASE WHEN a.Direction=1 THEN ve.Debit-ve.Credit ELSE ve.Credit-ve.Debit END),0)
                                FROM FS_VoucherEntries ve JOIN FS_Vouchers v ON ve.VoucherId=v.Id
                                JOIN FS_Accounts a ON ve.AccountId=a.Id
                                WHERE (a.Id=@pid OR a.ParentId=@pid) AND v.Status=3", new { pid }, tx);
                            conn.Execute("UPDATE FS_Accounts SET Balance=@b WHERE Id=@id", new { b = sum, id = pid }, tx);
                        }

                        // The commit happens only after all inserts and balance updates succeed.
                        // Any exception reaches the catch block, which rolls back and rethrows.
                        tx.Commit();
                        return vCount;
                    }
                    catch { tx.Rollback(); throw; }
                }
            }
        }
    }
}
