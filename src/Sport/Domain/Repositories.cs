/*
 * Declares a repository interface and its EF Core implementation for each of the sport-analysis
 * entities, all keyed by Guid and all backed by SportAnalyseDbContext. None adds members of its
 * own: each interface only narrows IRepository to one entity, and each class only hands the
 * injected context to EfCoreRepository, which carries out every query, insert, update and delete.
 * Services depend on the interfaces, so all repositories resolved in one dependency-injection
 * scope share that scope's context and its change tracking.
 */
using System;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Repositories.EntityFrameworkCore;
using QuaviNia.XTime.SportAnalyse.EntityFrameworkCore;

namespace QuaviNia.XTime.SportAnalyse.Sport
{
    /// <summary>
    /// A new query for Matches must be declared here and also implemented in
    /// EfCoreMatchesRepository, because that class implements this interface.
    /// </summary>
    public interface IMatchesRepository : IRepository<Matches, Guid> { }

    /// <summary>
    /// ABP's conventional registration exposes a class under an interface whose name, without its
    /// leading I, ends the class name, as IMatchesRepository does here; every pair in this file
    /// keeps that naming.
    /// </summary>
    public class EfCoreMatchesRepository : EfCoreRepository<SportAnalyseDbContext, Matches, Guid>, IMatchesRepository
    {
        /// <summary>
        /// The context comes from dependency injection, and SportAnalyseTasksModule registers it
        /// with AddDbContext, which gives one instance per scope. Saving through one repository
        /// therefore also writes pending changes made through another repository in the same scope.
        /// </summary>
        public EfCoreMatchesRepository(SportAnalyseDbContext dbContext) : base(dbContext) { }
    }

    public interface ITeamsRepository : IRepository<Teams, Guid> { }

    public class EfCoreTeamsRepository : EfCoreRepository<SportAnalyseDbContext, Teams, Guid>, ITeamsRepository
    {
        public EfCoreTeamsRepository(SportAnalyseDbContext dbContext) : base(dbContext) { }
    }

    public interface ISectionsRepository : IRepository<Sections, Guid> { }

    public class EfCoreSectionsRepository : EfCoreRepository<SportAnalyseDbContext, Sections, Guid>, ISectionsRepository
    {
        public EfCoreSectionsRepository(SportAnalyseDbContext dbContext) : base(dbContext) { }
    }

    public interface IRegionsRepository : IRepository<Regions, Guid> { }

    public class EfCoreRegionsRepository : EfCoreRepository<SportAnalyseDbContext, Regions, Guid>, IRegionsRepository
    {
        public EfCoreRegionsRepository(SportAnalyseDbContext dbContext) : base(dbContext) { }
    }

    public interface ISportsRepository : IRepository<Sports, Guid> { }

    public class EfCoreSportsRepository : EfCoreRepository<SportAnalyseDbContext, Sports, Guid>, ISportsRepository
    {
        public EfCoreSportsRepository(SportAnalyseDbContext dbContext) : base(dbContext) { }
    }

    public interface ICompaniesRepository : IRepository<Companies, Guid> { }

    public class EfCoreCompaniesRepository : EfCoreRepository<SportAnalyseDbContext, Companies, Guid>, ICompaniesRepository
    {
        public EfCoreCompaniesRepository(SportAnalyseDbContext dbContext) : base(dbContext) { }
    }

    public interface ISourceSiteCompaniesRepository : IRepository<SourceSiteCompanies, Guid> { }

    public class EfCoreSourceSiteCompaniesRepository : EfCoreRepository<SportAnalyseDbContext, SourceSiteCompanies, Guid>, ISourceSiteCompaniesRepository
    {
        public EfCoreSourceSiteCompaniesRepository(SportAnalyseDbContext dbContext) : base(dbContext) { }
    }

    public interface ISectionConfigsRepository : IRepository<SectionConfigs, Guid> { }

    public class EfCoreSectionConfigsRepository : EfCoreRepository<SportAnalyseDbContext, SectionConfigs, Guid>, ISectionConfigsRepository
    {
        public EfCoreSectionConfigsRepository(SportAnalyseDbContext dbContext) : base(dbContext) { }
    }

    public interface ISectionSeasonsRepository : IRepository<SectionSeasons, Guid> { }

    public class EfCoreSectionSeasonsRepository : EfCoreRepository<SportAnalyseDbContext, SectionSeasons, Guid>, ISectionSeasonsRepository
    {
        public EfCoreSectionSeasonsRepository(SportAnalyseDbContext dbContext) : base(dbContext) { }
    }

    public interface IMatchDatasRepository : IRepository<MatchDatas, Guid> { }

    public class EfCoreMatchDatasRepository : EfCoreRepository<SportAnalyseDbContext, MatchDatas, Guid>, IMatchDatasRepository
    {
        public EfCoreMatchDatasRepository(SportAnalyseDbContext dbContext) : base(dbContext) { }
    }

    public interface IMatchSummaryDatasRepository : IRepository<MatchSummaryDatas, Guid> { }

    public class EfCoreMatchSummaryDatasRepository : EfCoreRepository<SportAnalyseDbContext, MatchSummaryDatas, Guid>, IMatchSummaryDatasRepository
    {
        public EfCoreMatchSummaryDatasRepository(SportAnalyseDbContext dbContext) : base(dbContext) { }
    }

    public interface IMatchSummaryDataMultyRepository : IRepository<MatchSummaryDataMulty, Guid> { }

    public class EfCoreMatchSummaryDataMultyRepository : EfCoreRepository<SportAnalyseDbContext, MatchSummaryDataMulty, Guid>, IMatchSummaryDataMultyRepository
    {
        public EfCoreMatchSummaryDataMultyRepository(SportAnalyseDbContext dbContext) : base(dbContext) { }
    }

    public interface ISectionProbabilityStatisticsRepository : IRepository<SectionProbabilityStatistics, Guid> { }

    public class EfCoreSectionProbabilityStatisticsRepository : EfCoreRepository<SportAnalyseDbContext, SectionProbabilityStatistics, Guid>, ISectionProbabilityStatisticsRepository
    {
        public EfCoreSectionProbabilityStatisticsRepository(SportAnalyseDbContext dbContext) : base(dbContext) { }
    }
}
