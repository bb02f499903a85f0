/*
 * Runs as a Quartz job that reads a JSON parameter from the job data map, switches to the tenant
 * it names, and rebuilds summary data for each listed match id inside one new unit of work.
 * Execute handles setup and catches and logs every exception, so the scheduler is never handed a
 * failure. SignalMatchDeal does the per-match work and relies on Execute having set the tenant and
 * opened the unit of work first.
 */
using Microsoft.Extensions.Logging;
using Quartz;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.SportAnalyse.Sport.Manager;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Tasks.Dtos;
using QuaviNia.XTime.SportAnalyse.Enum;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Job
{

    [QuaviNia.XTime.Common.ComponentModel.Remark(Description = "运动分析-创建单场比赛数据")]
    [DisallowConcurrentExecution]
    public class MatchSummaryDataSignalMakeJob : IJob
    {
        private readonly ILogger<MatchCurrentCollectJob> _logger;
        private readonly ICurrentTenant _currentTenant;
        private readonly UnitOfWorkManager _unitOfWorkManager;
        private readonly IMatchesRepository _matchesRepository;
        private readonly MakeMatchSummaryData _makeMatchSummaryData;
        private readonly MatchesManager _matchesManager;
        private readonly RegexHelper _regexHelper = new RegexHelper();

        private readonly string codePre = "ns";

        public MatchSummaryDataSignalMakeJob(ILogger<MatchCurrentCollectJob> logger
            , ICurrentTenant currentTenant
            , UnitOfWorkManager unitOfWorkManager
            , IMatchesRepository matchesRepository
            , MakeMatchSummaryData makeMatchSummaryData
            , MatchesManager matchesManager)
        {
            _logger = logger;
            _currentTenant = currentTenant;
            _unitOfWorkManager = unitOfWorkManager;
            _matchesRepository = matchesRepository;
            _makeMatchSummaryData = makeMatchSummaryData;
            _matchesManager = matchesManager;
        }

        public async Task Execute(IJobExecutionContext context)
        {

            try
            {
                _logger.LogInformation($"-----创建单场比赛数据开始！");
                string jobParam = context.JobDetail.JobDataMap["JobParam"].ToString();
                _logger.LogInformation($"-----创建单场比赛数据开始jobParam:" + jobParam);
                MatchSummaryDataSignalDealDto args = new MatchSummaryDataSignalDealDto();
                // A null or empty parameter skips deserialization, so a default-constructed DTO
                // supplies TenantId and MatchIds.
                if (!string.IsNullOrEmpty(jobParam))
                {
                    args = JsonHelper.Deserialize<MatchSummaryDataSignalDealDto>(jobParam);
                }
                // The tenant is switched before the unit of work begins, so the repository calls
                // inside it run under that tenant.
                _currentTenant.Change(args.TenantId);
                // requiresNew gives this run its own unit of work. If any match throws,
                // CompleteAsync is skipped, the catch logs the error, and later ids in the list
                // are not processed.
                using (var uow = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(), requiresNew: true))
                {
                    await SignalMatchDeal(args.MatchIds);
                    await uow.CompleteAsync();
                }
                _logger.LogInformation($"-----创建单场比赛数据结束！");
            }
            catch (Exception e)
            {
                _logger.LogError(e, "-----创建单场比赛数据错误！");
            }
            await Task.CompletedTask;
        }
        public async Task SignalMatchDeal(List<Guid> matchIds)
        {
            // The same three play types are passed to the multi-summary builder for every match.
            List<PlayType> playTypes = new List<PlayType>();
            playTypes.Add(PlayType.让球);
            playTypes.Add(PlayType.不让球);
            playTypes.Add(PlayType.全场);
            foreach (var matchId in matchIds)
            {
                var currentMatch = await _matchesRepository.FirstOrDefaultAsync(x => x.Id == matchId);
                if (currentMatch == null)
                {
                    _logger.LogInformation($"-----创建单场比赛数据结束！currentMatch==null:{matchId}");
                    // An id with no stored match is skipped; the remaining ids are still processed.
                    continue;
                }
                // The result is reset and saved first (a match without odds gets no other write),
                // and the returned entity is what the summary builders get.
                currentMatch = await _matchesManager.UpdateResultAsync(currentMatch, "[]");
                // The second argument asks the repository to save the reset result right away,
                // before the summary builders read the match.
                await _matchesRepository.UpdateAsync(currentMatch, true);
                await _makeMatchSummaryData.MatchSummaryDataLinChang(currentMatch);
                await _makeMatchSummaryData.MatchSummaryDataMultyLinChang(currentMatch, playTypes);
            }
        }
    }
}
