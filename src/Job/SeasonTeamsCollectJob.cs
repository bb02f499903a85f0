/*
 * Quartz job that, for one fixed tenant, reads every section with Normal status, downloads a
 * season script for each one, pulls the quoted season strings out of it and stores each string as
 * a new section-season record. Execute only wraps SectionSeasonsSpider with start and end logging.
 * The spider does all the work inside one unit of work and logs and swallows its own exceptions,
 * so an error in any section ends the whole loop without failing the Quartz trigger.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using Quartz;
using System.Text;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using QuaviNia.XTime.Common.ComponentModel;
using QuaviNia.XTime.Common.Helper.Net;
using QuaviNia.XTime.Enum;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Manager;
using QuaviNia.XTime.SportAnalyse.Tasks.Dtos;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Job
{
    /// <summary>
    /// DisallowConcurrentExecution makes Quartz hold back a new run of this job while the previous
    /// one is still executing, so the inserts of two runs never interleave.
    /// </summary>
    [Remark(Description = "运动分析-赛季球队采集")]
    [DisallowConcurrentExecution]
    public class SeasonTeamsCollectJob : IJob
    {
        private readonly ILogger<SeasonTeamsCollectJob> _logger;
        private readonly HtmlHelper _htmlHelper = new HtmlHelper();
        private readonly RegexHelper _regexHelper = new RegexHelper();
        private readonly ICurrentTenant _currentTenant;
        private readonly UnitOfWorkManager _unitOfWorkManager;
        private readonly ISectionsRepository _sectionsRepository;
        private readonly SectionSeasonsManager _sectionSeasonsManager;
        private readonly ISectionSeasonsRepository _sectionSeasonsRepository;
        /// <summary>
        /// Prefix removed from a section code to get the id used in the download address.
        /// </summary>
        private readonly string codePre = "ns";

        /// <summary>
        /// Tenant the spider switches to through ICurrentTenant before any repository call.
        /// </summary>
        private readonly Guid tenantId = Guid.Parse("3a11ac24-fd57-b29e-2e71-d6ce89c27caa");
        private readonly Guid siteId = Guid.Parse("3a11f32a-a2da-8f65-f933-7d1f94778e15");
        private readonly Guid channelId = Guid.Parse("3a1186a3-de55-f912-d9fa-d6cd91a602d1");

        public SeasonTeamsCollectJob(ILogger<SeasonTeamsCollectJob> logger,
            ICurrentTenant currentTenant,
            UnitOfWorkManager unitOfWorkManager,
            ISectionsRepository sectionsRepository,
            SectionSeasonsManager sectionSeasonsManager,
            ISectionSeasonsRepository sectionSeasonsRepository)
        {
            _logger = logger;
            _currentTenant = currentTenant;
            _unitOfWorkManager = unitOfWorkManager;
            _sectionsRepository = sectionsRepository;
            _sectionSeasonsManager = sectionSeasonsManager;
            _sectionSeasonsRepository = sectionSeasonsRepository;
        }

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                _logger.LogInformation("-----赛季球队采集处理开始！");
                await SectionSeasonsSpider();
                _logger.LogInformation("-----赛季球队采集处理结束！");
            }
            catch (Exception e)
            {
                // SectionSeasonsSpider catches and logs its own exceptions, so errors from inside
                // it never reach this handler.
                _logger.LogError(e, $"-----赛季球队采集处理错误！");
            }

            await Task.CompletedTask;
        }

        public async Task SectionSeasonsSpider()
        {
            _logger.LogInformation("-----CompaniesSpider");

            try
            {
                // The tenant is switched first so that ABP's multi-tenant data filter applies to
                // the section query below.
                _currentTenant.Change(tenantId);
                _logger.LogInformation("-----_currentTenant.Change(tenantId)");

                // requiresNew true starts a fresh unit of work, and each insert below passes
                // autoSave true, so rows are saved as they are inserted.
                using (_unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(), true))
                {
                    //数据库读取
                    var sections = await _sectionsRepository.GetListAsync(x => x.Status == Status.Normal);
                    // With no active sections nothing is downloaded.
                    if (!sections.Any())
                    {
                        return;
                    }

                    // Captures text between single quotes made only of digits, hyphens and
                    // underscores, e.g. the script text '2023-2024' yields 2023-2024. The lazy +?
                    // stops at the first closing quote.
                    string regex = @"'(?<text>[\d\-_]+?)'";

                    foreach (var section in sections)
                    {
                        _logger.LogInformation("-----foreach (var section in sections)");

                        // Replace removes every occurrence of the prefix, not just a leading one.
                        // For example, code ns36 gives id 36, which picks the per-section script
                        // file.
                        var id = section.Code.Replace(codePre, string.Empty);
                        string url = $"https://info.nowscore.com/jsData/LeagueSeason/sea{id}.js";

                        string html = _htmlHelper.GetHtmlString(url, Encoding.UTF8, 60000, string.Empty);
                        _logger.LogInformation("-----_htmlHelper.GetHtmlString");

                        // An empty or failed download skips only this section.
                        if (string.IsNullOrEmpty(html))
                        {
                            _logger.LogInformation("-----html为空:" + id);
                            continue;
                        }

                        var seasonList = _regexHelper.GetMachesList(html, regex, "text");
                        if (!seasonList.Any())
                        {
                            _logger.LogInformation("-----seasonList为空:" + id);
                            continue;
                        }

                        // Reverses the matched order, so seasons are created from the last match
                        // in the script to the first.
                        seasonList.Reverse();

                        foreach (var season in seasonList)
                        {
                            //采集数据创建
                            var model = await _sectionSeasonsManager.CreateAsync(section.Id, season, Status.Normal);
                            //采集数据保存
                            model = await _sectionSeasonsRepository.InsertAsync(model, true);
                        }
                    }

                    _logger.LogInformation("-----foreach 结束");
                }
            }
            catch (Exception e)
            {
                // Any error, even one in a single section, is logged here and stops the remaining
                // sections for this run.
                _logger.LogError(e, $"-----赛季球队采集处理异常！");
            }
        }
    }
}
