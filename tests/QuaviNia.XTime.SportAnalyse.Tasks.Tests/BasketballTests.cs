/*
 * Runs the basketball collection and summary jobs against a JobHost and checks what they store.
 * That means companies with their source-site mappings, regions and sections with logo files, and
 * match summaries built from handicap, total and 1X2 pages inside a clock-time window.
 * ConfigureAsync registers one company code and its section config, and must be called before
 * MatchSummaryDataLinChangJob runs. Every test uses its own host.
 */
using Microsoft.Extensions.DependencyInjection;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Manager;
using QuaviNia.XTime.SportAnalyse.Tasks.Job.Basketball;
using Xunit;
using Status = QuaviNia.XTime.Enum.Status;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Tests
{
    public class BasketballTests
    {
        /// <summary>
        /// Source-site id that every collected company mapping must carry; it is also used for the
        /// companies ConfigureAsync registers.
        /// </summary>
        private static readonly Guid TiTan007 = Guid.Parse("bdb13197-0df8-11f0-a0db-00163e156873");

        [Fact]
        public async Task CompaniesCollectJob_stores_companies_and_their_mapping_once()
        {
            await using var host = await JobHost.CreateAsync();
            // RunJobAsync returns the task id and RunAsync runs that task a second time, so the
            // counts below show nothing is stored twice.
            var taskId = await host.RunJobAsync<CompaniesCollectJob>();
            await host.RunAsync(taskId);

            var companies = await host.ListAsync<Companies>();
            Assert.Equal(new[] { "ttbLCJQ3101", "ttbLCJQ3102", "ttbLCRQ3101", "ttbLCRQ3102", "ttbLCSPF3101", "ttbLCSPF3102" }, companies.Select(x => x.Code).Order());
            Assert.Equal(PlayType.BasketballRangQiu, companies.Single(x => x.Code == "ttbLCRQ3102").Type);
            var mappings = await host.ListAsync<SourceSiteCompanies>();
            Assert.Equal(6, mappings.Count);
            // Each mapping copies code, type and title from its company.
            Assert.All(mappings, x => Assert.Equal((TiTan007, x.Code, x.Type, x.Title), (x.SourceSiteId, companies.Single(c => c.Id == x.CompanyId).Code,
                companies.Single(c => c.Id == x.CompanyId).Type, companies.Single(c => c.Id == x.CompanyId).Title)));
        }

        [Fact]
        public async Task SectionsCollectJob_stores_regions_and_sections_with_their_logo()
        {
            await using var host = await JobHost.CreateAsync();
            // A parent region at layer 1, inserted ahead of the job.
            var america = await host.InScopeAsync(async sp => await sp.GetRequiredService<IRegionsRepository>().InsertAsync(
                await sp.GetRequiredService<RegionsManager>().CreateAsync(Seed.BasketballId, null, 1, "美洲", "tt美洲", "", "", "", Status.Enabled, 0), true));
            await host.RunJobAsync<SectionsCollectJob>();

            var regions = await host.ListAsync<Regions>();
            // The collected country hangs under that pre-inserted region at layer 2.
            var usa = Assert.Single(regions, x => x.Code == "tt3201");
            Assert.Equal(("美国", america.Id, 2), (usa.Title, usa.ParentId, usa.Layer));
            // The seeded region plus three collected ones.
            Assert.Equal(4, regions.Count);
            var sections = (await host.ListAsync<Sections>()).OrderBy(x => x.Code).ToList();
            Assert.Equal(new[] { ("tt3001", SectionType.League, "美国职业篮球联赛", "NBA"), ("tt3002", SectionType.League, "NBA季前赛", "NBA季前赛"),
                ("tt3004", SectionType.Cup, "欧洲篮球锦标赛", "欧洲杯"), ("tt3005", SectionType.League, "中国男子篮球职业联赛季后赛", "CBA季后赛") },
                sections.Select(x => (x.Code, x.Type, x.Title, x.ShortTitle)));
            // After sorting by code, sections[0] is tt3001, placed in that country and given its
            // colour.
            Assert.Equal(usa.Id, sections[0].RegionId);
            Assert.Equal("#E31B23", sections[0].Color);
            // Each logo path is relative, and its file must exist under the test output directory.
            Assert.All(sections, x => Assert.True(x.ICO.StartsWith("/sections/") && File.Exists(Path.Join(AppContext.BaseDirectory, x.ICO))));
        }

        [Fact]
        public async Task MatchSummaryDataLinChangJob_stores_the_three_summaries_and_marks_the_match()
        {
            await using var host = await JobHost.CreateAsync();
            var section = await Seed.SectionAsync(host, "tt3901", Seed.BasketballId);
            var start = Seed.Date(DateTime.Now.AddMinutes(30));
            var match = await Seed.MatchAsync(host, section, "ttb3001", start, MatcheStatus.未开赛);
            // Same match code, but Result already holds all three codes, so the job skips it and
            // only the first match gets summaries.
            await Seed.MatchAsync(host, section, "ttb3001", start, MatcheStatus.未开赛, result: "[[3,0],[1,0],[2,0]]"); // all three codes: skipped
            foreach (var code in new[] { "ttbLCRQ3101", "ttbLCJQ3101", "ttbLCSPF3101" })
            {
                // A whole-day window for each of the three codes.
                await ConfigureAsync(host, section, code, "00:00", "23:59");
            }
            await host.RunJobAsync<MatchSummaryDataLinChangJob>();

            var rows = await host.ListAsync<MatchSummaryDatas>();
            Assert.All(rows, x => Assert.Equal(match.Id, x.MatchId));
            // Every config carries BasketballRangQiu, yet the rows land under Asian, FootballLet
            // and EuropeOdds, following the company codes.
            Assert.Equal("{\"R\":\"-6.5\",\"D\":[[\"胜\",\"1.15\",0,0,0],[\"负\",\"4.50\",0,0,0]],\"IsRight\":false}", rows.Single(x => x.Type == PlayType.Asian).Data);
            // Total-points entries carry no label.
            Assert.Equal("{\"R\":\"215.5\",\"D\":[[\"1.85\",1,0,3],[\"1.95\",0,0,0]],\"IsRight\":false}", rows.Single(x => x.Type == PlayType.FootballLet).Data);
            // The 1X2 data has only 胜 and 负, with no draw entry.
            Assert.Equal("[[\"胜\",\"1.40\",1,0,5],[\"负\",\"2.90\",0,0,0]]", rows.Single(x => x.Type == PlayType.EuropeOdds).Data);
            var matches = await host.ListAsync<Matches>();
            // The unmarked match ends with the same three codes, in the order 3, 1, 2.
            Assert.Equal("[[3,0],[1,0],[2,0]]", matches.Single(x => x.Id == match.Id).Result);
        }

        /// <summary>
        /// 让球页（新到旧）：21:00 -6.5 1.15/4.50，19:30 -5.5 1.15/4.50，15:00 -5.5 1.60/2.20，12:00 -5.5 3.50/1.30，09:00 -4.5 1.90/1.90
        /// </summary>
        [Theory]
        [InlineData("10:00", "20:00", "{\"R\":\"-5.5\",\"D\":[[\"胜\",\"1.15\",1,0,5],[\"负\",\"4.50\",0,0,0]],\"IsRight\":false}")]
        [InlineData("12:00", "15:00", "{\"R\":\"-5.5\",\"D\":[[\"胜\",\"1.60\",1,0,5],[\"负\",\"2.20\",0,0,0]],\"IsRight\":false}")]
        [InlineData("09:30", "11:59", null)]
        public async Task RangQiu_takes_the_first_and_last_odds_of_the_window_and_grades_the_rise(string from, string to, string expected)
        {
            await using var host = await JobHost.CreateAsync();
            var section = await Seed.SectionAsync(host, "tt3902", Seed.BasketballId);
            var match = await Seed.MatchAsync(host, section, "ttb3001", Seed.Date(DateTime.Now.AddHours(2)), MatcheStatus.未开赛);
            // From 10:00 to 20:00 the rows at 19:30, 15:00 and 12:00 fall inside. The first is
            // 12:00 (3.50) and the last 19:30 (1.15), both at -5.5, so 胜 rises to grade 5. The
            // 12:00-15:00 window includes both ends. The 09:30-11:59 window holds no row, so
            // nothing is stored and Result stays [].
            await ConfigureAsync(host, section, "ttbLCRQ3101", from, to);
            await host.RunJobAsync<MatchSummaryDataLinChangJob>();

            Assert.Equal(expected, (await host.ListAsync<MatchSummaryDatas>()).SingleOrDefault()?.Data);
            // A stored summary adds code 3 with flag 0.
            Assert.Equal(expected == null ? "[]" : "[[3,0]]", (await host.ListAsync<Matches>()).Single().Result);
        }

        /// <summary>A titan007 company of code <paramref name="code"/> configured for the section, window today from-to.</summary>
        private static Task ConfigureAsync(JobHost host, Sections section, string code, string from, string to) => host.InScopeAsync(async sp =>
        {
            // Each call registers a fresh company id, always typed BasketballRangQiu; only the
            // code varies between calls.
            var company = await sp.GetRequiredService<SourceSiteCompaniesManager>().CreateAsync(TiTan007, Seed.BasketballId, PlayType.BasketballRangQiu, "澳门", code,
                "", "", "", Guid.NewGuid(), Status.Normal, 0, true);
            await sp.GetRequiredService<ISourceSiteCompaniesRepository>().InsertAsync(company, true);
            var config = $"{{\"DealTime\":{{\"Type\":2,\"Value\":\"00:00\"}},\"StartTime\":{{\"Type\":2,\"Value\":\"{from}\"}},\"EndTime\":{{\"Type\":2,\"Value\":\"{to}\"}}}}";
            // The config uses the company id given to the mapping, with DealTime fixed at 00:00
            // and the window set as clock times for today.
            var sectionConfig = await sp.GetRequiredService<SectionConfigsManager>().CreateAsync(JobHost.TenantId, section.Id, PlayType.BasketballRangQiu, company.CompanyId!.Value, config, "");
            await sp.GetRequiredService<ISectionConfigsRepository>().InsertAsync(sectionConfig, true);
        });
    }
}
