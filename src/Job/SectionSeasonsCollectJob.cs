/*
 * A Quartz job that, under one fixed tenant, walks every enabled section, downloads a remote
 * script listing that section's seasons and stores any season not yet recorded. Season strings are
 * pulled from the script by a regex. Before the seasons are saved, a section with no subtitle is
 * filled in from the newest season's result script, along with a downloaded icon. All section work
 * runs in one unit of work. Failures are logged rather than rethrown, at the job level, the
 * section-loop level and the per-season level.
 */
using Microsoft.Extensions.Logging;
using Quartz;
using Soda.Http.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.DependencyInjection;
using QuaviNia.XTime.Common.Helper.Net;
using QuaviNia.XTime.Enum;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Manager;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using QuaviNia.XTime.Common.ComponentModel;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Job;

/// <summary>
/// 赛季采集
/// </summary>
[Remark(Description = "运动分析-赛季采集")]
[DisallowConcurrentExecution]
public class SectionSeasonsCollectJob : IJob
{
    private readonly ILogger<SectionSeasonsCollectJob> _logger;
    /// <summary>
    /// These helpers are created here rather than injected, and every section uses them for HTTP
    /// fetches and regex extraction.
    /// </summary>
    private readonly HtmlHelper _htmlHelper = new HtmlHelper();
    private readonly RegexHelper _regexHelper = new RegexHelper();

    private readonly ICurrentTenant _currentTenant;
    private readonly UnitOfWorkManager _unitOfWorkManager;
    private readonly ISectionsRepository _sectionsRepository;
    private readonly SectionSeasonsManager _sectionSeasonsManager;
    private readonly ISectionSeasonsRepository _sectionSeasonsRepository;

    /// <summary>
    /// Stripped from a section's Code to get the id used in remote URLs. For example, "ns36"
    /// becomes "36". Replace removes every occurrence, not just a leading one.
    /// </summary>
    private readonly string codePre = "ns";
    /// <summary>
    /// The tenant the job switches to before querying, so repository calls are scoped to it.
    /// </summary>
    private readonly System.Guid tenantId = System.Guid.Parse("3a11ac24-fd57-b29e-2e71-d6ce89c27caa");
    private readonly System.Guid siteId = System.Guid.Parse("3a11f32a-a2da-8f65-f933-7d1f94778e15");
    private readonly System.Guid channelId = System.Guid.Parse("3a1186a3-de55-f912-d9fa-d6cd91a602d1");

