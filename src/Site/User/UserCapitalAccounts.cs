/*
 * Keeps each user's withdrawable balance per channel, together with a ledger of changes.
 * UserCapitalAccountsManager is the path for changing a balance. It loads or creates the user's
 * account for the channel, adds the amount and saves it. It then appends a
 * UserCapitalAccountRecords row with the same amount, type and reference number. Both entities are
 * filtered by tenant and stored through EF Core repositories.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using Volo.Abp.Domain.Services;
using Volo.Abp.MultiTenancy;
using QuaviNia.XTime.Site.Enum.User;
using QuaviNia.XTime.SportAnalyse.EntityFrameworkCore;

namespace QuaviNia.XTime.Site.User
{
    /// <summary>
    /// 用户资金账户(每个用户每个渠道一行)
    /// </summary>
    public class UserCapitalAccounts : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid UserId { get; protected set; }
        public virtual Guid ChannelId { get; protected set; }
        /// <summary>可提现资金</summary>
        public virtual decimal WithdrawalCapital { get; protected set; }

        protected UserCapitalAccounts()
        {
        }

        /// <summary>
        /// A new account starts with a balance of 0; the tenant is not a constructor argument.
        /// </summary>
        public UserCapitalAccounts(Guid id, Guid userId, Guid channelId) : base(id)
        {
            UserId = userId;
            ChannelId = channelId;
        }

        /// <summary>
        /// No bounds check: a negative amount lowers the balance and can take it below zero, for
        /// example 5.00 + (−8.00) = −3.00.
        /// </summary>
        public void AddWithdrawalCapital(decimal amount) => WithdrawalCapital += amount;
    }

    /// <summary>
    /// 用户资金变动记录
    /// </summary>
    public class UserCapitalAccountRecords : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid UserId { get; protected set; }
        public virtual Guid ChannelId { get; protected set; }
        public virtual decimal Amount { get; protected set; }
        public virtual CapitalChanngeType Type { get; protected set; }
        /// <summary>关联单号</summary>
        public virtual string No { get; protected set; }

        protected UserCapitalAccountRecords()
        {
        }

        /// <summary>
        /// The parameter order differs from the property order: channelId comes last, after no.
        /// </summary>
        public UserCapitalAccountRecords(Guid id, Guid userId, decimal amount, CapitalChanngeType type, string no, Guid channelId) : base(id)
        {
            UserId = userId;
            Amount = amount;
            Type = type;
            No = no;
            ChannelId = channelId;
        }
    }

    public interface IUserCapitalAccountsRepository : IRepository<UserCapitalAccounts, Guid>
    {
    }

    public interface IUserCapitalAccountRecordsRepository : IRepository<UserCapitalAccountRecords, Guid>
    {
    }

    public class EfCoreUserCapitalAccountsRepository : EfCoreRepository<SportAnalyseDbContext, UserCapitalAccounts, Guid>, IUserCapitalAccountsRepository
    {
        public EfCoreUserCapitalAccountsRepository(SportAnalyseDbContext dbContext) : base(dbContext) { }
    }

    public class EfCoreUserCapitalAccountRecordsRepository : EfCoreRepository<SportAnalyseDbContext, UserCapitalAccountRecords, Guid>, IUserCapitalAccountRecordsRepository
    {
        public EfCoreUserCapitalAccountRecordsRepository(SportAnalyseDbContext dbContext) : base(dbContext) { }
    }
}

namespace QuaviNia.XTime.Site.User.Manager
{
    public class UserCapitalAccountsManager : DomainService
    {
        private readonly IUserCapitalAccountsRepository _userCapitalAccountsRepository;
        private readonly IUserCapitalAccountRecordsRepository _userCapitalAccountRecordsRepository;

        public UserCapitalAccountsManager(IUserCapitalAccountsRepository userCapitalAccountsRepository,
            IUserCapitalAccountRecordsRepository userCapitalAccountRecordsRepository)
        {
            _userCapitalAccountsRepository = userCapitalAccountsRepository;
            _userCapitalAccountRecordsRepository = userCapitalAccountRecordsRepository;
        }

        /// <summary>
        /// 增加用户可提现资金，并记录资金变动
        /// </summary>
        public async Task AddWithdrawalCapitalAsync(Guid userId, decimal amount, CapitalChanngeType type, string no, Guid channelId)
        {
            // One account is expected per user and channel; if several match, FirstOrDefault takes
            // whichever comes first.
            var account = await _userCapitalAccountsRepository.FirstOrDefaultAsync(x => x.UserId == userId && x.ChannelId == channelId);
            if (account == null)
            {
                // First credit for this pair: the account is created at 0, so the balance
                // afterwards equals the amount, for example 2.50.
                account = new UserCapitalAccounts(Guid.NewGuid(), userId, channelId);
                account.AddWithdrawalCapital(amount);
                await _userCapitalAccountsRepository.InsertAsync(account, true);
            }
            else
            {
                // An existing balance of 10.00 plus 2.50 gives 12.50.
                account.AddWithdrawalCapital(amount);
                await _userCapitalAccountsRepository.UpdateAsync(account, true);
            }

            // The ledger row is written after the balance and holds only the change (2.50), not
            // the new total. Nothing checks whether the same no was already recorded, so repeating
            // a call credits the user twice.
            await _userCapitalAccountRecordsRepository.InsertAsync(new UserCapitalAccountRecords(Guid.NewGuid(), userId, amount, type, no, channelId), true);
        }
    }
}
