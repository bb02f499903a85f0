/*
 * Declares the persisted records of the sports analysis domain: sports, regions, leagues and their
 * seasons, teams, matches, odds companies and their source-site counterparts, league configs, raw
 * odds data, analysis results and league statistics. Every entity is a fully audited aggregate
 * root keyed by Guid and is tenant-aware through IMultiTenant. Parent keys such as ChannelId,
 * SportId, SectionId and SiteId are plain Guid properties with no navigation. The managers fill
 * them in from parent records they look up. Most setters are internal, so outside this assembly,
 * state changes only through constructors, the few public setters and the Change methods.
 */
using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;
using QuaviNia.XTime.Enum;
using QuaviNia.XTime.SportAnalyse.Enum;

namespace QuaviNia.XTime.SportAnalyse.Sport
{
    /// <summary>
    /// 运动（足球、篮球……）：由用户录入
    /// </summary>
    public class Sports : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        /// <summary>
        /// The setter is protected and the constructor does not take a tenant, so TenantId stays
        /// null unless the persistence layer or a subclass sets it.
        /// </summary>
        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid ChannelId { get; protected set; }
        public virtual Guid SiteId { get; protected set; }
        public virtual string Title { get; protected set; }
        public virtual string Code { get; protected set; }
        public virtual Status Status { get; protected set; }

        /// <summary>
        /// The protected parameterless constructor lets the persistence layer materialize
        /// instances; application code must use the public constructor.
        /// </summary>
        protected Sports() { }

