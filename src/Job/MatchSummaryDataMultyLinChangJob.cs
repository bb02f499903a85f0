/*
 * Runs as a Quartz job for one fixed tenant and sport. It finds matches starting from one hour ago
 * up to one day ahead and asks MakeMatchSummaryData to produce multi-type summary rows for the
 * play types each match still lacks. Execute switches the tenant, then runs
 * MatchSummaryDataAnalyse inside a new unit of work that is completed only if the whole pass
 * succeeds. Missing play types are decided from rows already stored in the MatchSummaryDataMulty
 * repository, not from the match's Result field. Exceptions are logged and not rethrown.
 */
using Microsoft.Extensions.Logging;
using Quartz;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using QuaviNia.XTime.Common.ComponentModel;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Admin;
using QuaviNia.XTime.SportAnalyse.Sport.Dtos;
using QuaviNia.XTime.SportAnalyse.Sport.Manager;
using QuaviNia.XTime.SportAnalyse.Tasks;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Job
{
    /// <summary>
    /// 临场计算统计比赛分析summaryData
    /// </summary>
    [DisallowConcurrentExecution]
    [Remark(Description = "运动分析-临场比赛数据分析")]
    public class MatchSummaryDataMultyLinChangJob : IJob
    {
        private readonly ILogger<MatchSummaryDataMultyLinChangJob> _logger;
        private readonly ICurrentTenant _currentTenant;
        private readonly UnitOfWorkManager _unitOfWorkManager;
        private readonly IMatchesRepository _matchesRepository;
        private readonly MakeMatchSummaryData _makeMatchSummaryData;
        private readonly IMatchSummaryDataMultyRepository _matchSummaryDataMultyRepository;
        /// <summary>
        /// These are fixed ids used instead of job parameters: tenantId is made current in Execute,
        /// and sportId filters the match query.
        /// </summary>
        private readonly Guid tenantId = Guid.Parse("3a11ac24-fd57-b29e-2e71-d6ce89c27caa");
        private readonly Guid sportId = Guid.Parse("3a115323-cc33-2a6f-0364-d1d0c2233532");


        public MatchSummaryDataMultyLinChangJob(
            ILogger<MatchSummaryDataMultyLinChangJob> logger,
            ICurrentTenant currentTenant,
            UnitOfWorkManager unitOfWorkManager,
            IMatchesRepository matchesRepository,
            MakeMatchSummaryData makeMatchSummaryData,
            IMatchSummaryDataMultyRepository matchSummaryDataMultyRepository)
        {
            _logger = logger;
            _currentTenant = currentTenant;
            _unitOfWorkManager = unitOfWorkManager;
            _matchesRepository = matchesRepository;
            _makeMatchSummaryData = makeMatchSummaryData;
            _matchSummaryDataMultyRepository = matchSummaryDataMultyRepository;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                _logger.LogInformation("-----今日进行赛事采集开始！");
                // The tenant is set before the unit of work opens, so every query in the pass runs
                // against that tenant.
                _currentTenant.Change(tenantId);
                using (var uow = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(), true))
                {
                    await MatchSummaryDataAnalyse();
                    // Any exception in the pass skips this call, leaving the unit of work
                    // uncompleted.
                    await uow.CompleteAsync();
                }
                _logger.LogInformation("-----今日进行赛事采集结束！");
            }
            catch (Exception e)
            {
                _logger.LogError(e, "-----今日进行赛事采集错误！");
            }

            await Task.CompletedTask;
        }


        public async Task MatchSummaryDataAnalyse()
        {
            var dt = DateTime.Now;
            dt = dt.AddHours(-1);
            // The bounds use the same yyyyMMddHHmm numeric form as StartDate: one hour back,
            // inclusive, to one day ahead, exclusive.
            long startTime = long.Parse(dt.ToString("yyyyMMddHHmm"));
            dt = DateTime.Now;
            dt = dt.AddDays(1);
            long endTime = long.Parse(dt.ToString("yyyyMMddHHmm"));
            var matches = await _matchesRepository.GetListAsync(x => x.StartDate >= startTime &&
            x.StartDate < endTime && x.SportId == sportId);
            if (!matches.Any())
            {
                _logger.LogInformation($"{startTime}-{endTime}时间段内无比赛");
                return;
            }

            List<PlayType> playTypes = new List<PlayType>();
            playTypes.Add(PlayType.Asian);
            playTypes.Add(PlayType.FootballLet);
            playTypes.Add(PlayType.EuropeOdds);

            List<Matches> needColleted = new List<Matches>();
            foreach (var match in matches)
            {
                var matchMultyDatas = await _matchSummaryDataMultyRepository
                    .GetListAsync(x => x.MatchId == match.Id);

                // Starts as all three tracked play types; this is the shared list itself, passed
                // as-is when the match has no stored rows.
                var matchPlayTypes = playTypes;
                if (matchMultyDatas.Any())
                {
                    var already = matchMultyDatas.Select(x => x.Type).ToList();
                    // Example: stored rows of type Asian leave FootballLet and EuropeOdds to be
                    // produced.
                    matchPlayTypes = playTypes.Except(already).ToList();
                }

                // A match that already covers every type is skipped without a call.
                if (!matchPlayTypes.Any())
                {
                    continue;
                }

                await _makeMatchSummaryData.MatchSummaryDataMultyLinChang(match, matchPlayTypes);
            }
        }
    }
}
