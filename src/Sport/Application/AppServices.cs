using Volo.Abp.Application.Services;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Sport.Admin.Dtos;
using QuaviNia.XTime.SportAnalyse.Sport.Manager;

namespace QuaviNia.XTime.SportAnalyse.Sport
{
    /// <summary>
    /// 赛事分析数据
    /// </summary>
    public interface IMatchSummaryDatasAdminAppService : IApplicationService
    {
        /// <summary>
        /// 新建或替换赛事某玩法的分析数据
        /// </summary>
        Task<MatchSummaryDatasDto> UpdateAsync(Guid matchId, PlayType type, MatchSummaryDatasUpdateRequestDto input);

        /// <summary>
        /// 完场后校验分析结果
        /// </summary>
        Task CheckResult(MatchesDto match);

        /// <summary>
        /// 临场胜平负分析数据按比分判定
        /// </summary>
        Task<PlayType5DataDto> LinChangShengPingFuResultDataDeal(MatchesDto match, string data);
    }

    public class MatchSummaryDatasAdminAppService : ApplicationService, IMatchSummaryDatasAdminAppService
    {
        private readonly IMatchSummaryDatasRepository _matchSummaryDatasRepository;
        private readonly MatchSummaryDatasManager _matchSummaryDatasManager;

        public MatchSummaryDatasAdminAppService(IMatchSummaryDatasRepository matchSummaryDatasRepository, MatchSummaryDatasManager matchSummaryDatasManager)
        {
            _matchSummaryDatasRepository = matchSummaryDatasRepository;
            _matchSummaryDatasManager = matchSummaryDatasManager;
        }

        public async Task<MatchSummaryDatasDto> UpdateAsync(Guid matchId, PlayType type, MatchSummaryDatasUpdateRequestDto input)
        {
            var data = input.Data is string s ? s : JsonHelper.SerializeObject(input.Data);
            var entity = await _matchSummaryDatasRepository.FirstOrDefaultAsync(x => x.MatchId == matchId && x.Type == type);
            if (entity == null)
            {
                entity = await _matchSummaryDatasManager.CreateAsync(matchId, type, data, input.Result, input.ConfidenceIndex, input.Source);
                entity = await _matchSummaryDatasRepository.InsertAsync(entity, true);
            }
            else
            {
                entity = await _matchSummaryDatasManager.UpdateAsync(entity, data, input.Result, input.ConfidenceIndex, input.Source);
                entity = await _matchSummaryDatasRepository.UpdateAsync(entity, true);
            }
            return new MatchSummaryDatasDto
            {
                Id = entity.Id,
                MatchId = entity.MatchId,
                Type = entity.Type,
                Data = entity.Data,
                Result = entity.Result,
                ConfidenceIndex = entity.ConfidenceIndex,
                Source = entity.Source
            };
        }

        public Task CheckResult(MatchesDto match) => throw new NotImplementedException("MatchSummaryDatas CheckResult");

        public Task<PlayType5DataDto> LinChangShengPingFuResultDataDeal(MatchesDto match, string data) => throw new NotImplementedException("LinChangShengPingFuResultDataDeal");
    }

    /// <summary>
    /// 赛事
    /// </summary>
    public interface IMatchesAdminAppService : IApplicationService
    {
        /// <summary>
        /// 更新赛事结果，返回新的 [玩法编码, 标记] 列表
        /// </summary>
        Task<List<List<int>>> UpdateAsync(Guid matchId, MatcheResultUpdateRequestDto input);
    }

    public class MatchesAdminAppService : ApplicationService, IMatchesAdminAppService
    {
        private readonly IMatchesRepository _matchesRepository;
        private readonly MatchesManager _matchesManager;

        public MatchesAdminAppService(IMatchesRepository matchesRepository, MatchesManager matchesManager)
        {
            _matchesRepository = matchesRepository;
            _matchesManager = matchesManager;
        }

        public async Task<List<List<int>>> UpdateAsync(Guid matchId, MatcheResultUpdateRequestDto input)
        {
            var match = await _matchesRepository.FirstOrDefaultAsync(x => x.Id == matchId)
                ?? throw new InvalidOperationException($"赛事不存在：{matchId}");
            var given = (input.Result ?? new()).Where(x => x != null && x.Count > 0).ToList();
            var result = given;
            if (input.IsAdditional)
            {
                var old = string.IsNullOrEmpty(match.Result) ? null : JsonHelper.Deserialize<List<List<int>>>(match.Result);
                result = (old ?? new()).Where(x => x != null && x.Count > 0 && !given.Any(g => g[0] == x[0])).Concat(given).ToList();
            }
            match = await _matchesManager.UpdateResultAsync(match, JsonHelper.SerializeObject(result));
            await _matchesRepository.UpdateAsync(match, true);
            return result;
        }
    }

    /// <summary>
    /// 联赛概率统计
    /// </summary>
    public interface ISectionProbabilityStatisticsAdminAppService : IApplicationService
    {
        Task InsertManyAsync(List<SectionProbabilityStatisticsCreateRequestDto> input);
    }

    public class SectionProbabilityStatisticsAdminAppService : ApplicationService, ISectionProbabilityStatisticsAdminAppService
    {
        private readonly ISectionProbabilityStatisticsRepository _sectionProbabilityStatisticsRepository;

        public SectionProbabilityStatisticsAdminAppService(ISectionProbabilityStatisticsRepository sectionProbabilityStatisticsRepository)
        {
            _sectionProbabilityStatisticsRepository = sectionProbabilityStatisticsRepository;
        }

        public async Task InsertManyAsync(List<SectionProbabilityStatisticsCreateRequestDto> input)
        {
            if (input == null || input.Count == 0)
            {
                return;
            }
            var entities = input.Select(x => new SectionProbabilityStatistics(Guid.NewGuid(), x.SectionId, x.TotalCount,
                x.PlayType1Count, x.PlayType1RightCount, x.PlayType2Count, x.PlayType2RightCount, x.PlayType3Count, x.PlayType3RightCount)).ToList();
            await _sectionProbabilityStatisticsRepository.InsertManyAsync(entities, true);
        }
    }
}

namespace QuaviNia.XTime.SportAnalyse.Sport.Admin
{
    /// <summary>
    /// 多源赛事分析数据
    /// </summary>
    public interface IMatchSummaryDataMultyAdminAppService : IApplicationService
    {
        /// <summary>
        /// 完场后校验分析结果
        /// </summary>
        Task CheckResult(MatchesDto match);
    }

    public class MatchSummaryDataMultyAdminAppService : ApplicationService, IMatchSummaryDataMultyAdminAppService
    {
        public Task CheckResult(MatchesDto match) => throw new NotImplementedException("MatchSummaryDataMulty CheckResult");
    }

    /// <summary>
    /// 赛事事件
    /// </summary>
    public interface IMatchEventsAdminAppService : IApplicationService
    {
    }

    public class MatchEventsAdminAppService : ApplicationService, IMatchEventsAdminAppService
    {
    }
}
