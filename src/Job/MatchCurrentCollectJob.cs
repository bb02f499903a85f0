/*
 * Pulls live football data from a remote score feed on a Quartz schedule and writes changed
 * scores, cards, corners, start times and statuses onto matches already stored for the task's
 * tenant. Execute reads the task id from the job key name and the channel from JobParam.
 * MatchCurrentSpider then loads the task with tenant filtering off, switches to its tenant, and
 * for each enabled sport whose code is football runs four steps in order inside one unit of work:
 * a bulk list fetch, detail fetches for in-play matches that have run long, detail fetches for
 * matches past kick-off that have not started, and postponing matches two hours overdue. Both
 * fetch paths end in MatchUpdate, which compares parsed values with the stored match, saves any
 * change and, when a match first reaches 完场, passes a snapshot to two result checkers. Start times
 * are kept as yyyyMMddHHmm numbers, so every time window is a plain numeric comparison, and the
 * fields taskId and args carry state from Execute into the later calls.
 */
using Microsoft.Extensions.Logging;
using Quartz;
using SKIT.FlurlHttpClient.Wechat;
using SKIT.FlurlHttpClient.Wechat.TenpayV3;
using Soda.Http.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Volo.Abp.Data;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using System.Linq.Expressions;
using Quartz.Util;
using QuaviNia.XTime.Common;
using QuaviNia.XTime.Common.ComponentModel;
using QuaviNia.XTime.Common.Helper.Net;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.ScheduledTask.BackGroundTask;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Helper;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Admin;
using QuaviNia.XTime.SportAnalyse.Sport.Admin.Dtos;
using QuaviNia.XTime.SportAnalyse.Sport.Dtos.Tasks;
using QuaviNia.XTime.SportAnalyse.Sport.Manager;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Job
{
    /// <summary>
    /// 比赛数据采集
    /// </summary>
    [DisallowConcurrentExecution]
    [Remark(Description = "运动分析-进行中比赛数据采集")]
    public class MatchCurrentCollectJob : IJob
    {
        private readonly ILogger<MatchCurrentCollectJob> _logger;
        private readonly ICurrentTenant _currentTenant;
        private readonly UnitOfWorkManager _unitOfWorkManager;
        private readonly ITeamsRepository _teamsRepository;
        private readonly MatchesManager _matchesManager;
        private readonly TeamsManager _teamsManager;
        private readonly IMatchesRepository _matchesRepository;
        private readonly IMatchSummaryDatasAdminAppService _matchSummaryDatasAdminAppService;
        private readonly IMatchSummaryDataMultyAdminAppService _matchSummaryDataMultyAdminAppService;
        private readonly ISectionsRepository _sectionsRepository;
        private readonly ISportsRepository _sportsRepository;
        private readonly ITasksRepository _tasksRepository;
        /// <summary>
        /// Used only to lift tenant filtering for the task lookup, because the owning tenant is not
        /// known until that row has been read.
        /// </summary>
        private readonly IDataFilter _dataFilter;
        private readonly Volo.Abp.MultiTenancy.ITenantStore _tenantStore;
        private readonly HtmlHelper _htmlHelper = new HtmlHelper();
        private readonly RegexHelper _regexHelper = new RegexHelper();
        /// <summary>
        /// Each run overwrites this with the store entry for the task's tenant in
        /// MatchCurrentSpider.
        /// </summary>
        private TenantConfiguration _tenant = new TenantConfiguration();
        /// <summary>
        /// Execute replaces this with the deserialized JobParam, and MatchCurrentSpider reads its
        /// ChannelId to choose which sports to collect.
        /// </summary>
        private MatchCurrentCollectJobRequestDto args = new MatchCurrentCollectJobRequestDto();
        /// <summary>
        /// Execute sets this from the job key, and MatchCurrentSpider reads it instead of taking an
        /// argument, so the spider has to run after Execute has parsed the id.
        /// </summary>
        private Guid taskId = Guid.Empty;

        /// <summary>
        /// The constructor only stores the injected collaborators; no work happens until Quartz
        /// calls Execute.
        /// </summary>
        public MatchCurrentCollectJob(ILogger<MatchCurrentCollectJob> logger,
            ICurrentTenant currentTenant,
            UnitOfWorkManager unitOfWorkManager,
            ITeamsRepository teamsRepository,
            MatchesManager matchesManager,
            IMatchesRepository matchesRepository,
            IMatchSummaryDatasAdminAppService matchSummaryDatasAdminAppService,
            TeamsManager teamsManager,
            ISectionsRepository sectionsRepository,
            IMatchSummaryDataMultyAdminAppService matchSummaryDataMultyAdminAppService,
            ISportsRepository sportsRepository,
            ITasksRepository tasksRepository,
            IDataFilter dataFilter,
            Volo.Abp.MultiTenancy.ITenantStore tenantStore)
        {
            _logger = logger;
            _currentTenant = currentTenant;
            _unitOfWorkManager = unitOfWorkManager;
            _teamsRepository = teamsRepository;
            _matchesManager = matchesManager;
            _matchesRepository = matchesRepository;
            _matchSummaryDatasAdminAppService = matchSummaryDatasAdminAppService;
            _teamsManager = teamsManager;
            _sectionsRepository = sectionsRepository;
            _matchSummaryDataMultyAdminAppService = matchSummaryDataMultyAdminAppService;
            _sportsRepository = sportsRepository;
            _tasksRepository = tasksRepository;
            _dataFilter = dataFilter;
            _tenantStore = tenantStore;
        }

        /// <summary>
        /// 执行定时服务
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                // The job key name is also the id of the Tasks row that drives this run; a name
                // that is not a Guid ends the run before any parameter is read.
                var jobName = context.JobDetail.Key.Name;
                if (Guid.TryParse(jobName, out Guid parseTaskId))
                {
                    // The id is kept on the instance because MatchCurrentSpider takes no arguments
                    // and reads taskId directly.
                    taskId = parseTaskId;
                }
                else
                {
                    Console.WriteLine("-----任务ID无效！");
                    return;
                }

                Console.WriteLine("-----捷报比赛采集开始！" + "任务名称：" + jobName);
                // JobParam carries the ChannelId whose sports are collected (the start always sets it,
                // '' for a row without one). Without it, args keeps its default instance and no sport
                // matches, so the run does nothing; a JSON "null" makes it null and stops the run.
                var jobParam = context.JobDetail.JobDataMap["JobParam"].ToString();
                if (!string.IsNullOrEmpty(jobParam))
                {
                    args = JsonHelper.Deserialize<MatchCurrentCollectJobRequestDto>(jobParam);
                    Console.WriteLine("-----捷报比赛采任务参数：" + jobParam);
                }

                if (args == null)
                {
                    Console.WriteLine("-----参数无效！");
                    return;
                }
                // MatchCurrentSpider catches and logs its own errors, so the outer catch here
                // mostly handles failures while reading or deserializing the job data.
                await MatchCurrentSpider();
                Console.WriteLine("-----捷报比赛采集结束！");
            }
            catch (Exception e)
            {
                _logger.LogError(e, "-----捷报比赛采集错误！");
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// 比赛数据采集
        /// </summary>
        /// <returns></returns>
        public async Task MatchCurrentSpider()
        {
            try
            {
                // Begins a new unit of work (requiresNew is true) that every repository call below
                // shares; CompleteAsync at the end runs only when no exception escapes.
                using (var uow = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(), true))
                {
                    QuaviNia.XTime.ScheduledTask.BackGroundTask.Tasks task;
                    // Tenant filtering is switched off for this single lookup, because the job
                    // does not yet know which tenant owns the task; it comes back on when the
                    // using block ends.
                    using (_dataFilter.Disable<IMultiTenant>())
                    {
                        task = await _tasksRepository.FirstOrDefaultAsync(x => x.Id == taskId);
                    }

                    if (task == null)
                    {
                        Console.WriteLine($"-----任务:{taskId}不存在！");
                        return;
                    }

                    // From here on, repository queries are scoped to the task's tenant; a task
                    // with no TenantId makes the .Value on the next line throw, and the catch
                    // below logs it.
                    _currentTenant.Change(task.TenantId);
                    _tenant = await _tenantStore.FindAsync(task.TenantId.Value);
                    // Loads only sports in the requested channel whose status is 启用, with the enum
                    // compared as int on both sides.
                    var sports = await _sportsRepository.GetListAsync(x => x.ChannelId == args.ChannelId && (int)x.Status == (int)Status.启用);
                    if (!sports.Any())
                    {
                        // If no sport matches, the method returns without completing the unit of
                        // work; up to this point it has only read data.
                        return;
                    }

                    var sportCode = string.Empty;

                    foreach (var sport in sports)
                    {
                        // The code is compared in lower case and only football has handlers, so
                        // every other sport is skipped.
                        if (sport.Code.ToLower() == "football")
                        {
                            sportCode = "football";
	                        // The order matters. The bulk feed refreshes every listed match first,
	                        // and the detail fetches follow. Postponing comes last, after those
	                        // updates are saved, so a match that a detail fetch has just moved out
	                        // of 未开赛 is not postponed.
	                        await MatchCurrentSpiderFootball(sport.Id, sportCode);
	                        await MatchNotFinishSpiderFootball(sport.Id, sportCode);
	                        await MatchNotStartSpiderFootball(sport.Id, sportCode);
                            //未开赛的比赛假如2小时没有变为进行的将直接变为延期
                            await NotStartMatchDealFootball(sport.Id);
                        }
                    }
                    // Commits the unit of work; this is reached only when all steps for every
                    // football sport finish without an exception escaping.
                    await uow.CompleteAsync();
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "-----合单状态处理异常！");
            }
        }
        
        
        /// <summary>
        /// 比赛数据采集
        /// </summary>
        /// <returns></returns>
        public async Task MatchCurrentSpiderFootball(Guid sportId, string sportCode)
        {
            // Milliseconds since the Unix epoch from the local clock, rounded to whole seconds and
            // multiplied by 1000, then appended to the query so each request URL differs.
            TimeSpan ts = DateTime.Now - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            long dataStrap = Convert.ToInt64(ts.TotalSeconds) * 1000;
            var url = "https://live.nowscore.com/data/bf.js?" + dataStrap;
            // Only this list request sends a Referer header; the detail request in DataSpider
            // sends none.
            System.Net.Http.HttpResponseMessage response = QSodaHttp.Url(url)
                .Header("Referer", "https://live.nowscore.com/")
                .GetHttpResponseMessage();
            string html = response.Content.ReadAsStringAsync().Result;
            // An empty body ends the step, and no match is updated.
            if (string.IsNullOrEmpty(html))
            {
                return;
            }
            _logger.LogInformation("-----匹配所有比赛 start");
            // Captures each array that opens with four integers and ends with '];', such as
            // '[123,45,6,7,...];'. The ';' lies outside the 'text' group, so each capture is a
            // bare array that can be read as JSON.
            string regex = @"(?<text>\[[\s]*[\d]+[\s]*,[\s]*[\d]+[\s]*,[\s]*[\d]+[\s]*,[\s]*[\d]+[\s]*,.*?]);";
            List<string> matchList = _regexHelper.GetMachesList(html, regex, "text");
            if (!matchList.Any())
            {
                _logger.LogInformation("-----未匹配到比赛" + url + ":" + html);
                return;
            }
            // Each captured row is handled inside its own try, so one bad row does not stop the
            // rest.
            foreach (var match in matchList)
            {
                try
                {
                    // Each array is read as a list of loose objects, and fields are then picked by
                    // fixed position.
                    var datas = JsonHelper.Deserialize<List<object>>(match);
                    // The highest index read below is 38; arrays with fewer than 41 items are
                    // skipped and logged together with the whole body.
                    if (datas.Count < 41)
                    {
                        _logger.LogInformation("-----datas.Count != 41," + match + " html:" + html);
                        continue;
                    }

                    var state = datas[12];
                    // If the state at index 12 is not an integer, status stays -10000 and is still
                    // passed on to MatchUpdate.
                    var status = -10000;
                    try
                    {
                        status = int.Parse(state.ToString());
                    }
                    catch (Exception ex)
                    {

                    }

                    var matchId = datas[0].ToString();
                    // Stored match codes are the sport code followed by the feed's match id; for
                    // example 'football' and '123' give 'football123'. Feed rows without a stored
                    // match are skipped, so this step never creates matches.
                    var code = sportCode + matchId;
                    var currentMatch = await _matchesRepository.FirstOrDefaultAsync(x => x.Code == code && x.SportId == sportId);
                    if (currentMatch == null)
                    {
                        continue;
                    }

                    // Team ids must be integers; a failed parse throws, and the catch at the end
                    // of the loop logs it and drops only this row.
                    var homeTeamId = int.Parse(datas[2].ToString());
                    var visitingTeamId = int.Parse(datas[3].ToString());
                    var startTime = datas[10].ToString();
                    var now = DateTime.Now;
                    var startDate = datas[11].ToString();
                    // The date field holds six comma-separated numbers and only the first three
                    // (year, month, day) are used; any other count skips the row.
                    var startDataArr = startDate.Split(',');
                    if (startDataArr.Length != 6)
                    {
                        continue;
                    }

                    var yearStr = startDataArr[0];
                    // The feed's month is zero-based, so 1 is added; a field of 0 becomes month 1,
                    // which the single M in the format accepts.
                    var monthStr = int.Parse(startDataArr[1]) + 1;
                    var dayStr = startDataArr[2];
                    var startDateStr = $"{yearStr}-{monthStr}-{dayStr} {startTime}";
                    var format = "yyyy-M-d HH:mm";
                    var startDateTime = DateTime.MinValue;
                    DateTime.TryParseExact(startDateStr, format, CultureInfo.InvariantCulture, DateTimeStyles.None, out startDateTime);
                    // Builds the yyyyMMddHHmm number from the parsed date plus the raw time
                    // without its colon; for example a time of '19:30' contributes '1930'.
                    var startDateInt = long.Parse(startDateTime.ToString("yyyyMMdd") + startTime.Replace(":", ""));
                    var nowL = long.Parse(now.ToString("yyyyMMddHHmm"));
                    // In a yyyyMMddHHmm number one year is 100000000, so the subtraction moves the
                    // start back one year. A start with the next year and the same month is
                    // 100000000 ahead and gets moved back. A start in month 1 of next year, seen
                    // in month 12, is only about 89000000 ahead and stays as it is.
                    if (startDateInt - nowL > 90000000)
                    {
                        startDateInt = startDateInt - 100000000;
                    }

                    var homeTeamScore = datas[13];
                    var visitingTeamScore = datas[14];
                    var homeTeamHalfScore = datas[15];
                    var visitingTeamHalfScore = datas[16];
                    var homeTeamRedCard = datas[17];
                    var visitingTeamRedCard = datas[18];
                    var homeTeamYellowCard = datas[19];
                    var visitingTeamYellowCard = datas[20];
                    var homeTeamRank = datas[21].ToString();
                    var visitingTeamRank = datas[22].ToString();
                    var isWalking = datas[24].ToString();
                    var initialIndex = datas[25];
                    var sizesBalls = datas[33];
                    var homeTeamCornerKickStr = datas[34];
                    var visitingTeamCornerKickStr = datas[35];
                    var stopPageTime = datas[38];
                    // Each value below is parsed on its own. A null or unparsable item keeps the
                    // default set here: 0 for scores, cards and corners, -1.0 for the initial
                    // index and -1000.0 for sizesBall.
                    decimal dHomeTeamScore = default;

                    try
                    {
                        if (homeTeamScore != null)
                        {
                            dHomeTeamScore = decimal.Parse(homeTeamScore.ToString());
                        }
                    }
                    catch(Exception ex)
                    {

                    }
                    decimal dVisitingTeamScore = default;
                    try
                    {
                        dVisitingTeamScore = visitingTeamScore == null ? decimal.Zero : decimal.Parse(visitingTeamScore.ToString());
                    }
                    catch (Exception ex)
                    {

                    }

                    decimal dHomeTeamHalfScore = default;
                    try
                    {
                        dHomeTeamHalfScore = homeTeamHalfScore == null ? decimal.Zero : decimal.Parse(homeTeamHalfScore.ToString());
                    }
                    catch (Exception ex)
                    {

                    }

                    decimal dVisitingTeamHalfScore = default;
                    try
                    {
                        dVisitingTeamHalfScore = visitingTeamHalfScore == null ? decimal.Zero : decimal.Parse(visitingTeamHalfScore.ToString());
                    }
                    catch (Exception ex)
                    {

                    }

                    var iHomeTeamRedCard = 0;
                    try
                    {
                        iHomeTeamRedCard = homeTeamRedCard == null ? 0 : int.Parse(homeTeamRedCard.ToString());
                    }
                    catch (Exception ex)
                    {

                    }

                    var iVisitingTeamRedCard = 0;
                    try
                    {
                        iVisitingTeamRedCard = visitingTeamRedCard == null ? 0 : int.Parse(visitingTeamRedCard.ToString());
                    }
                    catch (Exception ex)
                    {

                    }

                    var iHomeTeamYellowCard = 0;
                    try
                    {
                        iHomeTeamYellowCard = homeTeamYellowCard == null ? 0 : int.Parse(homeTeamYellowCard.ToString());
                    }
                    catch (Exception ex)
                    {

                    }

                    var iVisitingTeamYellowCard = 0;
                    try
                    {
                        iVisitingTeamYellowCard = visitingTeamYellowCard == null ? 0 : int.Parse(visitingTeamYellowCard.ToString());
                    }
                    catch (Exception ex)
                    {

                    }

                    var bIsWalking = false;
                    bool.TryParse(isWalking, out bIsWalking);
                    var dInitialIndex = -1.0M;
                    try
                    {
                        dInitialIndex = initialIndex == null ? -1.0M : decimal.Parse(initialIndex.ToString());
                    }
                    catch (Exception ex)
                    {

                    }

                    // kickOff, penalty and winingTeam do not come from this feed. This path always
                    // sends -1 for them, so in an in-play status MatchUpdate sees a change
                    // whenever the stored value is not -1.
                    var kickOff = -1;
                    var homeTeamCornerKick = 0;
                    try
                    {
                        homeTeamCornerKick = homeTeamCornerKickStr == null ? 0 : int.Parse(homeTeamCornerKickStr.ToString());
                    }
                    catch (Exception ex)
                    {

                    }

                    var visitingTeamCornerKick = 0;
                    try
                    {
                        visitingTeamCornerKick = visitingTeamCornerKickStr == null ? 0 : int.Parse(visitingTeamCornerKickStr.ToString());
                    }
                    catch (Exception ex)
                    {

                    }

                    var penalty = -1;
                    var winingTeam = -1;
                    var sizesBall = -1000.0M;
                    try
                    {
                        sizesBall = sizesBalls == null ? -1000.0M : decimal.Parse(sizesBalls.ToString());
                    }
                    catch (Exception ex)
                    {

                    }

                    // No team objects are passed, so MatchUpdate looks up both teams by sport code
                    // plus feed team id within this sport.
                    await MatchUpdate(currentMatch, sportCode, sportId, homeTeamId, visitingTeamId, status, startDateInt, dHomeTeamScore, dVisitingTeamScore, dHomeTeamHalfScore, dVisitingTeamHalfScore, iHomeTeamRedCard, iVisitingTeamRedCard, iHomeTeamYellowCard, iVisitingTeamYellowCard, homeTeamRank, visitingTeamRank, dInitialIndex, kickOff, homeTeamCornerKick, visitingTeamCornerKick, penalty, winingTeam, sizesBall);
                    Console.WriteLine("MatchCurrentSpider End。matchId:" + matchId);
                }
                catch (Exception ex)
                {
                    // A failure on one row is logged with the row text, and the loop continues
                    // with the next row.
                    _logger.LogError("MatchCurrentSpiderFootball:" + match + ",error:" + ex.Message);
                }
            }



            
        }

        public async Task MatchUpdate(Matches currentMatch, string sportCode, Guid sportId, int homeTeamId, int visitingTeamId, int status, long startDateInt,
            decimal dHomeTeamScore, decimal dVisitingTeamScore, decimal dHomeTeamHalfScore, decimal dVisitingTeamHalfScore, int iHomeTeamRedCard,
            int iVisitingTeamRedCard, int iHomeTeamYellowCard, int iVisitingTeamYellowCard, string homeTeamRank, string visitingTeamRank, decimal dInitialIndex,
            int kickOff, int homeTeamCornerKick, int visitingTeamCornerKick, int penalty, int winingTeam, decimal sizesBall, Teams homeTeam = null,
            Teams visitingTeam = null)
        {
            // The numeric status is converted through its string form. The bulk feed and the
            // detail feed both go through this same mapping.
            var matchStatus = NowScoreHelper.StatusCodeToStatus(Convert.ToString(status));
            if (homeTeam == null)
            {
                // The team lookup runs only when no team object was passed in; for example
                // sportCode 'football' and id 45 search for code 'football45' within the same
                // sport.
                homeTeam = await _teamsRepository.FirstOrDefaultAsync(x => x.Code.ToLower() == string.Format("{0}{1}", sportCode, homeTeamId) && x.SportId == sportId);
            }

            if (visitingTeam == null)
            {
                visitingTeam = await _teamsRepository.FirstOrDefaultAsync(x => x.Code.ToLower() == string.Format("{0}{1}", sportCode, visitingTeamId) && x.SportId == sportId);
            }

            // If either team is missing from storage, this match is left unchanged.
            if (homeTeam != null && visitingTeam != null)
            {
                var needUpdate = false;
                var needUpdateRedis = false;
                MatchesDto? matchDto = null;
                //主客被调换了
                if (homeTeam.Id != currentMatch.HomeTeamId || visitingTeam.Id != currentMatch.VisitingTeamId)
                {
                    // Any difference between the stored team ids and the resolved teams rewrites
                    // the teams and marks the match for saving.
                    currentMatch = await _matchesManager.UpdateTeamAsync(currentMatch, homeTeam.Id, visitingTeam.Id);
                    needUpdate = true;
                }

                //开赛时间改变
                if (startDateInt != currentMatch.StartDate)
                {
                    // StartDate uses the same yyyyMMddHHmm number, so even a one-minute shift,
                    // such as a time ending 1930 becoming 1931, triggers this update.
                    currentMatch = await _matchesManager.UpdateStartDateAsync(currentMatch, startDateInt);
                    needUpdate = true;
                }

                switch (matchStatus)
                {
                    //未开赛
                    case MatcheStatus.未开赛:
                        // For 未开赛 only the status is written here; scores and cards still reach
                        // the match through the final save whenever needUpdate is set.
                        if (currentMatch.Status != matchStatus)
                        {
                            currentMatch = await _matchesManager.UpdateStatusAsync(currentMatch, matchStatus);
                            needUpdate = true;
                        }

                        break;
                    //上半场和下半场和点球大战和延期
                    case MatcheStatus.上半场:
                    case MatcheStatus.下半场:
                    case MatcheStatus.取消:
                    case MatcheStatus.比赛腰斩:
                    case MatcheStatus.延期:
                    case MatcheStatus.中断:
                    case MatcheStatus.加时:
                    case MatcheStatus.点球决战:
                        // Any difference in status, scores, cards, ranks, initial index, kickOff,
                        // corners, penalty or winning team triggers a full write. sizesBall is
                        // written but not compared, so a change in it alone is not saved.
                        if(currentMatch.Status != matchStatus 
                            || currentMatch.HomeTeamScore != dHomeTeamScore 
                            || currentMatch.VisitingTeamScore != dVisitingTeamScore
                            || currentMatch.HomeTeamHalfScore != dHomeTeamHalfScore
                            || currentMatch.VisitingTeamHalfScore != dVisitingTeamHalfScore
                            || currentMatch.HomeTeamRedCard != iHomeTeamRedCard
                            || currentMatch.VisitingTeamRedCard != iVisitingTeamRedCard
                            || currentMatch.HomeTeamYellowCard != iHomeTeamYellowCard
                            || currentMatch.VisitingTeamYellowCard != iVisitingTeamYellowCard
                            || currentMatch.HomeTeamRank != homeTeamRank
                            || currentMatch.VisitingTeamRank != visitingTeamRank
                            || currentMatch.InitialIndex != dInitialIndex
                            || currentMatch.KickOff != kickOff
                            || currentMatch.HomeTeamCornerKick != homeTeamCornerKick
                            || currentMatch.GuestTeamCornerKick != visitingTeamCornerKick
                            || currentMatch.Penalty != penalty
                            || currentMatch.WinningTeam != winingTeam )
                        {
                            // Writes the new values but keeps the stored code, start date,
                            // overtime scores, walking flag, round and extra info; the fresh start
                            // date is applied by the final save.
                            currentMatch = await _matchesManager.UpdateAsync(currentMatch, null, currentMatch.Code, currentMatch.StartDate, dHomeTeamScore, dVisitingTeamScore, dHomeTeamHalfScore,
                                dVisitingTeamHalfScore, currentMatch.HomeTeamOvertimeScore, currentMatch.VisitingTeamOvertimeScore, iHomeTeamRedCard, iVisitingTeamRedCard, iHomeTeamYellowCard, iVisitingTeamYellowCard,
                                homeTeamRank, visitingTeamRank, currentMatch.IsWalking, dInitialIndex, kickOff, homeTeamCornerKick, visitingTeamCornerKick, penalty,
                                winingTeam, string.Empty, sizesBall, matchStatus, currentMatch.RoundId, currentMatch.MoreInfo);

                            needUpdate = true;
                        }
                        break;
                    //完场
                    case MatcheStatus.完场:
                        // Only a match not already stored as 完场 does anything here. The final save
                        // then stores 完场, so later runs skip this branch and the result checks run
                        // once for each transition.
                        if (currentMatch.Status != MatcheStatus.完场)
                        {
                            needUpdateRedis = true;
                            // The snapshot copies the stored match as it stands when this branch
                            // runs; its scores are taken from the saved match before the checks.
                            matchDto = new MatchesDto
                            {
                                ChannelId = currentMatch.ChannelId,
                                Code = currentMatch.Code,
                                Duration = currentMatch.Duration,
                                GuestTeamCornerKick = currentMatch.GuestTeamCornerKick,
                                HomeTeamCornerKick = currentMatch.HomeTeamCornerKick,
                                HomeTeamHalfScore = currentMatch.HomeTeamHalfScore,
                                HomeTeamId = currentMatch.HomeTeamId,
                                HomeTeamOvertimeScore = currentMatch.HomeTeamOvertimeScore,
                                HomeTeamRank = currentMatch.HomeTeamRank,
                                HomeTeamRedCard = currentMatch.HomeTeamRedCard,
                                HomeTeamScore = currentMatch.HomeTeamScore,
                                HomeTeamYellowCard = currentMatch.HomeTeamYellowCard,
                                InitialIndex = currentMatch.InitialIndex,
                                IsWalking = currentMatch.IsWalking,
                                KickOff = currentMatch.KickOff,
                                Penalty = currentMatch.Penalty,
                                Result = currentMatch.Result,
                                SiteId = currentMatch.SiteId,
                                SizesBalls = currentMatch.SizesBalls,
                                StartDate = currentMatch.StartDate,
                                Id = currentMatch.Id,
                                Status = currentMatch.Status,
                                VisitingTeamHalfScore = currentMatch.VisitingTeamHalfScore,
                                VisitingTeamId = currentMatch.VisitingTeamId,
                                VisitingTeamOvertimeScore = currentMatch.VisitingTeamOvertimeScore,
                                VisitingTeamRank = currentMatch.VisitingTeamRank,
                                VisitingTeamRedCard = currentMatch.VisitingTeamRedCard,
                                VisitingTeamScore = currentMatch.VisitingTeamScore,
                                VisitingTeamYellowCard = currentMatch.VisitingTeamYellowCard,
                                WinningTeam = currentMatch.WinningTeam
                            };

                            needUpdate = true;
                        }
                        break;
                    default:
                        // Any other mapped status writes the parsed values but keeps the stored
                        // status.
                        currentMatch = await _matchesManager.UpdateAsync(currentMatch, null, currentMatch.Code, currentMatch.StartDate, dHomeTeamScore, dVisitingTeamScore, dHomeTeamHalfScore,
                               dVisitingTeamHalfScore, currentMatch.HomeTeamOvertimeScore, currentMatch.VisitingTeamOvertimeScore, iHomeTeamRedCard, iVisitingTeamRedCard, iHomeTeamYellowCard, iVisitingTeamYellowCard,
                               homeTeamRank.ToString(), visitingTeamRank.ToString(), currentMatch.IsWalking, dInitialIndex, kickOff, homeTeamCornerKick, visitingTeamCornerKick, penalty,
                               winingTeam, string.Empty, sizesBall, currentMatch.Status, currentMatch.RoundId, currentMatch.MoreInfo);
                        // Resetting matchStatus to the stored status keeps the final save from
                        // replacing it.
                        matchStatus = currentMatch.Status;
                        needUpdate = true;
                        break;

                }

                if (needUpdate)
                {
                    // One last write applies startDateInt and matchStatus together with the parsed
                    // values. The repository update with autoSave true then saves at once, so
                    // later queries in this run see the new status.
                    currentMatch = await _matchesManager.UpdateAsync(currentMatch, null, currentMatch.Code, startDateInt, dHomeTeamScore, dVisitingTeamScore, dHomeTeamHalfScore,
                                dVisitingTeamHalfScore, currentMatch.HomeTeamOvertimeScore, currentMatch.VisitingTeamOvertimeScore, iHomeTeamRedCard, iVisitingTeamRedCard, iHomeTeamYellowCard, iVisitingTeamYellowCard,
                                homeTeamRank.ToString(), visitingTeamRank.ToString(), currentMatch.IsWalking, dInitialIndex, kickOff, homeTeamCornerKick, visitingTeamCornerKick, penalty,
                                winingTeam, string.Empty, sizesBall, matchStatus, currentMatch.RoundId, currentMatch.MoreInfo);
                    currentMatch = await _matchesRepository.UpdateAsync(currentMatch, true);
                }

                if (needUpdateRedis)
                {
                    // The snapshot's scores are replaced with the ones just saved, while its other
                    // fields, Status included, keep their values from before the update.
                    matchDto.HomeTeamScore = currentMatch.HomeTeamScore;
                    matchDto.VisitingTeamScore = currentMatch.VisitingTeamScore;
                    // Both checkers receive the same snapshot, in this order, after the match
                    // itself has been saved.
                    await _matchSummaryDatasAdminAppService.CheckResult(matchDto);
                    await _matchSummaryDataMultyAdminAppService.CheckResult(matchDto);
                }
            }
        }
        
        /// <summary>
        /// 比赛数据采集
        /// </summary>
        /// <returns></returns>
        public async Task MatchNotFinishSpiderFootball(Guid sportId, string sportCode)
        {
            // Matches still in an in-play status long after kick-off are refreshed from the detail
            // feed. The cutoff is 105 minutes back in yyyyMMddHHmm form, so at 12:00 any start at
            // or before 10:15 is fetched. A match can fall into more than one of the three queries
            // and is then fetched more than once.
            var start3 = DateTime.Now;
            start3 = start3.AddMinutes(-105);
            var startDate = long.Parse(start3.ToString("yyyyMMddHHmm"));
            var matches = await _matchesRepository.GetListAsync(x => (x.Status == MatcheStatus.上半场
                    || x.Status == MatcheStatus.中断 || x.Status == MatcheStatus.下半场 || x.Status == MatcheStatus.加时 || x.Status == MatcheStatus.点球决战)
                && x.StartDate <= startDate && x.SportId == sportId);
            if (matches.Any())
            {
                foreach (var match in matches)
                {
                    await DataSpider(match, sportCode);
                }
            }

            // This query picks up matches still in 上半场 more than 45 minutes after their start; at
            // 12:00 a match that started at 11:10 qualifies.
            var start = DateTime.Now;
            start = start.AddMinutes(-45);
            startDate = long.Parse(start.ToString("yyyyMMddHHmm"));
            matches = await _matchesRepository.GetListAsync(x => x.Status == MatcheStatus.上半场 && x.StartDate < startDate && x.SportId == sportId);
            if (matches.Any())
            {
                foreach (var match in matches)
                {
                    await DataSpider(match, sportCode);
                }
            }

            // This query picks up matches still in 下半场 more than 60 minutes after their start;
            // like the 上半场 query it uses a strict <, while the first query uses <=.
            var start2 = DateTime.Now;
            start2 = start2.AddMinutes(-60);
            startDate = long.Parse(start2.ToString("yyyyMMddHHmm"));
            matches = await _matchesRepository.GetListAsync(x => x.Status == MatcheStatus.下半场 && x.StartDate < startDate && x.SportId == sportId);
            if (matches.Any())
            {
                foreach (var match in matches)
                {
                    await DataSpider(match, sportCode);
                }
            }
        }

        public async Task MatchNotStartSpiderFootball(Guid sportId, string sportCode)
        {
            // Matches still marked 未开赛 two minutes or more after their start time are fetched; at
            // 12:00 a start at 11:58 or earlier qualifies.
            var now = DateTime.Now;
            now = now.AddMinutes(-2);
            var startDate = long.Parse(now.ToString("yyyyMMddHHmm"));
            var matches = await _matchesRepository.GetListAsync(x => x.Status == MatcheStatus.未开赛 && x.StartDate <= startDate && x.SportId == sportId);
            if (matches.Any())
            {
                foreach (var match in matches)
                {
                    await DataSpider(match, sportCode);
                }
            }
        }

        /// <summary>
        /// 处理赛前过长时间不开赛的比赛
        /// </summary>
        /// <param name="sportId"></param>
        /// <returns></returns>
        public async Task NotStartMatchDealFootball(Guid sportId)
        {
            // Two hours after the start, a match still in 未开赛 is set to 延期 without any fetch; at
            // 12:00 this covers starts at or before 10:00.
            var now = DateTime.Now;
            now = now.AddHours(-2);
            var startDate = long.Parse(now.ToString("yyyyMMddHHmm"));
            var matches = await _matchesRepository.GetListAsync(x => x.Status == MatcheStatus.未开赛 && x.StartDate <= startDate && x.SportId == sportId);
            if (matches.Any())
            {
                foreach (var x in matches)
                {
                    // Each entity's status is changed first, and then all of them are saved in one
                    // UpdateManyAsync call.
                    await _matchesManager.UpdateStatusAsync(x, MatcheStatus.延期);
                }
                await _matchesRepository.UpdateManyAsync(matches);
            }
        }

        /// <summary>
        /// 球探详情数据抓取
        /// </summary>
        /// <returns></returns>
        public async Task DataSpider(Matches currentMatch, string sportCode)
        {
            // The same millisecond stamp as the list request, sent as the '_' query value.
            TimeSpan ts = DateTime.Now - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            long dataStrap = Convert.ToInt64(ts.TotalSeconds) * 1000;
            // Removing the sport code from the stored code gives the feed's id; for example
            // 'football123' gives '123'.
            var code = currentMatch.Code.Replace(sportCode, "");
            var url = $"https://live.nowscore.com/football/GetLiveScore?scheid={code}&_={dataStrap}";
            System.Net.Http.HttpResponseMessage response = QSodaHttp.Url(url)
                .GetHttpResponseMessage();
            string html = response.Content.ReadAsStringAsync().Result;
            if (string.IsNullOrEmpty(html))
            {
                return;
            }

            // The detail response is a single "^"-separated record; fields are read by fixed
            // position, up to index 61, so a shorter record is left unread.
            var values = html.Split("^");
            if (values.Length < 62)
            {
                return;
            }

            // A score that is missing or unparsable keeps the stored one.
            var homeTeamScore = currentMatch.HomeTeamScore;
            try
            {
                homeTeamScore = decimal.Parse(values[10]);
            }
            catch
            {
            }

            var visitingTeamScore = currentMatch.VisitingTeamScore;
            try
            {
                visitingTeamScore = decimal.Parse(values[11]);
            }
            catch
            {
            }

            var homeTeamHalfScore = currentMatch.HomeTeamHalfScore;
            try
            {
                homeTeamHalfScore = decimal.Parse(values[26]);
            }
            catch
            {
            }

            var visitingTeamHalfScore = currentMatch.VisitingTeamHalfScore;
            try
            {
                visitingTeamHalfScore = decimal.Parse(values[27]);
            }
            catch
            {
            }

            var state = values[4];
            var status = -10000;
            try
            {
                // As in the list path, a state that is not an integer leaves status at -10000.
                status = int.Parse(state);
            }
            catch (Exception ex)
            {
            }

            var startDate = values[5];
            var startDateInt = currentMatch.StartDate;
            try
            {
                startDateInt = long.Parse(startDate);
                // Integer division by 100 drops the feed value's last two digits before it is
                // compared with StartDate. If parsing fails, the stored StartDate is kept, so no
                // start change is seen.
                startDateInt = startDateInt / 100;
            }
            catch (Exception ex)
            {
            }

            // TryParse gives 0 for an empty or non-numeric field, so a missing card or corner
            // count is written as 0, unlike the scores above, which keep the stored value.
            int.TryParse(values[58], out int homeTeamRedCard);
            int.TryParse(values[59], out int visitingTeamRedCard);
            int.TryParse(values[60], out int homeTeamYellowCard);
            int.TryParse(values[61], out int visitingTeamYellowCard);
            int.TryParse(values[49], out int homeTeamCornerKick);
            int.TryParse(values[50], out int visitingTeamCornerKick);

            var winTeam = -1;
            // 1 means home leads, 2 means away leads, 0 means level.
            if (homeTeamScore > visitingTeamScore)
            {
                winTeam = 1;
            }
            else if (homeTeamScore < visitingTeamScore)
            {
                winTeam = 2;
            }
            else
            {
                winTeam = 0;
            }

            // Teams are loaded by their stored ids and passed in, so MatchUpdate skips its code
            // lookup; only if a stored team is missing does it fall back to a lookup using team id
            // 0.
            var homeTeam = await _teamsRepository.FirstOrDefaultAsync(x => x.Id == currentMatch.HomeTeamId);
            var visiteTeam = await _teamsRepository.FirstOrDefaultAsync(x => x.Id == currentMatch.VisitingTeamId);
            // Ranks, initial index, kickOff, penalty and sizesBalls are passed as the stored
            // values. From this path only scores, cards, corners, winTeam, status and start date
            // can change.
            await MatchUpdate(currentMatch, sportCode, currentMatch.SportId, 0, 0, status, startDateInt, homeTeamScore, visitingTeamScore,
                homeTeamHalfScore, visitingTeamHalfScore, homeTeamRedCard, visitingTeamRedCard, homeTeamYellowCard, visitingTeamYellowCard,
                currentMatch.HomeTeamRank, currentMatch.VisitingTeamRank, currentMatch.InitialIndex, currentMatch.KickOff, homeTeamCornerKick, visitingTeamCornerKick,
                currentMatch.Penalty, winTeam, currentMatch.SizesBalls, homeTeam, visiteTeam);
        }
    }
}
