namespace QuaviNia.XTime.SportAnalyse.Enum
{
    /// <summary>
    /// 玩法：联赛配置、赛事数据、多源分析数据和公司的类型。1 进球、2 胜平负、3 让球是 Matches.Result 统计的编码；
    /// 其余各有自己的值，写入 Result 的编码互不重复
    /// </summary>
    public enum PlayType
    {
        /// <summary>未设置</summary>
        None = 0,
        /// <summary>进球</summary>
        FootballLet = 1,
        /// <summary>胜平负</summary>
        EuropeOdds = 2,
        /// <summary>让球</summary>
        Asian = 3,
        Range = 4, JinQiu, ShengPingFu,
        LinChangJinQiu, LinChangRangQiu, LinChangShengPingFu, ChangRangQiu, ChangShengPingFu,
        让球, 不让球, 全场,
        BasketballRangQiu, BasketballJinQiu, BasketballShengPingFu,
        Euro, Path, MatchCode, MatchCode1X2, MatchCode3I1,
        EuropaCup, UpperHalf, DowmHalf,
        /// <summary>三合一赔率页的第 1、2、3 张表</summary>
        E, P, A,
        RangQiu, JinQiuShu, BanQuanChang, BiFen
    }

    /// <summary>
    /// 赛事状态，值即球探(nowscore)的状态码
    /// </summary>
    public enum MatcheStatus
    {
        未开赛 = 0,
        上半场 = 1,
        中场 = 2,
        下半场 = 3,
        加时 = 4,
        点球决战 = 5,
        完场 = -1,
        取消 = -10,
        待定 = -11,
        比赛腰斩 = -12,
        中断 = -13,
        延期 = -14
    }

    /// <summary>
    /// 联赛类型（赛制），地区采集也用它记大洲
    /// </summary>
    public enum SectionType
    {
        None = 0, League = 1, Cup = 2, MatchGroup = 3,
        Guoji = 4, Ouzhou = 5, Beimei = 6, Yizhou = 7, Feizhou = 8
    }

    /// <summary>
    /// 联赛配置的时间类型：开赛前分钟数或钟点(HH:mm)
    /// </summary>
    public enum SectionConfigTimeType
    {
        Minute = 1,
        Time = 2
    }

    /// <summary>
    /// 分析数据来源
    /// </summary>
    public enum SummarySource
    {
        System = 1,
        Team = 2
    }

    /// <summary>
    /// 竞彩结果标记（Result 对的第二项）
    /// </summary>
    public enum QsmsMatchesResult
    {
        HasResource = 0
    }

    /// <summary>
    /// 配置测试中的公司类型：Op 为当前配置所用的公司（比较基准）
    /// </summary>
    public enum TestConfigCompanyType
    {
        None = 0,
        Op = 1
    }
}
