/*
 * Tests how section configs are scored against past odds and how the auto-update job replaces a
 * config's company. Helpers seed companies, configs, matches and odds rows through the program's
 * managers, each in a JobHost scope. Odds writes a short odds history whose movement decides the
 * pick, and Window limits judging to odds taken inside the config's span before kick-off. Tests
 * then run a job, or call CalculationRightCount directly, and read the hit counts and the
 * TestResult JSON back.
 */
using Microsoft.Extensions.DependencyInjection;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Admin;
using QuaviNia.XTime.SportAnalyse.Sport.Admin.Dtos;
using QuaviNia.XTime.SportAnalyse.Sport.Manager;
using QuaviNia.XTime.SportAnalyse.Tasks.Job;
using Xunit;
using Status = QuaviNia.XTime.Enum.Status;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Tests
{
    public class SectionConfigTests
    {
        /// <summary>
        /// The config window used by every config here. Odds from 'O', taken only 300 minutes
        /// before kick-off, fall outside it, so such a match is not judged at all.
        /// </summary>
        private const string Window = "{\"StartTime\":{\"Type\":1,\"Value\":\"120\"},\"EndTime\":{\"Type\":1,\"Value\":\"0\"}}";
        /// <summary>
        /// Yesterday at 20:00, so every seeded kick-off lies in the past.
        /// </summary>
        private static readonly DateTime Kick = DateTime.Today.AddDays(-1).AddHours(20);

        /// <summary>1X2 odds 100 and 10 minutes before kick-off: R = home rises (pick 胜), W = away rises (pick 负), F = flat (no pick), O = only before the window.</summary>
        private static string Odds(DateTime kick, char pick)
        {
            // Each row is "0", three 1X2 odds, then the month-day and hour:minute of the moment
            // before kick-off.
            string Row(int before, string odds) => $"[\"0\",{odds},\"{kick.AddMinutes(-before):MM-dd}\",\"{kick.AddMinutes(-before):HH:mm}\"]";
            const string first = "\"2.00\",\"3.20\",\"3.50\"";
            // The 10-minute row comes first, then the 100-minute row. For 'R', home goes from 2.00
            // to 1.60.
            return pick == 'O' ? $"[{Row(300, first)}]"
                : $"[{Row(10, pick == 'R' ? "\"1.60\",\"3.20\",\"3.50\"" : pick == 'W' ? "\"2.60\",\"3.60\",\"2.30\"" : first)},{Row(100, first)}]";
        }

        /// <summary>
        /// Saved with autosave on, so the next scope can read the company.
        /// </summary>
        private static Task<Companies> CompanyAsync(JobHost host, string title) => host.InScopeAsync(async sp =>
            await sp.GetRequiredService<ICompaniesRepository>().InsertAsync(await sp.GetRequiredService<CompaniesManager>()
                .CreateAsync(Seed.FootballId, PlayType.EuropeOdds, title, title, "", "", "", Status.Enable, 0, true), true));

        /// <summary>
        /// testResult defaults to empty. "old" lets a test show that a config with no odds rows
        /// keeps its previous result.
        /// </summary>
        private static Task<SectionConfigs> ConfigAsync(JobHost host, Sections section, PlayType type, Guid companyId, string testResult = "") => host.InScopeAsync(async sp =>
            await sp.GetRequiredService<ISectionConfigsRepository>().InsertAsync(await sp.GetRequiredService<SectionConfigsManager>()
                .CreateAsync(JobHost.TenantId, section.Id, type, companyId, Window, testResult), true));

        private static Task OddsAsync(JobHost host, Matches match, Guid companyId, PlayType type, char pick) => host.InScopeAsync(async sp =>
            await sp.GetRequiredService<IMatchDatasRepository>().InsertAsync(await sp.GetRequiredService<MatchDatasManager>()
                .CreateAsync(Seed.SiteId, Seed.ChannelId, match.Id, companyId, Guid.Empty, type, Odds(MatchSummaryAnalysis.KickOff(match.StartDate), pick)), true));

        /// <summary>Finished home wins 2-0, one per pick letter (kick-off a day apart); '_' gives that match no odds.</summary>
        private static async Task MatchesAsync(JobHost host, Sections section, PlayType type, params (Guid Company, string Picks)[] odds)
        {
            // The first entry's pick string sets the match count, so every other entry needs a
            // string at least that long.
            for (var i = 0; i < odds[0].Picks.Length; i++)
            {
                // Match i kicks off i days before Kick and gets code m0, m1 and so on, so codes
                // sort in kick-off order, newest first.
                var match = await Seed.MatchAsync(host, section, $"m{i}", Seed.Date(Kick.AddDays(-i)), MatcheStatus.完场, 2, 0);
                foreach (var (company, picks) in odds.Where(x => x.Picks[i] != '_'))
                {
                    await OddsAsync(host, match, company, type, picks[i]);
                }
            }
        }

        [Fact]
        public async Task SectionConfigTestJob_stores_each_configs_hit_rate_and_detail()
        {
            await using var host = await JobHost.CreateAsync();
            var section = await Seed.SectionAsync(host);
            var (a, b) = (await CompanyAsync(host, "A"), await CompanyAsync(host, "B"));
            var europa = await ConfigAsync(host, section, PlayType.EuropaCup, a.Id);
            var upper = await ConfigAsync(host, section, PlayType.UpperHalf, b.Id);
            var outside = await ConfigAsync(host, section, PlayType.DowmHalf, Guid.NewGuid(), "old");
            // A: right, wrong (home wins), no pick; B's first-half pick 胜 meets a 0-0 half time
            await MatchesAsync(host, section, PlayType.EuropaCup, (a.Id, "RWF"));
            await MatchesAsync(host, section, PlayType.UpperHalf, (b.Id, "R"));

            // A's three EuropaCup matches give 1 right out of 2 picks, 0.5. B's single UpperHalf
            // pick is wrong, 0. The config whose company has no odds keeps "old".
            await host.RunJobAsync<SectionConfigTestJob>();

            var configs = (await host.ListAsync<SectionConfigs>()).ToDictionary(x => x.Id);
            var result = JsonHelper.Deserialize<CalculationRightCountResultDto>(configs[europa.Id].TestResult);
            Assert.Equal((0.5m, 3, 2, 1), (configs[europa.Id].RightTotalProportion, result.TotalMatchCount, result.PickCount, result.RightCount));
            // Verdict 1 is right, 0 is wrong and -1 means no pick: m0 (R) picks 胜 against a 2-0
            // win, m1 (W) picks 负, m2 (F) picks nothing.
            Assert.Equal(new[] { ("胜", 1), ("负", 0), (null, -1) }, result.Items.OrderBy(x => x.Code).Select(x => (x.Pick, x.Verdict)));
            Assert.Equal((0m, 1), (configs[upper.Id].RightTotalProportion, JsonHelper.Deserialize<CalculationRightCountResultDto>(configs[upper.Id].TestResult).PickCount));
            Assert.Equal("old", configs[outside.Id].TestResult);
        }

        /// <summary>The baseline A picks right, right, wrong, wrong (0.5 over 4 matches).</summary>
        [Theory]
        [InlineData("RR__", true)]   // better and covers exactly half
        [InlineData("R___", false)]  // better but covers less than half
        [InlineData("RRWW", false)]  // equal, not strictly higher
        [InlineData("WWWW", false)]  // the baseline stays best
        public async Task SectionConfigAutoUpdateJob_switches_only_to_a_strictly_better_company_covering_half(string candidate, bool switches)
        {
            await using var host = await JobHost.CreateAsync();
            var section = await Seed.SectionAsync(host);
            var (a, b) = (await CompanyAsync(host, "A"), await CompanyAsync(host, "B"));
            var current = await ConfigAsync(host, section, PlayType.EuropeOdds, a.Id, "{\"RightCount\":2}");
            await MatchesAsync(host, section, PlayType.ShengPingFu, (a.Id, "RRWW"), (b.Id, candidate));

            // Returns the id of the task row that runs the job, so the same task can be run again
            // below.
            var taskId = await host.RunJobAsync<SectionConfigAutoUpdateJob>($"{{\"TenantId\":\"{JobHost.TenantId}\",\"MatchesCount\":4,\"SectionIds\":[\"{section.Id}\"],\"Type\":2}}");

            var config = Assert.Single(await host.ListAsync<SectionConfigs>());
            // A switch replaces the row with a new id instead of editing CompanyId in place, so
            // the id changes exactly when the company does.
            Assert.Equal((switches ? b.Id : a.Id, switches), (config.CompanyId, config.Id != current.Id));
            // The new row keeps the section, channel and type, keeps the window, and takes
            // RightCount 2, which "RR__" also scores.
            Assert.Equal((section.Id, Seed.ChannelId, PlayType.EuropeOdds, 2), (config.SectionId, config.ChannelId, config.Type,
                JsonHelper.Deserialize<CalculationRightCountResultDto>(config.TestResult).RightCount));
            Assert.Equal("120", JsonHelper.Deserialize<SectionConfigsConfig>(config.Config).StartTime.Value);
            // Running the task again leaves the same single row, so a config that already uses the
            // best company is not replaced again.
            await host.RunAsync(taskId);
            Assert.Equal(config.Id, Assert.Single(await host.ListAsync<SectionConfigs>()).Id);
        }

        /// <summary>Full time 2-1; the pick is 胜 (home odds shorten).</summary>
        [Theory]
        [InlineData(PlayType.EuropaCup, 0, 1, 1)]  // full time 2-1
        [InlineData(PlayType.UpperHalf, 0, 1, 0)]  // half time 0-1
        [InlineData(PlayType.DowmHalf, 0, 1, 1)]   // second half 2-0
        [InlineData(PlayType.DowmHalf, -1, -1, -1)] // half time unknown
        public async Task CalculationRightCount_judges_finished_matches_with_odds_in_the_window(PlayType type, int homeHalf, int visitingHalf, int verdict)
        {
            MatchesDto Match(string code, MatcheStatus status) => new()
            {
                Id = Guid.NewGuid(), Code = code, Status = status, StartDate = Seed.Date(Kick), HomeTeamScore = 2, VisitingTeamScore = 1,
                HomeTeamHalfScore = homeHalf, VisitingTeamHalfScore = visitingHalf
            };
            var company = new CompaniesDto { Id = Guid.NewGuid() };
            // Only j and f count: e has odds only before the window, l is still in the second
            // half, and o's odds belong to another company.
            var (judged, flat, early, live, other) = (Match("j", MatcheStatus.完场), Match("f", MatcheStatus.完场), Match("e", MatcheStatus.完场),
                Match("l", MatcheStatus.下半场), Match("o", MatcheStatus.完场));
            var datas = new[] { (judged, 'R'), (flat, 'F'), (early, 'O'), (live, 'R') }
                .Select(x => new MatchDatasDto { MatchId = x.Item1.Id, CompanyId = company.Id, Type = type, Data = Odds(Kick, x.Item2) })
                .Append(new MatchDatasDto { MatchId = other.Id, CompanyId = Guid.NewGuid(), Type = type, Data = Odds(Kick, 'R') }).ToList();

            await using var host = await JobHost.CreateAsync();
            var result = await host.InScopeAsync(sp => sp.GetRequiredService<ISectionConfigsAdminAppService>().CalculationRightCount(company, new(),
                new() { judged, flat, early, live, other }, datas, type, JsonHelper.Deserialize<SectionConfigsConfig>(Window), true));

            // One pick when a verdict exists. Its rate is 1 of 1 when right, so the proportion
            // cast to int is 1 for right and 0 otherwise.
            Assert.Equal((2, verdict < 0 ? 0 : 1, Math.Max(verdict, 0), Math.Max(verdict, 0)), (result.TotalMatchCount, result.PickCount, result.RightCount, (int)result.RightTotalProportion));
            Assert.Equal(new[] { ("j", verdict), ("f", -1) }, result.Items.Select(x => (x.Code, x.Verdict)));
        }
    }
}
