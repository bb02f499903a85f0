/*
 * Basketball pre-match analysis scrapes the odds-history page of one source site for each company
 * configured for the match's league. For each company config it gets a time window from the config
 * relative to kick-off, keeps the earliest and latest odds rows in that window and turns them into
 * per-side implied-probability changes. The result is stored as the match's analysis for the given
 * play type, and a [play type, 0] pair is flagged on the match. The three public entry points
 * differ only in page name, play type and how each row is labelled. They rely on the shared Get<T>
 * service lookup.
 */
using System.Globalization;
using Microsoft.Extensions.Logging;
using QuaviNia.XTime.Common.Helper.Net;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Admin.Dtos;
using QuaviNia.XTime.SportAnalyse.Tasks.Dtos;

namespace QuaviNia.XTime.SportAnalyse.Tasks
{
    /// <summary>
    /// 篮球临场分析（球探 nba.titan007.com）：联赛配置的每家公司，取配置时间窗口内首条与末条赔率，
    /// 算返奖率、概率变化、上涨标记和 0-5 等级，写入分析数据，并在赛事 Result 加 [玩法编码, 0]（3 让球 1 进球 2 胜平负）
    /// </summary>
    public partial class MakeMatchSummaryData
    {
        /// <summary>
        /// Source-site id used to select which company code mappings belong to this scraper.
        /// </summary>
        private static readonly Guid TiTan007Id = Guid.Parse("bdb13197-0df8-11f0-a0db-00163e156873");

        /// <summary>
        /// 赔率变化页的一行（页面按时间倒序）：主/大 赔率、盘口（胜负页无此格）、客/小 赔率、变化时间 HH:mm
        /// </summary>
        private const string OddsRowRegex = @"<tr>\s*<td>(?<home>[\d.]+)</td>\s*(?:<td>(?<line>[^<]*)</td>\s*)?<td>(?<away>[\d.]+)</td>\s*<td>(?<time>\d{1,2}:\d{2})</td>\s*</tr>";

        /// <summary>
        /// 篮球临场让球分析：盘口变了只记末条赔率，否则主、客各记上涨标记和等级
        /// </summary>
        public Task MatchSummaryDataTiTan007BasketBallLinChangRangQiu(Matches match, string matchCodePre, string codePre) =>
            BasketBallLinChang(match, matchCodePre, codePre, "AsianOdds_n", PlayType.Asian, (first, last) => new PlayType5DataDto
            {
                R = last.Line,
                D = BasketBallSides(first, last, first.Line != last.Line, "胜", "负")
            });

        /// <summary>
        /// 篮球临场进球（大小分）分析：同让球，行内不带标签
        /// </summary>
        public Task MatchSummaryDataTiTan007BasketBallLinChangJinQiu(Matches match, string matchCodePre, string codePre) =>
            BasketBallLinChang(match, matchCodePre, codePre, "OverDown_n", PlayType.FootballLet, (first, last) => new PlayType5DataDto
            {
                R = last.Line,
                D = BasketBallSides(first, last, first.Line != last.Line)
            });

        /// <summary>
        /// 篮球临场胜负分析：[["胜", 赔率, 标记, 0, 等级], ["负", ...]]
        /// </summary>
        public Task MatchSummaryDataTiTan007BasketBallLinChangShengFu(Matches match, string matchCodePre, string codePre) =>
            BasketBallLinChang(match, matchCodePre, codePre, "1x2_n", PlayType.EuropeOdds, (first, last) => BasketBallSides(first, last, false, "胜", "负"));

        /// <summary>
        /// Home and Away hold home/over and away/under odds. Line is compared as raw text to detect
        /// a moved line.
        /// </summary>
        private record BasketBallOdds(decimal Home, string Line, decimal Away, DateTime Time)
        {
            /// <summary>两项盘的返奖率 1/(1/主+1/客)，1.90 与 1.90 得 0.95</summary>
            public decimal PayoutRate => 1 / (1 / Home + 1 / Away);
        }

        /// <summary>
        /// For each company, the page is fetched once and reused for every config of that company.
        /// Every config then writes under the playType argument, and the build delegate shapes the
        /// stored Data.
        /// </summary>
        private async Task BasketBallLinChang(Matches match, string matchCodePre, string codePre, string page, PlayType playType,
            Func<BasketBallOdds, BasketBallOdds, object> build)
        {
            var sectionConfigs = await Get<ISectionConfigsRepository>().GetListAsync(x => x.SectionId == match.SectionId);
            // Distinct so each company is looked up once even when it has configs for several play
            // types.
            var companyIds = sectionConfigs.Select(x => (Guid?)x.CompanyId).Distinct().ToList();
            var companies = await Get<ISourceSiteCompaniesRepository>().GetListAsync(x => x.SourceSiteId == TiTan007Id && companyIds.Contains(x.CompanyId) && x.Code.StartsWith(codePre));
            foreach (var company in companies)
            {
                // Site-side ids are obtained by removing the caller's prefixes from the stored
                // match and company codes.
                var url = $"https://nba.titan007.com/odds/{page}.aspx?id={match.Code.Replace(matchCodePre, string.Empty)}&companyid={company.Code.Replace(codePre, string.Empty)}&l=0";
                var html = new HtmlHelper().GetHtmlString(url);
                // Each match becomes a list [home, line, away, time]; rows arrive newest first as
                // they appear on the page.
                var rows = new RegexHelper().GetMachesList(html, OddsRowRegex, new List<string> { "home", "line", "away", "time" });
                foreach (var sectionConfig in sectionConfigs.Where(x => x.CompanyId == company.CompanyId && !string.IsNullOrEmpty(x.Config)))
                {
                    // The window is built against DateTime.Now, so the same config can be skipped
                    // on one run and processed on a later one.
                    var window = BasketBallWindow(JsonHelper.Deserialize<SectionConfigsConfig>(sectionConfig.Config), match.StartDate, DateTime.Now);
                    if (window == null) continue;
                    var (first, last) = BasketBallFirstAndLast(rows, window.Value.Start, window.Value.End);
                    if (first == null)
                    {
                        Get<ILogger<MakeMatchSummaryData>>().LogInformation($"-----{url} 时间窗口内无赔率");
                        continue;
                    }
                    // Analysis data is written before the result flag, so a flagged match already
                    // has its data stored.
                    await Get<IMatchSummaryDatasAdminAppService>().UpdateAsync(match.Id, playType, new MatchSummaryDatasUpdateRequestDto
                    {
                        ConfidenceIndex = 0,
                        Data = build(first, last),
                        Result = 0,
                        Source = SummarySource.System
                    });
                    await Get<IMatchesAdminAppService>().UpdateAsync(match.Id, new MatcheResultUpdateRequestDto
                    {
                        IsAdditional = true,
                        Result = new List<List<int>> { new() { (int)playType, 0 } }
                    });
                }
            }
        }

