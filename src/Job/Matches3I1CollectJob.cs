/*
 * Runs as a scheduled Quartz job that collects three-in-one odds for matches that have not
 * started, from today through two days ahead. Execute calls Matches3I1Spider, which switches to a
 * fixed tenant, opens a unit of work, loads the matches and hands them to CollecMatches3I1. That
 * method resolves each match's section configs to system companies and maps those to the source
 * site's company codes. It then fetches one odds page per company, extracts up to three tables of
 * rows and upserts one MatchDatas record per match, company and table type.
 * DisallowConcurrentExecution keeps runs from overlapping, so one run's sleeps and upserts never
 * interleave with another's.
 */
using Microsoft.Extensions.Logging;
using Quartz;
using QuaviNia.XTime.Common.ComponentModel;
using QuaviNia.XTime.Common.Helper.Net;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Helper;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Manager;
using RegexHelper = QuaviNia.XTime.Helper.RegexHelper;
using HtmlHelper = QuaviNia.XTime.Common.Helper.Net.HtmlHelper;
using SectionConfigType = QuaviNia.XTime.SportAnalyse.Enum.PlayType;
using MatchDataType = QuaviNia.XTime.SportAnalyse.Enum.PlayType;
using System.Linq;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Job;

/// <summary>
/// 采集三合一
/// </summary>
[Remark(Description = "运动分析-比赛三合一数据采集")]
[DisallowConcurrentExecution]
public class Matches3I1CollectJob : IJob
{
    /// <summary>
    /// Helper instances are created with the job object rather than injected; they fetch pages, run
    /// the regexes and compute the date window.
    /// </summary>
    private readonly HtmlHelper _htmlHelper = new HtmlHelper();

    private readonly RegexHelper _regexHelper = new RegexHelper();
    
    private readonly MatchHelper _matchHelper = new MatchHelper();

    private readonly ILogger<Matches3I1CollectJob> _logger;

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
    private readonly MatchDatasManager _matchDatasManager;

    private readonly ISectionConfigsRepository _sectionConfigsRepository;
    private readonly ISourceSiteCompaniesRepository _sourceSiteCompaniesRepository;
    
    /// <summary>
    /// Prefixes are stripped from stored codes to recover the ids the source site uses in its query
    /// string.
    /// </summary>
    private readonly string codePre = "ns";
    private readonly string codePreFootball = "nsf";
    private readonly string codePreFootBall1X2 = "nsf1X2";
    private readonly string codePreFootBall3I1 = "nsf3I1";

    /// <summary>
    /// These fixed identifiers are the tenant all queries run under, the channel stamped on new
    /// match data, and the source site used both to filter company mappings and to stamp new
    /// records.
    /// </summary>
    private readonly Guid tenantId = Guid.Parse("3a11ac24-fd57-b29e-2e71-d6ce89c27caa");
    private readonly Guid siteId = Guid.Parse("3a11f32a-a2da-8f65-f933-7d1f94778e15");
    private readonly Guid channelId = Guid.Parse("3a1186a3-de55-f912-d9fa-d6cd91a602d1");
    private readonly Guid footballId = Guid.Parse("3a115323-cc33-2a6f-0364-d1d0c2233532");
    private readonly Guid sourceSiteId = Guid.Parse("01a6fb59-f010-49df-8fbf-b0d46cbd3d70"); //nowscore

