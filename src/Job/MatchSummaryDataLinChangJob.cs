/*
 * Runs as a Quartz job that finds matches of one sport starting between one hour ago and one day
 * ahead. For each match whose stored result does not yet cover all three tracked play types, it
 * asks MakeMatchSummaryData to build live summary data. Execute takes the task id from the job
 * name and the sport from the JSON JobParam, and stores both in fields that
 * MatchSummaryDataAnalyse then reads, so Execute must run first. The task row is looked up across
 * tenants, and its tenant becomes current before matches are queried. Any exception is logged and
 * swallowed, so Execute itself never throws to the scheduler.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Quartz;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using QuaviNia.XTime.Common.ComponentModel;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.ScheduledTask.BackGroundTask;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Admin;
using QuaviNia.XTime.SportAnalyse.Sport.Admin.Dtos;
using QuaviNia.XTime.SportAnalyse.Sport.Dtos;
using QuaviNia.XTime.SportAnalyse.Sport.Manager;
using QuaviNia.XTime.SportAnalyse.Sport.Tasks.Dtos;
using QuaviNia.XTime.SportAnalyse.Tasks;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Job
{
    /// <summary>
    /// 临场计算统计比赛分析summaryData
    /// </summary>
    [DisallowConcurrentExecution]
    [Remark(Description = "运动分析-临场比赛数据分析")]
    public class MatchSummaryDataLinChangJob : IJob
    {
        private readonly ILogger<MatchSummaryDataLinChangJob> _logger;
        private readonly ICurrentTenant _currentTenant;
        private readonly UnitOfWorkManager _unitOfWorkManager;
        private readonly IMatchesRepository _matchesRepository;
        private readonly MakeMatchSummaryData _makeMatchSummaryData;
        private readonly ITasksRepository _tasksRepository;
        private readonly IDataFilter _dataFilter;
        /// <summary>
        /// Starts as an empty request, so a missing or empty JobParam still leaves an object;
        /// MatchSummaryDataAnalyse reads its SportId to filter matches.
        /// </summary>
        private MatchSummaryDataLinChangJobRequestDto args = new MatchSummaryDataLinChangJobRequestDto();
        /// <summary>
        /// Filled by Execute from the job name and used by MatchSummaryDataAnalyse to load the task
        /// row that supplies the tenant.
        /// </summary>
        private Guid taskId = Guid.Empty;

        public MatchSummaryDataLinChangJob(
            ILogger<MatchSummaryDataLinChangJob> logger,
            ICurrentTenant currentTenant,
            UnitOfWorkManager unitOfWorkManager,
            IMatchesRepository matchesRepository,
            MakeMatchSummaryData makeMatchSummaryData,
            IDataFilter dataFilter,
            ITasksRepository tasksRepository)
        {
            _logger = logger;
            _currentTenant = currentTenant;
            _unitOfWorkManager = unitOfWorkManager;
            _matchesRepository = matchesRepository;
            _makeMatchSummaryData = makeMatchSummaryData;
            _dataFilter = dataFilter;
            _tasksRepository = tasksRepository;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                var jobName = context.JobDetail.Key.Name;
                // The job's key name must itself be a task Guid; any other name ends the run
                // before parameters are read.
                if (Guid.TryParse(jobName, out var parseTaskId))
                {
                    taskId = parseTaskId;
                }
                else
                {
                    _logger.LogInformation("-----任务ID无效！");
                    return;
                }
                _logger.LogInformation("-----临场比赛数据分析开始！任务名称：" + jobName);
                // JobParam holds the request as JSON; when it is empty the default args instance
                // is kept.
                var jobParam = context.JobDetail.JobDataMap["JobParam"].ToString();
                if (!string.IsNullOrEmpty(jobParam))
                {
                    args = JsonHelper.Deserialize<MatchSummaryDataLinChangJobRequestDto>(jobParam);
                }

                // Stops the run if deserialization produced no request object.
                if (null == args)
                {
                    _logger.LogInformation("-----参数无效！");
                    return;
                }
                await MatchSummaryDataAnalyse();
            }
            catch (Exception e)
            {
                _logger.LogError(e, "-----临场比赛数据分析错误！");
            }

            await Task.CompletedTask;
        }


        public async Task MatchSummaryDataAnalyse()
        {
            // Opens a new unit of work (requiresNew), so the writes made while building summaries
            // commit together at CompleteAsync; each early return below leaves it without
            // completion.
            using (var uow = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(), true))
            {
                QuaviNia.XTime.ScheduledTask.BackGroundTask.Tasks? task;
                // The tenant filter is turned off because the owning tenant is not yet known; with
                // the filter on, the lookup would only see the current tenant's rows.
                using (_dataFilter.Disable<IMultiTenant>())
                {
                    task = await _tasksRepository.FirstOrDefaultAsync(x => x.Id == taskId);
                }

                if (task == null)
                {
                    _logger.LogInformation($"-----任务:{taskId}不存在！");
                    return;
                }
                // From here on, the match queries are scoped to the task's tenant.
                _currentTenant.Change(task.TenantId);
                var dt = DateTime.Now;
                dt = dt.AddHours(-1);
                // StartDate is compared as a yyyyMMddHHmm number, so formatting the bounds the
                // same way makes numeric order follow time order; a clock reading of 14:30 gives a
                // start bound ending in 1330.
                long startTime = long.Parse(dt.ToString("yyyyMMddHHmm"));
                dt = DateTime.Now;
                dt = dt.AddDays(1);
                // The upper bound is exclusive and lies one day ahead, so the window spans 25
                // hours.
                long endTime = long.Parse(dt.ToString("yyyyMMddHHmm"));
                var matches = await _matchesRepository.GetListAsync(x => x.StartDate >= startTime &&
                x.StartDate < endTime && x.SportId == args.SportId);
                if (!matches.Any())
                {
                    _logger.LogInformation($"{startTime}-{endTime}时间段内无比赛");
                    return;
                }

                // A match counts as covered only when its result holds entries for all three of
                // these play types.
                List<PlayType> playTypes = new List<PlayType>();
                playTypes.Add(PlayType.Asian);
                playTypes.Add(PlayType.FootballLet);
                playTypes.Add(PlayType.EuropeOdds);

                List<Matches> needColleted = new List<Matches>();
                foreach (var match in matches)
                {
                    List<List<int>> result = new List<List<int>>();
                    // An empty Result leaves the list empty, so such a match is always collected.
                    if (!string.IsNullOrEmpty(match.Result))
                    {
                        result = JsonHelper.Deserialize<List<List<int>>>(match.Result);
                    }
                    _logger.LogInformation("LinChang matchId:" + JsonHelper.SerializeObject(match.Id) + "，result:" + JsonHelper.SerializeObject(result));
                    // The first number of each inner list is read as the play type code; repeats
                    // collapse, so two entries of one type count once.
                    var already = result.Select(x => x[0]).Distinct().ToList();
                    var alreadyCheck = already.Where(x => playTypes.Contains((PlayType)x)).ToList();
                    // Example: entries only for Asian and EuropeOdds give two covered types
                    // against three required, so the match is queued; codes outside the list are
                    // dropped by the filter above.
                    if (playTypes.Count > alreadyCheck.Count)
                    {
                        needColleted.Add(match);
                    }
                }

                if (!needColleted.Any())
                {
                    //当前没有需要额外采集的数据
                    return;
                }
                foreach (var match in needColleted)
                {
                    await _makeMatchSummaryData.MatchSummaryDataLinChang(match);
                }
                // Reached only when at least one match was processed; the early returns above skip
                // the commit.
                await uow.CompleteAsync();
            }
        }
    }
}