        /// <summary>
        /// 配置的时间窗口；DealTime 未到时为 null。Minute 为开赛前若干分钟，Time 为当天钟点 HH:mm
        /// </summary>
        private static (DateTime Start, DateTime End)? BasketBallWindow(SectionConfigsConfig config, long startDate, DateTime now)
        {
            // All three times are required; a config missing any of them is skipped like one whose
            // deal time has not come.
            if (config?.DealTime == null || config.StartTime == null || config.EndTime == null) return null;
            var kickOff = MatchSummaryAnalysis.KickOff(startDate);
            // A Minute value that does not parse counts as 0, giving kick-off itself. A Time value
            // that does not parse gives DateTime.MinValue. Clock times use today's date, not the
            // kick-off date.
            DateTime At(SectionConfigTimeItem item)
            {
                if (item.Type == SectionConfigTimeType.Minute)
                {
                    int.TryParse(item.Value, out var minutes);
                    return kickOff.AddMinutes(-minutes);
                }
                DateTime.TryParseExact(now.ToString("yyyy-MM-dd") + " " + item.Value, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time);
                return time;
            }
            // Example: kick-off 19:30 with DealTime Minute "30" gives 19:00. A run at 18:50
            // returns null, and a run at 19:05 returns the start/end pair.
            return At(config.DealTime) > now ? null : (At(config.StartTime), At(config.EndTime));
        }

        /// <summary>
        /// 窗口内最早与最晚的一条。行只带钟点：取窗口开始当天的该钟点，早于窗口开始则算次日（窗口不足一天）
        /// </summary>
        private static (BasketBallOdds First, BasketBallOdds Last) BasketBallFirstAndLast(List<List<string>> rows, DateTime start, DateTime end)
        {
            // Reversed into page-bottom-first order before the stable OrderBy, so rows sharing a
            // clock time keep the lower page row first.
            var inWindow = rows.AsEnumerable().Reverse().Select(x =>
            {
                // Example: window start 23:00 on day D and a row at 00:15 gives D 00:15, which is
                // before the start, so it becomes D+1 00:15. Every row therefore ends up at or
                // after start, and only the end bound is filtered.
                var time = start.Date + TimeSpan.Parse(x[3], CultureInfo.InvariantCulture);
                return new BasketBallOdds(decimal.Parse(x[0], CultureInfo.InvariantCulture), x[1], decimal.Parse(x[2], CultureInfo.InvariantCulture), time < start ? time.AddDays(1) : time);
            }).Where(x => x.Time <= end).OrderBy(x => x.Time).ToList();
            // With no rows in the window both are null; the caller checks First only.
            return (inWindow.FirstOrDefault(), inWindow.LastOrDefault());
        }

        /// <summary>
        /// 主、客两行：[标签?, 末条赔率, 上涨标记, 0, 等级]；盘口变了则标记和等级都为 0
        /// </summary>
        private static List<List<object>> BasketBallSides(BasketBallOdds first, BasketBallOdds last, bool lineMoved, params string[] labels)
        {
            // Each side's implied probability is payout rate divided by its odds. Example: first
            // 1.90/1.90 gives payout 0.95 and 0.5 each. Last 1.80/2.00 gives payout 0.9474, home
            // 0.5263 and away 0.4737.
            var sides = new List<(decimal First, decimal Last, decimal Price)>
            {
                (first.PayoutRate / first.Home, last.PayoutRate / last.Home, last.Home),
                (first.PayoutRate / first.Away, last.PayoutRate / last.Away, last.Away)
            };
            return sides.Select((x, i) =>
            {
                // Continuing the example: home change (0.5263−0.5)×100 = 2.63 points, Grade 3 and
                // flag 1; away is negative, giving flag 0 and grade 0.
                var change = lineMoved ? 0 : (x.Last - x.First) * 100;
                // Takes the i-th label when one exists, so unlabelled calls produce four-element
                // rows.
                var row = labels.Skip(i).Take(1).Cast<object>().ToList();
                row.AddRange(new object[] { x.Price.ToString(CultureInfo.InvariantCulture), change > 0 ? 1 : 0, 0, change > 0 ? MatchSummaryAnalysis.Grade(change) : 0 });
                return row;
            }).ToList();
        }

    }
}
