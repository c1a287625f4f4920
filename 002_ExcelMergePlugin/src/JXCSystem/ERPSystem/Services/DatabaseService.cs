/*
 * Single data-access object that the rest of the program reaches through Instance. That property
 * creates it lazily and runs Initialize, which prepares the system database and the current
 * account set's database. Each public method opens a fresh SQLite connection through Run, and Sys
 * or Data decides which file it opens. Data reads _connectionString at call time, so Initialize
 * must have succeeded first, and SwitchAccountSet redirects every later business call. Inventory
 * changes and order saves run inside transactions. Shared helpers build SQL from the table and
 * column names their callers pass in.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Dapper;
using JXCSystem.ERPSystem.Models;

namespace JXCSystem.ERPSystem.Services
{
    /// <summary>
    /// 进销存数据库服务 (SQLite)，文件在 %LOCALAPPDATA%\JXCSystem 下：
    /// jxc_system.db 存用户、操作日志、账套列表和排课数据；每个账套的业务数据（分类、仓库、产品、客户、供应商、
    /// 库存及流水、采购/销售订单）各存一个 jxc_set_{账套Id}.db，切换账套即切换 GetConnection 所连的文件。
    /// </summary>
    public class DatabaseService
    {
        /// <summary>
        /// Created once under _lock and returned by Instance from then on.
        /// </summary>
        private static DatabaseService _instance;
        private static readonly object _lock = new object();

        private readonly string _folder;
        private readonly string _systemConnectionString;
        /// <summary>
        /// Stays null until Initialize finishes. SwitchAccountSet replaces it, and calls already
        /// running keep the connection they opened.
        /// </summary>
        private string _connectionString;

        /// <summary>库存预警：数量不超过 10，或可用数量不大于 0（与库存页、报表页的状态一致）</summary>
        private const string LowStock = "(i.Quantity<=10 OR i.Quantity-i.LockedQuantity<=0)";

        public static DatabaseService Instance
        {
            get
            {
                // The check outside the lock avoids locking on every access. The second check
                // inside the lock stops two threads that both saw null from each creating an
                // instance.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new DatabaseService();
                            // Any exception from Initialize is discarded, so Instance still
                            // returns the object. In that case _connectionString may still be null
                            // until Initialize is called again.
                            try { _instance.Initialize(); } catch { }
                        }
                    }
                }
                return _instance;
            }
        }

        private DatabaseService()
        {
            // CreateDirectory does nothing when the folder already exists, so this is harmless on
            // every start.
            _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JXCSystem");
            Directory.CreateDirectory(_folder);
            _systemConnectionString = ConnectionString(Path.Combine(_folder, "jxc_system.db"));
        }

        /// <summary>
        /// Pooling keeps SQLite file handles open after Dispose. This is why DeleteAccountSet
        /// clears the pools before deleting files.
        /// </summary>
        private static string ConnectionString(string file) => $"Data Source={file};Version=3;Pooling=True;Max Pool Size=50;";
        private string AccountSetFile(int id) => Path.Combine(_folder, $"jxc_set_{id}.db");

        /// <summary>当前账套数据库的连接（未打开）</summary>
        public SQLiteConnection GetConnection() => new SQLiteConnection(_connectionString);

        /// <summary>
        /// Opens a connection, runs the delegate and disposes the connection even if the delegate
        /// throws. Callers whose work returns nothing return 0 to fit the Func signature.
        /// </summary>
        private static T Run<T>(string connectionString, Func<SQLiteConnection, T> work)
        {
            using (var conn = new SQLiteConnection(connectionString))
            {
                conn.Open();
                return work(conn);
            }
        }
        private T Sys<T>(Func<SQLiteConnection, T> work) => Run(_systemConnectionString, work);
        private T Data<T>(Func<SQLiteConnection, T> work) => Run(_connectionString, work);

        private static string Like(string keyword) => string.IsNullOrWhiteSpace(keyword) ? null : "%" + keyword.Trim() + "%";
        /// <summary>
        /// Used for order status and transaction type filters; an empty string also becomes null.
        /// </summary>
        private static string Filter(string value) => string.IsNullOrEmpty(value) || value == "全部" ? null : value;

        #region 初始化

        /// <summary>
        /// Creates the system tables and seeds them, then picks the current account set and builds
        /// its database. CREATE TABLE IF NOT EXISTS and the COUNT(*) guards make a repeated call
        /// add no duplicate rows.
        /// </summary>
        public void Initialize()
        {
            Sys(conn =>
            {
                // Switches the file to write-ahead logging. This creates the -wal and -shm side
                // files that DeleteAccountSet also removes.
                conn.Execute("PRAGMA journal_mode=WAL;");
                conn.Execute(@"
CREATE TABLE IF NOT EXISTS Users (Id INTEGER PRIMARY KEY AUTOINCREMENT, Username VARCHAR(50) NOT NULL UNIQUE, Password VARCHAR(100) NOT NULL,
  RealName VARCHAR(50), Role VARCHAR(20) DEFAULT 'Operator', Department VARCHAR(50), Phone VARCHAR(20), Email VARCHAR(100),
  IsActive INTEGER DEFAULT 1, CreatedAt DATETIME DEFAULT (datetime('now','localtime')), LastLoginAt DATETIME, CreatedBy VARCHAR(50));
CREATE TABLE IF NOT EXISTS OperationLogs (Id INTEGER PRIMARY KEY AUTOINCREMENT, Username VARCHAR(50), Action VARCHAR(30), Module VARCHAR(50),
  Content VARCHAR(1000), CreatedAt DATETIME DEFAULT (datetime('now','localtime')));
CREATE TABLE IF NOT EXISTS AccountSets (Id INTEGER PRIMARY KEY AUTOINCREMENT, Name VARCHAR(80) NOT NULL, Type VARCHAR(20), Remark VARCHAR(200),
  IsCurrent INTEGER DEFAULT 0, CreatedAt DATETIME DEFAULT (datetime('now','localtime')));
CREATE TABLE IF NOT EXISTS ScheduleGrades (Id INTEGER PRIMARY KEY AUTOINCREMENT, GradeName VARCHAR(30) NOT NULL, SortOrder INTEGER DEFAULT 0);
CREATE TABLE IF NOT EXISTS ScheduleTeachers (Id INTEGER PRIMARY KEY AUTOINCREMENT, TeacherCode VARCHAR(30) NOT NULL, TeacherName VARCHAR(50) NOT NULL,
  Gender VARCHAR(4), Age INTEGER, Title VARCHAR(30), Subjects VARCHAR(100), MaxDailyHours INTEGER DEFAULT 6, MaxWeeklyHours INTEGER DEFAULT 20,
  Campus VARCHAR(20), IsPregnant INTEGER DEFAULT 0, IsElderly INTEGER DEFAULT 0, IsActive INTEGER DEFAULT 1);
CREATE TABLE IF NOT EXISTS ScheduleClasses (Id INTEGER PRIMARY KEY AUTOINCREMENT, ClassName VARCHAR(50) NOT NULL, GradeId INTEGER,
  HeadTeacherId INTEGER DEFAULT 0, StudentCount INTEGER DEFAULT 0, IsActive INTEGER DEFAULT 1);");
                // 默认管理员 admin，密码 123456（MD5 保存）
                if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Users") == 0)
                    conn.Execute("INSERT INTO Users (Username, Password, RealName, Role, Department, CreatedBy) VALUES ('admin', @p, '系统管理员', 'Admin', '信息技术部', 'system')",
                        new { p = Utils.Utils.MD5Hash("123456") });
                // The first account set is inserted with IsCurrent 1, so the lookup below finds a
                // current set on a fresh install.
                if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM AccountSets") == 0)
                    conn.Execute("INSERT INTO AccountSets (Name, Type, Remark, IsCurrent) VALUES ('默认账套', '公司', '系统初始账套', 1)");
                // Dapper runs the INSERT once for each element of the sequence. The Select index +
                // 1 gives SortOrder values 1 to 6 in list order.
                if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM ScheduleGrades") == 0)
                    conn.Execute("INSERT INTO ScheduleGrades (GradeName, SortOrder) VALUES (@n, @s)",
                        new[] { "一年级", "二年级", "三年级", "四年级", "五年级", "六年级" }.Select((n, i) => new { n, s = i + 1 }));
                return 0;
            });
            // Falls back to the first set by Id when none is flagged current. First throws if the
            // table is empty.
            var current = GetCurrentAccountSet() ?? GetAccountSets().First();
            _connectionString = InitializeAccountSet(current.Id);
        }

        /// <summary>建好账套库的表并放入初始分类和仓库，返回其连接串</summary>
        private string InitializeAccountSet(int id)
        {
            // For example, id 3 maps to jxc_set_3.db in the same folder.
            string cs = ConnectionString(AccountSetFile(id));
            Run(cs, conn =>
            {
                conn.Execute("PRAGMA journal_mode=WAL;");
                conn.Execute(@"
CREATE TABLE IF NOT EXISTS Categories (Id INTEGER PRIMARY KEY AUTOINCREMENT, CategoryName VARCHAR(50) NOT NULL, IsActive INTEGER DEFAULT 1);
CREATE TABLE IF NOT EXISTS Warehouses (Id INTEGER PRIMARY KEY AUTOINCREMENT, WarehouseName VARCHAR(50) NOT NULL, IsActive INTEGER DEFAULT 1);
CREATE TABLE IF NOT EXISTS Products (Id INTEGER PRIMARY KEY AUTOINCREMENT, ProductCode VARCHAR(50) NOT NULL, ProductName VARCHAR(100) NOT NULL,
  CategoryId INTEGER DEFAULT 1, Specification VARCHAR(100), Unit VARCHAR(20), Barcode VARCHAR(50), Material VARCHAR(50), Color VARCHAR(30), Size VARCHAR(30),
  MinStock DECIMAL(18,2) DEFAULT 0, MaxStock DECIMAL(18,2) DEFAULT 0, SafetyStock DECIMAL(18,2) DEFAULT 0, PurchasePrice DECIMAL(18,4) DEFAULT 0,
  SalesPrice DECIMAL(18,4) DEFAULT 0, WholesalePrice DECIMAL(18,4) DEFAULT 0, Description VARCHAR(500), IsActive INTEGER DEFAULT 1,
  CreatedAt DATETIME DEFAULT (datetime('now','localtime')));
CREATE TABLE IF NOT EXISTS Customers (Id INTEGER PRIMARY KEY AUTOINCREMENT, CustomerCode VARCHAR(50) NOT NULL, CustomerName VARCHAR(100) NOT NULL,
  ShortName VARCHAR(50), ContactPerson VARCHAR(50), Phone VARCHAR(30), Email VARCHAR(100), Address VARCHAR(200), TaxNumber VARCHAR(50),
  BankName VARCHAR(80), BankAccount VARCHAR(50), CreditLimit DECIMAL(18,2) DEFAULT 0, CustomerType VARCHAR(30), Region VARCHAR(50),
  Rating INTEGER DEFAULT 3, Notes VARCHAR(500), IsActive INTEGER DEFAULT 1, CreatedAt DATETIME DEFAULT (datetime('now','localtime')));
CREATE TABLE IF NOT EXISTS Suppliers (Id INTEGER PRIMARY KEY AUTOINCREMENT, SupplierCode VARCHAR(50) NOT NULL, SupplierName VARCHAR(100) NOT NULL,
  ShortName VARCHAR(50), ContactPerson VARCHAR(50), Phone VARCHAR(30), Email VARCHAR(100), Address VARCHAR(200), TaxNumber VARCHAR(50),
  BankName VARCHAR(80), BankAccount VARCHAR(50), PaymentTerms VARCHAR(100), SupplyCategory VARCHAR(50), Rating INTEGER DEFAULT 3,
  Notes VARCHAR(500), IsActive INTEGER DEFAULT 1, CreatedAt DATETIME DEFAULT (datetime('now','localtime')));
CREATE TABLE IF NOT EXISTS Inventory (Id INTEGER PRIMARY KEY AUTOINCREMENT, ProductId INTEGER NOT NULL, WarehouseId INTEGER NOT NULL,
  Quantity DECIMAL(18,4) DEFAULT 0, LockedQuantity DECIMAL(18,4) DEFAULT 0, AvgCost DECIMAL(18,6) DEFAULT 0, UpdatedAt DATETIME,
  UNIQUE (ProductId, WarehouseId));
CREATE TABLE IF NOT EXISTS InventoryTransactions (Id INTEGER PRIMARY KEY AUTOINCREMENT, ProductId INTEGER NOT NULL, WarehouseId INTEGER NOT NULL,
  TransactionType VARCHAR(20), Direction VARCHAR(5), Quantity DECIMAL(18,4), UnitPrice DECIMAL(18,4), Amount DECIMAL(18,2),
  BalanceQuantity DECIMAL(18,4), ReferenceNo VARCHAR(50), CreatedBy VARCHAR(50), CreatedAt DATETIME DEFAULT (datetime('now','localtime')));
CREATE TABLE IF NOT EXISTS PurchaseOrders (Id INTEGER PRIMARY KEY AUTOINCREMENT, OrderNumber VARCHAR(50) NOT NULL UNIQUE, SupplierId INTEGER,
  OrderDate DATETIME, ExpectedDate DATETIME, WarehouseId INTEGER DEFAULT 1, TotalAmount DECIMAL(18,2) DEFAULT 0, PaidAmount DECIMAL(18,2) DEFAULT 0,
  Status VARCHAR(20) DEFAULT '待审核', PaymentStatus VARCHAR(20) DEFAULT '未付款', Creator VARCHAR(50), Approver VARCHAR(50), ApprovedAt DATETIME,
  Notes VARCHAR(500), CreatedAt DATETIME DEFAULT (datetime('now','localtime')));
CREATE TABLE IF NOT EXISTS PurchaseOrderDetails (Id INTEGER PRIMARY KEY AUTOINCREMENT, OrderId INTEGER NOT NULL, ProductId INTEGER NOT NULL,
  Quantity DECIMAL(18,4), UnitPrice DECIMAL(18,4), Amount DECIMAL(18,2), ReceivedQuantity DECIMAL(18,4) DEFAULT 0);
CREATE TABLE IF NOT EXISTS SalesOrders (Id INTEGER PRIMARY KEY AUTOINCREMENT, OrderNumber VARCHAR(50) NOT NULL UNIQUE, CustomerId INTEGER,
  OrderDate DATETIME, DeliveryDate DATETIME, WarehouseId INTEGER DEFAULT 1, TotalAmount DECIMAL(18,2) DEFAULT 0, ReceivedAmount DECIMAL(18,2) DEFAULT 0,
  Status VARCHAR(20) DEFAULT '待审核', PaymentStatus VARCHAR(20) DEFAULT '未收款', Creator VARCHAR(50), Approver VARCHAR(50), ApprovedAt DATETIME,
  DeliveryAddress VARCHAR(200), Notes VARCHAR(500), CreatedAt DATETIME DEFAULT (datetime('now','localtime')));
CREATE TABLE IF NOT EXISTS SalesOrderDetails (Id INTEGER PRIMARY KEY AUTOINCREMENT, OrderId INTEGER NOT NULL, ProductId INTEGER NOT NULL,
  Quantity DECIMAL(18,4), UnitPrice DECIMAL(18,4), Amount DECIMAL(18,2), ShippedQuantity DECIMAL(18,4) DEFAULT 0);");
                // 分类 1 是产品未选分类时的归属；仓库 1、3 是采购单、销售单未选仓库时的默认仓库
                if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Categories") == 0)
                    conn.Execute("INSERT INTO Categories (CategoryName) VALUES (@n)", new[] { "默认分类", "原材料", "成品", "配件" }.Select(n => new { n }));
                // On a fresh table AUTOINCREMENT gives these three warehouses Ids 1, 2 and 3 in
                // list order.
                if (conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Warehouses") == 0)
                    conn.Execute("INSERT INTO Warehouses (WarehouseName) VALUES (@n)", new[] { "原料仓", "半成品仓", "成品仓" }.Select(n => new { n }));
                return 0;
            });
            return cs;
        }

        #endregion

        #region 用户与操作日志

        public List<User> GetAllUsers() => Sys(c => c.Query<User>("SELECT * FROM Users ORDER BY Id").ToList());

        /// <summary>新建用户，密码以 MD5 保存；用户名重复时抛出异常</summary>
        public int CreateUser(User user)
        {
            // Builds parameters from the user object and adds Hash. The SQL uses @Hash, so the
            // plain Password property is never stored.
            var p = new DynamicParameters(user);
            p.Add("Hash", Utils.Utils.MD5Hash(user.Password));
            // last_insert_rowid() runs in the same command on the same connection, so it returns
            // the Id of the row just inserted.
            return Sys(c => c.ExecuteScalar<int>(@"INSERT INTO Users (Username, Password, RealName, Role, Department, Phone, Email, IsActive, CreatedBy)
                VALUES (@Username, @Hash, @RealName, @Role, @Department, @Phone, @Email, @IsActive, @CreatedBy); SELECT last_insert_rowid();", p));
        }

        /// <summary>更新用户资料（不含密码）；为 null 的字段保持原值，所以 new User { Id, IsActive = false } 只停用该用户</summary>
        public void UpdateUser(User user) => Sys(c => c.Execute(@"UPDATE Users SET Username=IFNULL(@Username, Username), RealName=IFNULL(@RealName, RealName),
            Role=IFNULL(@Role, Role), Department=IFNULL(@Department, Department), Phone=IFNULL(@Phone, Phone), Email=IFNULL(@Email, Email),
            IsActive=@IsActive WHERE Id=@Id", user));

        /// <summary>
        /// Hashes with the same MD5Hash as CreateUser, so stored passwords stay in one format.
        /// </summary>
        public void ResetPassword(int userId, string newPassword) =>
            Sys(c => c.Execute("UPDATE Users SET Password=@p WHERE Id=@userId", new { p = Utils.Utils.MD5Hash(newPassword), userId }));

        /// <summary>
        /// CreatedAt is filled by the column default with local time.
        /// </summary>
        public void LogAction(string username, string action, string module, string content) =>
            Sys(c => c.Execute("INSERT INTO OperationLogs (Username, Action, Module, Content) VALUES (@username, @action, @module, @content)",
                new { username, action, module, content }));

        #endregion

        #region 账套

        public List<AccountSet> GetAccountSets() => Sys(c => c.Query<AccountSet>("SELECT * FROM AccountSets ORDER BY Id").ToList());

        /// <summary>
        /// Reads the whole list and returns null when no row is flagged.
        /// </summary>
        public AccountSet GetCurrentAccountSet() => GetAccountSets().FirstOrDefault(a => a.IsCurrent);

        /// <summary>新建账套及其空数据库（含初始分类和仓库）</summary>
        public AccountSet AddAccountSet(string name, string type, string remark)
        {
            // The new row takes IsCurrent's default of 0, so adding a set does not switch to it.
            int id = Sys(c => c.ExecuteScalar<int>("INSERT INTO AccountSets (Name, Type, Remark) VALUES (@name, @type, @remark); SELECT last_insert_rowid();",
                new { name, type, remark }));
            // Creates the database file and seeds it now, so switching to the set or comparing
            // sets finds it ready.
            InitializeAccountSet(id);
            return GetAccountSets().First(a => a.Id == id);
        }

        public void UpdateAccountSet(int id, string name, string type, string remark) =>
            Sys(c => c.Execute("UPDATE AccountSets SET Name=@name, Type=@type, Remark=@remark WHERE Id=@id", new { id, name, type, remark }));

        /// <summary>删除账套及其数据库文件；当前使用的账套不能删除</summary>
        public void DeleteAccountSet(int id)
        {
            // When no set is flagged current the check passes for any id.
            if (GetCurrentAccountSet()?.Id == id) throw new InvalidOperationException("不能删除当前使用的账套，请先切换到其他账套。");
            Sys(c => c.Execute("DELETE FROM AccountSets WHERE Id=@id", new { id }));
            // Releases pooled handles that would otherwise keep the files open. File.Delete does
            // not throw when a side file does not exist.
            SQLiteConnection.ClearAllPools();
            foreach (var suffix in new[] { "", "-wal", "-shm" }) File.Delete(AccountSetFile(id) + suffix);
        }

        /// <summary>切换当前账套：此后 GetConnection 及所有业务方法都使用该账套的数据库</summary>
        public void SwitchAccountSet(int id)
        {
            // The account set's database is prepared before the flag changes. If this throws,
            // neither the IsCurrent flags nor _connectionString change.
            string cs = InitializeAccountSet(id);
            // One statement sets the chosen row to 1 and every other row to 0. An id that matches
            // no row leaves every set at 0.
            Sys(c => c.Execute("UPDATE AccountSets SET IsCurrent=CASE WHEN Id=@id THEN 1 ELSE 0 END", new { id }));
            // Assigned last, so Data calls move to the new file only after both steps above have
            // succeeded.
            _connectionString = cs;
        }

        /// <summary>逐个账套读取经营数据；读不出的账套带 Error 返回</summary>
        public List<AccountSetStats> GetAccountSetComparison() => GetAccountSets().Select(a =>
        {
            AccountSetStats s;
            try
            {
                // FailIfMissing=True makes a missing file throw instead of creating an empty
                // database, and the catch below reports it as Error. The base connection string
                // ends with ";", so the extra key can be appended directly.
                s = Run(ConnectionString(AccountSetFile(a.Id)) + "FailIfMissing=True;", c => c.QueryFirst<AccountSetStats>($@"SELECT
 (SELECT COUNT(*) FROM Products WHERE IsActive=1) ProductCount, (SELECT COUNT(*) FROM Customers WHERE IsActive=1) CustomerCount,
 (SELECT COUNT(*) FROM Suppliers WHERE IsActive=1) SupplierCount,
 (SELECT COUNT(*) FROM PurchaseOrders WHERE Status<>'已取消') PurchaseOrderCount,
 (SELECT IFNULL(SUM(TotalAmount), 0) FROM PurchaseOrders WHERE Status<>'已取消') PurchaseAmount,
 (SELECT COUNT(*) FROM SalesOrders WHERE Status<>'已取消') SalesOrderCount,
 (SELECT IFNULL(SUM(TotalAmount), 0) FROM SalesOrders WHERE Status<>'已取消') SalesAmount,
 (SELECT IFNULL(SUM(Quantity*AvgCost), 0) FROM Inventory) InventoryValue,
 (SELECT COUNT(*) FROM Inventory i WHERE {LowStock}) LowStockCount"));
            }
            catch (Exception ex) { s = new AccountSetStats { Error = ex.Message }; }
            // Copied from the account-set list in both the success and the error case, so every
            // entry can be labelled.
            s.Name = a.Name; s.Type = a.Type; s.IsCurrent = a.IsCurrent;
            return s;
        }).ToList();

        #endregion

        #region 基础资料：分类、仓库、产品、客户、供应商

        public List<Category> GetAllCategories() => Data(c => c.Query<Category>("SELECT Id, CategoryName FROM Categories WHERE IsActive=1 ORDER BY Id").ToList());

        public List<Warehouse> GetAllWarehouses() => Data(c => c.Query<Warehouse>("SELECT Id, WarehouseName FROM Warehouses WHERE IsActive=1 ORDER BY Id").ToList());

        /// <summary>
        /// A null categoryId or a blank keyword drops that condition; only products with IsActive=1
        /// are returned.
        /// </summary>
        public List<Product> GetAllProducts(string keyword = null, int? categoryId = null) => Data(c => c.Query<Product>(
            @"SELECT p.*, c.CategoryName FROM Products p LEFT JOIN Categories c ON c.Id=p.CategoryId WHERE p.IsActive=1
              AND (@kw IS NULL OR p.ProductCode LIKE @kw OR p.ProductName LIKE @kw OR p.Specification LIKE @kw OR p.Barcode LIKE @kw)
              AND (@categoryId IS NULL OR p.CategoryId=@categoryId) ORDER BY p.Id", new { kw = Like(keyword), categoryId }).ToList());

        /// <summary>
        /// Passes no transaction. The Product's own Id decides between insert and update, as Save
        /// describes.
        /// </summary>
        public int SaveProduct(Product p) => Data(c => Save(c, null, "Products", p.Id, p,
            "ProductCode,ProductName,CategoryId,Specification,Unit,Barcode,Material,Color,Size,MinStock,MaxStock,SafetyStock,PurchasePrice,SalesPrice,WholesalePrice,Description"));

        /// <summary>
        /// Sets IsActive to 0 and keeps the row, so inventory and order lines that reference its Id
        /// still join to it.
        /// </summary>
        public void DeleteProduct(int id) => SoftDelete("Products", id);

        public List<Customer> GetAllCustomers(string keyword = null) => Data(c => c.Query<Customer>(
            @"SELECT * FROM Customers WHERE IsActive=1 AND (@kw IS NULL OR CustomerCode LIKE @kw OR CustomerName LIKE @kw OR ShortName LIKE @kw
              OR ContactPerson LIKE @kw OR Phone LIKE @kw) ORDER BY Id", new { kw = Like(keyword) }).ToList());

        public int SaveCustomer(Customer customer) => Data(c => Save(c, null, "Customers", customer.Id, customer,
            "CustomerCode,CustomerName,ShortName,ContactPerson,Phone,Email,Address,TaxNumber,BankName,BankAccount,CreditLimit,CustomerType,Region,Rating,Notes"));

        public void DeleteCustomer(int id) => SoftDelete("Customers", id);

        public List<Supplier> GetAllSuppliers(string keyword = null) => Data(c => c.Query<Supplier>(
            @"SELECT * FROM Suppliers WHERE IsActive=1 AND (@kw IS NULL OR SupplierCode LIKE @kw OR SupplierName LIKE @kw OR ShortName LIKE @kw
              OR ContactPerson LIKE @kw OR Phone LIKE @kw) ORDER BY Id", new { kw = Like(keyword) }).ToList());

        public int SaveSupplier(Supplier supplier) => Data(c => Save(c, null, "Suppliers", supplier.Id, supplier,
            "SupplierCode,SupplierName,ShortName,ContactPerson,Phone,Email,Address,TaxNumber,BankName,BankAccount,PaymentTerms,SupplyCategory,Rating,Notes"));

        public void DeleteSupplier(int id) => SoftDelete("Suppliers", id);

        /// <summary>Id 为 0 时插入并返回新 Id，否则按 Id 更新所列字段</summary>
        private static int Save(IDbConnection c, IDbTransaction tx, string table, int id, object row, string columns)
        {
            // Example: columns "A,B" with a non-zero id give "UPDATE T SET A=@A, B=@B WHERE
            // Id=@Id". @Id is read from the row object's Id property, not from the id argument, so
            // the row needs an Id property.
            var names = columns.Split(',');
            if (id != 0)
            {
                c.Execute($"UPDATE {table} SET {string.Join(", ", names.Select(n => n + "=@" + n))} WHERE Id=@Id", row, tx);
                return id;
            }
            // Insert branch: the columns are listed in the given order with matching @ names, and
            // the new rowid is returned.
            return c.ExecuteScalar<int>($"INSERT INTO {table} ({columns}) VALUES ({string.Join(", ", names.Select(n => "@" + n))}); SELECT last_insert_rowid();", row, tx);
        }

        /// <summary>
        /// Hides the row from every Get* list that filters on IsActive=1.
        /// </summary>
        private void SoftDelete(string table, int id) => Data(c => c.Execute($"UPDATE {table} SET IsActive=0 WHERE Id=@id", new { id }));

        #endregion

        #region 库存

        /// <summary>
        /// The LowStock condition is added only when lowStockOnly is true. Products with IsActive=0
        /// are left out even if they still have stock. Rows are ordered by product code and then by
        /// warehouse Id.
        /// </summary>
        public List<InventoryItem> GetInventory(int? warehouseId, int? categoryId, string keyword, bool lowStockOnly) => Data(c => c.Query<InventoryItem>(
            $@"SELECT i.ProductId, p.ProductCode, p.ProductName, p.Specification, p.Unit, w.WarehouseName, i.Quantity, i.LockedQuantity,
              i.Quantity-i.LockedQuantity AS AvailableQuantity, i.AvgCost, i.Quantity*i.AvgCost AS TotalValue
              FROM Inventory i JOIN Products p ON p.Id=i.ProductId JOIN Warehouses w ON w.Id=i.WarehouseId
              WHERE p.IsActive=1 AND (@warehouseId IS NULL OR i.WarehouseId=@warehouseId) AND (@categoryId IS NULL OR p.CategoryId=@categoryId)
              AND (@kw IS NULL OR p.ProductCode LIKE @kw OR p.ProductName LIKE @kw OR p.Specification LIKE @kw){(lowStockOnly ? " AND " + LowStock : "")}
              ORDER BY p.ProductCode, w.Id", new { warehouseId, categoryId, kw = Like(keyword) }).ToList());

        /// <summary>
        /// 库存变动：quantity 入库为正、出库为负。入库按移动加权平均重算成本
        /// （如 10 件 @5 后再入 10 件 @7，结存 20 件、成本 6），出库成本不变；同时记一条流水（数量取绝对值，附结存数量）。
        /// </summary>
        public void UpdateInventory(int productId, int warehouseId, decimal quantity, string transactionType, string direction,
            decimal unitPrice, string referenceNo, string createdBy) => Data(c =>
        {
            // The read, the calculation and both writes share one transaction. Disposing it
            // without Commit after an exception rolls all of them back.
            using (var tx = c.BeginTransaction())
            {
                var cur = c.QueryFirstOrDefault<InventoryItem>("SELECT Quantity, AvgCost FROM Inventory WHERE ProductId=@productId AND WarehouseId=@warehouseId",
                    new { productId, warehouseId }, tx) ?? new InventoryItem();
                // Quantity carries its sign, so an outflow of -4 from 10 leaves a balance of 6.
                decimal balance = cur.Quantity + quantity;
                // Outflows keep the old cost. An inflow into zero or negative stock, or one that
                // leaves a non-positive balance, takes unitPrice. Otherwise the cost is weighted;
                // for example, 4 units at 2.5 plus 6 at 3 give (10 + 18) / 10 = 2.8. The result is
                // rounded to 6 places to match AvgCost DECIMAL(18,6).
                decimal avgCost = quantity <= 0 ? cur.AvgCost : cur.Quantity <= 0 || balance <= 0 ? unitPrice
                    : Math.Round((cur.Quantity * cur.AvgCost + quantity * unitPrice) / balance, 6);
                // Upserts on the UNIQUE (ProductId, WarehouseId) key. An existing row keeps its
                // LockedQuantity, and a new row gets the default 0.
                c.Execute(@"INSERT INTO Inventory (ProductId, WarehouseId, Quantity, AvgCost, UpdatedAt) VALUES (@productId, @warehouseId, @balance, @avgCost, @now)
                    ON CONFLICT (ProductId, WarehouseId) DO UPDATE SET Quantity=excluded.Quantity, AvgCost=excluded.AvgCost, UpdatedAt=excluded.UpdatedAt",
                    new { productId, warehouseId, balance, avgCost, now = DateTime.Now }, tx);
                c.Execute(@"INSERT INTO InventoryTransactions (ProductId, WarehouseId, TransactionType, Direction, Quantity, UnitPrice, Amount, BalanceQuantity, ReferenceNo, CreatedBy)
                    VALUES (@productId, @warehouseId, @transactionType, @direction, @qty, @unitPrice, @amount, @balance, @referenceNo, @createdBy)",
                    new { productId, warehouseId, transactionType, direction, qty = Math.Abs(quantity), unitPrice, amount = Math.Abs(quantity) * unitPrice, balance, referenceNo, createdBy }, tx);
                tx.Commit();
            }
            return 0;
        });

        /// <summary>
        /// Returns the newest rows first by Id, 500 by default. The LEFT JOINs keep rows whose
        /// product or warehouse row no longer exists.
        /// </summary>
        public List<InventoryTransaction> GetTransactions(string transactionType = null, int limit = 500) => Data(c => c.Query<InventoryTransaction>(
            @"SELECT t.*, p.ProductName, w.WarehouseName FROM InventoryTransactions t LEFT JOIN Products p ON p.Id=t.ProductId
              LEFT JOIN Warehouses w ON w.Id=t.WarehouseId WHERE (@type IS NULL OR t.TransactionType=@type) ORDER BY t.Id DESC LIMIT @limit",
            new { type = Filter(transactionType), limit }).ToList());

        #endregion

        #region 采购单与销售单

        /// <summary>按状态（null 或“全部”为不限）和日期（按天，含两端）筛选，新单在前</summary>
        public List<PurchaseOrder> GetPurchaseOrders(string status = null, DateTime? startDate = null, DateTime? endDate = null) =>
            Orders<PurchaseOrder>("PurchaseOrders", "Supplier", status, startDate, endDate);

        public List<SalesOrder> GetSalesOrders(string status = null, DateTime? startDate = null, DateTime? endDate = null) =>
            Orders<SalesOrder>("SalesOrders", "Customer", status, startDate, endDate);

        public List<PurchaseOrderDetail> GetPurchaseOrderDetails(int orderId) => Details<PurchaseOrderDetail>("PurchaseOrderDetails", orderId);

        public List<SalesOrderDetail> GetSalesOrderDetails(int orderId) => Details<SalesOrderDetail>("SalesOrderDetails", orderId);

        /// <summary>保存单头并以 details 替换全部明细，返回单据 Id</summary>
        public int SavePurchaseOrder(PurchaseOrder order, List<PurchaseOrderDetail> details) => SaveOrder("PurchaseOrders", order.Id, order,
            "OrderNumber,SupplierId,OrderDate,ExpectedDate,WarehouseId,TotalAmount,Status,Creator,Notes", "PurchaseOrderDetails", details);

        public int SaveSalesOrder(SalesOrder order, List<SalesOrderDetail> details) => SaveOrder("SalesOrders", order.Id, order,
            "OrderNumber,CustomerId,OrderDate,DeliveryDate,WarehouseId,TotalAmount,Status,Creator,DeliveryAddress,Notes", "SalesOrderDetails", details);

        /// <summary>改状态；给出 approver 时记为审核人。改为“已完成”时各明细视为全部入库</summary>
        public void UpdatePurchaseOrderStatus(int id, string status, string approver) =>
            SetStatus("PurchaseOrders", "PurchaseOrderDetails", "ReceivedQuantity", id, status, approver);

        /// <summary>改状态；给出 approver 时记为审核人。改为“已完成”时各明细视为全部出库</summary>
        public void UpdateSalesOrderStatus(int id, string status, string approver) =>
            SetStatus("SalesOrders", "SalesOrderDetails", "ShippedQuantity", id, status, approver);

        public void DeletePurchaseOrder(int id) => DeleteOrder("PurchaseOrders", "PurchaseOrderDetails", id);

        public void DeleteSalesOrder(int id) => DeleteOrder("SalesOrders", "SalesOrderDetails", id);

        /// <summary>
        /// party names the joined table and the name column; for example, "Customer" joins
        /// Customers on CustomerId and returns CustomerName. start drops its time of day. The end
        /// bound is exclusive at midnight after the end day, so orders made at any time on the end
        /// day are included.
        /// </summary>
        private List<T> Orders<T>(string table, string party, string status, DateTime? start, DateTime? end) => Data(c => c.Query<T>(
            $@"SELECT o.*, x.{party}Name FROM {table} o LEFT JOIN {party}s x ON x.Id=o.{party}Id
              WHERE (@status IS NULL OR o.Status=@status) AND (@start IS NULL OR o.OrderDate>=@start) AND (@end IS NULL OR o.OrderDate<@end)
              ORDER BY o.Id DESC", new { status = Filter(status), start = start?.Date, end = end?.Date.AddDays(1) }).ToList());

        /// <summary>
        /// The LEFT JOIN keeps detail lines even when their product row is missing; the product
        /// fields are then null.
        /// </summary>
        private List<T> Details<T>(string table, int orderId) => Data(c => c.Query<T>(
            $@"SELECT d.*, p.ProductCode, p.ProductName, p.Specification, p.Unit FROM {table} d LEFT JOIN Products p ON p.Id=d.ProductId
              WHERE d.OrderId=@orderId ORDER BY d.Id", new { orderId }).ToList());

        /// <summary>
        /// One transaction covers the header save, the deletion of all old detail lines and the
        /// reinsertion of each detail. id is reassigned after Save, so a new order's details get
        /// its new Id. If details is null, the loop throws and the transaction rolls back.
        /// </summary>
        private int SaveOrder<TDetail>(string table, int id, object order, string columns, string detailTable, List<TDetail> details) => Data(c =>
        {
            using (var tx = c.BeginTransaction())
            {
                id = Save(c, tx, table, id, order, columns);
                c.Execute($"DELETE FROM {detailTable} WHERE OrderId=@id", new { id }, tx);
                foreach (var d in details)
                {
                    // Parameters come from the detail object, plus the header's OrderId.
                    var p = new DynamicParameters(d);
                    p.Add("OrderId", id);
                    c.Execute($"INSERT INTO {detailTable} (OrderId, ProductId, Quantity, UnitPrice, Amount) VALUES (@OrderId, @ProductId, @Quantity, @UnitPrice, @Amount)", p, tx);
                }
                tx.Commit();
                return id;
            }
        });

        private void SetStatus(string table, string detailTable, string doneColumn, int id, string status, string approver) => Data(c => c.Execute(
            $@"UPDATE {table} SET Status=@status, Approver=IFNULL(@approver, Approver), ApprovedAt=CASE WHEN @approver IS NULL THEN ApprovedAt ELSE @now END WHERE Id=@id;
               UPDATE {detailTable} SET {doneColumn}=Quantity WHERE OrderId=@id AND @status='已完成';", new { id, status, approver, now = DateTime.Now }));

        /// <summary>
        /// Deletes the detail lines first and the header second, in one command.
        /// </summary>
        private void DeleteOrder(string table, string detailTable, int id) =>
            Data(c => c.Execute($"DELETE FROM {detailTable} WHERE OrderId=@id; DELETE FROM {table} WHERE Id=@id;", new { id }));

        #endregion

        #region 排课：年级、教师、班级（行以 列名→值 的字典表示）

        /// <summary>
        /// Dapper's non-generic Query returns rows that implement IDictionary&lt;string,
        /// object&gt;, so the cast exposes each row as column name to value.
        /// </summary>
        public List<IDictionary<string, object>> GetScheduleGrades() =>
            Sys(c => c.Query("SELECT * FROM ScheduleGrades ORDER BY SortOrder, Id").Cast<IDictionary<string, object>>().ToList());

        public List<IDictionary<string, object>> GetScheduleTeachers() =>
            Sys(c => c.Query("SELECT * FROM ScheduleTeachers WHERE IsActive=1 ORDER BY Id").Cast<IDictionary<string, object>>().ToList());

        public int AddScheduleTeacher(IDictionary<string, object> teacher) => Insert("ScheduleTeachers", teacher);

        public void UpdateScheduleTeacher(int id, IDictionary<string, object> teacher)
        {
            var p = new DynamicParameters(teacher);
            p.Add("Id", id);
            // Each dictionary key becomes both a column name and a parameter name; for example,
            // keys TeacherName and Age give "SET TeacherName=@TeacherName, Age=@Age WHERE Id=@Id".
            Sys(c => c.Execute($"UPDATE ScheduleTeachers SET {string.Join(", ", teacher.Keys.Select(k => k + "=@" + k))} WHERE Id=@Id", p));
        }

        public int AddScheduleClass(IDictionary<string, object> cls) => Insert("ScheduleClasses", cls);

        private int Insert(string table, IDictionary<string, object> row) => Sys(c => c.ExecuteScalar<int>(
            $"INSERT INTO {table} ({string.Join(", ", row.Keys)}) VALUES ({string.Join(", ", row.Keys.Select(k => "@" + k))}); SELECT last_insert_rowid();",
            new DynamicParameters(row)));

        #endregion
    }
}
