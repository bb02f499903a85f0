/*
 * Collects today's parlay betting data from one public results page and stores it per existing
 * match. The Quartz entry point hands off to the spider, which switches to a fixed tenant, opens a
 * unit of work and picks the one collectible company with code "jingcai". It then downloads the
 * page for today's date and cuts it into per-match rows with regular expressions. For each row
 * whose match already exists and whose section has match-code configs, it updates the match's play
 * number. It then parses five play types (win/draw/lose, handicap, total goals, half/full time and
 * correct score) and upserts each as a JSON blob keyed by match, company and play type.
 */
using Microsoft.Extensions.Logging;
using Quartz;
using Soda.Http.Core;
using System.Text.RegularExpressions;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using QuaviNia.XTime.Common.ComponentModel;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Helper;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Manager;
using SectionConfigType = QuaviNia.XTime.SportAnalyse.Enum.PlayType;
using MatchDataType = QuaviNia.XTime.SportAnalyse.Enum.PlayType;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Job
{
    /// <summary>
    /// 比赛 过关数据 爬,采集
    /// </summary>
    [Remark(Description = "运动分析-比赛过关数据采集")]
    [DisallowConcurrentExecution]
    public class MatchesGuoGuanCollectJob : IJob
    {
        private readonly ILogger<MatchesGuoGuanCollectJob> _logger;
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
        private readonly IMatchDatasRepository _matchDatasRepository;
        private readonly TeamsManager _teamsManager;
        private readonly MatchDatasManager _matchDatasManager;
        private readonly ISectionConfigsRepository _sectionConfigsRepository;
        private readonly ISourceSiteCompaniesRepository _sourceSiteCompaniesRepository;
        /// <summary>
        /// 正则帮助类.
        /// </summary>
        private readonly RegexHelper _regexHelper = new RegexHelper();

        /// <summary>
        /// 匹配 json 转换成比赛的帮助类.
        /// </summary>
        private readonly MatchHelper _matchHelper = new();

        /// <summary>
        /// 比赛配置 前缀.
        /// </summary>
        private readonly string codePre = "ns";

        private readonly string codePreFootball = "nsf";

        private readonly string codePreFootBall1X2 = "nsf1X2";

        private readonly string codePreFootBall3I1 = "nsf3I1";

        private readonly string jingCaiCode = "jingcai";

        /// <summary>
        /// Tenant the spider switches to before any query, so every repository call in the run is
        /// scoped to it.
        /// </summary>
        private readonly Guid tenantId = Guid.Parse("3a11ac24-fd57-b29e-2e71-d6ce89c27caa");

        private readonly Guid siteId = Guid.Parse("3a11f32a-a2da-8f65-f933-7d1f94778e15");

        /// <summary>
        /// Written as the channel of every newly created match data row; existing rows keep
        /// whatever channel they already have.
        /// </summary>
        private readonly Guid channelId = Guid.Parse("3a1186a3-de55-f912-d9fa-d6cd91a602d1");

        private readonly Guid footballId = Guid.Parse("3a115323-cc33-2a6f-0364-d1d0c2233532");

        /// <summary>
        /// Source site used twice: it filters the source-site company lookup and is stored on newly
        /// created match data rows.
        /// </summary>
        private readonly Guid sourceSiteId = Guid.Parse("01ab42e5-2993-499c-ae07-8a5353df3aeb");

        /// <summary>
		/// Initializes a new instance of the <see cref="MatchesGuoGuanCollectJob"/> class.
		/// 运动分析-比赛过关采集服务构造函数
		/// </summary>
		/// <param name="logger">Logger.</param>
		/// <param name="currentTenant">Current tenant.</param>
		/// <param name="unitOfWorkManager">Unit of work manager.</param>
		/// <param name="regionsRepository">Regions repository.</param>
		/// <param name="sectionsRepository">Sections repository.</param>
		/// <param name="teamsRepository">Teams repository.</param>
		/// <param name="sportsRepository">Sports repository.</param>
		/// <param name="companiesManager">Companies manager.</param>
		/// <param name="companiesRepository">Companies repository.</param>
		/// <param name="matchesManager">Matches manager.</param>
		/// <param name="matchesRepository">Matches repository.</param>
		/// <param name="teamsManager">Teams manager.</param>
		/// <param name="matchDatasRepository">Match datas repository.</param>
		/// <param name="matchDatasManager">Match datas manager.</param>
		/// <param name="sectionConfigsRepository">Section configs repository.</param>
		/// <param name="sourceSiteCompaniesRepository">Source site companies repository</param>
		public MatchesGuoGuanCollectJob(
            ILogger<MatchesGuoGuanCollectJob> logger,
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
            MatchDatasManager matchDatasManager,
            ISectionConfigsRepository sectionConfigsRepository,
            ISourceSiteCompaniesRepository sourceSiteCompaniesRepository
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
            _matchesRepository = matchesRepository;
            _teamsManager = teamsManager;
            _matchDatasRepository = matchDatasRepository;
            _matchDatasManager = matchDatasManager;
            _sectionConfigsRepository = sectionConfigsRepository;
            _sourceSiteCompaniesRepository = sourceSiteCompaniesRepository;
        }

        /// <summary>
        /// Quartz entry point. Because of DisallowConcurrentExecution, Quartz will not start a
        /// second run of this job while one is still running. The spider catches and logs its own
        /// exceptions, so this outer catch only sees what escapes that handler.
        /// </summary>
        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                _logger.LogInformation("-----近期赛事采集开始！");
                await MatchesGuoGuanSpider();
                _logger.LogInformation("-----近期赛事采集结束！");
            }
            catch (Exception e)
            {
                _logger.LogError(e, "-----近期赛事采集错误！");
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// 过关数据爬虫.
        /// </summary>
        /// <returns>
        /// The <see cref="Task"/>.
        /// </returns>
        public async Task MatchesGuoGuanSpider()
        {
            // Public, so it can be triggered outside Quartz. It performs the full run: tenant
            // switch, unit of work, company lookup, then collection.
            _logger.LogInformation("-----MatchesGuoGuanSpider");
            try
            {
                //设置租户
                _currentTenant.Change(tenantId);
                _logger.LogInformation("-----_currentTenant.Change(tenantId)");
                // Opened after the tenant switch with requiresNew set to true, so every repository
                // call made by the collection methods below runs inside this one unit of work for
                // the tenant.
                using (var uow = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(), true))
                {
                    //获取需要采集的公司
                    var needCollectedCompany = await _companiesRepository.FirstOrDefaultAsync(x => x.IsCollect == true && x.Status == QuaviNia.XTime.Enum.Status.Normal && x.Code == jingCaiCode);
                    // Only the first company that has IsCollect set, Normal status and code
                    // "jingcai" is used. If there is none, the run ends before any HTTP request,
                    // and no match data is written.
                    if (needCollectedCompany == null)
                    {
                        _logger.LogInformation("-----没有需要采集的公司");
                        return;
                    }
                    _logger.LogInformation($"-----needCollected:{JsonHelper.SerializeObject(needCollectedCompany)}");
                    //当前日期
                    var date = DateTime.Now.ToString("yyyy-M-d");
                    //爬虫开始
                    await CollecMatchesGuoGuan(date, needCollectedCompany);
                    // The date passed above uses the "yyyy-M-d" format, so month and day have no
                    // leading zero (month 3, day 7 becomes "-3-7"). Only today's page is ever
                    // requested.
                    _logger.LogInformation("-----结束采集比赛数据");
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "-----采集比赛数据异常！");

            }
        }

        /// <summary>
        /// 采集比赛过关数据
        /// </summary>
        /// <param name="date"></param>
        /// <param name="comapany"></param>
        /// <returns></returns>
        private async Task CollecMatchesGuoGuan(string date, Companies comapany)
        {
            // Downloads one page for the given date and parses everything from that HTML. Each
            // match found becomes a play-number update plus up to five match data upserts.
            _logger.LogInformation($"-----date：{date}");

            //总网址
            var url = $"https://www.310win.com/buy/JingCaiHunhe.aspx?typeID=100&oddstype=2&date={date}";
            // The request is made synchronously and the body is read with .Result. The using
            // declaration disposes the response when the method returns.
            using var response = QSodaHttp.Url(url).GetHttpResponseMessage();
            //爬取Html页面
            var html = response.Content.ReadAsStringAsync().Result;
            _logger.LogInformation("-----_htmlHelper.GetHtmlString");
            // An empty or null body ends the run with nothing written; this is logged only at
            // information level.
            if (string.IsNullOrEmpty(html))
            {
                _logger.LogInformation("-----html为空");
                return;
            }

            //匹配每一场比赛，及对应的过关数据
            var matchRegex = """<tr[\s]*id="row_(?<no>[\d]+)"[\w\W]*?Panlu\.aspx\?id=(?<id>[\d]+)"[\w\W]*?[\s]*?<tr[\s]*id="tr_[\d]+".*?[\s]*<td[\s]*.*?>[\s]*(?<text>[\w\W]*?)</table>[\s]*</td>[\s]*</tr>""";
            // Each match carries three named groups. "no" is the row number from id="row_N", "id"
            // is the number from the Panlu.aspx link, and "text" is the inner table HTML of the
            // following tr_ row. The list order sets the index order in each result: [0]=id,
            // [1]=text, [2]=no.
            var matchList = _regexHelper.GetMachesList(html, matchRegex, new List<string> { "id", "text", "no" }, false);
            // No row matched the pattern, so there is nothing to store for this date.
            if (!matchList.Any())
            {
                _logger.LogInformation("-----!matchList.Any()");
                return;
            }

            //胜平负正则
            var shengPingFuTextRegex = """<tr[\s]*class="hunhe_5">(?<text>.*?)</tr>""";
            // Matches the three win/draw/lose cells, whose ids end in _52, _53 and _54, in that
            // order. For each cell it captures the bold label (textN), the odds span (valueN) and
            // rightN. rightN is "bonus" when the cell carries class 'bonus' and empty otherwise.
            var shengPingFuValueRegex = """<td[\s]*id="cell_[\d]+_52".*?(class=')*(?<right1>(bonus)*)(')*><b>(?<text1>.*?)</b>.*?<span.*?id="sp_[\d]+_52">(?<value1>.*?)</span>.*?<td id="cell_[\d]+_53\".*?(class=')*(?<right2>(bonus)*)(')*><b>(?<text2>.*?)</b>.*?<span.*?id="sp_[\d]+_53">(?<value2>.*?)</span>.*?<td[\s]*id="cell_[\d]+_54".*?(class=')*(?<right3>(bonus)*)(')*><b>(?<text3>.*?)</b>.*?<span.*?id="sp_[\d]+_54">(?<value3>.*?)</span>""";

            //让球正则
            var rangQiuTextRegex = """<tr[\s]*class="hunhe_1">(?<text>.*?)</tr>""";
            // Handicap variant of the same layout. value0 captures the bold text right after "让球",
            // and the three cells have ids ending _1, _2 and _3. Here rightN is an optional group,
            // so it is only filled when class='bonus' is present.
            var rangQiuValueRegex = """让球.*?<b>(?<value0>.*?)</b>.*?cell_[\d]+_1"[\s]*(?:class='(?<right1>bonus)')?><b>(?<text1>.*?)</b>.*?sp_[\d]+_1">(?<value1>.*?)</span>.*?cell_[\d]+_2"[\s]*(?:class='(?<right2>bonus)')?><b>(?<text2>.*?)</b>.*?sp_[\d]+_2">(?<value2>.*?)</span>.*?cell_[\d]+_3"[\s]*(?:class='(?<right3>bonus)')?><b>(?<text3>.*?)</b>.*?sp_[\d]+_3">(?<value3>.*?)</span>""";

            //进球数正则
            var jinQiuShuTextRegex = """<tr[\s]*class="hunhe_3">(?<text>.*?)</tr>""";
            // Generic single-cell pattern. Every matching cell yields one (text, value, right)
            // entry, so the number of entries follows the number of cells in the row. The
            // half/full-time and score patterns below are identical to this one.
            var jinQiuShuValueRegex = """<td[\s]*id="cell_[\d]+_[\d]+"[\s]*(?:class='(?<right>bonus)')?><b>(?<text>.*?)</b>.*?<span.*?id="sp_[\d]+_[\d]+">(?<value>.*?)</span>""";

            //半全场正则
            var banQuanChangTextRegex = """<tr[\s]*class="hunhe_4">(?<text>.*?)</tr>""";
            var banQuanChangValueRegex = """<td[\s]*id="cell_[\d]+_[\d]+"[\s]*(?:class='(?<right>bonus)')?><b>(?<text>.*?)</b>.*?<span.*?id="sp_[\d]+_[\d]+">(?<value>.*?)</span>""";

            //比分正则
            var biFenTextRegex = """<tr[\s]*class="hunhe_2">(?<text>.*?)</tr>""";
            var biFenValueRegex = """<td[\s]*id="cell_[\d]+_[\d]+"[\s]*(?:class='(?<right>bonus)')?><b>(?<text>.*?)</b>.*?<span.*?id="sp_[\d]+_[\d]+">(?<value>.*?)</span>""";

            // Rows are handled one by one in page order. A row for an unknown match, or for a
            // section without match-code configs, is skipped without touching the database.
            foreach (var matchTemp in matchList)
            {
                var matchCodeId = matchTemp[0]; //310的MatchId
                var matchText = matchTemp[1];  //每一场比赛过关数据
                var playNoId = matchTemp[2];
                _logger.LogInformation($"-----matchText:{matchCodeId}|{matchText}");
                // The stored match code is the prefix plus the page's id; for example, id 123456
                // gives "ns123456". UpdatePlayNo rebuilds the same code, so both lookups find the
                // same match.
                var matchCode = codePre + matchCodeId; //构建比赛编码
                _logger.LogInformation($"-----matchCode:{matchCode}");
                //判断比赛是否已存在 
                var match = await _matchesRepository.FirstOrDefaultAsync(x => x.Code == matchCode);
                // Matches are never created here. A row whose code is not already stored is only
                // logged, and its data is dropped.
                if (match == null)
                {
                    _logger.LogInformation("match == null");
                }
                else
                {
                    //比赛编码配置
                    var sectionConfigs = await _sectionConfigsRepository.GetListAsync(x => x.SectionId == match.SectionId && (x.Type == SectionConfigType.MatchCode || x.Type == SectionConfigType.MatchCode1X2 || x.Type == SectionConfigType.MatchCode3I1));
                    // The section must have at least one config of type MatchCode, MatchCode1X2 or
                    // MatchCode3I1. Otherwise the loop moves on before the play number or any play
                    // data is written.
                    if (!sectionConfigs.Any())
                    {
                        continue;
                    }
                    // Distinct company ids from those configs are used to load the matching
                    // source-site company rows for sourceSiteId.
                    var companyIds = sectionConfigs.Select(x => x.CompanyId).Distinct().ToList();
                    var companies = await _sourceSiteCompaniesRepository.GetListAsync(x => companyIds.Contains(x.CompanyId.Value) && x.SourceSiteId == sourceSiteId);
                    /* 对应比赛数据 */
                    //单场编号 
                    var jingCaiNoRegex = $"""hideRow\('row_{playNoId}'\);.*?/>(?<text>[\d]+)</td>""";
                    // The play number is looked up in the whole page, not in the row text. The
                    // pattern is built from this row's "no", and it takes the digits in the cell
                    // after the hideRow('row_N') call. An empty result leaves PlayNo unchanged.
                    var playNo = _regexHelper.GetMaches(html, jingCaiNoRegex, "text");
                    _logger.LogInformation($"-----playNo:{playNo}");
                    if (!string.IsNullOrEmpty(playNo))
                    {
                        _logger.LogInformation($"-----string.IsNullOrEmpty playNo:{playNo}");
                        // This call looks the match up again by code and saves it immediately,
                        // separately from the match data upserts below.
                        await UpdatePlayNo(matchCodeId, playNo);
                        _logger.LogInformation($"-----end playNo:{playNo}");
                    }
                    //胜平负
                    var shengPingFuText = _regexHelper.GetMaches(matchText, shengPingFuTextRegex, "text");
                    // Each play type is optional: if its hunhe_ row is missing from the row text,
                    // that type is skipped and any previously stored data for it stays as it was.
                    if (!string.IsNullOrEmpty(shengPingFuText))
                    {
                        _logger.LogInformation("-----string.IsNullOrEmpty(shengPingFuText)");
                        var shengPingFu = _regexHelper.GetMachesList(shengPingFuText, shengPingFuValueRegex, new List<string> { "text1", "value1", "right1", "text2", "value2", "right2", "text3", "value3", "right3" }, true);
                        if (shengPingFu.Any())
                        {
                            _logger.LogInformation("-----shengPingFu.Any()");
                            // Only the first match is serialized, as one record holding all nine
                            // groups for the three outcomes.
                            var data = shengPingFu[0].ToJsonStr();
                            await AddMatchData(match, comapany, MatchDataType.ShengPingFu, data);
                        }
                    }

                    //让球
                    var rangQiuText = _regexHelper.GetMaches(matchText, rangQiuTextRegex, "text");
                    if (!string.IsNullOrEmpty(rangQiuText))
                    {
                        _logger.LogInformation("-----!string.IsNullOrEmpty(rangQiuText)");
                        // Ten groups are stored: the handicap value0 followed by label, odds and
                        // bonus flag for each of the three outcomes. As with win/draw/lose, only
                        // the first match is kept.
                        var rangQiu = _regexHelper.GetMachesList(rangQiuText, rangQiuValueRegex, new List<string> { "value0", "text1", "value1", "right1", "text2", "value2", "right2", "text3", "value3", "right3" }, true);
                        if (rangQiu.Any())
                        {
                            _logger.LogInformation("-----rangQiu.Any()");
                            var data = rangQiu[0].ToJsonStr();
                            await AddMatchData(match, comapany, MatchDataType.RangQiu, data);
                        }
                    }

                    //进球数
                    var jinQiuShuText = _regexHelper.GetMaches(matchText, jinQiuShuTextRegex, "text");
                    if (!string.IsNullOrEmpty(jinQiuShuText))
                    {
                        _logger.LogInformation("-----!string.IsNullOrEmpty(jinQiuShuText)");
                        var jinQiuShu = _regexHelper.GetMachesList(jinQiuShuText, jinQiuShuValueRegex, new List<string> { "text", "value", "right" }, true);
                        if (jinQiuShu.Any())
                        {
                            _logger.LogInformation("-----jinQiuShu.Any()");
                            // Unlike the two types above, the whole list is serialized, giving one
                            // entry per goal-count cell.
                            var data = jinQiuShu.ToJsonStr();
                            await AddMatchData(match, comapany, MatchDataType.JinQiuShu, data);
                        }
                    }

                    //半全场
                    var banQuanChangText = _regexHelper.GetMaches(matchText, banQuanChangTextRegex, "text");
                    if (!string.IsNullOrEmpty(banQuanChangText))
                    {
                        _logger.LogInformation("-----!string.IsNullOrEmpty(banQuanChangText)");
                        // Also stored as the full list, one entry per half/full-time combination
                        // cell.
                        var banQuanChang = _regexHelper.GetMachesList(banQuanChangText, banQuanChangValueRegex, new List<string> { "text", "value", "right" }, false);
                        if (banQuanChang.Any())
                        {
                            _logger.LogInformation("-----banQuanChang.Any()");
                            var data = banQuanChang.ToJsonStr();
                            await AddMatchData(match, comapany, MatchDataType.BanQuanChang, data);
                        }
                    }

                    //比分
                    var biFenTextList = _regexHelper.GetMachesList(matchText, biFenTextRegex, "text");
                    // Correct score can span several hunhe_2 rows. Each row's cells become one
                    // inner list, so the stored JSON is a list of rows, each a list of (text,
                    // value, right) entries. Rows with no parsed cells are left out, and if no row
                    // has cells nothing is written.
                    if (biFenTextList.Any())
                    {
                        _logger.LogInformation($"-----!string.IsNullOrEmpty(biFenTextList):{JsonHelper.SerializeObject(biFenTextList)}");
                        var biFenDataList = new List<List<List<string>>>();
                        foreach (var biFenText in biFenTextList)
                        {
                            _logger.LogInformation($"-----biFenText:{biFenText}");
                            var biFen = _regexHelper.GetMachesList(biFenText, biFenValueRegex, new List<string> { "text", "value", "right" }, false);
                            _logger.LogInformation($"-----biFen:{JsonHelper.SerializeObject(biFen)}");
                            if (biFen.Any())
                            {
                                _logger.LogInformation("-----biFen.Any()");
                                biFenDataList.Add(biFen);
                            }
                        }
                        if (biFenDataList.Any())
                        {
                            _logger.LogInformation($"-----biFenDataList:{JsonHelper.SerializeObject(biFenDataList)}");
                            var data = biFenDataList.ToJsonStr();
                            await AddMatchData(match, comapany, MatchDataType.BiFen, data);
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Upsert keyed on match, company and play type. Each run therefore replaces the previous
        /// blob for that key instead of adding history. If several rows share a key,
        /// FirstOrDefaultAsync picks one and only that one is updated.
        /// </summary>
        private async Task AddMatchData(Matches match, Companies company, MatchDataType type, string data)
        {
            var mathData = await _matchDatasRepository.FirstOrDefaultAsync(x => x.MatchId == match.Id && x.CompanyId == company.Id && x.Type == type);
            if (mathData == null)
            {
                _logger.LogInformation("-----mathData == null");
                // New rows take the site from the match and use the fixed channelId and
                // sourceSiteId. The second argument to InsertAsync saves right away instead of
                // waiting for the unit of work.
                mathData = await _matchDatasManager.CreateAsync(match.SiteId, channelId, match.Id, company.Id, sourceSiteId, type, data);
                mathData = await _matchDatasRepository.InsertAsync(mathData, true);
                _logger.LogInformation("-----mathData InsertAsync");
            }
            else
            {
                _logger.LogInformation("-----mathData != null");
                // Only Data is overwritten on an existing row; site, channel and source site keep
                // their stored values.
                mathData.Data = data;
                mathData = await _matchDatasRepository.UpdateAsync(mathData, true);
                _logger.LogInformation("-----mathData UpdateAsync");
            }
        }

        /// <summary>
        /// Overwrites PlayNo with a JSON array holding one string: the character "竞" followed by
        /// the scraped digits. For example, playNo "001" becomes a one-element array containing
        /// "竞001", and any earlier entries are replaced. A missing match is only logged.
        /// </summary>
        private async Task UpdatePlayNo(string matchCodeId, string playNo)
        {
            var matchCode = codePre + matchCodeId;
            _logger.LogInformation($"-----UpdatePlayNo matchCode:{matchCode}");
            var match = await _matchesRepository.FirstOrDefaultAsync(x => x.Code == matchCode);
            if (match == null)
            {
                _logger.LogInformation("match == null");
                return;
            }
            var playNoList = new List<string>();
            playNoList.Add("竞" + playNo);
            _logger.LogInformation($"-----UpdatePlayNo playNoList:{JsonHelper.SerializeObject(playNoList)}");

            match.PlayNo = JsonHelper.SerializeObject(playNoList);
            await _matchesRepository.UpdateAsync(match, true);
        }
    }
}
