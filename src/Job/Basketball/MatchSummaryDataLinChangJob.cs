/*
 * A Quartz job that never runs twice at once finds matches of one sport that start between one
 * hour ago and one day from now and still lack summary data for some play types. Execute switches
 * to a fixed tenant and opens a new non-transactional unit of work. Inside it,
 * MatchSummaryDataAnalyse selects the matches and passes each one to three MakeMatchSummaryData
 * methods, together with the prefix strings held in fields. Any exception is logged and swallowed.
 */
using Microsoft.Extensions.Logging;
using Quartz;
using System.Threading.Tasks;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using QuaviNia.XTime.Common.ComponentModel;
using QuaviNia.XTime.SportAnalyse.Sport;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Job.Basketball
{
    /// <summary>
    /// 篮球临场比赛数据分析！
    /// </summary>
    [Remark(Description = "运动分析-篮球临场比赛数据分析")]
    [DisallowConcurrentExecution]
    public class MatchSummaryDataLinChangJob : IJob
    {
        private readonly ILogger<MatchSummaryDataLinChangJob> _logger;
        private readonly ICurrentTenant _currentTenant;
        private readonly UnitOfWorkManager _unitOfWorkManager;

        private readonly IMatchesRepository _matchesRepository;

        private readonly MakeMatchSummaryData _makeMatchSummaryData;
        private readonly IMatchSummaryDatasAdminAppService _matchSummaryDatasAdminAppService;

        /// <summary>
        /// Fixed ids: tenantId is the tenant switched to before querying, and sportId filters
        /// matches by their SportId.
        /// </summary>
        private readonly Guid tenantId = Guid.Parse("3a11ac24-fd57-b29e-2e71-d6ce89c27caa");
        private readonly Guid sportId = Guid.Parse("3a115323-cc33-2a6f-0364-d1d0c2233533");

        /// <summary>
        /// The match prefix and the three play prefixes below are passed unchanged to the three
        /// maker calls in MatchSummaryDataAnalyse.
        /// </summary>
        private readonly string matchCodePre = "ttb";

        private readonly string lcrqCodePre = "ttbLCRQ";//临场让球
        private readonly string lcjqCodePre = "ttbLCJQ"; //临场进球
        private readonly string lcspfCodePre = "ttbLCSPF"; //临场胜平负

        public MatchSummaryDataLinChangJob(
            ILogger<MatchSummaryDataLinChangJob> logger,
            ICurrentTenant currentTenant,
            UnitOfWorkManager unitOfWorkManager,
            IMatchesRepository matchesRepository,
            MakeMatchSummaryData makeMatchSummaryData,
            IMatchSummaryDatasAdminAppService matchSummaryDatasAdminAppService)
        {
            _logger = logger;
            _currentTenant = currentTenant;
            _unitOfWorkManager = unitOfWorkManager;
            _matchesRepository = matchesRepository;

            _makeMatchSummaryData = makeMatchSummaryData;
            _matchSummaryDatasAdminAppService = matchSummaryDatasAdminAppService;
        }

        /// <summary>
        /// 执行方法
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                _logger.LogInformation("-----今日进行篮球赛事推荐数据开始！");
                // Sets the current tenant before the unit of work begins, so the repository query
                // runs under this tenant.
                _currentTenant.Change(tenantId);          //租户

                // requiresNew gives the job its own unit of work. CompleteAsync is reached only if
                // the analysis finishes without throwing.
                using (var uow = _unitOfWorkManager.Begin(
                              requiresNew: true, isTransactional: false))
                {
                    await MatchSummaryDataAnalyse();
                    await uow.CompleteAsync();
                }
                _logger.LogInformation("-----今日进行篮球赛事推荐数据结束！");
            }
            catch (Exception e)
            {
                // The exception is not rethrown, so the scheduler sees the run as finished
                // normally.
                _logger.LogError(e, "-----今日进行篮球赛事推荐数据错误！");
            }
            await Task.CompletedTask;
        }

        //临场比赛数据分析
        public async Task MatchSummaryDataAnalyse()
        {
            // 获取一小时前至一天后之间的比赛
            var nowTime = DateTime.Now;
            nowTime = nowTime.AddHours(-1);
            // StartDate is stored as a long in yyyyMMddHHmm form. Numeric order of that form
            // matches time order, so the >= and < bounds act as a local-time window.
            long startTime = long.Parse(nowTime.ToString("yyyyMMddHHmm"));
            nowTime = DateTime.Now;
            nowTime = nowTime.AddDays(1);
            long endTime = long.Parse(nowTime.ToString("yyyyMMddHHmm"));

            var matches = await _matchesRepository.GetListAsync(x => x.StartDate >= startTime && x.StartDate < endTime && x.SportId == sportId);
            if (!matches.Any())
            {
                _logger.LogInformation($"{startTime}-{endTime}时间段内无比赛");
                return;
            }

            //玩法 3 让球 1 进球 2 胜平负
            List<int> playTypes = new List<int>();
            playTypes.Add(3); playTypes.Add(1); playTypes.Add(2);

            List<Matches> needColleted = new List<Matches>();

            foreach (var match in matches)
            {
                //判断比赛是否已经采集完主要玩法
                List<List<int>> result = new List<List<int>>();
                if (!string.IsNullOrEmpty(match.Result))
                {
                    // Result holds JSON lists of ints. The first element of each inner list is the
                    // play type that has already been collected. A null or empty Result leaves the
                    // list empty.
                    result = XTime.Helper.JsonHelper.Deserialize<List<List<int>>>(match.Result!);
                }
                var already = result.Select(x => x[0]).Distinct().ToList();

                var alreadyCheck = already.Where(x => playTypes.Contains(x)).ToList();//不为空的已经采集完成的赔率

                // A match is selected when any of play types 3, 1 or 2 is missing. For example, a
                // Result with entries for 3 and 1 gives a count of 2, which is below 3, so the
                // match is added. An empty Result gives 0 and is always added.
                if (playTypes.Count > alreadyCheck.Count)
                {
                    needColleted.Add(match);
                }
            }

            if (!needColleted.Any())
            {
                return;
            }

            // Matches are processed one after another, with the three calls in order 3, 1, 2. An
            // exception stops the remaining matches and goes to the catch in Execute.
            foreach (var item in needColleted)
            {
                await _makeMatchSummaryData.MatchSummaryDataTiTan007BasketBallLinChangRangQiu(item, matchCodePre, lcrqCodePre);
                await _makeMatchSummaryData.MatchSummaryDataTiTan007BasketBallLinChangJinQiu(item, matchCodePre, lcjqCodePre);
                await _makeMatchSummaryData.MatchSummaryDataTiTan007BasketBallLinChangShengFu(item, matchCodePre, lcspfCodePre);
            }
        }
    }
}
