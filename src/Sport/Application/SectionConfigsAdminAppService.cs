/*
 * Replays stored odds against a league's saved analysis settings to measure how often its picks
 * would have been right. TestCurrentAsync does this for each requested league. It loads the newest
 * config through SelectAsync, the odds rows of the relevant play types and the most recent
 * finished matches. It then calls CalculationRightCount once per company in the league's channel
 * and ranks the companies by hit rate. CalculationRightCount maps the play type to an analysis
 * kind with AnalysisType, lets MatchSummaryAnalysis turn each match's odds into a pick, judges the
 * pick against the score that Scores selects, and tallies the counts. Nothing is written back;
 * results are only returned.
 */
using Volo.Abp.Application.Services;
using QuaviNia.XTime.Helper;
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
        /// <summary>
        /// All five repositories are only read. CalculationRightCount uses none of them and works
        /// only on the lists it is handed, so callers can feed it preloaded data.
        /// </summary>
        private readonly ISectionConfigsRepository _sectionConfigsRepository;
        private readonly ISectionsRepository _sectionsRepository;
        private readonly ICompaniesRepository _companiesRepository;
        private readonly IMatchesRepository _matchesRepository;
        private readonly IMatchDatasRepository _matchDatasRepository;

        public SectionConfigsAdminAppService(ISectionConfigsRepository sectionConfigsRepository, ISectionsRepository sectionsRepository,
            ICompaniesRepository companiesRepository, IMatchesRepository matchesRepository, IMatchDatasRepository matchDatasRepository)
        {
            _sectionConfigsRepository = sectionConfigsRepository;
            _sectionsRepository = sectionsRepository;
            _companiesRepository = companiesRepository;
            _matchesRepository = matchesRepository;
            _matchDatasRepository = matchDatasRepository;
        }

        /// <summary>
        /// 每个联赛：以其当前配置的时间窗口，对该玩法渠道内每家公司重放最近 MatchesCount 场有赔率的完场赛事，
        /// 命中率高的在前（同率时当前配置的公司 Op 在前）；联赛不存在或无该玩法配置时跳过
        /// </summary>
        public async Task<List<SectionConfigsTestCurrentResultDto>> TestCurrentAsync(SectionConfigsTestCurrentRequestDto input)
        {
            var results = new List<SectionConfigsTestCurrentResultDto>();
            // Holds the odds types that the analysis kind needs plus the requested type itself, so
            // rows stored under either type are loaded.
            var oddsTypes = OddsTypes(input.Type);
            // A null SectionIds yields an empty result instead of an exception.
            foreach (var sectionId in input.SectionIds ?? new())
            {
                var section = await _sectionsRepository.FirstOrDefaultAsync(x => x.Id == sectionId);
                var current = await SelectAsync(sectionId, input.Type);
                // A league with no config for this play type is skipped without notice, so the
                // result can hold fewer entries than SectionIds.
                if (section == null || current == null)
                {
                    continue;
                }
                // The league's odds rows of every company are loaded once and shared by all
                // companies below; CalculationRightCount narrows them per company and per match.
                var datas = (await _matchDatasRepository.GetListAsync(x => x.SectionId == sectionId && oddsTypes.Contains(x.Type)))
                    .Select(x => new MatchDatasDto { MatchId = x.MatchId, CompanyId = x.CompanyId, SectionId = x.SectionId, Type = x.Type, Data = x.Data }).ToList();
                // Only matches that have at least one odds row from any company are candidates, so
                // the MatchesCount window is not spent on matches without data.
                var withOdds = datas.Select(x => x.MatchId).Distinct().ToList();
                // The sort and cut run on the loaded list. With 30 qualifying matches and
                // MatchesCount 10, only the ten with the largest StartDate are replayed.
                var matches = (await _matchesRepository.GetListAsync(x => x.SectionId == sectionId && x.Status == MatcheStatus.完场 && withOdds.Contains(x.Id)))
                    .OrderByDescending(x => x.StartDate).Take(input.MatchesCount)
                    .Select(x => new MatchesDto
                    {
                        Id = x.Id, Code = x.Code, StartDate = x.StartDate, Status = x.Status,
                        HomeTeamScore = x.HomeTeamScore, VisitingTeamScore = x.VisitingTeamScore,
                        HomeTeamHalfScore = x.HomeTeamHalfScore, VisitingTeamHalfScore = x.VisitingTeamHalfScore
                    }).ToList();
                var type = new SectionConfigsTestCurrentResultType { Type = input.Type };
                foreach (var company in await _companiesRepository.GetListAsync(x => x.ChannelId == section.ChannelId))
                {
                    // An empty matchIds list means no filter, so every match in the window is
                    // considered, and isTest false leaves the per-match items empty.
                    var result = await CalculationRightCount(new CompaniesDto { Id = company.Id, Title = company.Title }, new(), matches, datas, input.Type, current.Config, false);
                    // The company named in the current config is marked Op and every other company
                    // None; the rate numbers come straight from the replay.
                    type.CompanyResults.Add(new SectionConfigsTestCurrentResultCompany
                    {
                        Company = new SectionConfigsTestCompany
                        {
                            Id = company.Id,
                            Title = company.Title,
                            Type = company.Id == current.CompanyId ? TestConfigCompanyType.Op : TestConfigCompanyType.None
                        },
                        TotalMatchCount = result.TotalMatchCount,
                        TotalProportion = result.RightTotalProportion
                    });
                }
                // Ties in proportion are broken by Company.Type descending and then by the number
                // of matches that had data, larger first.
                type.CompanyResults = type.CompanyResults.OrderByDescending(x => x.TotalProportion).ThenByDescending(x => x.Company.Type)
                    .ThenByDescending(x => x.TotalMatchCount).ToList();
                // Each league entry carries exactly one type block, the requested play type.
                results.Add(new SectionConfigsTestCurrentResultDto
                {
                    Section = new SectionConfigsTestCurrentResultSection { Id = section.Id, Title = section.Title },
                    Types = { type }
                });
            }
            return results;
        }

        /// <summary>
        /// 联赛该玩法最新的一条配置
        /// </summary>
        public async Task<SectionConfigsSelectDto> SelectAsync(Guid sectionId, PlayType type)
        {
            // When several configs exist for the league and play type, the one created last wins
            // and the others are ignored.
            var config = (await _sectionConfigsRepository.GetListAsync(x => x.SectionId == sectionId && x.Type == type))
                .OrderByDescending(x => x.CreationTime).FirstOrDefault();
            // A null or empty JSON column gives a null Config or TestResult instead of a
            // deserialization attempt; TestCurrentAsync passes a null Config on to the analysis
            // unchanged.
            return config == null ? null : new SectionConfigsSelectDto
            {
                Id = config.Id,
                SectionId = config.SectionId,
                Type = config.Type,
                CompanyId = config.CompanyId,
                Config = string.IsNullOrEmpty(config.Config) ? null : JsonHelper.Deserialize<SectionConfigsConfig>(config.Config),
                TestResult = string.IsNullOrEmpty(config.TestResult) ? null : JsonHelper.Deserialize<CalculationRightCountResultDto>(config.TestResult)
            };
        }

        /// <summary>
        /// 对给定的完场赛事（matchIds 非空时只取其中的），以该公司此玩法的赔率按配置窗口分析、推荐并判定：
        /// TotalMatchCount 为窗口内有赔率的场数，PickCount 为有推荐（且可判定）的场数，
        /// RightTotalProportion = RightCount / PickCount（保留 4 位，无推荐为 0）；isTest 时附每场明细
        /// </summary>
        public Task<CalculationRightCountResultDto> CalculationRightCount(CompaniesDto company, List<Guid> matchIds, List<MatchesDto> matches,
            List<MatchDatasDto> matchDatas, PlayType type, SectionConfigsConfig config, bool isTest)
        {
            var kind = AnalysisType(type);
            var oddsTypes = OddsTypes(type);
            var result = new CalculationRightCountResultDto();
            // A null or empty matchIds takes every finished match. Otherwise only the listed ones
            // are taken, and unfinished matches are dropped even when listed.
            foreach (var match in matches.Where(x => x.Status == MatcheStatus.完场 && (matchIds == null || !matchIds.Any() || matchIds.Contains(x.Id))))
            {
                // For each match this takes the company's rows of the allowed odds types in list
                // order and keeps the first one that Analyse turns into a non-null summary; the
                // match StartDate goes to Analyse together with the config.
                var data = matchDatas.Where(x => x.MatchId == match.Id && x.CompanyId == company.Id && oddsTypes.Contains(x.Type))
                    .Select(x => MatchSummaryAnalysis.Analyse(kind, x.Data, config, match.StartDate)).FirstOrDefault(x => x != null);
                // A match without usable odds for this company is left out entirely and does not
                // count toward TotalMatchCount.
                if (data == null)
                {
                    continue;
                }
                // For DowmHalf with a full score of 3-1 and a half-time score of 1-0, Scores
                // yields a second half of 2-1; a negative half-time score yields -1 for both
                // sides. UpperHalf returns the half-time scores unchanged, negatives included.
                var (home, visiting) = Scores(type, match);
                var items = new List<PlayType5DataDto> { data };
                // Any negative score forces verdict -1 without calling Verdict, so a match with an
                // unknown half-time score is never judged.
                var verdict = home < 0 || visiting < 0 ? -1 : MatchSummaryAnalysis.Verdict(kind, items, home, visiting);
                // This is counted even when no verdict is possible, so TotalMatchCount can exceed
                // PickCount.
                result.TotalMatchCount++;
                if (verdict >= 0)
                {
                    result.PickCount++;
                    // The verdict value is added as it is, so RightCount is the sum of the
                    // verdicts of judged matches.
                    result.RightCount += verdict;
                }
                if (isTest)
                {
                    // Pick can be null, which gives a null label while the item is still recorded
                    // with its verdict.
                    result.Items.Add(new CalculationRightCountItemDto { MatchId = match.Id, Code = match.Code, Pick = MatchSummaryAnalysis.Pick(kind, items)?.Label, Verdict = verdict });
                }
            }
            // A RightCount of 5 and a PickCount of 8 give 0.625, stored as 0.6250; a PickCount of
            // 0 gives 0 instead of a division by zero.
            result.RightTotalProportion = result.PickCount == 0 ? 0 : Math.Round((decimal)result.RightCount / result.PickCount, 4);
            // Nothing here awaits, so the result is wrapped in an already completed task.
            return Task.FromResult(result);
        }

        /// <summary>
        /// 配置测试的三种类型按胜平负分析：EuropaCup 判全场比分，UpperHalf 判上半场，DowmHalf 判下半场（全场减半场）；
        /// 其余按 MatchSummaryAnalysis.Kind 的含义判全场
        /// </summary>
        public static PlayType AnalysisType(PlayType type) => type is PlayType.EuropaCup or PlayType.UpperHalf or PlayType.DowmHalf ? PlayType.EuropeOdds : type;

        /// <summary>
        /// TestCurrentAsync uses this list for its query and CalculationRightCount uses it for its
        /// per-company filter, so both stages agree on which rows count.
        /// </summary>
        private static List<PlayType> OddsTypes(PlayType type) => MatchSummaryAnalysis.OddsTypes(AnalysisType(type)).Append(type).ToList();

        /// <summary>
        /// 判定用的比分；半场比分未知（负数）时为负
        /// </summary>
        private static (decimal Home, decimal Visiting) Scores(PlayType type, MatchesDto match) => type switch
        {
            PlayType.UpperHalf => (match.HomeTeamHalfScore, match.VisitingTeamHalfScore),
            PlayType.DowmHalf when match.HomeTeamHalfScore < 0 || match.VisitingTeamHalfScore < 0 => (-1, -1),
            PlayType.DowmHalf => (match.HomeTeamScore - match.HomeTeamHalfScore, match.VisitingTeamScore - match.VisitingTeamHalfScore),
            _ => (match.HomeTeamScore, match.VisitingTeamScore)
        };
    }
}
