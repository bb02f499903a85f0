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

        /// <summary>
        /// 篮球临场让球分析
        /// </summary>
        public Task MatchSummaryDataTiTan007BasketBallLinChangRangQiu(Matches match, string matchCodePre, string codePre) => throw new NotImplementedException("MatchSummaryDataTiTan007BasketBallLinChangRangQiu");

        /// <summary>
        /// 篮球临场进球分析
        /// </summary>
        public Task MatchSummaryDataTiTan007BasketBallLinChangJinQiu(Matches match, string matchCodePre, string codePre) => throw new NotImplementedException("MatchSummaryDataTiTan007BasketBallLinChangJinQiu");

        /// <summary>
        /// 篮球临场胜负分析
        /// </summary>
        public Task MatchSummaryDataTiTan007BasketBallLinChangShengFu(Matches match, string matchCodePre, string codePre) => throw new NotImplementedException("MatchSummaryDataTiTan007BasketBallLinChangShengFu");
    }

    /// <summary>
    /// 赛事结果处理
    /// </summary>
    public class MatchResultDeal : ITransientDependency
    {
    }
}
