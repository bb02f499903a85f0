/*
 * Collects football fixtures for sections flagged for collection and enabled, reading them from a
 * remote score site and storing the ones not yet in the database. Quartz calls Execute, which runs
 * TodayMatchesSpider. That method switches to a fixed tenant and opens a unit of work. It then
 * loads the stored match codes for eight days either side of now and reads each section's
 * current-season result script, keeping rows in that window whose IDs are unseen. Rows that have
 * not started are stored first, then finished rows with their parsed score, each through
 * CollectOneMatch, which first fetches and inserts any missing team via CollectOneTeam.
 * DnlowndClientImage is a standalone helper that saves a remote image to local disk.
 */
using System.Text;
using System.Web;
using QuaviNia.XTime.Common;
using QuaviNia.XTime.Common.ComponentModel;
using QuaviNia.XTime.Common.Helper.Net;
using QuaviNia.XTime.Enum;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.SportAnalyse.Domain.Shared;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Manager;
using Microsoft.Extensions.Logging;
using Quartz;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Job;

/// <summary>
/// Quartz will not start a second run of this job while one is still executing, so two runs never
/// read the same stored-match list and then insert the same fixtures side by side.
/// </summary>
[Remark(Description = "运动分析-今日比赛采集")]
[DisallowConcurrentExecution]
public class TodayMatchesCollectJob : IJob
{
    private readonly ILogger<TodayMatchesCollectJob> _logger;
    private readonly ICurrentTenant _currentTenant;
    private readonly UnitOfWorkManager _unitOfWorkManager;
    private readonly IRegionsRepository _regionsRepository;
    private readonly ISectionsRepository _sectionsRepository;
    private readonly ITeamsRepository _teamsRepository;
    private readonly ISportsRepository _sportsRepository;
    private readonly CompaniesManager _companiesManager;
    private readonly ICompaniesRepository _companiesRepository;
    private readonly MatchesManager _matchesManager;
    private readonly IMatchesRepository _matchesRepository;
    private readonly TeamsManager _teamsManager;

    private readonly HtmlHelper _htmlHelper = new();
    private readonly RegexHelper _regexHelper = new();

    /// <summary>
    /// Match and section codes are stored with this prefix and compared with it stripped, because
    /// the remote data carries bare numeric IDs.
    /// </summary>
    private readonly string codePre = "ns";
    /// <summary>
    /// Both the team lookup in CollectOneMatch and team creation in CollectOneTeam use this prefix,
    /// so a team inserted once is found on later runs instead of being fetched again.
    /// </summary>
    private readonly string codePreFootball = "nsf";

    /// <summary>
    /// All repository reads and inserts run under this tenant once TodayMatchesSpider switches to
    /// it.
    /// </summary>
    private readonly Guid tenantId = Guid.Parse("3a11ac24-fd57-b29e-2e71-d6ce89c27caa");
    private readonly Guid siteId = Guid.Parse("3a11f32a-a2da-8f65-f933-7d1f94778e15");
    private readonly Guid channelId = Guid.Parse("3a1186a3-de55-f912-d9fa-d6cd91a602d1");
    /// <summary>
    /// Every team created by CollectOneMatch is given this sport ID.
    /// </summary>
    private readonly Guid footballId = Guid.Parse("3a115323-cc33-2a6f-0364-d1d0c2233532");

    /// <summary>
    /// Both lists are reassigned on each run, so nothing carries over between runs.
    /// </summary>
    private List<string> needCollected = new List<string>();
    /// <summary>
    /// Holds stored match codes with the prefix removed; each fixture ID is checked against it to
    /// skip matches already in the database.
    /// </summary>
    private List<string> collectedMaches = new List<string>();

    public TodayMatchesCollectJob(ILogger<TodayMatchesCollectJob> logger, ICurrentTenant currentTenant, UnitOfWorkManager unitOfWorkManager, IRegionsRepository regionsRepository, ISectionsRepository sectionsRepository, ITeamsRepository teamsRepository, ISportsRepository sportsRepository, CompaniesManager companiesManager, ICompaniesRepository companiesRepository, MatchesManager matchesManager, IMatchesRepository matchesRepository, TeamsManager teamsManager)
    {
        _logger = logger;
        _currentTenant = currentTenant;
        _unitOfWorkManager = unitOfWorkManager;
        _regionsRepository = regionsRepository;
        _sectionsRepository = sectionsRepository;
        _teamsRepository = teamsRepository;
        _sportsRepository = sportsRepository;
        _companiesManager = companiesManager;
        _companiesRepository = companiesRepository;
        _matchesManager = matchesManager;
        _matchesRepository = matchesRepository;
        _teamsManager = teamsManager;
    }

