/*
 * Finds matches that kick off within the next hour and are still in the MatcheStatus.未开赛 state.
 * For each match whose stored Result lacks any of the three LinChang play types, it fetches an
 * odds page per configured company and turns that page into summary data. Execute sets the tenant
 * and wraps the whole pass in one unit of work; MatchSummaryDataAnalyse selects the matches, and
 * CollecMatches3I1 loads section configs, companies and the page. For each config whose deal time
 * has come, GetStartDateTime and GetEndDateTime give a window, GetFirstAndLastData picks a first
 * and a last odds row inside it, and LinChangRangQiu, LinChangJinQiu or LinChangShengPingFu
 * compares the probabilities implied by those two rows. Each handler writes a summary record for
 * its play type and adds a [playType, 0] pair to the match result, which later runs read to decide
 * whether the match still needs work.
 */
using Microsoft.Extensions.Logging;
using Quartz;
using Soda.Http.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using QuaviNia.XTime.Common.ComponentModel;
using QuaviNia.XTime.Common.Helper.Net;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Helper;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Admin.Dtos;
using QuaviNia.XTime.SportAnalyse.Sport.Manager;
using QuaviNia.XTime.SportAnalyse.Tasks.Dtos;
namespace QuaviNia.XTime.SportAnalyse.Tasks.Job
{
    /// <summary>
    /// Quartz job. [DisallowConcurrentExecution] stops Quartz from starting a new run of this job
    /// while one is still going. This matters because a run fetches pages one at a time and waits
    /// 10 seconds after each company, so it can last much longer than a few seconds.
    /// </summary>
    [Remark(Description = "运动分析-临场比赛数据分析")]
    [DisallowConcurrentExecution]
    public class MatchSummaryDataLinChangiJob : IJob
    {
        private readonly ILogger<MatchSummaryDataLinChangiJob> _logger;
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
        private readonly ISectionConfigsRepository _sectionConfigsRepository;
        private readonly ISourceSiteCompaniesRepository _sourceSiteCompaniesRepository;
        private readonly MatchDatasManager _matchDatasManager;
        private readonly IMatchesAdminAppService _matchesAdminAppService;
        private readonly HtmlHelper _htmlHelper = new HtmlHelper();
        /// <summary>
        /// The only helper used here. Called with one group name, GetMachesList returns one string
        /// per match, such as each odds table. Called with a list of group names and true, it
        /// returns one list of captures per row, which the callers index in the order the names are
        /// given.
        /// </summary>
        private readonly RegexHelper _regexHelper = new RegexHelper();
        private readonly MatchHelper _matchHelper = new MatchHelper();
        /// <summary>
        /// Removed from match.Code to get the id placed in the odds page request. Replace strips
        /// every occurrence of the text, not only a leading one.
        /// </summary>
        private readonly string codePre = "ns";
        private readonly string codePreFootball = "nsf";
        /// <summary>
        /// A company code must contain this text to be used, and the text is removed from the code
        /// to get the company id sent in the request.
        /// </summary>
        private readonly string codePreFootBall3I1 = "nsf3I1";
        /// <summary>
        /// Tenant that Execute switches to before any repository call, so every query and update in
        /// the run is scoped to it.
        /// </summary>
        private readonly Guid tenantId = Guid.Parse("3a11ac24-fd57-b29e-2e71-d6ce89c27caa");
        private readonly Guid siteId = Guid.Parse("3a11f32a-a2da-8f65-f933-7d1f94778e15");
        private readonly Guid channelId = Guid.Parse("3a1186a3-de55-f912-d9fa-d6cd91a602d1");
        private readonly Guid footballId = Guid.Parse("3a115323-cc33-2a6f-0364-d1d0c2233532");
        /// <summary>
        /// Only source-site company rows with this SourceSiteId are read in CollecMatches3I1.
        /// </summary>
        private readonly Guid JieBaoId = Guid.Parse("01a6fb59-f010-49df-8fbf-b0d46cbd3d70");
        private List<string> needCollected = new List<string>();
        private List<string> collectedMaches = new List<string>();
        public MatchSummaryDataLinChangiJob(
            ILogger<MatchSummaryDataLinChangiJob> logger,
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
            ISectionConfigsRepository sectionConfigsRepository,
            ISourceSiteCompaniesRepository sourceSiteCompaniesRepository,
            MatchDatasManager matchDatasManager,
            IMatchesAdminAppService matchesAdminAppService)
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
            _sectionConfigsRepository = sectionConfigsRepository;
            _sourceSiteCompaniesRepository = sourceSiteCompaniesRepository;
            _matchDatasManager = matchDatasManager;
            _matchesAdminAppService = matchesAdminAppService;
        }
        /// <summary>
        /// Quartz entry point. It runs one full pass over the matches of the coming hour and never
        /// rethrows, so the scheduler sees every run as finished.
        /// </summary>
        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                _logger.LogInformation("-----今日进行赛事采集开始！");
                // The tenant is changed before the unit of work begins so that every repository
                // and app-service call inside it runs for tenantId.
                _currentTenant.Change(tenantId);
                // The unit of work is completed once the analysis is done.
                using (var uow = _unitOfWorkManager.Begin())
                {
                    await MatchSummaryDataAnalyse();
                    await uow.CompleteAsync();
                }
                _logger.LogInformation("-----今日进行赛事采集结束！");
            }
            catch (Exception e)
            {
                // Any exception from the analysis ends here, including a parse failure deep in a
                // handler. Because CompleteAsync is then skipped, the unit of work is disposed
                // without being completed, and the remaining matches of this run are not
                // processed.
                _logger.LogError(e, "-----今日进行赛事采集错误！");
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// Selects the matches to work on, then hands each one to CollecMatches3I1 in turn. A match
        /// is queued when its Result does not yet hold all three LinChang play types.
        /// </summary>
        public async Task MatchSummaryDataAnalyse()
        {
            // Times are compared as yyyyMMddHHmm numbers, the same form in which StartDate is
            // queried. Fixed-width digits keep numeric order equal to time order, also across
            // midnight. At 14:05 the window runs from the number ending 1405 up to, but not
            // including, the one ending 1505 an hour later.
            long startTime = long.Parse(DateTime.Now.ToString("yyyyMMddHHmm"));
            long endTime = long.Parse(DateTime.Now.AddHours(1).ToString("yyyyMMddHHmm"));
            // Only matches still in the 未开赛 status and kicking off inside that hour are read. If
            // the list is empty, the run ends after a log line.
            var matches = await _matchesRepository.GetListAsync(x => x.StartDate >= startTime && x.StartDate < endTime && x.Status == MatcheStatus.未开赛);
            if (!matches.Any())
            {
                _logger.LogInformation($"---------------------------{startTime}-{endTime}时间段内无比赛");
                return;
            }
            var playTypes = new List<PlayType>
            {
                PlayType.LinChangJinQiu,PlayType.LinChangRangQiu, PlayType.LinChangShengPingFu
            };
            List<Matches> needColleted = new List<Matches>();
            foreach (var match in matches)
            {
                // A null or empty Result gives an empty list, so a match that has never been
                // analysed has no recorded types and is always queued.
                List<List<int>> result = new List<List<int>>();
                if (!string.IsNullOrEmpty(match.Result))
                {
                    result = JsonHelper.Deserialize<List<List<int>>>(match.Result);
                }
                _logger.LogInformation($"---------------------------result:" + JsonHelper.SerializeObject(result));
                // The first element of each Result entry is read as a play type code. Duplicate
                // codes count once because of Distinct.
                List<int> already = result.Select(x => x[0]).Distinct().ToList();
                _logger.LogInformation($"---------------------------already:" + JsonHelper.SerializeObject(already));
                // Other play types in Result are ignored by this count. Example: a Result of
                // [[LinChangRangQiu code, 0]] gives one recorded type out of three, so the match
                // is queued. Only a match whose Result holds all three types is skipped.
                List<int> alreadyCheck = already.Where(x => playTypes.Contains((PlayType)x)).ToList();
                _logger.LogInformation($"---------------------------alreadyCheck:" + JsonHelper.SerializeObject(alreadyCheck));
                if (playTypes.Count > alreadyCheck.Count)
                {
                    needColleted.Add(match);
                }

            }
            _logger.LogInformation($"---------------------------needColleted:" + JsonHelper.SerializeObject(needColleted));
            if (!needColleted.Any())
            {
                return;
            }
            // Matches are handled one after another. CollecMatches3I1 does not skip play types
            // already in Result, so every LinChang config of the section is handled again for a
            // queued match.
            foreach (var match in needColleted)
            {
                _logger.LogInformation($"---------------------------循环处理每场比赛:" + JsonHelper.SerializeObject(match));
                await CollecMatches3I1(match);

            }

        }

        /// <summary>
        /// Handles one match. It loads the LinChang configs of the match's section, fetches one
        /// odds page per matching company, and runs the handler of each due config against the
        /// table for its play type.
        /// </summary>
        private async Task CollecMatches3I1(Matches match)
        {
            _logger.LogInformation($"--------------------------------foreach matchId:{match.Id},sectionId:{match.SectionId}");
            //获取该比赛所属赛区是否在配置表中存在(存在则做处理，不存在继续下一次循环)
            var sectionConfigs = await _sectionConfigsRepository.GetListAsync(x => x.SectionId == match.SectionId && (x.Type == PlayType.LinChangRangQiu || x.Type == PlayType.LinChangJinQiu || x.Type == PlayType.LinChangShengPingFu));
            if (!sectionConfigs.Any())
            {
                _logger.LogInformation($"--------------------------------如果没有配置信息match.Id:{match.Id},{match.SectionId}");
                return;
            }
            // Company ids come from the configs. Companies are then narrowed to the JieBaoId
            // source site and to codes containing codePreFootBall3I1, so a config whose company
            // has no such row is never reached.
            var companyIds = sectionConfigs.Select(x => x.CompanyId).Distinct().ToList();
            var companies = await _sourceSiteCompaniesRepository.GetListAsync(x => companyIds.Contains((Guid)x.CompanyId) && x.SourceSiteId == JieBaoId);
            companies = companies.Where(x => x.Code.Contains(codePreFootBall3I1)).ToList();
            //抓指定比赛
            string matchCode = match.Code.Replace(codePre, string.Empty);
            foreach (var company in companies)
            {
                string companyCode = company.Code.Replace(codePreFootBall3I1, "");
                // One page is fetched per company, built from the stripped company code and the
                // stripped match code. Both the request and ReadAsStringAsync().Result block the
                // thread until the page arrives.
                string url = $"https://live.nowscore.com/odds/3in1Odds.aspx?companyid={companyCode}&id={matchCode}";
                using var response = Soda.Http.Core.QSodaHttp.Url(url).GetHttpResponseMessage();
                string html = response.Content.ReadAsStringAsync().Result;
                if (string.IsNullOrEmpty(html))
                {
                    _logger.LogInformation("-----html为空");
                    continue;
                }
                // The page must hold exactly three tables with class gts. They are used by
                // position below: index 0 for LinChangRangQiu, 1 for LinChangJinQiu and 2 for
                // LinChangShengPingFu. Skipping here, as for an empty page, also skips the
                // 10-second pause at the end of the loop.
                string typeRegex = @"(?<text><table[\s]*.*?class=""gts"">[\w\W]*?</table>)";
                List<string> typeList = _regexHelper.GetMachesList(html, typeRegex, "text");
                if (!typeList.Any() || typeList.Count() != 3)
                {
                    _logger.LogInformation("-----!typeList.Any()");
                    continue;
                }
                // Only this company's configs are applied to its page. A config with empty JSON,
                // or JSON that deserializes to null, is skipped.
                List<SectionConfigs> configs = sectionConfigs.Where(x => x.CompanyId == company.CompanyId).ToList();
                foreach (var sectionConfig in configs)
                {
                    if (string.IsNullOrEmpty(sectionConfig.Config))
                    {
                        continue;
                    }
                    var config = JsonHelper.Deserialize<SectionConfigsConfig>(sectionConfig.Config);
                    if (config is null)
                    {
                        continue;
                    }
                    var dataStartTime = DateTime.MinValue;
                    var dataEndTime = DateTime.MinValue;
                    string format = "yyyyMMddHHmm";
                    //处理比赛开始时间
                    DateTime startTime = DateTime.MinValue;
                    // StartDate is the yyyyMMddHHmm number printed back as text and parsed to a
                    // DateTime. If it does not parse, startTime stays DateTime.MinValue.
                    DateTime.TryParseExact(match.StartDate.ToString(), format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out startTime);

                    // A config is handled only once its DealTime has passed. Minute means N
                    // minutes before kickoff, and Time means a clock time today.
                    switch (config.DealTime.Type)
                    {
                        case SectionConfigTimeType.Minute:
                            int timeValue = 0;
                            int.TryParse(config.DealTime.Value, out timeValue);
                            // Example: kickoff at 15:00 with Value 30 passes from 14:30 on. A
                            // Value of 0, which unparsable text also gives, passes only when
                            // kickoff is in the current minute, because the query keeps only
                            // matches from the current minute on.
                            var isLate = DateTime.Now >= startTime.AddMinutes(0 - timeValue);
                            if (!isLate)
                            {
                                continue;
                            }
                            else
                            {
                                //处理开始时间
                                dataStartTime = GetStartDateTime(config, startTime);
                                //处理结束时间
                                dataEndTime = GetEndDateTime(config, startTime);
                            }
                            break;
                        case SectionConfigTimeType.Time:
                            DateTime dealTime=DateTime.MaxValue;
                            // Value is read as HH:mm on today's date. If it does not parse,
                            // TryParseExact leaves dealTime at DateTime.MinValue, which is never
                            // later than now, so the config is handled.
                            DateTime.TryParseExact(DateTime.Now.ToString("yyyy-MM-dd") + " " + config.DealTime.Value, "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dealTime);
                            if (dealTime > DateTime.Now)
                            {
                                continue;
                            }
                            else
                            {
                                //处理开始时间
                                dataStartTime = GetStartDateTime(config, startTime);
                                //处理结束时间
                                dataEndTime = GetEndDateTime(config, startTime);
                            }
                            break;
                    }

                    // A DealTime type other than Minute or Time skips both branches and reaches
                    // these handlers with both window ends at DateTime.MinValue. Each config type
                    // selects its handler and its table by position.
                    if (sectionConfig.Type == PlayType.LinChangRangQiu)
                    {
                        await LinChangRangQiu(match, typeList[0], dataStartTime, dataEndTime);

                    }
                    else if (sectionConfig.Type == PlayType.LinChangJinQiu)
                    {
                        _logger.LogInformation("-----PlayType.LinChangJinQiu");
                        await LinChangJinQiu(match, typeList[1], dataStartTime, dataEndTime);

                    }
                    else if (sectionConfig.Type == PlayType.LinChangShengPingFu)
                    {
                        _logger.LogInformation("-----PlayType.LinChangShengPingFu");
                        await LinChangShengPingFu(match, typeList[2], dataStartTime, dataEndTime);

                    }

                }
                // Pauses the thread 10 seconds after each company whose page had three tables,
                // before the next company's request.
                System.Threading.Thread.Sleep(10000);
            }

        }

        /// <summary>
        /// Compares the first and last odds rows of the window from the second table and stores the
        /// result as a PlayType5DataDto. R holds the last row's middle value (index 2), and D holds
        /// one entry for index 1 and one for index 3. It reuses the two-way functions
        /// LinChangRangQiuFanJiangLv and LinChangRangQiuGaiLv, so only indexes 1 and 3 enter the
        /// probabilities.
        /// </summary>
        private async Task LinChangJinQiu(Matches match,string html,DateTime dataStartTime,DateTime dataEndTime)
        {
            // Each row yields minute and record1 to record6. record4 must be digits and dashes and
            // record5 digits and colons, so rows with other text in those cells are not matched at
            // all.
            var regex = @"<tr[\s]*class=""[\s]*gt[\d]+"">[\s]*<td[\s]*.*?>(?<minute>[\d]*)</td>[\s]*<td[\s]*.*?>[\s]*<td[\s]*.*?>(?<record1>.*?)</td>[\s]*<td[\s]*.*?>(?<record2>.*?)</td>[\s]*<td[\s]*.*?>(?<record3>.*?)</td>[\s]*<td[\s]*.*?>(?<record4>[0-9\-]+?)<br[\s]*/>(?<record5>[0-9:]+?)</td>[\s]*<td[\s]*.*?>(?<record6>.*?)</td>[\s]*</tr>";
            // Each row comes back as [minute, record1 … record6]. Index 4 is the MM-dd day text,
            // index 5 the time, and indexes 1 to 3 are the values compared below.
            List<List<string>> recordhList = _regexHelper.GetMachesList(html, regex, new List<string> { "minute", "record1", "record2", "record3", "record4", "record5", "record6" }, true);
            if (!recordhList.Any())
            {
                _logger.LogInformation($"-----!recordhList.Any()");
                return;
            }
            // When the window yields no first or last row, nothing is written, so the match keeps
            // its missing type and can be picked again by a later run.
            LinChangDataDto firstAndLastData = await GetFirstAndLastData(recordhList, dataStartTime, dataEndTime);
            if (firstAndLastData.FirstData == null || firstAndLastData.LastData == null)
            {
                _logger.LogInformation($"-----firstAndLastData.FirstData == null || firstAndLastData.LastData == null");
                return;
            }
            PlayType5DataDto result = new PlayType5DataDto();
            // When the middle value differs between the two rows, the prices are not compared.
            // Both entries become [last price, 0, 0, 0].
            if (firstAndLastData.FirstData[2] != firstAndLastData.LastData[2])
            {
                result.R = firstAndLastData.LastData[2];
                List<List<object>> list = new List<List<object>>();
                List<object> shengList = new List<object>();
                shengList.Add(firstAndLastData.LastData[1]);
                shengList.Add(0);
                shengList.Add(0);
                shengList.Add(0);
                list.Add(shengList);

                List<object> fuList = new List<object>();
                fuList.Add(firstAndLastData.LastData[3]);
                fuList.Add(0);
                fuList.Add(0);
                fuList.Add(0);
                list.Add(fuList);
                result.D = list;
            }
            else
            {
                // Each row's probabilities come from that row's own ratio divided by its own
                // prices. A change is the last probability minus the first, times 100.
                decimal firstFanJiangLv = LinChangRangQiuFanJiangLv(firstAndLastData.FirstData);
                decimal lastFanJiangLv = LinChangRangQiuFanJiangLv(firstAndLastData.LastData);

                decimal firstShengPeiLv = LinChangRangQiuGaiLv(firstFanJiangLv, firstAndLastData.FirstData[1]);
                decimal firstFuPeiLv = LinChangRangQiuGaiLv(firstFanJiangLv, firstAndLastData.FirstData[3]);

                decimal lastShengPeiLv = LinChangRangQiuGaiLv(lastFanJiangLv, firstAndLastData.LastData[1]);
                decimal lastFuPeiLv = LinChangRangQiuGaiLv(lastFanJiangLv, firstAndLastData.LastData[3]);
                List<List<object>> list = new List<List<object>>();
                result.R = firstAndLastData.LastData[2];

                // Example: first prices 1.90 and 1.90 give 0.5 on each side. Last prices 1.80 and
                // 2.00 give a ratio of about 0.9474 and probabilities of about 0.5263 and 0.4737.
                // So shengChange is about 2.63, which is grade 3, and fuChange is about -2.63,
                // which gives zeros.
                var shengChange = (lastShengPeiLv - firstShengPeiLv) * 100;
                List<object> listSheng = new List<object>();
                listSheng.Add(firstAndLastData.LastData[1]);
                // A change of 0 or less is stored as [price, 0, 0, 0]. A rise gets flag 1, then 0,
                // then a grade in percentage points: below 0.5 is 0, 0.5 to 1 is 1, and each whole
                // step after that adds one, up to 5 for 4 or more.
                if (shengChange > 0)
                {
                    listSheng.Add(1);
                    listSheng.Add(0);
                    if (shengChange < 0.5m)
                    {
                        listSheng.Add(0);
                    }
                    else if (shengChange >= 0.5m && shengChange < 1)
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

                list.Add(listSheng);

                // Index 3 gets the same grading. Because each row's two probabilities add up to 1,
                // this change is the negative of shengChange up to decimal rounding.
                var fuChange = (lastFuPeiLv - firstFuPeiLv) * 100;
                List<object> listFu = new List<object>();
                listFu.Add(firstAndLastData.LastData[3]);
                if (fuChange > 0)
                {
                    listFu.Add(1);
                    listFu.Add(0);
                    if (fuChange < 0.5m)
                    {
                        listFu.Add(0);
                    }
                    else if (fuChange >= 0.5m && fuChange < 1)
                    {
                        listFu.Add(1);
                    }
                    else if (fuChange >= 1 && fuChange < 2)
                    {
                        listFu.Add(2);
                    }
                    else if (fuChange >= 2 && fuChange <3)
                    {
                        listFu.Add(3);
                    }
                    else if (fuChange >= 3 && fuChange < 4)
                    {
                        listFu.Add(4);
                    }
                    else if (fuChange >= 4 )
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

                list.Add(listFu);
                result.D = list;
            }
            // Stores the data under LinChangJinQiu for this match, with confidence 0 and the
            // system as source.
            var summaryData = await _matchSummaryDatasAdminAppService.UpdateAsync(match.Id, PlayType.LinChangJinQiu, new MatchSummaryDatasUpdateRequestDto
            {
                ConfidenceIndex = 0,
                Data = result,
                Result = 0,
                Source = SummarySource.System,

            });
            //临场-进球盘口分析
            List<List<int>> matchResult = new List<List<int>>();
            List<int> matchResultItem = new List<int>();
            matchResultItem.Add((int)PlayType.LinChangJinQiu);
            matchResultItem.Add(0);
            matchResult.Add(matchResultItem);
            // Sends the pair [LinChangJinQiu code, 0] with IsAdditional set. It has the shape
            // MatchSummaryDataAnalyse reads from match.Result, where the first element marks the
            // type as present.
            await _matchesAdminAppService.UpdateAsync(match.Id, new MatcheResultUpdateRequestDto
            {
                IsAdditional = true,
                Result = matchResult
            });
        }

        /// <summary>
        /// Three-way version for the third table. All three values at indexes 1 to 3 are treated as
        /// prices, the ratio uses all three, and every value is graded with no check on index 2.
        /// Each entry is [label, price, flag, 0, grade]. After writing the summary and the result
        /// pair, the method sets match.ConfidenceIndex to the highest grade.
        /// </summary>
        private async Task LinChangShengPingFu(Matches match, string html, DateTime dataStartTime, DateTime dataEndTime)
        {
            _logger.LogInformation($"--------------------------------LinChangShengPingFu");
            var regex = @"<tr[\s]*class=""[\s]*gt[\d]+"">[\s]*<td[\s]*.*?>(?<minute>[\d]*)</td>[\s]*<td[\s]*.*?>[\s]*<td[\s]*.*?>(?<record1>.*?)</td>[\s]*<td[\s]*.*?>(?<record2>.*?)</td>[\s]*<td[\s]*.*?>(?<record3>.*?)</td>[\s]*<td[\s]*.*?>(?<record4>[0-9\-]+?)<br[\s]*/>(?<record5>[0-9:]+?)</td>[\s]*<td[\s]*.*?>(?<record6>.*?)</td>[\s]*</tr>";
            List<List<string>> recordhList = _regexHelper.GetMachesList(html, regex, new List<string> { "minute", "record1", "record2", "record3", "record4", "record5", "record6" }, true);
            if (!recordhList.Any())
            {
                _logger.LogInformation($"-----!recordhList.Any()");
                return;
            }
            LinChangDataDto firstAndLastData = await GetFirstAndLastData(recordhList, dataStartTime, dataEndTime);
            if (firstAndLastData.FirstData == null || firstAndLastData.LastData == null)
            {
                _logger.LogInformation($"-----firstAndLastData.FirstData == null || firstAndLastData.LastData == null");
                return;
            }
            // Example: prices 2.50, 3.20 and 2.80 give 1 / (0.4 + 0.3125 + 0.3571) ≈ 0.9349. The
            // probabilities are then about 0.3740, 0.2922 and 0.3339, which add up to 1.
            decimal firstFanJiangLv = LinChangShengPingFuFanJiangLv(firstAndLastData.FirstData);
            decimal lastFanJiangLv = LinChangShengPingFuFanJiangLv(firstAndLastData.LastData);

            decimal firstShengPeiLv = LinChangRangQiuGaiLv(firstFanJiangLv, firstAndLastData.FirstData[1]);
            decimal firstPingPeiLv = LinChangRangQiuGaiLv(firstFanJiangLv, firstAndLastData.FirstData[2]);
            decimal firstFuPeiLv = LinChangRangQiuGaiLv(firstFanJiangLv, firstAndLastData.FirstData[3]);

            decimal lastShengPeiLv = LinChangRangQiuGaiLv(lastFanJiangLv, firstAndLastData.LastData[1]);
            decimal lastPingPeiLv = LinChangRangQiuGaiLv(lastFanJiangLv, firstAndLastData.LastData[2]);
            decimal lastFuPeiLv = LinChangRangQiuGaiLv(lastFanJiangLv, firstAndLastData.LastData[3]);
            List<List<object>> listResult = new List<List<object>>();
            // Grading works as in the other handlers. A change of 0 or less gives flag 0 and grade
            // 0. A rise gets flag 1 and grade 0 below 0.5, grade 1 from 0.5, then one more per
            // whole point up to grade 5 from 4. Example: a change of 1.2 gives grade 2. Two of the
            // three changes can be positive at once.
            var shengChange = (lastShengPeiLv - firstShengPeiLv) * 100;
            _logger.LogInformation($"--------------------------------shengChange:{shengChange}");
            List<object> listSheng = new List<object>();
            listSheng.Add("胜");
            listSheng.Add(firstAndLastData.LastData[1]);
            if (shengChange > 0)
            {
                listSheng.Add(1);
                listSheng.Add(0);
                if (shengChange < 0.5m)
                {
                    listSheng.Add(0);
                }
                else if (shengChange >= 0.5m && shengChange < 1)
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
            _logger.LogInformation($"--------------------------------listSheng:" + JsonHelper.SerializeObject(listSheng));
            listResult.Add(listSheng);
            var pingChange = (lastPingPeiLv - firstPingPeiLv) * 100;
            List<object> listPing = new List<object>();
            listPing.Add("平");
            listPing.Add(firstAndLastData.LastData[2]);
            if (pingChange > 0)
            {
                listPing.Add(1);
                listPing.Add(0);
                if (pingChange < 0.5m)
                {
                    listPing.Add(0);
                }
                else if (pingChange >= 0.5m && pingChange < 1)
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
            _logger.LogInformation($"--------------------------------listPing:" + JsonHelper.SerializeObject(listPing));
            listResult.Add(listPing);
            var fuChange = (lastFuPeiLv - firstFuPeiLv) * 100;
            List<object> listFu = new List<object>();
            listFu.Add("负");
            listFu.Add(firstAndLastData.LastData[3]);
            if (fuChange > 0)
            {
                listFu.Add(1);
                listFu.Add(0);
                if (fuChange < 0.5m)
                {
                    listFu.Add(0);
                }
                else if (fuChange >= 0.5m && fuChange < 1)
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
            _logger.LogInformation($"--------------------------------listFu:" + JsonHelper.SerializeObject(listFu));
            listResult.Add(listFu);
            _logger.LogInformation($"--------------------------------listResult:" + JsonHelper.SerializeObject(listResult));
            var summaryData = await _matchSummaryDatasAdminAppService.UpdateAsync(match.Id, PlayType.LinChangShengPingFu, new MatchSummaryDatasUpdateRequestDto
            {
                ConfidenceIndex = 0,
                Data = listResult,
                Result = 0,
                Source = SummarySource.System,

            });
            //临场-胜平负分析
            List<List<int>> matchResult = new List<List<int>>();
            List<int> matchResultItem = new List<int>();
            matchResultItem.Add((int)PlayType.LinChangShengPingFu);
            matchResultItem.Add(0);
            matchResult.Add(matchResultItem);
            await _matchesAdminAppService.UpdateAsync(match.Id, new MatcheResultUpdateRequestDto
            {
                IsAdditional = true,
                Result = matchResult
            });
            // Index 4 is the grade slot of each five-element entry. The largest grade, from 0 to
            // 5, becomes the match's ConfidenceIndex; for example, grades 2, 0 and 1 give 2.
            // listResult always has three entries here, so FirstOrDefault never sees an empty
            // list.
            List<int> indexList = listResult.Select(x => (int)x[4]).ToList();
            int index = indexList.OrderByDescending(x => x).FirstOrDefault();
            match.ConfidenceIndex = index;
            // Saves right away.
            match = await _matchesRepository.UpdateAsync(match,true);
        }

        /// <summary>
        /// Returns 1 divided by the sum of the reciprocals of the three prices at indexes 1 to 3,
        /// so dividing it by each price gives values that add up to 1. decimal.Parse throws on text
        /// that is not a number, and a price of 0 throws DivideByZeroException. Either exception
        /// reaches the catch in Execute and ends the run.
        /// </summary>
        private decimal LinChangShengPingFuFanJiangLv(List<string> data)
        {
            decimal sheng = decimal.Parse(data[1]);
            decimal ping = decimal.Parse(data[2]);
            decimal fu = decimal.Parse(data[3]);

            decimal fanJiangLv =1 /  ( 1 / sheng + 1 / ping + 1 / fu);
            return fanJiangLv;
        }

        /// <summary>
        /// Works the same way as LinChangJinQiu but on the first table. Each of its two entries
        /// starts with the label 胜 or 负, so an entry is [label, price, flag, 0, grade], and the
        /// result is stored under LinChangRangQiu.
        /// </summary>
        private async Task LinChangRangQiu(Matches match, string html, DateTime dataStartTime, DateTime dataEndTime)
        {
            var regex = @"<tr[\s]*class=""[\s]*gt[\d]+"">[\s]*<td[\s]*.*?>(?<minute>[\d]*)</td>[\s]*<td[\s]*.*?>[\s]*<td[\s]*.*?>(?<record1>.*?)</td>[\s]*<td[\s]*.*?>(?<record2>.*?)</td>[\s]*<td[\s]*.*?>(?<record3>.*?)</td>[\s]*<td[\s]*.*?>(?<record4>[0-9\-]+?)<br[\s]*/>(?<record5>[0-9:]+?)</td>[\s]*<td[\s]*.*?>(?<record6>.*?)</td>[\s]*</tr>";
            List<List<string>> recordhList = _regexHelper.GetMachesList(html, regex, new List<string> { "minute", "record1", "record2", "record3", "record4", "record5", "record6" },true);
            if (!recordhList.Any())
            {
                 _logger.LogInformation($"-----!recordhList.Any()");
                return;
            }
            LinChangDataDto firstAndLastData = await GetFirstAndLastData(recordhList, dataStartTime, dataEndTime);
            if (firstAndLastData.FirstData == null || firstAndLastData.LastData == null)
            {
                _logger.LogInformation($"-----firstAndLastData.FirstData == null || firstAndLastData.LastData == null");
                return;
            }
            PlayType5DataDto result = new PlayType5DataDto();
            // When the middle value changes between the two rows, grading is skipped. Both sides
            // are stored as [label, last price, 0, 0, 0].
            if (firstAndLastData.FirstData[2]!= firstAndLastData.LastData[2])
            {
                result.R = firstAndLastData.LastData[2];
                List<List<object>> list = new List<List<object>>();
                List<object> shengList = new List<object>();
                shengList.Add("胜");
                shengList.Add(firstAndLastData.LastData[1]);
                shengList.Add(0);
                shengList.Add(0);
                shengList.Add(0);
                list.Add(shengList);

                List<object> fuList = new List<object>();
                fuList.Add("负");
                fuList.Add(firstAndLastData.LastData[3]);
                fuList.Add(0);
                fuList.Add(0);
                fuList.Add(0);
                list.Add(fuList);
                result.D = list;
            }
            else
            {
                decimal firstFanJiangLv = LinChangRangQiuFanJiangLv(firstAndLastData.FirstData);
                decimal lastFanJiangLv = LinChangRangQiuFanJiangLv(firstAndLastData.LastData);

                decimal firstShengPeiLv = LinChangRangQiuGaiLv(firstFanJiangLv, firstAndLastData.FirstData[1]);
                decimal firstFuPeiLv = LinChangRangQiuGaiLv(firstFanJiangLv, firstAndLastData.FirstData[3]);

                decimal lastShengPeiLv = LinChangRangQiuGaiLv(lastFanJiangLv, firstAndLastData.LastData[1]);
                decimal lastFuPeiLv = LinChangRangQiuGaiLv(lastFanJiangLv, firstAndLastData.LastData[3]);
                List<List<object>> list = new List<List<object>>();
                result.R = firstAndLastData.LastData[2];

                // Same calculation and grading as in LinChangJinQiu. Only the label in front
                // shifts the positions inside each entry.
                var shengChange = (lastShengPeiLv - firstShengPeiLv) * 100;                
                List<object> listSheng = new List<object>();
                listSheng.Add("胜");
                listSheng.Add(firstAndLastData.LastData[1]);
                if (shengChange >0)
                {
                    listSheng.Add(1);
                    listSheng.Add(0);
                    if (shengChange < 0.5m)
                    {
                        listSheng.Add(0);
                    }
                    else if (shengChange >= 0.5m && shengChange < 1)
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
                  
                list.Add(listSheng);

                var fuChange = (lastFuPeiLv - firstFuPeiLv) * 100;
                List<object> listFu = new List<object>();
                listFu.Add("负");
                listFu.Add(firstAndLastData.LastData[3]);
                if (fuChange >0)
                {
                    listFu.Add(1);
                    listFu.Add(0);
                    if (fuChange < 0.5m)
                    {
                        listFu.Add(0);
                    }
                    else if (fuChange >= 0.5m && fuChange < 1)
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

                list.Add(listFu);
                result.D = list;
            }
            var summaryData = await _matchSummaryDatasAdminAppService.UpdateAsync(match.Id, PlayType.LinChangRangQiu, new MatchSummaryDatasUpdateRequestDto
            {
                ConfidenceIndex = 0,
                Data = result,
                Result = 0,
                Source = SummarySource.System,

            });
            //临场-让球盘口分析
            List<List<int>> matchResult = new List<List<int>>();
            List<int> matchResultItem = new List<int>();
            matchResultItem.Add((int)PlayType.LinChangRangQiu);
            matchResultItem.Add(0);
            matchResult.Add(matchResultItem);
            // Adds the pair [LinChangRangQiu code, 0] so that later runs count this type as
            // present in match.Result.
            await _matchesAdminAppService.UpdateAsync(match.Id, new MatcheResultUpdateRequestDto
            {
                IsAdditional = true,
                Result = matchResult
            });
        }

        /// <summary>
        /// Minute gives kickoff minus Value minutes. Time gives today's date at Value read as
        /// HH:mm. Unparsable minutes count as 0, which is kickoff itself. An unparsable time, or
        /// any other type, gives DateTime.MinValue.
        /// </summary>
        private DateTime GetStartDateTime(SectionConfigsConfig config, DateTime startTime)
        {
            DateTime result = DateTime.MinValue;
            switch(config.StartTime.Type)
            {
                case SectionConfigTimeType.Minute:
                    int timeValue = 0;
                    int.TryParse(config.StartTime.Value, out timeValue);
                    //处理开始时间
                    result = startTime.AddMinutes(0 - timeValue);
                    break;
                case SectionConfigTimeType.Time:
                    DateTime.TryParseExact(DateTime.Now.ToString("yyyy-MM-dd") + " " + config.StartTime.Value, "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out result);

                    break;
            }
            return result;
        }
        /// <summary>
        /// Follows the same rules for EndTime. Minute also counts back from kickoff: with kickoff
        /// at 15:00, a start of 60 and an end of 10 give the window 14:00 to 14:50. Time values use
        /// today's date even when the match falls on another day.
        /// </summary>
        private DateTime GetEndDateTime(SectionConfigsConfig config, DateTime startTime)
        {
            DateTime result = DateTime.MinValue;
            switch (config.EndTime.Type)
            {
                case SectionConfigTimeType.Minute:
                    int timeValue = 0;
                    int.TryParse(config.EndTime.Value, out timeValue);
                    //处理结束时间
                    result = startTime.AddMinutes(0 - timeValue);
                    break;
                case SectionConfigTimeType.Time:
                    DateTime.TryParseExact(DateTime.Now.ToString("yyyy-MM-dd") + " " + config.EndTime.Value, "yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out result);
                    break;
            }
            return result;
        }

        /// <summary>
        /// Picks the last row in the window as LastData and the first row in the window as
        /// FirstData, both matched on "MM-dd" day text and "HH:mm" time. When one or no row falls
        /// on those days, or none passes the time test, they stay unset and the callers return.
        /// </summary>
        private async Task<LinChangDataDto> GetFirstAndLastData(List<List<string>> recordhList, DateTime dataStartTime, DateTime dataEndTime)
        {
            LinChangDataDto firstAndLastData = new LinChangDataDto();
            List<string> dataDays = new List<string>();
            dataDays.Add(dataStartTime.ToString("MM-dd"));
            dataDays.Add(dataEndTime.ToString("MM-dd"));
            dataDays = dataDays.Distinct().ToList();
            // Rows are filtered by the record4 text (e.g. "06-14") against the window's day or
            // days. A window crossing midnight keeps rows of both days: a row of the start day is
            // before the end time, and a row of the end day is after the start time.
            var todayData = recordhList.Where(x => dataDays.Contains(x[4])).ToList();
            // At least two rows on the window's days are needed, otherwise both results stay null.
            // The two passes can still land on the same row, for example when only one row lies
            // inside the window; the handlers then see no change and grade everything 0.
            if (todayData.Count > 1)
            {

                // The head of the list is treated as the latest row. Example with a one-day window
                // of 14:00 to 14:50 and rows 14:55, 14:40, 14:10 and 13:50 in that order: this
                // pass skips 14:55 and takes 14:40 as LastData, and the reversed pass skips 13:50
                // and takes 14:10 as FirstData.
                foreach (var item in todayData)
                {
                    // record5 is split on the colon. Time text without a colon throws here, and
                    // text with a non-numeric part throws in int.Parse; either ends the whole run
                    // through the catch in Execute.
                    int hour = int.Parse(item[5].Split(':')[0]);
                    int minute = int.Parse(item[5].Split(':')[1]);
                    if (item[4] != dataEndTime.ToString("MM-dd") || (hour == dataEndTime.Hour && minute <= dataEndTime.Minute) || hour < dataEndTime.Hour)
                    {
                        firstAndLastData.LastData = item;
                        break;
                    }
                }
                // Reverse reorders todayData in place. It is a new list built by ToList, so
                // recordhList keeps its order.
                todayData.Reverse();
                foreach (var item in todayData)
                {
                    int hour = int.Parse(item[5].Split(':')[0]);
                    int minute = int.Parse(item[5].Split(':')[1]);
                    if (item[4] != dataStartTime.ToString("MM-dd") || (hour == dataStartTime.Hour && minute >= dataStartTime.Minute) || hour > dataStartTime.Hour)
                    {
                        firstAndLastData.FirstData = item;
                        break;
                    }
                }
            }
            return firstAndLastData;
        }

        /// <summary>
        /// Two-way version of the ratio: 1 / (1/a + 1/b), using the prices at indexes 1 and 3 and
        /// ignoring index 2. Example: 1.90 and 1.90 give 0.95, and 0.95 / 1.90 = 0.5 for each side.
        /// Bad text or a zero price throws, as in LinChangShengPingFuFanJiangLv.
        /// </summary>
        private decimal LinChangRangQiuFanJiangLv(List<string> data)
        {
            decimal sheng = decimal.Parse(data[1]);
            decimal fu = decimal.Parse(data[3]);

            decimal fanJiangLv = 1 / (1 / sheng + 1 / fu);
            return fanJiangLv;
        }

        /// <summary>
        /// Divides the ratio by one price to get a probability. Text that does not parse, or a
        /// price of 0, returns 0 instead of throwing. In every call here, the FanJiangLv call for
        /// the same row has already parsed these texts.
        /// </summary>
        private decimal LinChangRangQiuGaiLv(decimal fanJiangLv, string peiLv)
        {
            decimal peiLvValue= 0;
            decimal.TryParse(peiLv, out peiLvValue);
            decimal gaiLv=0;
            if (peiLvValue != 0.00m)
            {                
                gaiLv = fanJiangLv / peiLvValue;
            }
            return gaiLv;
        }
    }
}
