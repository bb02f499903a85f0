/*
 * Data-transfer shapes for matches, their odds, per-company configs and analysis results, plus
 * small request objects for collection jobs. Analysis fields carry JSON text that
 * MatchSummaryAnalysis parses and writes back. The odds rows in MatchDatasDto.Data feed a time
 * window set by SectionConfigsConfig. The resulting PlayType5DataDto is stored in
 * MatchSummaryDatasDto.Data, and a [play type, 0] pair is then merged into MatchesDto.Result.
 * CalculationRightCountResultDto reports how such picks scored against final scores, match by
 * match.
 */
using QuaviNia.XTime.SportAnalyse.Enum;

namespace QuaviNia.XTime.SportAnalyse.Sport.Admin.Dtos
{
    /// <summary>
    /// 赛事
    /// </summary>
    public class MatchesDto
    {
        public Guid Id { get; set; }
        public Guid ChannelId { get; set; }
        public Guid SiteId { get; set; }
        public string Code { get; set; }
        public int Duration { get; set; }
        /// <summary>
        /// Kick-off stored as the twelve digits yyyyMMddHHmm. MatchSummaryAnalysis.KickOff parses
        /// it, and a value that fails to parse yields DateTime.MinValue, which disables every time
        /// window.
        /// </summary>
        public long StartDate { get; set; }
        public MatcheStatus Status { get; set; }
        public Guid HomeTeamId { get; set; }
        public Guid VisitingTeamId { get; set; }
        /// <summary>
        /// Full-time scores are what MatchSummaryAnalysis.Verdict compares: the home minus visiting
        /// difference for handicap picks, and their sum for goal-line picks.
        /// </summary>
        public decimal HomeTeamScore { get; set; }
        public decimal VisitingTeamScore { get; set; }
        public decimal HomeTeamHalfScore { get; set; }
        public decimal VisitingTeamHalfScore { get; set; }
        public decimal HomeTeamOvertimeScore { get; set; }
        public decimal VisitingTeamOvertimeScore { get; set; }
        public int HomeTeamRedCard { get; set; }
        public int VisitingTeamRedCard { get; set; }
        public int HomeTeamYellowCard { get; set; }
        public int VisitingTeamYellowCard { get; set; }
        public string HomeTeamRank { get; set; }
        public string VisitingTeamRank { get; set; }
        public int HomeTeamCornerKick { get; set; }
        public int GuestTeamCornerKick { get; set; }
        public decimal InitialIndex { get; set; }
        public bool IsWalking { get; set; }
        public int KickOff { get; set; }
        public int Penalty { get; set; }
        public int WinningTeam { get; set; }
        public decimal SizesBalls { get; set; }
        /// <summary>
        /// [玩法编码, 标记] 对的 JSON 列表
        /// </summary>
        public string Result { get; set; }
    }

    /// <summary>
    /// 赛事赔率数据
    /// </summary>
    public class MatchDatasDto
    {
        /// <summary>
        /// One stored odds feed for one match, company and odds type; SourceSiteId identifies the
        /// site it was collected from.
        /// </summary>
        public Guid ChannelId { get; set; }
        public Guid SiteId { get; set; }
        public Guid SectionId { get; set; }
        public Guid MatchId { get; set; }
        public Guid CompanyId { get; set; }
        public Guid SourceSiteId { get; set; }
        /// <summary>
        /// Matched against MatchSummaryAnalysis.OddsTypes, so either naming of the same table (for
        /// example Range or E for handicap) is accepted for a configured play type.
        /// </summary>
        public PlayType Type { get; set; }
        /// <summary>
        /// JSON array of string rows [minute, odds1, line or odds2, odds3, MM-dd, HH:mm, ...],
        /// deserialized as List&lt;List&lt;string&gt;&gt; by MatchSummaryAnalysis.Analyse.
        /// </summary>
        public string Data { get; set; }
    }

    /// <summary>
    /// 公司
    /// </summary>
    public class CompaniesDto
    {
        public Guid Id { get; set; }
        public Guid ChannelId { get; set; }
        public Guid SiteId { get; set; }
        public string Title { get; set; }
        public string Code { get; set; }
        public string ICO { get; set; }
        public string Thumb { get; set; }
        public string Synopsis { get; set; }
        public QuaviNia.XTime.Enum.Status Status { get; set; }
        public int Sort { get; set; }
    }

