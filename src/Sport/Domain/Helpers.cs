/*
 * MatchHelper maps a time to its calendar day and a day to the span from its midnight to the next,
 * as DateTime or as yyyyMMddHHmm longs; NowScoreHelper casts a parsed status code straight onto
 * MatcheStatus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Volo.Abp.DependencyInjection;
using QuaviNia.XTime.SportAnalyse.Enum;

namespace QuaviNia.XTime.SportAnalyse.Helper
{
    /// <summary>
    /// 比赛日：按自然日（0 点到次日 0 点）
    /// </summary>
    public class MatchHelper : ITransientDependency
    {
        /// <summary>
        /// The time of day is dropped, so 00:00 and 23:59 fall on the same match day.
        /// </summary>
        public DateOnly GetMatchDate(DateTime time) => DateOnly.FromDateTime(time);

        /// <summary>
        /// 比赛日的 [开始, 结束)
        /// </summary>
        public List<DateTime> GetMatchDateSpan(DateOnly date)
        {
            var start = date.ToDateTime(TimeOnly.MinValue);
            // The end is the next day's midnight, which is also the following day's start.
            return new List<DateTime> { start, start.AddDays(1) };
        }

        /// <summary>
        /// 比赛日的 [开始, 结束)，yyyyMMddHHmm 数字
        /// </summary>
        public List<long> GetMatchDateSpanInt(DateOnly date)
            => GetMatchDateSpan(date).Select(x => long.Parse(x.ToString("yyyyMMddHHmm"))).ToList();
    }

    public static class NowScoreHelper
    {
        /// <summary>
        /// 球探状态码转赛事状态（MatcheStatus 的值即状态码）；无法解析的码(-10000)或未知码得到未定义的值，
        /// 由调用方的 default 分支处理（保留原状态）
        /// </summary>
        public static MatcheStatus StatusCodeToStatus(string code)
            => int.TryParse(code, out var value) ? (MatcheStatus)value : (MatcheStatus)(-10000);
    }
}
