/*
 * Defines plain data classes for contract-management records: contracts, categories, partners,
 * line items, payment plans and records, invoices, approvals, changes, archives and operation
 * logs. The classes hold no logic. Records refer to each other through integer ids such as
 * ContractId, PartnerId, CategoryId, PlanId and ParentId. Several classes also carry display
 * fields marked as filled by joined queries. Defaults set in initializers apply to each new
 * instance until a caller overwrites them; examples are CNY currency, a starting status and a
 * CreatedAt of the local time at construction.
 */
using System;

namespace JXCSystem.ERPSystem.合同管理系统.Models
{
    /// <summary>
    /// 合同信息模型
    /// </summary>
    public class Contract
    {
        public int Id { get; set; }
        public string ContractNo { get; set; }          // 合同编码
        public string ContractName { get; set; }        // 合同名称
        public int CategoryId { get; set; }             // 合同分类
        /// <summary>
        /// Kept beside CategoryId for display; nothing in this class keeps the two in step.
        /// </summary>
        public string CategoryName { get; set; }        // 分类名称（关联查询）
        public string ContractType { get; set; }        // 合同类型：采购合同、销售合同、服务合同、租赁合同等
        public int PartnerId { get; set; }              // 合作方ID（客户/供应商）
        public string PartnerName { get; set; }         // 合作方名称（关联查询）
        public string SignSide { get; set; }            // 签署方（我方/对方）
        /// <summary>
        /// Decimal keeps money amounts exact; the currency code beside it defaults to CNY.
        /// </summary>
        public decimal Amount { get; set; }             // 合同金额
        public string Currency { get; set; } = "CNY";   // 币种
        /// <summary>
        /// SignDate, StartDate and EndDate are non-nullable, so an unset one holds
        /// DateTime.MinValue rather than null.
        /// </summary>
        public DateTime SignDate { get; set; }          // 签署日期
        public DateTime StartDate { get; set; }         // 生效日期
        public DateTime EndDate { get; set; }           // 到期日期
        public string Department { get; set; }          // 承办部门
        public string Signer { get; set; }              // 签署人
        public string Handler { get; set; }             // 经办人
        public string PaymentMethod { get; set; }       // 付款方式
        /// <summary>
        /// Unlike the DateTime fields above, this is a string, so it can hold free text as well as
        /// a date.
        /// </summary>
        public string DeliveryDate { get; set; }        // 交货/交付时间
        /// <summary>
        /// A new object starts in the first listed state; the class itself enforces no order
        /// between the listed states.
        /// </summary>
        public string Status { get; set; } = "草稿";    // 状态：草稿、待审核、审核中、已审核、已签署、履行中、已完成、已终止、已作废
        public string Tags { get; set; }                // 标签（分号分隔）
        public string AttachmentPath { get; set; }      // 附件路径（JSON数组）
        public string Description { get; set; }         // 合同摘要/说明
        public string Remarks { get; set; }             // 备注
        /// <summary>
        /// The initializer runs once per instance at construction and uses local time, not UTC.
        /// UpdatedAt stays null until something sets it.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public DateTime? UpdatedAt { get; set; }
        public int CreatedBy { get; set; }              // 创建人ID
        public string CreatedByName { get; set; }       // 创建人姓名（关联查询）
    }

