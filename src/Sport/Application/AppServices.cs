/*
 * Admin services for match analysis. Analysis rows are upserted per match and play type, either
 * single-source through MatchSummaryDatasManager or as raw multi-source text. Once a match is
 * over, CheckResult judges each row against the final home and visiting scores with
 * MatchSummaryAnalysis.Verdict and stores the flag on the row. For single-source rows the flags
 * are also merged into the match's Result JSON through MatchesAdminAppService, keyed by play type
 * code. Section probability statistics are inserted in bulk.
 */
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
        private readonly IMatchesAdminAppService _matchesAdminAppService;

        public MatchSummaryDatasAdminAppService(IMatchSummaryDatasRepository matchSummaryDatasRepository, MatchSummaryDatasManager matchSummaryDatasManager,
            IMatchesAdminAppService matchesAdminAppService)
        {
            _matchSummaryDatasRepository = matchSummaryDatasRepository;
            _matchSummaryDatasManager = matchSummaryDatasManager;
            _matchesAdminAppService = matchesAdminAppService;
        }

        public async Task<MatchSummaryDatasDto> UpdateAsync(Guid matchId, PlayType type, MatchSummaryDatasUpdateRequestDto input)
        {
            // A string is kept as it is, so JSON text is not serialized a second time into a
            // quoted string; any other object is serialized to JSON.
            var data = input.Data is string s ? s : JsonHelper.SerializeObject(input.Data);
            // At most one row exists per match and play type, so an existing row is replaced
            // instead of a second one being added.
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

        /// <summary>
        /// 每条分析数据按比分判定，记入其 Result，并把 [玩法编码, 1 中/0 不中/-1 无推荐] 合并进赛事的 Result
        /// </summary>
        public async Task CheckResult(MatchesDto match)
        {
            var flags = new List<List<int>>();
            foreach (var summary in await _matchSummaryDatasRepository.GetListAsync(x => x.MatchId == match.Id))
            {
                // Rows whose type maps to PlayType.None get neither a verdict nor an entry in the
                // match's result.
                if (MatchSummaryAnalysis.Kind(summary.Type) == PlayType.None)
                {
                    continue;
                }
                var flag = MatchSummaryAnalysis.Verdict(summary.Type, summary.Data, match.HomeTeamScore, match.VisitingTeamScore);
                // The row's own data, confidence and source are passed back unchanged, with the
                // new flag as the result.
                await _matchSummaryDatasManager.UpdateAsync(summary, summary.Data, flag, summary.ConfidenceIndex, summary.Source);
                await _matchSummaryDatasRepository.UpdateAsync(summary, true);
                // Each entry has the shape [play type code, flag], for example [5, 1] for a hit on
                // type 5.
                flags.Add(new List<int> { (int)summary.Type, flag });
            }
            // When no row was judged, the match's Result stays as it was.
            if (flags.Any())
            {
                // IsAdditional keeps the entries for other play types: stored [[1,1],[5,0]] plus
                // [[5,1]] becomes [[1,1],[5,1]].
                await _matchesAdminAppService.UpdateAsync(match.Id, new MatcheResultUpdateRequestDto { IsAdditional = true, Result = flags });
            }
        }

        /// <summary>
        /// 胜平负分析数据（单家或多源）的推荐按比分判定：R 为推荐项，D 为各项，IsRight 为是否命中
        /// </summary>
        public Task<PlayType5DataDto> LinChangShengPingFuResultDataDeal(MatchesDto match, string data)
        {
            var items = MatchSummaryAnalysis.Read(data);
            return Task.FromResult(new PlayType5DataDto
            {
                R = MatchSummaryAnalysis.Pick(PlayType.EuropeOdds, items)?.Label,
                D = items.SelectMany(x => x.D ?? new()).ToList(),
                IsRight = MatchSummaryAnalysis.Verdict(PlayType.EuropeOdds, items, match.HomeTeamScore, match.VisitingTeamScore) == 1
            });
        }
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
            // A missing match raises an error instead of being ignored.
            var match = await _matchesRepository.FirstOrDefaultAsync(x => x.Id == matchId)
                ?? throw new InvalidOperationException($"赛事不存在：{matchId}");
            // Null and empty entries are dropped because an entry needs its first element as the
            // play type code; a null Result list counts as empty.
            var given = (input.Result ?? new()).Where(x => x != null && x.Count > 0).ToList();
            // Without IsAdditional, the given list replaces the stored one completely, so an empty
            // input clears it to "[]".
            var result = given;
            if (input.IsAdditional)
            {
                var old = string.IsNullOrEmpty(match.Result) ? null : JsonHelper.Deserialize<List<List<int>>>(match.Result);
                // Old entries whose code appears in the new list are dropped, the rest keep their
                // order, and the new entries follow: old [[1,1],[3,0]] with new [[3,1],[2,0]]
                // gives [[1,1],[3,1],[2,0]]. Duplicates inside the new list are kept.
                result = (old ?? new()).Where(x => x != null && x.Count > 0 && !given.Any(g => g[0] == x[0])).Concat(given).ToList();
            }
            // The result is stored as JSON text through MatchesManager and written at once; the
            // caller receives the same merged list.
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
            // Null or empty input does nothing.
            if (input == null || input.Count == 0)
            {
                return;
            }
            // Each DTO becomes a new row with a fresh Id. Existing statistics for the same
            // SectionId are not replaced, so a repeated call adds a second set.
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

        /// <summary>
        /// 新建或替换赛事某玩法的多源分析数据
        /// </summary>
        Task UpdateAsync(Guid matchId, PlayType type, string data);
    }

    public class MatchSummaryDataMultyAdminAppService : ApplicationService, IMatchSummaryDataMultyAdminAppService
    {
        private readonly IMatchSummaryDataMultyRepository _matchSummaryDataMultyRepository;

        public MatchSummaryDataMultyAdminAppService(IMatchSummaryDataMultyRepository matchSummaryDataMultyRepository)
        {
            _matchSummaryDataMultyRepository = matchSummaryDataMultyRepository;
        }

        /// <summary>
        /// 每条多源分析数据按比分判定，记入其 Result（1 中、0 不中、-1 无推荐）；赛事的 Result 只记单家分析
        /// </summary>
        public async Task CheckResult(MatchesDto match)
        {
            // Unlike the single-source CheckResult, no PlayType.None filter applies here: every
            // row for the match is judged.
            foreach (var row in await _matchSummaryDataMultyRepository.GetListAsync(x => x.MatchId == match.Id))
            {
                // The verdict is written straight onto the row through its setter, and the row is
                // then saved at once.
                row.Result = MatchSummaryAnalysis.Verdict(row.Type, row.Data, match.HomeTeamScore, match.VisitingTeamScore);
                await _matchSummaryDataMultyRepository.UpdateAsync(row, true);
            }
        }

        public async Task UpdateAsync(Guid matchId, PlayType type, string data)
        {
            var row = await _matchSummaryDataMultyRepository.FirstOrDefaultAsync(x => x.MatchId == matchId && x.Type == type);
            if (row == null)
            {
                // Data is stored as the given text, whereas the single-source UpdateAsync
                // serializes data that is not a string.
                await _matchSummaryDataMultyRepository.InsertAsync(new MatchSummaryDataMulty(Guid.NewGuid()) { MatchId = matchId, Type = type, Data = data }, true);
                return;
            }
            row.Data = data;
            // Replacing the data resets Result to 0, so the verdict on the old data does not stay
            // attached to the new data until CheckResult runs again.
            row.Result = 0;
            await _matchSummaryDataMultyRepository.UpdateAsync(row, true);
        }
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
