/*
 * Payment configuration entity: each row pairs a pay method with a merchant number. It is stored
 * through EF Core in SportAnalyseDbContext and filtered by tenant through IMultiTenant.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.MultiTenancy;
using QuaviNia.XTime.Site.Enum.Pay;
using QuaviNia.XTime.SportAnalyse.EntityFrameworkCore;

namespace QuaviNia.XTime.Site.Application
{
    /// <summary>
    /// 支付配置：支付方式与商户号
    /// </summary>
    public class Payments : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual PayType Type { get; protected set; }
        public virtual string MerchantId { get; protected set; }

        /// <summary>
        /// Used only by EF Core to materialize rows.
        /// </summary>
        protected Payments()
        {
        }

        /// <summary>
        /// Only the type and merchant number are taken; TenantId is not one of the constructor's
        /// arguments.
        /// </summary>
        public Payments(Guid id, PayType type, string merchantId) : base(id)
        {
            Type = type;
            MerchantId = merchantId;
        }
    }

    public interface IPaymentsRepository : IRepository<Payments, Guid>
    {
    }

    public class EfCorePaymentsRepository : EfCoreRepository<SportAnalyseDbContext, Payments, Guid>, IPaymentsRepository
    {
        public EfCorePaymentsRepository(SportAnalyseDbContext dbContext) : base(dbContext) { }
    }
}
