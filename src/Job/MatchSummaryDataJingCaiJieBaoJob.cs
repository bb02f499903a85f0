/*
 * Runs as a scheduled Quartz job that, for matches starting in the current match-date window,
 * fetches odds-history pages for each configured company and stores trend summaries for two play
 * types, ChangRangQiu and ChangShengPingFu. Execute switches to a fixed tenant and opens a new
 * unit of work. MatchSummaryDataAnalyse then picks the matches whose Result does not yet list both
 * play types and hands each one to CollecMatches3I1. That method looks up section configs and
 * source-site companies, downloads one page per company, splits it into three tables, and routes
 * the first table to JingCaiRangQiu and the third to JingCaiShengPingFu. Both handlers parse
 * timestamped rows, pick two readings from the current day, grade how the odds moved and write a
 * summary plus a result marker on the match, all inside the one unit of work.
 */
using Quartz;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using Volo.Abp.Domain.Entities;
using System.Net.Http;
using Soda.Http.Core;
using System.Threading;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.Common.ComponentModel;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Manager;
using QuaviNia.XTime.SportAnalyse.Helper;
using Microsoft.Extensions.Logging;
using QuaviNia.XTime.SportAnalyse.Sport.Admin.Dtos;


namespace QuaviNia.XTime.SportAnalyse.Tasks.Job;

/// <summary>
/// DisallowConcurrentExecution makes Quartz hold back a new run of this job while one for the same
/// job key is still running, so two runs do not fetch and write the same matches at the same time.
/// </summary>
[Remark(Description = "运动分析-竞彩比赛数据分析-捷报部分")]
[DisallowConcurrentExecution]//不允许并发
public class MatchSummaryDataJingCaiJieBaoJob : IJob
{
    private readonly ILogger<MatchSummaryDataJingCaiJieBaoJob> _logger;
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
    /// <summary>
    /// Both helpers are created directly rather than injected; RegexHelper does all table and row
    /// extraction, and MatchHelper supplies the match date and its window.
    /// </summary>
    private readonly RegexHelper _regexHelper = new RegexHelper();
    private readonly IMatchDatasRepository _matchDatasRepository;
    private readonly IMatchSummaryDatasRepository _matchSummaryDatasRepository;
    private readonly MatchSummaryDatasManager _matchSummaryDatasManager;
    private readonly IMatchSummaryDatasAdminAppService _matchSummaryDatasAdminAppService;
    private readonly MatchHelper _matchHelper = new MatchHelper();
    /// <summary>
    /// CollecMatches3I1 removes this prefix from match.Code to get the match id placed in the page
    /// request.
    /// </summary>
    private readonly string codePre = "ns";
    private readonly string codePreFootball = "nsf";
    /// <summary>
    /// CollecMatches3I1 keeps only the source-site company codes that contain this text, then
    /// strips it out to get the company id for the page request.
    /// </summary>
    private readonly string codePreFootBall3I1 = "nsf3I1";
    /// <summary>
    /// Execute switches to this tenant before any repository access, so every query and update in a
    /// run works on that tenant's data.
    /// </summary>
    private readonly Guid tenantId = Guid.Parse("3a11ac24-fd57-b29e-2e71-d6ce89c27caa");
    private readonly Guid siteId = Guid.Parse("3a11f32a-a2da-8f65-f933-7d1f94778e15");//4码
    private readonly Guid channelId = Guid.Parse("3a1186a3-de55-f912-d9fa-d6cd91a602d1");//运动分析渠道
    private readonly Guid footballId = Guid.Parse("3a115323-cc33-2a6f-0364-d1d0c2233532");
    /// <summary>
    /// CollecMatches3I1 filters the source-site companies on this id, so only rows for this one
    /// source site are used.
    /// </summary>
    private readonly Guid JieBaoId = Guid.Parse("01a6fb59-f010-49df-8fbf-b0d46cbd3d70");//捷报类型
    private readonly ISectionConfigsRepository _sectionConfigsRepository;
    private readonly ISourceSiteCompaniesRepository _sourceSiteCompaniesRepository;
    private readonly MatchDatasManager _matchDatasManager;
    private readonly IMatchesAdminAppService _matchesAdminAppService;
    private  List<string> needCollected = new List<string>();
    private  List<string> collectedMaches = new List<string>();