    /// <summary>
    /// 赛事分析数据更新
    /// </summary>
    public class MatchSummaryDatasUpdateRequestDto
    {
        /// <summary>
        /// 分析数据，保存为 JSON
        /// </summary>
        public object Data { get; set; }
        /// <summary>
        /// The shown analysis callers leave Result and ConfidenceIndex at 0 and set Source to
        /// System.
        /// </summary>
        public int Result { get; set; }
        public int ConfidenceIndex { get; set; }
        public SummarySource Source { get; set; }
    }

    /// <summary>
    /// 赛事分析数据
    /// </summary>
    public class MatchSummaryDatasDto
    {
        public Guid Id { get; set; }
        public Guid MatchId { get; set; }
        public PlayType Type { get; set; }
        /// <summary>
        /// May hold a single PlayType5DataDto object, an array of them, or a bare array of rows;
        /// MatchSummaryAnalysis.Read accepts all three shapes.
        /// </summary>
        public string Data { get; set; }
        public int Result { get; set; }
        public int ConfidenceIndex { get; set; }
        public SummarySource Source { get; set; }
    }

    /// <summary>
    /// 赛事结果更新：Result 为 [玩法编码, 标记] 对；IsAdditional 为 true 时只替换同编码的对
    /// </summary>
    public class MatcheResultUpdateRequestDto
    {
        public bool IsAdditional { get; set; }
        /// <summary>
        /// Each inner list is a pair; the analysis jobs send a single [(int)playType, 0] pair with
        /// IsAdditional true, so repeated runs overwrite their own pair rather than appending
        /// duplicates.
        /// </summary>
        public List<List<int>> Result { get; set; } = new();
    }

    /// <summary>
    /// 临场分析数据
    /// </summary>
    public class PlayType5DataDto
    {
        /// <summary>
        /// Handicap or goal line taken from the last odds row; it is null for win/draw/lose
        /// analysis and is used as the pick's line when judging.
        /// </summary>
        public string R { get; set; }
        /// <summary>
        /// Each row is [label, last odds, rise flag 1/0, 0, grade 0–5]; the label is left out for
        /// basketball goal lines. Pick reads the flag and grade from the end of the row, so both
        /// lengths work.
        /// </summary>
        public List<List<object>> D { get; set; } = new();
        public bool IsRight { get; set; }
    }

    /// <summary>
    /// 联赛概率统计创建
    /// </summary>
    public class SectionProbabilityStatisticsCreateRequestDto
    {
        public Guid SectionId { get; set; }
        public int TotalCount { get; set; }
        public int PlayType1Count { get; set; }
        public int PlayType1RightCount { get; set; }
        public int PlayType2Count { get; set; }
        public int PlayType2RightCount { get; set; }
        public int PlayType3Count { get; set; }
        public int PlayType3RightCount { get; set; }
    }

    /// <summary>
    /// 联赛配置当前效果测试请求
    /// </summary>
    public class SectionConfigsTestCurrentRequestDto
    {
        public int MatchesCount { get; set; }
        public List<Guid> SectionIds { get; set; } = new();
        public PlayType Type { get; set; }
    }

    /// <summary>
    /// 联赛配置（SectionConfigs.Config 的 JSON）
    /// </summary>
    public class SectionConfigsConfig
    {
        /// <summary>
        /// DealTime gates processing: nothing is analysed before it. StartTime and EndTime bound
        /// which odds rows count as first and last.
        /// </summary>
        public SectionConfigTimeItem DealTime { get; set; }
        public SectionConfigTimeItem StartTime { get; set; }
        public SectionConfigTimeItem EndTime { get; set; }
    }

    /// <summary>
    /// 配置时间：Minute 时 Value 为开赛前分钟数，Time 时为当天 "HH:mm"
    /// </summary>
    public class SectionConfigTimeItem
    {
        public SectionConfigTimeType Type { get; set; }
        /// <summary>
        /// Minute values go through int.TryParse. The football rules read Time values with the
        /// "H:mm" format, so "9:05" and "19:05" both parse.
        /// </summary>
        public string Value { get; set; }
    }

    /// <summary>
    /// 联赛配置当前效果测试结果（每个联赛一项）
    /// </summary>
    public class SectionConfigsTestCurrentResultDto
    {
        public SectionConfigsTestCurrentResultSection Section { get; set; }
        public List<SectionConfigsTestCurrentResultType> Types { get; set; } = new();
    }

