/*
 * Collects basketball bookmaker company lists from three remote pages and records any new ones
 * locally. Quartz runs Execute, which calls three spider methods in a fixed sequence. Each spider
 * switches to a fixed tenant, opens its own new unit of work, downloads one page and pulls id/name
 * pairs out of it with a regex. Each id becomes a code built from the shared prefix, a play-type
 * tag and the id. A company is inserted only when none with that sport, play type and code exists,
 * and a source-site mapping pointing at it is then added if absent.
 */
using Quartz;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using QuaviNia.XTime.Common.ComponentModel;
using QuaviNia.XTime.Common.Helper.Net;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Manager;
using Microsoft.Extensions.Logging;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Job.Basketball
{
    /// <summary>
    /// Quartz will not start a second run of this job while one is still running, so two runs
    /// cannot both pass the duplicate checks and insert the same code.
    /// </summary>
    [RemarkAttribute(Description = "运动分析-篮球比赛公司采集")]
    [DisallowConcurrentExecution]
    public class CompaniesCollectJob : IJob
    {
        private readonly ILogger<CompaniesCollectJob> _logger;      
        private readonly ICurrentTenant _currentTenant;
        private readonly UnitOfWorkManager _unitOfWorkManager;

        private readonly SourceSiteCompaniesManager _sourceSiteCompaniesManager;
        private readonly ISourceSiteCompaniesRepository _sourceSiteCompaniesRepository;

        private CompaniesManager _companiesManager;
        private ICompaniesRepository _companiesRepository;
 

        private readonly HtmlHelper _htmlHelper = new HtmlHelper();
        private readonly RegexHelper _regexHelper = new RegexHelper();


        /// <summary>
        /// Prefix shared by every generated code; the tag after it keeps the three play types'
        /// codes apart even when the remote ids coincide.
        /// </summary>
        private readonly string codePreBasketball = "ttb";        


        /// <summary>
        /// Fixed identifiers: every spider switches to this tenant, sportId scopes both duplicate
        /// lookups and new records, and sourceSiteId tags each mapping row.
        /// </summary>
        private readonly Guid tenantId = Guid.Parse("3a11ac24-fd57-b29e-2e71-d6ce89c27caa");
        private readonly Guid siteId = Guid.Parse("3a11f32a-a2da-8f65-f933-7d1f94778e15");
        private readonly Guid channelId = Guid.Parse("3a1186a3-de55-f912-d9fa-d6cd91a602d1");
        private readonly Guid sportId = Guid.Parse("3a115323-cc33-2a6f-0364-d1d0c2233533");
        private readonly Guid sourceSiteId = Guid.Parse("bdb13197-0df8-11f0-a0db-00163e156873");



        public CompaniesCollectJob(ILogger<CompaniesCollectJob> logger,   ICurrentTenant currentTenant,
            UnitOfWorkManager unitOfWorkManager, SourceSiteCompaniesManager sourceSiteCompaniesManager,
            ISourceSiteCompaniesRepository sourceSiteCompaniesRepository,
            CompaniesManager companiesManager, ICompaniesRepository companiesRepository)
        {
            _logger = logger;
            _currentTenant = currentTenant;
            _unitOfWorkManager = unitOfWorkManager;
            _sourceSiteCompaniesManager = sourceSiteCompaniesManager;
            _sourceSiteCompaniesRepository = sourceSiteCompaniesRepository;
            _companiesManager = companiesManager;
            _companiesRepository = companiesRepository;

        }
        /// <summary>
        /// Each spider catches and logs its own exceptions, so a failure in the handicap page still
        /// lets the totals and 1x2 spiders run; this outer catch only sees errors escaping the log
        /// calls or the spiders' own catch blocks.
        /// </summary>
        public async System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            try
            {                
                _logger.LogInformation("-----篮球比赛公司采集处理开始！");

                await CompaniesLinChangRangQiuSpider();

                await CompaniesLinChangJinQiuSpider();

                await CompaniesLinChangShengPingFuSpider();
              
                _logger.LogInformation("-----篮球比赛公司采集处理结束！");
            }
            catch (Exception e)
            {
                _logger.LogError(e, "-----篮球比赛公司采集处理错误！");


            }

            await Task.CompletedTask;
        }


        public async Task CompaniesLinChangRangQiuSpider()
        {
            try
            {
                // The tenant switch must happen before the unit of work and repository queries so
                // that lookups and inserts land in this tenant's data.
                _currentTenant.Change(tenantId);
                // requiresNew gives this spider a unit of work separate from any ambient one, so
                // its inserts are committed or dropped independently of the other two spiders.
                using (var uow = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(), requiresNew: true))
                {
                    var url = "https://nba.titan007.com/odds/AsianOdds_n.aspx?id=597531&l=0";

                    using var response = Soda.Http.Core.QSodaHttp.Url(url).GetHttpResponseMessage();

                    // Makes the code-page encodings available so ReadAsStringAsync can decode a
                    // response whose declared charset is not built into .NET Core; it has to run
                    // before the read below.
                    Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

                    var html = response.Content.ReadAsStringAsync().Result;

                    // Returning here skips CompleteAsync, but nothing has been inserted yet, so
                    // nothing is lost.
                    if (string.IsNullOrEmpty(html)) return;

                    //获取公司列表
                    var companyRegex = "<td\\s*>\\s*(?<name>[^<]*?)\\s*</td>\\s*<td><span\\s[^>]*?companyID=['\"](?<id>\\d+)['\"][^>]*>";

                    // Each match yields a list whose index 0 is used as the company id and index 1
                    // as its display name. For a cell holding a name followed by a span with
                    // companyID='8', the id is 8.
                    var compaies = _regexHelper.GetMachesList(html, companyRegex, new List<string> { "id", "name" }, false);

                    if (!compaies.Any()) return;

                    PlayType type = PlayType.BasketballRangQiu;
                    foreach (var company in compaies)
                    {
                        // With the shared prefix "ttb", remote id 8 becomes "ttbLCRQ8"; the LCRQ
                        // tag distinguishes this from the totals (LCJQ) and 1x2 (LCSPF) codes for
                        // the same id.
                        var code = $"{codePreBasketball}LCRQ{company[0]}";

                        // Codes are compared after lowercasing both sides, so a stored code
                        // differing only in case still counts as existing.
                        var model = await _companiesRepository.FirstOrDefaultAsync(x => x.SportId == sportId && x.Type == type && x.Code.ToLower() == code.ToLower());

                        // An existing company skips the mapping check as well, so a mapping is
                        // only ever added for a company created in this same pass.
                        if (model != null) { continue; }

                        //公司
                        model = await _companiesManager.CreateAsync(sportId, type, company[1], code, string.Empty, string.Empty, string.Empty, QuaviNia.XTime.Enum.Status.Normal, 0, true);

                        // Saving immediately gives the new company its Id, which the mapping below
                        // stores as its reference.
                        model = await _companiesRepository.InsertAsync(model, true);


                        // The mapping lookup adds the source site to the key, so the same code can
                        // be mapped separately for other source sites.
                        var sourceSiteCompany = await _sourceSiteCompaniesRepository.FirstOrDefaultAsync(x => x.SportId == sportId && x.SourceSiteId == sourceSiteId && x.Type == type && x.Code.ToLower() == code.ToLower());

                        if (sourceSiteCompany != null) { continue; }

                        sourceSiteCompany = await _sourceSiteCompaniesManager.CreateAsync(sourceSiteId, sportId, type, model.Title, code, string.Empty, string.Empty, string.Empty, model.Id, QuaviNia.XTime.Enum.Status.Normal, 0, true);
                        await _sourceSiteCompaniesRepository.InsertAsync(sourceSiteCompany, true);

                    }

                    // Commits every insert from the loop; an exception before this point reaches
                    // the catch below without completing the unit of work.
                    await uow.CompleteAsync();
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "-----篮球让球公司采集错误！");
            }
        }

        /// <summary>
        /// Same flow as the handicap spider, but it reads the totals page and uses the
        /// BasketballJinQiu play type with the LCJQ code tag.
        /// </summary>
        public async Task CompaniesLinChangJinQiuSpider()
        {
            try
            {
                _currentTenant.Change(tenantId);
                using (var uow = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(), requiresNew: true))
                {
                    var url = "https://nba.titan007.com/odds/OverDown_n.aspx?id=597531&l=0";

                    using var response = Soda.Http.Core.QSodaHttp.Url(url).GetHttpResponseMessage();

                    Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

                    var html = response.Content.ReadAsStringAsync().Result;

                    if (string.IsNullOrEmpty(html)) return;

                    //获取公司列表
                    var companyRegex = "<td\\s*>\\s*(?<name>[^<]*?)\\s*</td>\\s*<td><span\\s[^>]*?companyID=['\"](?<id>\\d+)['\"][^>]*>";

                    var compaies = _regexHelper.GetMachesList(html, companyRegex, new List<string> { "id", "name" }, false);

                    if (!compaies.Any()) return;

                    PlayType type = PlayType.BasketballJinQiu;
                    foreach (var company in compaies)
                    {                     

                        // Remote id 8 becomes "ttbLCJQ8" here, so it does not collide with the
                        // handicap code for the same remote company.
                        var code = $"{codePreBasketball}LCJQ{company[0]}";

                        var model = await _companiesRepository.FirstOrDefaultAsync(x => x.SportId == sportId && x.Type == type && x.Code.ToLower() == code.ToLower());

                        if (model != null) { continue; }

                        //公司
                        model = await _companiesManager.CreateAsync(sportId, type, company[1], code, string.Empty, string.Empty, string.Empty, QuaviNia.XTime.Enum.Status.Normal, 0, true);

                        model = await _companiesRepository.InsertAsync(model, true);


                        var sourceSiteCompany = await _sourceSiteCompaniesRepository.FirstOrDefaultAsync(x => x.SportId == sportId && x.SourceSiteId == sourceSiteId && x.Type == type && x.Code.ToLower() == code.ToLower());

                        if (sourceSiteCompany != null) { continue; }

                        sourceSiteCompany = await _sourceSiteCompaniesManager.CreateAsync(sourceSiteId, sportId, type, model.Title, code, string.Empty, string.Empty, string.Empty, model.Id, QuaviNia.XTime.Enum.Status.Normal, 0, true);
                        await _sourceSiteCompaniesRepository.InsertAsync(sourceSiteCompany, true);

                    }

                    await uow.CompleteAsync();
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "-----篮球进球公司采集错误！");
            }
        }

        /// <summary>
        /// Same flow again, but the source is a script file listing companies as array literals
        /// instead of an HTML table, so the regex differs.
        /// </summary>
        public async Task CompaniesLinChangShengPingFuSpider()
        {
            try
            {
                _currentTenant.Change(tenantId);
                using (var uow = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(), requiresNew: true))
                {
                    var url = "https://nba.titan007.com/Script/1x2/companies.js";

                    using var response = Soda.Http.Core.QSodaHttp.Url(url).GetHttpResponseMessage();

                    Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

                    var html = response.Content.ReadAsStringAsync().Result;

                    if (string.IsNullOrEmpty(html)) return;

                    //获取公司列表
                    var companyRegex = "\\[(?<id>\\d+),\\s*'(?<name>[^<]*?)',\\s*\\d+,\\s*\\d+]";

                    // The pattern matches entries shaped like [8, 'Name', 1, 0]: a numeric id, a
                    // quoted name, then two numbers that are matched but not captured. An entry
                    // with non-numeric trailing fields or extra elements does not match and is
                    // skipped.
                    var compaies = _regexHelper.GetMachesList(html, companyRegex, new List<string> { "id", "name" }, false);

                    if (!compaies.Any()) return;

                    PlayType type = PlayType.BasketballShengPingFu;
                    foreach (var company in compaies)
                    {

                        // Remote id 8 becomes "ttbLCSPF8" under the BasketballShengPingFu play
                        // type.
                        var code = $"{codePreBasketball}LCSPF{company[0]}";

                        var model = await _companiesRepository.FirstOrDefaultAsync(x => x.SportId == sportId && x.Type == type && x.Code.ToLower() == code.ToLower());

                        if (model != null) { continue; }

                        //公司
                        model = await _companiesManager.CreateAsync(sportId, type, company[1], code, string.Empty, string.Empty, string.Empty, QuaviNia.XTime.Enum.Status.Normal, 0, true);

                        model = await _companiesRepository.InsertAsync(model, true);


                        var sourceSiteCompany = await _sourceSiteCompaniesRepository.FirstOrDefaultAsync(x => x.SportId == sportId && x.SourceSiteId == sourceSiteId && x.Type == type && x.Code.ToLower() == code.ToLower());

                        if (sourceSiteCompany != null) { continue; }

                        sourceSiteCompany = await _sourceSiteCompaniesManager.CreateAsync(sourceSiteId, sportId, type, model.Title, code, string.Empty, string.Empty, string.Empty, model.Id, QuaviNia.XTime.Enum.Status.Normal, 0, true);
                        await _sourceSiteCompaniesRepository.InsertAsync(sourceSiteCompany, true);

                    }

                    // As in the other spiders, nothing from this run's loop is committed unless
                    // every iteration finishes without throwing.
                    await uow.CompleteAsync();
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "-----篮球胜平负公司采集错误！");
            }
        }






    }
}
