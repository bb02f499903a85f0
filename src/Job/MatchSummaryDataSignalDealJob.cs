/*
 * Runs as a Quartz job that re-checks results for matches by handing each one, as a MatchesDto, to
 * the CheckResult methods of two admin app services. The JSON JobParam names the tenant and either
 * a list of match ids or, with IsAll set, asks for every match whose status is 完场 and that is not
 * deleted. All matches in one run share one unit of work opened in Execute. A failure on any match
 * stops the loop, is logged, and leaves the unit of work uncompleted, while ids that match no row
 * are only logged and skipped.
 */
using Microsoft.Extensions.Logging;
using Quartz;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using QuaviNia.XTime.Common.ComponentModel;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.ScheduledTask.BackGroundTask;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Admin;
using QuaviNia.XTime.SportAnalyse.Sport.Admin.Dtos;
using QuaviNia.XTime.SportAnalyse.Sport.Manager;
using QuaviNia.XTime.SportAnalyse.Tasks.Dtos;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Job
{
    /// <summary>
    /// 单场比赛数据处理
    /// </summary>
    [DisallowConcurrentExecution]
    [Remark(Description = "运动分析-单场比赛数据分析")]
    public class MatchSummaryDataSignalDealJob : IJob
    {
        private readonly ILogger<MatchCurrentCollectJob> _logger;
        private readonly ICurrentTenant _currentTenant;
        private readonly UnitOfWorkManager _unitOfWorkManager;
        private readonly IMatchesRepository _matchesRepository;
        private readonly IMatchSummaryDatasRepository _matchSummaryDatasRepository;
        private readonly MatchResultDeal _matchResultDeal;
        private readonly IMatchSummaryDatasAdminAppService _matchSummaryDatasAdminAppService;
        private readonly IMatchSummaryDataMultyAdminAppService _matchSummaryDataMultyAdminAppService;
        public MatchSummaryDataSignalDealJob(
            ILogger<MatchCurrentCollectJob> logger,
            ICurrentTenant currentTenant,
            UnitOfWorkManager unitOfWorkManager,
            IMatchesRepository matchesRepository,
            TeamsManager teamsManager,
            IMatchSummaryDatasRepository matchSummaryDatasRepository,
            MatchResultDeal matchResultDeal, IMatchSummaryDatasAdminAppService matchSummaryDatasAdminAppService, IMatchSummaryDataMultyAdminAppService matchSummaryDataMultyAdminAppService)
        {
            _logger = logger;
            _currentTenant = currentTenant;
            _unitOfWorkManager = unitOfWorkManager;
            _matchesRepository = matchesRepository;
            _matchSummaryDatasRepository = matchSummaryDatasRepository;
            _matchResultDeal = matchResultDeal;
            this._matchSummaryDatasAdminAppService = matchSummaryDatasAdminAppService;
            this._matchSummaryDataMultyAdminAppService = matchSummaryDataMultyAdminAppService;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                _logger.LogInformation("-----单场比赛数据处理开始！");
                // JobParam carries the request as JSON; an empty value keeps a default request,
                // whose fields are then used as they are.
                var jobParam = context.JobDetail.JobDataMap["JobParam"].ToString();
                MatchSummaryDataSignalDealDto args = new MatchSummaryDataSignalDealDto();
                if (!string.IsNullOrEmpty(jobParam))
                {
                    args = JsonHelper.Deserialize<MatchSummaryDataSignalDealDto>(jobParam);
                }

                // The tenant is changed before the unit of work and the match queries, so they run
                // against the requested tenant.
                _currentTenant.Change(args.TenantId);
                // requiresNew opens a separate unit of work, so changes from both CheckResult
                // services commit together at CompleteAsync.
                using (var uow = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(), true))
                {
                    // A null IsAll is treated the same as false, so only the listed MatchIds are
                    // processed.
                    if (args.IsAll == null || args.IsAll == false)
                    {
                        await SignalMatchDeal(args.MatchIds);
                    }
                    else
                    {
                        // With IsAll set, the given MatchIds are ignored and every finished,
                        // non-deleted match is processed, which can be a large batch in one unit
                        // of work.
                        var matchs = await _matchesRepository.GetListAsync(x => x.Status == Enum.MatcheStatus.完场 && x.IsDeleted == false);
                        var matchIds = matchs.Select(x => x.Id).ToList();
                        await SignalMatchDeal(matchIds);
                    }
                    await uow.CompleteAsync();
                }
                _logger.LogInformation("-----单场比赛数据处理结束！");
            }
            catch (Exception e)
            {
                _logger.LogError(e, "-----单场比赛数据处理错误！");
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// Processes ids in list order; each match is loaded again by id, so the DTO reflects its
        /// stored values.
        /// </summary>
        public async Task SignalMatchDeal(List<Guid> matchIds)
        {
            foreach (var matchId in matchIds)
            {
                // FirstOrDefaultAsync gives null for an unknown id instead of throwing.
                var currentMatch = await _matchesRepository.FirstOrDefaultAsync(x => x.Id == matchId);
                // A missing match id is skipped; the ids after it are still checked.
                if (currentMatch == null)
                {
                    _logger.LogInformation("-----单场比赛数据处理结束！currentMatch==null");
                    continue;
                }
                // Fields are copied by hand, so a property added to the match entity reaches
                // CheckResult only if it is also added here.
                MatchesDto matchesDto = new MatchesDto()
                {
                    Id = currentMatch.Id,
                    ChannelId = currentMatch.ChannelId,
                    Code = currentMatch.Code,
                    Duration = currentMatch.Duration,
                    GuestTeamCornerKick = currentMatch.GuestTeamCornerKick,
                    HomeTeamCornerKick = currentMatch.HomeTeamCornerKick,
                    HomeTeamHalfScore = currentMatch.HomeTeamHalfScore,
                    HomeTeamId = currentMatch.HomeTeamId,
                    HomeTeamOvertimeScore = currentMatch.HomeTeamOvertimeScore,
                    HomeTeamRank = currentMatch.HomeTeamRank,
                    HomeTeamRedCard = currentMatch.HomeTeamRedCard,
                    HomeTeamScore = currentMatch.HomeTeamScore,
                    HomeTeamYellowCard = currentMatch.HomeTeamYellowCard,
                    InitialIndex = currentMatch.InitialIndex,
                    IsWalking = currentMatch.IsWalking,
                    KickOff = currentMatch.KickOff,
                    Penalty = currentMatch.Penalty,
                    Result = currentMatch.Result,
                    SiteId = currentMatch.SiteId,
                    SizesBalls = currentMatch.SizesBalls,
                    StartDate = currentMatch.StartDate,
                    Status = currentMatch.Status,
                    VisitingTeamHalfScore = currentMatch.VisitingTeamHalfScore,
                    VisitingTeamId = currentMatch.VisitingTeamId,
                    VisitingTeamOvertimeScore = currentMatch.VisitingTeamOvertimeScore,
                    VisitingTeamRank = currentMatch.VisitingTeamRank,
                    VisitingTeamRedCard = currentMatch.VisitingTeamRedCard,
                    VisitingTeamScore = currentMatch.VisitingTeamScore,
                    VisitingTeamYellowCard = currentMatch.VisitingTeamYellowCard,
                    WinningTeam = currentMatch.WinningTeam
                };
                // For each match, the single-summary check runs before the multi-type check, and
                // both receive the same DTO instance.
                await _matchSummaryDatasAdminAppService.CheckResult(matchesDto);
                await _matchSummaryDataMultyAdminAppService.CheckResult(matchesDto);
            }
        }
    }
}
