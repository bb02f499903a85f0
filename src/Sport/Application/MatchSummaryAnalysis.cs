/*
 * Pure football analysis rules shared by the live jobs and by config testing. Play types are first
 * normalised by Kind to handicap, goal line or win/draw/lose. Config times are resolved against
 * kick-off, odds rows are dated and reduced to the first and last inside the window, and their
 * implied probabilities are compared. Rising outcomes get a flag and a 0–5 grade. Read and Pick
 * then recover the recommendation from stored data, and Verdict scores that recommendation against
 * the final score.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Sport.Admin.Dtos;
using QuaviNia.XTime.SportAnalyse.Tasks.Dtos;

namespace QuaviNia.XTime.SportAnalyse.Sport
{
    /// <summary>
    /// 足球分析规则，与 MatchSummaryDataLinChangiJob 的算法相同：配置窗口内的首末赔率、返奖率、各结果概率、
    /// 概率上升标记和 0-5 等级，每项 [名称, 末赔率, 上升 1/0, 0, 等级]；推荐为概率上升且等级最高的一项（没有则不推荐），
    /// 完场按比分、让球盘口和大小球盘口判定（1 中、0 不中、-1 无推荐）
    /// </summary>
    public static class MatchSummaryAnalysis
    {
        /// <summary>
        /// 配置玩法对应的赛事赔率类型。三合一页的表序为让球、进球、胜平负：
        /// MatchCurrentDataCollectJob 记为 Range/JinQiu/ShengPingFu，Matches3I1CollectJob 记为 E/P/A
        /// </summary>
        public static PlayType[] OddsTypes(PlayType type) => Kind(type) switch
        {
            PlayType.Asian => new[] { PlayType.Range, PlayType.E },
            PlayType.FootballLet => new[] { PlayType.JinQiu, PlayType.P },
            PlayType.EuropeOdds => new[] { PlayType.ShengPingFu, PlayType.A },
            _ => Array.Empty<PlayType>()
        };

        /// <summary>
        /// 玩法的含义：Asian 让球、FootballLet 进球(大小球)、EuropeOdds 胜平负，其余为 None
        /// </summary>
        public static PlayType Kind(PlayType type) => type switch
        {
            PlayType.Asian or PlayType.LinChangRangQiu or PlayType.ChangRangQiu or PlayType.让球 => PlayType.Asian,
            PlayType.FootballLet or PlayType.LinChangJinQiu or PlayType.全场 => PlayType.FootballLet,
            PlayType.EuropeOdds or PlayType.LinChangShengPingFu or PlayType.ChangShengPingFu or PlayType.不让球 => PlayType.EuropeOdds,
            _ => PlayType.None
        };

        /// <summary>
        /// Any kind other than win/draw/lose or goal line, including handicap, is labelled 胜/负.
        /// </summary>
        private static string[] Labels(PlayType kind) => kind switch
        {
            PlayType.EuropeOdds => new[] { "胜", "平", "负" },
            PlayType.FootballLet => new[] { "大", "小" },
            _ => new[] { "胜", "负" }
        };

        /// <summary>
        /// 配置时间：Minute 为开赛前的分钟数，Time 为开赛前最近的 HH:mm；无法解析为 null
        /// </summary>
        public static DateTime? At(SectionConfigTimeItem item, DateTime kickOff)
        {
            // A MinValue kick-off means KickOff could not parse the match start, so no time can be
            // derived.
            if (item == null || kickOff == DateTime.MinValue)
            {
                return null;
            }
            if (item.Type == SectionConfigTimeType.Minute)
            {
                return int.TryParse(item.Value, out var minutes) ? kickOff.AddMinutes(-minutes) : null;
            }
            if (!TimeOnly.TryParseExact(item.Value ?? "", "H:mm", out var time))
            {
                return null;
            }
            var at = kickOff.Date + time.ToTimeSpan();
            // Example: kick-off at 01:30 on day D with Time "23:00" gives D 23:00, which is after
            // kick-off, so it moves to D−1 23:00.
            return at > kickOff ? at.AddDays(-1) : at;
        }

        public static DateTime KickOff(long startDate)
        {
            // A failed parse leaves kickOff at DateTime.MinValue, which At and the window logic
            // treat as no kick-off.
            DateTime.TryParseExact(startDate.ToString(), "yyyyMMddHHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var kickOff);
            return kickOff;
        }

        /// <summary>
        /// 窗口 [start, end] 内最早一条赔率为 FirstData，最晚一条为 LastData（同一时刻以页面上靠后的为早）。
        /// 行为 [分钟, 赔率1, 盘口/赔率2, 赔率3, MM-dd, HH:mm, ...]，年份取开赛前的那一年；窗口内没有赔率时为 null
        /// </summary>
        public static LinChangDataDto FirstAndLast(List<List<string>> rows, DateTime start, DateTime end, DateTime kickOff)
        {
            // Rows whose time cannot be read get null, and the lifted comparisons with null are
            // false, so those rows are dropped. Sorting by descending index puts the later page
            // row first among equal times.
            var inWindow = rows.Select((row, index) => (row, index, time: RowTime(row, kickOff)))
                .Where(x => x.time >= start && x.time <= end)
                .OrderBy(x => x.time).ThenByDescending(x => x.index).ToList();
            return inWindow.Any() ? new LinChangDataDto { FirstData = inWindow[0].row, LastData = inWindow[^1].row } : null;
        }

        private static DateTime? RowTime(List<string> row, DateTime kickOff)
        {
            // Rows shorter than six columns are skipped. "M-d" also accepts two-digit months and
            // days such as "03-01".
            if (row.Count < 6 || !DateTime.TryParseExact($"{kickOff.Year}-{row[4]} {row[5]}", "yyyy-M-d H:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
            {
                return null;
            }
            // Example: kick-off in January and a row dated "12-30" parses as December of the
            // kick-off year, more than six months ahead, so it moves back one year.
            return time > kickOff.AddMonths(6) ? time.AddYears(-1) : time;
        }

        /// <summary>
        /// 以配置重放一份赛事赔率(MatchDatas.Data)：取窗口内首末赔率并分析；没有窗口内的赔率时为 null
        /// </summary>
        public static PlayType5DataDto Analyse(PlayType type, string oddsData, SectionConfigsConfig config, long startDate)
        {
            var kickOff = KickOff(startDate);
            var start = At(config?.StartTime, kickOff);
            var end = At(config?.EndTime, kickOff);
            if (start == null || end == null || string.IsNullOrEmpty(oddsData))
            {
                return null;
            }
            // A null deserialization is replaced by an empty list, so it ends in a null result
            // instead of an exception.
            var odds = FirstAndLast(JsonHelper.Deserialize<List<List<string>>>(oddsData) ?? new(), start.Value, end.Value, kickOff);
            return odds == null ? null : Analyse(type, odds);
        }

        /// <summary>
        /// 首末赔率的分析：让球、进球两项（赔率1、赔率3，R 为末盘口；盘口变了则只记末赔率），胜平负三项
        /// </summary>
        public static PlayType5DataDto Analyse(PlayType type, LinChangDataDto odds)
        {
            var kind = Kind(type);
            var labels = Labels(kind);
            // Win/draw/lose uses three odds columns. Two-way markets use columns 1 and 3, because
            // column 2 holds their line.
            var columns = kind == PlayType.EuropeOdds ? new[] { 1, 2, 3 } : new[] { 1, 3 };
            // The line is compared as raw text. Win/draw/lose never counts as moved, because its
            // column 2 is an odds value.
            var moved = kind != PlayType.EuropeOdds && odds.FirstData[2] != odds.LastData[2];
            var first = Probabilities(odds.FirstData, columns);
            var last = Probabilities(odds.LastData, columns);
            var result = new PlayType5DataDto { R = kind == PlayType.EuropeOdds ? null : odds.LastData[2] };
            for (var i = 0; i < columns.Length; i++)
            {
                // Example with three-way odds 2.00/3.50/4.00: payout 0.9655 gives probabilities
                // 0.4828, 0.2759 and 0.2414. If the first home probability was 0.47, the change is
                // 1.28 points, which is flag 1 and grade 2.
                var change = moved ? 0 : (last[i] - first[i]) * 100;
                result.D.Add(change > 0
                    ? new List<object> { labels[i], odds.LastData[columns[i]], 1, 0, Grade(change) }
                    : new List<object> { labels[i], odds.LastData[columns[i]], 0, 0, 0 });
            }
            return result;
        }

        /// <summary>
        /// 各结果概率 = 返奖率 / 赔率，返奖率 = 1 / Σ(1/赔率)；有赔率无法解析或为 0 时全为 0
        /// </summary>
        private static decimal[] Probabilities(List<string> row, int[] columns)
        {
            // A price that is unparseable, zero or negative makes every probability 0, so every
            // change is 0 and no outcome is flagged.
            var prices = columns.Select(c => decimal.TryParse(row[c], NumberStyles.Number, CultureInfo.InvariantCulture, out var p) ? p : 0).ToArray();
            if (prices.Any(p => p <= 0))
            {
                return new decimal[columns.Length];
            }
            // Payout is the reciprocal of the summed inverse odds; each outcome's probability is
            // that payout divided by its own odds.
            var payout = 1 / prices.Sum(p => 1 / p);
            return prices.Select(p => payout / p).ToArray();
        }

        /// <summary>
        /// 概率上升（百分点）的等级：0.5 以下 0，0.5–1 为 1，之后每满 1 加一，4 以上 5
        /// </summary>
        public static int Grade(decimal change) => change < 0.5m ? 0 : change < 1 ? 1 : change < 4 ? (int)change + 1 : 5;

        /// <summary>
        /// 读取分析数据：PlayType5DataDto、其列表（多公司）或仅有行的列表
        /// </summary>
        public static List<PlayType5DataDto> Read(string data)
        {
            if (string.IsNullOrEmpty(data))
            {
                return new();
            }
            // JToken.Parse throws on malformed JSON.
            var token = JToken.Parse(data);
            if (token is JObject item)
            {
                return new() { item.ToObject<PlayType5DataDto>() };
            }
            var array = (JArray)token;
            // An empty array satisfies All, so it yields an empty list, which Pick treats as no
            // recommendation.
            return array.All(x => x is JObject)
                ? array.Select(x => x.ToObject<PlayType5DataDto>()).ToList()
                : new() { new PlayType5DataDto { D = array.ToObject<List<List<object>>>() } };
        }

        /// <summary>
        /// 推荐：概率上升的项中等级最高的一项（同级取先出现的）的名称及其盘口；没有上升项为 null
        /// </summary>
        public static (string Label, string Line)? Pick(PlayType type, List<PlayType5DataDto> items)
        {
            var labels = Labels(Kind(type));
            (string, string)? pick = null;
            // Starting below zero lets a rising row with grade 0 still be picked. The strict
            // comparison keeps the earliest row when grades tie.
            var best = -1;
            foreach (var item in items)
            {
                for (var i = 0; i < (item.D?.Count ?? 0); i++)
                {
                    var row = item.D[i];
                    // Indexing from the end reads the flag and grade from both four- and
                    // five-element rows.
                    if (row.Count < 4 || Convert.ToInt32(row[^3]) != 1 || Convert.ToInt32(row[^1]) <= best)
                    {
                        continue;
                    }
                    best = Convert.ToInt32(row[^1]);
                    // The label is taken from the row itself when it has five elements, and
                    // otherwise by position. The line is the owning item's R, which is null for
                    // win/draw/lose.
                    pick = (row.Count > 4 ? Convert.ToString(row[0]) : labels.ElementAtOrDefault(i), item.R);
                }
            }
            return pick;
        }

        /// <summary>
        /// 推荐的完场判定：1 中、0 不中、-1 无推荐（或盘口无法解析）。让球盘口为主队让出的球数（负为受让，
        /// "0/0.5"、"半球/一球" 取平均，受为受让），主队得失球减盘口大于 0 为胜、小于 0 为负；进球盘口为大小球线，总进球大于线为大、小于为小
        /// </summary>
        private static readonly Dictionary<string, decimal> LineNames = new() { ["平手"] = 0, ["半球"] = 0.5m, ["一球"] = 1, ["球半"] = 1.5m, ["两球"] = 2, ["两球半"] = 2.5m, ["三球"] = 3 };

        /// <summary>
        /// Example: pick 胜 on "受半球/一球" gives parts 0.5 and 1, averaged to 0.75 and negated to
        /// −0.75. A 1–1 result gives diff 0.75 &gt; 0, which is a hit.
        /// </summary>
        public static int Verdict(PlayType type, List<PlayType5DataDto> items, decimal homeScore, decimal visitingScore)
        {
            var kind = Kind(type);
            var pick = Pick(type, items);
            if (pick == null || kind == PlayType.None)
            {
                return -1;
            }
            if (kind == PlayType.EuropeOdds)
            {
                return pick.Value.Label == (homeScore > visitingScore ? "胜" : homeScore == visitingScore ? "平" : "负") ? 1 : 0;
            }
            // "-0/0.5" 的负号、"受半球" 的受属于整条盘口
            var text = (pick.Value.Line ?? "").Trim();
            // Each part is read as a number (sign dropped) or as a named line. A null or blank
            // line leaves one empty part, which matches neither, so the verdict is −1.
            var values = text.TrimStart('-', '受').Split('/')
                .Select(x => decimal.TryParse(x, NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? Math.Abs(v) : LineNames.TryGetValue(x.Trim(), out var n) ? n : (decimal?)null).ToList();
            if (values.Any(x => x == null))
            {
                return -1;
            }
            var line = values.Average(x => x.Value) * (text.StartsWith('-') || text.StartsWith('受') ? -1 : 1);
            var diff = kind == PlayType.Asian ? homeScore - visitingScore - line : homeScore + visitingScore - line;
            // A diff of exactly 0 scores 0 for either side.
            return (pick.Value.Label == "胜" || pick.Value.Label == "大" ? diff > 0 : diff < 0) ? 1 : 0;
        }

        /// <summary>
        /// Convenience overload that parses stored analysis JSON with Read before judging.
        /// </summary>
        public static int Verdict(PlayType type, string data, decimal homeScore, decimal visitingScore) => Verdict(type, Read(data), homeScore, visitingScore);
    }

    /// <summary>
    /// 多源分析数据中一家公司的分析
    /// </summary>
    public class MatchSummaryCompanyDataDto : PlayType5DataDto
    {
        /// <summary>
        /// Identifies which configured company produced this entry in the merged multi-source
        /// record.
        /// </summary>
        public Guid CompanyId { get; set; }
    }
}
