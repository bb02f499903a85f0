/*
 * Maps a promotion code to the user who owns it, which lets the commission calculation turn an
 * order's codes into user ids. Nothing here makes Code unique, so if two rows share one code, both
 * users receive a commission for it.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.MultiTenancy;
using QuaviNia.XTime.SportAnalyse.EntityFrameworkCore;

namespace QuaviNia.XTime.Site.User
{
    /// <summary>
    /// 用户推广码：订单的邀请码(InviterCode)或推广码(PromotionCode)属于哪个用户
    /// </summary>
    public class UserPromotionCodes : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid UserId { get; protected set; }
        public virtual string Code { get; protected set; }

        protected UserPromotionCodes()
        {
        }

        public UserPromotionCodes(Guid id, Guid userId, string code) : base(id)
        {
            UserId = userId;
            Code = code;
        }
    }

    public interface IUserPromotionCodesRepository : IRepository<UserPromotionCodes, Guid>
    {
    }

    public class EfCoreUserPromotionCodesRepository : EfCoreRepository<SportAnalyseDbContext, UserPromotionCodes, Guid>, IUserPromotionCodesRepository
    {
        public EfCoreUserPromotionCodesRepository(SportAnalyseDbContext dbContext) : base(dbContext) { }
    }
}
