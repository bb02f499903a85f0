/*
 * Quartz job that points section configurations at a better-scoring company. Execute reads a JSON
 * job parameter into SectionConfigAutoUpdatelDto, using defaults when the parameter is empty, and
 * switches to that tenant. It then runs SectionConfigAutoUpdae inside a new unit of work and
 * completes it, so the deletes and inserts are committed together. The method asks the admin
 * service to test the current configs. For each section and type, it compares the first company
 * result with the first Op company and replaces the stored config with a copy naming the first
 * company when that company wins.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using Quartz;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using QuaviNia.XTime.Common.ComponentModel;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Sport.Admin;
using QuaviNia.XTime.SportAnalyse.Sport.Admin.Dtos;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Manager;
using QuaviNia.XTime.SportAnalyse.Tasks.Dtos;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Job;

[Remark(Description = "运动分析-联赛配置自动更新")]
[DisallowConcurrentExecution]
public class SectionConfigAutoUpdateJob : IJob
{
    private readonly ILogger<SectionConfigAutoUpdateJob> _logger;
    private readonly ICurrentTenant _currentTenant;
    private readonly UnitOfWorkManager _unitOfWorkManager;
    private readonly ISectionConfigsRepository _sectionConfigsRepository;
    private readonly ISectionConfigsAdminAppService _sectionConfigsAdminAppService;
    private readonly SectionConfigsManager _sectionConfigsManager;

    public SectionConfigAutoUpdateJob(ILogger<SectionConfigAutoUpdateJob> logger,
        ICurrentTenant currentTenant,
        UnitOfWorkManager unitOfWorkManager,
        ISectionConfigsRepository sectionConfigsRepository,
        ISectionConfigsAdminAppService sectionConfigsAdminAppService,
        SectionConfigsManager sectionConfigsManager)
    {
        _logger = logger;
        _currentTenant = currentTenant;
        _unitOfWorkManager = unitOfWorkManager;
        _sectionConfigsRepository = sectionConfigsRepository;
        _sectionConfigsAdminAppService = sectionConfigsAdminAppService;
        _sectionConfigsManager = sectionConfigsManager;
    }

    public async Task Execute(IJobExecutionContext context)
    {
        try
        {
            _logger.LogInformation("-----联赛配置自动更新开始！");

            // JobParam holds this trigger's JSON settings. An empty string leaves the default dto
            // in place.
            string jobParam = context.JobDetail.JobDataMap["JobParam"].ToString();

            var args = new SectionConfigAutoUpdatelDto();
            if (!string.IsNullOrEmpty(jobParam))
            {
                args = JsonHelper.Deserialize<SectionConfigAutoUpdatelDto>(jobParam);
            }

            // The tenant comes from the parameter, so the service and repository calls below act
            // on that tenant's data.
            _currentTenant.Change(args.TenantId);

            using (var uow = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(), true))
            {
                await SectionConfigAutoUpdae(args);
                // Completing commits the pending delete and insert. If anything throws first, the
                // unit of work is disposed without completion and those changes are not committed.
                await uow.CompleteAsync();
            }

            _logger.LogInformation("-----联赛配置自动更新结束！");
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"-----联赛配置自动更新错误！");
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// 赛事配置自动更新
    /// </summary>
    public async Task SectionConfigAutoUpdae(SectionConfigAutoUpdatelDto input)
    {
        // The test runs with the job's match count, section ids and type. A null result means
        // there is nothing to compare.
        var testResult = await _sectionConfigsAdminAppService.TestCurrentAsync(new SectionConfigsTestCurrentRequestDto
        {
            MatchesCount = input.MatchesCount,
            SectionIds = input.SectionIds,
            Type = input.Type
        });

        if (testResult == null)
        {
            return;
        }

        foreach (var result in testResult)
        {
            foreach (var type in result.Types)
            {
                // The first company result is the candidate to switch to, taken in whatever order
                // the service returns the results.
                var compTrue = type.CompanyResults.FirstOrDefault();
                if (compTrue == null)
                {
                    continue;
                }

                // The reference is the first result whose company type is Op. Types without one
                // are skipped.
                var compFalse = type.CompanyResults.FirstOrDefault(x => x.Company.Type == TestConfigCompanyType.Op);
                if (compFalse == null)
                {
                    continue;
                }

                // If the same company fills both roles, there is nothing to switch.
                if (compTrue.Company.Id == compFalse.Company.Id)
                {
                    continue;
                }

                // Switches only if the candidate has at least half the reference's matches and a
                // strictly higher total proportion. For example, a reference with 40 matches at
                // 0.55 and a candidate with 25 at 0.60 passes (20 <= 25 and 0.55 < 0.60), while a
                // candidate with 15 matches fails.
                if (compFalse.TotalMatchCount * 0.5 <= compTrue.TotalMatchCount && compFalse.TotalProportion < compTrue.TotalProportion)
                {
                    // If no config exists yet for this section and type, nothing is created.
                    var currentConfig = await _sectionConfigsAdminAppService.SelectAsync(result.Section.Id, type.Type);
                    // The new config copies the current Config and TestResult as JSON and changes
                    // only the company, to the candidate. The old row is deleted with an immediate
                    // save, and the new one is inserted without autoSave, so it is written when
                    // the unit of work completes.
                    if (currentConfig != null)
                    {
                        //最新配置创建
                        var currentNewConfig = await _sectionConfigsManager.CreateAsync(
                            input.TenantId,
                            result.Section.Id,
                            type.Type,
                            compTrue.Company.Id,
                            JsonHelper.SerializeObject(currentConfig.Config),
                            JsonHelper.SerializeObject(currentConfig.TestResult)
                        );

                        //最新配置删除
                        await _sectionConfigsRepository.DeleteAsync(currentConfig.Id, true);

                        //最新配置保存
                        currentNewConfig = await _sectionConfigsRepository.InsertAsync(currentNewConfig, false);
                    }
                }
            }
        }
    }
}
