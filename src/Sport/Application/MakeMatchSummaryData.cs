/*
 * Football pre-match analysis drives the shared rules in MatchSummaryAnalysis for each league
 * config of a match. MatchSummaryDataLinChang stores one analysis per configured play type and
 * flags the match result with [type, 0]. MatchSummaryDataMultyLinChang normalises requested play
 * types to their meaning and merges one analysis per company into a single multi-source record.
 * Both go through LinChangDataAsync, which checks the deal time, loads the stored odds for that
 * company and replays them through the config's window. Services are resolved from the injected
 * provider on each use.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Admin;
using QuaviNia.XTime.SportAnalyse.Sport.Admin.Dtos;

namespace QuaviNia.XTime.SportAnalyse.Tasks
{
    /// <summary>
    /// 赛事分析数据生成
    /// </summary>
    public partial class MakeMatchSummaryData : ITransientDependency
    {
        private readonly IServiceProvider _serviceProvider;

        /// <summary>
        /// 各部分按需从容器取服务（与任务同一作用域）
        /// </summary>
        public MakeMatchSummaryData(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Resolved on every call rather than cached. GetRequiredService throws when the service is
        /// not registered.
        /// </summary>
        private T Get<T>() => _serviceProvider.GetRequiredService<T>();

        /// <summary>
        /// 足球临场分析：联赛的让球(Asian)、进球(FootballLet)、胜平负(EuropeOdds)配置各按其公司的赔率分析，
        /// 存为该玩法的分析数据，并在赛事 Result 中加 [玩法编码, 0]
        /// </summary>
        public async Task MatchSummaryDataLinChang(Matches match)
        {
            // Only the three base play types are handled here; other config types in the league
            // are ignored.
            var configs = await Get<ISectionConfigsRepository>().GetListAsync(x => x.SectionId == match.SectionId
                && (x.Type == PlayType.Asian || x.Type == PlayType.FootballLet || x.Type == PlayType.EuropeOdds));
            foreach (var config in configs)
            {
                // Null means the deal time has not come or no odds fell inside the window; nothing
                // is written for that config then.
                var data = await LinChangDataAsync(match, config.Type, config);
                if (data == null)
                {
                    continue;
                }
                await Get<IMatchSummaryDatasAdminAppService>().UpdateAsync(match.Id, config.Type, new MatchSummaryDatasUpdateRequestDto { Data = data, Source = SummarySource.System });
                await Get<IMatchesAdminAppService>().UpdateAsync(match.Id, new MatcheResultUpdateRequestDto
                {
                    IsAdditional = true,
                    Result = new List<List<int>> { new() { (int)config.Type, 0 } }
                });
            }
        }

        /// <summary>
        /// 足球多源临场分析：每个玩法按含义取配置类型（让球→Asian、不让球→EuropeOdds、全场→FootballLet），
        /// 该玩法每个配置的公司各自分析，合为该类型的一条多源分析数据
        /// </summary>
        public async Task MatchSummaryDataMultyLinChang(Matches match, List<PlayType> playTypes)
        {
            // Normalising through Kind and then Distinct means, for example, LinChangRangQiu and
            // 让球 both become Asian and are processed once; unknown types map to None and are
            // dropped.
            foreach (var type in playTypes.Select(MatchSummaryAnalysis.Kind).Where(x => x != PlayType.None).Distinct())
            {
                var items = new List<MatchSummaryCompanyDataDto>();
                foreach (var config in await Get<ISectionConfigsRepository>().GetListAsync(x => x.SectionId == match.SectionId && x.Type == type))
                {
                    var data = await LinChangDataAsync(match, type, config);
                    // When a company has several configs of the same type, the first one that
                    // yields data is kept.
                    if (data != null && items.All(x => x.CompanyId != config.CompanyId))
                    {
                        items.Add(new MatchSummaryCompanyDataDto { CompanyId = config.CompanyId, R = data.R, D = data.D });
                    }
                }
                // No record is written when no company produced data, so an earlier multi-source
                // record stays as it was.
                if (items.Any())
                {
                    await Get<IMatchSummaryDataMultyAdminAppService>().UpdateAsync(match.Id, type, JsonHelper.SerializeObject(items));
                }
            }
        }

        /// <summary>
        /// 一个配置的分析：到了处理时间(DealTime)后，取该公司此玩法的赛事赔率在配置窗口内分析；未到时间或无赔率为 null
        /// </summary>
        private async Task<PlayType5DataDto> LinChangDataAsync(Matches match, PlayType type, SectionConfigs config)
        {
            // An empty Config gives a null config. Its DealTime then resolves to null, so such
            // configs never produce data.
            var sectionConfig = string.IsNullOrEmpty(config.Config) ? null : JsonHelper.Deserialize<SectionConfigsConfig>(config.Config);
            var dealTime = MatchSummaryAnalysis.At(sectionConfig?.DealTime, MatchSummaryAnalysis.KickOff(match.StartDate));
            if (dealTime == null || dealTime > DateTime.Now)
            {
                return null;
            }
            var oddsTypes = MatchSummaryAnalysis.OddsTypes(type);
            var datas = await Get<IMatchDatasRepository>().GetListAsync(x => x.MatchId == match.Id && oddsTypes.Contains(x.Type) && x.CompanyId == config.CompanyId);
            // Stored odds records are tried in repository order; the first one that has rows in
            // the window decides the result.
            return datas.Select(x => MatchSummaryAnalysis.Analyse(type, x.Data, sectionConfig, match.StartDate)).FirstOrDefault(x => x != null);
        }
    }

    /// <summary>
    /// 赛事结果处理
    /// </summary>
    public class MatchResultDeal : ITransientDependency
    {
    }
}
