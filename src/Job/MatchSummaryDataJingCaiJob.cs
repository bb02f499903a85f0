/*
 * Runs as a Quartz job that downloads one web page under a fixed tenant and new unit of work,
 * extracts match rows from its HTML with a regular expression and checks each row against stored
 * matches. Execute switches the tenant, opens the unit of work and awaits MatchSummaryDataAnalyse,
 * logging any exception instead of rethrowing it. The analysis keeps the regex rows in the
 * changeList field and turns each row's first value into a match code by adding codePre in front.
 * For every stored match it finds, it reads the match's Result as lists of integers and logs them
 * along with their distinct first entries.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Quartz;
using Soda.Http.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using QuaviNia.XTime.Common.ComponentModel;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.SportAnalyse.Domain;
using QuaviNia.XTime.SportAnalyse.Helper;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Manager;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Threading;
using Volo.Abp.Uow;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Job
{
    /// <summary>
    /// Quartz does not start a run of this job while an earlier run of the same job is still in
    /// progress, so slow page fetches delay later triggers and runs do not overlap.
    /// </summary>
    [DisallowConcurrentExecution]
    
    [Remark(Description = "运动分析-竞彩玩法比赛数据分析")]
    public class MatchSummaryDataJingCaiJob : IJob
    {
        private readonly ILogger<MatchSummaryDataJingCaiJob> _logger;
        private readonly ICurrentTenant _currentTenant;
        private readonly UnitOfWorkManager _unitOfWorkManager;
       
        private readonly IRegionsRepository _regionsRepository;
        private readonly ISectionsRepository _sectionsRepository;
        private readonly ITeamsRepository _teamsRepository;
        private readonly ISportsRepository _sportsRepository;
        private readonly CompaniesManager _companiesManager;
        private readonly ICompaniesRepository _companiesRepository;
        private readonly MatchesManager _matchesManager;
        private readonly IMatchesRepository _matchesRepository;
        private readonly TeamsManager _teamsManager;
        private readonly IMatchDatasRepository _matchDatasRepository;
        private readonly IMatchSummaryDatasRepository _matchSummaryDatasRepository;
        private readonly MatchSummaryDatasManager _matchSummaryDatasManager;
        private readonly IMatchSummaryDatasAdminAppService _matchSummaryDatasAdminAppService;
        private readonly IMatchesAdminAppService _matchesAdminAppService;
        private readonly ISectionConfigsRepository _sectionConfigsRepository;
        private readonly ISourceSiteCompaniesRepository _sourceSiteCompaniesRepository;

        private readonly MakeMatchSummaryData _makeMatchSummaryData;

        RegexHelper _regexHelper = new RegexHelper();
        MatchHelper _matchHelper = new MatchHelper();

        /// <summary>
        /// This prefix is joined to the scraped numeric id to form the stored match code, so an id
        /// of 12345 is looked up as "ns12345".
        /// </summary>
        string codePre = "ns";
        readonly string codePreFootball = "nsf";
        readonly string codePreJingCai = "jingcai";
        /// <summary>
        /// Execute switches to this tenant before any repository query, so the match lookups run
        /// against this tenant's data.
        /// </summary>
        readonly Guid tenantId = Guid.Parse("3a11ac24-fd57-b29e-2e71-d6ce89c27caa");
        readonly Guid siteId = Guid.Parse("3a11f32a-a2da-8f65-f933-7d1f94778e15");
        readonly Guid channelId = Guid.Parse("3a1186a3-de55-f912-d9fa-d6cd91a602d1");
        readonly Guid footballId = Guid.Parse("3a115323-cc33-2a6f-0364-d1d0c2233532");
        readonly Guid JingCaiId = Guid.Parse("01c60199-8034-4f24-be59-73e36330a58c");
        public MatchSummaryDataJingCaiJob(ILogger<MatchSummaryDataJingCaiJob> logger,
            ICurrentTenant currentTenant,
            UnitOfWorkManager unitOfWorkManager,

            IRegionsRepository regionsRepository,
            ISectionsRepository sectionsRepository,
            ITeamsRepository teamsRepository,
            ISportsRepository sportsRepository,

            CompaniesManager companiesManager,
            ICompaniesRepository companiesRepository,
            MatchesManager matchesManager,
            IMatchesRepository matchesRepository,
            TeamsManager teamsManager,
            IMatchDatasRepository matchDatasRepository,
            IMatchSummaryDatasRepository matchSummaryDatasRepository,
            MatchSummaryDatasManager matchSummaryDatasManager,
            IMatchSummaryDatasAdminAppService matchSummaryDatasAdminAppService,
            IMatchesAdminAppService matchesAdminAppService,
            ISectionConfigsRepository sectionConfigsRepository,
            ISourceSiteCompaniesRepository sourceSiteCompaniesRepository,
            MakeMatchSummaryData makeMatchSummaryData)
        {
            _logger = logger;
            _currentTenant = currentTenant;
            _unitOfWorkManager = unitOfWorkManager;
            _regionsRepository = regionsRepository;
            _sectionsRepository = sectionsRepository;
            _teamsRepository = teamsRepository;
            _sportsRepository = sportsRepository;

            _companiesManager = companiesManager;
            _companiesRepository = companiesRepository;
            _matchesManager = matchesManager;
            _matchesRepository = matchesRepository;
            _teamsManager = teamsManager;
            _matchDatasRepository = matchDatasRepository;
            _matchSummaryDatasRepository = matchSummaryDatasRepository;
            _matchSummaryDatasManager = matchSummaryDatasManager;
            _matchSummaryDatasAdminAppService = matchSummaryDatasAdminAppService;
            _matchesAdminAppService = matchesAdminAppService;
            _sectionConfigsRepository = sectionConfigsRepository;
            _sourceSiteCompaniesRepository = sourceSiteCompaniesRepository;
            _makeMatchSummaryData = makeMatchSummaryData;
        }
        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                _logger.LogInformation("-----竞彩赛事采集开始！");
                // The IDisposable returned by Change is not kept, so the tenant stays switched for
                // the rest of this execution.
                _currentTenant.Change(tenantId, null);

                // The unit of work is opened with the requires-new flag around the analysis.
                using (var uow = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(),true))
                {
                    // An exception thrown here leaves the using block and goes to the catch below;
                    // the unit of work is still disposed on the way out.
                    await MatchSummaryDataAnalyse();
                }

                _logger.LogInformation("-----竞彩赛事采集结束！");
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so Quartz sees the run as completed
                // even when the analysis fails.
                _logger.LogError(e, "-----竞彩赛事采集错误！");
            }

            await Task.CompletedTask;
        }
        List<string> needCollected = new List<string>();
        List<string> collectedMaches = new List<string>();
        /// <summary>
        /// Each run of the analysis replaces this list with the rows from the current page, so rows
        /// from earlier runs are not carried over.
        /// </summary>
        List<List<string>> changeList = new List<List<string>>();

        public async Task MatchSummaryDataAnalyse()
        {
            string changeUrl = "https://www.310win.com/buy/jingcai.aspx?typeID=105&oddstype=2";

            using HttpResponseMessage response = QSodaHttp.Url(changeUrl)
                    .GetHttpResponseMessage();

            var html = response.Content.ReadAsStringAsync().Result;

            // Empty content is only logged, and the run continues to the regex step.
            if (string.IsNullOrEmpty(html))
            {
                _logger.LogInformation("---------------------------changeUrl" + " string.IsNullOrEmpty(html)");
            }

            // Three named groups are captured: matchId is the digits after Panlu.aspx?id=, rang is
            // the signed number in the bold font cell of the following rqTr_ row, and changeId is
            // the digits after spid= up to the ampersand. Because [\w\W]*? is lazy and matches
            // newlines, matchId is paired with the nearest rqTr_ row after it. For example, text
            // containing id=123, then <font x>-1</font> and spid=567& gives 123, -1 and 567.
            string changeRegex = @"Panlu\.aspx\?id=(?<matchId>[\d]+)""[\w\W]*?rqTr_[\d]+""><td.*?<b><font.*?>(?<rang>[-+\d]*?)</font>.*?spid=(?<changeId>[\d]+)&";
            // The order of the group names sets the index order in each row: [0] is matchId, [1]
            // is changeId and [2] is rang. The loop below depends on this order.
            changeList = _regexHelper.GetMachesList(html, changeRegex, new List<string> { "matchId", "changeId", "rang" }, false);
            if (!changeList.Any())
            {
                _logger.LogInformation("---------------------------" + "!changeList.Any()");
            }
            foreach (var change in changeList)
            {
                // Null rows are skipped, so the index reads that follow only run on rows that
                // exist.
                if (change == null)
                {
                    continue;
                }
                var changeId = string.Empty;
                changeId = change[1];
                // A row with no change id is skipped before any database lookup is made.
                if (string.IsNullOrEmpty(changeId))
                {
                    continue;
                }
                var matchCode = codePre + change[0];

                // The first match with this code is used, and rows with no stored match are
                // skipped.
                var match = await _matchesRepository.FirstOrDefaultAsync(x => x.Code == matchCode);
                if (match == null)
                {

                    continue;
                }
                var rang = change[2];
                var result = new List<List<int>>();
                // When Result is null or empty, the empty list created above is kept, so the
                // following logs show an empty list.
                if (!string.IsNullOrEmpty(match.Result))
                {
                    result = match.Result.Deserialize<List<List<int>>>();
                }
                _logger.LogInformation("---------------------------" + "MatchSummaryDataAnalyse result:" + result.SerializeObject());
                // Takes the first number of each inner list and removes repeats, so
                // [[1,2],[1,3],[4,0]] gives [1,4].
                var already = result.Select(x => x[0]).Distinct().ToList();
                _logger.LogInformation("---------------------------" + "MatchSummaryDataAnalyse already:" + already.SerializeObject());
            }

        }

    }
}
