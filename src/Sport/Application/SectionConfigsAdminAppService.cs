using Volo.Abp.Application.Services;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Sport.Admin.Dtos;

namespace QuaviNia.XTime.SportAnalyse.Sport.Admin
{
    /// <summary>
    /// 联赛配置
    /// </summary>
    public interface ISectionConfigsAdminAppService : IApplicationService
    {
        /// <summary>
        /// 按当前各公司数据测试联赛配置效果，null 表示无结果
        /// </summary>
        Task<List<SectionConfigsTestCurrentResultDto>> TestCurrentAsync(SectionConfigsTestCurrentRequestDto input);

        /// <summary>
        /// 联赛某玩法的当前配置，没有时为 null
        /// </summary>
        Task<SectionConfigsSelectDto> SelectAsync(Guid sectionId, PlayType type);

        /// <summary>
        /// 以配置重放赛事数据，计算命中
        /// </summary>
        Task<CalculationRightCountResultDto> CalculationRightCount(CompaniesDto company, List<Guid> matchIds, List<MatchesDto> matches,
            List<MatchDatasDto> matchDatas, PlayType type, SectionConfigsConfig config, bool isTest);
    }

    public class SectionConfigsAdminAppService : ApplicationService, ISectionConfigsAdminAppService
    {
        public Task<List<SectionConfigsTestCurrentResultDto>> TestCurrentAsync(SectionConfigsTestCurrentRequestDto input) => throw new NotImplementedException("SectionConfigs TestCurrentAsync");

        public Task<SectionConfigsSelectDto> SelectAsync(Guid sectionId, PlayType type) => throw new NotImplementedException("SectionConfigs SelectAsync");

        public Task<CalculationRightCountResultDto> CalculationRightCount(CompaniesDto company, List<Guid> matchIds, List<MatchesDto> matches,
            List<MatchDatasDto> matchDatas, PlayType type, SectionConfigsConfig config, bool isTest) => throw new NotImplementedException("SectionConfigs CalculationRightCount");
    }
}
