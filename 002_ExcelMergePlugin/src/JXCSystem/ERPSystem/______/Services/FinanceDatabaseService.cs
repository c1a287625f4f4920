/*
 * Keeps a local SQLite database for a finance module and gives the rest of the program one shared
 * entry point to it. The lazily created singleton picks the database file path in its constructor,
 * then runs Initialize once. Initialize turns on WAL, creates or patches every table and seeds the
 * default chart of accounts, ledger and admin user. After that, the query helpers, the ledger and
 * account methods and the backup each open a fresh pooled connection per call and dispose it when
 * done. The connection string is built once in the constructor and is the only state the instance
 * methods share.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Dapper;
using JXCSystem.ERPSystem.Utils;

namespace JXCSystem.ERPSystem.财务软件系统.Services
{
    /// <summary>
    /// 独立财务数据库服务 (SQLite)
    /// </summary>
    public partial class FinanceDatabaseService
    {
        /// <summary>
        /// Holds the single instance; it is written only inside the locked block of Instance, after
        /// a null check.
        /// </summary>
        private static FinanceDatabaseService _instance;
        /// <summary>
        /// Built once in the constructor; every connection this class opens uses it, except the
        /// backup target.
        /// </summary>
        private readonly string _connectionString;

        public static FinanceDatabaseService Instance
        {
            get
            {
                // The first unlocked check lets later calls return at once without taking the
                // lock.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        // Checked again under the lock so that two threads racing past the first
                        // check still produce only one instance.
                        if (_instance == null)
                        {
                            _instance = new FinanceDatabaseService();
                            // Initialize runs exactly once, right after construction. Any
                            // exception it throws is swallowed here, so Instance still returns the
                            // object whether or not the schema and seed data were created.
                            try { _instance.Initialize(); } catch { }
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Private, so the only way to get an instance is the Instance property, which also runs
        /// Initialize.
        /// </summary>
        private FinanceDatabaseService()
        {
            // 数据库文件路径: %LOCALAPPDATA%/JXCSystem/finance_data.db
            string dbFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JXCSystem", "finance_data.db");

            // Creates the folder under LocalApplicationData if it is missing, because SQLite can
            // create the database file but not its parent directory.
            string dir = Path.GetDirectoryName(dbFilePath);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Pooling with up to 50 connections makes the open-per-call pattern of the helpers
            // below cheap, since disposed connections go back to the pool.
            _connectionString = $"Data Source={dbFilePath};Version=3;Pooling=True;Max Pool Size=50;";
            
            // Ensure native SQLite interop is loadable by setting the native library directory
            try
            {
                // This runs in the constructor, before Instance calls Initialize, so it happens
                // before this class opens its first connection.
                string assemblyDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                // Chooses the folder from the bitness of the running process: "x64" for a 64-bit
                // process, "x86" otherwise.
                string archSubDir = Environment.Is64BitProcess ? "x64" : "x86";
                // The environment variable is set only when SQLite.Interop.dll is actually present
                // in that subfolder. Otherwise nothing is changed, and any exception from the path
                // lookups is ignored.
                if (File.Exists(Path.Combine(assemblyDir, archSubDir, "SQLite.Interop.dll")))
                    Environment.SetEnvironmentVariable("SQLite_NativeLibraryDirectory", Path.Combine(assemblyDir, archSubDir));
            }
            catch { }
        }

        /// <summary>
        /// 获取SQLite连接
        /// </summary>
        public SQLiteConnection GetConnection()
        {
            // Returns an unopened connection that the caller owns: it must call Open and dispose
            // it.
            return new SQLiteConnection(_connectionString);
        }

        /// <summary>
        /// 初始化独立数据库（创建表结构和默认数据）
        /// 幂等操作：数据已存在时不会重复创建
        /// </summary>
        public void Initialize()
        {
            // Wraps any failure in an exception whose message starts with "财务数据库初始化失败: " and keeps
            // the original as the inner exception.
            try
            {
                using (var conn = GetConnection())
                {
                    conn.Open();
                    // WAL journal mode is stored in the database file itself, so it stays on for
                    // later connections. It lets readers keep going while one writer is active.
                    conn.Execute("PRAGMA journal_mode=WAL;");
                    // synchronous applies only to the current connection. NORMAL does fewer syncs
                    // than FULL and is paired with WAL here.
                    conn.Execute("PRAGMA synchronous=NORMAL;");
                    // Tables must exist before seeding, because each seed step starts with a COUNT
                    // query on its table.
                    CreateTables(conn);
                    // This overload passes a null transaction, so each seed insert commits on its
                    // own. Unlike the public InitializeDefaultData(), nothing is rolled back if a
                    // later step fails.
                    InitializeDefaultData(conn);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("财务数据库初始化失败: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// 创建所有表
        /// </summary>
        private void CreateTables(IDbConnection conn)
        {
            // Each statement uses CREATE TABLE IF NOT EXISTS, so running it against an existing
            // database changes nothing. Existing tables keep their columns, which is why the ALTER
            // statements below are needed. Dates are stored as TEXT and money as DECIMAL(18,2).
            var tables = new[]
            {
                // 账套
                @"CREATE TABLE IF NOT EXISTS FS_Ledger (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Name TEXT NOT NULL,
                    StartDate TEXT,
                    FiscalYear TEXT,
                    Status INTEGER DEFAULT 1,
                    CreatedAt TEXT DEFAULT (datetime('now','localtime'))
                );",

                // 科目表
                @"CREATE TABLE IF NOT EXISTS FS_Accounts (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Code TEXT NOT NULL UNIQUE,
                    Name TEXT NOT NULL,
                    Type INTEGER NOT NULL DEFAULT 5,
                    ParentId INTEGER DEFAULT 0,
                    Level INTEGER DEFAULT 1,
                    IsLeaf INTEGER DEFAULT 1,
                    Direction INTEGER NOT NULL DEFAULT 1,
                    Balance DECIMAL(18,2) DEFAULT 0,
                    BankAccount TEXT,
                    Description TEXT
                );",

                // 期初余额（科目-年度期初）
                @"CREATE TABLE IF NOT EXISTS FS_OpeningBalance (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    AccountId INTEGER NOT NULL,
                    Year TEXT NOT NULL,
                    Period INTEGER DEFAULT 1,
                    OpeningDebit DECIMAL(18,2) DEFAULT 0,
                    OpeningCredit DECIMAL(18,2) DEFAULT 0,
                    CreatedAt TEXT DEFAULT (datetime('now','localtime'))
                );",

                // 客户档案
                @"CREATE TABLE IF NOT EXISTS FS_Customers (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Code TEXT NOT NULL UNIQUE,
                    Name TEXT NOT NULL,
                    ContactPerson TEXT,
                    Phone TEXT,
                    Email TEXT,
                    Address TEXT,
                    TaxNo TEXT,
                    BankName TEXT,
                    BankAccount TEXT,
                    CreditLimit DECIMAL(18,2) DEFAULT 0,
                    Balance DECIMAL(18,2) DEFAULT 0,
                    IsActive INTEGER DEFAULT 1,
                    CreatedAt TEXT DEFAULT (datetime('now','localtime'))
                );",

                // 供应商档案
                @"CREATE TABLE IF NOT EXISTS FS_Suppliers (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Code TEXT NOT NULL UNIQUE,
                    Name TEXT NOT NULL,
                    ContactPerson TEXT,
                    Phone TEXT,
                    Email TEXT,
                    Address TEXT,
                    TaxNo TEXT,
                    BankName TEXT,
                    BankAccount TEXT,
                    PayTerm INTEGER DEFAULT 0,
                    Balance DECIMAL(18,2) DEFAULT 0,
                    IsActive INTEGER DEFAULT 1,
                    CreatedAt TEXT DEFAULT (datetime('now','localtime'))
                );",

                // 凭证
                @"CREATE TABLE IF NOT EXISTS FS_Vouchers (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    VoucherNo TEXT NOT NULL UNIQUE,
                    VoucherDate TEXT NOT NULL,
                    VoucherType TEXT DEFAULT '记账',
                    Summary TEXT,
                    TotalDebit DECIMAL(18,2) DEFAULT 0,
                    TotalCredit DECIMAL(18,2) DEFAULT 0,
                    Status INTEGER DEFAULT 0,
                    CreatedBy TEXT,
                    ReviewedBy TEXT,
                    ApprovedBy TEXT,
                    CreatedAt TEXT DEFAULT (datetime('now','localtime')),
                    PostedAt TEXT
                );",

                // 凭证分录明细
                @"CREATE TABLE IF NOT EXISTS FS_VoucherEntries (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    VoucherId INTEGER NOT NULL,
                    AccountId INTEGER NOT NULL,
                    AuxType TEXT,
                    AuxId INTEGER,
                    Summary TEXT,
                    Debit DECIMAL(18,2) DEFAULT 0,
                    Credit DECIMAL(18,2) DEFAULT 0
                );",

                // 现金日记账
                @"CREATE TABLE IF NOT EXISTS FS_CashJournal (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    VoucherNo TEXT,
                    VoucherDate TEXT,
                    AccountId INTEGER NOT NULL,
                    Summary TEXT,
                    Receipt DECIMAL(18,2) DEFAULT 0,
                    Payment DECIMAL(18,2) DEFAULT 0,
                    Balance DECIMAL(18,2) DEFAULT 0,
                    CreatedAt TEXT DEFAULT (datetime('now','localtime'))
                );",

                // 银行日记账
                @"CREATE TABLE IF NOT EXISTS FS_BankJournal (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    VoucherNo TEXT,
                    VoucherDate TEXT,
                    BankAccount TEXT,
                    AccountId INTEGER NOT NULL,
                    Summary TEXT,
                    Deposit DECIMAL(18,2) DEFAULT 0,
                    Withdrawal DECIMAL(18,2) DEFAULT 0,
                    Balance DECIMAL(18,2) DEFAULT 0,
                    CreatedAt TEXT DEFAULT (datetime('now','localtime'))
                );",

                // 银行对账
                @"CREATE TABLE IF NOT EXISTS FS_BankReconciliation (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    BankAccount TEXT NOT NULL,
                    StatementDate TEXT,
                    BookBalance DECIMAL(18,2) DEFAULT 0,
                    BankBalance DECIMAL(18,2) DEFAULT 0,
                    DiffAmount DECIMAL(18,2) DEFAULT 0,
                    Status INTEGER DEFAULT 0,
                    CreatedAt TEXT DEFAULT (datetime('now','localtime'))
                );",

                // 系统用户
                @"CREATE TABLE IF NOT EXISTS FS_Users (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Username TEXT NOT NULL UNIQUE,
                    PasswordHash TEXT NOT NULL,
                    RealName TEXT,
                    Role TEXT DEFAULT 'Operator',
                    IsActive INTEGER DEFAULT 1,
                    CreatedAt TEXT DEFAULT (datetime('now','localtime'))
                );",

                // 辅助核算档案
                @"CREATE TABLE IF NOT EXISTS FS_Auxiliary (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Type TEXT NOT NULL,
                    Code TEXT,
                    Name TEXT,
                    IsActive INTEGER DEFAULT 1
                );",

                // 应收应付
                @"CREATE TABLE IF NOT EXISTS FS_ReceivablePayable (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Type TEXT NOT NULL,
                    TargetId INTEGER,
                    TargetName TEXT,
                    VoucherId INTEGER,
                    Amount DECIMAL(18,2) DEFAULT 0,
                    Paid DECIMAL(18,2) DEFAULT 0,
                    Balance DECIMAL(18,2) DEFAULT 0,
                    DueDate TEXT,
                    Status INTEGER DEFAULT 0,
                    CreatedAt TEXT DEFAULT (datetime('now','localtime'))
                );",
            };

            // Runs each statement in array order on the caller's connection. There are no foreign
            // keys, so the order does not matter.
            foreach (var sql in tables)
            {
                conn.Execute(sql);
            }

            // 兼容旧数据库：添加可能缺失的列
            try
            {
                // SQLite has no ADD COLUMN IF NOT EXISTS. The ALTER fails with a duplicate-column
                // error on any database that already has the column, including every newly created
                // one, and the catch absorbs that error.
                conn.Execute("ALTER TABLE FS_Accounts ADD COLUMN BankAccount TEXT");
            }
            catch { /* 列已存在，忽略 */ }

            // FS_Vouchers: 补 ReviewedBy (复核) / ApprovedBy (审核) 双字段
            try
            {
                // ReviewedBy and ApprovedBy are added in separate try blocks, so a database
                // missing only one of them still gets the other.
                conn.Execute("ALTER TABLE FS_Vouchers ADD COLUMN ReviewedBy TEXT");
            }
            catch { /* 列已存在，忽略 */ }
            try
            {
                conn.Execute("ALTER TABLE FS_Vouchers ADD COLUMN ApprovedBy TEXT");
            }
            catch { /* 列已存在，忽略 */ }
        }

        /// <summary>
        /// 初始化默认数据
        /// </summary>
        public void InitializeDefaultData()
        {
            // This public version runs all three seed steps on its own connection inside one
            // transaction. Either all the inserted defaults commit, or none do.
            using (var conn = GetConnection())
            {
                conn.Open();
                // The transaction is handed to each seed method so that its COUNT checks and
                // inserts run inside it.
                using (var tx = conn.BeginTransaction())
                {
                    try
                    {
                        SeedDefaultAccounts(conn, tx);
                        SeedDefaultLedger(conn, tx);
                        SeedDefaultUser(conn, tx);
                        tx.Commit();
                    }
                    catch
                    {
                        // Rolls back everything inserted so far, then rethrows so the caller sees
                        // the original error.
                        tx.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Used by Initialize on its already-open connection, with no transaction, in the order
        /// accounts, ledger, user.
        /// </summary>
        private void InitializeDefaultData(IDbConnection conn)
        {
            SeedDefaultAccounts(conn, null);
            SeedDefaultLedger(conn, null);
            SeedDefaultUser(conn, null);
        }

        /// <summary>
        /// 预置企业会计准则科目表
        /// </summary>
        private void SeedDefaultAccounts(IDbConnection conn, IDbTransaction tx)
        {
            // 幂等检查：已有科目时跳过
            if (conn.ExecuteScalar<int>("SELECT COUNT(1) FROM FS_Accounts", null, tx) > 0)
                return;

            // Anonymous objects whose property names match the @ parameters of the insert below.
            // Type groups are 1 asset, 2 liability, 3 equity, 4 cost and 5 profit and loss.
            // Direction is 1 for debit-normal and 2 for credit-normal, so the contra assets 1602
            // and 1702 carry 2. Within type 5, revenue and gain accounts such as 5001, 5703 and
            // 5902 carry 2 while expenses carry 1. All rows are top level (ParentId 0, Level 1,
            // IsLeaf 1) with a zero balance.
            var accounts = new[]
            {
                // 资产类 direction=1
                new { Code = "1001", Name = "库存现金", Type = 1, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "1002", Name = "银行存款", Type = 1, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "1012", Name = "其他货币资金", Type = 1, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "1101", Name = "交易性金融资产", Type = 1, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "1121", Name = "应收票据", Type = 1, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "1122", Name = "应收账款", Type = 1, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "1123", Name = "预付账款", Type = 1, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "1221", Name = "其他应收款", Type = 1, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "1401", Name = "材料采购", Type = 1, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "1402", Name = "在途物资", Type = 1, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "1403", Name = "原材料", Type = 1, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "1404", Name = "材料成本差异", Type = 1, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "1405", Name = "库存商品", Type = 1, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "1406", Name = "发出商品", Type = 1, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "1511", Name = "长期股权投资", Type = 1, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "1521", Name = "长期应收款", Type = 1, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "1601", Name = "固定资产", Type = 1, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "1602", Name = "累计折旧", Type = 1, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },
                new { Code = "1604", Name = "在建工程", Type = 1, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "1605", Name = "工程物资", Type = 1, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "1701", Name = "无形资产", Type = 1, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "1702", Name = "累计摊销", Type = 1, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },
                new { Code = "1801", Name = "长期待摊费用", Type = 1, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "1811", Name = "递延所得税资产", Type = 1, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },

                // 负债类 direction=2
                new { Code = "2001", Name = "短期借款", Type = 2, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },
                new { Code = "2201", Name = "应付票据", Type = 2, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },
                new { Code = "2202", Name = "应付账款", Type = 2, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },
                new { Code = "2203", Name = "预收账款", Type = 2, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },
                new { Code = "2211", Name = "应付职工薪酬", Type = 2, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },
                new { Code = "2221", Name = "应交税费", Type = 2, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },
                new { Code = "2231", Name = "应付利息", Type = 2, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },
                new { Code = "2232", Name = "应付股利", Type = 2, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },
                new { Code = "2241", Name = "其他应付款", Type = 2, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },
                new { Code = "2501", Name = "长期借款", Type = 2, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },
                new { Code = "2601", Name = "长期应付款", Type = 2, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },
                new { Code = "2801", Name = "递延收益", Type = 2, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },
                new { Code = "2901", Name = "递延所得税负债", Type = 2, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },

                // 所有者权益类 direction=2
                new { Code = "3001", Name = "实收资本", Type = 3, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },
                new { Code = "3002", Name = "资本公积", Type = 3, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },
                new { Code = "3101", Name = "盈余公积", Type = 3, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },
                new { Code = "3102", Name = "本年利润", Type = 3, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },
                new { Code = "3103", Name = "利润分配", Type = 3, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },
                new { Code = "3104", Name = "其他综合收益", Type = 3, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },

                // 成本类 direction=1
                new { Code = "4001", Name = "生产成本", Type = 4, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "4101", Name = "制造费用", Type = 4, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "4201", Name = "劳务成本", Type = 4, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },

                // 损益类
                // 收入类 direction=2
                new { Code = "5001", Name = "主营业务收入", Type = 5, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },
                new { Code = "5051", Name = "其他业务收入", Type = 5, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },
                new { Code = "5111", Name = "投资收益", Type = 5, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },
                new { Code = "5201", Name = "公允价值变动损益", Type = 5, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },
                new { Code = "5301", Name = "营业外收入", Type = 5, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },

                // 费用类 direction=1
                new { Code = "5401", Name = "主营业务成本", Type = 5, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "5402", Name = "其他业务成本", Type = 5, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "5403", Name = "税金及附加", Type = 5, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "5601", Name = "销售费用", Type = 5, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "5602", Name = "管理费用", Type = 5, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "5603", Name = "研发费用", Type = 5, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "5604", Name = "财务费用", Type = 5, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "5701", Name = "资产减值损失", Type = 5, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "5702", Name = "信用减值损失", Type = 5, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "5703", Name = "资产处置收益", Type = 5, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },
                new { Code = "5801", Name = "营业外支出", Type = 5, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "5901", Name = "所得税费用", Type = 5, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 1, Balance = 0m, Description = "" },
                new { Code = "5902", Name = "其他收益", Type = 5, ParentId = 0, Level = 1, IsLeaf = 1, Direction = 2, Balance = 0m, Description = "" },
            };

            // Dapper runs the INSERT once for each element when the parameter is a sequence, so
            // the whole array is inserted row by row. The COUNT check above skips all of this if
            // even one account already exists.
            conn.Execute(@"INSERT INTO FS_Accounts (Code, Name, Type, ParentId, Level, IsLeaf, Direction, Balance, Description)
                VALUES (@Code, @Name, @Type, @ParentId, @Level, @IsLeaf, @Direction, @Balance, @Description);", accounts, tx);
        }

        /// <summary>
        /// 初始化默认账套
        /// </summary>
        private void SeedDefaultLedger(IDbConnection conn, IDbTransaction tx)
        {
            // Seeds only when the ledger table is completely empty. A database with any ledger
            // row, even one with another status, gets no default ledger.
            if (conn.ExecuteScalar<int>("SELECT COUNT(1) FROM FS_Ledger", null, tx) > 0)
                return;

            // StartDate is January 1 of the current year as YYYY-MM-DD from date('now','start of
            // year'), and FiscalYear is the four-digit year from strftime('%Y'). Both use SQLite's
            // UTC 'now', because no 'localtime' modifier is given.
            conn.Execute(@"INSERT INTO FS_Ledger (Name, StartDate, FiscalYear, Status)
                VALUES ('默认账套', date('now','start of year'), strftime('%Y','now'), 1);", tx);
        }

        /// <summary>
        /// 初始化admin用户（默认密码：123456）
        /// </summary>
        private void SeedDefaultUser(IDbConnection conn, IDbTransaction tx)
        {
            // Checks only for the username 'admin', so other users never prevent the admin row
            // from being created, and an existing admin is never overwritten.
            if (conn.ExecuteScalar<int>("SELECT COUNT(1) FROM FS_Users WHERE Username='admin'", null, tx) > 0)
                return;

            // The row stores the hash returned by Utils.Utils.MD5Hash, not the plain password.
            string hash = Utils.Utils.MD5Hash("123456");
            conn.Execute(@"INSERT INTO FS_Users (Username, PasswordHash, RealName, Role, IsActive)
                VALUES (@u, @p, @r, @role, 1)",
                new { u = "admin", p = hash, r = "系统管理员", role = "Admin" }, tx);
        }

        // =========================================================================
        // 查询辅助方法
        // =========================================================================

        /// <summary>
        /// 执行查询返回DataTable
        /// </summary>
        public DataTable QueryDataTable(string sql, object param = null)
        {
            // Builds the command directly rather than through Dapper, because the result is loaded
            // into a DataTable instead of mapped objects.
            using (var conn = GetConnection())
            {
                conn.Open();
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    if (param != null)
                    {
                        // Each public property of the parameter object becomes one named
                        // parameter. For example, new { c = "1001" } produces @c = "1001", so the
                        // names in the SQL must match the property names.
                        foreach (var p in param.GetType().GetProperties())
                        {
                            var parameter = cmd.CreateParameter();
                            parameter.ParameterName = "@" + p.Name;
                            // A null property value is bound as DBNull.Value, because a plain null
                            // parameter value is not sent to the database as SQL NULL.
                            parameter.Value = p.GetValue(param) ?? DBNull.Value;
                            cmd.Parameters.Add(parameter);
                        }
                    }
                    var dt = new DataTable();
                    using (var reader = cmd.ExecuteReader())
                    {
                        // Load reads every row before the reader and connection are disposed, so
                        // the returned table does not depend on the closed connection.
                        dt.Load(reader);
                    }
                    return dt;
                }
            }
        }

        /// <summary>
        /// 使用Dapper执行查询返回动态对象列表
        /// </summary>
        public System.Collections.Generic.List<dynamic> QueryList(string sql, object param = null)
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                // ToList loads every row while the connection is still open. A deferred sequence
                // would fail after the using block disposes the connection.
                return conn.Query(sql, param).ToList();
            }
        }

        /// <summary>
        /// 使用Dapper执行查询返回强类型列表
        /// </summary>
        public System.Collections.Generic.List<T> QueryList<T>(string sql, object param = null)
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                return conn.Query<T>(sql, param).ToList();
            }
        }

        /// <summary>
        /// 使用Dapper执行查询返回单条记录
        /// </summary>
        public dynamic QueryFirst(string sql, object param = null)
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                // Returns null when the query yields no rows. The generic overload below returns
                // default(T) instead, for example 0 for int.
                return conn.QueryFirstOrDefault(sql, param);
            }
        }

        /// <summary>
        /// 使用Dapper执行查询返回强类型单行
        /// </summary>
        public T QueryFirst<T>(string sql, object param = null)
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                return conn.QueryFirstOrDefault<T>(sql, param);
            }
        }

        /// <summary>
        /// 执行SQL语句
        /// </summary>
        public int Execute(string sql, object param = null)
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                // Returns Dapper's affected-row count. When param is a sequence, the statement
                // runs once per element and the counts are added together.
                return conn.Execute(sql, param);
            }
        }

        /// <summary>
        /// 执行标量查询
        /// </summary>
        public int ExecuteScalar(string sql, object param = null)
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                // Dapper converts the first column of the first row to int. If the query yields no
                // row or NULL, it returns 0.
                return conn.ExecuteScalar<int>(sql, param);
            }
        }

        // =========================================================================
        // 账套管理
        // =========================================================================

        /// <summary>
        /// 获取账套列表
        /// </summary>
        public DataTable GetLedgers()
        {
            // Returns every ledger regardless of Status, in insertion order.
            return QueryDataTable("SELECT * FROM FS_Ledger ORDER BY Id");
        }

        /// <summary>
        /// 创建账套
        /// </summary>
        public int CreateLedger(string name, string startDate, string fiscalYear)
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                // Both statements run on the same connection. This matters because
                // last_insert_rowid() reports the last insert made by that connection, so it gives
                // the new ledger's Id.
                string sql = @"INSERT INTO FS_Ledger (Name, StartDate, FiscalYear, Status)
                    VALUES (@name, @start, @year, 1);
                    SELECT last_insert_rowid();";
                // The INSERT returns no rows, so the scalar comes from the SELECT. The method
                // therefore returns the new row's Id.
                return conn.ExecuteScalar<int>(sql, new { name, start = startDate, year = fiscalYear });
            }
        }

        /// <summary>
        /// 更新账套状态
        /// </summary>
        public void UpdateLedgerStatus(int id, int status)
        {
            // Returns nothing; if no ledger has this id, no row is updated and no error is raised.
            Execute("UPDATE FS_Ledger SET Status=@s WHERE Id=@id", new { s = status, id });
        }

        /// <summary>
        /// 删除账套
        /// </summary>
        public void DeleteLedger(int id)
        {
            // Deletes only the FS_Ledger row. None of the other tables in this schema have a
            // ledger column, so no other rows are affected.
            Execute("DELETE FROM FS_Ledger WHERE Id=@id", new { id });
        }

        /// <summary>
        /// 备份数据库
        /// </summary>
        /// <param name="backupDir">备份目录路径</param>
        /// <returns>备份文件完整路径</returns>
        public string BackupDatabase(string backupDir)
        {
            // Builds the same path as the constructor. The two places must stay in step, or the
            // existence check here would look at the wrong file.
            string dbFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JXCSystem", "finance_data.db");
            
            if (!File.Exists(dbFilePath))
                throw new FileNotFoundException("数据库文件未找到", dbFilePath);

            if (!Directory.Exists(backupDir))
                Directory.CreateDirectory(backupDir);

            // A timestamp down to the second in the file name, such as
            // finance_backup_yyyyMMdd_HHmmss.db, keeps successive backups from overwriting each
            // other unless two run within the same second.
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string backupPath = Path.Combine(backupDir, $"finance_backup_{timestamp}.db");

            // SQLite在线备份
            using (var conn = new SQLiteConnection(_connectionString))
            {
                conn.Open();
                // Opening the target connection creates the backup file if it does not exist. If
                // it does exist, its main database is replaced by the copy.
                using (var destConn = new SQLiteConnection($"Data Source={backupPath};Version=3;"))
                {
                    destConn.Open();
                    // Uses SQLite's online backup API from main to main. Passing -1 pages copies
                    // everything in one step, with no progress callback and no retry delay, so the
                    // source database can stay open while it is copied.
                    conn.BackupDatabase(destConn, "main", "main", -1, null, 0);
                }
            }

            return backupPath;
        }

        // =========================================================================
        // 科目管理
        // =========================================================================

        /// <summary>
        /// 获取科目列表
        /// </summary>
        public DataTable GetAccounts(string type = null)
        {
            // Appends the filter and ORDER BY Code, so the chart comes back in code order, for
            // example 1001, 1002, 1012.
            string sql = "SELECT * FROM FS_Accounts";
            if (!string.IsNullOrEmpty(type))
                sql += " WHERE Type=@t";
            sql += " ORDER BY Code";
            // Passes no parameters when no type filter is given. The type is bound as text; SQLite
            // applies the INTEGER column's affinity in the comparison, so "1" matches Type 1.
            return QueryDataTable(sql, string.IsNullOrEmpty(type) ? null : new { t = type });
        }

        /// <summary>
        /// 根据编码获取科目
        /// </summary>
        public DataTable GetAccountByCode(string code)
        {
            return QueryDataTable("SELECT * FROM FS_Accounts WHERE Code=@c", new { c = code });
        }

        /// <summary>
        /// 创建科目
        /// </summary>
        public int CreateAccount(string code, string name, int type, int parentId,
            int direction, string description, string bankAccount = null)
        {
            using (var conn = GetConnection())
            {
                conn.Open();
                // Level depends only on whether a parent id is given: parentId 7 gives 2, and 0 or
                // a negative value gives 1.
                int level = parentId > 0 ? 2 : 1;

                // 如果是子科目，更新父科目为非末级
                if (parentId > 0)
                {
                    // The parent stops being a leaf (IsLeaf=0) before the child is inserted, so
                    // any leaf-only listing of accounts stops including the parent.
                    conn.Execute("UPDATE FS_Accounts SET IsLeaf=0 WHERE Id=@p", new { p = parentId });
                }

                // The new account always starts as a leaf with the column default Balance of 0.
                // Code is UNIQUE, so reusing an existing code makes the insert throw;
                // last_insert_rowid() then returns the new account's Id.
                string sql = @"INSERT INTO FS_Accounts (Code, Name, Type, ParentId, Level, IsLeaf, Direction, BankAccount, Description)
                    VALUES (@code, @name, @type, @pid, @level, 1, @dir, @bank, @desc);
                    SELECT last_insert_rowid();";
                return conn.ExecuteScalar<int>(sql, new
                {
                    code,
                    name,
                    type,
                    pid = parentId,
                    level,
                    dir = direction,
                    bank = bankAccount,
                    desc = description
                });
            }
        }
    }
}