    public SectionSeasonsCollectJob(
        ILogger<SectionSeasonsCollectJob> logger,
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

    ///<inheritdoc/>
    public async Task Execute(IJobExecutionContext context)
    {
        // Everything is caught and logged, so an exception never escapes to the Quartz scheduler.
        try
        {
            _logger.LogInformation("-----赛季采集处理开始！");

            await SectionSeasonsSpider();

            _logger.LogInformation("-----赛季采集处理结束！");
        }
        catch (Exception e)
        {
            _logger.LogError(e, "-----赛季采集处理错误！");
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// 赛季采集
    /// </summary>
    /// <returns></returns>
    public async Task SectionSeasonsSpider()
    {
        _logger.LogInformation("-----CompaniesSpider");
        try
        {
            // 1.获取赛事
            _currentTenant.Change(tenantId);
            _logger.LogInformation("-----_currentTenant.Change(tenantId)");

            // The second argument asks for a new unit of work instead of joining an ambient one.
            // Reads, inserts and updates below share it.
            using (var unitOfWork = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(), true))
            {
                var sections = await _sectionsRepository.GetListAsync(x => x.Status == Status.Enable);
                if (sections.Any())
                {
                    // Captures single-quoted runs of digits, hyphens and underscores, matching
                    // lazily. For example, '2023-2024' yields 2023-2024.
                    string regex = @"'(?<text>[\d\-_]+?)'";
                    foreach (var section in sections)
                    {
                        _logger.LogInformation("-----foreach (var section in sections)");
                        // The section id here must match what SectionUpdate derives, because both
                        // build URLs from it.
                        var id = section.Code.Replace(codePre, string.Empty);
                        var url = "https://info.nowscore.com/jsData/LeagueSeason/sea" + id + ".js";
                        var html = _htmlHelper.GetHtmlString(url);
                        _logger.LogInformation("-----_htmlHelper.GetHtmlString");
                        // A section whose season script is missing or empty is skipped, and the
                        // loop moves on.
                        if (string.IsNullOrEmpty(html))
                        {
                            _logger.LogInformation("-----html为空:" + id);
                            continue;
                        }
                        // Matches come back in the order they appear in the script, which puts the
                        // newest season first.
                        var seasonList = _regexHelper.GetMachesList(html, regex);
                        if (!seasonList.Any())
                        {
                            _logger.LogInformation("-----seasonList为空:" + id);
                            continue;
                        }
                        //1、从最新赛季到最初赛季
                        await SectionUpdate(section, seasonList);
                        // The list is reversed only after SectionUpdate, because SectionUpdate
                        // reads seasonList[0] as the newest season.
                        seasonList.Reverse();
                        //2、从最初赛季到最新赛季
                        foreach (var season in seasonList)
                        {
                            // A failure on one season is logged, so the remaining seasons and
                            // sections still get processed.
                            try
                            {
                                _logger.LogInformation("-----season start:" + season);
                                {
                                    // Looks for an existing row for this section and season, so
                                    // rerunning the job adds only seasons it hasn't stored yet.
                                    var model = await _sectionSeasonsRepository.FirstOrDefaultAsync(x => x.SectionId == section.Id && x.Season == season);
                                    if (model != null)
                                        continue;
                                    model = await _sectionSeasonsManager.CreateAsync(section.Id, season, Status.Enable);
                                    // Autosave writes the row right away, so a later failure on
                                    // another season does not lose it.
                                    model = await _sectionSeasonsRepository.InsertAsync(model, true);
                                }
                                _logger.LogInformation("-----season end:" + season);
                            }
                            catch (Exception e)
                            {
                                _logger.LogError(e, "-----保存赛季错误！");
                            }
                        }
                    }
                    _logger.LogInformation("-----foreach 结束");
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "-----赛季采集处理异常！");
        }
    }

    /// <summary>
    /// Runs only while the section has no subtitle. Once a subtitle is saved, later runs skip all
    /// of these remote fetches.
    /// </summary>
    private async Task SectionUpdate(Sections section, List<string> seasonList)
    {
        if (string.IsNullOrEmpty(section.SubTitle) && seasonList.Any())
        {
            var id = section.Code.Replace(codePre, string.Empty);
            // The version query uses the current hour in yyyyMMddHH form, so the URL changes once
            // per hour.
            var seUrl = $"https://info.nowscore.com/jsData/matchResult/{seasonList[0]}/c{id}.js?version={DateTime.Now.ToString("yyyyMMddHH")}";
            var seHtml = _htmlHelper.GetHtmlString(seUrl, System.Text.Encoding.UTF8, timeOut: 1 * 60 * 1000);
            if (string.IsNullOrEmpty(seHtml))
            {
                // If the "c"-prefixed result file is empty, the "s"-prefixed file for the same
                // season is tried instead.
                seUrl = $"https://info.nowscore.com/jsData/matchResult/{seasonList[0]}/s{id}.js?version={DateTime.Now.ToString("yyyyMMddHH")}";
                seHtml = _htmlHelper.GetHtmlString(seUrl, System.Text.Encoding.UTF8, timeOut: 1 * 60 * 1000);
            }
            if (!string.IsNullOrEmpty(seHtml))
            {
                // Captures the array literal assigned to arrCup, lazily up to the first "];", so
                // that it can be parsed as JSON.
                string seRegex = @"arrCup[\s]*=[\s]*(?<text>\[.*?]);";
                var ses = _regexHelper.GetMaches(seHtml, seRegex);
                if (!string.IsNullOrEmpty(ses))
                {
                    // The array's elements are read by position: element 4 becomes the subtitle
                    // and element 8 names the icon image file.
                    var sectionDatas = JsonHelper.Deserialize<List<object>>(ses);
                    if (sectionDatas.Any())
                    {
                        section.ChangeSubTitle(sectionDatas[4].ToString());
                        if (sectionDatas[8] != null)
                        {
                            var ico = "https://info.nowscore.com/Image/" + sectionDatas[8].ToString();
                            _logger.LogInformation("---------ico:" + ico);
                            // Saves the icon under a "sections" folder in the application base
                            // directory, using a fresh GUID as the file name.
                            var icoPath = ico.Url().DownloadAndReturn(AppContext.BaseDirectory + "/sections", Guid.NewGuid().ToString());
                            if (!string.IsNullOrEmpty(icoPath))
                            {
                                _logger.LogInformation("---------icoPath:" + icoPath);
                                // Removes the base-directory part of the saved path, so the stored
                                // icon path is relative to the application.
                                icoPath = icoPath.Replace(AppContext.BaseDirectory, string.Empty);
                                _logger.LogInformation("---------icoPath Replace:" + icoPath);
                            }
                            else
                            {
                                // When the download fails, the section's icon is set to empty
                                // instead of keeping a value.
                                icoPath = string.Empty;
                                _logger.LogInformation("---------icoPath Empty");
                            }
                            section.ChangeICO(icoPath);
                        }
                        // Persists the subtitle, and the icon when one was handled, immediately
                        // through autosave within the surrounding unit of work.
                        section = await _sectionsRepository.UpdateAsync(section, true);
                    }
                }
            }
        }
    }

}