    /// <summary>
    /// Any exception is logged and swallowed here, so Quartz always sees the run finish normally.
    /// </summary>
    public async Task Execute(IJobExecutionContext context)
    {
        try
        {
            #region 集体任务

            _logger.LogInformation("-----近期赛事采集开始！");

            await TodayMatchesSpider();

            _logger.LogInformation("-----近期赛事采集结束！");

            #endregion
        }
        catch (Exception e)
        {
            _logger.LogError(e, "-----近期赛事采集错误！");
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// 今日赛事信息采集
    /// </summary>
    /// <returns></returns>
    public async Task TodayMatchesSpider()
    {
        _logger.LogInformation("-----NextMatchesSpider");
        try
        {
            // The switch comes before the unit of work and the queries so that they are scoped to
            // this tenant.
            _currentTenant.Change(tenantId);
            _logger.LogInformation("-----_currentTenant.Change(tenantId)");

            using (var unitOfWork = _unitOfWorkManager.Begin())
            {
                #region 采集信息过滤

                // When no section qualifies, the method returns before any remote request is made.
                needCollected = (await _sectionsRepository.GetListAsync(x => x.IsCollect == true && x.Status == Status.Enable))?.Select(x => x.Code.Replace(codePre, "")).ToList();
                if (!needCollected.Any())
                {
                    _logger.LogInformation("-----没有需要采集的联赛");
                    return;
                }

                _logger.LogInformation("-----needCollected:" + JsonHelper.SerializeObject(needCollected));

                //采集范围  
                var startCollectDate = DateTime.Now.AddDays(-8);
                // The window spans sixteen days, from eight days back to eight days ahead of the
                // current local time.
                var endCollectDate = DateTime.Now.AddDays(8);
                // The bound packs the timestamp as yyyyMMddHHmm, which has twelve digits, so it is a long.
                var startCollectDateInt = long.Parse(startCollectDate.ToString("yyyyMMddHHmm"));
                var endCollectDateInt = long.Parse(endCollectDate.ToString("yyyyMMddHHmm"));
                _logger.LogInformation($"-----startCollectDate:{startCollectDate.Year},{startCollectDate.Month},{startCollectDate.Day}");
                _logger.LogInformation($"-----endCollectDate:{endCollectDate.Year},{endCollectDate.Month},{endCollectDate.Day}");
                //获取已落库数据数据
                collectedMaches = (await _matchesRepository.GetListAsync(x => x.StartDate >= startCollectDateInt && x.StartDate <= endCollectDateInt))?.Select(x => x.Code.Replace(codePre, "")).ToList();

                _logger.LogInformation("-----collectedMaches:" + JsonHelper.SerializeObject(collectedMaches));

                #endregion

                #region 采集未来赛程

                _logger.LogInformation("-----开始采集未来比赛");
                // 采集范围内、尚未落库的赛程，取自联赛当前赛季(赛季文件的第一项)的赛果文件：
                // 杯赛 c{id}.js，联赛 s{id}.js；赛程行为 [比赛ID,联赛ID,状态,'开赛时间',主队ID,客队ID,'比分',...]
                var fixtures = new List<(Sections Section, List<string> Row, long StartDate)>();
                foreach (var section in await _sectionsRepository.GetListAsync(x => x.IsCollect == true && x.Status == Status.Enable))
                {
                    var id = section.Code.Replace(codePre, "");
                    var season = _regexHelper.GetMaches(_htmlHelper.GetHtmlString($"https://info.nowscore.com/jsData/LeagueSeason/sea{id}.js"), @"'(?<text>[\d\-_]+?)'");
                    // The c-prefixed file is tried first, and an empty body sends the request on
                    // to the s-prefixed file.
                    var html = _htmlHelper.GetHtmlString($"https://info.nowscore.com/jsData/matchResult/{season}/c{id}.js", Encoding.UTF8);
                    if (string.IsNullOrEmpty(html))
                        html = _htmlHelper.GetHtmlString($"https://info.nowscore.com/jsData/matchResult/{season}/s{id}.js", Encoding.UTF8);
                    // The group list fixes the row layout: row[0] is the match ID, row[1] the
                    // state, row[2] the kickoff text, row[3] and row[4] the home and away team
                    // IDs, and row[5] the score. The second number in each row is matched but not
                    // captured.
                    var rows = _regexHelper.GetMachesList(html, @"\[(?<id>\d+),\d+,(?<state>-?\d+),'(?<time>[^']+)',(?<home>\d+),(?<away>\d+),'(?<score>[^']*)'",
                        new List<string> { "id", "state", "time", "home", "away", "score" });
                    foreach (var row in rows)
                    {
                        // The kickoff is packed the same way as the window bounds, so for example
                        // a 14:30 kickoff ends in 1430 and compares numerically in time order.
                        var startDate = long.Parse(DateTime.Parse(row[2]).ToString("yyyyMMddHHmm"));
                        // row[0] is a bare ID, which matches the stripped codes in
                        // collectedMaches.
                        if (startDate >= startCollectDateInt && startDate <= endCollectDateInt && !collectedMaches.Contains(row[0]))
                            fixtures.Add((section, row, startDate));
                    }
                }
                // Only state "0" rows are stored here and only "-1" rows in the next pass, so rows
                // in any other state are never stored.
                foreach (var fixture in fixtures.Where(x => x.Row[1] == "0"))
                    await CollectOneMatch(fixture.Section, fixture.Row, fixture.StartDate, MatcheStatus.未开赛, 0, 0);

                #endregion

                #region 采集完赛赛程

                _logger.LogInformation("-----开始采集完赛比赛");
                foreach (var fixture in fixtures.Where(x => x.Row[1] == "-1"))
                {
                    // A score of "2-1" gives home 2 and visiting 1. A part that is not numeric
                    // throws, and the catch at 170 then ends the whole run, leaving later fixtures
                    // uncollected.
                    var score = fixture.Row[5].Split('-');
                    await CollectOneMatch(fixture.Section, fixture.Row, fixture.StartDate, MatcheStatus.完场, decimal.Parse(score[0]), decimal.Parse(score[1]));
                }

                #endregion
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "-----近期赛事采集异常！");
        }
    }

    /// <summary>
    /// 落库一场赛程：未落库的球队先按ID采集，球队采集不到时不落库
    /// </summary>
    private async Task CollectOneMatch(Sections section, List<string> row, long startDate, MatcheStatus status, decimal homeTeamScore, decimal visitingTeamScore)
    {
        // When the team is not stored, it is fetched by its remote ID. A null result skips the
        // match, but a team already inserted for the other side stays stored.
        var homeTeam = await _teamsRepository.FirstOrDefaultAsync(x => x.Code == codePreFootball + row[3]) ?? await CollectOneTeam(0, row[3], footballId);
        var visitingTeam = await _teamsRepository.FirstOrDefaultAsync(x => x.Code == codePreFootball + row[4]) ?? await CollectOneTeam(0, row[4], footballId);
        if (homeTeam == null || visitingTeam == null)
            return;
        // The stored code gets the prefix back, so the stripped comparison on a later run
        // recognises this match.
        var match = await _matchesManager.CreateAsync(section, homeTeam.Id, visitingTeam.Id, codePre + row[0], startDate, status, homeTeamScore, visitingTeamScore);
        // Passing true writes the match immediately, so a failure on a later fixture does not
        // remove the ones already stored.
        await _matchesRepository.InsertAsync(match, true);
    }

    /// <summary>
    /// 按团队ID采集一个队伍信息
    /// </summary>
    /// <param name="j"></param>
    /// <param name="teamId"></param>
    /// <param name="sportId"></param>
    public async Task<Teams> CollectOneTeam(int j, string teamId, Guid sportId)
    {
        _logger.LogInformation("CollectOneTeam");
        Teams team = null;
        //采集球队资料
        var data = _htmlHelper.GetHtmlString("https://info.nowscore.com/jsData/teamInfo/teamDetail/tdl" + teamId + ".js", Encoding.UTF8, 6000, string.Empty);
        if (string.IsNullOrEmpty(data))
        {
            _logger.LogInformation("string.IsNullOrEmpty(data)");
            return team;
        }
        //转码
        var teamData = _regexHelper.GetMaches(data, "var[\\s]*teamDetail[\\s]*=[\\s]*\\[(?<text>.*?)\\];[\\s]*var[\\s]*rearguard", "text");
        if (string.IsNullOrEmpty(teamData))
        {
            _logger.LogInformation("string.IsNullOrEmpty(teamData)");
            return team;
        }

        // The three replacements turn quoted comma-separated values into pipe-separated ones. For
        // example, 12,'A','B' becomes 12|A|B' and splits into 12, A and B'.
        teamData = teamData.Replace("','", "|");
        teamData = teamData.Replace(",'", "|");
        teamData = teamData.Replace("',", "|");
        var datas = teamData.Split('|');
        // The highest index read below is 15, so at least 16 fields are needed. Returning null
        // here makes CollectOneMatch skip the match.
        if (datas.Length < 16)
        {
            _logger.LogInformation("datas.Length < 16");
            return team;
        }
        var id = datas[0];
        if (string.IsNullOrEmpty(id))
        {
            return team;
        }
        // datas[4] is an image file name, which is appended to the remote team image path.
        var ico = "https://info.nowscore.com/Image/team/" + datas[4];
        var title = datas[1];
        if (string.IsNullOrEmpty(title))
        {
            return team;
        }
        var englishTitle = datas[3];
        var cantoneseTitle = datas[2];
        var city = datas[5];
        var home = datas[8];
        var englishHome = datas[10];
        var cantoneseHome = datas[9];
        var build = datas[12];
        var webSite = datas[13];
        var info = datas[14];
        var address = datas[15];
        _logger.LogInformation("string address = datas[15];");
        // The team code gets the football prefix, matching the lookup in CollectOneMatch.
        var model = await _teamsManager.CreateAsync(sportId, title, englishTitle, cantoneseTitle, codePreFootball + id, ico, string.Empty, webSite, string.Empty, city, home, Status.Enable, j);
        model = await _teamsRepository.InsertAsync(model, true);
        _logger.LogInformation("model");
        return model;
    }

    /// <summary>
    /// 下载远程图片
    /// </summary>
    /// <param name="url">网络地址</param>
    /// <param name="path2"></param>
    /// <param name="path3"></param>
    /// <returns></returns>
    public async Task<string> DnlowndClientImage(string url, string path2 = "", string path3 = "")
    {
        //物理路径
        var fileSavePath = string.Empty;

        try
        {
            // Downloads the bytes, makes sure the target folder exists, then writes them under a
            // new name.
            using (HttpClient client = new HttpClient())
            {
                HttpResponseMessage response = await client.GetAsync(url);
                response.EnsureSuccessStatusCode();
                byte[] imageBytes = await response.Content.ReadAsByteArrayAsync();

                //待存储的物理路径
                string FilePath = Path.Combine(Directory.GetCurrentDirectory(), path2, path3);
                if (!Directory.Exists(FilePath)) //如果不存在就创建file文件夹
                {
                    Directory.CreateDirectory(FilePath);
                }
                Uri uri = new Uri(url);
                string filename = HttpUtility.UrlDecode(uri.Segments.Last());

                string ext = Path.GetExtension(filename);

                // Only the extension of the URL-decoded last segment is kept. For example, a URL
                // ending in logo.png saved with path2 "img" and path3 "team" is written as a new
                // GUID plus .png in img/team, so repeated downloads never overwrite each other.
                filename = Guid.NewGuid().ToString() + ext;
                //文件物理路径
                string SavePath = Path.Combine(FilePath, filename);
                await File.WriteAllBytesAsync(SavePath, imageBytes);

                //文件保存路径
                fileSavePath = $"{path2}/{path3}/{filename}";
            }
        }
        catch (Exception ex)
        {
            // Callers receive a plain Exception that carries only the message of whatever failed
            // during the download or write.
            throw new Exception(ex.Message);
        }
        //文件保存路径
        return fileSavePath;
    }
}
