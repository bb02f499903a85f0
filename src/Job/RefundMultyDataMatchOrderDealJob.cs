/*
 * Quartz job that creates full refunds for orders tied to matches whose multi-source European odds
 * recommendation proved wrong. Execute reads a JSON JobParam, switches to the tenant it names,
 * resolves a match-date window and runs RefundOrderDeal inside one unit of work, committing only
 * when it returns. Orders are linked to matches by the match Id stored as text in AdditionalInfo.
 * A failed refund is logged and the remaining orders still go ahead, while
 * DisallowConcurrentExecution keeps runs from overlapping.
 */
using Microsoft.Extensions.Logging;
using Quartz;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using QuaviNia.XTime.Common.ComponentModel;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.Site.Payment;
using QuaviNia.XTime.Site.User.Manager;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Helper;
using QuaviNia.XTime.SportAnalyse.Order;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Admin.Dtos;
using QuaviNia.XTime.SportAnalyse.Tasks.Dtos;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Job;

/// <summary>
/// 运动分析-多公司推荐数据订单退款处理
/// </summary>
[Remark(Description = "运动分析-多公司推荐数据订单退款处理")]
[DisallowConcurrentExecution]
public class RefundMultyDataMatchOrderDealJob(ILogger<RefundMultyDataMatchOrderDealJob> logger,
    ICurrentTenant currentTenant,
    UnitOfWorkManager unitOfWorkManager,
    IOrdersRepository ordersRepository,
    UserCapitalAccountsManager userCapitalAccountsManager,
    IOrdersAdminAppService ordersAdminAppService,
    IMatchesRepository matchesRepository,
    IMatchSummaryDataMultyRepository matchSummaryDataMultyRepository,
    IRefundOrdersAdminAppService refundOrdersAdminAppService,
    MatchHelper matchHelper,
    IMatchSummaryDatasAdminAppService matchSummaryDatasAdminAppService) : IJob
{
    /// <summary>
    /// Tenant set before the job parameter is read; it is replaced by args.TenantId once parsing
    /// succeeds.
    /// </summary>
    private readonly Guid
        tenantId = Guid.Parse("3a11ac24-fd57-b29e-2e71-d6ce89c27caa");

    public async Task Execute(IJobExecutionContext context)
    {
        try
        {
            logger.LogInformation("-----今日进行赛事采集开始！");
            currentTenant.Change(tenantId);

            using var unitOfWork = unitOfWorkManager.Begin();

            string jobParam = context.JobDetail.JobDataMap["JobParam"].ToString();
            RefundMultyDataMatchOrderDealJobDto args = new RefundMultyDataMatchOrderDealJobDto();
            // With an empty parameter the default DTO is kept, so Date is null and the current
            // match date is used.
            if (!string.IsNullOrEmpty(jobParam))
            {
                args =
                    JsonHelper.Deserialize<RefundMultyDataMatchOrderDealJobDto>(
                        jobParam);
            }

            currentTenant.Change(args.TenantId);

            DateOnly date = DateOnly.MinValue;
            List<long> dateSpan = new List<long>();
            // GetMatchDateSpanInt yields a start and an end value; RefundOrderDeal treats them as
            // an inclusive start and an exclusive end on StartDate.
            if (args.Date is null)
            {
                date=matchHelper.GetMatchDate(DateTime.Now);
                dateSpan = matchHelper.GetMatchDateSpanInt(date);
            }
            else dateSpan = matchHelper.GetMatchDateSpanInt(args.Date.Value);

            await RefundOrderDeal(dateSpan[0], dateSpan[1],args.SportId);
            // Any exception before this point skips the commit, and disposing an uncompleted ABP
            // unit of work rolls it back.
            await unitOfWork.CompleteAsync();
        }
        catch (Exception e)
        {
            logger.LogError(e, "-----今日进行赛事采集错误！");
        }

        await Task.CompletedTask;
    }
    [UnitOfWork]
    public async Task RefundOrderDeal(long startDate,long endDate, Guid sportId)
    {
        var matchesQueryable = await matchesRepository.GetQueryableAsync();
        // Matches are limited to one sport and the half-open window [startDate, endDate).
        var query = matchesQueryable.Where(matche => matche.SportId==sportId&&matche.StartDate >= startDate && matche.StartDate < endDate);
        var matches = query.ToList();
        if (!matches.Any())
        {
            return;
        }
        var matcheIds=matches.Select(x=>x.Id).ToList();
        // Only orders whose AdditionalInfo parses as a Guid of one of these matches are loaded.
        var orders = await ordersRepository.GetListAsync(x => !string.IsNullOrEmpty(x.AdditionalInfo)&&matcheIds.Contains(Guid.Parse(x.AdditionalInfo)));
        if (!orders.Any())
        {
            return;
        }

        // Distinct ids mean each match's recommendation is evaluated once, however many orders
        // point at it.
        var orderMatchIds = orders.Select(x =>Guid.Parse(x.AdditionalInfo) ).Distinct().ToList();

        foreach (var matchId in orderMatchIds)
        {
            var match = matches.FirstOrDefault(x => x.Id == matchId);
            if (match is null)
            {
                continue;
            }
            // Only the EuropeOdds summary is judged; a match without one is skipped and its orders
            // are left untouched.
            var shengPingFuSumaryDataMulty= await matchSummaryDataMultyRepository.FirstOrDefaultAsync(x=>x.MatchId==matchId&& x.Type== PlayType.EuropeOdds);
                
            if(shengPingFuSumaryDataMulty is null)
                continue;
            
            // The final scores are the only match data the evaluation receives, together with the
            // stored summary Data.
            MatchesDto matchDto = new MatchesDto()
            {
                HomeTeamScore = match.HomeTeamScore,
                VisitingTeamScore = match.VisitingTeamScore
            };

            PlayType5DataDto data = await matchSummaryDatasAdminAppService.LinChangShengPingFuResultDataDeal(matchDto,
                shengPingFuSumaryDataMulty.Data);
            // A correct recommendation needs no refund.
            if (data.IsRight)
            {
                continue;
            }
            // Matching relies on AdditionalInfo holding exactly the Guid's default string form,
            // and only HaveWin orders are refunded.
            var refundOrders = orders.Where(x => x.AdditionalInfo == match.Id.ToString()&&x.Status==OrderStatus.HaveWin).ToList();
            if (!refundOrders.Any())
            {
                continue;
            }

            foreach (var reorder in refundOrders)
            {
                try
                {
                    // Amounts are in cents and truncated, so 12.345 becomes 1234; Total equals
                    // Refund, making each refund a full one. A null PaymentId throws at .Value and
                    // is caught below.
                    var input = new Site.Payment.Admin.Dtos.RefundOrdersCreateDto()
                    {
                        ChannelId = reorder.ChannelId,
                        OrderId = reorder.Id,
                        OutRefundNumber = reorder.No,
                        PaymentId = reorder.PaymentId.Value,
                        Reason = $"推荐结果不正确,执行Plus推荐退款。",
                        Total = (int)(reorder.TotalPayMoney * 100),
                        Refund = (int)(reorder.TotalPayMoney * 100),
                        TransactionId = reorder.TransactionId
                    };
                    await refundOrdersAdminAppService.CreateAsync(input);
                }
                catch (Exception e)
                {
                    // A failure affects only this order; the loop moves on to the next.
                    logger.LogError(e, "-----推荐退款订单创建错误！");
                }
            }
            
        }
    }
}
