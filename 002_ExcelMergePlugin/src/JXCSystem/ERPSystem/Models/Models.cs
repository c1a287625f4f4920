/*
 * Row classes read and written by DatabaseService. User and AccountSet come from the system
 * database. AccountSetStats is filled by one summary query per account set. The remaining classes
 * map rows of the current account set's database. Some fields are computed in a SELECT or filled
 * only by a join, and some are never written back by the save methods.
 */
using System;

namespace JXCSystem.ERPSystem.Models
{
    // 进销存（及各 ERP 子系统共用）的数据模型：可写属性，供 Dapper 映射。名称类字段（SupplierName 等）来自关联查询。

    public class User
    {
        public int Id { get; set; }
        public string Username { get; set; }
        /// <summary>
        /// CreateUser receives the plain password here and stores its MD5 hash instead. Rows
        /// returned by GetAllUsers carry the stored hash.
        /// </summary>
        public string Password { get; set; }
        public string RealName { get; set; }
        public string Role { get; set; }            // Admin / Manager / Operator / Viewer
        public string Department { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// UpdateUser writes IsActive without an IFNULL fallback. A User built only to change other
        /// fields must leave this true, or the account is deactivated.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; }
        public DateTime? LastLoginAt { get; set; }
        public string CreatedBy { get; set; }
    }

    public class AccountSet
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }            // 公司 / 组织 / 门店
        public string Remark { get; set; }
        /// <summary>
        /// SwitchAccountSet sets this flag to 1 for the chosen row and 0 for every other row in one
        /// statement. Initialize seeds the first set with 1.
        /// </summary>
        public bool IsCurrent { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>一个账套的经营数据汇总；读取失败时 Error 非空</summary>
    public class AccountSetStats
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public bool IsCurrent { get; set; }
        /// <summary>
        /// GetAccountSetComparison sets this field only when reading the set's database throws. The
        /// numeric fields then stay zero and only Name, Type and IsCurrent are filled.
        /// </summary>
        public string Error { get; set; }
        /// <summary>
        /// Product, customer and supplier counts include only rows with IsActive=1. Order counts
        /// and amounts leave out orders in the cancelled status '已取消'.
        /// </summary>
        public int ProductCount { get; set; }
        public int CustomerCount { get; set; }
        public int SupplierCount { get; set; }
        public int PurchaseOrderCount { get; set; }
        public decimal PurchaseAmount { get; set; }
        public int SalesOrderCount { get; set; }
        public decimal SalesAmount { get; set; }
        /// <summary>
        /// Sum of Quantity × AvgCost over every Inventory row of the set.
        /// </summary>
        public decimal InventoryValue { get; set; }
        /// <summary>
        /// Counts Inventory rows, which are product–warehouse pairs, that match the LowStock
        /// condition. A product short in two warehouses counts twice.
        /// </summary>
        public int LowStockCount { get; set; }
    }