        /// <summary>
        /// This is the only entity shown that receives all of its data through its constructor; the
        /// others start from an id and are filled through internal setters.
        /// </summary>
        public Sports(Guid id, Guid channelId, Guid siteId, string title, string code, Status status) : base(id)
        {
            ChannelId = channelId;
            SiteId = siteId;
            Title = title;
            Code = code;
            Status = status;
        }
    }

    /// <summary>
    /// 地区
    /// </summary>
    public class Regions : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        /// <summary>
        /// Unlike Sports, these setters are internal, so RegionsManager can assign them after
        /// construction.
        /// </summary>
        public virtual Guid ChannelId { get; internal set; }
        public virtual Guid SportId { get; internal set; }
        /// <summary>
        /// A null ParentId marks a region without a parent. Layer is stored as given and is not
        /// derived from ParentId anywhere here.
        /// </summary>
        public virtual Guid? ParentId { get; internal set; }
        public virtual int Layer { get; internal set; }
        public virtual string Title { get; internal set; }
        public virtual string ShortTitle { get; internal set; }
        public virtual string Code { get; internal set; }
        public virtual string ICO { get; internal set; }
        public virtual string Thumb { get; internal set; }
        public virtual Status Status { get; internal set; }
        public virtual int Sort { get; internal set; }

        protected Regions() { }

        /// <summary>
        /// Only the id is set here; ChannelId comes from the sport and every other value from the
        /// caller, all assigned afterwards.
        /// </summary>
        public Regions(Guid id) : base(id) { }
    }

    /// <summary>
    /// 联赛
    /// </summary>
    public class Sections : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        /// <summary>
        /// ChannelId and SportId are copied from the region by SectionsManager and are refreshed
        /// only when the region changes or ChannelId is still Guid.Empty.
        /// </summary>
        public virtual Guid ChannelId { get; internal set; }
        public virtual Guid SportId { get; internal set; }
        public virtual Guid RegionId { get; internal set; }
        public virtual Guid? ParentId { get; internal set; }
        public virtual string Title { get; internal set; }
        public virtual string ShortTitle { get; internal set; }
        /// <summary>
        /// SubTitle is the only property here with a protected setter, so other code changes it
        /// only through ChangeSubTitle.
        /// </summary>
        public virtual string SubTitle { get; protected set; }
        public virtual string Code { get; internal set; }
        public virtual string ICO { get; internal set; }
        public virtual string Thumb { get; internal set; }
        public virtual SectionType Type { get; internal set; }
        public virtual string Synopsis { get; internal set; }
        public virtual Status Status { get; internal set; }
        public virtual bool IsHot { get; internal set; }
        public virtual int Level { get; internal set; }
        public virtual int Sort { get; internal set; }
        public virtual bool IsCollect { get; internal set; }
        public virtual string Color { get; internal set; }

        protected Sections() { }

        public Sections(Guid id) : base(id) { }

        /// <summary>
        /// Assigns the value as given, null included, with no checks.
        /// </summary>
        public void ChangeSubTitle(string subTitle) => SubTitle = subTitle;

        /// <summary>
        /// ChangeICO is public while the ICO setter is internal, so this is how code outside the
        /// assembly replaces ICO.
        /// </summary>
        public void ChangeICO(string ico) => ICO = ico;
    }

    /// <summary>
    /// 联赛赛季
    /// </summary>
    public class SectionSeasons : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid SectionId { get; internal set; }
        /// <summary>
        /// Season is a free-form string; nothing here parses or validates it.
        /// </summary>
        public virtual string Season { get; internal set; }
        public virtual Status Status { get; internal set; }

        protected SectionSeasons() { }

        public SectionSeasons(Guid id) : base(id) { }
    }

    /// <summary>
    /// 球队
    /// </summary>
    public class Teams : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        /// <summary>
        /// Teams are linked to a sport only; nothing here ties a team to a league or region.
        /// </summary>
        public virtual Guid SportId { get; internal set; }
        public virtual string Title { get; internal set; }
        public virtual string EnglishTitle { get; internal set; }
        public virtual string CantoneseTitle { get; internal set; }
        public virtual string Code { get; internal set; }
        public virtual string ICO { get; internal set; }
        public virtual string Thumb { get; internal set; }
        public virtual string WebSite { get; internal set; }
        public virtual string Synopsis { get; internal set; }
        public virtual string City { get; internal set; }
        public virtual string Home { get; internal set; }
        public virtual Status Status { get; internal set; }
        public virtual int Sort { get; internal set; }

        protected Teams() { }

        public Teams(Guid id) : base(id) { }
    }

    /// <summary>
    /// 赛事；StartDate 为 yyyyMMddHHmm 数字，Result 为 [玩法编码, 标记] 对的 JSON 列表；排名为空串而非 null（MatchCurrentCollectJob 对其 ToString）
    /// </summary>
    public class Matches : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid ChannelId { get; internal set; }
        public virtual Guid SiteId { get; internal set; }
        public virtual Guid SportId { get; internal set; }
        public virtual Guid SectionId { get; internal set; }
        public virtual Guid? RoundId { get; internal set; }
        public virtual string Code { get; internal set; }
        /// <summary>
        /// TestCurrentAsync sorts matches by this number to find the newest ones, so the order is
        /// only chronological while every value uses the same digit layout.
        /// </summary>
        public virtual long StartDate { get; internal set; }
        public virtual int Duration { get; internal set; }
        /// <summary>
        /// Only matches whose status is 完场 take part in the config replay; all other statuses are
        /// filtered out there.
        /// </summary>
        public virtual MatcheStatus Status { get; internal set; }
        public virtual Guid HomeTeamId { get; internal set; }
        public virtual Guid VisitingTeamId { get; internal set; }
        /// <summary>
        /// Scores are decimal. The config replay derives the second half as the full-time score
        /// minus the half-time score.
        /// </summary>
        public virtual decimal HomeTeamScore { get; internal set; }
        public virtual decimal VisitingTeamScore { get; internal set; }
        /// <summary>
        /// A negative half-time score is treated as unknown by the config replay, so neither
        /// half-based play type is judged for that match.
        /// </summary>
        public virtual decimal HomeTeamHalfScore { get; internal set; }
        public virtual decimal VisitingTeamHalfScore { get; internal set; }
        public virtual decimal HomeTeamOvertimeScore { get; internal set; }
        public virtual decimal VisitingTeamOvertimeScore { get; internal set; }
        public virtual int HomeTeamRedCard { get; internal set; }
        public virtual int VisitingTeamRedCard { get; internal set; }
        public virtual int HomeTeamYellowCard { get; internal set; }
        public virtual int VisitingTeamYellowCard { get; internal set; }
        /// <summary>
        /// Both rank strings default to an empty string, so a freshly built match never holds null
        /// here, although the update path can still assign null.
        /// </summary>
        public virtual string HomeTeamRank { get; internal set; } = "";
        public virtual string VisitingTeamRank { get; internal set; } = "";
        public virtual bool IsWalking { get; internal set; }
        public virtual decimal InitialIndex { get; internal set; }
        public virtual int KickOff { get; internal set; }
        public virtual int HomeTeamCornerKick { get; internal set; }
        public virtual int GuestTeamCornerKick { get; internal set; }
        public virtual int Penalty { get; internal set; }
        public virtual int WinningTeam { get; internal set; }
        public virtual string Remark { get; internal set; }
        public virtual decimal SizesBalls { get; internal set; }
        public virtual string MoreInfo { get; internal set; }
        /// <summary>
        /// Defaults to an empty JSON array; MatchesManager.CreateAsync also sets the same value
        /// explicitly.
        /// </summary>
        public virtual string Result { get; internal set; } = "[]";
        /// <summary>
        /// ConfidenceIndex and PlayNo have public setters, unlike most other match fields, and
        /// MatchesManager.UpdateAsync touches neither.
        /// </summary>
        public virtual int ConfidenceIndex { get; set; }
        /// <summary>竞彩编号，JSON 数组，如 ["竞001"]</summary>
        public virtual string PlayNo { get; set; }

        protected Matches() { }

        public Matches(Guid id) : base(id) { }
    }

    /// <summary>
    /// 赔率公司
    /// </summary>
    public class Companies : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid ChannelId { get; internal set; }
        public virtual Guid SiteId { get; internal set; }
        public virtual Guid SportId { get; internal set; }
        /// <summary>
        /// Each company row belongs to one play type; the config replay does not filter companies
        /// by this field, only by channel.
        /// </summary>
        public virtual PlayType Type { get; internal set; }
        public virtual string Title { get; internal set; }
        public virtual string Code { get; internal set; }
        public virtual string ICO { get; internal set; }
        public virtual string Thumb { get; internal set; }
        public virtual string Synopsis { get; internal set; }
        public virtual Status Status { get; internal set; }
        public virtual int Sort { get; internal set; }
        public virtual bool IsCollect { get; internal set; }

        protected Companies() { }

        public Companies(Guid id) : base(id) { }
    }

    /// <summary>
    /// 来源站点的公司，CompanyId 指向系统公司(Companies)
    /// </summary>
    public class SourceSiteCompanies : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid SourceSiteId { get; internal set; }
        public virtual Guid SportId { get; internal set; }
        public virtual PlayType Type { get; internal set; }
        public virtual string Title { get; internal set; }
        public virtual string Code { get; internal set; }
        public virtual string ICO { get; internal set; }
        public virtual string Thumb { get; internal set; }
        public virtual string Synopsis { get; internal set; }
        /// <summary>
        /// A null CompanyId leaves the source company unlinked to any system company.
        /// </summary>
        public virtual Guid? CompanyId { get; internal set; }
        public virtual Status Status { get; internal set; }
        public virtual int Sort { get; internal set; }
        public virtual bool IsCollect { get; internal set; }

        protected SourceSiteCompanies() { }

        public SourceSiteCompanies(Guid id) : base(id) { }
    }

    /// <summary>
    /// 联赛配置：某联赛某玩法用哪家公司的数据，Config 为 SectionConfigsConfig 的 JSON，TestResult 为测试结果 JSON
    /// </summary>
    public class SectionConfigs : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid ChannelId { get; internal set; }
        public virtual Guid SectionId { get; internal set; }
        /// <summary>
        /// This company is the one marked Op when the config is tested against every company in the
        /// channel.
        /// </summary>
        public virtual Guid CompanyId { get; internal set; }
        public virtual PlayType Type { get; internal set; }
        /// <summary>
        /// SelectAsync deserializes this into SectionConfigsConfig; a null or empty value yields no
        /// config object.
        /// </summary>
        public virtual string Config { get; internal set; }
        public virtual string TestResult { get; internal set; }
        /// <summary>
        /// RightTotalProportion is written by SectionConfigsManager.UpdateTestResult. When it comes
        /// from CalculationRightCount it is a ratio between 0 and 1 rounded to four places.
        /// </summary>
        public virtual decimal RightTotalProportion { get; internal set; }

        protected SectionConfigs() { }

        /// <summary>
        /// This is the only entity shown whose constructor accepts a tenant id; all the others
        /// leave TenantId to persistence.
        /// </summary>
        public SectionConfigs(Guid id, Guid? tenantId = null) : base(id)
        {
            TenantId = tenantId;
        }
    }

    /// <summary>
    /// 赛事赔率数据，Data 为记录列表的 JSON
    /// </summary>
    public class MatchDatas : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid ChannelId { get; internal set; }
        public virtual Guid SiteId { get; internal set; }
        /// <summary>
        /// SectionId is copied from the match when MatchDatasManager creates the row, so
        /// league-wide queries need no join; it is Guid.Empty when the match was not found.
        /// </summary>
        public virtual Guid SectionId { get; internal set; }
        public virtual Guid MatchId { get; internal set; }
        public virtual Guid CompanyId { get; internal set; }
        public virtual Guid SourceSiteId { get; internal set; }
        /// <summary>
        /// The config replay selects rows by this type, using the analysis odds types plus the
        /// requested play type.
        /// </summary>
        public virtual PlayType Type { get; internal set; }
        /// <summary>
        /// Data has a public setter, so collectors can refresh the odds JSON of an existing row in
        /// place.
        /// </summary>
        public virtual string Data { get; set; }

        protected MatchDatas() { }

        public MatchDatas(Guid id) : base(id) { }
    }

    /// <summary>
    /// 赛事分析数据（每场每玩法一条）
    /// </summary>
    public class MatchSummaryDatas : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        public virtual Guid MatchId { get; internal set; }
        /// <summary>
        /// SectionId is copied from the match at creation and is Guid.Empty when the match was
        /// missing.
        /// </summary>
        public virtual Guid SectionId { get; internal set; }
        public virtual PlayType Type { get; internal set; }
        public virtual string Data { get; internal set; }
        /// <summary>
        /// Result and ConfidenceIndex are stored as given by the caller; nothing here computes
        /// them.
        /// </summary>
        public virtual int Result { get; internal set; }
        public virtual int ConfidenceIndex { get; internal set; }
        public virtual SummarySource Source { get; internal set; }

        protected MatchSummaryDatas() { }

        public MatchSummaryDatas(Guid id) : base(id) { }
    }

    /// <summary>
    /// 多源赛事分析数据（每场每玩法一条）
    /// </summary>
    public class MatchSummaryDataMulty : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        /// <summary>
        /// Unlike MatchSummaryDatas, this record has no SectionId or Source, so league filtering
        /// needs the match.
        /// </summary>
        public virtual Guid MatchId { get; internal set; }
        public virtual PlayType Type { get; internal set; }
        public virtual string Data { get; internal set; }
        public virtual int Result { get; internal set; }

        protected MatchSummaryDataMulty() { }

        public MatchSummaryDataMulty(Guid id) : base(id) { }
    }

    /// <summary>
    /// 联赛概率统计：各玩法(编码 1、2、3)的推荐数与命中数
    /// </summary>
    public class SectionProbabilityStatistics : FullAuditedAggregateRoot<Guid>, IMultiTenant
    {
        public virtual Guid? TenantId { get; protected set; }
        /// <summary>
        /// Every setter is protected, so a statistics row is fully defined by its constructor and
        /// cannot be changed through internal setters.
        /// </summary>
        public virtual Guid SectionId { get; protected set; }
        /// <summary>
        /// TotalCount is stored independently of the per-type counts; nothing here checks that they
        /// add up.
        /// </summary>
        public virtual int TotalCount { get; protected set; }
        public virtual int PlayType1Count { get; protected set; }
        public virtual int PlayType1RightCount { get; protected set; }
        public virtual int PlayType2Count { get; protected set; }
        public virtual int PlayType2RightCount { get; protected set; }
        public virtual int PlayType3Count { get; protected set; }
        public virtual int PlayType3RightCount { get; protected set; }

        protected SectionProbabilityStatistics() { }

        public SectionProbabilityStatistics(Guid id, Guid sectionId, int totalCount, int playType1Count, int playType1RightCount,
            int playType2Count, int playType2RightCount, int playType3Count, int playType3RightCount) : base(id)
        {
            // The constructor arguments map one to one onto the properties; TenantId is not among
            // them.
            SectionId = sectionId;
            TotalCount = totalCount;
            PlayType1Count = playType1Count;
            PlayType1RightCount = playType1RightCount;
            PlayType2Count = playType2Count;
            PlayType2RightCount = playType2RightCount;
            PlayType3Count = playType3Count;
            PlayType3RightCount = playType3RightCount;
        }
    }
}
