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
