/*
 * Tests that run the football collection jobs end to end. Each test builds its own JobHost, which
 * is the program's host on a private SQLite file with an in-process sites server. It seeds sport,
 * region, section or match rows through the Seed helpers or the program's managers, runs one job
 * through RunJobAsync, and then reads the stored rows back. Most tests then fire the same Tasks
 * row again with RunAsync and check that the second pass adds no rows. The Tasks row has to be
 * added before any RunAsync, because the host schedules Tasks rows only when it starts. The last
 * test calls ConvertJsonToRegionData directly on a job instance taken from the container, without
 * Quartz.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Manager;
using QuaviNia.XTime.SportAnalyse.Tasks.Job;
using Xunit;
using Status = QuaviNia.XTime.Enum.Status;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Tests
{
    /// <summary>
    /// The football collection jobs against the sites stand-in's info./m.nowscore.com pages (ids 100-999).
    /// </summary>
    public class FootballCollectionTests
    {
        /// <summary>
        /// Stores one region under a freshly seeded football sport, with the given code, and
        /// returns the inserted row. The 2 passed with a null parent makes this the kind of region
        /// that SectionsCollectJob reads. The region's code is the only input that varies between
        /// the theory cases below.
        /// </summary>
        private static Task<Regions> RegionAsync(JobHost host, string code) => host.InScopeAsync(async sp =>
        {
            // Seed.SportAsync opens its own scope on the host; only the returned sport's Id is
            // used here.
            var sport = await Seed.SportAsync(host);
            var region = await sp.GetRequiredService<RegionsManager>().CreateAsync(sport.Id, null, 2, "英格兰", code, "", "", "英格兰", Status.Yes, 0);
            // The second argument saves at once, so the row is visible to the job's own scopes and
            // to later ListAsync calls.
            return await sp.GetRequiredService<IRegionsRepository>().InsertAsync(region, true);
        });

        /// <summary>
        /// Returns five row counts in a fixed order: regions, sections, seasons, teams and matches.
        /// Assert.Equal compares the two arrays element by element, so a second run that adds a row
        /// to any of these tables fails the check.
        /// </summary>
        private static async Task<int[]> CountsAsync(JobHost host) => new[]
        {
            (await host.ListAsync<Regions>()).Count, (await host.ListAsync<Sections>()).Count, (await host.ListAsync<SectionSeasons>()).Count,
            (await host.ListAsync<Teams>()).Count, (await host.ListAsync<Matches>()).Count
        };

        [Fact]
        public async Task RegionsCollectJob_stores_roots_regions_with_icons_sections_and_seasons_once()
        {
            await using var host = await JobHost.CreateAsync();
            await Seed.SportAsync(host);
            // A second sport is seeded. Together with the assertion that every region carries
            // FootballId, this shows the job collects only for the football sport.
            await Seed.SportAsync(host, Seed.BasketballId, "basketball");
            // In the interpolated string, the doubled braces produce literal JSON braces, which
            // gives a param of the form {"TenantId":"…","ChannelId":"…"}.
            var taskId = await host.RunJobAsync<RegionsCollectJob>($"{{\"TenantId\":\"{JobHost.TenantId}\",\"ChannelId\":\"{Seed.ChannelId}\"}}");

            var regions = await host.ListAsync<Regions>();
            // Range(0, 6) yields 0 to 5, so exactly six root regions, football10000 to
            // football10005, must sit on layer 1.
            Assert.Equal(Enumerable.Range(0, 6).Select(i => "football1000" + i), regions.Where(x => x.Layer == 1).Select(x => x.Code).Order());
            Assert.All(regions, x => Assert.Equal((Seed.ChannelId, Seed.FootballId), (x.ChannelId, x.SportId)));
            var england = Assert.Single(regions, x => x.Code == "football101");
            Assert.Equal("football10001", regions.Single(x => x.Id == england.ParentId).Code);
            // stored after InfoID_104, whose quoted name holds a semicolon: that statement alone is skipped
            Assert.Equal("football10003", regions.Single(x => x.Id == regions.Single(r => r.Code == "football102").ParentId).Code);
            // The total of 8 is the six roots plus football101 and football102.
            Assert.Equal(8, regions.Count); // InfoID_103 names continent 9: no parent, skipped
            var config = host.Host.Services.GetRequiredService<IConfiguration>();
            // The URL is normalised to end in one slash. Slicing ICO at fileUrl.Length then leaves
            // a path relative to FileServer:Folder, which the next checks use.
            var fileUrl = config["FileServer:Url"].TrimEnd('/') + "/";
            Assert.StartsWith(fileUrl + "sport/sports/image/region/", england.ICO);
            // Checks that the icon was actually downloaded and saved under the configured folder,
            // not just given a URL.
            Assert.True(File.Exists(Path.Combine(Path.GetFullPath(config["FileServer:Folder"]), england.ICO[fileUrl.Length..])));

            var sections = (await host.ListAsync<Sections>()).OrderBy(x => x.Code).ToList();
            Assert.Equal(new[] { "football136", "football137", "football138", "football139" }, sections.Select(x => x.Code)); // "bad" dropped
            // Only the first three sections are required to have an icon under the section image
            // path; football139 is not checked.
            Assert.All(sections.Take(3), x => Assert.StartsWith(fileUrl + "sport/sports/image/section/", x.ICO));
            Assert.Equal(("#FF1717", "英格兰最高级别联赛", SectionType.League), (sections[0].Color, sections[0].Synopsis, sections[0].Type));
            Assert.Equal(("#3366CC", "英格兰第二级别联赛"), (sections[1].Color, sections[1].Synopsis));
            Assert.Equal(("#CC0000", "英格兰历史最悠久的杯赛", SectionType.Cup), (sections[2].Color, sections[2].Synopsis, sections[2].Type));
            Assert.Equal(england.Id, sections[0].RegionId);
            // Each section's seasons come from the season list on its competition entry.
            var seasons = await host.ListAsync<SectionSeasons>();
            Assert.Equal(new[] { "2024-2025", "2025-2026" }, seasons.Where(x => x.SectionId == sections[0].Id).Select(x => x.Season).Order());
            // The total of 5 includes the two seasons of football136.
            Assert.Equal(5, seasons.Count);

            // Counts taken after the first run are the baseline; the rerun of the same Tasks row
            // must leave every table unchanged.
            var counts = await CountsAsync(host);
            await host.RunAsync(taskId);
            Assert.Equal(counts, await CountsAsync(host));
        }

        /// <summary>
        /// With no param, section codes carry no prefix. With CodePre "ns", both the region code
        /// and every section code carry the "ns" prefix.
        /// </summary>
        [Theory]
        [InlineData("", "101", "")]
        [InlineData("{\"CodePre\":\"ns\"}", "ns101", "ns")]
        public async Task SectionsCollectJob_stores_the_sections_of_layer2_regions_once(string jobParam, string regionCode, string codePre)
        {
            await using var host = await JobHost.CreateAsync();
            var region = await RegionAsync(host, regionCode);
            var taskId = await host.RunJobAsync<SectionsCollectJob>(jobParam);

            // Sort counts down from 1000 in the order 136, 137, 138, 141, so ordering by Sort
            // descending restores that order.
            var sections = (await host.ListAsync<Sections>()).OrderByDescending(x => x.Sort).ToList();
            Assert.Equal(new[] { "136", "137", "138", "141" }.Select(x => codePre + x), sections.Select(x => x.Code));
            Assert.Equal(new[] { SectionType.League, SectionType.League, SectionType.Cup, SectionType.MatchGroup }, sections.Select(x => x.Type));
            Assert.Equal(new[] { 1000, 999, 998, 997 }, sections.Select(x => x.Sort));
            Assert.Equal(("英超", region.Id, Seed.ChannelId, Seed.FootballId, JobHost.TenantId),
                (sections[0].Title, sections[0].RegionId, sections[0].ChannelId, sections[0].SportId, sections[0].TenantId));

            // A second run over the same region must not add sections; the count stays 4.
            await host.RunAsync(taskId);
            Assert.Equal(4, (await host.ListAsync<Sections>()).Count);
        }

        [Fact]
        public async Task SectionSeasonsCollectJob_stores_seasons_once_and_the_cup_subtitle_and_icon()
        {
            await using var host = await JobHost.CreateAsync();
            var league = await Seed.SectionAsync(host, "ns136");
            var cup = await Seed.SectionAsync(host, "ns138");
            await Seed.SectionAsync(host, "ns141"); // no season file
            // Pre-storing 2024-2025 for the league means the run must add only 2025-2026. The
            // league then ends with two seasons and no duplicate.
            await host.InScopeAsync(async sp => await sp.GetRequiredService<ISectionSeasonsRepository>().InsertAsync(
                await sp.GetRequiredService<SectionSeasonsManager>().CreateAsync(league.Id, "2024-2025", Status.Enable), true));
            var taskId = await host.RunJobAsync<SectionSeasonsCollectJob>();

            var seasons = await host.ListAsync<SectionSeasons>();
            Assert.Equal(new[] { "2024-2025", "2025-2026" }, seasons.Where(x => x.SectionId == league.Id).Select(x => x.Season).Order());
            Assert.Equal(new[] { "2023-2024", "2024-2025", "2025-2026" }, seasons.Where(x => x.SectionId == cup.Id).Select(x => x.Season).Order());
            // The total of 5 is two league seasons plus three cup seasons; ns141 adds none.
            Assert.Equal(5, seasons.Count);
            var stored = (await host.ListAsync<Sections>()).Single(x => x.Id == cup.Id);
            Assert.Equal("英格兰足总杯", stored.SubTitle);
            // Backslashes are turned into slashes so the check also holds on Windows. The icon is
            // stored as a relative path of the form /sections/<guid>.png.
            Assert.Matches(@"^/sections/[0-9a-f\-]{36}\.png$", stored.ICO.Replace('\\', '/'));
            // Unlike region icons, this path is resolved against the test's base directory rather
            // than FileServer:Folder.
            Assert.True(File.Exists(AppContext.BaseDirectory + stored.ICO));

            // Rerunning must keep the season count at 5.
            await host.RunAsync(taskId);
            Assert.Equal(5, (await host.ListAsync<SectionSeasons>()).Count);
        }

        [Fact]
        public async Task SeasonTeamsCollectJob_stores_the_seasons_of_normal_sections()
        {
            await using var host = await JobHost.CreateAsync();
            // Only this section is expected to receive seasons. The ns141 section seeded next gets
            // none, which the check on SectionId below enforces.
            var section = await Seed.SectionAsync(host, "ns137");
            await Seed.SectionAsync(host, "ns141");
            await host.RunJobAsync<SeasonTeamsCollectJob>();

            var seasons = await host.ListAsync<SectionSeasons>();
            // Every stored season belongs to ns137 and is stored with Status.Normal.
            Assert.All(seasons, x => Assert.Equal((section.Id, Status.Normal), (x.SectionId, x.Status)));
            Assert.Equal(new[] { "2024-2025", "2025-2026" }, seasons.Select(x => x.Season).Order());
        }

        [Fact]
        public async Task TodayMatchesCollectJob_stores_window_fixtures_and_their_teams_once()
        {
            await using var host = await JobHost.CreateAsync();
            var league = await Seed.SectionAsync(host, "ns136");
            var cup = await Seed.SectionAsync(host, "ns138");
            // This match exists before the run, tomorrow at 19:00. It must survive the run and be
            // counted once, not stored a second time.
            await Seed.MatchAsync(host, cup, "ns505", Seed.Date(DateTime.Today.AddDays(1).AddHours(19)), MatcheStatus.未开赛);
            var taskId = await host.RunJobAsync<TodayMatchesCollectJob>();

            // Teams are stored with the "nsf" prefix, while matches use "ns".
            var teams = (await host.ListAsync<Teams>()).OrderBy(x => x.Code).ToList();
            Assert.Equal(new[] { "nsf111", "nsf112", "nsf113" }, teams.Select(x => x.Code)); // tdl119 is missing
            Assert.Equal(("曼联", "Manchester United", "www.manutd.com", Seed.FootballId), (teams[0].Title, teams[0].EnglishTitle, teams[0].WebSite, teams[0].SportId));
            var matches = (await host.ListAsync<Matches>()).OrderBy(x => x.Code).ToList();
            Assert.Equal(new[] { "ns501", "ns502", "ns505" }, matches.Select(x => x.Code)); // 503: no team, 504: outside the window
            // After sorting by code, matches[0] is ns501, the finished fixture, and matches[1] is
            // ns502, the coming one.
            var (finished, coming) = (matches[0], matches[1]);
            // ns501 kicked off two days before today at 20:00 and is still stored, so the window
            // reaches at least two days back.
            Assert.Equal((MatcheStatus.完场, 2m, 1m, teams[0].Id, teams[1].Id, Seed.Date(DateTime.Today.AddDays(-2).AddHours(20))),
                (finished.Status, finished.HomeTeamScore, finished.VisitingTeamScore, finished.HomeTeamId, finished.VisitingTeamId, finished.StartDate));
            // A match that has not started is stored with Result "[]" and is assigned to the
            // league section, not the cup.
            Assert.Equal((MatcheStatus.未开赛, 0m, teams[1].Id, teams[2].Id, "[]", league.Id, Seed.ChannelId, Seed.SiteId),
                (coming.Status, coming.HomeTeamScore, coming.HomeTeamId, coming.VisitingTeamId, coming.Result, coming.SectionId, coming.ChannelId, coming.SiteId));

            // A second run must keep three teams and three matches.
            await host.RunAsync(taskId);
            Assert.Equal((3, 3), ((await host.ListAsync<Teams>()).Count, (await host.ListAsync<Matches>()).Count));
        }

        [Fact]
        public async Task RegionsCollectJob_parses_an_infoHeader_entry_and_drops_malformed_competitions()
        {
            await using var host = await JobHost.CreateAsync();
            // The job is built with ActivatorUtilities inside a tenant scope, and only its parser
            // is called; nothing is scheduled.
            var data = await host.InScopeAsync(sp => Task.FromResult(ActivatorUtilities.CreateInstance<RegionsCollectJob>(sp)
                .ConvertJsonToRegionData("[\"InfoID_7\",\"A\",\"a.png\",\"2\",[\"36,L,1,0,2025-2026,2024-2025\",\"x,C,2,0,2025\",\"37,C,2\"]]")));
            // The "InfoID_" prefix is stripped from the id, and the fourth element "2" is parsed
            // into the int Unknown.
            Assert.Equal(("7", "A", "a.png", 2), (data.InfoId, data.Name, data.ImageUrl, data.Unknown));
            // Of the three competition strings, only the first survives. "x,…" has a non-numeric
            // id and "37,C,2" has too few fields, so both are dropped.
            var competition = Assert.Single(data.Competitions);
            // The first four fields fill Id, Name, Type and Unknown; all remaining fields become
            // the Seasons list.
            Assert.Equal((36, "L", 1, 0, "2025-2026,2024-2025"), (competition.Id, competition.Name, competition.Type, competition.Unknown, string.Join(",", competition.Seasons)));
        }
    }
}