    /// <summary>
    /// All dependencies come from dependency injection, and the constructor only stores them.
    /// </summary>
    public MatchSummaryDataJingCaiJieBaoJob(

        ILogger<MatchSummaryDataJingCaiJieBaoJob> logger,
        ICurrentTenant currentTenant,
        UnitOfWorkManager unitOfWorkManager,
        IRegionsRepository regionsRepository, ISectionsRepository sectionsRepository,
        ITeamsRepository teamsRepository, ISportsRepository sportsRepository, CompaniesManager companiesManager,
        ICompaniesRepository companiesRepository, MatchesManager matchesManager, IMatchesRepository matchesRepository,
        TeamsManager teamsManager,
        IMatchDatasRepository matchDatasRepository,
        IMatchSummaryDatasRepository matchSummaryDatasRepository,
        MatchSummaryDatasManager matchSummaryDatasManager,
        IMatchSummaryDatasAdminAppService matchSummaryDatasAdminAppService, 
        ISectionConfigsRepository sectionConfigsRepository, 
        ISourceSiteCompaniesRepository sourceSiteCompaniesRepository,
        MatchDatasManager matchDatasManager,
        IMatchesAdminAppService matchesAdminAppService
    )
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
        _teamsManager = teamsManager;
        _matchesRepository = matchesRepository;
        _matchDatasRepository = matchDatasRepository;
        _matchSummaryDatasRepository = matchSummaryDatasRepository;
        _matchSummaryDatasManager = matchSummaryDatasManager;
        _matchSummaryDatasAdminAppService = matchSummaryDatasAdminAppService;
        _sectionConfigsRepository = sectionConfigsRepository; 
        _sourceSiteCompaniesRepository = sourceSiteCompaniesRepository;
        _matchDatasManager = matchDatasManager;
        _matchesAdminAppService = matchesAdminAppService;
    }



    /// <summary>
    /// Any failure in the run is caught and logged, so Quartz sees the job as finished and keeps
    /// its schedule. When an exception leaves MatchSummaryDataAnalyse, CompleteAsync is skipped and
    /// the unit of work is disposed without completing, so ABP does not commit that run's pending
    /// changes.
    /// </summary>
    public async Task Execute(IJobExecutionContext context)
    {
        try
        {
            _logger.LogInformation("-----今日进行赛事采集开始！");
            // This has to run before the unit of work begins, so that the repositories and app
            // services called below resolve data for tenantId.
            _currentTenant.Change(tenantId);
            // requiresNew gives this run its own unit of work instead of joining an ambient one.
            // Every summary and match update for every match in the run is committed together at
            // CompleteAsync.
            using (var unitOfWork = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(), requiresNew: true))
            {
                await MatchSummaryDataAnalyse();
                await unitOfWork.CompleteAsync();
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
    /// Loads the matches in the current window, keeps those still missing one of the two play types
    /// in their Result, and processes them one at a time.
    /// </summary>
    public async Task MatchSummaryDataAnalyse()
    {
        var today = DateTime.Now;
        // GetMatchDate maps the current local time to a match day, and GetMatchDateSpan gives its
        // bounds. Only the first two entries of the span are read, as start and end.
        var date = _matchHelper.GetMatchDate(today);
        List<DateTime> matchDatespan = _matchHelper.GetMatchDateSpan(date);
        // StartDate is stored as a yyyyMMddHHmm number, so the bounds are formatted the same way
        // and the query compares plain longs. A time of 12:30 ends in 1230 within the 12-digit
        // value, and later times always give larger numbers. The range is half-open, so a match
        // starting exactly at endTime is not selected.
        long startTime = long.Parse(matchDatespan[0].ToString("yyyyMMddHHmm"));
        long endTime = long.Parse(matchDatespan[1].ToString("yyyyMMddHHmm"));
        var matches = await _matchesRepository.GetListAsync(x => x.StartDate >= startTime && x.StartDate < endTime);
        // With no matches in the window the run ends without writing anything, and Execute still
        // completes the empty unit of work.
        if (!matches.Any())
        {
            return;
        }
        // These are the two play types this job fills in. A match counts as done only when both of
        // them appear in its Result.
        List<int> playTypes = new List<int>();
        playTypes.Add((int)PlayType.ChangRangQiu);
        playTypes.Add((int)PlayType.ChangShengPingFu);
        List<Matches> needColleted = new List<Matches>();
        foreach (var match in matches)
        {
            List<List<int>> result = new List<List<int>>();
            // Result holds JSON shaped like [[playType, status], ...]. A null or empty Result
            // leaves an empty list, so the match counts as having neither play type.
            if (!string.IsNullOrEmpty(match.Result))
            {
                result = JsonHelper.Deserialize<List<List<int>>>(match.Result);
            }
            _logger.LogInformation("---------------------------result:" + JsonHelper.SerializeObject(result));
            // Takes the first element of each pair as the play type, ignores the status, and drops
            // duplicates, so two entries for the same type count once.
            List<int> already = result.Select(x => x[0]).Distinct().ToList();
            _logger.LogInformation("---------------------------already:" + JsonHelper.SerializeObject(already));
            var alreadyCheck = already.Where(x => playTypes.Contains(x)).ToList();
            _logger.LogInformation("---------------------------alreadyCheck:" + JsonHelper.SerializeObject(alreadyCheck));
            // Example: if Result lists only ChangRangQiu, alreadyCheck has 1 entry against 2 play
            // types, so the match is collected. With both listed the counts are equal and the
            // match is skipped. A collected match is processed for every configured play type,
            // because CollecMatches3I1 works from the section configs and not from which type is
            // missing.
            if (playTypes.Count > alreadyCheck.Count)
            {
                needColleted.Add(match);
            }
        }

        if (!needColleted.Any())
        {
            _logger.LogInformation("---------------------------!needColleted.Any()");
            return;
        }

        // Matches are handled one after another. Each match can cause several page fetches with a
        // ten-second pause after each company, so run time grows with matches times companies.
        foreach (var match in needColleted)
        {
            _logger.LogInformation("---------------------------循环处理每场比赛:" + JsonHelper.SerializeObject(match));
            await CollecMatches3I1(match);
        }


    }

    /// <summary>
    /// Fetches odds pages for one match and sends the relevant tables to the two handlers. Only
    /// configs of the match's section for the two play types are loaded, and each config pairs a
    /// company with one play type, which decides which handler runs for that company.
    /// </summary>
    private async Task CollecMatches3I1(Matches match)
    {
        _logger.LogInformation($"--------------------------------foreach matchId:{match.Id},sectionId:{match.SectionId}");
        var sectionConfigs = await _sectionConfigsRepository.GetListAsync(x => x.SectionId == match.SectionId && (x.Type == PlayType.ChangRangQiu || x.Type == PlayType.ChangShengPingFu));
        if (!sectionConfigs.Any())
        {
            _logger.LogInformation($"--------------------------------如果没有配置信息match.Id:{match.Id},{match.SectionId}");
            return;
        }
        // Distinct keeps one entry per company even when a company has configs for both play
        // types.
        var companyIds = sectionConfigs.Select(x => x.CompanyId).Distinct().ToList();
        _logger.LogInformation("--------------------------------系统公司ID:" + JsonHelper.SerializeObject(companyIds));
        // CompanyId on source-site companies is nullable, and its Value is read inside the query
        // predicate. The JieBaoId condition limits the rows to a single source site.
        var companies = await _sourceSiteCompaniesRepository.GetListAsync(x => companyIds.Contains(x.CompanyId.Value)&& x.SourceSiteId == JieBaoId);
        // Drops source-site entries for the same companies whose code lacks codePreFootBall3I1, so
        // only this page kind is fetched.
        companies = companies.Where(x => x.Code.Contains(codePreFootBall3I1)).ToList();
        // Replace removes every occurrence of codePre, not only a leading one, to build the id
        // sent in the request.
        var matchCode = match.Code.Replace(codePre, String.Empty);
        _logger.LogInformation("--------------------------------matchCode:" + matchCode);
        foreach (var company in companies)
        {
            _logger.LogInformation($"--------------------------------foreach 获取源站点的公司ID:{company.Id}");
            // Stripping the prefix leaves the value sent as the companyid parameter of the
            // request.
            string companyCode = company.Code.Replace(codePreFootBall3I1, "");
            _logger.LogInformation("--------------------------------获取源站点的公司Code:" + companyCode);
            // The company code and the match code are the only variable parts of the request, and
            // one page is fetched per company.
            var url = $"https://live.nowscore.com/odds/3in1Odds.aspx?companyid={companyCode}&id={matchCode}";
            _logger.LogInformation("--------------------------------url:" + url);
            using HttpResponseMessage response = QSodaHttp.Url(url).GetHttpResponseMessage();
            string html = response.Content.ReadAsStringAsync().Result;
            _logger.LogInformation("-----_htmlHelper.GetHtmlString");
            if (String.IsNullOrEmpty(html))
            {
                _logger.LogInformation("-----html为空");
                // An empty body breaks out of the company loop, so the remaining companies for
                // this match are not fetched and the method returns.
                break;
            }
            _logger.LogInformation($"--------------------------------html:{html}");
            // Captures each table whose class attribute is gts, matching lazily up to its closing
            // tag. [\w\W] lets the table body span line breaks.
            string typeRegex = @"(?<text><table[\s]*.*?class=""gts"">[\w\W]*?</table>)";
            var typeList = _regexHelper.GetMachesList(html, typeRegex, "text");
            // The page is expected to hold exactly three gts tables, and any other count also
            // breaks out for all remaining companies. Index 0 is passed to JingCaiRangQiu and
            // index 2 to JingCaiShengPingFu; index 1 is not read.
            if (!typeList.Any() || typeList.Count() != 3)
            {
                _logger.LogInformation($"-----!typeList.Any()");
                break;
            }
            _logger.LogInformation("--------------------------------typeList:" + JsonHelper.SerializeObject(typeList));
            // Only this company's configs apply. When the company has both play types, one fetched
            // page feeds both handlers.
            var configs = sectionConfigs.Where(x => x.CompanyId == company.CompanyId).ToList();
            _logger.LogInformation("--------------------------------configs:" + JsonHelper.SerializeObject(configs));
            foreach (var config in configs)
            {
                if (config.Type == PlayType.ChangRangQiu)
                {
                    _logger.LogInformation("-----PlayType.LinChangRangQiu");
                    await JingCaiRangQiu(match, typeList[0]);
                }
                else if (config.Type == PlayType.ChangShengPingFu)
                {
                    _logger.LogInformation("-----PlayType.LinChangShengPingFu");
                    await JingCaiShengPingFu(match, typeList[2]);
                }
            }
            // Blocks the thread for ten seconds after each company, including the last one, before
            // the loop moves on.
            Thread.Sleep(10000);
        }

    }

    /// <summary>
    /// Takes two rows from today's odds history, turns each set of win, draw and loss odds into
    /// probabilities, grades how each probability rose, and saves three rows for ChangShengPingFu.
    /// </summary>
    private async Task JingCaiShengPingFu(Matches match, string html)
    {
        _logger.LogInformation("--------------------------------LinChangShengPingFu");
        // Each row yields seven groups: minute, three odds (record1 to record3), an MM-dd date and
        // an H:mm time separated by a br tag (record4, record5), and a last cell (record6). Later
        // code reads them by position: index 1 to 3 are the odds, 4 is the date and 5 is the time.
        string regex = @"<tr[\s]*class=""[\s]*gt[\d]+"">[\s]*<td[\s]*.*?>(?<minute>[\d]*)</td>[\s]*<td[\s]*.*?>[\s]*<td[\s]*.*?>(?<record1>.*?)</td>[\s]*<td[\s]*.*?>(?<record2>.*?)</td>[\s]*<td[\s]*.*?>(?<record3>.*?)</td>[\s]*<td[\s]*.*?>(?<record4>[0-9\-]+?)<br[\s]*/>(?<record5>[0-9:]+?)</td>[\s]*<td[\s]*.*?>(?<record6>.*?)</td>[\s]*</tr>";
        var recordhList = _regexHelper.GetMachesList(html, regex, new List<string>() { "minute", "record1", "record2", "record3", "record4", "record5", "record6" });
        if (!recordhList.Any())
        {
            _logger.LogInformation($"-----!recordhList.Any()");
            return;
        }
        _logger.LogInformation("--------------------------------recordhList:" + JsonHelper.SerializeObject(recordhList));
        List<List<string>> todayData = new List<List<string>>();
        List<string> firstData = new List<string>();
        List<string> lastData = new List<string>();
        // Only rows whose date equals today's MM-dd on the server clock are kept. Fewer than two
        // such rows leaves nothing to compare, and the method returns without writing.
        todayData = recordhList.Where(x => x[4] == DateTime.Now.ToString("MM-dd")).ToList();
        if (!todayData.Any() || todayData.Count == 1)
        {
            return;
        }

        // Scans in page order and keeps the first row timed 16:00 or earlier: 15:59 and 16:00
        // qualify, 16:01 does not. If no row qualifies, lastData stays empty and the check below
        // returns. The time must contain a colon for the Split indexes to exist.
        foreach (var data in todayData)
        {
            int hour = int.Parse(data[5].Split(":")[0]);
            int minute = int.Parse(data[5].Split(":")[1]);
            if ((hour == 16 && minute <= 0) || (hour < 16))
            {
                lastData = data;
                break;
            }
        }
        // Reverse must stay after the scan, because it reorders todayData in place and would
        // otherwise make the loop pick from the other end. After it, index 0 is the final row in
        // page order, used as firstData.
        todayData.Reverse();
        firstData = todayData[0];
        _logger.LogInformation("--------------------------------firstData:" + JsonHelper.SerializeObject(firstData));
        _logger.LogInformation("--------------------------------lastData:" + JsonHelper.SerializeObject(lastData));
        // todayData has at least two rows here, so this return is really taken when no row was
        // timed at or before 16:00.
        if (firstData.Count == 0 || lastData.Count == 0)
        {
            _logger.LogInformation("--------------------------------firstData.Count == 0||lastData.Count==0");
            return;
        }
        // decimal.Parse uses the current culture. Text that is not a number throws, which ends the
        // whole run through Execute's catch without committing anything.
        var firstSheng = decimal.Parse(firstData[1]);
        _logger.LogInformation($"--------------------------------firstSheng:{firstSheng}");
        var firstPing = decimal.Parse(firstData[2]);
        _logger.LogInformation($"--------------------------------firstPing:{firstPing}");
        var firstFu = decimal.Parse(firstData[3]);
        _logger.LogInformation($"--------------------------------firstFu:{firstFu}");

        var lastSheng = decimal.Parse(lastData[1]);
        _logger.LogInformation($"--------------------------------lastSheng:{lastSheng}");
        var lastPing = decimal.Parse(lastData[2]);
        _logger.LogInformation($"--------------------------------lastPing:{lastPing}");
        var lastFu = decimal.Parse(lastData[3]);
        _logger.LogInformation($"--------------------------------lastFu:{lastFu}");

        // Inverting the sum of the inverse odds gives the payout share. For odds 2.00, 3.00 and
        // 4.00 the inverses sum to about 1.0833, which gives about 0.9231.
        var firstFanJiangLv = 1 / (1 / firstSheng + 1 / firstPing + 1 / firstFu);
        _logger.LogInformation($"--------------------------------firstFanJiangLv:{firstFanJiangLv}");
        var lastFanJiangLv = 1 / (1 / lastSheng + 1 / lastPing + 1 / lastFu);
        _logger.LogInformation($"--------------------------------lastFanJiangLv:{lastFanJiangLv}");

        // Dividing the payout share by each odds gives probabilities that add up to 1. In the
        // example above, win is about 0.4615, draw 0.3077 and loss 0.2308.
        var firstShengPeiLv = firstFanJiangLv / firstSheng;
        _logger.LogInformation($"--------------------------------firstShengPeiLv:{firstShengPeiLv}");
        var firstPingPeiLv = firstFanJiangLv / firstPing;
        _logger.LogInformation($"--------------------------------firstPingPeiLv:{firstPingPeiLv}");
        var firstFuPeiLv = firstFanJiangLv / firstFu;
        _logger.LogInformation($"--------------------------------firstFuPeiLv:{firstFuPeiLv}");

        var lastShengPeiLv = lastFanJiangLv / lastSheng;
        _logger.LogInformation($"--------------------------------lastShengPeiLv:{lastShengPeiLv}");
        var lastPingPeiLv = lastFanJiangLv / lastPing;
        _logger.LogInformation($"--------------------------------lastPingPeiLv:{lastPingPeiLv}");
        var lastFuPeiLv = lastFanJiangLv / lastFu;
        _logger.LogInformation($"--------------------------------lastFuPeiLv:{lastFuPeiLv}");
        List<List<object>> listResult = new List<List<object>>();

        // Each outcome row has the layout [name, last odds, rose flag, 0, grade]. A rise in
        // probability, in percentage points, is graded in bands: below 0.5 is 0, 0.5 to under 1
        // is 1, 1 to under 2 is 2, and so on up to 4 or more, which is 5. No rise gives [name,
        // odds, 0, 0, 0].
        decimal shengChange = (lastShengPeiLv - firstShengPeiLv) * 100;
        _logger.LogInformation($"--------------------------------shengChange:{shengChange}");
        // Example: a win probability moving from 0.4615 to 0.4800 is a change of 1.85 points, so
        // the row becomes [胜, last odds, 1, 0, 2]. The fourth slot is 0 in every branch of this
        // method.
        List<object> listSheng = new List<object>();
        listSheng.Add("胜");  //名称  
        listSheng.Add(lastSheng);  //水位
        // A zero or negative change counts as no rise, so a falling probability gets the same row
        // as an unchanged one.
        if (shengChange > 0)
        {
            listSheng.Add(1);
            listSheng.Add(0);
            if (shengChange < 0.5M)
            {
                listSheng.Add(0);
            }
            else if (shengChange >= 0.5M && shengChange < 1)
            {
                listSheng.Add(1);
            }
            else if (shengChange >= 1 && shengChange < 2)
            {
                listSheng.Add(2);
            }
            else if (shengChange >= 2 && shengChange < 3)
            {
                listSheng.Add(3);
            }
            else if (shengChange >= 3 && shengChange < 4)
            {
                listSheng.Add(4);
            }
            else if (shengChange >= 4)
            {
                listSheng.Add(5);
            }
        }
        else
        {
            listSheng.Add(0);
            listSheng.Add(0);
            listSheng.Add(0);
        }
        _logger.LogInformation("--------------------------------listSheng:" + JsonHelper.SerializeObject(listSheng));
        listResult.Add(listSheng);

        // The draw row uses the same bands and row layout as the win row, based on its own
        // probability change.
        decimal pingChange = (lastPingPeiLv - firstPingPeiLv) * 100;
        List<object> listPing = new List<object>();
        listPing.Add("平");  //名称  
        listPing.Add(lastPing);  //水位
        if (pingChange > 0)
        {
            listPing.Add(1);
            listPing.Add(0);
            if (pingChange < 0.5M)
            {
                listPing.Add(0);
            }
            else if (pingChange >= 0.5M && pingChange < 1)
            {
                listPing.Add(1);
            }
            else if (pingChange >= 1 && pingChange < 2)
            {
                listPing.Add(2);
            }
            else if (pingChange >= 2 && pingChange < 3)
            {
                listPing.Add(3);
            }
            else if (pingChange >= 3 && pingChange < 4)
            {
                listPing.Add(4);
            }
            else if (pingChange >= 4)
            {
                listPing.Add(5);
            }
        }
        else
        {
            listPing.Add(0);
            listPing.Add(0);
            listPing.Add(0);
        }
        _logger.LogInformation("--------------------------------listPing:" + JsonHelper.SerializeObject(listPing));
        listResult.Add(listPing);

        // The loss row follows the same pattern. The three rows are added to listResult in win,
        // draw, loss order.
        decimal fuChange = (lastFuPeiLv - firstFuPeiLv) * 100;
        List<object> listFu = new List<object>();
        listFu.Add("负");  //名称  
        listFu.Add(lastFu);  //水位
        if (fuChange > 0)
        {
            listFu.Add(1);
            listFu.Add(0);
            if (fuChange < 0.5M)
            {
                listFu.Add(0);
            }
            else if (fuChange >= 0.5M && fuChange < 1)
            {
                listFu.Add(1);
            }
            else if (fuChange >= 1 && fuChange < 2)
            {
                listFu.Add(2);
            }
            else if (fuChange >= 2 && fuChange < 3)
            {
                listFu.Add(3);
            }
            else if (fuChange >= 3 && fuChange < 4)
            {
                listFu.Add(4);
            }
            else if (fuChange >= 4)
            {
                listFu.Add(5);
            }
        }
        else
        {
            listFu.Add(0);
            listFu.Add(0);
            listFu.Add(0);
        }
        _logger.LogInformation("--------------------------------listFu:" + JsonHelper.SerializeObject(listFu));
        listResult.Add(listFu);
        _logger.LogInformation("--------------------------------listResult:" + JsonHelper.SerializeObject(listResult));
        // Called with the match id, the ChangShengPingFu play type and the three rows as Data.
        // ConfidenceIndex and Result are fixed at 0, and Source is Team.
        var summaryData = await _matchSummaryDatasAdminAppService.UpdateAsync(
            match.Id,
            PlayType.ChangShengPingFu,
            new MatchSummaryDatasUpdateRequestDto()
            {
                ConfidenceIndex = 0,
                Data = listResult,
                Result = 0,
                Source = SummarySource.Team

            }
            );
        _logger.LogInformation("--------------------------------summaryData:" + JsonHelper.SerializeObject(summaryData));
        // The pair [ChangShengPingFu, HasResource] has the [play type, status] shape that
        // MatchSummaryDataAnalyse reads from match.Result, where only the play type counts toward
        // skipping a match on later runs. It is sent with IsAdditional set to true.
        List<List<int>> matchResult = new List<List<int>>();
        List<int> matchResultItem = new List<int>();
        matchResultItem.Add((int)PlayType.ChangShengPingFu);
        matchResultItem.Add((int)QsmsMatchesResult.HasResource);
        matchResult.Add(matchResultItem);
        _logger.LogInformation("--------------------------------matchResult:" + JsonHelper.SerializeObject(matchResult));
        var updateDto = await _matchesAdminAppService.UpdateAsync(match.Id, new MatcheResultUpdateRequestDto()
        {
            IsAdditional = true,
            Result = matchResult
        });
        _logger.LogInformation("--------------------------------updateDto:" + JsonHelper.SerializeObject(updateDto));
    }

    /// <summary>
    /// Uses the same row extraction and row choice as JingCaiShengPingFu, but works on the first
    /// and third columns as raw odds. Whether the second column changed decides which result shape
    /// is saved.
    /// </summary>
    private async Task JingCaiRangQiu(Matches match, string html)
    {
        string regex = @"<tr[\s]*class=""[\s]*gt[\d]+"">[\s]*<td[\s]*.*?>(?<minute>[\d]*)</td>[\s]*<td[\s]*.*?>[\s]*<td[\s]*.*?>(?<record1>.*?)</td>[\s]*<td[\s]*.*?>(?<record2>.*?)</td>[\s]*<td[\s]*.*?>(?<record3>.*?)</td>[\s]*<td[\s]*.*?>(?<record4>[0-9\-]+?)<br[\s]*/>(?<record5>[0-9:]+?)</td>[\s]*<td[\s]*.*?>(?<record6>.*?)</td>[\s]*</tr>";
        var recordhList = _regexHelper.GetMachesList(html, regex, new List<string>() { "minute", "record1", "record2", "record3", "record4", "record5", "record6" });
        if (!recordhList.Any())
        {
            _logger.LogInformation("-----!recordhList.Any()");
            return;
        }

        string format = "yyyyMMddHHmm";
        DateTime startTime = DateTime.MinValue;
        DateTime.TryParseExact(match.StartDate.ToString(), format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out startTime);

        List<List<string>> todayData = new List<List<string>>();
        List<string> firstData = new List<string>();
        List<string> lastData = new List<string>();
        // Applies the same today-only filter and two-row minimum as JingCaiShengPingFu.
        todayData = recordhList.Where(x => x[4] == DateTime.Now.ToString("MM-dd")).ToList();
        if (!todayData.Any() || todayData.Count == 1)
        {
            return;
        }
        // Same rule as in JingCaiShengPingFu: the first row in page order timed 16:00 or earlier
        // becomes lastData, and Reverse has to come after this scan.
        foreach (var data in todayData)
        {
            int hour = int.Parse(data[5].Split(":")[0]);
            int minute = int.Parse(data[5].Split(":")[1]);
            if ((hour == 16 && minute <= 0) || (hour < 16))
            {
                lastData = data;
                break;
            }
        }
        todayData.Reverse();
        firstData = todayData[0];
        _logger.LogInformation("-----firstData:" + JsonHelper.SerializeObject(firstData));
        _logger.LogInformation("-----lastData:" + JsonHelper.SerializeObject(lastData));
        if (firstData.Count == 0 || lastData.Count == 0)
        {
            _logger.LogInformation("-----firstData.Count == 0||lastData.Count==0");
            return;
        }
        // In both branches R is the second column of lastData, and D holds a win row and a loss
        // row with no draw row.
        PlayType5DataDto result = new PlayType5DataDto();
        // When the second column differs between the two rows, no grading is done. The rows carry
        // lastData's odds as raw strings, with zeros in all three flag slots.
        if (firstData[2] != lastData[2])
        {
            result.R = lastData[2];
            //主队水位似乎最后一次为准
            List<List<object>> list = new List<List<object>>();
            List<object> shengList = new List<object>();
            shengList.Add("胜");
            shengList.Add(lastData[1]);
            shengList.Add(0);
            shengList.Add(0);
            shengList.Add(0);
            list.Add(shengList);
            List<object> fuList = new List<object>();
            fuList.Add("负");
            fuList.Add(lastData[3]);
            fuList.Add(0);
            fuList.Add(0);
            fuList.Add(0);
            list.Add(fuList);
            result.D = list;
        }
        else
        {
            // With the second column unchanged, the odds are compared directly instead of through
            // probabilities, as JingCaiShengPingFu does.
            var firstSheng = decimal.Parse(firstData[1]);
            var firstFu = decimal.Parse(firstData[3]);
            var lastSheng = decimal.Parse(lastData[1]);
            var lastFu = decimal.Parse(lastData[3]);

            List<List<object>> list = new List<List<object>>();
            // Bands here are 0.01 wide on the raw odds. A rise from 1.85 to 1.88 is 0.03, so the
            // row becomes [胜, 1.88, 1, 0, 3]. A rise under 0.01 is graded 0, and 0.05 or more is
            // graded 5.
            decimal shengChange = lastSheng - firstSheng;
            List<object> listSheng = new List<object>();
            listSheng.Add("胜");  //名称  
            listSheng.Add(lastSheng);  //水位
            // A fall or no change gives [胜, odds, 0, 0, 0], matching the flag layout of the other
            // branch.
            if (shengChange > 0)
            {
                listSheng.Add(1);
                listSheng.Add(0);
                if (shengChange < 0.01M)
                {
                    listSheng.Add(0);
                }
                else if (shengChange >= 0.01M && shengChange < 0.02M)
                {
                    listSheng.Add(1);
                }
                else if (shengChange >= 0.02M && shengChange < 0.03M)
                {
                    listSheng.Add(2);
                }
                else if (shengChange >= 0.03M && shengChange < 0.04M)
                {
                    listSheng.Add(3);
                }
                else if (shengChange >= 0.04M && shengChange < 0.05M)
                {
                    listSheng.Add(4);
                }
                else if (shengChange >= 0.05M)
                {
                    listSheng.Add(5);
                }
            }
            else
            {
                listSheng.Add(0);
                listSheng.Add(0);
                listSheng.Add(0);
            }
            result.R = lastData[2];
            list.Add(listSheng);

            // The loss row uses the same 0.01 bands, based on its own odds change.
            decimal fuChange = lastFu - firstFu;
            List<object> listFu = new List<object>();
            listFu.Add("负");  //名称  
            listFu.Add(lastFu);  //水位
            if (fuChange > 0)
            {
                listFu.Add(1);
                listFu.Add(0);
                if (fuChange < 0.01M)
                {
                    listFu.Add(0);
                }
                else if (fuChange >= 0.01M && fuChange < 0.02M)
                {
                    listFu.Add(1);
                }
                else if (fuChange >= 0.02M && fuChange < 0.03M)
                {
                    listFu.Add(2);
                }
                else if (fuChange >= 0.03M && fuChange < 0.04M)
                {
                    listFu.Add(3);
                }
                else if (fuChange >= 0.04M && fuChange < 0.05M)
                {
                    listFu.Add(4);
                }
                else if (fuChange >= 0.05M)
                {
                    listFu.Add(5);
                }
            }
            else
            {
                listFu.Add(0);
                listFu.Add(0);
                listFu.Add(0);
            }
            result.R = lastData[2];
            list.Add(listFu);
            result.D = list;
        }
        // Data here is a PlayType5DataDto carrying R and D, not the bare list of rows that
        // JingCaiShengPingFu sends, so the saved summaries for the two play types differ in shape.
        var summaryData = await _matchSummaryDatasAdminAppService.UpdateAsync(
            match.Id,
            PlayType.ChangRangQiu,
            new MatchSummaryDatasUpdateRequestDto()
            {
                ConfidenceIndex = 0,
                Data = result,
                Result = 0,
                Source = SummarySource.Team

            }
            );

        // This marker matches the one in JingCaiShengPingFu but carries ChangRangQiu as its play
        // type, so this type is counted as present the next time matches are selected.
        List<List<int>> matchResult = new List<List<int>>();
        List<int> matchResultItem = new List<int>();
        matchResultItem.Add((int)PlayType.ChangRangQiu);
        matchResultItem.Add((int)QsmsMatchesResult.HasResource);
        matchResult.Add(matchResultItem);
        await _matchesAdminAppService.UpdateAsync(match.Id, new MatcheResultUpdateRequestDto()
        {
            IsAdditional = true,
            Result = matchResult
        });
    }


}
