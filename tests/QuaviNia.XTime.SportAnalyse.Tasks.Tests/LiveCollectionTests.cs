/*
 * Tests that run the live-score, odds and lottery collection jobs through JobHost against the
 * sites server's pages. Small local helpers build teams, matches, companies and section configs
 * through the program's managers and save them with the DbContext, each in its own tenant scope.
 * Each test seeds matches whose start times fall before, inside or after a job's time window, runs
 * the job, and checks the stored match fields or MatchDatas rows. Several tests run the same Tasks
 * row twice, or change rows between runs, to show that a second pass neither duplicates rows nor
 * overwrites rows already stored. Two tests check NowScoreHelper.StatusCodeToStatus directly,
 * without a host.
 */
using Microsoft.Extensions.DependencyInjection;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.EntityFrameworkCore;
using QuaviNia.XTime.SportAnalyse.Helper;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Admin.Dtos;
using QuaviNia.XTime.SportAnalyse.Sport.Manager;
using QuaviNia.XTime.SportAnalyse.Tasks.Job;
using Xunit;
using Status = QuaviNia.XTime.Enum.Status;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Tests
{
    /// <summary>The live/odds collection jobs against the pages of ids 1000-1999.</summary>
    public class LiveCollectionTests
    {
        /// <summary>
        /// Expected SourceSiteId values of the stored rows; NowScore is also the source site that a
        /// company's mapping is created under.
        /// </summary>
        private static readonly Guid NowScore = Guid.Parse("01a6fb59-f010-49df-8fbf-b0d46cbd3d70");
        private static readonly Guid Win310 = Guid.Parse("01ab42e5-2993-499c-ae07-8a5353df3aeb");

        /// <summary>
        /// Builds an entity with a manager resolved from the scope, then adds and saves it through
        /// SportAnalyseDbContext, bypassing the repositories.
        /// </summary>
        private static Task<T> Add<T>(JobHost host, Func<IServiceProvider, Task<T>> make) where T : class => host.InScopeAsync(async sp =>
        {
            var entity = await make(sp);
            var db = sp.GetRequiredService<SportAnalyseDbContext>();
            db.Add(entity);
            await db.SaveChangesAsync();
            return entity;
        });

        /// <summary>
        /// If a team is not given, a random Guid is used, so the match points at a team row that
        /// does not exist.
        /// </summary>
        private static Task<Matches> Match(JobHost host, Sections section, string code, long start, MatcheStatus status, Teams home = null, Teams visiting = null)
            => Add(host, sp => sp.GetRequiredService<MatchesManager>().CreateAsync(section, home?.Id ?? Guid.NewGuid(), visiting?.Id ?? Guid.NewGuid(), code, start, status));

        private static Task<Teams> Team(JobHost host, string code)
            => Add(host, sp => sp.GetRequiredService<TeamsManager>().CreateAsync(Seed.FootballId, code, "", "", code, "", "", "", "", "", "", Status.Enable, 0));

        /// <summary>A system company, mapped as nowscore 3in1 company 8 when <paramref name="sourceCode"/> is given.</summary>
        private static async Task<Companies> Company(JobHost host, string code, string sourceCode = null)
        {
            var company = await Add(host, sp => sp.GetRequiredService<CompaniesManager>().CreateAsync(Seed.FootballId, PlayType.Euro, code, code, "", "", "", Status.Normal, 0, true));
            if (sourceCode != null)
            {
                // The mapping ties the system company to sourceCode under the NowScore source
                // site. The odds jobs below find their company through this mapping.
                await Add(host, sp => sp.GetRequiredService<SourceSiteCompaniesManager>().CreateAsync(NowScore, Seed.FootballId, PlayType.Euro, code, sourceCode, "", "", "", company.Id, Status.Enable, 0, true));
            }
            return company;
        }

        private static Task<SectionConfigs> Config(JobHost host, Sections section, PlayType type, Companies company)
            => Add(host, sp => sp.GetRequiredService<SectionConfigsManager>().CreateAsync(JobHost.TenantId, section.Id, type, company.Id, "{}", ""));

        /// <summary>
        /// Indexes matches by Code; this relies on every code in a test being unique.
        /// </summary>
        private static async Task<Dictionary<string, Matches>> Matches(JobHost host) => (await host.ListAsync<Matches>()).ToDictionary(x => x.Code);

        [Fact]
        public async Task MatchCurrentCollectJob_writes_bf_js_and_GetLiveScore_values_into_stored_matches()
        {
            await using var host = await JobHost.CreateAsync();
            var section = await Seed.SectionAsync(host);
            var t = new Dictionary<int, Teams>();
            // Creates teams football1101 to football1104, kept by their number so the matches
            // below can pair them.
            foreach (var id in new[] { 1101, 1102, 1103, 1104 }) t[id] = await Team(host, "football" + id);
            // DateTime.Now is local time, and Seed.Date turns it into the long form used by
            // StartDate.
            var now = DateTime.Now;
            // This match is stored as 未开赛 an hour ahead; the feed moves it to 上半场 with a 1:0 score
            // and its own kick-off time.
            await Match(host, section, "football1001", Seed.Date(now.AddHours(1)), MatcheStatus.未开赛, t[1101], t[1102]);
            var finished = await Match(host, section, "football1002", Seed.Date(now.AddHours(-2)), MatcheStatus.上半场, t[1103], t[1104]);
            // a 胜 pick, to be judged on the feed's final 2:1 (the stored score is still 0:0)
            await host.InScopeAsync(sp => sp.GetRequiredService<IMatchSummaryDatasAdminAppService>().UpdateAsync(finished.Id, PlayType.EuropeOdds,
                new MatchSummaryDatasUpdateRequestDto { Data = "[[\"胜\",\"2\",1,0,1],[\"平\",\"3\",0,0,0],[\"负\",\"4\",0,0,0]]" }));
            await Match(host, section, "football1003", Seed.Date(now.AddHours(-1)), MatcheStatus.上半场, t[1103], t[1104]);
            await Match(host, section, "football1004", Seed.Date(now.AddMinutes(-10)), MatcheStatus.上半场, t[1101], t[1102]);
            await Match(host, section, "football1006", Seed.Date(now.AddMinutes(-50)), MatcheStatus.上半场, t[1103], t[1104]);
            await Match(host, section, "football1007", Seed.Date(now.AddMinutes(-10)), MatcheStatus.未开赛, t[1101], t[1102]);
            await Match(host, section, "football1008", Seed.Date(now.AddHours(-3)), MatcheStatus.未开赛, t[1101], t[1102]);
            await Match(host, section, "football1009", Seed.Date(now.AddHours(-1)), MatcheStatus.未开赛, t[1101], t[1102]);

            // Only ChannelId is passed in this param; no TenantId is given.
            await host.RunJobAsync<MatchCurrentCollectJob>($"{{\"ChannelId\":\"{Seed.ChannelId}\"}}");

            var m = await Matches(host);
            // bf.js: kick-off taken from the feed, mapped status kept (1 上半场, -1 完场), 2 中场 keeps the stored status
            Assert.Equal((MatcheStatus.上半场, 1m, 0m, 202503012000L), (m["football1001"].Status, m["football1001"].HomeTeamScore, m["football1001"].VisitingTeamScore, m["football1001"].StartDate));
            // The feed's final 2:1 and half-time 1:1 replace the stored 0:0, and the feed's
            // finished code maps to 完场.
            Assert.Equal((MatcheStatus.完场, 2m, 1m, 1m, 1m), (m["football1002"].Status, m["football1002"].HomeTeamScore, m["football1002"].VisitingTeamScore, m["football1002"].HomeTeamHalfScore, m["football1002"].VisitingTeamHalfScore));
            // The summary Result becomes 1, meaning the stored 胜 pick is judged on the feed's 2:1
            // rather than the stored score, and the match Result records the final score as
            // [[2,1]].
            Assert.Equal((1, "[[2,1]]"), ((await host.ListAsync<MatchSummaryDatas>()).Single().Result, m["football1002"].Result));
            Assert.Equal((MatcheStatus.上半场, 1m, 1m, 4, 5), (m["football1003"].Status, m["football1003"].HomeTeamScore, m["football1003"].VisitingTeamScore, m["football1003"].HomeTeamCornerKick, m["football1003"].GuestTeamCornerKick));
            Assert.Equal((MatcheStatus.上半场, 0m), (m["football1004"].Status, m["football1004"].HomeTeamScore)); // its date does not parse
            // GetLiveScore: the stale in-play and the late-starting match
            Assert.Equal((MatcheStatus.下半场, 2m, 2m, 1m, 202503011830L, 6, 1), (m["football1006"].Status, m["football1006"].HomeTeamScore, m["football1006"].VisitingTeamScore, m["football1006"].HomeTeamHalfScore, m["football1006"].StartDate, m["football1006"].HomeTeamCornerKick, m["football1006"].VisitingTeamRedCard));
            // football1007 was stored as 未开赛 ten minutes after kick-off, and GetLiveScore moves it
            // to 上半场.
            Assert.Equal(MatcheStatus.上半场, m["football1007"].Status);
            // still not started two hours after kick-off: 延期; one hour after: unchanged
            Assert.Equal((MatcheStatus.延期, MatcheStatus.未开赛), (m["football1008"].Status, m["football1009"].Status));
        }

        [Theory]
        [InlineData(1500, MatcheStatus.上半场)] // a GetLiveScore answer short of fields: the match is left as it is, the run goes on to 延期
        [InlineData(1501, MatcheStatus.下半场)] // one without kick-off and scores: the stored ones are kept
        public async Task MatchCurrentCollectJob_keeps_what_a_GetLiveScore_answer_lacks(int id, MatcheStatus status)
        {
            await using var host = await JobHost.CreateAsync();
            var section = await Seed.SectionAsync(host);
            // This kick-off two hours ago is what the stored StartDate must still equal after the
            // run.
            var start = Seed.Date(DateTime.Now.AddHours(-2));
            await Match(host, section, "football" + id, start, MatcheStatus.上半场, await Team(host, "football1103"), await Team(host, "football1104"));
            // football1502 has no teams and started three hours ago. Its change to 延期 in both
            // cases shows the run continues past the incomplete GetLiveScore answer.
            await Match(host, section, "football1502", Seed.Date(DateTime.Now.AddHours(-3)), MatcheStatus.未开赛);

            await host.RunJobAsync<MatchCurrentCollectJob>($"{{\"ChannelId\":\"{Seed.ChannelId}\"}}");

            var m = await Matches(host);
            var match = m["football" + id];
            // Scores stay 0:0 and the kick-off is unchanged, so nothing missing from the answer
            // overwrites stored values.
            Assert.Equal((status, start, 0m, 0m, MatcheStatus.延期), (match.Status, match.StartDate, match.HomeTeamScore, match.VisitingTeamScore, m["football1502"].Status));
        }

        [Theory]
        [InlineData("0", MatcheStatus.未开赛)]
        [InlineData("3", MatcheStatus.下半场)]
        [InlineData("-1", MatcheStatus.完场)]
        [InlineData("-14", MatcheStatus.延期)]
        public void StatusCodeToStatus_maps_feed_codes(string code, MatcheStatus expected) => Assert.Equal(expected, NowScoreHelper.StatusCodeToStatus(code));

        [Fact]
        public void StatusCodeToStatus_leaves_an_unparsable_code_undefined_for_the_default_branch()
            => Assert.False(System.Enum.IsDefined(NowScoreHelper.StatusCodeToStatus("")));

        [Fact]
        public async Task MatchCurrentDataCollectJob_stores_the_three_play_types_of_finished_feed_matches_once()
        {
            await using var host = await JobHost.CreateAsync();
            var section = await Seed.SectionAsync(host);
            // Maps bet365 to the source code nsf3I18, which is how the job ties the page's company
            // to this system company.
            var company = await Company(host, "bet365", "nsf3I18");
            var finished = await Match(host, section, "ns1002", Seed.Date(DateTime.Now.AddHours(-2)), MatcheStatus.完场);
            await Match(host, section, "ns1010", Seed.Date(DateTime.Now.AddHours(-2)), MatcheStatus.完场); // its company page has two tables

            // The job runs twice on the same Tasks row. The three rows checked below prove the
            // second run stored nothing new.
            var taskId = await host.RunJobAsync<MatchCurrentDataCollectJob>();
            await host.RunAsync(taskId);

            var rows = await host.ListAsync<MatchDatas>();
            // All rows belong to ns1002; ns1010 produces none.
            Assert.All(rows, x => Assert.Equal((finished.Id, company.Id, NowScore), (x.MatchId, x.CompanyId, x.SourceSiteId)));
            Assert.Equal(new[] { PlayType.Range, PlayType.JinQiu, PlayType.ShengPingFu }, rows.Select(x => x.Type).Order());
            // Each Range row holds an early odds line and a live odds line: two prices, the
            // handicap text, date, time and a marker.
            Assert.Equal("""[["","0.95","半球","0.89","2025-03-01","18:00","早"],["","0.89","半球","0.95","2025-03-01","19:30","即"]]""", rows.Single(x => x.Type == PlayType.Range).Data);
        }

        [Fact]
        public async Task MatchCurrentDataCollectJob_stores_only_the_play_types_not_stored_yet()
        {
            await using var host = await JobHost.CreateAsync();
            var section = await Seed.SectionAsync(host);
            var company = await Company(host, "bet365", "nsf3I18");
            var finished = await Match(host, section, "ns1002", Seed.Date(DateTime.Now.AddHours(-2)), MatcheStatus.完场);
            // A Range row stored before the run with Data "[]" must survive unchanged while the
            // other two play types are added.
            await Add(host, sp => sp.GetRequiredService<MatchDatasManager>().CreateAsync(finished.SiteId, finished.ChannelId, finished.Id, company.Id, NowScore, PlayType.Range, "[]"));

            await host.RunJobAsync<MatchCurrentDataCollectJob>();

            var rows = await host.ListAsync<MatchDatas>();
            Assert.Equal(new[] { PlayType.Range, PlayType.JinQiu, PlayType.ShengPingFu }, rows.Select(x => x.Type).Order());
            Assert.Equal("[]", rows.Single(x => x.Type == PlayType.Range).Data);
        }

        [Fact]
        public async Task Matches3I1CollectJob_stores_and_updates_3in1_odds_of_unstarted_matches_from_today_to_two_days_ahead()
        {
            await using var host = await JobHost.CreateAsync();
            var section = await Seed.SectionAsync(host);
            var company = await Company(host, "bet365", "nsf3I18");
            // The section's Euro config names this company, so the job stores odds only for that
            // company.
            await Config(host, section, PlayType.Euro, company);
            var today = DateTime.Today;
            // The window runs from the start of today up to three days ahead. A match one minute
            // inside the end is taken, while ns1021, one minute before today, and ns1022, one
            // minute past the end, are not.
            var inWindow = await Match(host, section, "ns1020", Seed.Date(today.AddDays(3).AddMinutes(-1)), MatcheStatus.未开赛);
            await Match(host, section, "ns1021", Seed.Date(today.AddMinutes(-1)), MatcheStatus.未开赛);
            await Match(host, section, "ns1022", Seed.Date(today.AddDays(3).AddMinutes(1)), MatcheStatus.未开赛);
            // ns1023 lies inside the window but is already in play, so it is skipped because it
            // has started.
            await Match(host, section, "ns1023", Seed.Date(today.AddDays(1)), MatcheStatus.上半场);

            var taskId = await host.RunJobAsync<Matches3I1CollectJob>();
            // Every stored row is blanked to "[]" before the second run. The data checked below
            // therefore shows that the rerun rewrites existing rows instead of skipping them.
            await host.InScopeAsync(async sp =>
            {
                var repository = sp.GetRequiredService<IMatchDatasRepository>();
                foreach (var row in await repository.GetListAsync()) { row.Data = "[]"; await repository.UpdateAsync(row, true); }
            });
            await host.RunAsync(taskId);

            var rows = await host.ListAsync<MatchDatas>();
            Assert.All(rows, x => Assert.Equal((inWindow.Id, company.Id), (x.MatchId, x.CompanyId)));
            // Exactly one row each for E, P and A, so the rerun updated the rows without
            // duplicating them.
            Assert.Equal(new[] { PlayType.E, PlayType.P, PlayType.A }, rows.Select(x => x.Type).Order());
            Assert.Equal("""[["","1.85","3.40","4.20","2025-03-01","18:00","早"],["","4.20","3.40","1.85","2025-03-01","19:30","即"]]""", rows.Single(x => x.Type == PlayType.A).Data);
        }

        [Fact]
        public async Task MatchesGuoGuanCollectJob_stores_the_five_jingcai_play_types_and_the_play_no()
        {
            await using var host = await JobHost.CreateAsync();
            var configured = await Seed.SectionAsync(host);
            var other = await Seed.SectionAsync(host, "ns37");
            var jingCai = await Company(host, "jingcai");
            // Only the configured section has a MatchCode config for jingcai, so ns1202 in the
            // other section gets no rows and no PlayNo.
            await Config(host, configured, PlayType.MatchCode, jingCai);
            var match = await Match(host, configured, "ns1201", Seed.Date(DateTime.Now.AddHours(5)), MatcheStatus.未开赛);
            await Match(host, other, "ns1202", Seed.Date(DateTime.Now.AddHours(5)), MatcheStatus.未开赛);
            var drawn = await Match(host, configured, "ns1203", Seed.Date(DateTime.Now.AddHours(5)), MatcheStatus.未开赛);

            var taskId = await host.RunJobAsync<MatchesGuoGuanCollectJob>();
            await host.RunAsync(taskId);

            var all = await host.ListAsync<MatchDatas>();
            // ns1203 is set aside because its 胜平负 row differs only in which cell holds the bonus
            // marker.
            var rows = all.Where(x => x.MatchId != drawn.Id).ToList();
            Assert.All(rows, x => Assert.Equal((match.Id, jingCai.Id, Win310), (x.MatchId, x.CompanyId, x.SourceSiteId)));
            // 胜平负's bonus cell: the win of ns1201, the draw of ns1203
            Assert.Equal("""["胜","1.85","bonus","平","3.30","","负","3.90",""]""", rows.Single(x => x.Type == PlayType.ShengPingFu).Data);
            Assert.Equal("""["胜","1.85","","平","3.30","bonus","负","3.90",""]""", all.Single(x => x.MatchId == drawn.Id && x.Type == PlayType.ShengPingFu).Data);
            // The five play types are stored for ns1201, one row each.
            Assert.Equal(new[] { PlayType.ShengPingFu, PlayType.RangQiu, PlayType.JinQiuShu, PlayType.BanQuanChang, PlayType.BiFen }, rows.Select(x => x.Type).Order());
            // The 让球 row starts with the handicap "-1", followed by the three outcome, price and
            // bonus triples.
            Assert.Equal("""["-1","胜","3.60","","平","3.45","bonus","负","1.80",""]""", rows.Single(x => x.Type == PlayType.RangQiu).Data);
            // BiFen is nested: groups of score, price and bonus marker.
            Assert.Equal("""[[["1:0","7.00","bonus"],["2:0","9.50",""]],[["0:0","8.50",""],["0:1","11.0",""]]]""", rows.Single(x => x.Type == PlayType.BiFen).Data);
            var m = await Matches(host);
            // PlayNo is stored as a JSON array for the configured match and stays null for the
            // unconfigured one.
            Assert.Equal(("[\"竞001\"]", null), (m["ns1201"].PlayNo, m["ns1202"].PlayNo));
        }
    }
}
