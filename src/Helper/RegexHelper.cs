using System.Text.RegularExpressions;

namespace QuaviNia.XTime.Helper
{
    /// <summary>
    /// 正则帮助类.
    /// The bool of the groupNames form means RegexOptions.Singleline: the callers pass true where their patterns let
    /// ".*?" run across the cells and lines of a table row (MatchesGuoGuanCollectJob's 胜平负/让球 cells, the "gt" odds
    /// rows) and false where they write [\w\W] for the line-spanning parts themselves. The one-group forms are
    /// Singleline too: MatchesGuoGuanCollectJob cuts <tr class="hunhe_N">(?<text>.*?)</tr> with GetMaches and then reads
    /// that multi-line text with the Singleline form.
    /// </summary>
    public class RegexHelper
    {
        /// <summary>每个匹配取一个分组的值</summary>
        public List<string> GetMachesList(string input, string pattern, string groupName = "text") =>
            Regex.Matches(input ?? "", pattern, RegexOptions.Singleline).Select(m => m.Groups[groupName].Value).ToList();

        /// <summary>每个匹配一个列表，按 groupNames 的顺序取各分组的值</summary>
        public List<List<string>> GetMachesList(string input, string pattern, List<string> groupNames, bool singleline = false) =>
            Regex.Matches(input ?? "", pattern, singleline ? RegexOptions.Singleline : RegexOptions.None)
                .Select(m => groupNames.Select(g => m.Groups[g].Value).ToList()).ToList();

        /// <summary>第一个匹配的分组值，没有匹配时为空字符串</summary>
        public string GetMaches(string input, string pattern, string groupName = "text")
        {
            var m = Regex.Match(input ?? "", pattern, RegexOptions.Singleline);
            return m.Success ? m.Groups[groupName].Value : "";
        }
    }
}
