/*
 * Seeds football sections, matches, stored odds rows, company pages and section configs into a
 * JobHost, runs the analysis jobs, and checks what they write. The jobs write MatchSummaryDatas
 * rows holding a line R and priced entries D, MatchSummaryDataMulty rows listing companies, and
 * the code:flag pairs in a match's Result. SeedOddsAsync and SeedPageMatchAsync each create their
 * own section and must run before the job, since the jobs act only on what is already stored. The
 * static MatchSummaryAnalysis tests pin the rules underneath: window resolution, first and last
 * row choice, probability grading, picks and verdicts. Each test builds its own host, so no state
 * passes between tests.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Admin.Dtos;
using QuaviNia.XTime.SportAnalyse.Sport.Manager;
using QuaviNia.XTime.SportAnalyse.Tasks.Job;
using Xunit;
using Status = QuaviNia.XTime.Enum.Status;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Tests
{
    /// <summary>
    /// Football analysis jobs and the rules they rest on: the odds window, the analysis, the pick and its verdict, the
    /// Result merge. Odds and pages use ids 2000-2999.
    /// </summary>
    public class AnalysisTests
    {
        /// <summary>
        /// Source-site id under which the stored odds rows and the company-page mapping are
        /// created.
        /// </summary>
        private static readonly Guid NowScore = Guid.Parse("01a6fb59-f010-49df-8fbf-b0d46cbd3d70");
        /// <summary>
        /// Configured for every play type, while CompanyB is configured only for EuropeOdds; that
        /// is how the Multy test sees two companies in one row.
        /// </summary>
        private static readonly Guid CompanyA = Guid.Parse("00000000-0000-0000-0000-000000002001");
        private static readonly Guid CompanyB = Guid.Parse("00000000-0000-0000-0000-000000002002");

        /// <summary>
        /// Builds the config JSON read as SectionConfigsConfig. The type is inserted unquoted, so
        /// it must be a numeric literal. With type 1 the values count minutes before kick-off:
        /// start 240 and end 0 leave out the 300-minute row in SeedOddsAsync. With type 2 they are
        /// clock times, as the window test further down shows.
        /// </summary>
        private static string Config(string type, string deal, string start, string end)
            => $"{{\"DealTime\":{{\"Type\":{type},\"Value\":\"{deal}\"}},\"StartTime\":{{\"Type\":{type},\"Value\":\"{start}\"}},\"EndTime\":{{\"Type\":{type},\"Value\":\"{end}\"}}}}";

        /// <summary>
        /// A seven-column odds row: indexes 1 and 3 hold the two prices, 2 the line, 4 the MM-dd
        /// date and 5 the HH:mm time. The row carries no year.
        /// </summary>
        private static List<string> Row(DateTime t, string a, string line, string b) => new() { "", a, line, b, t.ToString("MM-dd"), t.ToString("HH:mm"), "" };

        /// <summary>Section with Asian/FootballLet/EuropeOdds configs (EuropeOdds for two companies), a match kicking off in 30
        /// minutes with odds of both collection jobs (E/P of the 3-in-1 job, ShengPingFu of the finished-match job), and a match
        /// without odds.</summary>
        private static async Task<(Sections Section, Matches WithOdds, Matches Without)> SeedOddsAsync(JobHost host)
        {
            var section = await Seed.SectionAsync(host, "ns2000");
            // Kick-off is the current time cut to the whole minute, plus 30 minutes, so the HH:mm
            // rows line up exactly with minute offsets from it.
            var kickOff = DateTime.Now.Date.AddHours(DateTime.Now.Hour).AddMinutes(DateTime.Now.Minute + 30);
            var withOdds = await Seed.MatchAsync(host, section, "ns2001", Seed.Date(kickOff), MatcheStatus.未开赛);
            var without = await Seed.MatchAsync(host, section, "ns2002", Seed.Date(kickOff), MatcheStatus.未开赛);
            // Row times 300, 200, 100 and 10 minutes before kick-off, with t[0] the earliest.
            var t = new[] { 300, 200, 100, 10 }.Select(m => kickOff.AddMinutes(-m)).ToArray();
            await host.InScopeAsync(async sp =>
            {
                // A type 1 window from 240 to 0 minutes before kick-off, so t[1] to t[3] fall
                // inside and t[0] does not.
                var config = Config("1", "60", "240", "0");
                foreach (var (type, company) in new[] { (PlayType.Asian, CompanyA), (PlayType.FootballLet, CompanyA), (PlayType.EuropeOdds, CompanyA), (PlayType.EuropeOdds, CompanyB) })
                {
                    await sp.GetRequiredService<ISectionConfigsRepository>().InsertAsync(await sp.GetRequiredService<SectionConfigsManager>().CreateAsync(JobHost.TenantId, section.Id, type, company, config, ""), true);
                }
                // Traced for Asian: the first in-window E row is t[1] (0.95/0.90) and the last is
                // t[3] (0.80/1.05), so the home price falls and the pick is 胜 at 0.5. P goes from
                // 0.95 to 0.85 on the second price, giving 小 at 2.5.
                var odds = new (PlayType, Guid, List<List<string>>)[]
                {
                    // newest first; the 300-minute row is outside the window
                    (PlayType.E, CompanyA, new() { Row(t[3], "0.80", "0.5", "1.05"), Row(t[2], "0.90", "0.5", "0.95"), Row(t[1], "0.95", "0.5", "0.90"), Row(t[0], "0.50", "0.5", "1.50") }),
                    (PlayType.P, CompanyA, new() { Row(t[3], "1.00", "2.5", "0.85"), Row(t[1], "0.90", "2.5", "0.95") }),
                    (PlayType.ShengPingFu, CompanyA, new() { Row(t[3], "1.90", "3.30", "4.00"), Row(t[1], "2.10", "3.20", "3.50") }),
                    (PlayType.ShengPingFu, CompanyB, new() { Row(t[3], "2.00", "3.25", "3.70"), Row(t[1], "2.10", "3.20", "3.50") })
                };
                foreach (var (type, company, rows) in odds)
                {
                    // Each play type and company becomes one MatchDatas record holding all its
                    // rows serialised as JSON.
                    var data = await sp.GetRequiredService<MatchDatasManager>().CreateAsync(Seed.SiteId, Seed.ChannelId, withOdds.Id, company, NowScore, type, JsonHelper.SerializeObject(rows));
                    await sp.GetRequiredService<IMatchDatasRepository>().InsertAsync(data, true);
                }
            });
            // The match without odds shares the section and kick-off, so any summary or pair
            // written for it would mean the job wrote without data.
            return (section, withOdds, without);
        }

        /// <summary>A match's Result pairs, sorted by code, as "code:flag,...".</summary>
        private static string Pairs(IEnumerable<Matches> matches, Guid id)
            => string.Join(",", JsonHelper.Deserialize<List<List<int>>>(matches.Single(x => x.Id == id).Result).OrderBy(x => x[0]).Select(x => $"{x[0]}:{x[1]}"));

        /// <summary>
        /// Reads the single stored entry for the type and returns its line R and the picked label
        /// joined by a colon. 1X2 data has no line, so a home pick reads ":胜"; a summary with no
        /// pick ends in a bare colon.
        /// </summary>
        private static string Picks(IEnumerable<MatchSummaryDatas> summaries, PlayType type)
        {
            var data = summaries.Single(x => x.Type == type).Data;
            // Read runs twice, once for R and once for Pick. Single() fails the test if the data
            // holds more than one entry.
            return MatchSummaryAnalysis.Read(data).Single().R + ":" + MatchSummaryAnalysis.Pick(type, MatchSummaryAnalysis.Read(data))?.Label;
        }

        [Fact]
        public async Task LinChang_job_summarises_each_config_from_the_stored_odds_and_marks_the_match()
        {
            await using var host = await JobHost.CreateAsync();
            var (_, withOdds, without) = await SeedOddsAsync(host);

            // The job gets only the sport id as JSON and finds the matches and configs itself.
            await host.RunJobAsync<MatchSummaryDataLinChangJob>($"{{\"SportId\":\"{Seed.FootballId}\"}}");

            var summaries = (await host.ListAsync<MatchSummaryDatas>()).Where(x => x.MatchId == withOdds.Id).ToList();
            // Asian and FootballLet follow the traced E and P rows. For EuropeOdds the home price
            // falls for both companies (CompanyA 2.10 -> 1.90, CompanyB 2.10 -> 2.00), giving 胜.
            Assert.Equal(("0.5:胜", "2.5:小", ":胜"), (Picks(summaries, PlayType.Asian), Picks(summaries, PlayType.FootballLet), Picks(summaries, PlayType.EuropeOdds)));
            var matches = await host.ListAsync<Matches>();
            // Each summarised config adds its code with flag 0, so the match with odds gets codes
            // 1, 2 and 3 and the one without gets none.
            Assert.Equal(("1:0,2:0,3:0", ""), (Pairs(matches, withOdds.Id), Pairs(matches, without.Id)));
            Assert.DoesNotContain(await host.ListAsync<MatchSummaryDatas>(), x => x.MatchId == without.Id);
        }

        [Fact]
        public async Task MultyLinChang_job_stores_one_row_per_play_type_with_every_configured_company()
        {
            await using var host = await JobHost.CreateAsync();
            var (_, withOdds, _) = await SeedOddsAsync(host);

            // Runs with no arguments.
            await host.RunJobAsync<MatchSummaryDataMultyLinChangJob>();

            var rows = await host.ListAsync<MatchSummaryDataMulty>();
            Assert.All(rows, x => Assert.Equal(withOdds.Id, x.MatchId));
            // Order() sorts PlayType by its numeric value, so the expected array is written in
            // enum order, not by name.
            Assert.Equal(new[] { PlayType.FootballLet, PlayType.EuropeOdds, PlayType.Asian }, rows.Select(x => x.Type).Order());
            var europe = JsonHelper.Deserialize<List<MatchSummaryCompanyDataDto>>(rows.Single(x => x.Type == PlayType.EuropeOdds).Data);
            // The EuropeOdds row lists one entry per configured company.
            Assert.Equal(new[] { CompanyA, CompanyB }, europe.Select(x => x.CompanyId).Order());
        }

        [Fact]
        public async Task SignalMake_job_skips_an_unknown_id_resets_the_result_and_remakes_both_kinds_of_summary()
        {
            await using var host = await JobHost.CreateAsync();
            var (_, withOdds, without) = await SeedOddsAsync(host);
            foreach (var id in new[] { withOdds.Id, without.Id })
            {
                // Without IsAdditional the update replaces the whole Result, so both matches start
                // from the lone pair [99,1].
                await host.InScopeAsync(sp => sp.GetRequiredService<IMatchesAdminAppService>().UpdateAsync(id, new MatcheResultUpdateRequestDto { Result = new() { new() { 99, 1 } } }));
            }

            // The random id matches no stored match; it must be skipped without stopping the other
            // two.
            await host.RunJobAsync<MatchSummaryDataSignalMakeJob>($"{{\"TenantId\":\"{JobHost.TenantId}\",\"MatchIds\":[\"{Guid.NewGuid()}\",\"{withOdds.Id}\",\"{without.Id}\"]}}");

            var matches = await host.ListAsync<Matches>();
            // Pair 99 is gone from both matches, so the job resets Result before remaking it. Only
            // the match with odds regains codes 1 to 3.
            Assert.Equal(("1:0,2:0,3:0", ""), (Pairs(matches, withOdds.Id), Pairs(matches, without.Id)));
            // Three rows of each kind, all from the match with odds; the other match has no odds
            // to summarise.
            Assert.Equal(3, (await host.ListAsync<MatchSummaryDatas>()).Count);
            Assert.Equal(3, (await host.ListAsync<MatchSummaryDataMulty>()).Count);
        }

        [Theory]
        [InlineData("true")]
        [InlineData("false")]
        public async Task SignalDeal_job_checks_every_finished_match_when_IsAll_else_the_listed_ones_it_finds(string isAll)
        {
            await using var host = await JobHost.CreateAsync();
            var section = await Seed.SectionAsync(host, "ns2010");
            var yesterday = Seed.Date(DateTime.Now.AddDays(-1));
            // A finished match whose Result already holds the three summary codes plus an
            // unrelated pair 99 with flag 1.
            var finished = await Seed.MatchAsync(host, section, "ns2011", yesterday, MatcheStatus.完场, 2, 1, "[[3,0],[1,0],[2,0],[99,1]]");
            // Still in the second half, so neither mode may judge it, and its [[3,0]] must come
            // back unchanged.
            var playing = await Seed.MatchAsync(host, section, "ns2012", yesterday, MatcheStatus.下半场, 2, 1, "[[3,0]]");
            // Finished but without any summary, so there is nothing to judge on it.
            await Seed.MatchAsync(host, section, "ns2013", yesterday, MatcheStatus.完场, 0, 0);
            var handicap = "{\"R\":\"0.5\",\"D\":[[\"胜\",\"0.80\",1,0,0],[\"负\",\"1.05\",0,0,0]]}";
            await host.InScopeAsync(async sp =>
            {
                var summaries = sp.GetRequiredService<IMatchSummaryDatasAdminAppService>();
                foreach (var match in new[] { finished, playing })
                {
                    await summaries.UpdateAsync(match.Id, PlayType.Asian, new MatchSummaryDatasUpdateRequestDto { Data = handicap });
                }
                // A goal-line summary picking 小 at 2.5.
                await summaries.UpdateAsync(finished.Id, PlayType.FootballLet, new MatchSummaryDatasUpdateRequestDto { Data = "{\"R\":\"2.5\",\"D\":[[\"大\",\"1\",0,0,0],[\"小\",\"1\",1,0,0]]}" });
                // A 1X2 summary with no entry flagged.
                await summaries.UpdateAsync(finished.Id, PlayType.EuropeOdds, new MatchSummaryDatasUpdateRequestDto { Data = "[[\"胜\",\"2\",0,0,0],[\"平\",\"3\",0,0,0],[\"负\",\"4\",0,0,0]]" });
                // Multy data for one company flagging both 胜 (grade 1) and 平 (grade 0); the job
                // judges this row as well.
                await sp.GetRequiredService<Sport.Admin.IMatchSummaryDataMultyAdminAppService>().UpdateAsync(finished.Id, PlayType.EuropeOdds, "[{\"CompanyId\":\"" + CompanyA + "\",\"D\":[[\"胜\",\"2\",1,0,1],[\"平\",\"3\",1,0,0],[\"负\",\"4\",0,0,0]]}]");
            });

            // The list holds an unknown id and the finished match, so both modes reach that match:
            // with IsAll through the finished-match scan, without it through the list.
            await host.RunJobAsync<MatchSummaryDataSignalDealJob>($"{{\"TenantId\":\"{JobHost.TenantId}\",\"IsAll\":{isAll},\"MatchIds\":[\"{Guid.NewGuid()}\",\"{finished.Id}\"]}}");

            var matches = await host.ListAsync<Matches>();
            // The judged codes take the results of their summaries, while pair 99 keeps its flag.
            Assert.Equal(("1:0,2:-1,3:1,99:1", "3:0"), (Pairs(matches, finished.Id), Pairs(matches, playing.Id)));
            // Sorted by Type's numeric value.
            var checkedRows = (await host.ListAsync<MatchSummaryDatas>()).Where(x => x.MatchId == finished.Id).OrderBy(x => x.Type).Select(x => x.Result);
            Assert.Equal(new[] { 0, -1, 1 }, checkedRows);
            // The single Multy row is judged a hit.
            Assert.Equal(1, Assert.Single(await host.ListAsync<MatchSummaryDataMulty>()).Result);
        }

        /// <summary>A match with today's page and one without (its page is missing), configs of company A (page companyid 2).</summary>
        private static async Task<Matches> SeedPageMatchAsync(JobHost host, string code, DateTime kickOff, PlayType[] types, string config)
        {
            // Section and match codes come from the page code, so each call gets its own section.
            var section = await Seed.SectionAsync(host, "ns" + code);
            var match = await Seed.MatchAsync(host, section, "ns" + code, Seed.Date(kickOff), MatcheStatus.未开赛);
            // A second match one code higher, with no page behind it, so the jobs must pass over
            // it.
            await Seed.MatchAsync(host, section, "ns" + (int.Parse(code) + 1), Seed.Date(kickOff), MatcheStatus.未开赛);
            await host.InScopeAsync(async sp =>
            {
                // Registers CompanyA on the NowScore source site with its page code.
                var source = await sp.GetRequiredService<SourceSiteCompaniesManager>().CreateAsync(NowScore, Seed.FootballId, PlayType.None, "A", "nsf3I12", "", "", "", CompanyA, Status.Enable, 0, true);
                await sp.GetRequiredService<ISourceSiteCompaniesRepository>().InsertAsync(source, true);
                foreach (var type in types)
                {
                    // One config per requested type, all for CompanyA with the same config text.
                    await sp.GetRequiredService<ISectionConfigsRepository>().InsertAsync(await sp.GetRequiredService<SectionConfigsManager>().CreateAsync(JobHost.TenantId, section.Id, type, CompanyA, config, ""), true);
                }
            });
            return match;
        }

        [Fact]
        public async Task LinChangi_job_reads_the_company_page_inside_the_config_window()
        {
            await using var host = await JobHost.CreateAsync();
            // DealTime 00:00 has passed, StartTime 23:58 has not: the Time branch must gate on DealTime.
            var match = await SeedPageMatchAsync(host, "2001", DateTime.Now.AddMinutes(30), new[] { PlayType.LinChangRangQiu, PlayType.LinChangJinQiu, PlayType.LinChangShengPingFu }, Config("2", "00:00", "23:58", "23:59"));

            await host.RunJobAsync<MatchSummaryDataLinChangiJob>();

            var summaries = await host.ListAsync<MatchSummaryDatas>();
            // The second match, whose page is missing, gets no summary.
            Assert.All(summaries, x => Assert.Equal(match.Id, x.MatchId));
            Assert.Equal(("0.5:胜", "2.5:小", ":胜"), (Picks(summaries, PlayType.LinChangRangQiu), Picks(summaries, PlayType.LinChangJinQiu), Picks(summaries, PlayType.LinChangShengPingFu)));
            // home 2.10 -> 1.90: its probability rises 4.4 points (grade 5)
            Assert.Equal("[[\"胜\",\"1.90\",1,0,5],[\"平\",\"3.30\",0,0,0],[\"负\",\"4.00\",0,0,0]]", summaries.Single(x => x.Type == PlayType.LinChangShengPingFu).Data);
            // One code per configured type, each with flag 0.
            Assert.Equal("7:0,8:0,9:0", Pairs(await host.ListAsync<Matches>(), match.Id));
        }

        [Fact]
        public async Task LinChangi_job_stores_the_last_prices_when_the_handicap_line_moved()
        {
            await using var host = await JobHost.CreateAsync();
            // 10:00 -> 23:59: the handicap line moves from 0.5/1 to 0.5
            var match = await SeedPageMatchAsync(host, "2001", DateTime.Now.AddMinutes(30), new[] { PlayType.LinChangRangQiu }, Config("2", "00:00", "10:00", "23:59"));

            await host.RunJobAsync<MatchSummaryDataLinChangiJob>();

            // With a moved line no pick is made: flags and grades stay 0, R is the last line and
            // IsRight is false.
            Assert.Equal("{\"R\":\"0.5\",\"D\":[[\"胜\",\"0.80\",0,0,0],[\"负\",\"1.05\",0,0,0]],\"IsRight\":false}", (await host.ListAsync<MatchSummaryDatas>()).Single().Data);
            // Only the handicap code is added.
            Assert.Equal("8:0", Pairs(await host.ListAsync<Matches>(), match.Id));
        }

        [Fact]
        public async Task LinChangi_job_goes_on_to_the_next_match_when_one_has_no_odds_in_the_window()
        {
            await using var host = await JobHost.CreateAsync();
            // page 2500: today's rows at 17:00 and 18:00 only, none from 23:58
            var types = new[] { PlayType.LinChangRangQiu, PlayType.LinChangJinQiu, PlayType.LinChangShengPingFu };
            // The 23:58-23:59 window finds no rows on page 2500.
            var first = await SeedPageMatchAsync(host, "2500", DateTime.Now.AddMinutes(30), types, Config("2", "00:00", "23:58", "23:59"));
            // A match sharing the section and kick-off, coded ns2001, whose page does have rows in
            // that window.
            var match = await Seed.MatchAsync(host, (await host.ListAsync<Sections>()).Single(), "ns2001", first.StartDate, MatcheStatus.未开赛);

            await host.RunJobAsync<MatchSummaryDataLinChangiJob>();

            // All summaries belong to the second match, so the first match's lack of odds did not
            // end the run.
            Assert.All(await host.ListAsync<MatchSummaryDatas>(), x => Assert.Equal(match.Id, x.MatchId));
            var matches = await host.ListAsync<Matches>();
            Assert.Equal(("", "7:0,8:0,9:0"), (Pairs(matches, first.Id), Pairs(matches, match.Id)));
        }

        [Fact]
        public async Task JingCaiJieBao_job_compares_the_first_and_the_last_odds_of_today_until_16()
        {
            await using var host = await JobHost.CreateAsync();
            // Kick-off is at noon today and the config is empty, so this job does not take its
            // window from the config.
            var match = await SeedPageMatchAsync(host, "2001", DateTime.Today.AddHours(12), new[] { PlayType.ChangRangQiu, PlayType.ChangShengPingFu }, "");

            await host.RunJobAsync<MatchSummaryDataJingCaiJieBaoJob>();

            var summaries = await host.ListAsync<MatchSummaryDatas>();
            Assert.All(summaries, x => Assert.Equal(match.Id, x.MatchId));
            // 09:00 -> 10:00: handicap odds 0.85 -> 0.88 (grade 3); 1X2 home 2.30 -> 2.20, its probability rises
            Assert.Equal("{\"R\":\"0.5/1\",\"D\":[[\"胜\",0.88,1,0,3],[\"负\",0.97,0,0,0]],\"IsRight\":false}", summaries.Single(x => x.Type == PlayType.ChangRangQiu).Data);
            Assert.Equal(":胜", Picks(summaries, PlayType.ChangShengPingFu));
            // home 2.30 -> 2.20: its probability rises 1.8 points (grade 2)
            Assert.Equal("[[\"胜\",2.20,1,0,2],[\"平\",3.10,0,0,0],[\"负\",3.30,0,0,0]]", summaries.Single(x => x.Type == PlayType.ChangShengPingFu).Data);
            // Codes 10 and 11, one per configured type.
            Assert.Equal("10:0,11:0", Pairs(await host.ListAsync<Matches>(), match.Id));
        }

        [Fact]
        public async Task JingCaiJieBao_job_goes_on_to_the_next_match_when_one_has_no_handicap_odds_until_16()
        {
            await using var host = await JobHost.CreateAsync();
            // page 2500: today's rows at 17:00 and 18:00 only
            var first = await SeedPageMatchAsync(host, "2500", DateTime.Today.AddHours(12), new[] { PlayType.ChangRangQiu }, "");
            var match = await Seed.MatchAsync(host, (await host.ListAsync<Sections>()).Single(), "ns2001", first.StartDate, MatcheStatus.未开赛);

            await host.RunJobAsync<MatchSummaryDataJingCaiJieBaoJob>();

            // The only summary belongs to the second match.
            Assert.Equal(match.Id, Assert.Single(await host.ListAsync<MatchSummaryDatas>()).MatchId);
        }

        [Fact]
        public async Task JingCai_job_reads_the_handicap_changes_of_stored_matches()
        {
            await using var host = await JobHost.CreateAsync();
            var section = await Seed.SectionAsync(host, "ns2800");
            // The match already carries codes 3 and 7.
            await Seed.MatchAsync(host, section, "ns2801", Seed.Date(DateTime.Now), MatcheStatus.未开赛, result: "[[3,0],[7,0]]");
            var logs = new Logs();
            // The capturing provider is added to the host's own logger factory, so it receives the
            // job's log lines.
            host.Host.Services.GetRequiredService<ILoggerFactory>().AddProvider(logs);

            await host.RunJobAsync<MatchSummaryDataJingCaiJob>();

            // Exactly one line reports the codes already present, and it lists them as [3,7], as
            // taken from Result.
            Assert.Single(logs.Lines, x => x.Contains("MatchSummaryDataAnalyse already:"));
            Assert.Contains(logs.Lines, x => x.EndsWith("already:[3,7]"));
        }

        /// <summary>
        /// Each row holds a play type, summary data, home and away score, and the expected flag (1
        /// a hit, -1 a miss). Asian 0.5 with 胜 at 2:1 gives 1. FootballLet 2.5 with 大 at 2:1 (3
        /// goals) gives 1. EuropeOdds with nothing flagged gives -1. LinChangShengPingFu flags 胜
        /// and 平, but 平 has grade 2, so it is the pick and 1:1 makes it 1. In the two-company row,
        /// 负 of grade 3 beats 胜 of grade 1, so 0:2 is a hit.
        /// </summary>
        public static TheoryData<PlayType, string, int, int, int> Verdicts => new()
        {
            { PlayType.Asian, "{\"R\":\"0.5\",\"D\":[[\"胜\",\"0.9\",1,0,0],[\"负\",\"0.9\",0,0,0]]}", 2, 1, 1 },
            { PlayType.LinChangRangQiu, "{\"R\":\"-0.5/1\",\"D\":[[\"胜\",\"0.9\",0,0,0],[\"负\",\"0.9\",1,0,0]]}", 0, 1, 1 },
            { PlayType.ChangRangQiu, "{\"R\":\"-0/0.5\",\"D\":[[\"胜\",\"0.9\",1,0,0],[\"负\",\"0.9\",0,0,0]]}", 0, 0, 1 },
            { PlayType.Asian, "{\"R\":\"受半球/一球\",\"D\":[[\"胜\",\"0.9\",0,0,0],[\"负\",\"0.9\",1,0,0]]}", 1, 1, 0 },
            { PlayType.Asian, "{\"R\":\"两个\",\"D\":[[\"胜\",\"0.9\",1,0,0],[\"负\",\"0.9\",0,0,0]]}", 2, 1, -1 },
            { PlayType.FootballLet, "{\"R\":\"2.5\",\"D\":[[\"大\",\"0.9\",1,0,0],[\"小\",\"0.9\",0,0,0]]}", 2, 1, 1 },
            { PlayType.LinChangJinQiu, "{\"R\":\"2.5\",\"D\":[[\"0.9\",0,0,0],[\"0.9\",1,0,0]]}", 2, 1, 0 },
            { PlayType.LinChangJinQiu, "{\"R\":\"3\",\"D\":[[\"0.9\",1,0,0],[\"0.9\",0,0,0]]}", 2, 1, 0 },
            { PlayType.LinChangShengPingFu, "[[\"胜\",\"2\",1,0,0],[\"平\",\"3\",1,0,2],[\"负\",\"4\",0,0,0]]", 1, 1, 1 },
            { PlayType.EuropeOdds, "[[\"胜\",\"2\",0,0,0],[\"平\",\"3\",0,0,0],[\"负\",\"4\",0,0,0]]", 1, 1, -1 },
            { PlayType.EuropeOdds, "[{\"D\":[[\"胜\",\"2\",1,0,1],[\"平\",\"3\",0,0,0],[\"负\",\"4\",0,0,0]]},{\"D\":[[\"胜\",\"2\",0,0,0],[\"平\",\"3\",0,0,0],[\"负\",\"4\",1,0,3]]}]", 0, 2, 1 },
        };

        [Theory]
        [MemberData(nameof(Verdicts))]
        public async Task The_pick_rises_with_the_highest_grade_and_is_judged_by_score_handicap_and_goal_line(PlayType type, string data, int home, int away, int flag)
        {
            Assert.Equal(flag, MatchSummaryAnalysis.Verdict(type, data, home, away));
            // Kind maps a play type to its family. For the 1X2 family the admin service's deal
            // must agree with Verdict.
            if (MatchSummaryAnalysis.Kind(type) == PlayType.EuropeOdds)
            {
                // The service is built with three nulls, so this call must not reach any of its
                // dependencies.
                var deal = await new MatchSummaryDatasAdminAppService(null, null, null).LinChangShengPingFuResultDataDeal(new MatchesDto { HomeTeamScore = home, VisitingTeamScore = away }, data);
                // IsRight is true exactly when the verdict is 1.
                Assert.Equal(flag == 1, deal.IsRight);
            }
        }

        /// <summary>
        /// Each band's lower bound is inclusive: 0.49 -&gt; 0, 0.5 -&gt; 1, 1 -&gt; 2, 3.99 -&gt;
        /// 4, 4 -&gt; 5. The 1.8-point and 4.4-point rises in the page tests land in bands 2 and 5.
        /// </summary>
        [Theory]
        [InlineData(0.49, 0)]
        [InlineData(0.5, 1)]
        [InlineData(1, 2)]
        [InlineData(3.99, 4)]
        [InlineData(4, 5)]
        public void Grade_bands(double change, int grade) => Assert.Equal(grade, MatchSummaryAnalysis.Grade((decimal)change));

        [Fact]
        public void A_rise_of_the_probability_is_graded_in_percentage_points()
        {
            // home 2.30 -> 2.20: its probability rises from 40.3% to 42.1%
            var odds = new Tasks.Dtos.LinChangDataDto { FirstData = new() { "", "2.30", "3.10", "3.10" }, LastData = new() { "", "2.20", "3.10", "3.30" } };
            // The quoted percentages are each inverse price over the sum of the three inverses:
            // 0.4348/1.0800 = 40.3% and 0.4545/1.0802 = 42.1%. The 1.8-point rise is grade 2. D[0]
            // is the home entry, and its price keeps the string "2.20".
            Assert.Equal("[\"胜\",\"2.20\",1,0,2]", JsonHelper.SerializeObject(MatchSummaryAnalysis.Analyse(PlayType.EuropeOdds, odds).D[0]));
        }

        [Fact]
        public void First_and_last_odds_are_the_earliest_and_latest_rows_inside_the_window()
        {
            // Kick-off is 01:00 on a year's first day, so a 23:30 start lies in the previous year,
            // and the MM-dd rows before midnight must be read with that year.
            var kickOff = new DateTime(2025, 1, 1, 1, 0, 0);
            // Rows run newest first: one after kick-off, two pairs with equal times, and one
            // before the window.
            var rows = new List<List<string>>
            {
                Row(kickOff.AddMinutes(5), "1", "0.5", "1"), Row(kickOff.AddMinutes(-10), "2", "0.5", "2"), Row(kickOff.AddMinutes(-10), "3", "0.5", "3"),
                Row(kickOff.AddMinutes(-90), "4", "0.5", "4"), Row(kickOff.AddMinutes(-90), "5", "0.5", "5"), Row(kickOff.AddMinutes(-200), "6", "0.5", "6")
            };
            // Type 2 values are clock times resolved against kick-off: 23:30 lands on the previous
            // day and 00:55 on kick-off day.
            var config = JsonHelper.Deserialize<SectionConfigsConfig>(Config("2", "0:00", "23:30", "00:55"));
            var (start, end) = (MatchSummaryAnalysis.At(config.StartTime, kickOff).Value, MatchSummaryAnalysis.At(config.EndTime, kickOff).Value);

            // The window 23:30-00:55 holds the two 00:50 rows and the two 23:30 rows, so the start
            // is inclusive. Among equal times, first takes the later-listed row ("5") and last the
            // earlier-listed one ("2").
            var odds = MatchSummaryAnalysis.FirstAndLast(rows, start, end, kickOff);

            Assert.Equal((new DateTime(2024, 12, 31, 23, 30, 0), "5", "2"), (start, odds.FirstData[1], odds.LastData[1]));
            // A window after every row yields null, not an empty pair.
            Assert.Null(MatchSummaryAnalysis.FirstAndLast(rows, end.AddMinutes(1), end.AddMinutes(2), kickOff));
        }

        [Fact]
        public void A_moved_line_keeps_only_the_last_odds()
        {
            // The line moves from 0.5 to 0.5/1 between the first and last rows.
            var odds = new Tasks.Dtos.LinChangDataDto { FirstData = new() { "", "0.5", "0.5", "1.5" }, LastData = new() { "", "0.9", "0.5/1", "0.9" } };
            // Only the last prices are kept, and no entry is flagged or graded.
            Assert.Equal("[[\"胜\",\"0.9\",0,0,0],[\"负\",\"0.9\",0,0,0]]", JsonHelper.SerializeObject(MatchSummaryAnalysis.Analyse(PlayType.Asian, odds).D));
        }

        [Fact]
        public async Task Result_merge_replaces_the_pairs_of_the_given_codes_and_keeps_the_others_when_additional()
        {
            await using var host = await JobHost.CreateAsync();
            // A finished match starting with pairs 1 and 2, both with flag 0.
            var match = await Seed.MatchAsync(host, await Seed.SectionAsync(host, "ns2020"), "ns2021", 0, MatcheStatus.完场, result: "[[1,0],[2,0]]");
            var results = await host.InScopeAsync(async sp =>
            {
                var service = sp.GetRequiredService<IMatchesAdminAppService>();
                // In the additional merge, code 2 becomes [2,1], code 1 is kept and code 3 is
                // appended.
                var merged = await service.UpdateAsync(match.Id, new MatcheResultUpdateRequestDto { IsAdditional = true, Result = new() { new() { 2, 1 }, new() { 3, -1 } } });
                // Without IsAdditional, the whole Result becomes the given list.
                var replaced = await service.UpdateAsync(match.Id, new MatcheResultUpdateRequestDto { Result = new() { new() { 3, 1 } } });
                return (merged, replaced);
            });
            Assert.Equal(("[[1,0],[2,1],[3,-1]]", "[[3,1]]"), (JsonHelper.SerializeObject(results.merged), JsonHelper.SerializeObject(results.replaced)));
            // The stored Result is the last write.
            Assert.Equal("[[3,1]]", (await host.ListAsync<Matches>()).Single().Result);
        }

        /// <summary>
        /// One object acts as both provider and logger for every category, so all lines land in one
        /// shared list.
        /// </summary>
        private sealed class Logs : ILoggerProvider, ILogger
        {
            public List<string> Lines { get; } = new();
            public ILogger CreateLogger(string categoryName) => this;
            /// <summary>
            /// Scopes are not tracked.
            /// </summary>
            public IDisposable BeginScope<TState>(TState state) => null;
            public bool IsEnabled(LogLevel logLevel) => true;
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                // Lines is locked because log calls may arrive concurrently. Only the formatted
                // message is kept; level and event id are dropped.
                lock (Lines) Lines.Add(formatter(state, exception));
            }
            public void Dispose() { }
        }
    }
}
