/*
 * Keeps the contract-management data in a local SQLite file and exposes one shared instance whose
 * methods each create a short-lived connection, run one or a few Dapper statements and map the
 * rows to model objects. The first access to Instance builds the service, creates any missing
 * tables and seeds a default user, eight categories and five partners when those tables are empty.
 * Read methods filter through optional arguments appended to a base query, and categories and
 * partners are deleted only by clearing IsActive. Contract child tables are linked only by
 * ContractId, so related rows are removed by explicit statements. Two methods wipe the business
 * tables, and one of them refills them with random demo data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Data.SQLite;
using Dapper;
using System.Drawing;
using System.Windows.Forms;
using JXCSystem.ERPSystem.Models;
using JXCSystem.ERPSystem.合同管理系统.Models;

namespace JXCSystem.ERPSystem.合同管理系统.Services
{
    /// <summary>
    /// 合同管理系统独立数据库服务 - 使用 SQLite
    /// </summary>
    public class ContractDatabaseService
    {
        /// <summary>
        /// Single shared instance, created lazily by Instance; it stays null until the first access
        /// succeeds in constructing the service.
        /// </summary>
        private static ContractDatabaseService _instance;
        /// <summary>
        /// Guards the creation of _instance so only one thread constructs the service; no other
        /// member uses it.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Built once in the constructor and reused by GetConnection, so every connection targets
        /// the same database file with the same pooling settings.
        /// </summary>
        private readonly string _connectionString;

        /// <summary>
        /// Returns the shared service, constructing and initializing it on first use; later
        /// accesses return the same object without touching the database.
        /// </summary>
        public static ContractDatabaseService Instance
        {
            get
            {
                // The outer null check avoids taking the lock once the instance exists; the inner
                // check under the lock stops a thread that waited on the lock from building a
                // second instance.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            // The instance is stored before Initialize runs, so a failing
                            // Initialize still leaves a constructed instance that every later
                            // access receives.
                            _instance = new ContractDatabaseService();
                            // Any initialization error, including the wrapped one thrown by
                            // Initialize, is discarded here. An exception from the constructor
                            // itself is not caught: it leaves _instance null and propagates, so
                            // the next access tries again.
                            try { _instance.Initialize(); } catch { }
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Private so that instances come only from Instance. It computes paths and the connection
        /// string and prepares the native library folder; no connection is opened here.
        /// </summary>
        private ContractDatabaseService()
        {
            // 将数据库文件放在用户目录下，避免权限问题
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // The database lives in a JXCSystem folder under the user's local application data,
            // i.e. <LocalApplicationData>\JXCSystem\contract_data.db.
            string dbFolder = Path.Combine(appData, "JXCSystem");
            string dbFile = Path.Combine(dbFolder, "contract_data.db");
            
            // SQLite creates a missing database file on first open but needs its folder to exist,
            // so the folder is created here before any connection is made.
            if (!Directory.Exists(dbFolder))
                Directory.CreateDirectory(dbFolder);

            // Version=3 selects the SQLite 3 format, and pooling with a maximum of 50 lets the
            // many short using-blocks in this class reuse closed connections instead of reopening
            // the file each time.
            _connectionString = $"Data Source={dbFile};Version=3;Pooling=True;Max Pool Size=50;";

            // 确保 SQLite.Interop.dll 可被加载
            try
            {
                // Looks for the native interop library in an x64 or x86 folder beside this
                // assembly, choosing the folder by the bitness of the running process.
                string dllDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string sub = Environment.Is64BitProcess ? "x64" : "x86";
                string interopPath = Path.Combine(dllDir, sub, "SQLite.Interop.dll");
                // The variable is set only when the file is actually present; otherwise the
                // process environment is left unchanged.
                if (File.Exists(interopPath))
                {
                    // Affects the current process only, and runs before any connection in this
                    // class is opened, because Initialize is called after the constructor returns.
                    Environment.SetEnvironmentVariable("SQLite_NativeLibraryDirectory", Path.Combine(dllDir, sub));
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns a new, unopened connection that the caller owns and must dispose. Dapper opens a
        /// closed connection for each call and closes it again, which is why most methods never
        /// call Open; code that needs a transaction must open the connection first, as
        /// GenerateSimulatedData and ClearSimulatedData do.
        /// </summary>
        public SQLiteConnection GetConnection()
        {
            return new SQLiteConnection(_connectionString);
        }

        /// <summary>
        /// 初始化数据库
        /// </summary>
        public void Initialize()
        {
            try
            {
                using (var conn = GetConnection())
                {
                    conn.Open();
                    // WAL mode is stored in the database file, so it stays in effect for every
                    // later connection; it lets readers proceed while a writer is active.
                    conn.Execute("PRAGMA journal_mode=WAL;");
                    // Unlike the journal mode, the synchronous level is a per-connection setting
                    // and applies only to this initialization connection.
                    conn.Execute("PRAGMA synchronous=NORMAL;");
                    // Tables must exist before InitializeDefaultData counts their rows, so this
                    // order cannot be swapped.
                    CreateTables(conn);
                    InitializeDefaultData(conn);
                }
            }
            catch (Exception ex)
            {
                // The wrapper keeps the original exception as InnerException and prefixes its
                // message; when reached through Instance this exception is discarded.
                throw new Exception($"合同数据库初始化失败: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Issues one CREATE TABLE IF NOT EXISTS per table, so existing tables and their data are
        /// untouched, and a column added to a definition here is not added to a table that already
        /// exists.
        /// </summary>
        private void CreateTables(System.Data.IDbConnection conn)
        {
            // The child tables hold ContractId as a plain integer without a foreign key, so
            // nothing in the schema removes them together with a contract. Every table uses
            // AUTOINCREMENT, which records the last id in sqlite_sequence; the wipe methods clear
            // those entries so ids restart at 1. Columns defaulting to CURRENT_TIMESTAMP receive
            // UTC text, while the methods that pass DateTime.Now store local time.
            var statements = new List<string>
            {
                // 用户表
                @"CREATE TABLE IF NOT EXISTS CT_Users (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Username VARCHAR(50) NOT NULL UNIQUE,
                    Password VARCHAR(100) NOT NULL,
                    RealName VARCHAR(50),
                    Role VARCHAR(20) DEFAULT 'Operator',
                    Department VARCHAR(50),
                    Phone VARCHAR(20),
                    Email VARCHAR(100),
                    IsActive INTEGER DEFAULT 1,
                    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                    LastLoginAt DATETIME,
                    CreatedBy VARCHAR(50)
                );",
                
                // 合同分类表
                @"CREATE TABLE IF NOT EXISTS CT_Categories (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    CategoryCode VARCHAR(30) NOT NULL UNIQUE,
                    CategoryName VARCHAR(80) NOT NULL,
                    ParentId INTEGER DEFAULT 0,
                    Description VARCHAR(200),
                    SortOrder INTEGER DEFAULT 0,
                    IsActive INTEGER DEFAULT 1,
                    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                );",
                
                // 合作伙伴表（客户/供应商）
                @"CREATE TABLE IF NOT EXISTS CT_Partners (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    PartnerCode VARCHAR(30) NOT NULL UNIQUE,
                    PartnerName VARCHAR(100) NOT NULL,
                    ShortName VARCHAR(50),
                    PartnerType VARCHAR(20) DEFAULT '客户',
                    ContactPerson VARCHAR(50),
                    Phone VARCHAR(30),
                    Email VARCHAR(100),
                    Address VARCHAR(200),
                    TaxNumber VARCHAR(50),
                    BankName VARCHAR(80),
                    BankAccount VARCHAR(50),
                    LegalPerson VARCHAR(50),
                    Rating INTEGER DEFAULT 3,
                    Remarks VARCHAR(500),
                    IsActive INTEGER DEFAULT 1,
                    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                );",

                // 合同主表
                @"CREATE TABLE IF NOT EXISTS CT_Contracts (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ContractNo VARCHAR(50) NOT NULL UNIQUE,
                    ContractName VARCHAR(200) NOT NULL,
                    CategoryId INTEGER DEFAULT 0,
                    CategoryName VARCHAR(80),
                    ContractType VARCHAR(30) DEFAULT '其他',
                    PartnerId INTEGER DEFAULT 0,
                    PartnerName VARCHAR(100),
                    SignSide VARCHAR(20) DEFAULT '我方',
                    Amount DECIMAL(18,2) DEFAULT 0,
                    Currency VARCHAR(10) DEFAULT 'CNY',
                    SignDate DATE,
                    StartDate DATE,
                    EndDate DATE,
                    Department VARCHAR(50),
                    Signer VARCHAR(50),
                    Handler VARCHAR(50),
                    Status VARCHAR(20) DEFAULT '草稿',
                    PaymentMethod VARCHAR(100),
                    DeliveryDate VARCHAR(50),
                    Tags VARCHAR(100),
                    AttachmentPath VARCHAR(500),
                    Description VARCHAR(1000),
                    Remarks VARCHAR(500),
                    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                    UpdatedAt DATETIME,
                    CreatedBy INTEGER DEFAULT 0,
                    CreatedByName VARCHAR(50)
                );",
                
                // 合同明细表
                @"CREATE TABLE IF NOT EXISTS CT_ContractItems (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ContractId INTEGER NOT NULL,
                    ItemName VARCHAR(200),
                    Content VARCHAR(1000),
                    Quantity DECIMAL(18,4) DEFAULT 0,
                    Unit VARCHAR(20),
                    UnitPrice DECIMAL(18,4) DEFAULT 0,
                    Amount DECIMAL(18,2) DEFAULT 0,
                    SortOrder INTEGER DEFAULT 0,
                    Remarks VARCHAR(500)
                );",
                
                // 收付款计划
                @"CREATE TABLE IF NOT EXISTS CT_PaymentPlans (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ContractId INTEGER NOT NULL,
                    PlanNo VARCHAR(50),
                    PlanType VARCHAR(10) DEFAULT '收款',
                    PlanDate DATE,
                    PlanAmount DECIMAL(18,2) DEFAULT 0,
                    Currency VARCHAR(10) DEFAULT 'CNY',
                    Stage VARCHAR(50),
                    Description VARCHAR(500),
                    Status VARCHAR(20) DEFAULT '待执行',
                    PaidAmount DECIMAL(18,2) DEFAULT 0,
                    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                );",
                
                // 收付款记录
                @"CREATE TABLE IF NOT EXISTS CT_PaymentRecords (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ContractId INTEGER NOT NULL,
                    PlanId INTEGER,
                    RecordNo VARCHAR(50),
                    RecordType VARCHAR(10) DEFAULT '收款',
                    RecordDate DATE,
                    Amount DECIMAL(18,2) DEFAULT 0,
                    Currency VARCHAR(10) DEFAULT 'CNY',
                    PaymentMethod VARCHAR(50),
                    BankAccount VARCHAR(50),
                    Handler VARCHAR(50),
                    Description VARCHAR(500),
                    AttachmentPath VARCHAR(500),
                    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP,
                    CreatedBy INTEGER DEFAULT 0
                );",
                
                // 发票管理
                @"CREATE TABLE IF NOT EXISTS CT_Invoices (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ContractId INTEGER NOT NULL,
                    InvoiceNo VARCHAR(50) NOT NULL,
                    InvoiceCode VARCHAR(50),
                    InvoiceType VARCHAR(50) DEFAULT '增值税普通发票',
                    InvoiceDirection VARCHAR(10) DEFAULT '开票',
                    InvoiceDate DATE,
                    Amount DECIMAL(18,2) DEFAULT 0,
                    TaxRate DECIMAL(5,4) DEFAULT 0.13,
                    TaxAmount DECIMAL(18,2) DEFAULT 0,
                    TotalAmount DECIMAL(18,2) DEFAULT 0,
                    Buyer VARCHAR(100),
                    Seller VARCHAR(100),
                    Status VARCHAR(20) DEFAULT '正常',
                    Handler VARCHAR(50),
                    Remarks VARCHAR(500),
                    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                );",
                
                // 合同审批记录
                @"CREATE TABLE IF NOT EXISTS CT_Approvals (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ContractId INTEGER NOT NULL,
                    ApprovalStage VARCHAR(50),
                    ApproverId INTEGER DEFAULT 0,
                    ApproverName VARCHAR(50),
                    ApprovalDate DATETIME,
                    ApprovalResult VARCHAR(20) DEFAULT '待审批',
                    ApprovalOpinion VARCHAR(500),
                    SortOrder INTEGER DEFAULT 0,
                    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                );",
                
                // 合同变更记录
                @"CREATE TABLE IF NOT EXISTS CT_Changes (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ContractId INTEGER NOT NULL,
                    ChangeNo VARCHAR(50),
                    ChangeDate DATE,
                    ChangeType VARCHAR(50),
                    ChangeReason VARCHAR(500),
                    BeforeContent VARCHAR(1000),
                    AfterContent VARCHAR(1000),
                    BeforeAmount DECIMAL(18,2),
                    AfterAmount DECIMAL(18,2),
                    Handler VARCHAR(50),
                    Approver VARCHAR(50),
                    Remarks VARCHAR(500),
                    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                );",
                
                // 合同归档
                @"CREATE TABLE IF NOT EXISTS CT_Archives (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ContractId INTEGER NOT NULL,
                    ArchiveNo VARCHAR(50),
                    ArchiveDate DATE,
                    ArchiveLocation VARCHAR(200),
                    ArchiveType VARCHAR(30) DEFAULT '纸质+电子',
                    Handler VARCHAR(50),
                    Remarks VARCHAR(500),
                    CreatedAt DATETIME DEFAULT CURRENT_TIMESTAMP
                );",
                
                // 操作日志
                @"CREATE TABLE IF NOT EXISTS CT_OperationLogs (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    ContractId INTEGER,
                    OperationType VARCHAR(30),
                    OperationContent VARCHAR(1000),
                    Module VARCHAR(50),
                    UserId INTEGER DEFAULT 0,
                    Username VARCHAR(50),
                    IpAddress VARCHAR(50),
                    OperationTime DATETIME DEFAULT CURRENT_TIMESTAMP
                );"
            };

            // Each statement is sent separately; a failure stops the loop, leaving the earlier
            // tables created, and reaches the caller through the wrapper in Initialize.
            foreach (var sql in statements)
            {
                conn.Execute(sql);
            }
        }

        /// <summary>
        /// 初始化默认数据
        /// </summary>
        private void InitializeDefaultData(System.Data.IDbConnection conn)
        {
            // 初始化管理员账号
            var userCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM CT_Users");
            // Each seed block runs only when its table has no rows at all. Soft-deleted categories
            // and partners still count as rows, so clearing IsActive never triggers re-seeding,
            // whereas deleting every partner row, as both wipe methods do, makes the next
            // Initialize insert the sample partners again.
            if (userCount == 0)
            {
                // Creates the initial account with the Admin role; IsActive, CreatedAt and
                // LastLoginAt come from their column defaults.
                conn.Execute(@"INSERT INTO CT_Users (Username, Password, RealName, Role, Department, CreatedBy) 
                              VALUES ('admin', 'admin123', '系统管理员', 'Admin', '信息技术部', 'system');");
            }

            // 初始化合同分类
            var catCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM CT_Categories");
            if (catCount == 0)
            {
                // Eight categories coded CT-001 to CT-008, all with SortOrder 0, so GetCategories,
                // which orders by SortOrder and then Id, lists them in this insertion order.
                var categories = new[]
                {
                    new { Code = "CT-001", Name = "采购合同", Desc = "原材料、设备、服务采购" },
                    new { Code = "CT-002", Name = "销售合同", Desc = "产品销售合同" },
                    new { Code = "CT-003", Name = "服务合同", Desc = "服务外包、咨询服务" },
                    new { Code = "CT-004", Name = "租赁合同", Desc = "房屋、设备租赁" },
                    new { Code = "CT-005", Name = "劳动合同", Desc = "员工劳动合同" },
                    new { Code = "CT-006", Name = "工程合同", Desc = "工程建设、施工合同" },
                    new { Code = "CT-007", Name = "合作协议", Desc = "战略合作、框架协议" },
                    new { Code = "CT-008", Name = "其他合同", Desc = "其他类型合同" }
                };
                
                foreach (var cat in categories)
                {
                    // Dapper binds @Code, @Name and @Desc from the anonymous object's property
                    // names, one insert per category.
                    conn.Execute(@"INSERT INTO CT_Categories (CategoryCode, CategoryName, Description, SortOrder) 
                                  VALUES (@Code, @Name, @Desc, 0);", cat);
                }
            }

            // 初始化合作伙伴示例数据
            var partnerCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM CT_Partners");
            if (partnerCount == 0)
            {
                // Five sample partners with codes P-0001 to P-0005; every column not listed takes
                // its schema default, such as IsActive 1 and Rating 3.
                var partners = new[]
                {
                    new { Code = "P-0001", Name = "成都宏图科技有限公司", Short = "宏图科技", Type = "客户", Contact = "张经理", Phone = "028-88881111" },
                    new { Code = "P-0002", Name = "四川长恒建材有限公司", Short = "长恒建材", Type = "供应商", Contact = "李总", Phone = "028-87654321" },
                    new { Code = "P-0003", Name = "北京中科智云股份有限公司", Short = "中科智云", Type = "客户", Contact = "王总监", Phone = "010-12345678" },
                    new { Code = "P-0004", Name = "上海华东供应链管理有限公司", Short = "华东供应链", Type = "供应商", Contact = "刘经理", Phone = "021-87654321" },
                    new { Code = "P-0005", Name = "广州锐捷信息技术有限公司", Short = "锐捷信息", Type = "客户", Contact = "陈总", Phone = "020-66668888" }
                };
                
                foreach (var p in partners)
                {
                    conn.Execute(@"INSERT INTO CT_Partners (PartnerCode, PartnerName, ShortName, PartnerType, ContactPerson, Phone) 
                                  VALUES (@Code, @Name, @Short, @Type, @Contact, @Phone);", p);
                }
            }
        }

        #region 登录验证

        /// <summary>
        /// Returns the active user whose Username and Password both equal the arguments, or null
        /// when none does; an inactive account is treated exactly like a wrong password.
        /// </summary>
        public User ValidateUser(string username, string password)
        {
            using (var conn = GetConnection())
            {
                // Read as a dynamic row so each column can be converted by hand: INTEGER columns
                // arrive as 64-bit values and are narrowed by the casts, and nullable text columns
                // use 'as string', which yields null for a database NULL.
                var user = conn.QueryFirstOrDefault<dynamic>(
                    "SELECT * FROM CT_Users WHERE Username=@u AND Password=@p AND IsActive=1",
                    new { u = username, p = password });
                
                if (user == null) return null;
                
                var result = new User
                {
                    Id = (int)user.Id,
                    Username = (string)user.Username,
                    Password = (string)user.Password,
                    RealName = (string)user.RealName,
                    Role = (string)user.Role,
                    Department = user.Department as string,
                    Phone = user.Phone as string,
                    Email = user.Email as string,
                    IsActive = Convert.ToInt32(user.IsActive) == 1,
                    CreatedAt = (DateTime)user.CreatedAt,
                    LastLoginAt = user.LastLoginAt as DateTime?,
                    CreatedBy = user.CreatedBy as string
                };
                // The login time is written after the object is built, so the returned LastLoginAt
                // holds the previous login (null on the very first one), not this one.
                conn.Execute("UPDATE CT_Users SET LastLoginAt=@now WHERE Id=@id", new { now = DateTime.Now, id = result.Id });
                return result;
            }
        }

        #endregion

        #region 用户管理

        /// <summary>
        /// Lists only active users in id order and fills identity, role and contact fields;
        /// password and timestamps are left at the User defaults.
        /// </summary>
        public List<User> GetAllUsers()
        {
            using (var conn = GetConnection())
            {
                var rows = conn.Query<dynamic>(
                    @"SELECT * FROM CT_Users WHERE IsActive=1 ORDER BY Id");
                return rows.Select(r => new User
                {
                    Id = (int)r.Id,
                    Username = (string)r.Username,
                    RealName = r.RealName as string,
                    Role = (string)r.Role,
                    Department = r.Department as string,
                    Phone = r.Phone as string,
                    Email = r.Email as string
                }).ToList();
            }
        }

        #endregion

        #region 合同分类

        /// <summary>
        /// Active categories in SortOrder-then-Id order, optionally narrowed to a substring of code
        /// or name. The kw parameter is always sent; with no keyword its clause is not added and
        /// the '%%' value goes unused. Example: keyword 'CT-00' becomes '%CT-00%' and matches every
        /// seeded code.
        /// </summary>
        public List<ContractCategory> GetCategories(string keyword = null)
        {
            using (var conn = GetConnection())
            {
                string sql = "SELECT * FROM CT_Categories WHERE IsActive=1";
                if (!string.IsNullOrEmpty(keyword))
                {
                    sql += " AND (CategoryCode LIKE @kw OR CategoryName LIKE @kw)";
                }
                sql += " ORDER BY SortOrder, Id";
                
                // Dapper maps result columns to ContractCategory properties by name; columns
                // without a matching property are skipped.
                return conn.Query<ContractCategory>(sql, new { kw = $"%{keyword}%" }).ToList();
            }
        }

        /// <summary>
        /// Inserts a category that is always active and returns its new Id. The INSERT and
        /// last_insert_rowid() run as one command on the same connection, which is what makes the
        /// returned value this row's id. A duplicate CategoryCode violates the UNIQUE constraint
        /// and throws.
        /// </summary>
        public int AddCategory(ContractCategory c)
        {
            using (var conn = GetConnection())
            {
                string sql = @"INSERT INTO CT_Categories (CategoryCode, CategoryName, ParentId, Description, SortOrder, IsActive) 
                            VALUES (@CategoryCode, @CategoryName, @ParentId, @Description, @SortOrder, 1);
                            SELECT last_insert_rowid();";
                return conn.ExecuteScalar<int>(sql, c);
            }
        }

        /// <summary>
        /// Overwrites every editable column of the row with c.Id and reports whether a row matched;
        /// IsActive is not in the SET list, so a deleted category stays hidden after an update.
        /// </summary>
        public bool UpdateCategory(ContractCategory c)
        {
            using (var conn = GetConnection())
            {
                string sql = @"UPDATE CT_Categories SET CategoryCode=@CategoryCode, CategoryName=@CategoryName, 
                            ParentId=@ParentId, Description=@Description, SortOrder=@SortOrder WHERE Id=@Id";
                return conn.Execute(sql, c) > 0;
            }
        }

        /// <summary>
        /// Soft delete: the row remains for contracts that reference its CategoryId, and its code
        /// stays occupied under the UNIQUE constraint.
        /// </summary>
        public bool DeleteCategory(int id)
        {
            using (var conn = GetConnection())
            {
                return conn.Execute("UPDATE CT_Categories SET IsActive=0 WHERE Id=@id", new { id }) > 0;
            }
        }

        #endregion

        #region 合作伙伴

        /// <summary>
        /// Active partners, newest first. keyword matches code, full name or short name as a
        /// substring; type filters PartnerType exactly, and null, empty or '全部' means no type
        /// filter.
        /// </summary>
        public List<ContractPartner> GetPartners(string keyword = null, string type = null)
        {
            using (var conn = GetConnection())
            {
                string sql = "SELECT * FROM CT_Partners WHERE IsActive=1";
                if (!string.IsNullOrEmpty(keyword))
                {
                    sql += " AND (PartnerCode LIKE @kw OR PartnerName LIKE @kw OR ShortName LIKE @kw)";
                }
                if (!string.IsNullOrEmpty(type) && type != "全部")
                {
                    sql += " AND PartnerType=@type";
                }
                sql += " ORDER BY Id DESC";
                
                return conn.Query<ContractPartner>(sql, new { kw = $"%{keyword}%", type }).ToList();
            }
        }

        /// <summary>
        /// Looks the partner up by Id without the IsActive filter, so a soft-deleted partner is
        /// still returned; null when no row has that Id.
        /// </summary>
        public ContractPartner GetPartnerById(int id)
        {
            using (var conn = GetConnection())
            {
                return conn.QueryFirstOrDefault<ContractPartner>(
                    "SELECT * FROM CT_Partners WHERE Id=@id", new { id });
            }
        }

        /// <summary>
        /// Returns the new Id; IsActive and CreatedAt are left to their column defaults. A
        /// duplicate PartnerCode throws on the UNIQUE constraint.
        /// </summary>
        public int AddPartner(ContractPartner p)
        {
            using (var conn = GetConnection())
            {
                string sql = @"INSERT INTO CT_Partners (PartnerCode, PartnerName, ShortName, PartnerType, ContactPerson, Phone, Email, Address, TaxNumber, BankName, BankAccount, LegalPerson, Rating, Remarks) 
                            VALUES (@PartnerCode, @PartnerName, @ShortName, @PartnerType, @ContactPerson, @Phone, @Email, @Address, @TaxNumber, @BankName, @BankAccount, @LegalPerson, @Rating, @Remarks);
                            SELECT last_insert_rowid();";
                return conn.ExecuteScalar<int>(sql, p);
            }
        }

        /// <summary>
        /// Rewrites all editable columns by Id and is true only if a row matched. Contracts keep
        /// their own PartnerName copy, so renaming a partner here leaves existing contracts
        /// unchanged.
        /// </summary>
        public bool UpdatePartner(ContractPartner p)
        {
            using (var conn = GetConnection())
            {
                string sql = @"UPDATE CT_Partners SET PartnerCode=@PartnerCode, PartnerName=@PartnerName, ShortName=@ShortName, 
                            PartnerType=@PartnerType, ContactPerson=@ContactPerson, Phone=@Phone, Email=@Email, Address=@Address, 
                            TaxNumber=@TaxNumber, BankName=@BankName, BankAccount=@BankAccount, LegalPerson=@LegalPerson, 
                            Rating=@Rating, Remarks=@Remarks WHERE Id=@Id";
                return conn.Execute(sql, p) > 0;
            }
        }

        /// <summary>
        /// Soft delete, like DeleteCategory: GetPartners stops listing the partner, but
        /// GetPartnerById still finds it.
        /// </summary>
        public bool DeletePartner(int id)
        {
            using (var conn = GetConnection())
            {
                return conn.Execute("UPDATE CT_Partners SET IsActive=0 WHERE Id=@id", new { id }) > 0;
            }
        }

        #endregion

        #region 合同CRUD

        public List<Contract> GetContracts(string keyword = null, string status = null, string type = null, int? categoryId = null, int? partnerId = null)
        {
            using (var conn = GetConnection())
            {
                string sql = "SELECT * FROM CT_Contracts WHERE 1=1";
                if (!string.IsNullOrEmpty(keyword))
                {
                    sql += " AND (ContractNo LIKE @kw OR ContractName LIKE @kw OR Signer LIKE @kw OR Handler LIKE @kw)";
                }
                if (!string.IsNullOrEmpty(status) && status != "全部")
                {
                    sql += " AND Status=@status";
                }
                if (!string.IsNullOrEmpty(type) && type != "全部")
                {
                    sql += " AND ContractType=@type";
                }
                if (categoryId.HasValue && categoryId.Value > 0)
                {
                    sql += " AND CategoryId=@categoryId";
                }
                if (partnerId.HasValue && partnerId.Value > 0)
                {
                    sql += " AND PartnerId=@partnerId";
                }
                sql += " ORDER BY Id DESC";
                
                // All parameters are always supplied; any whose clause was not added is simply
                // unused by SQLite.
                return conn.Query<Contract>(sql, new { kw = $"%{keyword}%", status, type, categoryId, partnerId }).ToList();
            }
        }

        /// <summary>
        /// Null when no contract has this Id; unlike the list query, no filters apply.
        /// </summary>
        public Contract GetContractById(int id)
        {
            using (var conn = GetConnection())
            {
                return conn.QueryFirstOrDefault<Contract>(
                    "SELECT * FROM CT_Contracts WHERE Id=@id", new { id });
            }
        }

        /// <summary>
        /// Inserts every column except Id, CreatedAt and UpdatedAt; CreatedAt takes its default and
        /// UpdatedAt stays NULL until the first UpdateContract or UpdateContractStatus. Returns the
        /// new Id; a duplicate ContractNo throws.
        /// </summary>
        public int AddContract(Contract c)
        {
            using (var conn = GetConnection())
            {
                string sql = @"INSERT INTO CT_Contracts (ContractNo, ContractName, CategoryId, CategoryName, ContractType, 
                            PartnerId, PartnerName, SignSide, Amount, Currency, SignDate, StartDate, EndDate, Department, 
                            Signer, Handler, Status, PaymentMethod, DeliveryDate, Tags, AttachmentPath, Description, Remarks, CreatedBy, CreatedByName) 
                            VALUES (@ContractNo, @ContractName, @CategoryId, @CategoryName, @ContractType, @PartnerId, @PartnerName, 
                            @SignSide, @Amount, @Currency, @SignDate, @StartDate, @EndDate, @Department, @Signer, @Handler, 
                            @Status, @PaymentMethod, @DeliveryDate, @Tags, @AttachmentPath, @Description, @Remarks, @CreatedBy, @CreatedByName);
                            SELECT last_insert_rowid();";
                return conn.ExecuteScalar<int>(sql, c);
            }
        }

        public bool UpdateContract(Contract c)
        {
            using (var conn = GetConnection())
            {
                string sql = @"UPDATE CT_Contracts SET ContractNo=@ContractNo, ContractName=@ContractName, CategoryId=@CategoryId, 
                            CategoryName=@CategoryName, ContractType=@ContractType, PartnerId=@PartnerId, PartnerName=@PartnerName, 
                            SignSide=@SignSide, Amount=@Amount, Currency=@Currency, SignDate=@SignDate, StartDate=@StartDate, 
                            EndDate=@EndDate, Department=@Department, Signer=@Signer, Handler=@Handler, Status=@Status, 
                            PaymentMethod=@PaymentMethod, DeliveryDate=@DeliveryDate, Tags=@Tags, AttachmentPath=@AttachmentPath, 
                            Description=@Description, Remarks=@Remarks, UpdatedAt=@UpdatedAt WHERE Id=@Id";
                // Stamps the caller's object before executing because Dapper reads @UpdatedAt from
                // c when the command runs; the caller's instance therefore also carries the new
                // time. CreatedBy and CreatedByName are not in the SET list and keep their stored
                // values.
                c.UpdatedAt = DateTime.Now;
                return conn.Execute(sql, c) > 0;
            }
        }

        /// <summary>
        /// Hard delete of the contract and its rows in seven child tables, each matched by
        /// ContractId because the schema has no cascading keys. CT_OperationLogs entries for the
        /// contract are kept.
        /// </summary>
        public bool DeleteContract(int id)
        {
            using (var conn = GetConnection())
            {
                conn.Execute("DELETE FROM CT_Contracts WHERE Id=@id", new { id });
                conn.Execute("DELETE FROM CT_ContractItems WHERE ContractId=@id", new { id });
                conn.Execute("DELETE FROM CT_PaymentPlans WHERE ContractId=@id", new { id });
                conn.Execute("DELETE FROM CT_PaymentRecords WHERE ContractId=@id", new { id });
                conn.Execute("DELETE FROM CT_Invoices WHERE ContractId=@id", new { id });
                conn.Execute("DELETE FROM CT_Approvals WHERE ContractId=@id", new { id });
                conn.Execute("DELETE FROM CT_Changes WHERE ContractId=@id", new { id });
                conn.Execute("DELETE FROM CT_Archives WHERE ContractId=@id", new { id });
                return true;
            }
        }

        /// <summary>
        /// Changes only Status and UpdatedAt; true when a contract with this Id exists.
        /// </summary>
        public bool UpdateContractStatus(int id, string status)
        {
            using (var conn = GetConnection())
            {
                return conn.Execute("UPDATE CT_Contracts SET Status=@status, UpdatedAt=@now WHERE Id=@id",
                    new { status, now = DateTime.Now, id }) > 0;
            }
        }

        /// <summary>
        /// Suggests the next number as prefix + four-digit year + MMdd + a sequence of at least
        /// three digits. The first keyword found in contractType, in the order shown, picks the
        /// prefix, which stays 'CT' for null, empty or unmatched types. The sequence is one more
        /// than the count of ContractNo values starting with prefix and year, so it runs over the
        /// whole year, not per day.
        /// </summary>
        public string GenerateContractNo(string contractType)
        {
            using (var conn = GetConnection())
            {
                string prefix = "CT";
                if (!string.IsNullOrEmpty(contractType))
                {
                    if (contractType.Contains("采购")) prefix = "PO";
                    else if (contractType.Contains("销售")) prefix = "SO";
                    else if (contractType.Contains("服务")) prefix = "SV";
                    else if (contractType.Contains("租赁")) prefix = "LE";
                    else if (contractType.Contains("劳动")) prefix = "HR";
                    else if (contractType.Contains("工程")) prefix = "EN";
                    else if (contractType.Contains("合作")) prefix = "CO";
                }
                
                string year = DateTime.Now.ToString("yyyy");
                string monthDay = DateTime.Now.ToString("MMdd");
                
                // Example: for '销售合同' with 7 numbers already starting with 'SO' and the current
                // year, count is 8. Demo numbers begin with the same prefix and year, so they are
                // counted too. Nothing is stored here; the number only becomes taken once a
                // contract is inserted with it.
                int count = conn.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM CT_Contracts WHERE ContractNo LIKE @pattern",
                    new { pattern = $"{prefix}{year}%" }) + 1;
                
                // D3 pads to at least three digits, so 8 becomes '008'; from 1000 on the sequence
                // has four digits.
                return $"{prefix}{year}{monthDay}{count:D3}";
            }
        }

        #endregion

        #region 合同明细

        /// <summary>
        /// Items of one contract in SortOrder-then-Id order; an empty list when it has none.
        /// </summary>
        public List<ContractItem> GetContractItems(int contractId)
        {
            using (var conn = GetConnection())
            {
                return conn.Query<ContractItem>(
                    "SELECT * FROM CT_ContractItems WHERE ContractId=@id ORDER BY SortOrder, Id",
                    new { id = contractId }).ToList();
            }
        }

        /// <summary>
        /// Stores the given Amount as is; it is not computed from Quantity and UnitPrice here.
        /// Returns the new Id.
        /// </summary>
        public int AddContractItem(ContractItem item)
        {
            using (var conn = GetConnection())
            {
                string sql = @"INSERT INTO CT_ContractItems (ContractId, ItemName, Content, Quantity, Unit, UnitPrice, Amount, SortOrder, Remarks) 
                            VALUES (@ContractId, @ItemName, @Content, @Quantity, @Unit, @UnitPrice, @Amount, @SortOrder, @Remarks);
                            SELECT last_insert_rowid();";
                return conn.ExecuteScalar<int>(sql, item);
            }
        }

        public bool DeleteContractItems(int contractId)
        {
            using (var conn = GetConnection())
            {
                // Removes all items of the contract. Comparing the affected count with >= 0 makes
                // the result true even when there were no items, so it reports only that the
                // statement ran without an exception.
                return conn.Execute("DELETE FROM CT_ContractItems WHERE ContractId=@id", new { id = contractId }) >= 0;
            }
        }

        #endregion

        #region 收付款管理

        /// <summary>
        /// Plans of one contract by PlanDate, then Id; dates written as yyyy-MM-dd text sort
        /// chronologically.
        /// </summary>
        public List<PaymentPlan> GetPaymentPlans(int contractId)
        {
            using (var conn = GetConnection())
            {
                return conn.Query<PaymentPlan>(
                    "SELECT * FROM CT_PaymentPlans WHERE ContractId=@id ORDER BY PlanDate, Id",
                    new { id = contractId }).ToList();
            }
        }

        public List<PaymentPlan> GetAllPaymentPlans(string keyword = null, string status = null)
        {
            using (var conn = GetConnection())
            {
                // Every plan with its contract's number, name and partner name, latest PlanDate
                // first. The LEFT JOIN keeps plans whose contract row is gone, with those three
                // columns NULL. Status narrows the list unless it is null, empty or '全部'.
                string sql = @"SELECT p.*, c.ContractNo, c.ContractName, c.PartnerName 
                            FROM CT_PaymentPlans p 
                            LEFT JOIN CT_Contracts c ON p.ContractId=c.Id 
                            WHERE 1=1";
                if (!string.IsNullOrEmpty(status) && status != "全部")
                {
                    sql += " AND p.Status=@status";
                }
                sql += " ORDER BY p.PlanDate DESC";
                
                return conn.Query<PaymentPlan>(sql, new { status }).ToList();
            }
        }

        /// <summary>
        /// Inserts the plan with the caller's Status and PaidAmount; only CreatedAt relies on a
        /// column default. Returns the new Id.
        /// </summary>
        public int AddPaymentPlan(PaymentPlan plan)
        {
            using (var conn = GetConnection())
            {
                string sql = @"INSERT INTO CT_PaymentPlans (ContractId, PlanNo, PlanType, PlanDate, PlanAmount, Currency, Stage, Description, Status, PaidAmount) 
                            VALUES (@ContractId, @PlanNo, @PlanType, @PlanDate, @PlanAmount, @Currency, @Stage, @Description, @Status, @PaidAmount);
                            SELECT last_insert_rowid();";
                return conn.ExecuteScalar<int>(sql, plan);
            }
        }

        /// <summary>
        /// Overwrites Status and PaidAmount, so paidAmount must be the plan's cumulative total, not
        /// the latest payment. Example: a plan of 10000 that received 4000 and then 3000 is updated
        /// with 7000.
        /// </summary>
        public bool UpdatePaymentPlanStatus(int id, string status, decimal paidAmount)
        {
            using (var conn = GetConnection())
            {
                return conn.Execute("UPDATE CT_PaymentPlans SET Status=@status, PaidAmount=@paid WHERE Id=@id",
                    new { status, paid = paidAmount, id }) > 0;
            }
        }

        /// <summary>
        /// Hard delete of one plan; payment records whose PlanId pointed to it are left in place.
        /// </summary>
        public bool DeletePaymentPlan(int id)
        {
            using (var conn = GetConnection())
            {
                return conn.Execute("DELETE FROM CT_PaymentPlans WHERE Id=@id", new { id }) > 0;
            }
        }

        /// <summary>
        /// Records of one contract, latest RecordDate first.
        /// </summary>
        public List<PaymentRecord> GetPaymentRecords(int contractId)
        {
            using (var conn = GetConnection())
            {
                return conn.Query<PaymentRecord>(
                    "SELECT * FROM CT_PaymentRecords WHERE ContractId=@id ORDER BY RecordDate DESC",
                    new { id = contractId }).ToList();
            }
        }

        /// <summary>
        /// Only inserts the record; the linked plan's PaidAmount and Status are not changed, so
        /// callers that track progress also call UpdatePaymentPlanStatus. Returns the new Id.
        /// </summary>
        public int AddPaymentRecord(PaymentRecord record)
        {
            using (var conn = GetConnection())
            {
                string sql = @"INSERT INTO CT_PaymentRecords (ContractId, PlanId, RecordNo, RecordType, RecordDate, Amount, Currency, PaymentMethod, BankAccount, Handler, Description, AttachmentPath, CreatedBy) 
                            VALUES (@ContractId, @PlanId, @RecordNo, @RecordType, @RecordDate, @Amount, @Currency, @PaymentMethod, @BankAccount, @Handler, @Description, @AttachmentPath, @CreatedBy);
                            SELECT last_insert_rowid();";
                return conn.ExecuteScalar<int>(sql, record);
            }
        }

        /// <summary>
        /// Hard delete of one record; plan totals are not adjusted.
        /// </summary>
        public bool DeletePaymentRecord(int id)
        {
            using (var conn = GetConnection())
            {
                return conn.Execute("DELETE FROM CT_PaymentRecords WHERE Id=@id", new { id }) > 0;
            }
        }

        #endregion

        #region 发票管理

        /// <summary>
        /// Invoices of one contract, latest InvoiceDate first.
        /// </summary>
        public List<ContractInvoice> GetInvoices(int contractId)
        {
            using (var conn = GetConnection())
            {
                return conn.Query<ContractInvoice>(
                    "SELECT * FROM CT_Invoices WHERE ContractId=@id ORDER BY InvoiceDate DESC",
                    new { id = contractId }).ToList();
            }
        }

        /// <summary>
        /// All invoices with their contract number and name. keyword matches invoice number,
        /// invoice code or contract number; direction filters InvoiceDirection exactly unless null,
        /// empty or '全部'. The LEFT JOIN keeps invoices without a contract row; those can still
        /// match the keyword on their own fields.
        /// </summary>
        public List<ContractInvoice> GetAllInvoices(string keyword = null, string direction = null)
        {
            using (var conn = GetConnection())
            {
                string sql = @"SELECT i.*, c.ContractNo, c.ContractName 
                            FROM CT_Invoices i 
                            LEFT JOIN CT_Contracts c ON i.ContractId=c.Id 
                            WHERE 1=1";
                if (!string.IsNullOrEmpty(keyword))
                {
                    sql += " AND (i.InvoiceNo LIKE @kw OR i.InvoiceCode LIKE @kw OR c.ContractNo LIKE @kw)";
                }
                if (!string.IsNullOrEmpty(direction) && direction != "全部")
                {
                    sql += " AND i.InvoiceDirection=@direction";
                }
                sql += " ORDER BY i.InvoiceDate DESC";
                
                return conn.Query<ContractInvoice>(sql, new { kw = $"%{keyword}%", direction }).ToList();
            }
        }

        /// <summary>
        /// TaxAmount and TotalAmount are stored as given, not derived from Amount and TaxRate; e.g.
        /// Amount 1000 at TaxRate 0.13 needs the caller to pass 130 and 1130.
        /// </summary>
        public int AddInvoice(ContractInvoice invoice)
        {
            using (var conn = GetConnection())
            {
                string sql = @"INSERT INTO CT_Invoices (ContractId, InvoiceNo, InvoiceCode, InvoiceType, InvoiceDirection, InvoiceDate, Amount, TaxRate, TaxAmount, TotalAmount, Buyer, Seller, Status, Handler, Remarks) 
                            VALUES (@ContractId, @InvoiceNo, @InvoiceCode, @InvoiceType, @InvoiceDirection, @InvoiceDate, @Amount, @TaxRate, @TaxAmount, @TotalAmount, @Buyer, @Seller, @Status, @Handler, @Remarks);
                            SELECT last_insert_rowid();";
                return conn.ExecuteScalar<int>(sql, invoice);
            }
        }

        /// <summary>
        /// Hard delete of one invoice by Id; true only when a row was removed.
        /// </summary>
        public bool DeleteInvoice(int id)
        {
            using (var conn = GetConnection())
            {
                return conn.Execute("DELETE FROM CT_Invoices WHERE Id=@id", new { id }) > 0;
            }
        }

        #endregion

        #region 合同审批

        /// <summary>
        /// Approval steps of one contract in SortOrder-then-Id order.
        /// </summary>
        public List<ContractApproval> GetApprovals(int contractId)
        {
            using (var conn = GetConnection())
            {
                return conn.Query<ContractApproval>(
                    "SELECT * FROM CT_Approvals WHERE ContractId=@id ORDER BY SortOrder, Id",
                    new { id = contractId }).ToList();
            }
        }

        /// <summary>
        /// Returns the new Id; the contract's Status is not changed here.
        /// </summary>
        public int AddApproval(ContractApproval approval)
        {
            using (var conn = GetConnection())
            {
                string sql = @"INSERT INTO CT_Approvals (ContractId, ApprovalStage, ApproverId, ApproverName, ApprovalDate, ApprovalResult, ApprovalOpinion, SortOrder) 
                            VALUES (@ContractId, @ApprovalStage, @ApproverId, @ApproverName, @ApprovalDate, @ApprovalResult, @ApprovalOpinion, @SortOrder);
                            SELECT last_insert_rowid();";
                return conn.ExecuteScalar<int>(sql, approval);
            }
        }

        /// <summary>
        /// Records the decision and stamps ApprovalDate with the current local time; the contract's
        /// own Status still needs UpdateContractStatus.
        /// </summary>
        public bool UpdateApprovalResult(int id, string result, string opinion)
        {
            using (var conn = GetConnection())
            {
                return conn.Execute("UPDATE CT_Approvals SET ApprovalResult=@result, ApprovalOpinion=@opinion, ApprovalDate=@now WHERE Id=@id",
                    new { result, opinion, now = DateTime.Now, id }) > 0;
            }
        }

        #endregion

        #region 合同变更

        /// <summary>
        /// Changes of one contract, latest ChangeDate first.
        /// </summary>
        public List<ContractChange> GetChanges(int contractId)
        {
            using (var conn = GetConnection())
            {
                return conn.Query<ContractChange>(
                    "SELECT * FROM CT_Changes WHERE ContractId=@id ORDER BY ChangeDate DESC",
                    new { id = contractId }).ToList();
            }
        }

        /// <summary>
        /// Only logs the change; the contract's Amount and other fields stay as they are until
        /// UpdateContract is called.
        /// </summary>
        public int AddChange(ContractChange change)
        {
            using (var conn = GetConnection())
            {
                string sql = @"INSERT INTO CT_Changes (ContractId, ChangeNo, ChangeDate, ChangeType, ChangeReason, BeforeContent, AfterContent, BeforeAmount, AfterAmount, Handler, Approver, Remarks) 
                            VALUES (@ContractId, @ChangeNo, @ChangeDate, @ChangeType, @ChangeReason, @BeforeContent, @AfterContent, @BeforeAmount, @AfterAmount, @Handler, @Approver, @Remarks);
                            SELECT last_insert_rowid();";
                return conn.ExecuteScalar<int>(sql, change);
            }
        }

        #endregion

        #region 合同归档

        /// <summary>
        /// All archives, latest ArchiveDate first, with contract number, name, partner name and
        /// amount from a LEFT JOIN; those values are NULL when the contract row no longer exists.
        /// </summary>
        public List<ContractArchive> GetArchives()
        {
            using (var conn = GetConnection())
            {
                string sql = @"SELECT a.*, c.ContractNo, c.ContractName, c.PartnerName, c.Amount 
                            FROM CT_Archives a 
                            LEFT JOIN CT_Contracts c ON a.ContractId=c.Id 
                            ORDER BY a.ArchiveDate DESC";
                return conn.Query<ContractArchive>(sql).ToList();
            }
        }

        /// <summary>
        /// Returns the new Id; the contract's Status is left unchanged, so the dashboard's
        /// archivedCount, which counts contracts by Status, does not follow archive rows.
        /// </summary>
        public int AddArchive(ContractArchive archive)
        {
            using (var conn = GetConnection())
            {
                string sql = @"INSERT INTO CT_Archives (ContractId, ArchiveNo, ArchiveDate, ArchiveLocation, ArchiveType, Handler, Remarks) 
                            VALUES (@ContractId, @ArchiveNo, @ArchiveDate, @ArchiveLocation, @ArchiveType, @Handler, @Remarks);
                            SELECT last_insert_rowid();";
                return conn.ExecuteScalar<int>(sql, archive);
            }
        }

        #endregion

        #region 操作日志

        /// <summary>
        /// Any exception, from opening the connection to the insert, is swallowed so that writing a
        /// log entry never interrupts the calling operation. IpAddress is always stored empty, and
        /// OperationTime is set to local time instead of the column's default.
        /// </summary>
        public void WriteLog(int? contractId, string opType, string content, string module, int userId, string username)
        {
            try
            {
                using (var conn = GetConnection())
                {
                    conn.Execute(@"INSERT INTO CT_OperationLogs (ContractId, OperationType, OperationContent, Module, UserId, Username, IpAddress, OperationTime) 
                          VALUES (@contractId, @opType, @content, @module, @userId, @username, @ip, @now)",
                        new { contractId, opType, content, module, userId, username, ip = "", now = DateTime.Now });
                }
            }
            catch { }
        }

        /// <summary>
        /// Both date bounds are inclusive and apply only when given; keyword matches operation
        /// type, content or user name as a substring.
        /// </summary>
        public List<ContractOperationLog> GetOperationLogs(DateTime? startDate = null, DateTime? endDate = null, string keyword = null)
        {
            using (var conn = GetConnection())
            {
                string sql = "SELECT * FROM CT_OperationLogs WHERE 1=1";
                if (startDate.HasValue)
                {
                    sql += " AND OperationTime >= @start";
                }
                if (endDate.HasValue)
                {
                    sql += " AND OperationTime <= @end";
                }
                if (!string.IsNullOrEmpty(keyword))
                {
                    sql += " AND (OperationType LIKE @kw OR OperationContent LIKE @kw OR Username LIKE @kw)";
                }
                // LIMIT applies after the sort, so the result holds the 500 most recent matching
                // entries.
                sql += " ORDER BY OperationTime DESC LIMIT 500";
                
                return conn.Query<ContractOperationLog>(sql, new { start = startDate, end = endDate, kw = $"%{keyword}%" }).ToList();
            }
        }

        #endregion

        #region 统计数据

        /// <summary>
        /// Collects dashboard figures into a dictionary keyed by fixed strings, one query each on a
        /// single connection; callers must use the same keys and unbox ints or decimals
        /// accordingly.
        /// </summary>
        public Dictionary<string, object> GetDashboardStats()
        {
            using (var conn = GetConnection())
            {
                var stats = new Dictionary<string, object>();
                
                stats["totalContracts"] = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM CT_Contracts");
                stats["executingCount"] = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM CT_Contracts WHERE Status='执行中'");
                stats["pendingApprovalCount"] = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM CT_Contracts WHERE Status='待审批'");
                stats["completedCount"] = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM CT_Contracts WHERE Status='已完成'");
                stats["archivedCount"] = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM CT_Contracts WHERE Status='已归档'");
                stats["draftCount"] = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM CT_Contracts WHERE Status='草稿'");
                
                // Adds Amount for contracts in '执行中' or '已完成' as stored, without regard to
                // Currency. COALESCE turns the SUM of an empty set, which is NULL, into 0 so the
                // decimal conversion succeeds.
                stats["totalAmount"] = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(Amount),0) FROM CT_Contracts WHERE Status IN ('执行中','已完成')");
                // Received and paid totals come from payment records grouped by RecordType, not
                // from the plans' PaidAmount.
                stats["receivedAmount"] = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(Amount),0) FROM CT_PaymentRecords WHERE RecordType='收款'");
                // The following queries count '执行中' contracts whose EndDate lies between today and
                // 30 days from now (an end 20 days ahead counts, one that ended yesterday does
                // not), plans in '待执行' or '部分执行', and contracts whose CreatedAt carries the
                // current local year and month.
                stats["paidAmount"] = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(Amount),0) FROM CT_PaymentRecords WHERE RecordType='付款'");
                
                // 即将到期（30天内）
                stats["expiringCount"] = conn.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM CT_Contracts WHERE Status='执行中' AND EndDate <= @deadline AND EndDate >= @today",
                    new { deadline = DateTime.Now.AddDays(30), today = DateTime.Today });
                
                // 待付款计划
                stats["pendingPaymentCount"] = conn.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM CT_PaymentPlans WHERE Status IN ('待执行','部分执行')");
                
                // 本月新增
                stats["monthNewCount"] = conn.ExecuteScalar<int>(
                    "SELECT COUNT(*) FROM CT_Contracts WHERE strftime('%Y-%m',CreatedAt)=@ym",
                    new { ym = DateTime.Now.ToString("yyyy-MM") });
                
                // The dictionary holds 12 entries: nine counts as int and three amounts as
                // decimal.
                return stats;
            }
        }

        /// <summary>
        /// Same window as the dashboard's expiringCount with a configurable number of days,
        /// returned as dynamic rows with every contract column, soonest EndDate first. Example:
        /// days 7 keeps '执行中' contracts ending from today through a week ahead.
        /// </summary>
        public List<dynamic> GetExpiringContracts(int days = 30)
        {
            using (var conn = GetConnection())
            {
                return conn.Query<dynamic>(
                    @"SELECT * FROM CT_Contracts WHERE Status='执行中' AND EndDate <= @deadline AND EndDate >= @today ORDER BY EndDate",
                    new { deadline = DateTime.Now.AddDays(days), today = DateTime.Today }).ToList();
            }
        }

        /// <summary>
        /// Open plans ('待执行' or '部分执行') with contract number, name and partner name, earliest
        /// PlanDate first, as dynamic rows.
        /// </summary>
        public List<dynamic> GetPendingPayments()
        {
            using (var conn = GetConnection())
            {
                string sql = @"SELECT p.*, c.ContractNo, c.ContractName, c.PartnerName 
                            FROM CT_PaymentPlans p 
                            LEFT JOIN CT_Contracts c ON p.ContractId=c.Id 
                            WHERE p.Status IN ('待执行','部分执行') 
                            ORDER BY p.PlanDate";
                return conn.Query<dynamic>(sql).ToList();
            }
        }

        /// <summary>
        /// The count most recently created contracts, newest first; count is bound as a parameter
        /// to LIMIT.
        /// </summary>
        public List<dynamic> GetRecentContracts(int count = 10)
        {
            using (var conn = GetConnection())
            {
                return conn.Query<dynamic>(
                    "SELECT * FROM CT_Contracts ORDER BY CreatedAt DESC LIMIT @count",
                    new { count }).ToList();
            }
        }

        #endregion

        #region 模拟数据生成

        /// <summary>
        /// Replaces all business data with random demo data: users and categories are kept,
        /// everything else is deleted, then 12 partners and 1000 contracts with items, plans,
        /// records, invoices, approvals, changes, archives and log entries are generated. The
        /// connection is opened explicitly because both transactions need an open connection. One
        /// unseeded Random drives every choice, so each run differs.
        /// </summary>
        public void GenerateSimulatedData()
        {
            var rnd = new Random();
            using (var conn = GetConnection())
            {
                conn.Open();
                // Deletes the ten business tables, children before contracts and partners, and
                // removes their sqlite_sequence entries so new ids start again at 1. This
                // transaction commits on its own, so the wipe stands even if the generation below
                // rolls back.
                using (var trans = conn.BeginTransaction())
                {
                    // 先删除所有业务数据，保留用户和分类
                    conn.Execute("DELETE FROM CT_OperationLogs;", null, trans);
                    conn.Execute("DELETE FROM CT_Archives;", null, trans);
                    conn.Execute("DELETE FROM CT_Changes;", null, trans);
                    conn.Execute("DELETE FROM CT_Approvals;", null, trans);
                    conn.Execute("DELETE FROM CT_Invoices;", null, trans);
                    conn.Execute("DELETE FROM CT_PaymentRecords;", null, trans);
                    conn.Execute("DELETE FROM CT_PaymentPlans;", null, trans);
                    conn.Execute("DELETE FROM CT_ContractItems;", null, trans);
                    conn.Execute("DELETE FROM CT_Contracts;", null, trans);
                    conn.Execute("DELETE FROM CT_Partners;", null, trans);

                    // 重置自增ID
                    conn.Execute("DELETE FROM sqlite_sequence WHERE name IN ('CT_Contracts','CT_ContractItems','CT_PaymentPlans','CT_PaymentRecords','CT_Invoices','CT_Approvals','CT_Changes','CT_Archives','CT_OperationLogs','CT_Partners');", null, trans);

                    trans.Commit();
                }

                // Holds the whole generation, so either every generated row is committed or, on
                // any exception, none is and the exception is rethrown.
                using (var trans = conn.BeginTransaction())
                {
                    try
                    {
                        // 合作伙伴数据
                        var partners = new[] {
                            new { Name = "北京中科智云股份有限公司", Short = "中科智云", Type = "客户" },
                            new { Name = "上海华东供应链管理有限公司", Short = "华东供应链", Type = "供应商" },
                            new { Name = "广州锐捷信息技术有限公司", Short = "锐捷信息", Type = "客户" },
                            new { Name = "深圳前海宏盛投资发展有限公司", Short = "前海宏盛", Type = "客户" },
                            new { Name = "成都宏图科技有限公司", Short = "宏图科技", Type = "客户" },
                            new { Name = "四川长恒建材有限公司", Short = "长恒建材", Type = "供应商" },
                            new { Name = "杭州数云金融信息服务有限公司", Short = "数云金融", Type = "客户" },
                            new { Name = "武汉九州通医药集团股份有限公司", Short = "九州通医药", Type = "供应商" },
                            new { Name = "南京易创网络科技股份有限公司", Short = "易创网络", Type = "客户" },
                            new { Name = "重庆朝天门商贸有限公司", Short = "朝天门商贸", Type = "供应商" },
                            new { Name = "西安西部材料股份有限公司", Short = "西部材料", Type = "供应商" },
                            new { Name = "青岛海尔智家科技有限公司", Short = "海尔智家", Type = "客户" }
                        };
                        
                        // After the sequence reset on an empty table the partners receive ids 1 to
                        // 12; partnerIds keeps the ids returned by last_insert_rowid instead of
                        // assuming them.
                        var partnerIds = new List<int>();
                        int pIdx = 1;
                        foreach (var p in partners)
                        {
                            string[] persons = { "张经理", "李总", "王总监", "刘经理", "陈总", "赵主管" };
                            string[] banks = { "工商银行", "建设银行", "中国银行", "农业银行", "招商银行", "交通银行" };
                            // Codes run P-0001 to P-0012 in array order, independent of the random
                            // values below.
                            string code = $"P-{pIdx:D4}";
                            // Random.Next excludes its upper bound, so Rating is 3, 4 or 5, and
                            // every generated range here stops one below its stated maximum.
                            var pid = conn.ExecuteScalar<int>(@"
                                INSERT INTO CT_Partners (PartnerCode, PartnerName, ShortName, PartnerType, ContactPerson, Phone, Email, Address, TaxNumber, BankName, BankAccount, LegalPerson, Rating) 
                                VALUES (@PartnerCode, @PartnerName, @ShortName, @PartnerType, @ContactPerson, @Phone, @Email, @Address, @TaxNumber, @BankName, @BankAccount, @LegalPerson, @Rating);
                                SELECT last_insert_rowid();", new
                            {
                                PartnerCode = code,
                                PartnerName = p.Name,
                                ShortName = p.Short,
                                PartnerType = p.Type,
                                ContactPerson = persons[rnd.Next(persons.Length)],
                                Phone = $"1{rnd.Next(30,99)}{rnd.Next(10000000,99999999)}",
                                Email = $"contact{pIdx}@example.com",
                                Address = $"上海市浦东新区世纪大道{100+pIdx}号",
                                TaxNumber = $"91{rnd.Next(100000000,999999999)}{rnd.Next(10,99)}",
                                BankName = banks[rnd.Next(banks.Length)],
                                BankAccount = $"6222{rnd.Next(1000,9999)}{rnd.Next(10000000,99999999)}{rnd.Next(1000,9999)}",
                                LegalPerson = new[] { "周明", "吴峰", "郑华", "孙强" }[rnd.Next(4)],
                                Rating = rnd.Next(3, 6)
                            }, trans);
                            partnerIds.Add(pid);
                            pIdx++;
                        }

                        // Contracts take a random active category, so at least one must exist:
                        // with none, indexing the empty list throws and the whole generation rolls
                        // back.
                        var categories = conn.Query<ContractCategory>("SELECT * FROM CT_Categories WHERE IsActive=1", transaction: trans).ToList();
                        // The six generated types contain no labor contract, so the 'HR' prefix
                        // never occurs in demo numbers.
                        var contractTypes = new[] { "采购合同", "销售合同", "服务合同", "租赁合同", "工程合同", "合作协议" };
                        // No generated contract gets Status '已归档', so the dashboard's
                        // archivedCount stays 0 for demo data even though archive rows are
                        // created.
                        var statuses = new[] { "草稿", "待审批", "已审批", "执行中", "已完成", "已终止" };
                        var signSides = new[] { "我方", "对方", "双方" };
                        var currencies = new[] { "CNY", "USD", "EUR" };
                        var departments = new[] { "采购部", "销售部", "法务部", "财务部", "工程部", "行政部", "市场部" };
                        var handlers = new[] { "张伟", "李娜", "王强", "刘洋", "陈静", "赵磊", "黄敏", "周建华" };
                        var paymentMethods = new[] { "银行转账", "银行承兑汇票", "现金", "分期付款", "信用证" };
                        var stages = new[] { "预付款", "进度款", "验收款", "质保金", "尾款" };

                        var contractIds = new List<int>();

                        // 生成一千条合同
                        for (int i = 1; i <= 1000; i++)
                        {
                            // 合同类型，状态
                            string type = contractTypes[rnd.Next(contractTypes.Length)];
                            string st = statuses[rnd.Next(statuses.Length)];
                            // Signed 30 to 719 days ago, started 1 to 29 days after signing,
                            // ending 180 to 1094 days after starting; many contracts therefore end
                            // in the future and feed the expiring-contract queries.
                            DateTime signDate = DateTime.Now.AddDays(-rnd.Next(30, 720));
                            DateTime startDate = signDate.AddDays(rnd.Next(1, 30));
                            DateTime endDate = startDate.AddDays(rnd.Next(180, 1095));
                            // Partners are drawn from the ids inserted above, so every contract
                            // references an existing partner.
                            int partnerId = partnerIds[rnd.Next(partnerIds.Count)];
                            var cat = categories[rnd.Next(categories.Count)];
                            string prefix = "CT";
                            if (type.Contains("采购")) prefix = "PO";
                            else if (type.Contains("销售")) prefix = "SO";
                            else if (type.Contains("服务")) prefix = "SV";
                            else if (type.Contains("租赁")) prefix = "LE";
                            else if (type.Contains("工程")) prefix = "EN";
                            else if (type.Contains("合作")) prefix = "CO";
                            // The prefix mapping matches GenerateContractNo, but the number is
                            // prefix + sign year + loop index padded to five digits; e.g. contract
                            // 42 of type '销售合同' gets 'SO' + its sign year + '00042'. The loop
                            // index keeps numbers unique under the UNIQUE constraint.
                            string contractNo = $"{prefix}{signDate:yyyy}{i:D5}";
                            string contractName = GetContractName(type, rnd);
                            // A whole part from 50000 to 4999999 plus a fraction below 10000, so
                            // the amount stays below 5009999; it is rounded to cents when stored,
                            // while the description text uses the unrounded value.
                            double amount = rnd.Next(50000, 5000000) + rnd.NextDouble() * 10000;

                            // Looks up the partner's name inside the transaction and copies it
                            // onto the contract, the same denormalized copy that AddContract
                            // stores.
                            var cid = conn.ExecuteScalar<int>(@"
                                INSERT INTO CT_Contracts (ContractNo, ContractName, CategoryId, CategoryName, ContractType, PartnerId, PartnerName, SignSide, Amount, Currency, SignDate, StartDate, EndDate, Department, Signer, Handler, Status, PaymentMethod, DeliveryDate, Tags, Description, Remarks, CreatedBy, CreatedByName) 
                                VALUES (@ContractNo, @ContractName, @CategoryId, @CategoryName, @ContractType, @PartnerId, @PartnerName, @SignSide, @Amount, @Currency, @SignDate, @StartDate, @EndDate, @Department, @Signer, @Handler, @Status, @PaymentMethod, @DeliveryDate, @Tags, @Description, @Remarks, @CreatedBy, @CreatedByName);
                                SELECT last_insert_rowid();", new
                            {
                                ContractNo = contractNo,
                                ContractName = contractName,
                                CategoryId = cat.Id,
                                CategoryName = cat.CategoryName,
                                ContractType = type,
                                PartnerId = partnerId,
                                PartnerName = conn.QueryFirstOrDefault<string>("SELECT PartnerName FROM CT_Partners WHERE Id=@id", new { id = partnerId }, trans),
                                SignSide = signSides[rnd.Next(signSides.Length)],
                                Amount = Math.Round(amount, 2),
                                Currency = currencies[rnd.Next(currencies.Length)],
                                SignDate = signDate.ToString("yyyy-MM-dd"),
                                StartDate = startDate.ToString("yyyy-MM-dd"),
                                EndDate = endDate.ToString("yyyy-MM-dd"),
                                Department = departments[rnd.Next(departments.Length)],
                                Signer = handlers[rnd.Next(handlers.Length)],
                                Handler = handlers[rnd.Next(handlers.Length)],
                                Status = st,
                                PaymentMethod = paymentMethods[rnd.Next(paymentMethods.Length)],
                                DeliveryDate = startDate.AddDays(rnd.Next(30, 180)).ToString("yyyy-MM-dd"),
                                Tags = "",
                                Description = $"{contractName}，金额{amount:F2}元，{type}。",
                                Remarks = rnd.Next(3) == 0 ? "重点合同，需重点关注" : "",
                                CreatedBy = 0,
                                CreatedByName = "system"
                            }, trans);
                            contractIds.Add(cid);

                            // 合同明细
                            int itemCount = rnd.Next(2, 6);
                            // Each contract gets 2 to 5 items whose Amount is the product of the
                            // stored Quantity and UnitPrice; item totals are unrelated to the
                            // contract Amount.
                            for (int j = 1; j <= itemCount; j++)
                            {
                                int qty = rnd.Next(100, 5000);
                                int up = rnd.Next(10, 200);
                                conn.Execute(@"
                                    INSERT INTO CT_ContractItems (ContractId, ItemName, Content, Quantity, Unit, UnitPrice, Amount, SortOrder, Remarks) 
                                    VALUES (@ContractId, @ItemName, @Content, @Quantity, @Unit, @UnitPrice, @Amount, @SortOrder, @Remarks);", new
                                {
                                    ContractId = cid,
                                    ItemName = $"条款{j} - {GetItemName(type, rnd)}",
                                    Content = $"本条款约定{GetItemName(type, rnd)}的具体内容、数量、单价及交付要求。",
                                    Quantity = up,
                                    Unit = new[] { "个", "台", "套", "批", "项", "次" }[rnd.Next(6)],
                                    UnitPrice = qty,
                                    Amount = up * qty,
                                    SortOrder = j,
                                    Remarks = ""
                                }, trans);
                            }

                            // 收付款计划
                            int planCount = rnd.Next(2, 5);
                            // Procurement contracts get '付款' plans and all others '收款'; the same
                            // value becomes RecordType, which decides whether records count as
                            // received or paid on the dashboard.
                            string planType = type.Contains("采购") ? "付款" : "收款";
                            double totalAmount = Math.Round(amount, 2);
                            for (int k = 1; k <= planCount; k++)
                            {
                                // Splits the rounded total into planCount parts: every plan but
                                // the last gets total/planCount rounded to cents, and the last
                                // takes the remainder, so the parts add up to the total. Example:
                                // 100000.01 over 3 plans gives 33333.34, 33333.34 and 33333.33.
                                double planAmt = k == planCount ? totalAmount - (planCount - 1) * Math.Round(totalAmount / planCount, 2) : Math.Round(totalAmount / planCount, 2);
                                // Plans fall due every 30 days after the start date: 30, 60, 90
                                // and so on.
                                DateTime planDate = startDate.AddDays(k * 30);
                                // A completed contract has all plans completed; an executing one
                                // has its first two completed; every other plan is '待执行'.
                                string planSt = st == "已完成" ? "已完成" : (st == "执行中" && k <= 2 ? "已完成" : "待执行");
                                // Completed plans are fully paid; otherwise only the first plan
                                // gets its full amount with even odds, and the rest get 0.
                                double paid = planSt == "已完成" ? planAmt : (k == 1 && rnd.Next(2) == 0 ? planAmt : 0);

                                conn.Execute(@"
                                    INSERT INTO CT_PaymentPlans (ContractId, PlanNo, PlanType, PlanDate, PlanAmount, Currency, Stage, Description, Status, PaidAmount) 
                                    VALUES (@ContractId, @PlanNo, @PlanType, @PlanDate, @PlanAmount, @Currency, @Stage, @Description, @Status, @PaidAmount);", new
                                {
                                    ContractId = cid,
                                    PlanNo = $"{contractNo}-P{k}",
                                    PlanType = planType,
                                    PlanDate = planDate.ToString("yyyy-MM-dd"),
                                    PlanAmount = planAmt,
                                    Currency = "CNY",
                                    Stage = stages[rnd.Next(stages.Length)],
                                    Description = $"第{k}期{planType}",
                                    Status = planSt,
                                    PaidAmount = paid
                                }, trans);

                                // 如果已完成，添加收付款记录
                                if (planSt == "已完成")
                                {
                                    // Only completed plans get a payment record, dated 1 to 9 days
                                    // after the plan, for the full plan amount; PlanId is stored
                                    // as 0.
                                    DateTime recDate = planDate.AddDays(rnd.Next(1, 10));
                                    conn.Execute(@"
                                        INSERT INTO CT_PaymentRecords (ContractId, PlanId, RecordNo, RecordType, RecordDate, Amount, Currency, PaymentMethod, BankAccount, Handler, Description, CreatedBy) 
                                        VALUES (@ContractId, 0, @RecordNo, @RecordType, @RecordDate, @Amount, @Currency, @PaymentMethod, @BankAccount, @Handler, @Description, 0);", new
                                    {
                                        ContractId = cid,
                                        RecordNo = $"{contractNo}-R{k}",
                                        RecordType = planType,
                                        RecordDate = recDate.ToString("yyyy-MM-dd"),
                                        Amount = planAmt,
                                        Currency = "CNY",
                                        PaymentMethod = paymentMethods[rnd.Next(paymentMethods.Length)],
                                        BankAccount = $"6222{rnd.Next(1000,9999)}{rnd.Next(10000000,99999999)}{rnd.Next(1000,9999)}",
                                        Handler = handlers[rnd.Next(handlers.Length)],
                                        Description = $"第{k}期{planType}记录"
                                    }, trans);
                                }
                            }

                            // 发票（部分合同）
                            if (rnd.Next(2) == 0)
                            {
                                // Half the contracts get one invoice for 90% of the unrounded
                                // amount at the fixed 13% rate. Example: amount 200000 gives
                                // Amount 180000.00, TaxAmount 23400.00 and TotalAmount 203400.00.
                                decimal amt = Math.Round((decimal)amount * 0.9m, 2);
                                decimal taxRate = 0.13m;
                                decimal taxAmt = Math.Round(amt * taxRate, 2);
                                // For procurement the invoice is received ('收票') with the partner
                                // as seller; otherwise it is issued ('开票') with the partner as
                                // buyer. The number is built from sign date and loop index.
                                conn.Execute(@"
                                    INSERT INTO CT_Invoices (ContractId, InvoiceNo, InvoiceCode, InvoiceType, InvoiceDirection, InvoiceDate, Amount, TaxRate, TaxAmount, TotalAmount, Buyer, Seller, Status, Handler) 
                                    VALUES (@ContractId, @InvoiceNo, @InvoiceCode, @InvoiceType, @InvoiceDirection, @InvoiceDate, @Amount, @TaxRate, @TaxAmount, @TotalAmount, @Buyer, @Seller, @Status, @Handler);", new
                                {
                                    ContractId = cid,
                                    InvoiceNo = $"INV-{signDate:yyyyMMdd}-{i:D5}",
                                    InvoiceCode = $"{rnd.Next(100000000,999999999)}{rnd.Next(10,99)}",
                                    InvoiceType = rnd.Next(2) == 0 ? "增值税专用发票" : "增值税普通发票",
                                    InvoiceDirection = type.Contains("采购") ? "收票" : "开票",
                                    InvoiceDate = signDate.AddDays(rnd.Next(1, 30)).ToString("yyyy-MM-dd"),
                                    Amount = amt,
                                    TaxRate = taxRate,
                                    TaxAmount = taxAmt,
                                    TotalAmount = amt + taxAmt,
                                    Buyer = type.Contains("采购") ? "本公司" : conn.QueryFirstOrDefault<string>("SELECT PartnerName FROM CT_Partners WHERE Id=@id", new { id = partnerId }, trans),
                                    Seller = type.Contains("采购") ? conn.QueryFirstOrDefault<string>("SELECT PartnerName FROM CT_Partners WHERE Id=@id", new { id = partnerId }, trans) : "本公司",
                                    Status = "正常",
                                    Handler = handlers[rnd.Next(handlers.Length)]
                                }, trans);
                            }

                            // 审批记录
                            if (st != "草稿")
                            {
                                string[] stages2 = { "部门审批", "法务审批", "财务审批", "总经理审批" };
                                // Non-draft contracts get 1 to 4 approval steps taken in order
                                // from the stage list; approver names are indexed by the same step
                                // number, so both arrays must keep four entries.
                                int apCount = rnd.Next(1, stages2.Length + 1);
                                for (int a = 0; a < apCount; a++)
                                {
                                    // Every step but the last passes; the last is rejected with a
                                    // one-in-four chance, and the opinion text follows the result.
                                    // The contract's Status is not adjusted to match.
                                    string res = (a < apCount - 1) ? "通过" : (rnd.Next(4) == 0 ? "驳回" : "通过");
                                    conn.Execute(@"
                                        INSERT INTO CT_Approvals (ContractId, ApprovalStage, ApproverId, ApproverName, ApprovalDate, ApprovalResult, ApprovalOpinion, SortOrder) 
                                        VALUES (@ContractId, @ApprovalStage, 0, @ApproverName, @ApprovalDate, @ApprovalResult, @ApprovalOpinion, @SortOrder);", new
                                    {
                                        ContractId = cid,
                                        ApprovalStage = stages2[a],
                                        ApproverName = new[] { "周董", "吴总", "郑总监", "孙经理" }[a],
                                        ApprovalDate = signDate.AddDays(a + 1).ToString("yyyy-MM-dd HH:mm:ss"),
                                        ApprovalResult = res,
                                        ApprovalOpinion = res == "通过" ? "同意" : "需修改条款后重新提交",
                                        SortOrder = a + 1
                                    }, trans);
                                }
                            }

                            // 合同变更（少量）
                            if (rnd.Next(5) == 0 && st != "草稿")
                            {
                                decimal before = (decimal)Math.Round(amount, 2);
                                // The factor 1 + (r − 0.5) × 0.2, with r in [0, 1), keeps the new
                                // amount within ±10%; e.g. r = 0.75 turns 100000 into 105000. One
                                // in five non-draft contracts gets such a change, and the
                                // contract's Amount stays unchanged.
                                decimal after = before * (1 + (decimal)(rnd.NextDouble() - 0.5) * 0.2m);
                                conn.Execute(@"
                                    INSERT INTO CT_Changes (ContractId, ChangeNo, ChangeDate, ChangeType, ChangeReason, BeforeContent, AfterContent, BeforeAmount, AfterAmount, Handler, Approver, Remarks) 
                                    VALUES (@ContractId, @ChangeNo, @ChangeDate, @ChangeType, @ChangeReason, @BeforeContent, @AfterContent, @BeforeAmount, @AfterAmount, @Handler, @Approver, @Remarks);", new
                                {
                                    ContractId = cid,
                                    ChangeNo = $"{contractNo}-CH1",
                                    ChangeDate = startDate.AddDays(rnd.Next(30, 180)).ToString("yyyy-MM-dd"),
                                    ChangeType = "金额变更",
                                    ChangeReason = "根据市场行情调整合同金额",
                                    BeforeContent = $"原金额：{before:F2}元",
                                    AfterContent = $"调整后金额：{after:F2}元",
                                    BeforeAmount = before,
                                    AfterAmount = Math.Round(after, 2),
                                    Handler = handlers[rnd.Next(handlers.Length)],
                                    Approver = "周董",
                                    Remarks = ""
                                }, trans);
                            }

                            // 归档（已完成或已终止的合同）
                            if (st == "已完成" || st == "已终止")
                            {
                                // Completed and terminated contracts are archived 1 to 29 days
                                // after their end date, which can lie in the future. The type is
                                // paper with probability 1/3, otherwise electronic or both with
                                // even odds, so each type ends up at about one third.
                                conn.Execute(@"
                                    INSERT INTO CT_Archives (ContractId, ArchiveNo, ArchiveDate, ArchiveLocation, ArchiveType, Handler, Remarks) 
                                    VALUES (@ContractId, @ArchiveNo, @ArchiveDate, @ArchiveLocation, @ArchiveType, @Handler, @Remarks);", new
                                {
                                    ContractId = cid,
                                    ArchiveNo = $"AR-{signDate:yyyy}{i:D5}",
                                    ArchiveDate = endDate.AddDays(rnd.Next(1, 30)).ToString("yyyy-MM-dd"),
                                    ArchiveLocation = $"档案室{rnd.Next(1,6)}排{rnd.Next(1,10)}柜",
                                    ArchiveType = rnd.Next(3) == 0 ? "纸质" : (rnd.Next(2) == 0 ? "电子" : "纸质+电子"),
                                    Handler = handlers[rnd.Next(handlers.Length)],
                                    Remarks = ""
                                }, trans);
                            }

                            // 操作日志
                            conn.Execute(@"
                                INSERT INTO CT_OperationLogs (ContractId, OperationType, OperationContent, Module, UserId, Username, IpAddress, OperationTime) 
                                VALUES (@ContractId, @OperationType, @OperationContent, @Module, 0, 'system', '127.0.0.1', @OperationTime);", new
                            {
                                ContractId = cid,
                                OperationType = "新增",
                                OperationContent = $"新建合同 {contractNo}",
                                Module = "合同管理",
                                OperationTime = signDate.ToString("yyyy-MM-dd HH:mm:ss")
                            }, trans);
                        }

                        // Reached only after all 1000 contracts and their rows were inserted.
                        trans.Commit();
                    }
                    catch
                    {
                        // Undoes only the generation; the wipe committed by the first transaction
                        // stays.
                        trans.Rollback();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Picks a random name for an exact contract type; the lookup table is rebuilt on every
        /// call, and types not in it get '通用合同'.
        /// </summary>
        private string GetContractName(string contractType, Random rnd)
        {
            var names = new Dictionary<string, string[]>
            {
                { "采购合同", new[] { "原材料采购合同", "设备采购合同", "办公用品采购合同", "IT设备采购合同", "生产原料采购合同" } },
                { "销售合同", new[] { "产品销售合同", "软件销售合同", "设备销售合同", "年度销售合同", "代理销售合同" } },
                { "服务合同", new[] { "IT运维服务合同", "咨询服务合同", "技术服务合同", "外包服务合同", "培训服务合同" } },
                { "租赁合同", new[] { "办公场地租赁合同", "设备租赁合同", "仓储租赁合同", "厂房租赁合同" } },
                { "工程合同", new[] { "建设工程施工合同", "装修工程合同", "弱电工程合同", "园林绿化工程合同" } },
                { "合作协议", new[] { "战略合作协议", "技术合作协议", "市场推广合作协议", "框架合作协议" } }
            };
            if (names.ContainsKey(contractType))
                return names[contractType][rnd.Next(names[contractType].Length)];
            return "通用合同";
        }

        /// <summary>
        /// Same scheme as GetContractName, returning an item label for a type, or '服务内容' when the
        /// type is not in the table.
        /// </summary>
        private string GetItemName(string contractType, Random rnd)
        {
            var names = new Dictionary<string, string[]>
            {
                { "采购合同", new[] { "原材料", "设备", "配件", "耗材", "软件" } },
                { "销售合同", new[] { "产品A", "产品B", "设备", "软件许可", "服务包" } },
                { "服务合同", new[] { "运维服务", "咨询服务", "技术支持", "培训服务", "实施服务" } },
                { "租赁合同", new[] { "场地租赁", "设备租赁", "仓储租赁" } },
                { "工程合同", new[] { "施工费用", "材料费用", "设计费用", "监理费用" } },
                { "合作协议", new[] { "合作项目", "技术服务", "市场推广" } }
            };
            if (names.ContainsKey(contractType))
                return names[contractType][rnd.Next(names[contractType].Length)];
            return "服务内容";
        }

        /// <summary>
        /// 清空所有模拟数据
        /// </summary>
        public void ClearSimulatedData()
        {
            // Runs the same wipe as the first step of GenerateSimulatedData but rolls back on any
            // error, so the tables are either all emptied or left as they were. Users and
            // categories are kept; the sample partners return on the next Initialize because
            // CT_Partners is then empty.
            using (var conn = GetConnection())
            {
                conn.Open();
                using (var trans = conn.BeginTransaction())
                {
                    try
                    {
                        conn.Execute("DELETE FROM CT_OperationLogs;", null, trans);
                        conn.Execute("DELETE FROM CT_Archives;", null, trans);
                        conn.Execute("DELETE FROM CT_Changes;", null, trans);
                        conn.Execute("DELETE FROM CT_Approvals;", null, trans);
                        conn.Execute("DELETE FROM CT_Invoices;", null, trans);
                        conn.Execute("DELETE FROM CT_PaymentRecords;", null, trans);
                        conn.Execute("DELETE FROM CT_PaymentPlans;", null, trans);
                        conn.Execute("DELETE FROM CT_ContractItems;", null, trans);
                        conn.Execute("DELETE FROM CT_Contracts;", null, trans);
                        conn.Execute("DELETE FROM CT_Partners;", null, trans);
                        conn.Execute("DELETE FROM sqlite_sequence WHERE name IN ('CT_Contracts','CT_ContractItems','CT_PaymentPlans','CT_PaymentRecords','CT_Invoices','CT_Approvals','CT_Changes','CT_Archives','CT_OperationLogs','CT_Partners');", null, trans);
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