    public class Customer
    {
        public int Id { get; set; }
        public string CustomerCode { get; set; }
        public string CustomerName { get; set; }
        public string ShortName { get; set; }
        public string ContactPerson { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string Address { get; set; }
        public string TaxNumber { get; set; }
        public string BankName { get; set; }
        public string BankAccount { get; set; }
        public decimal CreditLimit { get; set; }
        public string CustomerType { get; set; }
        public string Region { get; set; }
        /// <summary>
        /// Matches the Rating column default of 3.
        /// </summary>
        public int Rating { get; set; } = 3;
        public string Notes { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class Supplier
    {
        public int Id { get; set; }
        public string SupplierCode { get; set; }
        public string SupplierName { get; set; }
        public string ShortName { get; set; }
        public string ContactPerson { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }
        public string Address { get; set; }
        public string TaxNumber { get; set; }
        public string BankName { get; set; }
        public string BankAccount { get; set; }
        public string PaymentTerms { get; set; }
        public string SupplyCategory { get; set; }
        public int Rating { get; set; } = 3;
        public string Notes { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class Product
    {
        public int Id { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public int CategoryId { get; set; }
        /// <summary>
        /// Filled only by the LEFT JOIN in GetAllProducts, so it is null when the CategoryId
        /// matches no category. SaveProduct does not write it.
        /// </summary>
        public string CategoryName { get; set; }
        public string Specification { get; set; }
        public string Unit { get; set; }
        public string Barcode { get; set; }
        public string Material { get; set; }
        public string Color { get; set; }
        public string Size { get; set; }
        public decimal MinStock { get; set; }
        public decimal MaxStock { get; set; }
        public decimal SafetyStock { get; set; }
        public decimal PurchasePrice { get; set; }
        public decimal SalesPrice { get; set; }
        public decimal WholesalePrice { get; set; }
        public string Description { get; set; }
    }

    public class Category
    {
        public int Id { get; set; }
        public string CategoryName { get; set; }
    }

    public class Warehouse
    {
        public int Id { get; set; }
        public string WarehouseName { get; set; }
    }

    /// <summary>一个产品在一个仓库的库存</summary>
    public class InventoryItem
    {
        /// <summary>
        /// UpdateInventory also reuses this class to read just Quantity and AvgCost. When no row
        /// exists it uses a fresh instance whose values are all zero.
        /// </summary>
        public int ProductId { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public string Specification { get; set; }
        public string Unit { get; set; }
        /// <summary>
        /// Comes from the Warehouses join in GetInventory; the warehouse Id itself is not mapped.
        /// </summary>
        public string WarehouseName { get; set; }
        public decimal Quantity { get; set; }
        public decimal LockedQuantity { get; set; }
        public decimal AvailableQuantity { get; set; }  // Quantity - LockedQuantity
        public decimal AvgCost { get; set; }            // 移动加权平均成本
        public decimal TotalValue { get; set; }         // Quantity × AvgCost
    }

    /// <summary>库存流水：Quantity 为正数，方向由 Direction（In/Out）表示；BalanceQuantity 为发生后结存</summary>
    public class InventoryTransaction
    {
        public string ProductName { get; set; }
        public string WarehouseName { get; set; }
        public string TransactionType { get; set; }
        /// <summary>
        /// Passed through as given by the caller of UpdateInventory. The sign of the quantity
        /// argument, not this field, decides whether the balance goes up or down.
        /// </summary>
        public string Direction { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        /// <summary>
        /// Set by UpdateInventory to |quantity| × UnitPrice; for example, an outflow of 3 at price
        /// 8 gives Amount 24.
        /// </summary>
        public decimal Amount { get; set; }
        public decimal BalanceQuantity { get; set; }
        public string ReferenceNo { get; set; }
        public string CreatedBy { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class PurchaseOrder
    {
        public int Id { get; set; }
        public string OrderNumber { get; set; }
        public int SupplierId { get; set; }
        public string SupplierName { get; set; }
        public DateTime OrderDate { get; set; }
        public DateTime? ExpectedDate { get; set; }
        public int WarehouseId { get; set; }
        public decimal TotalAmount { get; set; }
        /// <summary>
        /// Not in the column list of SavePurchaseOrder, so saving an order never changes it. A new
        /// row starts at the column default of 0.
        /// </summary>
        public decimal PaidAmount { get; set; }
        /// <summary>
        /// Changed by UpdatePurchaseOrderStatus. Setting '已完成' also sets ReceivedQuantity to
        /// Quantity on every detail line of the order.
        /// </summary>
        public string Status { get; set; }          // 待审核 / 已审核 / 部分入库 / 已完成 / 已取消
        /// <summary>
        /// Not written by SavePurchaseOrder. New rows take the column default '未付款'.
        /// </summary>
        public string PaymentStatus { get; set; }
        public string Creator { get; set; }
        public string Notes { get; set; }
    }

    public class PurchaseOrderDetail
    {
        /// <summary>
        /// Only ProductId, Quantity, UnitPrice and Amount are inserted by SaveOrder; the code,
        /// name, specification and unit come from the Products join in Details.
        /// </summary>
        public int ProductId { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public string Specification { get; set; }
        public string Unit { get; set; }
        public decimal Quantity { get; set; }
        /// <summary>
        /// Not inserted by SaveOrder, so it starts at 0. UpdatePurchaseOrderStatus with '已完成'
        /// copies Quantity into it. Re-saving the order deletes and reinserts the details, which
        /// brings it back to 0.
        /// </summary>
        public decimal ReceivedQuantity { get; set; }
        public decimal UnitPrice { get; set; }
        /// <summary>
        /// Stored exactly as given by SaveOrder, like TotalAmount on the order header.
        /// </summary>
        public decimal Amount { get; set; }
    }

    public class SalesOrder
    {
        public int Id { get; set; }
        public string OrderNumber { get; set; }
        public int CustomerId { get; set; }
        public string CustomerName { get; set; }
        public DateTime OrderDate { get; set; }
        public DateTime? DeliveryDate { get; set; }
        public int WarehouseId { get; set; }
        public decimal TotalAmount { get; set; }
        /// <summary>
        /// Not in SaveSalesOrder's column list, so saving leaves it unchanged. A new row starts at
        /// 0.
        /// </summary>
        public decimal ReceivedAmount { get; set; }
        public string Status { get; set; }          // 待审核 / 已审核 / 部分出库 / 已完成 / 已取消
        /// <summary>
        /// Not written by SaveSalesOrder. New rows take the column default '未收款'.
        /// </summary>
        public string PaymentStatus { get; set; }
        public string Creator { get; set; }
        public string DeliveryAddress { get; set; }
        public string Notes { get; set; }
    }

    public class SalesOrderDetail
    {
        public int ProductId { get; set; }
        public string ProductCode { get; set; }
        public string ProductName { get; set; }
        public string Specification { get; set; }
        public string Unit { get; set; }
        public decimal Quantity { get; set; }
        /// <summary>
        /// Same life cycle as ReceivedQuantity: it starts at 0, is set to Quantity when the order
        /// is marked '已完成', and returns to 0 when the order is saved again.
        /// </summary>
        public decimal ShippedQuantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal Amount { get; set; }
    }
}
