using Volo.Abp.DependencyInjection;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Sport;

namespace QuaviNia.XTime.SportAnalyse.Tasks
{
    /// <summary>
    /// 赛事分析数据生成
    /// </summary>
    public partial class MakeMatchSummaryData : ITransientDependency
    {
        /// <summary>
        /// 足球临场分析
        /// </summary>
        public Task MatchSummaryDataLinChang(Matches match) => throw new NotImplementedException("MatchSummaryDataLinChang");

        /// <summary>
        /// 足球多源临场分析
        /// </summary>
        public Task MatchSummaryDataMultyLinChang(Matches match, List<PlayType> playTypes) => throw new NotImplementedException("MatchSummaryDataMultyLinChang");
    }

    /// <summary>
    /// 赛事结果处理
    /// </summary>
    public class MatchResultDeal : ITransientDependency
    {
    }
}