    public class SectionConfigsTestCurrentResultSection
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
    }

    /// <summary>
    /// 每个玩法的各公司结果，最好的在前
    /// </summary>
    public class SectionConfigsTestCurrentResultType
    {
        public PlayType Type { get; set; }
        public List<SectionConfigsTestCurrentResultCompany> CompanyResults { get; set; } = new();
    }

    public class SectionConfigsTestCurrentResultCompany
    {
        public SectionConfigsTestCompany Company { get; set; }
        public int TotalMatchCount { get; set; }
        /// <summary>
        /// Proportion figure for one company over the tested matches.
        /// </summary>
        public decimal TotalProportion { get; set; }
    }

    public class SectionConfigsTestCompany
    {
        public Guid Id { get; set; }
        public string Title { get; set; }
        public TestConfigCompanyType Type { get; set; }
    }

    /// <summary>
    /// 联赛当前配置
    /// </summary>
    public class SectionConfigsSelectDto
    {
        public Guid Id { get; set; }
        public Guid SectionId { get; set; }
        public PlayType Type { get; set; }
        public Guid CompanyId { get; set; }
        public SectionConfigsConfig Config { get; set; }
        public CalculationRightCountResultDto TestResult { get; set; }
    }

    /// <summary>
    /// 配置效果计算结果
    /// </summary>
    public class CalculationRightCountResultDto
    {
        public int TotalMatchCount { get; set; }
        /// <summary>
        /// PickCount counts matches that received a recommendation; RightCount counts those whose
        /// verdict is 1.
        /// </summary>
        public int PickCount { get; set; }
        public int RightCount { get; set; }
        public decimal RightTotalProportion { get; set; }
        public List<CalculationRightCountItemDto> Items { get; set; } = new();
    }

    /// <summary>
    /// 每场明细：推荐及判定（1 中、0 不中、-1 无推荐）
    /// </summary>
    public class CalculationRightCountItemDto
    {
        public Guid MatchId { get; set; }
        public string Code { get; set; }
        public string Pick { get; set; }
        /// <summary>
        /// Holds the value returned by MatchSummaryAnalysis.Verdict.
        /// </summary>
        public int Verdict { get; set; }
    }
}

namespace QuaviNia.XTime.SportAnalyse.Tasks.Dtos
{
    /// <summary>
    /// 时间窗口内的首条与末条赔率
    /// </summary>
    public class LinChangDataDto
    {
        /// <summary>
        /// Raw odds rows as strings; column 2 holds the line for two-way markets, and a change in
        /// it between FirstData and LastData zeroes the rise flags.
        /// </summary>
        public List<string> FirstData { get; set; }
        public List<string> LastData { get; set; }
    }
}

namespace QuaviNia.XTime.SportAnalyse.Sport.Tasks.Dtos
{
    /// <summary>
    /// 赛区数据（infoHeader.js 的一项）
    /// </summary>
    public class RegionData
    {
        public string InfoId { get; set; }
        public string Name { get; set; }
        public string ImageUrl { get; set; }
        /// <summary>
        /// 大洲序号 0–5
        /// </summary>
        public int Unknown { get; set; }
        public List<Competition> Competitions { get; set; } = new();
    }

    /// <summary>
    /// 赛事：Type 1 联赛，2 杯赛
    /// </summary>
    public class Competition
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public int Unknown { get; set; }
        public List<string> Seasons { get; set; } = new();
    }

    public class RegionsCollectJobRequestDto
    {
        public Guid TenantId { get; set; }
        public Guid ChannelId { get; set; }
    }

    public class SectionsCollectJobRequestDto
    {
        /// <summary>
        /// 编码前缀，默认空
        /// </summary>
        public string CodePre { get; set; } = "";
    }
}

namespace QuaviNia.XTime.SportAnalyse.Sport.Dtos.Tasks
{
    public class MatchCurrentCollectJobRequestDto
    {
        public Guid ChannelId { get; set; }
    }
}

namespace QuaviNia.XTime.SportAnalyse.Sport.Dtos
{
    public class MatchSummaryDataLinChangJobRequestDto
    {
        public Guid SportId { get; set; }
    }
}
