/*
 * Builds and modifies domain entities for the data-collection tasks, with one DomainService per
 * entity type. Create methods generate a fresh Guid and copy the caller's values into the entity's
 * internal setters. Where a parent key is not passed in, they read it from the parent record
 * through a repository; a missing parent leaves that key as Guid.Empty instead of failing. Update
 * methods overwrite fields on the instance they receive and return that same instance, wrapped in
 * a completed task when no lookup is needed. Some managers route create through their own update
 * method so both paths set fields identically.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Domain.Services;
using QuaviNia.XTime.Enum;
using QuaviNia.XTime.SportAnalyse.Enum;

// 领域管理器：按任务传参的顺序创建或修改实体，不入库（由任务通过仓储保存）；
// 上级键(ChannelId/SportId/SectionId/SiteId)取自给定或可查到的上级记录
namespace QuaviNia.XTime.SportAnalyse.Sport.Manager
{
    /// <summary>
    /// Holds the only sports lookup needed for matches, which supplies SiteId; every other parent
    /// key comes from the Sections instance the caller passes in.
    /// </summary>
    public class MatchesManager : DomainService
    {
        private readonly ISportsRepository _sportsRepository;

        public MatchesManager(ISportsRepository sportsRepository)
        {
            _sportsRepository = sportsRepository;
        }

        /// <summary>
        /// 新赛事：渠道、运动、联赛取自联赛，站点取自运动；Result 为 "[]"
        /// </summary>
        public async Task<Matches> CreateAsync(Sections section, Guid homeTeamId, Guid visitingTeamId, string code, long startDate,
            MatcheStatus status, decimal homeTeamScore = 0, decimal visitingTeamScore = 0)
        {
            // The sport is read only to obtain SiteId; channel, sport and league ids come straight
            // from the section argument.
            var sport = await _sportsRepository.FirstOrDefaultAsync(x => x.Id == section.SportId);
            // A missing sport gives SiteId Guid.Empty without an error, and half-time and other
            // detail scores start at zero.
            return new Matches(Guid.NewGuid())
            {
                ChannelId = section.ChannelId,
                SiteId = sport?.SiteId ?? Guid.Empty,
                SportId = section.SportId,
                SectionId = section.Id,
                Code = code,
                StartDate = startDate,
                Status = status,
                HomeTeamId = homeTeamId,
                VisitingTeamId = visitingTeamId,
                HomeTeamScore = homeTeamScore,
                VisitingTeamScore = visitingTeamScore,
                Result = "[]"
            };
        }

        /// <summary>
        /// This and the following single-field updates change only the named fields and return the
        /// same instance, so callers can chain them in any order.
        /// </summary>
        public Task<Matches> UpdateTeamAsync(Matches match, Guid homeTeamId, Guid visitingTeamId)
        {
            match.HomeTeamId = homeTeamId;
            match.VisitingTeamId = visitingTeamId;
            return Task.FromResult(match);
        }

        public Task<Matches> UpdateStartDateAsync(Matches match, long startDate)
        {
            match.StartDate = startDate;
            return Task.FromResult(match);
        }

        public Task<Matches> UpdateStatusAsync(Matches match, MatcheStatus status)
        {
            match.Status = status;
            return Task.FromResult(match);
        }

        /// <summary>
        /// The string is stored as given without being parsed.
        /// </summary>
        public Task<Matches> UpdateResultAsync(Matches match, string result)
        {
            match.Result = result;
            return Task.FromResult(match);
        }

        /// <summary>
        /// 更新比赛数据；sectionId 为 null 时联赛不变
        /// </summary>
        public Task<Matches> UpdateAsync(Matches match, Guid? sectionId, string code, long startDate,
            decimal homeTeamScore, decimal visitingTeamScore, decimal homeTeamHalfScore, decimal visitingTeamHalfScore,
            decimal homeTeamOvertimeScore, decimal visitingTeamOvertimeScore,
            int homeTeamRedCard, int visitingTeamRedCard, int homeTeamYellowCard, int visitingTeamYellowCard,
            string homeTeamRank, string visitingTeamRank, bool isWalking, decimal initialIndex,
            int kickOff, int homeTeamCornerKick, int guestTeamCornerKick, int penalty, int winningTeam,
            string remark, decimal sizesBalls, MatcheStatus status, Guid? roundId, string moreInfo)
        {
            if (sectionId.HasValue)
            {
                match.SectionId = sectionId.Value;
            }
            // Every field from here on is overwritten unconditionally; team ids, Result,
            // ConfidenceIndex and PlayNo are not touched by this method.
            match.Code = code;
            match.StartDate = startDate;
            match.HomeTeamScore = homeTeamScore;
            match.VisitingTeamScore = visitingTeamScore;
            match.HomeTeamHalfScore = homeTeamHalfScore;
            match.VisitingTeamHalfScore = visitingTeamHalfScore;
            match.HomeTeamOvertimeScore = homeTeamOvertimeScore;
            match.VisitingTeamOvertimeScore = visitingTeamOvertimeScore;
            match.HomeTeamRedCard = homeTeamRedCard;
            match.VisitingTeamRedCard = visitingTeamRedCard;
            match.HomeTeamYellowCard = homeTeamYellowCard;
            match.VisitingTeamYellowCard = visitingTeamYellowCard;
            // Null ranks are accepted here and replace the empty-string defaults.
            match.HomeTeamRank = homeTeamRank;
            match.VisitingTeamRank = visitingTeamRank;
            match.IsWalking = isWalking;
            match.InitialIndex = initialIndex;
            match.KickOff = kickOff;
            match.HomeTeamCornerKick = homeTeamCornerKick;
            match.GuestTeamCornerKick = guestTeamCornerKick;
            match.Penalty = penalty;
            match.WinningTeam = winningTeam;
            match.Remark = remark;
            match.SizesBalls = sizesBalls;
            match.Status = status;
            // A null roundId clears any round the match already had.
            match.RoundId = roundId;
            match.MoreInfo = moreInfo;
            return Task.FromResult(match);
        }
    }

    public class TeamsManager : DomainService
    {
        /// <summary>
        /// No lookups are made: every field comes from the arguments, and SportId is not checked
        /// against existing sports.
        /// </summary>
        public Task<Teams> CreateAsync(Guid sportId, string title, string englishTitle, string cantoneseTitle, string code, string ico,
            string thumb, string webSite, string synopsis, string city, string home, Status status, int sort)
        {
            return Task.FromResult(new Teams(Guid.NewGuid())
            {
                SportId = sportId,
                Title = title,
                EnglishTitle = englishTitle,
                CantoneseTitle = cantoneseTitle,
                Code = code,
                ICO = ico,
                Thumb = thumb,
                WebSite = webSite,
                Synopsis = synopsis,
                City = city,
                Home = home,
                Status = status,
                Sort = sort
            });
        }
    }

    public class RegionsManager : DomainService
    {
        private readonly ISportsRepository _sportsRepository;

        public RegionsManager(ISportsRepository sportsRepository)
        {
            _sportsRepository = sportsRepository;
        }

        /// <summary>
        /// 新地区，渠道取自运动
        /// </summary>
        public async Task<Regions> CreateAsync(Guid sportId, Guid? parentId, int layer, string title, string code, string ico, string thumb,
            string shortTitle, Status status, int sort)
        {
            // The sport is read only for its ChannelId; a missing sport leaves ChannelId as
            // Guid.Empty.
            var sport = await _sportsRepository.FirstOrDefaultAsync(x => x.Id == sportId);
            return new Regions(Guid.NewGuid())
            {
                ChannelId = sport?.ChannelId ?? Guid.Empty,
                SportId = sportId,
                ParentId = parentId,
                Layer = layer,
                Title = title,
                Code = code,
                ICO = ico,
                Thumb = thumb,
                ShortTitle = shortTitle,
                Status = status,
                Sort = sort
            };
        }
    }

    public class SectionsManager : DomainService
    {
        private readonly IRegionsRepository _regionsRepository;

        public SectionsManager(IRegionsRepository regionsRepository)
        {
            _regionsRepository = regionsRepository;
        }

        /// <summary>
        /// 新联赛，渠道和运动取自地区
        /// </summary>
        public Task<Sections> CreateAsync(Guid regionId, Guid? parentId, string title, string shortTitle, string code, string ico, string thumb,
            SectionType type, string synopsis, Status status, bool isHot, int level, int sort, bool isCollect, string color)
        {
            // A new Sections instance has ChannelId Guid.Empty, so the region lookup inside
            // UpdateAsync always runs on create.
            return UpdateAsync(new Sections(Guid.NewGuid()), regionId, parentId, title, shortTitle, code, ico, thumb, type, synopsis, status,
                isHot, level, sort, isCollect, color);
        }

        public async Task<Sections> UpdateAsync(Sections section, Guid regionId, Guid? parentId, string title, string shortTitle, string code,
            string ico, string thumb, SectionType type, string synopsis, Status status, bool isHot, int level, int sort, bool isCollect, string color)
        {
            // The region is read only when it changes or the channel is still unset. This
            // comparison must come before RegionId is assigned below, or a region change would
            // never trigger the lookup.
            if (section.RegionId != regionId || section.ChannelId == Guid.Empty)
            {
                var region = await _regionsRepository.FirstOrDefaultAsync(x => x.Id == regionId);
                // If the region is missing, both keys become Guid.Empty, and because ChannelId
                // stays empty, the next update looks the region up again.
                section.ChannelId = region?.ChannelId ?? Guid.Empty;
                section.SportId = region?.SportId ?? Guid.Empty;
            }
            // Assigned only after the comparison above.
            section.RegionId = regionId;
            section.ParentId = parentId;
            section.Title = title;
            section.ShortTitle = shortTitle;
            section.Code = code;
            section.ICO = ico;
            section.Thumb = thumb;
            section.Type = type;
            section.Synopsis = synopsis;
            section.Status = status;
            section.IsHot = isHot;
            section.Level = level;
            section.Sort = sort;
            section.IsCollect = isCollect;
            section.Color = color;
            return section;
        }
    }

    public class SectionSeasonsManager : DomainService
    {
        /// <summary>
        /// SectionId is not checked against existing leagues; the season string and status are
        /// stored as given.
        /// </summary>
        public Task<SectionSeasons> CreateAsync(Guid sectionId, string season, Status status)
        {
            return Task.FromResult(new SectionSeasons(Guid.NewGuid()) { SectionId = sectionId, Season = season, Status = status });
        }
    }

    public class CompaniesManager : DomainService
    {
        private readonly ISportsRepository _sportsRepository;

        public CompaniesManager(ISportsRepository sportsRepository)
        {
            _sportsRepository = sportsRepository;
        }

        /// <summary>
        /// 新公司，渠道和站点取自运动
        /// </summary>
        public async Task<Companies> CreateAsync(Guid sportId, PlayType type, string title, string code, string ico, string thumb, string synopsis,
            Status status, int sort, bool isCollect)
        {
            // One sport lookup supplies both ChannelId and SiteId; a missing sport leaves both as
            // Guid.Empty.
            var sport = await _sportsRepository.FirstOrDefaultAsync(x => x.Id == sportId);
            return new Companies(Guid.NewGuid())
            {
                ChannelId = sport?.ChannelId ?? Guid.Empty,
                SiteId = sport?.SiteId ?? Guid.Empty,
                SportId = sportId,
                Type = type,
                Title = title,
                Code = code,
                ICO = ico,
                Thumb = thumb,
                Synopsis = synopsis,
                Status = status,
                Sort = sort,
                IsCollect = isCollect
            };
        }
    }

    public class SourceSiteCompaniesManager : DomainService
    {
        public Task<SourceSiteCompanies> CreateAsync(Guid sourceSiteId, Guid sportId, PlayType type, string title, string code, string ico,
            string thumb, string synopsis, Guid? companyId, Status status, int sort, bool isCollect)
        {
            // SportId and CompanyId are taken as given with no lookup; a null companyId leaves the
            // source company unmapped.
            return Task.FromResult(new SourceSiteCompanies(Guid.NewGuid())
            {
                SourceSiteId = sourceSiteId,
                SportId = sportId,
                Type = type,
                Title = title,
                Code = code,
                ICO = ico,
                Thumb = thumb,
                Synopsis = synopsis,
                CompanyId = companyId,
                Status = status,
                Sort = sort,
                IsCollect = isCollect
            });
        }
    }

    public class SectionConfigsManager : DomainService
    {
        private readonly ISectionsRepository _sectionsRepository;

        public SectionConfigsManager(ISectionsRepository sectionsRepository)
        {
            _sectionsRepository = sectionsRepository;
        }

        /// <summary>
        /// 新联赛配置，渠道取自联赛
        /// </summary>
        public async Task<SectionConfigs> CreateAsync(Guid? tenantId, Guid sectionId, PlayType type, Guid companyId, string config, string testResult)
        {
            // The league is read only for its ChannelId, while the tenant is passed explicitly to
            // the constructor instead of being inferred.
            var section = await _sectionsRepository.FirstOrDefaultAsync(x => x.Id == sectionId);
            return new SectionConfigs(Guid.NewGuid(), tenantId)
            {
                ChannelId = section?.ChannelId ?? Guid.Empty,
                SectionId = sectionId,
                Type = type,
                CompanyId = companyId,
                Config = config,
                TestResult = testResult
            };
        }

        /// <summary>
        /// 记录配置测试结果：命中率和结果明细(JSON)
        /// </summary>
        public Task<SectionConfigs> UpdateTestResult(SectionConfigs config, decimal rightTotalProportion, string testResult)
        {
            // The ratio and the JSON are written together, so the stored rate and the stored
            // details always come from the same call.
            config.RightTotalProportion = rightTotalProportion;
            config.TestResult = testResult;
            return Task.FromResult(config);
        }
    }

    public class MatchDatasManager : DomainService
    {
        private readonly IMatchesRepository _matchesRepository;

        public MatchDatasManager(IMatchesRepository matchesRepository)
        {
            _matchesRepository = matchesRepository;
        }

        /// <summary>
        /// 新赛事数据，联赛取自赛事
        /// </summary>
        public async Task<MatchDatas> CreateAsync(Guid siteId, Guid channelId, Guid matchId, Guid companyId, Guid sourceSiteId, PlayType type, string data)
        {
            // The match is read only for its SectionId; siteId and channelId come from the caller
            // instead.
            var match = await _matchesRepository.FirstOrDefaultAsync(x => x.Id == matchId);
            return new MatchDatas(Guid.NewGuid())
            {
                SiteId = siteId,
                ChannelId = channelId,
                SectionId = match?.SectionId ?? Guid.Empty,
                MatchId = matchId,
                CompanyId = companyId,
                SourceSiteId = sourceSiteId,
                Type = type,
                Data = data
            };
        }
    }

    public class MatchSummaryDatasManager : DomainService
    {
        private readonly IMatchesRepository _matchesRepository;

        public MatchSummaryDatasManager(IMatchesRepository matchesRepository)
        {
            _matchesRepository = matchesRepository;
        }

        /// <summary>
        /// 新分析数据，联赛取自赛事
        /// </summary>
        public async Task<MatchSummaryDatas> CreateAsync(Guid matchId, PlayType type, string data, int result, int confidenceIndex, SummarySource source)
        {
            // The match is read only for its SectionId; a missing match gives Guid.Empty.
            var match = await _matchesRepository.FirstOrDefaultAsync(x => x.Id == matchId);
            var entity = new MatchSummaryDatas(Guid.NewGuid()) { MatchId = matchId, SectionId = match?.SectionId ?? Guid.Empty, Type = type };
            // Creation delegates the remaining fields to UpdateAsync, so a new row and an updated
            // row get identical values from the same arguments.
            return await UpdateAsync(entity, data, result, confidenceIndex, source);
        }

        public Task<MatchSummaryDatas> UpdateAsync(MatchSummaryDatas entity, string data, int result, int confidenceIndex, SummarySource source)
        {
            // All four fields are overwritten together; MatchId, SectionId and Type stay as set at
            // creation.
            entity.Data = data;
            entity.Result = result;
            entity.ConfidenceIndex = confidenceIndex;
            entity.Source = source;
            return Task.FromResult(entity);
        }
    }
}
