/*
 * Refund order entity, stored through EF Core and filtered by tenant. Every refund starts as
 * NoProcess and moves on only through SetStatus, with SetRemark for a note. Amounts are whole
 * integers, so 12.34 is stored as 1234.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.MultiTenancy;
using QuaviNia.XTime.Site.Enum.Pay;
using QuaviNia.XTime.SportAnalyse.EntityFrameworkCore;

namespace QuaviNia.XTime.Site.Payment
{
    /// <summary>
    /// 退款订单(金额单位：分)
    /// </summary>
    public class RefundOrders : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual RefundStatus Status { get; protected set; }
        public virtual Guid ChannelId { get; protected set; }
        public virtual Guid PaymentId { get; protected set; }
        public virtual Guid OrderId { get; protected set; }
        public virtual string OutRefundNumber { get; protected set; }
        public virtual string OutTradeNumber { get; protected set; }
        public virtual string Reason { get; protected set; }
        public virtual int Refund { get; protected set; }
        public virtual int Total { get; protected set; }
        public virtual string TransactionId { get; protected set; }
        public virtual string Remark { get; protected set; }

        /// <summary>
        /// Used only by EF Core to materialize rows.
        /// </summary>
        protected RefundOrders()
        {
        }

        /// <summary>
        /// Status is always NoProcess, whatever the caller wants; Refund and Total are stored as
        /// given, with no relation between them enforced.
        /// </summary>
        public RefundOrders(Guid id, Guid channelId, Guid paymentId, Guid orderId, string outRefundNumber, string outTradeNumber,
            string reason, int refund, int total, string transactionId) : base(id)
        {
            Status = RefundStatus.NoProcess;
            ChannelId = channelId;
            PaymentId = paymentId;
            OrderId = orderId;
            OutRefundNumber = outRefundNumber;
            OutTradeNumber = outTradeNumber;
            Reason = reason;
            Refund = refund;
            Total = total;
            TransactionId = transactionId;
        }

        /// <summary>
        /// Any status may follow any other; the change is stored only when the entity is updated
        /// through a repository.
        /// </summary>
        public void SetStatus(RefundStatus status) => Status = status;

        public void SetRemark(string remark) => Remark = remark;
    }

    public interface IRefundOrdersRepository : IRepository<RefundOrders, Guid>
    {
    }

    public class EfCoreRefundOrdersRepository : EfCoreRepository<SportAnalyseDbContext, RefundOrders, Guid>, IRefundOrdersRepository
    {
        public EfCoreRefundOrdersRepository(SportAnalyseDbContext dbContext) : base(dbContext) { }
    }
}
