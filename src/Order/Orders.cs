/*
 * Order aggregate stored through EF Core in SportAnalyseDbContext, filtered by tenant and
 * soft-deletable through ABP's full-audit base. A new order always starts unpaid and
 * undistributed. Its two statuses then change only through SetStatus and SetDistributionStatus,
 * which OrdersManager calls. Money here is decimal, whereas RefundOrders keeps integer amounts in
 * 分.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.MultiTenancy;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.EntityFrameworkCore;

namespace QuaviNia.XTime.SportAnalyse.Order
{
    /// <summary>
    /// 订单(AdditionalInfo 存放推荐对应的比赛Id)
    /// </summary>
    public class Orders : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        /// <summary>
        /// The constructor does not assign this; through IMultiTenant, ABP's data filter limits
        /// reads of this table to the current tenant.
        /// </summary>
        public virtual Guid? TenantId { get; protected set; }
        public virtual string No { get; protected set; }
        public virtual Guid ChannelId { get; protected set; }
        public virtual Guid SiteId { get; protected set; }
        public virtual Guid GoodsId { get; protected set; }
        public virtual string Category { get; protected set; }
        public virtual int Count { get; protected set; }
        public virtual decimal TotalAmount { get; protected set; }
        public virtual decimal TotalPayMoney { get; protected set; }
        public virtual string InviterCode { get; protected set; }
        public virtual string PromotionCode { get; protected set; }
        public virtual decimal PromotionMoney { get; protected set; }
        public virtual string AdditionalInfo { get; protected set; }
        public virtual OrderStatus Status { get; protected set; }
        public virtual OrderDistributionStatus DistributionStatus { get; protected set; }
        public virtual Guid? PaymentId { get; protected set; }
        public virtual int PaymentStatus { get; protected set; }
        public virtual string TransactionId { get; protected set; }
        public virtual DateTime? PayDate { get; protected set; }
        public virtual DateTime? FinishTime { get; protected set; }
        public virtual string Remark { get; protected set; }

        /// <summary>
        /// Parameterless constructor for EF Core to materialize rows; application code uses the
        /// public constructor.
        /// </summary>
        protected Orders()
        {
        }

        /// <summary>
        /// Values are stored as given, without validation, so a count of 0 or a pay amount above
        /// TotalAmount is accepted; promotionMoney stays 0 when no promotion applies.
        /// </summary>
        public Orders(Guid id, string no, Guid channelId, Guid siteId, Guid goodsId, string category, int count, decimal totalAmount,
            decimal totalPayMoney, string additionalInfo, string inviterCode = null, string promotionCode = null, decimal promotionMoney = 0) : base(id)
        {
            No = no;
            ChannelId = channelId;
            SiteId = siteId;
            GoodsId = goodsId;
            Category = category;
            Count = count;
            TotalAmount = totalAmount;
            TotalPayMoney = totalPayMoney;
            AdditionalInfo = additionalInfo;
            InviterCode = inviterCode;
            PromotionCode = promotionCode;
            PromotionMoney = promotionMoney;
            Status = OrderStatus.NoPay;
            DistributionStatus = OrderDistributionStatus.NoDistribution;
        }

        /// <summary>
        /// No transition check: any status may replace any other, and nothing is stored until the
        /// entity is passed back through a repository.
        /// </summary>
        public void SetStatus(OrderStatus status) => Status = status;

        public void SetDistributionStatus(OrderDistributionStatus status) => DistributionStatus = status;
    }

    /// <summary>
    /// Plain generic repository for Orders; the EF Core class below adds nothing to ABP's base
    /// implementation.
    /// </summary>
    public interface IOrdersRepository : IRepository<Orders, Guid>
    {
    }

    public class EfCoreOrdersRepository : EfCoreRepository<SportAnalyseDbContext, Orders, Guid>, IOrdersRepository
    {
        public EfCoreOrdersRepository(SportAnalyseDbContext dbContext) : base(dbContext) { }
    }
}