    /// <summary>
    /// 合同分类模型
    /// </summary>
    public class ContractCategory
    {
        public int Id { get; set; }
        public string CategoryCode { get; set; }        // 分类编码
        public string CategoryName { get; set; }        // 分类名称
        /// <summary>
        /// Nullable, so a category can have no parent at all.
        /// </summary>
        public int? ParentId { get; set; }              // 父分类ID（支持多级）
        public string Description { get; set; }         // 分类描述
        public int SortOrder { get; set; }              // 排序序号
        public bool IsActive { get; set; } = true;      // 是否启用
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// 合作方信息模型（客户/供应商统一管理）
    /// </summary>
    public class ContractPartner
    {
        /// <summary>
        /// PartnerEditDialog never sets Id, IsActive or CreatedAt. A partner it creates therefore
        /// carries 0, true and its construction time into AddPartner.
        /// </summary>
        public int Id { get; set; }
        public string PartnerCode { get; set; }         // 合作方编码
        public string PartnerName { get; set; }         // 合作方名称
        public string ShortName { get; set; }           // 简称
        /// <summary>
        /// The edit dialog writes one of its three combo texts here and matches stored values
        /// against them by exact text.
        /// </summary>
        public string PartnerType { get; set; }         // 类型：客户、供应商、其他
        public string ContactPerson { get; set; }       // 联系人
        public string Phone { get; set; }               // 联系电话
        public string Email { get; set; }               // 电子邮箱
        public string Address { get; set; }             // 地址
        public string TaxNumber { get; set; }           // 税号
        public string BankName { get; set; }            // 开户银行
        public string BankAccount { get; set; }         // 银行账号
        public string LegalPerson { get; set; }         // 法人代表
        /// <summary>
        /// Default 3 matches the dialog's starting spinner value; that spinner throws on values
        /// outside 1–5.
        /// </summary>
        public int Rating { get; set; } = 3;            // 评级（1-5）
        public string Remarks { get; set; }             // 备注
        public bool IsActive { get; set; } = true;      // 是否启用
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// 合同明细条目
    /// </summary>
    public class ContractItem
    {
        public int Id { get; set; }
        public int ContractId { get; set; }             // 合同ID
        public string ItemName { get; set; }            // 条目名称
        public string Content { get; set; }             // 条目内容
        /// <summary>
        /// The explicit zero defaults equal the decimal default anyway. Amount is stored on its
        /// own, and nothing in this class computes it from Quantity and UnitPrice.
        /// </summary>
        public decimal Quantity { get; set; } = 0;      // 数量
        public string Unit { get; set; }                // 单位
        public decimal UnitPrice { get; set; } = 0;     // 单价
        public decimal Amount { get; set; } = 0;        // 金额
        public int SortOrder { get; set; }              // 排序
        public string Remarks { get; set; }             // 备注
    }

    /// <summary>
    /// 付款计划
    /// </summary>
    public class PaymentPlan
    {
        public int Id { get; set; }
        public int ContractId { get; set; }             // 合同ID
        public string PlanNo { get; set; }              // 计划编号
        public string PlanType { get; set; }            // 计划类型：付款计划、收款计划
        public DateTime PlanDate { get; set; }          // 计划日期
        public decimal PlanAmount { get; set; }         // 计划金额
        public string Currency { get; set; } = "CNY";   // 币种
        public string Status { get; set; } = "待执行";   // 状态：待执行、进行中、已完成、已取消
        public string Stage { get; set; }               // 阶段说明
        public string Description { get; set; }         // 描述
        /// <summary>
        /// Starts at 0 and is stored apart from PlanAmount; nothing here computes the remaining
        /// balance or compares the two.
        /// </summary>
        public decimal PaidAmount { get; set; } = 0;    // 已付/已收金额
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        // 关联字段（查询时填充）
        public string ContractNo { get; set; }
        public string ContractName { get; set; }
        public string PartnerName { get; set; }
    }

    /// <summary>
    /// 付款/收款记录
    /// </summary>
    public class PaymentRecord
    {
        public int Id { get; set; }
        public int ContractId { get; set; }             // 合同ID
        /// <summary>
        /// Nullable, so a record can stand without a plan, while ContractId is a plain required
        /// int.
        /// </summary>
        public int? PlanId { get; set; }                // 关联计划ID
        public string RecordNo { get; set; }            // 记录编号
        public string RecordType { get; set; }          // 类型：付款、收款
        /// <summary>
        /// Non-nullable, so an unset date holds DateTime.MinValue.
        /// </summary>
        public DateTime RecordDate { get; set; }        // 日期
        public decimal Amount { get; set; }             // 金额
        public string Currency { get; set; } = "CNY";   // 币种
        public string PaymentMethod { get; set; }       // 支付方式
        public string BankAccount { get; set; }         // 银行账号
        public string Handler { get; set; }             // 经办人
        public string Description { get; set; }         // 摘要
        public string AttachmentPath { get; set; }      // 附件
        public int CreatedBy { get; set; }              // 创建人
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// 合同发票记录
    /// </summary>
    public class ContractInvoice
    {
        public int Id { get; set; }
        public int ContractId { get; set; }             // 合同ID
        public string InvoiceNo { get; set; }           // 发票号码
        public string InvoiceCode { get; set; }         // 发票代码
        public string InvoiceType { get; set; }         // 发票类型：专票、普票、电子发票
        public string InvoiceDirection { get; set; }    // 方向：进项、销项
        public DateTime InvoiceDate { get; set; }       // 开票日期
        /// <summary>
        /// Amount, TaxRate, TaxAmount and TotalAmount are independent fields. The class does not
        /// check that Amount plus TaxAmount equals TotalAmount, and it does not fix whether TaxRate
        /// is a fraction or a percentage.
        /// </summary>
        public decimal Amount { get; set; }             // 金额（不含税）
        public decimal TaxRate { get; set; }            // 税率
        public decimal TaxAmount { get; set; }          // 税额
        public decimal TotalAmount { get; set; }        // 价税合计
        public string Buyer { get; set; }               // 购买方
        public string Seller { get; set; }              // 销售方
        public string Handler { get; set; }             // 经办人
        public string Remarks { get; set; }             // 备注
        /// <summary>
        /// A new invoice starts in the first listed state until a caller changes it.
        /// </summary>
        public string Status { get; set; } = "正常";    // 状态：正常、作废、红冲
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        // 关联字段
        public string ContractNo { get; set; }
        public string ContractName { get; set; }
    }

