/*
 * Rebuilds per-section hit-rate statistics for recent matches, as a Quartz job marked to disallow
 * concurrent execution. Execute reads JSON arguments from the job data map, switches to the tenant
 * they name, and runs SectionProbabilityStatisticsDeal inside a new unit of work that it completes
 * only when the deal returns normally. The deal turns a look-back count and time unit into a
 * numeric StartDate window and loads the matches in it. It then deletes the existing statistics
 * rows and inserts one row per section those matches belong to, counting per play type how many
 * matches have a pair for that type and how many have it flagged 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Quartz;
using Volo.Abp.Application.Services;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using QuaviNia.XTime.Common.ComponentModel;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Admin.Dtos;
using QuaviNia.XTime.SportAnalyse.Sport.Manager;
using QuaviNia.XTime.SportAnalyse.Sport.Tasks.Dtos;
using QuaviNia.XTime.SportAnalyse.Tasks.Dtos;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Job
{

    /// <summary>
    /// 运动分析-近期比赛命中率分析
    /// </summary>
    [Remark(Description = "运动分析-近期比赛命中率分析")]
    [DisallowConcurrentExecution]
    public class SectionProbabilityStatisticsJob : IJob
    {
        private readonly ILogger<MatchCurrentCollectJob> _logger;
        private readonly ICurrentTenant _currentTenant;
        private readonly UnitOfWorkManager _unitOfWorkManager;
        private readonly IMatchesRepository _matchesRepository;
        private readonly IMatchSummaryDatasRepository _matchSummaryDatasRepository;
        private readonly MatchResultDeal _matchResultDeal;
        private readonly ISectionsRepository _sectionsRepository;
        private readonly ISectionProbabilityStatisticsAdminAppService _sectionProbabilityStatisticsAdminAppService;
        private readonly ISectionProbabilityStatisticsRepository _sectionProbabilityStatisticsRepository;

        public SectionProbabilityStatisticsJob(ILogger<MatchCurrentCollectJob> logger,
            ICurrentTenant currentTenant,
            UnitOfWorkManager unitOfWorkManager,
           IMatchesRepository matchesRepository,
            TeamsManager teamsManager,
            IMatchSummaryDatasRepository matchSummaryDatasRepository,
            MatchResultDeal matchResultDeal,
            ISectionsRepository sectionsRepository,
            ISectionProbabilityStatisticsAdminAppService sectionProbabilityStatisticsAdminAppService,
            ISectionProbabilityStatisticsRepository sectionProbabilityStatisticsRepository
            )
        {
            _logger = logger;
            _currentTenant = currentTenant;
            _unitOfWorkManager = unitOfWorkManager;
            _matchesRepository = matchesRepository;
            _matchSummaryDatasRepository = matchSummaryDatasRepository;
            _matchResultDeal = matchResultDeal;

            _sectionsRepository = sectionsRepository;
            _sectionProbabilityStatisticsAdminAppService = sectionProbabilityStatisticsAdminAppService;
            _sectionProbabilityStatisticsRepository = sectionProbabilityStatisticsRepository;
        }

        /// <summary>
        /// Quartz entry point: builds the arguments, scopes the tenant and unit of work, then
        /// delegates all work to SectionProbabilityStatisticsDeal.
        /// </summary>
        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                _logger.LogInformation($"-----单场比赛数据处理开始！");

                //获取参数配置
                var jobParam = context.JobDetail.JobDataMap["JobParam"].ToString();
                // When JobParam is empty, these default-constructed arguments are used as they
                // are, so TenantId, TimeUnit and Count keep their default values.
                var args = new SectionProbabilityStatisticsDealArgs();
                if (!string.IsNullOrEmpty(jobParam))
                {
                    args = JsonHelper.Deserialize<SectionProbabilityStatisticsDealArgs>(jobParam);
                }


                // Runs before the unit of work begins, so every repository call in the deal works
                // under this tenant.
                _currentTenant.Change(args.TenantId);
                // The second argument asks for a new unit of work, so the delete and insert in the
                // deal are not joined to any outer unit of work.
                using (var uow = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(), true))
                {
                    await SectionProbabilityStatisticsDeal(args);
                    await uow.CompleteAsync();
                }

                _logger.LogInformation($"-----单场比赛数据处理结束！");
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so Quartz sees the run as finished;
                // CompleteAsync is skipped because the throw leaves the using block early.
                _logger.LogError(e, $"-----单场比赛数据处理错误！");
            }

            await Task.CompletedTask;
        }



        /// <summary>
        /// Recomputes the statistics from scratch for the window given by input.TimeUnit and
        /// input.Count; results go through the admin app service rather than straight to the
        /// repository.
        /// </summary>
        public async Task SectionProbabilityStatisticsDeal(SectionProbabilityStatisticsDealArgs input)
        {
            long startDateInt = 0;
            long endDataInt = 0;
            var now = DateTime.Now;
            // Each case formats a day as yyyyMMdd and multiplies it by 10000, which appends four
            // zero digits to match the StartDate scale. With Week and Count 2, the start is 14
            // days back. A TimeUnit outside these four cases leaves both bounds at 0.
            switch (input.TimeUnit)
            {
                case Common.Enum.TimeUnit.Day:
                    startDateInt = long.Parse(now.AddDays(0 - input.Count).ToString("yyyyMMdd")) * 10000;
                    endDataInt = long.Parse(now.ToString("yyyyMMdd")) * 10000;
                    break;
                case Common.Enum.TimeUnit.Month:
                    startDateInt = long.Parse(now.AddMonths(0 - input.Count).ToString("yyyyMMdd")) * 10000;
                    endDataInt = long.Parse(now.ToString("yyyyMMdd")) * 10000;
                    break;
                case Common.Enum.TimeUnit.Week:
                    startDateInt = long.Parse(now.AddDays(0 - input.Count * 7).ToString("yyyyMMdd")) * 10000;
                    endDataInt = long.Parse(now.ToString("yyyyMMdd")) * 10000;
                    break;
                case Common.Enum.TimeUnit.Year:
                    startDateInt = long.Parse(now.AddYears(0 - input.Count).ToString("yyyyMMdd")) * 10000;
                    endDataInt = long.Parse(now.ToString("yyyyMMdd")) * 10000;
                    break;
            }

            // Both bounds are inclusive, and the upper bound is today's yyyyMMdd followed by four
            // zero digits.
            var matches = await _matchesRepository.GetListAsync(x => x.StartDate >= startDateInt && x.StartDate <= endDataInt);

            // Returning here keeps the previous statistics when the window holds no match;
            // otherwise the delete below removes every row whose Id is not Guid.Empty before the
            // new rows are built.
            if (!matches.Any())
            {
                return;
            }

            //全部删除
            await _sectionProbabilityStatisticsRepository.DeleteDirectAsync(x => x.Id != Guid.Empty);


            // Distinct keeps one id per section, so each section gets at most one statistics row.
            var sectionIds = matches.Select(x => x.SectionId).Distinct().ToList();


            // Only sections found here get a row, so matches whose SectionId has no section record
            // are counted nowhere.
            var sections = await _sectionsRepository.GetListAsync(x => sectionIds.Contains(x.Id));

            // Result is read as a list of [playType, flag] pairs: an unset Result has none, and an
            // entry with fewer than two elements is not a pair and is not counted.
            List<List<int>> Pairs(string result) => string.IsNullOrEmpty(result) ? new() : JsonHelper.Deserialize<List<List<int>>>(result).Where(s => s.Count > 1).ToList();

            var createDtos = new List<SectionProbabilityStatisticsCreateRequestDto>();
            foreach (var section in sections)
            {
                // TotalCount includes matches with an empty Result, so it can exceed every
                // per-type count.
                var matchesCount = matches.Count(x => x.SectionId == section.Id);

                // A malformed Result throws and aborts the whole run after the table was already
                // cleared. A match counts once per play type even if several pairs share that type.
                var countPlayType1 = matches.Count(x => x.SectionId == section.Id && Pairs(x.Result).FirstOrDefault(s => s[0] == 1) != null);
                var recommendCountPlayType1 = matches.Count(x => x.SectionId == section.Id && Pairs(x.Result).FirstOrDefault(s => s[0] == 1 && s[1] != -1) != null);
                // Example: a Result of [[1,1],[2,-1]] adds one to PlayType1Count,
                // PlayType1RightCount and PlayType2Count, but not to PlayType2RightCount, since
                // only flag 1 counts as right.
                var rightCountPlayType1 = matches.Count(x => x.SectionId == section.Id && Pairs(x.Result).FirstOrDefault(s => s[0] == 1 && s[1] == 1) != null);

                // Each Count call scans all matches and deserializes every Result in the section
                // again, so the work grows with sections times matches.
                var countPlayType2 = matches.Count(x => x.SectionId == section.Id && Pairs(x.Result).FirstOrDefault(s => s[0] == 2) != null);
                var recommendCountPlayType2 = matches.Count(x => x.SectionId == section.Id && Pairs(x.Result).FirstOrDefault(s => s[0] == 2 && s[1] != -1) != null);
                var rightCountPlayType2 = matches.Count(x => x.SectionId == section.Id && Pairs(x.Result).FirstOrDefault(s => s[0] == 2 && s[1] == 1) != null);

                var countPlayType3 = matches.Count(x => x.SectionId == section.Id && Pairs(x.Result).FirstOrDefault(s => s[0] == 3) != null);
                var recommendCountPlayType3 = matches.Count(x => x.SectionId == section.Id && Pairs(x.Result).FirstOrDefault(s => s[0] == 3 && s[1] != -1) != null);
                var rightCountPlayType3 = matches.Count(x => x.SectionId == section.Id && Pairs(x.Result).FirstOrDefault(s => s[0] == 3 && s[1] == 1) != null);


                // Only the total and the per-type count and right count are stored for each
                // section.
                createDtos.Add(new SectionProbabilityStatisticsCreateRequestDto()
                {
                    SectionId = section.Id,
                    TotalCount = matchesCount,
                    PlayType1Count = countPlayType1,
                    PlayType1RightCount = rightCountPlayType1,
                    PlayType2Count = countPlayType2,
                    PlayType2RightCount = rightCountPlayType2,
                    PlayType3Count = countPlayType3,
                    PlayType3RightCount = rightCountPlayType3,
                });
            }

            // Runs once with the full list. When no section record was found, the list is empty,
            // and the table stays cleared from the delete above.
            await _sectionProbabilityStatisticsAdminAppService.InsertManyAsync(createDtos);
        }
    }
}
