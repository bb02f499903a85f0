/*
 * A Quartz job that scrapes basketball regions and competitions from a remote site's JavaScript
 * data and stores them as region and section entities under one fixed tenant and sport. Execute
 * runs SectionsSpider. SectionsSpider reads a menu data file, splits it into four top-level area
 * arrays and finds or creates a region for each country block. For each new competition it then
 * fetches a detail page, follows that page to a match-result script and extracts a title, color
 * and logo path. DnlowndClientImage downloads the logo before the section is inserted. Existing
 * section codes are skipped, so reruns only add new competitions.
 */
using Microsoft.Extensions.Logging;
using Quartz;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using QuaviNia.XTime.Common.ComponentModel;
using QuaviNia.XTime.Common.Helper.Net;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Manager;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Job.Basketball
{
    [Remark(Description = "运动分析-篮球赛事采集")]
    [DisallowConcurrentExecution]
    public class SectionsCollectJob : IJob
    {
        private readonly ILogger<SectionsCollectJob> _logger;
        private readonly ICurrentTenant _currentTenant;
        private readonly UnitOfWorkManager _unitOfWorkManager;
        private readonly IRegionsRepository _regionsRepository;
        private readonly SectionsManager _sectionsManager;
        private readonly ISectionsRepository _sectionsRepository;
        private readonly RegionsManager _regionsManager;

        private readonly HtmlHelper _htmlHelper = new();
        private readonly RegexHelper _regexHelper = new();

        /// <summary>
        /// Prefixed to remote ids to build region and section codes; for example, remote
        /// competition id 5 becomes code "tt5".
        /// </summary>
        private readonly string codePre = "tt";
        /// <summary>
        /// Every repository lookup and insert below is scoped to these two fixed ids.
        /// </summary>
        private readonly Guid tenantId = Guid.Parse("3a11ac24-fd57-b29e-2e71-d6ce89c27caa");
        private readonly Guid sportId = Guid.Parse("3a115323-cc33-2a6f-0364-d1d0c2233533");

        //赛事地区列表
        private readonly string countryRegex = "\\[\"(?<name>.*?)\",\".*?\",\"(?<code>.*?)\",[\\d]+,\\[\\[";

        //赛事列表
        private readonly string sectionRegex = "(?<id>[\\d]+),\"(?<name>.*?)\",\".*?\",\"(?<code>.*?)\",(?<type>[-\\d]+)";

        //赛事列表
        private readonly string sectionsRegex = "\\[\\[(?<text>.*?)]]]";

        //赛事详情链接
        private readonly string sectionJsRegex = "src=\"(?<text>/jsData/matchResult/.*?)\"";

        //赛事详情-赛事图标
        private readonly string sectionDetailRegex = "=[\\s]*\\[(?<id>[\\d]+),'(?<title>.*?)','.*?','.*?','.*?','(?<color>#.*?)','(?<logo>/files/.*?)','(?<subTitle>.*?)','.*?','.*?',[-\\d]+(,'.*?')*]";

        public SectionsCollectJob(
        ILogger<SectionsCollectJob> logger,
        ICurrentTenant currentTenant,
        UnitOfWorkManager unitOfWorkManager,
        IRegionsRepository regionsRepository,
        SectionsManager sectionsManager,
        ISectionsRepository sectionsRepository,
        RegionsManager regionsManager)
        {
            _logger = logger;
            _currentTenant = currentTenant;
            _unitOfWorkManager = unitOfWorkManager;
            _regionsRepository = regionsRepository;
            _sectionsManager = sectionsManager;
            _sectionsRepository = sectionsRepository;
            _regionsManager = regionsManager;
        }

        /// <summary>
        /// Errors are logged and not rethrown, so Quartz records every run as finished.
        /// </summary>
        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                _logger.LogInformation("-----篮球赛事采集开始！");

                await SectionsSpider();

                _logger.LogInformation("-----篮球赛事采集结束！");
            }
            catch (Exception e)
            {
                _logger.LogError(e, "-----篮球赛事采集错误！");
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// Walks the remote data top-down (area, country, competition) and issues one HTTP request
        /// per step, so a single run makes several requests for each new competition.
        /// </summary>
        public async Task SectionsSpider()
        {
            try
            {
                // The tenant is switched before the unit of work begins so queries and inserts run
                // under the fixed tenant.
                _currentTenant.Change(tenantId);
                // The second argument asks for a new unit of work instead of joining an ambient
                // one.
                using (var uow = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(), true))
                {
                    string url = "https://nba.titan007.com/jsData/leftData/leftData.js";
                    var response = Soda.Http.Core.QSodaHttp.Url(url).GetHttpResponseMessage();
                    // The body is read by blocking on Result; an empty body ends the run with no
                    // changes.
                    var html = response.Content.ReadAsStringAsync().Result;
                    if (string.IsNullOrEmpty(html))
                    {
                        return;
                    }
                    // Captures the right-hand side of each arrArea[n] = ...; assignment. Exactly
                    // four are required because they are paired by position with the titles at the
                    // next step.
                    var textList = _regexHelper.GetMachesList(html, "arrArea\\[[\\d]+\\][\\s]*=[\\s]*(?<text>.*?);", "text");
                    if (textList == null || textList.Count != 4)
                    {
                        Console.WriteLine($"-----正则未得到地区信息:{html}");
                        return;
                    }

                    // The order of these titles must match the order of the arrArea assignments,
                    // because i maps the first array to the first title, the second to the second,
                    // and so on.
                    var layer1Regions = new List<string> { "欧洲", "美洲", "亚洲", "国际" };
                    var i = 0;
                    foreach (var text in textList)
                    {
                        Console.WriteLine($"开始处理1:{(text)}");
                        var layer1Title = layer1Regions[i++];
                        // Single quotes become double quotes so the block and country patterns,
                        // written for double-quoted strings, match either quoting style.
                        var newText = text.Replace("'", "\"");
                        var countryBlocks = _regexHelper.GetMachesList(newText, "(?<text>\\[\".*?\",\".*?\",\".*?\",[\\d]+,.*?]]]),", "text");
                        if (!countryBlocks.Any())
                        {
                            Console.WriteLine($"!countryBlocks.Any():{newText}");
                            continue;
                        }
                        // The top-level region is looked up by title. If it is null, new countries
                        // get no parent and layer 1.
                        var layer1Region = await _regionsRepository.FirstOrDefaultAsync(x => x.SportId == sportId && x.Title == layer1Title);
                        foreach (var countryBlock in countryBlocks)
                        {
                            Console.WriteLine($"开始处理2:{(countryBlock)}");
                            // Groups come back in list order, so country[0][0] is the name and
                            // country[0][1] is the code.
                            var country = _regexHelper.GetMachesList(countryBlock, countryRegex, new List<string> { "name", "code" });
                            if (!country.Any() && country.Count != 1)
                            {
                                Console.WriteLine($"!country.Any()&&country.Count!=1:{countryBlock}");
                                continue;
                            }

                            // Existing countries are matched by title within the sport, not by
                            // code, and are created only when absent.
                            var region = await _regionsRepository.FirstOrDefaultAsync(x => x.SportId == sportId && x.Title == country[0][0]);
                            if (region == null)
                            {
                                // Layer is the parent's layer plus one, or 1 with no parent: a
                                // parent at layer 1 gives layer 2. The code is codePre plus the
                                // captured code.
                                region = await _regionsManager.CreateAsync(sportId, layer1Region?.Id, layer1Region == null ? 1 : layer1Region.Layer + 1, country[0][0],
                            codePre + country[0][1], string.Empty, string.Empty, string.Empty, XTime.Enum.Status.Enabled, 0);
                                // autoSave true flushes the insert immediately instead of waiting
                                // for the unit of work.
                                region = await _regionsRepository.InsertAsync(region, true);
                            }
                            // Takes the text between the first [[ and the following ]]], which
                            // holds this country's competition entries.
                            var sectionText = _regexHelper.GetMaches(countryBlock, sectionsRegex, "text");
                            if (string.IsNullOrEmpty(sectionText))
                            {
                                Console.WriteLine($"string.IsNullOrEmpty(sectionText):{countryBlock}");
                                continue;
                            }
                            // Each entry yields four strings in group order: remote id, name, code
                            // and numeric type.
                            var sectionList = _regexHelper.GetMachesList(sectionText, sectionRegex, new List<string> { "id", "name", "code", "type" });
                            foreach (var texts in sectionList)
                            {
                                Console.WriteLine($"开始处理3:{JsonHelper.SerializeObject(texts)}");
                                var code = codePre + texts[0];

                                // Codes are compared in lower case, so "TT5" and "tt5" count as
                                // the same competition. A match means it is skipped, never
                                // updated.
                                var section = await _sectionsRepository.FirstOrDefaultAsync(x => x.SportId == sportId && x.Code.ToLower() == code.ToLower());
                                if (section != null)
                                {
                                    Console.WriteLine($"{code}已经采集");
                                    continue;
                                }

                                var regionTypeName = string.Empty;
                                var sectionType = SectionType.None;

                                // Type -1 maps to a cup and its cupmatch page. Types 1, 2 and 3
                                // are leagues whose pages are normal, playoffs and preseason. Any
                                // other type leaves the page name empty and is skipped below.
                                switch (texts[3])
                                {
                                    case "-1":
                                        //联赛详情链接
                                        regionTypeName = "cupmatch";
                                        sectionType = SectionType.Cup;
                                        break;
                                    case "1":
                                        //联赛详情链接
                                        regionTypeName = "normal";
                                        sectionType = SectionType.League;
                                        break;
                                    case "2":
                                        //联赛详情链接
                                        regionTypeName = "playoffs";
                                        sectionType = SectionType.League;
                                        break;
                                    case "3":
                                        //联赛详情链接
                                        regionTypeName = "preseason";
                                        sectionType = SectionType.League;
                                        break;
                                }
                                if (string.IsNullOrEmpty(regionTypeName))
                                {
                                    Console.WriteLine($"string.IsNullOrEmpty(regionTypeName):{JsonHelper.SerializeObject(texts)}");
                                    continue;
                                }

                                // The detail page address combines the page name chosen above with
                                // the remote competition id.
                                var regionDetailUrl = $"https://nba.titan007.com/cn/{regionTypeName}.aspx?SclassID={texts[0]}";
                                var regionDetaiResponse = Soda.Http.Core.QSodaHttp.Url(regionDetailUrl).GetHttpResponseMessage();
                                var regionDetaiHtml = regionDetaiResponse.Content.ReadAsStringAsync().Result;
                                if (string.IsNullOrEmpty(regionDetaiHtml))
                                {
                                    Console.WriteLine($"string.IsNullOrEmpty(regionDetaiHtml):{regionDetailUrl}");
                                    continue;
                                }
                                // The detail page only references the data script by a
                                // site-relative path under /jsData/matchResult/, so the site root
                                // is prepended before fetching it.
                                var jsUrl = _regexHelper.GetMaches(regionDetaiHtml, sectionJsRegex, "text");
                                if (string.IsNullOrEmpty(jsUrl))
                                {
                                    Console.WriteLine($"string.IsNullOrEmpty(jsUrl):{regionDetaiHtml}");
                                    continue;
                                }
                                jsUrl = $"https://nba.titan007.com{jsUrl}";
                                var jsHtmlResponse = Soda.Http.Core.QSodaHttp.Url(jsUrl).GetHttpResponseMessage();
                                var jsHtml = jsHtmlResponse.Content.ReadAsStringAsync().Result;
                                if (string.IsNullOrEmpty(jsHtml))
                                {
                                    Console.WriteLine($"string.IsNullOrEmpty(jsHtml):{jsUrl}");
                                    continue;
                                }
                                // Captures from the script's array literal: index 0 id, 1 title, 2
                                // color, 3 logo path, 4 subtitle. Exactly one match is accepted;
                                // none or several skip the competition.
                                var logos = _regexHelper.GetMachesList(jsHtml, sectionDetailRegex,
                                    new List<string> { "id", "title", "color", "logo", "subTitle" });
                                if (!logos.Any() || logos.Count != 1)
                                {
                                    Console.WriteLine($"!logos.Any()|| logos.Count != 1:{jsHtml}");
                                    continue;
                                }

                                //发起链接爬取图片并保存
                                var logo = await DnlowndClientImage(logos[0][3], regionDetailUrl);
                                // Passes the region id, the script title, the menu name, the
                                // prefixed code, the logo path twice, the mapped type, and the
                                // color as the last argument.
                                section = await _sectionsManager.CreateAsync(region.Id, null, logos[0][1], texts[1], code, logo, logo, sectionType,
                                    string.Empty, XTime.Enum.Status.Enabled, false, 0, 0, true, logos[0][2]);
                                // Saved immediately, so a later failure in the loop does not hold
                                // back sections already inserted through this call.
                                section = await _sectionsRepository.InsertAsync(section, true);
                                Console.WriteLine($"结束处理3:{JsonHelper.SerializeObject(texts)}");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends the remaining traversal and is logged here, so Execute's own
                // catch only sees failures outside this block.
                _logger.LogError(e, "-----合单状态处理异常！");
            }
        }

        /// <summary>
        /// Downloads a site-relative image path from the site root, sending the detail page as
        /// referer. The file goes into a sections folder under the application base directory with
        /// a new Guid as its name. Returns the path relative to that directory, or an empty string.
        /// </summary>
        public async Task<string> DnlowndClientImage(string url, string refer)
        {
            var ico = $"https://nba.titan007.com{url}";
            _logger.LogInformation($"---------ico:{ico}");
            var icoPath = Soda.Http.Core.QSodaHttp.Url(ico)
                       .Header("referer", refer)
                       .DownloadAndReturn($"{AppContext.BaseDirectory}/sections", Guid.NewGuid().ToString());

            if (!string.IsNullOrEmpty(icoPath))
            {
                _logger.LogInformation($"---------icoPath:{icoPath}");
                // Strips the base directory prefix. For example, with base /app/ a returned
                // /app//sections/x gives /sections/x.
                icoPath = icoPath.Replace(AppContext.BaseDirectory, string.Empty);
                _logger.LogInformation($"---------icoPath Replace:{icoPath}");

            }
            else
            {
                // A null download result becomes empty, so callers always get a non-null string to
                // store as the logo.
                icoPath = string.Empty;
                _logger.LogInformation($"---------icoPath Empty");
            }

            return icoPath;
        }
    }
}