    /// <summary>
    /// 合同审批记录
    /// </summary>
    public class ContractApproval
    {
        public int Id { get; set; }
        public int ContractId { get; set; }             // 合同ID
        public string ApprovalStage { get; set; }       // 审批阶段
        public int ApproverId { get; set; }             // 审批人ID
        public string ApproverName { get; set; }        // 审批人姓名
        public DateTime ApprovalDate { get; set; }      // 审批日期
        public string ApprovalResult { get; set; }      // 审批结果：通过、驳回
        public string ApprovalOpinion { get; set; }     // 审批意见
        /// <summary>
        /// An explicit order field, so the sequence of approval stages does not depend on Id or
        /// ApprovalDate.
        /// </summary>
        public int SortOrder { get; set; }              // 审批顺序
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// 合同变更记录
    /// </summary>
    public class ContractChange
    {
        public int Id { get; set; }
        public int ContractId { get; set; }             // 合同ID
        public string ChangeNo { get; set; }            // 变更编号
        public DateTime ChangeDate { get; set; }        // 变更日期
        public string ChangeType { get; set; }          // 变更类型
        public string ChangeReason { get; set; }        // 变更原因
        public string BeforeContent { get; set; }       // 变更前内容
        public string AfterContent { get; set; }        // 变更后内容
        /// <summary>
        /// Nullable amounts let a change record carry no before or after amount, which is distinct
        /// from an amount of zero.
        /// </summary>
        public decimal? BeforeAmount { get; set; }      // 变更前金额
        public decimal? AfterAmount { get; set; }       // 变更后金额
        public string Handler { get; set; }             // 经办人
        public string Approver { get; set; }            // 审批人
        public string Remarks { get; set; }             // 备注
        public DateTime CreatedAt { get; set; } = DateTime.Now;
    }

    /// <summary>
    /// 合同归档记录
    /// </summary>
    public class ContractArchive
    {
        public int Id { get; set; }
        public int ContractId { get; set; }             // 合同ID
        public string ArchiveNo { get; set; }           // 归档编号
        public DateTime ArchiveDate { get; set; }       // 归档日期
        public string ArchiveLocation { get; set; }     // 归档位置
        public string ArchiveType { get; set; }         // 归档类型：纸质、电子、纸质+电子
        public string Handler { get; set; }             // 归档人
        public string Remarks { get; set; }             // 备注
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        // 关联字段
        public string ContractNo { get; set; }
        public string ContractName { get; set; }
        public string PartnerName { get; set; }
        /// <summary>
        /// Nullable here, unlike Contract.Amount, so an archive row can carry no amount value.
        /// </summary>
        public decimal? Amount { get; set; }
    }

    /// <summary>
    /// 合同操作日志
    /// </summary>
    public class ContractOperationLog
    {
        public int Id { get; set; }
        public int? ContractId { get; set; }            // 合同ID（可为空，如系统级操作）
        public string OperationType { get; set; }       // 操作类型
        public string OperationContent { get; set; }    // 操作内容描述
        public string Module { get; set; }              // 模块
        public int UserId { get; set; }                 // 操作人ID
        public string Username { get; set; }            // 操作人姓名
        public string IpAddress { get; set; }           // IP地址
        /// <summary>
        /// Defaults to construction time, so a log entry records when the object was made unless a
        /// caller sets another time.
        /// </summary>
        public DateTime OperationTime { get; set; } = DateTime.Now;
    }
}
