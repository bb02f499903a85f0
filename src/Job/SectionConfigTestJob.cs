/*
 * Runs as a Quartz job that re-scores stored per-section play configurations of type EuropaCup,
 * UpperHalf or DowmHalf for one fixed channel under one fixed tenant, and saves each score back
 * onto its config row. Execute switches the tenant, opens a new unit of work and calls
 * SectionConfigTest. SectionConfigTest loads the configs and the channel's companies, caches the
 * companies as DTOs in the companyDtos field, then calls SectionConfigTestSingal once per distinct
 * section id. SectionConfigTestSingal gathers up to 60 recent matches of that section with their
 * match data, runs CalculationRightCount for each of the section's configs and persists the result
 * through SectionConfigsManager and the repository. Because SectionConfigTestSingal reads
 * companyDtos, it relies on SectionConfigTest having filled that field first.
 */
using Microsoft.Extensions.Logging;
using Quartz;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using QuaviNia.XTime.Common.ComponentModel;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Admin;
using QuaviNia.XTime.SportAnalyse.Sport.Admin.Dtos;
using QuaviNia.XTime.SportAnalyse.Sport.Manager;
using SectionConfigsType = QuaviNia.XTime.SportAnalyse.Enum.PlayType;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Job
{
    /// <summary>
    /// 联赛配置效果测试
    /// </summary>
    [Remark(Description = $"运动分析-联赛配置效果测试")]
    [DisallowConcurrentExecution]
    public class SectionConfigTestJob : IJob
    {
        private readonly ILogger<MatchCurrentCollectJob> _logger;
        private readonly ICurrentTenant _currentTenant;
        private readonly UnitOfWorkManager _unitOfWorkManager;
        private readonly ICompaniesRepository _companiesRepository;

        private readonly IMatchesRepository _matchesRepository;
        private readonly ISectionConfigsRepository _sectionConfigsRepository;
        private readonly IMatchDatasRepository _matchDatasRepository;

        /// <summary>
        /// app层逻辑处理
        /// </summary>
        private readonly ISectionConfigsAdminAppService _sectionConfigsAdminAppService;
        private readonly SectionConfigsManager _sectionConfigsManager;

        /// <summary>
        /// Fixed tenant the job switches to before any query; every repository call made during
        /// Execute runs under it.
        /// </summary>
        private readonly Guid tenantId = Guid.Parse("3a11ac24-fd57-b29e-2e71-d6ce89c27caa");
        /// <summary>
        /// Fixed channel that limits both the config query and the company query.
        /// </summary>
        private readonly Guid channelId = Guid.Parse("3a1186a3-de55-f912-d9fa-d6cd91a602d1");

        /// <summary>
        /// Company DTOs for the channel, rebuilt by SectionConfigTest and read by
        /// SectionConfigTestSingal to find the company named by each config; it stays empty until
        /// SectionConfigTest reaches its mapping step.
        /// </summary>
        private List<CompaniesDto> companyDtos = new List<CompaniesDto>();

        public SectionConfigTestJob(ILogger<MatchCurrentCollectJob> logger,
        ICurrentTenant currentTenant,
        UnitOfWorkManager unitOfWorkManager,
        IMatchesRepository matchesRepository,
        IMatchEventsAdminAppService matchEventsAdminAppService,
        ISectionConfigsRepository sectionConfigsRepository,
        IMatchDatasRepository matchDatasRepository,
        ISectionConfigsAdminAppService sectionConfigsAdminAppService,
        SectionConfigsManager sectionConfigsManager,
        ICompaniesRepository companiesRepository)
        {
            _logger = logger;
            _currentTenant = currentTenant;
            _unitOfWorkManager = unitOfWorkManager;

            _matchesRepository = matchesRepository;
            _sectionConfigsRepository = sectionConfigsRepository;
            _matchDatasRepository = matchDatasRepository;
            _sectionConfigsAdminAppService = sectionConfigsAdminAppService;
            _sectionConfigsManager = sectionConfigsManager;
            _companiesRepository = companiesRepository;
        }

        /// <summary>
        /// Entry point called by Quartz. Any exception is logged and swallowed here, so it does not
        /// propagate to the scheduler.
        /// </summary>
        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                _logger.LogInformation($"-----联赛配置效果测试开始！");
                // The tenant is changed before the unit of work begins so that the queries inside
                // run under this tenant, which ABP's multi-tenant data filter uses to scope
                // tenant-owned entities.
                _currentTenant.Change(tenantId, null);
                // requiresNew is true, so a fresh unit of work is started rather than joining any
                // ambient one; it is disposed when the block ends.
                using (var uow = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(), true))
                {
                    await SectionConfigTest();
                }
                _logger.LogInformation($"-----联赛配置效果测试开始结束！");
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"-----联赛配置效果测试开始错误！");
            }
            await Task.CompletedTask;
        }
        /// <summary>
        /// Returns early, with a log line, when no configs, no section ids or no companies are
        /// found, so SectionConfigTestSingal is only reached when all three exist. Sections are
        /// processed one after another, not in parallel.
        /// </summary>
        public async Task SectionConfigTest()
        {
            // Only non-deleted configs of this channel whose Type is one of the three play types
            // are scored; the same full list is passed to every per-section call, which filters it
            // by section.
            var sectionConfigs = await _sectionConfigsRepository
                            .GetListAsync(x => x.IsDeleted == false
                            && x.ChannelId == channelId
                            && (x.Type == SectionConfigsType.EuropaCup || x.Type == SectionConfigsType.UpperHalf || x.Type == SectionConfigsType.DowmHalf));
            if (sectionConfigs == null || !sectionConfigs.Any())
            {
                _logger.LogInformation($"-----联赛配置效果测试sectionConfigs == null");
                return;
            }
            //获取联赛
            var sectionIds = sectionConfigs.Select(x => x.SectionId).Distinct().ToList();

            if (sectionIds == null || !sectionIds.Any())
            {
                _logger.LogInformation($"-----联赛配置效果测试sectionIds == null");
                return;
            }

            // Companies are loaded once per run and shared by all sections.
            var companies = await _companiesRepository.GetListAsync(x => x.ChannelId == channelId && x.IsDeleted == false);
            if (companies == null || !companies.Any())
            {
                _logger.LogInformation($"-----联赛配置效果测试companies == null");
                return;
            }
            // Assigning a new list replaces the field's previous contents, so companies from an
            // earlier run are not kept.
            companyDtos = companies.Select(x => new CompaniesDto
            {
                ChannelId = x.ChannelId,
                Code = x.Code,
                ICO = x.ICO,
                Id = x.Id,
                SiteId = x.SiteId,
                Sort = x.Sort,
                Status = x.Status,
                Synopsis = x.Synopsis,
                Thumb = x.Thumb,
                Title = x.Title,
            }).ToList();
            foreach (Guid sectionId in sectionIds)
            {
                await SectionConfigTestSingal(sectionId, sectionConfigs);
            }
        }


        /// <summary>
        /// Scores every config of one section against that section's recent matches. Each config is
        /// handled in its own try block, so a failing config is logged and the loop moves on to the
        /// next one.
        /// </summary>
        public async Task SectionConfigTestSingal(Guid sectionId, List<SectionConfigs> sectionConfigs)
        {

            _logger.LogInformation($"-----联赛：{sectionId}配置效果测试开始！");
            var matchesQuery = await _matchesRepository.GetQueryableAsync();
            var matchDatasQuery = await _matchDatasRepository.GetQueryableAsync();

            // The join yields one row per match data record, so a match with several records
            // appears several times; ordering by StartDate descending before ToList and DistinctBy
            // keeps each match once in newest-first order, and Take(60) then keeps the 60 most
            // recent. Example: 3 matches with 2 records each give 6 joined rows, reduced to 3
            // matches. Matches with no match data are dropped by the inner join. The ToList before
            // DistinctBy pulls every joined row for the section into memory.
            var matches = matchesQuery.Join(matchDatasQuery,
                match => match.Id,
                matchData => matchData.MatchId,
                (match, matchData) => new { match, matchData })
            .OrderByDescending(h => h.match.StartDate)
            .Where(h => h.match.SectionId == sectionId)
            .Select(h => h.match).ToList()
            .DistinctBy(x => x.Id).Take(60).ToList();

            if (matches.Any())
            {
                var matchIdList =  matches.Select(x => x.Id).ToList();
                if (!matchIdList.Any())
                {
                    _logger.LogInformation($"-----联赛：{sectionId}配置效果测试，!matchIds.Any()");
                    return;
                }

                // Matches are read again by id and projected to MatchesDto; this query has no
                // OrderBy, so the newest-first order from above is not carried over.
                var queryMatches = matchesQuery.Where(x => matchIdList.Contains(x.Id))
                    .Select(x => new MatchesDto
                    {
                        ChannelId = x.ChannelId,
                        Code = x.Code,
                        Duration = x.Duration,
                        GuestTeamCornerKick = x.GuestTeamCornerKick,
                        HomeTeamCornerKick = x.HomeTeamCornerKick,
                        HomeTeamHalfScore = x.HomeTeamHalfScore,
                        HomeTeamId = x.HomeTeamId,
                        HomeTeamOvertimeScore = x.HomeTeamOvertimeScore,
                        HomeTeamRank = x.HomeTeamRank,
                        HomeTeamScore = x.HomeTeamScore,
                        HomeTeamRedCard = x.HomeTeamRedCard,
                        HomeTeamYellowCard = x.HomeTeamYellowCard,
                        Id = x.Id,
                        InitialIndex = x.InitialIndex,
                        IsWalking = x.IsWalking,
                        KickOff = x.KickOff,
                        Penalty = x.Penalty,
                        Result = x.Result,
                        SiteId = x.SiteId,
                        SizesBalls = x.SizesBalls,
                        StartDate = x.StartDate,
                        Status = x.Status,
                        VisitingTeamHalfScore = x.VisitingTeamHalfScore,
                        VisitingTeamId = x.VisitingTeamId,
                        VisitingTeamOvertimeScore = x.VisitingTeamOvertimeScore,
                        VisitingTeamRank = x.VisitingTeamRank,
                        VisitingTeamRedCard = x.VisitingTeamRedCard,
                        VisitingTeamScore = x.VisitingTeamScore,
                        VisitingTeamYellowCard = x.VisitingTeamYellowCard,
                        WinningTeam = x.WinningTeam,
                    }).ToList();

                if (queryMatches == null || !queryMatches.Any())
                {
                    _logger.LogInformation($"-----联赛：{sectionId}配置效果测试，matches == null || !matches.Any()");
                    return;
                }

                // Loads all match data rows for the selected matches, across every company and
                // type; each config below picks out its own subset.
                var matchDatas = await _matchDatasRepository.GetListAsync(x => matchIdList.Contains(x.MatchId));
                if (matchDatas == null || !matchDatas.Any())
                {
                    _logger.LogInformation($"-----联赛：{sectionId}配置效果测试，matchDatas==null||!matchDatas.Any()");
                    return;
                }
                var queryMatchDatas = matchDatas.Select(x => new MatchDatasDto
                {
                    ChannelId = x.ChannelId,
                    CompanyId = x.CompanyId,
                    Data = x.Data,
                    MatchId = x.MatchId,
                    SectionId = x.SectionId,
                    SiteId = x.SiteId,
                    SourceSiteId = x.SourceSiteId,
                    Type = x.Type
                }).ToList();

                // Keeps only this section's configs from the list loaded by SectionConfigTest;
                // since the section ids were taken from that list, at least one normally matches.
                var configs = sectionConfigs.Where(x => x.SectionId == sectionId).ToList();

                if (configs == null || !configs.Any())
                {
                    _logger.LogInformation($"-----联赛：{sectionId}配置效果测试，configs==null||!configs.Any()");
                    return;
                }

                foreach (var configT in configs)
                {
                    _logger.LogInformation($"-----联赛：{sectionId}配置效果测试，type:{configT.Type}开始");
                    try
                    {
                        // Match data is narrowed to the config's section, company and play type;
                        // the list may be empty and is still passed on to the calculation.
                        var datas = queryMatchDatas.Where(x => x.SectionId == configT.SectionId && x.CompanyId == configT.CompanyId && x.Type == configT.Type).ToList();

                        // A config whose company is not among the channel's non-deleted companies
                        // is skipped without any log line.
                        var company = companyDtos.FirstOrDefault(x => x.Id == configT.CompanyId);

                        if (company == null)
                        {
                            continue;
                        }

                        // The config's Config string holds JSON that is turned into the
                        // SectionConfigsConfig settings the calculation uses.
                        var _config = QuaviNia.XTime.Helper.JsonHelper.Deserialize<SectionConfigsConfig>(configT.Config);

                        // The calculation result supplies RightTotalProportion, which is stored as
                        // the test score, while the whole result is serialized to JSON and stored
                        // alongside it.
                        var configResult = await _sectionConfigsAdminAppService.CalculationRightCount(company, new List<Guid>(), queryMatches, datas, configT.Type, _config, true);
                        var sectionConfigsEntity = await _sectionConfigsManager.UpdateTestResult(configT, configResult.RightTotalProportion, QuaviNia.XTime.Helper.JsonHelper.SerializeObject(configResult));
                        // autoSave is true, so changes are flushed to the database with this call
                        // instead of waiting for the unit of work to complete.
                        sectionConfigsEntity = await _sectionConfigsRepository.UpdateAsync(sectionConfigsEntity, true);

                    }
                    catch (Exception ex)
                    {
                        // Logs only the message text; the failing config's section and type can be
                        // read from the surrounding start and end log lines.
                        _logger.LogError(@$"SectionConfigTestSingal ex:" + ex.Message);
                    }
                    _logger.LogInformation($"-----联赛：{sectionId}配置效果测试，type:{configT.Type}结束");
                }

                _logger.LogInformation($"-----联赛：{sectionId}配置效果测试结束！");
            }
        }
    }
}
