/*
 * Quartz job that, for one fixed tenant, first marks unpaid orders older than 30 minutes as
 * payment-timed-out and then credits commissions for completed orders that have not been
 * distributed yet. Execute switches the tenant, opens a unit of work and runs OverTimeOrderDeal
 * before DistributionOrderDeal. Any exception is logged and swallowed, so the scheduler sees every
 * run as finished. Both steps follow the same pattern: query orders by status, change each one
 * through OrdersManager, then save the whole list at once with UpdateManyAsync and autosave on.
 */
using Microsoft.Extensions.Logging;
using Quartz;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Tokens;
using System.Text.Json;
using System.Linq;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.SportAnalyse.Domain.Shared.Orders.Dtos;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Linq.Expressions;
using Volo.Abp.MultiTenancy;
using QuaviNia.XTime.SportAnalyse.Enum;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Uow;
using QuaviNia.XTime.SportAnalyse.Order;
using QuaviNia.XTime.SportAnalyse.Order.Admin.Dtos;
using QuaviNia.XTime.SportAnalyse.Order.Manager;
using QuaviNia.XTime.Site.User.Manager;
using QuaviNia.XTime.Common.ComponentModel;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Job
{
    /// <summary>
    /// Quartz will not start this job while an earlier run of the same job key is still executing,
    /// so two runs cannot work on the same order list at once.
    /// </summary>
    [DisallowConcurrentExecution]
    [Remark(Description = "运动分析-订单处理")]
    public class OrderDealJob : IJob
    {
        #region constructor

        private readonly ILogger<OrderDealJob> _logger;
        private readonly ICurrentTenant _currentTenant;

        /// <summary>
        /// Every query in this job runs after the current tenant is switched to this id, so only
        /// this tenant's orders are processed.
        /// </summary>
        private readonly Guid tenantId = Guid.Parse("3a11ac24-fd57-b29e-2e71-d6ce89c27caa");
        private readonly UnitOfWorkManager _unitOfWorkManager;
        private readonly IOrdersRepository _ordersRepository;
        private readonly UserCapitalAccountsManager _userCapitalAccountsManager;
        private readonly IOrdersAdminAppService _ordersAdminAppService;
        private readonly OrdersManager _ordersManager;
        public OrderDealJob(ILogger<OrderDealJob> logger, ICurrentTenant currentTenant, 
            UnitOfWorkManager unitOfWorkManager, 
            IOrdersRepository ordersRepository, 
            UserCapitalAccountsManager userCapitalAccountsManager,
            IOrdersAdminAppService ordersAdminAppService,
            OrdersManager ordersManager)
        {
            _logger = logger;
            _currentTenant = currentTenant;
            _unitOfWorkManager = unitOfWorkManager;
            _ordersRepository = ordersRepository;
            _userCapitalAccountsManager = userCapitalAccountsManager;
            _ordersAdminAppService = ordersAdminAppService;
            _ordersManager = ordersManager;
        }
        #endregion
        #region method


        private List<string> needCollected = new List<string>();
        private List<string> collectedMaches = new List<string>();

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                _logger.LogInformation("-----今日进行赛事采集开始！");
                // Must come before the repository calls so that their tenant filter uses this id.
                _currentTenant.Change(tenantId);
                // The second argument asks for a new unit of work. The two steps run in this
                // order, so orders timed out in step one are never candidates for distribution.
                using (var uow = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(), true))
                {
                    await OverTimeOrderDeal();
                    await DistributionOrderDeal();
                }

                _logger.LogInformation("-----今日进行赛事采集结束！");
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"-----今日进行赛事采集错误！");
            }

            await Task.CompletedTask;
        }

        [UnitOfWork]
        public async Task OverTimeOrderDeal()
        {
            // The cutoff is local time minus 30 minutes. For a run at 10:30, an unpaid order
            // created at 10:00 is selected and one created at 10:01 is not.
            var orders = await _ordersRepository.GetListAsync(x => x.Status==OrderStatus.NoPay&&x.CreationTime<=DateTime.Now.AddMinutes(-30));
            // With no matching orders it returns without calling UpdateManyAsync.
            if (!orders.Any()) 
            {
                return;
            }
            // Each status change is awaited before UpdateManyAsync saves the list.
            foreach (var x in orders)
            {
                await _ordersManager.ChangeStatus(x, OrderStatus.PayTimeOut);
            }
            // Autosave true writes the changed statuses immediately instead of waiting for the
            // unit of work to end.
            await _ordersRepository.UpdateManyAsync(orders, true);
            
        }


        [UnitOfWork]
        public async Task DistributionOrderDeal()
        {
            // Opens its own new unit of work inside the one started by Execute.
            using (var uow = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(), true))
            {
                // Only completed orders still marked NoDistribution are picked. Setting them to
                // Distribution at the end keeps the next run from crediting them a second time.
                var orders = await _ordersRepository.GetListAsync(x => x.Status == OrderStatus.Complete && x.DistributionStatus == OrderDistributionStatus.NoDistribution);
                if (orders.Any())
                {
                    foreach (var x in orders)
                    {
                        // Copies every order field into the DTO that the admin service reads to
                        // work out commissions for this order.
                        var dto = new OrdersCommisionDto()
                        {
                            AdditionalInfo = x.AdditionalInfo,
                            Category = x.Category,
                            ChannelId = x.ChannelId,
                            Count = x.Count,
                            CreationTime = x.CreationTime,
                            CreatorId = x.CreatorId,
                            DeleterId = x.DeleterId,
                            DeletionTime = x.DeletionTime,
                            DistributionStatus = x.DistributionStatus,
                            FinishTime = x.FinishTime,
                            GoodsId = x.GoodsId,
                            Id = x.Id,
                            InviterCode = x.InviterCode,
                            IsDeleted = x.IsDeleted,
                            LastModificationTime = x.LastModificationTime,
                            LastModifierId = x.LastModifierId,
                            No = x.No,
                            PayDate = x.PayDate,
                            PaymentStatus = x.PaymentStatus,
                            PromotionCode = x.PromotionCode,
                            PromotionMoney = x.PromotionMoney,
                            Remark = x.Remark,
                            SiteId = x.SiteId,
                            Status = x.Status,
                            TenantId = x.TenantId,
                            TotalAmount = x.TotalAmount,
                            TotalPayMoney = x.TotalPayMoney
                        };
                        // Returns one entry per user to be paid, each with a UserId and an amount.
                        // An empty result means no one is credited for this order.
                        var commisions = await _ordersAdminAppService.GetVipCardOrderDistributionAsync(dto);
                        if (commisions.Any())
                        {
                            foreach (var commision in commisions)
                            {
                                // Adds the amount to the user's withdrawable capital as a
                                // Commission change, tagged with the order number and channel.
                                await _userCapitalAccountsManager.AddWithdrawalCapitalAsync(commision.UserId, commision.Commission, Site.Enum.User.CapitalChanngeType.Commission, x.No, x.ChannelId);
                            }
                        }
                    }
                    // Distribution status is changed only after commissions for every order in the
                    // batch have been credited.
                    foreach (var x in orders)
                    {
                        await _ordersManager.ChangeDistributionStatus(x, OrderDistributionStatus.Distribution);

                    }
                    
                    await _ordersRepository.UpdateManyAsync(orders, true);
                }
            }
        }
        #endregion
    }
}
