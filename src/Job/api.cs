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

        public async Task Execute(IJobExecutionContext context)
        {
            // Errors are logged and swallowed so Quartz always sees the run as completed.
            try
            {
                _logger.LogInformation($"-----单场比赛数据处理开始！");

                //获取参数配置
                var jobParam = context.JobDetail.JobDataMap["JobParam"].ToString();
                // Without JobParam the default arguments are used, including their default
                // TenantId.
                var args = new SectionProbabilityStatisticsDealArgs();
                if (!string.IsNullOrEmpty(jobParam))
                {
                    args = JsonHelper.Deserialize<SectionProbabilityStatisticsDealArgs>(jobParam);
                }


                // The tenant is switched before the unit of work starts, so the repositories
                // inside run against that tenant.
                _currentTenant.Change(args.TenantId);
                using (var uow = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(), true))
                {
                    await SectionProbabilityStatisticsDeal(args);
                    await uow.CompleteAsync();
                }

                _logger.LogInformation($"-----单场比赛数据处理结束！");
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"-----单场比赛数据处理错误！");
            }

            await Task.CompletedTask;
        }



        public async Task SectionProbabilityStatisticsDeal(SectionProbabilityStatisticsDealArgs input)
        {
            long startDateInt = 0;
            long endDataInt = 0;
            var now = DateTime.Now;
            // An unlisted TimeUnit leaves both bounds at 0, so only matches with StartDate 0 are
            // selected.
            switch (input.TimeUnit)
            {
                case Common.Enum.TimeUnit.Day:
                    // Dates are compared as yyyyMMddHHmm-style longs: the day number times 10000
                    // gives midnight, e.g. 20240315 becomes 202403150000. Because the end is also
                    // midnight today, matches later today fall outside the range.
                    startDateInt = long.Parse(now.AddDays(0 - input.Count).ToString("yyyyMMdd")) * 10000;
                    endDataInt = long.Parse(now.ToString("yyyyMMdd")) * 10000;
                    break;
                case Common.Enum.TimeUnit.Month:
                    startDateInt = long.Parse(now.AddMonths(0 - input.Count).ToString("yyyyMMdd")) * 10000;
                    endDataInt = long.Parse(now.ToString("yyyyMMdd")) * 10000;
                    break;
                case Common.Enum.TimeUnit.Week:
                    // A week is taken as Count times 7 days; Count 2 reaches back 14 days.
                    startDateInt = long.Parse(now.AddDays(0 - input.Count * 7).ToString("yyyyMMdd")) * 10000;
                    endDataInt = long.Parse(now.ToString("yyyyMMdd")) * 10000;
                    break;
                case Common.Enum.TimeUnit.Year:
                    startDateInt = long.Parse(now.AddYears(0 - input.Count).ToString("yyyyMMdd")) * 10000;
                    endDataInt = long.Parse(now.ToString("yyyyMMdd")) * 10000;
                    break;
            }

            var matches = await _matchesRepository.GetListAsync(x => x.StartDate >= startDateInt && x.StartDate <= endDataInt);

            // Returning here leaves the previous statistics in place when the period has no
            // matches, instead of clearing them.
            if (!matches.Any())
            {
                return;
            }

            //全部删除
            await _sectionProbabilityStatisticsRepository.DeleteDirectAsync(x => x.Id != Guid.Empty);


            var sectionIds = matches.Select(x => x.SectionId).Distinct().ToList();


            // Sections missing from the repository are skipped, so their matches appear in no
            // statistics row.
            var sections = await _sectionsRepository.GetListAsync(x => sectionIds.Contains(x.Id));

            // Result is read as a list of [playType, flag] pairs: an unset Result has none, and an
            // entry with fewer than two elements is not a pair and is not counted.
            List<List<int>> Pairs(string result) => string.IsNullOrEmpty(result) ? new() : JsonHelper.Deserialize<List<List<int>>>(result).Where(s => s.Count > 1).ToList();

            var createDtos = new List<SectionProbabilityStatisticsCreateRequestDto>();
            foreach (var section in sections)
            {
                // The counts below each rescan the whole match list and deserialize Result again,
                // so the cost grows with sections times matches.
                var matchesCount = matches.Count(x => x.SectionId == section.Id);

                // A malformed Result throws and aborts the whole run after the table was already
                // cleared. A match counts once per play type even if several pairs share that type.
                var countPlayType1 = matches.Count(x => x.SectionId == section.Id && Pairs(x.Result).FirstOrDefault(s => s[0] == 1) != null);
                // The recommend counts for each play type exclude pairs whose flag is -1, but they
                // are computed and never written to the DTO below.
                var recommendCountPlayType1 = matches.Count(x => x.SectionId == section.Id && Pairs(x.Result).FirstOrDefault(s => s[0] == 1 && s[1] != -1) != null);
                // Only a flag of exactly 1 counts as a hit; any other value besides -1 counts as
                // predicted but not right.
                var rightCountPlayType1 = matches.Count(x => x.SectionId == section.Id && Pairs(x.Result).FirstOrDefault(s => s[0] == 1 && s[1] == 1) != null);

                var countPlayType2 = matches.Count(x => x.SectionId == section.Id && Pairs(x.Result).FirstOrDefault(s => s[0] == 2) != null);
                var recommendCountPlayType2 = matches.Count(x => x.SectionId == section.Id && Pairs(x.Result).FirstOrDefault(s => s[0] == 2 && s[1] != -1) != null);
                var rightCountPlayType2 = matches.Count(x => x.SectionId == section.Id && Pairs(x.Result).FirstOrDefault(s => s[0] == 2 && s[1] == 1) != null);

                var countPlayType3 = matches.Count(x => x.SectionId == section.Id && Pairs(x.Result).FirstOrDefault(s => s[0] == 3) != null);
                var recommendCountPlayType3 = matches.Count(x => x.SectionId == section.Id && Pairs(x.Result).FirstOrDefault(s => s[0] == 3 && s[1] != -1) != null);
                var rightCountPlayType3 = matches.Count(x => x.SectionId == section.Id && Pairs(x.Result).FirstOrDefault(s => s[0] == 3 && s[1] == 1) != null);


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

            await _sectionProbabilityStatisticsAdminAppService.InsertManyAsync(createDtos);
        }
    }

    /// <summary>
    /// 运动分析-赛事采集
    /// </summary>
    [Remark(Description = "运动分析-赛事采集")]
    [DisallowConcurrentExecution]
    public class SectionsCollectJob : IJob
    {
        private readonly ILogger<SectionsCollectJob> _logger;
        private readonly ICurrentTenant _currentTenant;
        private readonly UnitOfWorkManager _unitOfWorkManager;
        private readonly IRegionsRepository _regionsRepository;
        private readonly SectionsManager _sectionsManager;
        private readonly ISectionsRepository _sectionsRepository;
        private readonly Common.Helper.Net.HtmlHelper _htmlHelper = new();
        private readonly RegexHelper _regexHelper = new();
        private SectionsCollectJobRequestDto? args = new();


        public SectionsCollectJob(ILogger<SectionsCollectJob> logger,
            ICurrentTenant currentTenant,
            UnitOfWorkManager unitOfWorkManager,
            IRegionsRepository regionsRepository,
            SectionsManager sectionsManager,
            ISectionsRepository sectionsRepository)
        {
            _logger = logger;
            _currentTenant = currentTenant;
            _unitOfWorkManager = unitOfWorkManager;
            _regionsRepository = regionsRepository;
            _sectionsManager = sectionsManager;
            _sectionsRepository = sectionsRepository;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                var jobName = context.JobDetail.Key.Name;

                //获取参数
                var tenantId = Guid.Empty;

                // A missing or unparsable TenantId leaves Guid.Empty, which ends the run below
                // without collecting.
                if (Guid.TryParse(context.MergedJobDataMap.GetString("TenantId"), out Guid tId))
                {
                    tenantId = tId;
                }

                if (tenantId == Guid.Empty)
                {
                    _logger.LogInformation($"-----租户ID无效！");
                    return;
                }

                _currentTenant.Change(tenantId);

                _logger.LogInformation($"-----捷报赛事采集开始！任务名称：{jobName}");

                //获取参数配置
                var jobParam = context.JobDetail.JobDataMap["JobParam"].ToString();
                // args keeps its field value when JobParam is empty; a JobParam of the JSON null
                // literal yields null and is rejected next.
                if (!string.IsNullOrEmpty(jobParam))
                {
                    args = JsonHelper.Deserialize<SectionsCollectJobRequestDto>(jobParam);
                }

                if (args == null)
                {
                    _logger.LogInformation($"-----参数无效！");
                    return;
                }

                await SectionsSpider();

                _logger.LogInformation($"-----捷报赛事采集结束！");
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"-----捷报赛事采集错误！");
            }

            await Task.CompletedTask;
        }

        public async Task SectionsSpider()
        {
            try
            {
                using (_unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(), true))
                {
                    var regions = await _regionsRepository.GetListAsync(x => x.Layer == 2 && x.Status == XTime.Enum.Status.Display);
                    // Regions with a higher Sort are fetched first.
                    regions = regions.OrderByDescending(x => x.Sort).ToList();
                    // Groups: type is the page name before .aspx, id the numeric sID, season the
                    // season text and text the display name; the list below asks for them as id,
                    // season, text, type, so indexes 0 to 3 follow that order.
                    var sectionRegex = @"class=""gameItem""[\s]*href=""(?<type>.*?)\.aspx\?sID=(?<id>[\d]+)&season=(?<season>.*?)"">(?<text>.*?)<i></i></a>";

                    foreach (var region in regions)
                    {
                        // CodePre is removed from the region code to get the site's sid; section
                        // codes get it added back, so stored codes keep the prefix.
                        var url = $"https://m.nowscore.com/info/SclassList.aspx?sid={(args.CodePre == "" ? region.Code : region.Code.Replace(args.CodePre, ""))}";
                        // Sixty second timeout per region page; an empty page skips that region
                        // only.
                        var html = _htmlHelper.GetHtmlString(url, Encoding.UTF8, 60 * 1000);
                        if (string.IsNullOrEmpty(html))
                        {
                            _logger.LogInformation($"-----html为空");
                            continue;
                        }
                        _logger.LogInformation($"-----html:{html}");
                        var sectionList = _regexHelper.GetMachesList(html, sectionRegex, new List<string>() { "id", "season", "text", "type" });
                        if (!sectionList.Any())
                        {
                            _logger.LogInformation($"-----sectionList为空");
                        }
                        _logger.LogInformation($"-----sectionList:{JsonHelper.SerializeObject(sectionList)}");

                        // New sections in a region get descending sort values starting at 1000, so
                        // earlier entries on the page sort higher. The counter resets for each
                        // region and falls by one only when a section is inserted.
                        var step = 1000;
                        foreach (var section in sectionList)
                        {
                            try
                            {
                                _logger.LogInformation($"-----section: {JsonHelper.SerializeObject(section)}");
                                var type = SectionType.League;
                                // Page names other than cupmatch and standings, compared
                                // case-insensitively, are stored as League.
                                if (section[3].ToLower() == "cupmatch")
                                {
                                    type = SectionType.Cup;
                                }
                                else if (section[3].ToLower() == "standings")
                                {
                                    type = SectionType.MatchGroup;
                                }

                                var code = $"{args.CodePre}{section[0]}";
                                // A section whose prefixed code already exists is left unchanged,
                                // so names and types of existing sections are never refreshed.
                                var model = await _sectionsRepository.FirstOrDefaultAsync(x => x.Code == code);
                                if (model != null)
                                {
                                    continue;
                                }
                                model = await _sectionsManager.CreateAsync(region.Id, null, section[2], section[2], code, string.Empty, string.Empty, type, string.Empty, XTime.Enum.Status.Display, false, 0, step, false, "");

                                // Each insert is saved at once, so sections added before a later
                                // failure stay stored.
                                model = await _sectionsRepository.InsertAsync(model, true);

                                step--;

                                _logger.LogInformation($"-----添加成功：model: {JsonHelper.SerializeObject(model)}");
                            }
                            catch (Exception ex)
                            {
                                // A failing section is logged and skipped, so the rest of the page
                                // is still processed.
                                _logger.LogInformation($"-----sectionList add error: {JsonHelper.SerializeObject(ex)}");
                            }

                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"-----捷报赛事采集异常！");
            }
        }
    }
}
