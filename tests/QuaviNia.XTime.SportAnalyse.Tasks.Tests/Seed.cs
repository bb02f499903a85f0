/*
 * Creates the tests' base rows through the program's own managers and repositories, each call in
 * its own JobHost scope. SectionAsync first gets the sport from SportAsync, then adds a region and
 * a section under it. MatchAsync adds a match in a given section. Because SportAsync reuses an
 * existing row with the same id, several sections can share one football sport.
 */
using Microsoft.Extensions.DependencyInjection;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Manager;
using Status = QuaviNia.XTime.Enum.Status;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Tests
{
    /// <summary>Base rows made through the program's own managers and repositories.</summary>
    public static class Seed
    {
        public static readonly Guid ChannelId = Guid.Parse("3a1186a3-de55-f912-d9fa-d6cd91a602d1");
        public static readonly Guid SiteId = Guid.Parse("3a11f32a-a2da-8f65-f933-7d1f94778e15");
        public static readonly Guid FootballId = Guid.Parse("3a115323-cc33-2a6f-0364-d1d0c2233532");
        public static readonly Guid BasketballId = Guid.Parse("3a115323-cc33-2a6f-0364-d1d0c2233533");

        /// <summary>
        /// Packs a time into a 12-digit long in yyyyMMddHHmm form, so a later time always gives a
        /// larger number.
        /// </summary>
        public static long Date(DateTime time) => long.Parse(time.ToString("yyyyMMddHHmm"));

        public static Task<Sports> SportAsync(JobHost host, Guid? sportId = null, string code = "football") => host.InScopeAsync(async sp =>
        {
            var sports = sp.GetRequiredService<ISportsRepository>();
            var id = sportId ?? FootballId;
            // Looking the sport up first lets a second call return the same row instead of
            // inserting a duplicate id.
            return await sports.FirstOrDefaultAsync(x => x.Id == id)
                ?? await sports.InsertAsync(new Sports(id, ChannelId, SiteId, code, code, Status.Enable), true);
        });

        public static Task<Sections> SectionAsync(JobHost host, string code = "ns36", Guid? sportId = null) => host.InScopeAsync(async sp =>
        {
            var sport = await SportAsync(host, sportId);
            // The region code takes the section code, so every section gets a region of its own;
            // StartTests passes "ns37" for its second section.
            var region = await sp.GetRequiredService<RegionsManager>().CreateAsync(sport.Id, null, 2, "英格兰", "ns" + code, "", "", "英格兰", Status.Yes, 0);
            await sp.GetRequiredService<IRegionsRepository>().InsertAsync(region, true);
            var section = await sp.GetRequiredService<SectionsManager>().CreateAsync(region.Id, null, "英超" + code, "英超", code, "", "", SectionType.League, "", Status.Enable, false, 0, 0, true, "");
            return await sp.GetRequiredService<ISectionsRepository>().InsertAsync(section, true);
        });

        public static Task<Matches> MatchAsync(JobHost host, Sections section, string code, long startDate, MatcheStatus status,
            decimal homeScore = 0, decimal visitingScore = 0, string result = "[]") => host.InScopeAsync(async sp =>
        {
            var manager = sp.GetRequiredService<MatchesManager>();
            var match = await manager.CreateAsync(section, Guid.NewGuid(), Guid.NewGuid(), code, startDate, status, homeScore, visitingScore);
            // The result is stored before the insert, so the saved row already carries it. Callers
            // may pass null or short pairs.
            await manager.UpdateResultAsync(match, result);
            return await sp.GetRequiredService<IMatchesRepository>().InsertAsync(match, true);
        });
    }
}
