/*
 * A Quartz job that switches to a fixed tenant, downloads a live score script and picks out the
 * matches whose status field equals -1 and whose code is already stored. For each such match it
 * reads an odds page, lists the bookmakers on it, and for every bookmaker with a configured
 * company fetches a per-bookmaker page of three tables. Rows parsed from those tables are stored
 * as one record per play type, and only for play types the match has no records for yet. The match
 * loop, the bookmaker loop and the pauses between bookmakers all run inside one Quartz execution.
 */
using Microsoft.Extensions.Logging;
using Quartz;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using QuaviNia.XTime.Common.ComponentModel;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Manager;
using static System.Runtime.InteropServices.JavaScript.JSType;
using Soda.Http.Core;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Job
{
    /// <summary>
    /// Quartz will not start a second run of this job while one is still in progress, so the slow
    /// bookmaker loop never overlaps itself.
    /// </summary>
    [Remark(Description = "运动分析-结束比赛数据采集")]
    [DisallowConcurrentExecution]
    public class MatchCurrentDataCollectJob : IJob
    {
        private readonly ILogger<MatchCurrentCollectJob> _logger;
        private readonly ICurrentTenant _currentTenant;
        private readonly UnitOfWorkManager _unitOfWorkManager;
        private readonly IMatchesRepository _matchesRepository;
        private readonly IMatchDatasRepository _matchDatasRepository;
        private readonly ISourceSiteCompaniesRepository _sourceSiteCompaniesRepository;
        private readonly SourceSiteCompaniesManager _sourceSiteCompaniesManager;
        private readonly MatchDatasManager _matchDatasManager;
        private readonly RegexHelper _regexHelper = new RegexHelper();
        /// <summary>
        /// Joined with the bookmaker id taken from the odds page, this forms the code that must
        /// exist in the source site company table for that bookmaker to be collected.
        /// </summary>
        private readonly string codePreFootBall3I1 = "nsf3I1";
        private readonly Guid tenantId = Guid.Parse("3a11ac24-fd57-b29e-2e71-d6ce89c27caa");
        /// <summary>
        /// Stored as the source site on every record this job inserts.
        /// </summary>
        private readonly Guid sourceSiteId = Guid.Parse("01a6fb59-f010-49df-8fbf-b0d46cbd3d70");

        public MatchCurrentDataCollectJob(
             ILogger<MatchCurrentCollectJob> logger, ICurrentTenant currentTenant, UnitOfWorkManager unitOfWorkManager,
             IMatchesRepository matchesRepository,
            IMatchDatasRepository matchDatasRepository,
            ISourceSiteCompaniesRepository sourceSiteCompaniesRepository,
            SourceSiteCompaniesManager sourceSiteCompaniesManager
,
            MatchDatasManager matchDatasManager
            )
        {

            _logger = logger;
            _currentTenant = currentTenant;
            _unitOfWorkManager = unitOfWorkManager;
            _matchesRepository  = matchesRepository;
            _matchDatasRepository = matchDatasRepository;
            _sourceSiteCompaniesRepository = sourceSiteCompaniesRepository;
            _sourceSiteCompaniesManager = sourceSiteCompaniesManager;
            _matchDatasManager = matchDatasManager;
        }



        /// <summary>
        /// Any exception from the spider is logged and swallowed, so Quartz always sees the run as
        /// finished, and a failure on one run does not carry over to the next.
        /// </summary>
        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                _logger.LogInformation("-----今日进行赛事采集开始！");
                // The tenant is set before the unit of work and repositories are used, so that
                // queries and inserts are scoped to the fixed tenant id.
                _currentTenant.Change(tenantId);
                // The second argument asks ABP for a new unit of work even if one is already
                // active.
                using (var uow = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(), true))
                {
                    await MatchCurrentSpider();
                }

                _logger.LogInformation("-----今日进行赛事采集结束！");
            }
            catch (Exception e)
            {
                _logger.LogError(e, "-----今日进行赛事采集错误！");

            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// Walks the live score script and hands each qualifying match to MatcheDataSpider in turn,
        /// awaiting each one, so all matches are processed one after another.
        /// </summary>
        public async Task MatchCurrentSpider()
        {
            _logger.LogInformation("-----MatchCurrentSpider start");
            // Seconds since 1970 from local time are rounded to a whole number and then multiplied
            // by 1000. For example, 1700000000.6 s gives 1700000001000, a value that changes every
            // second, so the query string differs from one run to the next.
            TimeSpan ts = DateTime.Now - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            var dataStrap = Convert.ToInt64(ts.TotalSeconds) * 1000;
            var url = $"https://live.nowscore.com/data/bf.js?{dataStrap}";
            var response =QSodaHttp.Url(url).GetHttpResponseMessage();
            
            var html = response.Content.ReadAsStringAsync().Result;
            if (string.IsNullOrEmpty(html))
            {
                return;
            }
                // Captures a bracketed array that starts with four integers and ends at the first
                // "]" followed by ";". For example, "[123, 4, 5, 6, ...];" yields "[123, 4, 5, 6,
                // ...]".
                var regex = @"(?<text>\[[\s]*[\d]+[\s]*,[\s]*[\d]+[\s]*,[\s]*[\d]+[\s]*,[\s]*[\d]+[\s]*,.*?]);";
            var matchList = _regexHelper.GetMachesList(html, regex, "text");
            if (!matchList.Any())
            {
                _logger.LogInformation("-----未匹配到比赛" + url);
                return;
            }

            foreach (var match in matchList)
            {
                // Arrays with fewer than 41 elements are skipped, which keeps the index 12 read
                // below in range.
                var datas = JsonHelper.Deserialize<List<object>>(match);
                if (datas.Count < 41)
                {
                    continue;
                }
                var state = datas[12];
                var status = -10000;
                try
                {
                    // A status that is not an integer sends control to the catch, which skips the
                    // array without logging.
                    status = int.Parse(state.ToString());
                }
                catch (Exception e)
                {
                    continue;
                }
                // Only arrays whose element at index 12 equals exactly -1 go on.
                if (status != -1)
                {
                    continue;
                }
                var matchId = datas[0].ToString();
                // The first array element prefixed with "ns" must match a stored match code; all
                // other matches are logged and skipped.
                var code = "ns" + matchId;
                var currentMatch = await _matchesRepository.FirstOrDefaultAsync(x => x.Code == code);
                if (currentMatch == null)
                {
                    _logger.LogInformation("-----" + matchId + "不在需要采集的比赛中");
                    continue;
                }

                await MatcheDataSpider(currentMatch, matchId);
            }

          
        }

        /// <summary>
        /// Collects the three play types for one match. Each type that already has any record for
        /// this match, from any bookmaker, is left out. If all three already exist, no HTTP request
        /// is made.
        /// </summary>
        private async Task MatcheDataSpider(Matches match,string matcheId)
        {
            var playTypes = new List<PlayType>() {PlayType.Range,PlayType.JinQiu,PlayType.ShengPingFu};
            var matchDataHistories = await _matchDatasRepository.GetListAsync(x=>x.MatchId == match.Id);
            if (matchDataHistories != null && matchDataHistories.Any())
            {
                // For example, if the history holds only Range rows, just JinQiu and ShengPingFu
                // remain to be fetched for every bookmaker.
                var matchHistoryTypes = matchDataHistories.Select(x => x.Type).ToList().Distinct().ToList();
                foreach (var hType in matchHistoryTypes)
                {
                    playTypes.Remove(hType);
                }
            }
            if (!playTypes.Any())
            {
                return;
            }

            var matchDataUrl = "https://live.nowscore.com/odds/3in1Odds.aspx?id=" + matcheId;
            var matchDataResponse = QSodaHttp.Url(matchDataUrl).GetHttpResponseMessage();
            var matcheDataHtml = matchDataResponse.Content.ReadAsStringAsync().Result;
            if (string.IsNullOrEmpty(matcheDataHtml))
            {
                return;
            }

            var companyIdRegex = @"id=""net(?<id>[\d]+)""><span>(?<name>.*?)</span>";
            // Each result holds the id group followed by the name group, so c[0] below is the
            // bookmaker id.
            var companies = _regexHelper.GetMachesList(matcheDataHtml, companyIdRegex, new List<string> { "id", "name" },false);
            if (companies == null || !companies.Any())
            {
                return;
            }

            var typeRegex = @"(?<text><table[\s]*.*?class=""gts"">[\w\W]*?</table>)";
            foreach (var c in companies)
            {
                // A bookmaker with no matching source site company is skipped before its page is
                // requested.
                var code = codePreFootBall3I1 + c[0];
                var sourceSiteCompany = await _sourceSiteCompaniesRepository
                .FirstOrDefaultAsync(x => x.Code == code);
                if (sourceSiteCompany == null)
                {
                    continue;
                }
                var matchCompanyDataUrl = "https://live.nowscore.com/odds/3in1Odds.aspx?companyid="+c[0]+"&id=" + matcheId;
                var matchCompanyDataResponse = QSodaHttp.Url(matchCompanyDataUrl).GetHttpResponseMessage();
                var matcheCompanyDataHtml = matchCompanyDataResponse.Content.ReadAsStringAsync().Result;
                if (string.IsNullOrEmpty(matcheCompanyDataHtml))
                {
                    continue;
                }
              
                var typeList = _regexHelper.GetMachesList(matcheCompanyDataHtml, typeRegex, "text");
                // The page must yield exactly three gts tables, one per play type. Otherwise this
                // bookmaker is skipped and the next one is read.
                if (!typeList.Any()||typeList.Count()!=3)
                {
                    _logger.LogInformation("-----MatcheDataSpider !typeList.Any()");
                    continue;
                }

                var regex = @"<tr[\s]*class=""[\s]*gt[\d]+"">[\s]*<td[\s]*.*?>(?<minute>[\d]*)</td>[\s]*<td[\s]*.*?>[\s]*<td[\s]*.*?>(?<record1>.*?)</td>[\s]*<td[\s]*.*?>(?<record2>.*?)</td>[\s]*<td[\s]*.*?>(?<record3>.*?)</td>[\s]*<td[\s]*.*?>(?<record4>[0-9\-]+?)<br[\s]*/>(?<record5>[0-9:]+?)</td>[\s]*<td[\s]*.*?>(?<record6>.*?)</td>[\s]*</tr>"; ;
                // The tables are read by position: index 0 is stored as Range, index 1 as JinQiu
                // and index 2 as ShengPingFu. Rows must have a class of "gt" followed by digits,
                // and record4 and record5 only accept digits with dashes and digits with colons.
                var rangRecordList = _regexHelper.GetMachesList(typeList[0], regex, new List<string> { "minute", "record1", "record2", "record3", "record4", "record5", "record6" },true);
                if (playTypes.Contains(PlayType.Range) && rangRecordList.Any())
                {
                    // The catch logs a failed insert, including a null CompanyId throwing on
                    // .Value, and keeps it from stopping the other two play types or the other
                    // bookmakers.
                    try
                    {
                        // The parsed rows are serialized to JSON and stored as one record per
                        // bookmaker and play type, carrying the match's site, channel and id.
                        var rangMatchData = await _matchDatasManager.CreateAsync(
                        match.SiteId, match.ChannelId, match.Id,
                        sourceSiteCompany.CompanyId.Value,
                        sourceSiteId,
                        PlayType.Range,
                        JsonHelper.SerializeObject(rangRecordList));

                        // With autoSave set to true, ABP saves right away, so a failure surfaces
                        // inside this try and not at the end of the unit of work.
                        rangMatchData = await _matchDatasRepository.InsertAsync(rangMatchData, true);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "-----保存让球数据错误！");
                    }

                    
                }

                // This row list is parsed even when JinQiu is no longer needed; only the check
                // below decides whether it is stored.
                var jinQiuRecordList = _regexHelper.GetMachesList(typeList[1], regex, new List<string> { "minute", "record1", "record2", "record3", "record4", "record5", "record6" },true);
                if (playTypes.Contains(PlayType.JinQiu) && jinQiuRecordList.Any())
                {

                    try
                    {
                        var jinQiuData = await _matchDatasManager.CreateAsync(
                        match.SiteId, match.ChannelId, match.Id,
                        sourceSiteCompany.CompanyId.Value,
                        sourceSiteId,
                        PlayType.JinQiu,
                        JsonHelper.SerializeObject(jinQiuRecordList));

                        jinQiuData = await _matchDatasRepository.InsertAsync(jinQiuData, true);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "-----保存进球数据错误！");
                    }
                }

                // This branch works the same way as the two above but stores table index 2 as
                // ShengPingFu.
                var shengPingFuRecordList = _regexHelper.GetMachesList(typeList[2], regex, new List<string> { "minute", "record1", "record2", "record3", "record4", "record5", "record6" },true);
                if (playTypes.Contains(PlayType.ShengPingFu) && shengPingFuRecordList.Any())
                {
                    try
                    {
                        var shengPingFuData = await _matchDatasManager.CreateAsync(
                        match.SiteId, match.ChannelId, match.Id,
                        sourceSiteCompany.CompanyId.Value,
                        sourceSiteId,
                        PlayType.ShengPingFu,
                        JsonHelper.SerializeObject(shengPingFuRecordList));

                        shengPingFuData = await _matchDatasRepository.InsertAsync(shengPingFuData, true);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "-----保存胜平负数据错误！");
                    }
                }

                Random random = new Random();
                // The upper bound of Random.Next is exclusive, so the thread blocks for 1 to 20
                // whole seconds after each bookmaker that reached the parsing step.
                int randomNumber = random.Next(1, 21);
                System.Threading.Thread.Sleep(randomNumber*1000);

            }
        }


    }

    
}
