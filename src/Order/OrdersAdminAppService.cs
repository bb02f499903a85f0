/*
 * Works out VIP card order commissions and changes order statuses. The admin service takes a
 * field-by-field copy of an order and multiplies the paid amount by a configured rate. It gives
 * that amount to each distinct user who owns the order's inviter or promotion code. It only
 * returns the list and records nothing. OrdersManager sets statuses on a loaded order and leaves
 * saving to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Services;
using QuaviNia.XTime.SportAnalyse.Domain.Shared.Orders.Dtos;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Order.Admin.Dtos;
using QuaviNia.XTime.Site.User;

namespace QuaviNia.XTime.SportAnalyse.Domain.Shared.Orders.Dtos
{
    /// <summary>
    /// 订单佣金计算入参(订单的逐字段拷贝)
    /// </summary>
    public class OrdersCommisionDto
    {
        public Guid Id { get; set; }
        public Guid? TenantId { get; set; }
        public string No { get; set; }
        public Guid ChannelId { get; set; }
        public Guid SiteId { get; set; }
        public Guid GoodsId { get; set; }
        public string Category { get; set; }
        public int Count { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal TotalPayMoney { get; set; }
        public string InviterCode { get; set; }
        public string PromotionCode { get; set; }
        public decimal PromotionMoney { get; set; }
        public string AdditionalInfo { get; set; }
        public OrderStatus Status { get; set; }
        public OrderDistributionStatus DistributionStatus { get; set; }
        public int PaymentStatus { get; set; }
        public DateTime? PayDate { get; set; }
        public DateTime? FinishTime { get; set; }
        public string Remark { get; set; }
        public DateTime CreationTime { get; set; }
        public Guid? CreatorId { get; set; }
        public DateTime? LastModificationTime { get; set; }
        public Guid? LastModifierId { get; set; }
        public bool IsDeleted { get; set; }
        public Guid? DeleterId { get; set; }
        public DateTime? DeletionTime { get; set; }
    }
}

namespace QuaviNia.XTime.SportAnalyse.Order.Admin.Dtos
{
    /// <summary>
    /// 订单分销：某用户从该订单获得的佣金
    /// </summary>
    public class OrdersDistributionDto
    {
        public Guid UserId { get; set; }
        public decimal Commission { get; set; }
    }
}

namespace QuaviNia.XTime.SportAnalyse.Order
{
    public interface IOrdersAdminAppService : IApplicationService
    {
        Task<List<OrdersDistributionDto>> GetVipCardOrderDistributionAsync(OrdersCommisionDto input);
    }

    public class OrdersAdminAppService : ApplicationService, IOrdersAdminAppService
    {
        private readonly IUserPromotionCodesRepository _userPromotionCodesRepository;
        /// <summary>
        /// The commission rate is read from here on every call rather than cached.
        /// </summary>
        private readonly IConfiguration _configuration;

        public OrdersAdminAppService(IUserPromotionCodesRepository userPromotionCodesRepository, IConfiguration configuration)
        {
            _userPromotionCodesRepository = userPromotionCodesRepository;
            _configuration = configuration;
        }

        /// <summary>
        /// VIP卡订单分销佣金计算：订单的邀请码与推广码各自对应的用户(UserPromotionCodes)，
        /// 每人得 实付金额 × Orders:CommissionRate(appsettings)，截到分；同一用户只得一份
        /// </summary>
        public async Task<List<OrdersDistributionDto>> GetVipCardOrderDistributionAsync(OrdersCommisionDto input)
        {
            // A missing rate reads as 0, which makes the commission 0. Rounding is toward zero:
            // 99.99 × 0.15 = 14.9985 becomes 14.99, never 15.00.
            var commission = Math.Round(input.TotalPayMoney * _configuration.GetValue<decimal>("Orders:CommissionRate"), 2, MidpointRounding.ToZero);
            // Null or empty codes are dropped; if both codes are equal the list holds that code
            // twice, and the Contains lookup below still matches it once per owner row.
            var codes = new[] { input.InviterCode, input.PromotionCode }.Where(x => !string.IsNullOrEmpty(x)).ToList();
            // Nothing is paid out when the rate or payment makes the commission zero or negative,
            // or when the order carries no code.
            if (commission <= 0 || !codes.Any())
            {
                return new List<OrdersDistributionDto>();
            }

            var users = await _userPromotionCodesRepository.GetListAsync(x => codes.Contains(x.Code));
            // Each user gets the whole commission, not a share: codes owned by two different users
            // give two entries of 14.99, and a code that no row owns gives none.
            return users.Select(x => x.UserId).Distinct().Select(x => new OrdersDistributionDto { UserId = x, Commission = commission }).ToList();
        }
    }
}

namespace QuaviNia.XTime.SportAnalyse.Order.Manager
{
    public class OrdersManager : DomainService
    {
        /// <summary>
        /// Completes synchronously and makes no repository call, so the order must be updated by
        /// the caller or its unit of work for the change to be stored; the same holds for
        /// ChangeDistributionStatus.
        /// </summary>
        public Task ChangeStatus(Orders order, OrderStatus status)
        {
            order.SetStatus(status);
            return Task.CompletedTask;
        }

        public Task ChangeDistributionStatus(Orders order, OrderDistributionStatus status)
        {
            order.SetDistributionStatus(status);
            return Task.CompletedTask;
        }
    }
}