    public Matches3I1CollectJob(
        ILogger<Matches3I1CollectJob> logger
        , ICurrentTenant currentTenant
        , UnitOfWorkManager unitOfWorkManager
        , IRegionsRepository regionsRepository
        , ISectionsRepository sectionsRepository
        , ITeamsRepository teamsRepository
        , ISportsRepository sportsRepository
        , CompaniesManager companiesManager
        , ICompaniesRepository companiesRepository
        , MatchesManager matchesManager
        , IMatchesRepository matchesRepository
        , TeamsManager teamsManager
        , IMatchDatasRepository matchDatasRepository
        , MatchDatasManager matchDatasManager
        , ISectionConfigsRepository sectionConfigsRepository
        , ISourceSiteCompaniesRepository sourceSiteCompaniesRepository)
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
        _matchDatasManager = matchDatasManager;
        _sectionConfigsRepository = sectionConfigsRepository;
        _sourceSiteCompaniesRepository = sourceSiteCompaniesRepository;
    }

    public async Task Execute(IJobExecutionContext context)
    {
        // Any exception is logged and swallowed, so Quartz sees the job complete normally and
        // keeps its schedule.
        try
        {
            _logger.LogInformation("-----近期赛事采集开始！");
            await Matches3I1Spider();
            _logger.LogInformation("-----近期赛事采集结束！");
        }
        catch (Exception e)
        {
            _logger.LogError(e, "-----近期赛事采集错误！");
        }

        await Task.CompletedTask;
    }


    public async Task Matches3I1Spider()
    {
        _logger.LogInformation("-----Matches3I1Spider");
        try
        {
            //写入租户信息
            _currentTenant.Change(tenantId);
            _logger.LogInformation("-----_currentTenant.Change(tenantId)");
            // The tenant switch comes before the unit of work and the query so repository reads
            // are filtered to that tenant; the true argument asks Begin for a new unit of work.
            using (_unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(), true))
            {

                // Element 0 of today's span is the lower bound and element 1 of the span two days
                // later is the upper bound, both compared with StartDate as long values.
                long startDate = _matchHelper.GetMatchDateSpanInt(DateOnly.FromDateTime(DateTime.Now.Date))[0];
                long endDate = _matchHelper.GetMatchDateSpanInt(DateOnly.FromDateTime(DateTime.Today.AddDays(2)))[1];
            
                _logger.LogInformation($"-----startCollectDate:{startDate}");
                _logger.LogInformation($"-----endCollectDate:{endDate}");
                // Only matches in that window whose status is 未开赛 are collected, so a match that
                // has started gets no further odds updates.
                List<Matches> needCollectedMaches =
                    
                    (await _matchesRepository.GetListAsync(x =>
                        x.StartDate >= startDate &&
                        x.StartDate <= endDate
                        && x.Status == MatcheStatus.未开赛
                    )).ToList();
                
                _logger.LogInformation("-----needCollectedMaches:" + JsonHelper.SerializeObject(needCollectedMaches));
                
                _logger.LogInformation("-----开始采集比赛数据");
                await CollecMatches3I1(needCollectedMaches);
                _logger.LogInformation("-----结束采集比赛数据");
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "-----采集比赛数据异常！");
        }
    }


    /// <summary>
    /// 采集三合一
    /// </summary>
    /// <param name="matches"></param>
    private async Task CollecMatches3I1(List<Matches> matches)
    {
        foreach (var match in matches)
        {
            _logger.LogInformation($"-----foreach matchId:{match.Id},sectionId:{match.SectionId}");
            // Only Euro, Path and Asian configs count; a section with none of them skips the
            // match, including the 10-second pause at the end.
            List<SectionConfigs> sectionConfigs = await _sectionConfigsRepository.GetListAsync(x =>
                x.SectionId == match.SectionId && (x.Type == SectionConfigType.Euro
                                                         || x.Type == SectionConfigType.Path ||
                                                         x.Type == SectionConfigType.Asian));
            if (!sectionConfigs.Any())
            {
                _logger.LogInformation("-----!sectionConfigs.Any()");
                continue;
            }

            //系统赔率公司
            List<Guid> companyIds =
                sectionConfigs.Select(x => x.CompanyId).Distinct().ToList();
            _logger.LogInformation("-----系统公司ID:" + JsonHelper.SerializeObject(companyIds));

            //来源站点指定公司
            List<SourceSiteCompanies> companies = await _sourceSiteCompaniesRepository.GetListAsync(x =>
                x.CompanyId.HasValue && companyIds.Contains(x.CompanyId.Value) && x.SourceSiteId == sourceSiteId);

            // Replace removes every occurrence of the prefix, so a code of ns123 becomes 123, the
            // id sent in the page request.
            string matchCode = match.Code.Replace(codePre, string.Empty);
            _logger.LogInformation("-----matchCode:" + matchCode);

            foreach (SourceSiteCompanies company in companies)
            {
                _logger.LogInformation($"-----foreach 获取源站点的公司ID:{company.Id}");

                // The same stripping applies to the company code: nsf3I18 becomes 8.
                string companyCode = company.Code.Replace(codePreFootBall3I1, "");
                _logger.LogInformation("-----获取源站点的公司Code:" + companyCode);

                string url = "https://live.nowscore.com/odds/3in1Odds.aspx?companyid=" +
                             companyCode + "&id=" + matchCode;
                
                _logger.LogInformation("-----url:" + url);

                // A null or empty response skips this company and leaves its stored data as it
                // was.
                string html = _htmlHelper.GetHtmlWithUtf(url);

                _logger.LogInformation("-----_htmlHelper.GetHtmlString");

                if (string.IsNullOrEmpty(html))
                {
                    _logger.LogInformation("-----html为空");
                    continue;
                }

                // Captures each whole table whose class is gts; a table's position in this list
                // decides its play type further down.
                string typeRegex =
                    "(?<text><table[\\s]*.*?class=\"gts\">[\\w\\W]*?</table>)";
                List<string> typeList = _regexHelper.GetMachesList(html, typeRegex, "text");
                if (!typeList.Any())
                {
                    _logger.LogInformation("-----!typeList.Any()");
                    continue;
                }

                for (int i = 0; i < typeList.Count; i++)
                {
                    // Matches one data row: a tr whose class is gt plus digits, a minute cell
                    // (digits, possibly empty), a td opening with no capture, three free-text
                    // cells, a cell split by a br into a digits-and-hyphens part and a
                    // digits-and-colons part, and a last free-text cell.
                    string regex =
                        @"<tr[\s]*class=""[\s]*gt[\d]+"">[\s]*<td[\s]*.*?>(?<minute>[\d]*)</td>[\s]*<td[\s]*.*?>[\s]*<td[\s]*.*?>(?<record1>.*?)</td>[\s]*<td[\s]*.*?>(?<record2>.*?)</td>[\s]*<td[\s]*.*?>(?<record3>.*?)</td>[\s]*<td[\s]*.*?>(?<record4>[0-9\-]+?)<br[\s]*/>(?<record5>[0-9:]+?)</td>[\s]*<td[\s]*.*?>(?<record6>.*?)</td>[\s]*</tr>";

                    List<List<string>> recordhList = _regexHelper.GetMachesList(typeList[i], regex,
                        new List<string>() {"minute", "record1", "record2", "record3", "record4", "record5", "record6"},
                        true);
                    if (!recordhList.Any())
                    {
                        _logger.LogInformation("-----!recordhList.Any()");
                        continue;
                    }

                    List<List<string>> list = new();
                    foreach (List<string> record in recordhList)
                    {
                        _logger.LogInformation("-----record:" + JsonHelper.SerializeObject(record));
                        // Rows without exactly seven values are logged and dropped rather than
                        // stored with missing columns.
                        if (record.Count != 7)
                        {
                            _logger.LogInformation($"-----record.Count != 7:{match.Id}|{company}");
                        }
                        else
                        {
                            list.Add(record);
                        }
                    }

                    _logger.LogInformation("list.Any() start");
                    // If no row survives, the existing record for this type is not updated, so old
                    // data stays in place.
                    if (list.Any())
                    {
                        _logger.LogInformation("list.Any()");
                        MatchDataType type = MatchDataType.None;
                        // Table order maps to type: the first table is E, the second P, the third
                        // A; a fourth or later table stays None and is skipped.
                        if (i == 0)
                            type = MatchDataType.E;
                        else if (i == 1)
                            type = MatchDataType.P;
                        else if (i == 2)
                            type = MatchDataType.A;
                        if (type == MatchDataType.None)
                            continue;
                        _logger.LogInformation($"-----playType:{type}");
                        // The upsert is keyed by match, company and type, so each combination has
                        // one MatchDatas row whose Data is replaced wholesale on every run with
                        // the JSON of all kept rows.
                        MatchDatas? mathData = await _matchDatasRepository.FirstOrDefaultAsync(x =>
                            x.MatchId == match.Id && x.CompanyId == company.CompanyId.Value && x.Type == type);
                        // A new record takes the match's SiteId together with the fixed channel
                        // and source site ids.
                        if (mathData == null)
                        {
                            _logger.LogInformation("-----mathData == null");
                            //新增
                            mathData = await _matchDatasManager.CreateAsync(match.SiteId, channelId, match.Id,
                                company.CompanyId.Value, sourceSiteId, type, list.ToJsonStr());
                            // The true argument saves right away instead of waiting for the unit
                            // of work to complete.
                            mathData = await _matchDatasRepository.InsertAsync(mathData, true);
                            _logger.LogInformation("-----mathData InsertAsync");
                        }
                        else
                        {
                            _logger.LogInformation("-----mathData != null");
                            //修改
                            mathData.Data = list.ToJsonStr();
                            // The update likewise saves immediately, so each table's result is
                            // persisted before the next page request.
                            mathData = await _matchDatasRepository.UpdateAsync(mathData, true);
                            _logger.LogInformation("-----mathData UpdateAsync");
                        }
                    }

                    _logger.LogInformation("list.Any() end");
                }

                // Blocks the thread for 20 seconds after each company page, spacing out requests
                // to the source site.
                Thread.Sleep(20000);
            }

            // A further 10-second block follows every match that had section configs, even when no
            // company mapping was found.
            Thread.Sleep(10000);
        }
    }
}
