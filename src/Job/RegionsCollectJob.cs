/*
 * Runs as a Quartz job that collects the region, competition and season hierarchy for each enabled
 * sport of one channel and stores it for one tenant. Execute reads a task id and JSON parameters
 * from the job detail, switches the current tenant, then calls RegionsSpider. RegionsSpider first
 * makes sure the six top-level regions exist for football, then RegionsCollect downloads a script
 * of "arr[n] = [...];" statements and turns each one into a RegionData. PrintAreaData attaches
 * that data under its top-level region, creates the second-level region and its sections, and adds
 * any seasons not yet stored. The fields args and _tenant are set per run and read by every later
 * step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Quartz;
using Soda.Http.Core;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using QuaviNia.XTime.Common.ComponentModel;
using QuaviNia.XTime.Common.Helper.Net;
using QuaviNia.XTime.Enum;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.Site.File;
using QuaviNia.XTime.Site.File.Admin.Dtos;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Sport;
using QuaviNia.XTime.SportAnalyse.Sport.Dtos.Tasks;
using QuaviNia.XTime.SportAnalyse.Sport.Manager;
using QuaviNia.XTime.SportAnalyse.Sport.Tasks.Dtos;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Job;

/// <summary>
/// 地区采集
/// </summary>
[Remark(Description = "运动分析-地区采集")]
[DisallowConcurrentExecution]
public class RegionsCollectJob : IJob, IUnitOfWorkEnabled
{
    
    private readonly ILogger<RegionsCollectJob> _logger;
    private readonly ICurrentTenant _currentTenant;
    private readonly IRegionsRepository _regionsRepository;
    private readonly RegionsManager _regionsManager;
    private readonly ISportsRepository _sportsRepository;
    private readonly UnitOfWorkManager _unitOfWorkManager;
    private readonly IFileServersAdminAppService _fileServersAdminAppService;
    private readonly ISectionsRepository _sectionsRepository;
    private readonly SectionsManager _sectionsManager;
    private readonly ISectionSeasonsRepository _sectionSeasonsRepository;
    private readonly SectionSeasonsManager _sectionSeasonsManager;
    private readonly HtmlHelper _htmlHelper = new HtmlHelper();
    private readonly RegexHelper _regexHelper = new RegexHelper();
    /// <summary>
    /// Filled from the "JobParam" JSON in Execute; its ChannelId scopes every repository lookup and
    /// insert below, and it keeps its default instance when the parameter is empty.
    /// </summary>
    private RegionsCollectJobRequestDto args = new RegionsCollectJobRequestDto();
    private string sectionListHtml = string.Empty;
    /// <summary>
    /// Replaced in Execute by the tenant found for args.TenantId; its Name becomes the first folder
    /// of every uploaded image path.
    /// </summary>
    private TenantConfiguration _tenant = new TenantConfiguration();
    private readonly ITenantStore _tenantStore;
    /// <summary>
    /// Top-level regions keyed 0 to 5; each key becomes part of a region code such as
    /// "football10003" for key 3, and PrintAreaData finds the parent by the same code.
    /// </summary>
    private Dictionary<int, string> firstLayers = new Dictionary<int, string>()
    {
        {0,"国际"},
        {1,"欧洲"},
        {2,"美洲"},
        {3,"亚洲"},
        {4,"大洋洲"},
        {5,"非洲"},
    };

    public RegionsCollectJob(ILogger<RegionsCollectJob> logger,
        ICurrentTenant currentTenant,
        IRegionsRepository regionsRepository,
        RegionsManager regionsManager,
        ISportsRepository sportsRepository,
        UnitOfWorkManager unitOfWorkManager,
        ITenantStore tenantStore,
        IFileServersAdminAppService fileServersAdminAppService,
        ISectionsRepository sectionsRepository,
        SectionsManager sectionsManager,
        ISectionSeasonsRepository sectionSeasonsRepository,
        SectionSeasonsManager sectionSeasonsManager) 
    {
        _logger = logger;
        _currentTenant = currentTenant;
        _regionsRepository = regionsRepository;
        _regionsManager = regionsManager;
        _sportsRepository = sportsRepository;
        _unitOfWorkManager = unitOfWorkManager;
        _tenantStore = tenantStore;
        _fileServersAdminAppService = fileServersAdminAppService;
        _sectionsRepository = sectionsRepository;
        _sectionsManager = sectionsManager;
        _sectionSeasonsRepository = sectionSeasonsRepository;
        _sectionSeasonsManager = sectionSeasonsManager;
    }

    /// <summary>
    /// Each early return and each exception ends the run with only a log entry, so a failing run
    /// never throws back to the scheduler.
    /// </summary>
    [UnitOfWork]
    public virtual async Task Execute(IJobExecutionContext context)
    {
        try
        {
            var jobName = context.JobDetail.Key.Name; //任务名称
            Guid taskId = Guid.Empty;
            // The job key name must be a Guid; any other name stops the run before any parameters
            // are read.
            if (Guid.TryParse(jobName, out Guid parseTaskId))
            {
                taskId = parseTaskId;
            }
            else
            {
                _logger.LogInformation("-----任务ID无效！");
                return;
            }

            _logger.LogInformation("-----捷报地区采集开始！任务名称：" + jobName);
            // The indexer result is converted with ToString, so the job data map needs a
            // "JobParam" entry; an empty value leaves args at its default instance.
            var jobParam = context.JobDetail.JobDataMap["JobParam"].ToString(); //参数
            if (!string.IsNullOrEmpty(jobParam))
            {
                args = JsonHelper.Deserialize<RegionsCollectJobRequestDto>(jobParam);
            }

            // args is null here only when the JSON deserialises to null, for example the literal
            // "null".
            if (args == null)
            {
                _logger.LogInformation("-----参数无效！");
                return;
            }
            // The tenant is changed before the tenant record is loaded and before any repository
            // call, so all reads and writes below use that tenant.
            _currentTenant.Change(args.TenantId);
            _tenant = await _tenantStore.FindAsync(args.TenantId);
            await RegionsSpider();
            _logger.LogInformation("-----捷报地区采集结束！");
        }
        catch (Exception e)
        {
            _logger.LogError(e, "-----运动分析-地区采集错误！");
        }

        await Task.CompletedTask;
    }

    /// <summary>
    /// Opens a unit of work, loads the channel's enabled sports and, per sport, picks a source URL;
    /// sports that end with no URL are skipped.
    /// </summary>
    public virtual async Task RegionsSpider()
    {
        try
        {
            using (var uow =  _unitOfWorkManager.Begin())
            {
                var regions = await _regionsRepository.GetListAsync();
                // Only sports whose ChannelId matches args.ChannelId and whose Status is Enable
                // are returned.
                _logger.LogInformation("-----获取运动列表开始！");
                //获取所有运动
                var sports =
                    await _sportsRepository.GetListAsync(x => x.ChannelId == args.ChannelId && x.Status == Status.Enable);
                _logger.LogInformation("-----获取运动列表结束！");
                if (sports.Any())
                {
                    
                        foreach (var sport in sports)
                        {
                            string url = string.Empty;
                            string sportCode = string.Empty;
                            // The sport code is compared in lower case, so "Football" and
                            // "FOOTBALL" both match.
                            if (sport.Code.ToLower() == "football")
                            {
                                sportCode = "football";
                                url = "https://info.nowscore.com/jsData/infoHeader.js";

                                foreach (var firstLayer in firstLayers)
                                {
                                    // Builds codes from the sport code, the fixed "1000" and the
                                    // dictionary key, e.g. "football" and key 4 give
                                    // "football10004".
                                    var code = $"{sportCode}1000{firstLayer.Key}";
                                    var region = await _regionsRepository.FirstOrDefaultAsync(x =>
                                        x.ChannelId == args.ChannelId && x.SportId == sport.Id && x.Code == code);
                                    // A top-level region is inserted only when no row with this
                                    // channel, sport and code exists, so repeated runs add no
                                    // duplicates; it is created at level 1 with no parent and sort
                                    // value 1000.
                                    if (region is null)
                                    {
                                        region = await _regionsManager.CreateAsync(sport.Id, null, 1, firstLayer.Value, code,
                                            string.Empty, string.Empty, firstLayer.Value, Status.Yes, 1000);
                                        region = await _regionsRepository.InsertAsync(region);
                                    }
                                }
                            }
                            else if (sport.Code.ToLower() == "basketball")
                            {
                                
                                // Basketball only sets the sport code; url stays empty, so the
                                // check below skips it.
                                sportCode = "basketball";
                            }

                            if (string.IsNullOrEmpty(url))
                            {
                                continue;
                            }

                            // Runs after all six top-level regions exist, because PrintAreaData
                            // returns early for any region whose parent code is not found.
                            await RegionsCollect(url, sport.Id, sportCode);
                        }
                    
                }
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "-----运动分析-地区采集异常！");
        }
    }

    /// <summary>
    /// Downloads the region script, splits it into one statement per region and stores each parsed
    /// region in turn; an empty download ends the call with a log entry.
    /// </summary>
    private async Task RegionsCollect(string url, Guid sportId, string sportCode)
    {
        var html = _htmlHelper.GetHtmlString(url, Encoding.UTF8, 60000, string.Empty);
        if (string.IsNullOrEmpty(html))
        {
            _logger.LogInformation("-----html IsNullOrEmpty");
            return;
        }

        // Captures each "arr[" index "]" up to the first following semicolon, e.g. "arr[3] =
        // [...];" is one element of the list.
        var regionsStrList = _regexHelper.GetMachesList(html, @"(?<text>arr\[\d+\].*?;)", "text");
        foreach (var regionStr in regionsStrList)
        {
            _logger.LogInformation("regionStr Start:{RegionStr}", regionStr);
            // An empty or cut extraction makes JsonDocument.Parse throw. The catch logs that
            // statement and the loop goes on with the regions after it.
            RegionData regionData;
            try
            {
                var arrayContent = ExtractArrayContent(regionStr);
                var jsonContent = ConvertToJson(arrayContent);
                regionData = ConvertJsonToRegionData(jsonContent);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "-----解析地区信息异常！");
                continue;
            }
            // Runs outside the parse try block, so failures while storing are handled inside
            // PrintAreaData and its helpers rather than here.
            await PrintAreaData(regionData, sportId, sportCode);
            _logger.LogInformation("regionStr End:{RegionStr}", regionStr);
        }
    }

    /// <summary>
    /// Returns the right-hand side of the first "arr[n] = ...;" in the text, without the trailing
    /// semicolon, or an empty string when the statement does not match.
    /// </summary>
    private string ExtractArrayContent(string jsCode)
    {
        // Singleline lets the lazy group span line breaks, so a statement split over several lines
        // is still captured up to its first semicolon.
        var regex = new Regex(@"arr\[[\d]+\]\s*=\s*((.*?));", RegexOptions.Singleline);
        var match = regex.Match(jsCode);

        if (match.Success)
        {
            return match.Groups[1].Value;
        }

        return string.Empty;
    }

    /// <summary>
    /// Every single quote becomes a double quote, so a script literal like ['InfoID_7','A'] becomes
    /// the JSON array ["InfoID_7","A"].
    /// </summary>
    private string ConvertToJson(string arrayContent)
    {
        var json = arrayContent;

        // 替换单引号为双引号
        json = json.Replace("'", "\"");

        return json;
    }

    //格式化入库
    private async Task PrintAreaData(RegionData regionData, Guid sportId, string sportCode)
    {
        // The parent code reuses the scheme from RegionsSpider with the parsed fourth array
        // element, e.g. Unknown 2 with "football" looks up "football10002".
        var parentCode = $"{sportCode}1000{regionData.Unknown}";
        var parentRegion = await _regionsRepository.FirstOrDefaultAsync(x => x.ChannelId == args.ChannelId &&
                                                                              x.SportId == sportId &&
                                                                              x.Code == parentCode);
        // With no matching top-level region, nothing for this region is stored.
        if (parentRegion is null)
        {
            return;
        }
        // GetRegion returns null after any failure, which stops this region and all its
        // competitions.
        var region = await GetRegion(regionData,sportId,sportCode,parentRegion);
        if (region is null)
        {
           return;  
        }
        foreach (var competitions in regionData.Competitions)
        {
            // GetSection returns null when it fails, and only that competition and its seasons are
            // skipped.
            var section = await GetSection(regionData,sportId,sportCode,competitions,region);
            if (section is null)
            {
                continue;
            }
            foreach (var seasonName in competitions.Seasons)
            {
                // Each season has its own try block, so one failing insert is logged and the
                // remaining seasons are still processed.
                try
                {
                    _logger.LogInformation("season start:" + seasonName);
                    var season = await _sectionSeasonsRepository.FirstOrDefaultAsync(x =>
                        x.SectionId == section.Id && x.Season == seasonName);
                    // A season counts as stored when the section already has a row with the same
                    // season text, so seasons are never duplicated.
                    if (season is not null)
                    {
                        continue;
                    }
                    
                    season = await _sectionSeasonsManager.CreateAsync(section.Id, seasonName, Status.Yes);
                    season = await _sectionSeasonsRepository.InsertAsync(season);
                    _logger.LogInformation("season end:" + seasonName);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "-----保存赛季异常！");
                }
            }
            
            _logger.LogInformation($"competitions end:{competitions.Id}");
            
        }
        
    }

    /// <summary>
    /// Finds or creates the second-level region for one parsed entry; only a new region downloads
    /// its image, and any exception is logged and turned into null.
    /// </summary>
    private async Task<Regions> GetRegion(RegionData regionData, Guid sportId,string sportCode,Regions parentRegion)
    {
        try
        {
            // The code is the sport code followed by InfoId with its "InfoID_" prefix removed,
            // e.g. "football" and "7" give "football7".
            var code = sportCode+regionData.InfoId;
            _logger.LogInformation("Region code start:" + code);
            var region = await _regionsRepository.FirstOrDefaultAsync(x => x.ChannelId == args.ChannelId &&
                                                                           x.SportId == sportId &&
                                                                           x.Code == code);
            if (region is null)
            {
                string uploadedImg = string.Empty;
                string imageSaveDate = DateTime.Now.ToString("yyyy/MM/dd");
                // Images are stored under the tenant name, today's date as year/month/day folders
                // and a new Guid, so two uploads never share a name.
                string fileName = $"{_tenant.Name}/sports/image/region/{imageSaveDate}/{Guid.NewGuid().ToString()}";
                string img = "https://info.nowscore.com/Image/info/" + regionData.ImageUrl;
                var response = await _fileServersAdminAppService.DownloadRemoteFile(
                    new DownloadRemoteFileTenantRequestDto
                    {
                        RemoteFileUrl = img,
                        FileName = fileName
                    });
                // When the download returns null the region is still created, with empty image
                // fields.
                if (response is not null)
                {
                    uploadedImg = response.FileServerUrl + "/" + response.FileName;
                }
                // The new region has level 2, the top-level region as parent, the uploaded image
                // for both image arguments and sort value 0.
                region = await _regionsManager.CreateAsync(sportId,parentRegion.Id, 2, regionData.Name, code,
                    uploadedImg, uploadedImg, regionData.Name, Status.Yes, 0);
                region = await _regionsRepository.InsertAsync(region);
            }

            _logger.LogInformation("Region code end:" + code);
            return region;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,"-----获取地区信息异常！");
            return null;
        }
    }

    /// <summary>
    /// Finds or creates the section for one competition and fills in its icon from the
    /// competition's detail script; a section that already has both ICO and Thumb is returned
    /// without any download.
    /// </summary>
    private async Task<Sections?> GetSection(RegionData regionData, Guid sportId,string sportCode,Competition competitions,Regions region)
    {
        
        _logger.LogInformation($"competitions start:{competitions.Id}");
        try
        {
            // Section codes are the sport code plus the competition id, e.g. "football" and 36
            // give "football36".
            var sectionCode = $"{sportCode}{competitions.Id}";
            var section = await _sectionsRepository.FirstOrDefaultAsync(x =>
                x.ChannelId == args.ChannelId &&
                x.SportId == sportId && x.Code == sectionCode);
            // An existing section missing either image falls through, so its images are fetched
            // again and it is updated below.
            if ( section is not null && !string.IsNullOrEmpty(section.ICO) && !string.IsNullOrEmpty(section.Thumb))
            {
                return section;
            }
            bool isNewSection = false;
            if (section is null)
            {
                isNewSection = true;
            }
            // Types 1 to 4 map to League, Cup, Yizhou and Feizhou; every other type value stays
            // Guoji.
            SectionType sectionType = SectionType.Guoji;
            if (competitions.Type == 1)
            {
                sectionType = SectionType.League;
            }
            else if (competitions.Type == 2)
            {
                sectionType = SectionType.Cup;
            }
            else if (competitions.Type == 3)
            {
                sectionType = SectionType.Yizhou;
            }
            else if (competitions.Type == 4)
            {
                sectionType = SectionType.Feizhou;
            }
            string sectionUrl = string.Empty;

            // The detail URL depends on Type and Unknown together; leagues and cups with Unknown 0
            // use the first listed season and the prefix "s" or "c", and the version query holds
            // the current time to the second.
            if (competitions.Type == 1 && competitions.Unknown == 0)
                sectionUrl =
                    $"https://info.nowscore.com/jsData/matchResult/{competitions.Seasons.FirstOrDefault()}/s{competitions.Id}.js?version={DateTime.Now.ToString("yyyyMMddHHmmss")}";
            else if (competitions.Type == 1 && competitions.Unknown == 1)
            {
                // For leagues with Unknown 1 the script path is read from the sub-league page
                // itself; this request blocks on its result.
                var detailUrl = $"https://info.nowscore.com/cn/SubLeague/{competitions.Id}.html";
                using var sesonMatchesResponse = Soda.Http.Core.QSodaHttp.Url(detailUrl).GetHttpResponseMessage();
                string sesonMatchesHtml = sesonMatchesResponse.Content.ReadAsStringAsync().Result;
                if (!string.IsNullOrEmpty(sesonMatchesHtml))
                {
                    // Takes the first quoted "/jsData/matchResult..." path up to its closing
                    // double quote and prefixes the site host.
                    var sectionUrlRegex = "(?<text>/jsData/matchResult.*?)\"";
                    var sectionUrlStr = _regexHelper.GetMaches(sesonMatchesHtml,
                        sectionUrlRegex, "text");
                    if (!string.IsNullOrEmpty(sectionUrlStr))
                    {
                        sectionUrl = "https://info.nowscore.com" + sectionUrlStr;
                    }
                }
            }
            else if (competitions.Type == 2 && competitions.Unknown == 0)
                sectionUrl =
                    $"https://info.nowscore.com/jsData/matchResult/{competitions.Seasons.FirstOrDefault()}/c{competitions.Id}.js?version={DateTime.Now.ToString("yyyyMMddHHmmss")}";
                
            var sectionHtml = _htmlHelper.GetHtmlString(sectionUrl,
                Encoding.UTF8, 60000, string.Empty);
            string leagueColor = string.Empty;
            string leagueTitle = string.Empty;
            string leagueSubTitle = string.Empty;
            string leagueSysnopsis = string.Empty;
            string sectionIco = string.Empty;
            string leagueIco = string.Empty;
            if (!string.IsNullOrEmpty(sectionHtml))
            {
                string sectionStr = string.Empty;
                // Cup scripts hold their attributes in "arrCup" and all other types in
                // "arrLeague"; the text between the brackets is captured.
                if (competitions.Type == 2)
                {
                    sectionStr = _regexHelper.GetMaches(sectionHtml,
                        @"arrCup[\s]*=[\s]*\[(?<text>[\w\W]*?)];", "text");
                }
                else
                {
                    sectionStr = _regexHelper.GetMaches(sectionHtml,
                        @"arrLeague[\s]*=[\s]*\[(?<text>[\w\W]*?)];", "text");

                }

                if (!string.IsNullOrEmpty(sectionStr))
                {
                    // The attributes are split on every comma and single quotes are removed, so
                    // positions are fixed per case; too few fields throw, and the catch below
                    // returns null.
                    var sectionAttrs = sectionStr.Split(',');
                    leagueTitle = sectionAttrs[1].Replace("'", "");
                    // Each Type and Unknown pair reads colour, subtitle, synopsis and icon from
                    // its own positions, e.g. leagues with Unknown 0 use 5, 9, 12 and 6; other
                    // pairs read only the title.
                    if (competitions.Type == 1 && competitions.Unknown == 0)
                    {
                        leagueColor = sectionAttrs[5].Replace("'", "");
                        leagueSubTitle = sectionAttrs[9].Replace("'", "");
                        leagueSysnopsis = sectionAttrs[12].Replace("'", "");
                        leagueIco = sectionAttrs[6].Replace("'", "");
                    }
                    else if (competitions.Type == 1 && competitions.Unknown == 1)
                    {
                        leagueColor = sectionAttrs[5].Replace("'", "");
                        leagueSubTitle = sectionAttrs[7].Replace("'", "");
                        leagueSysnopsis = sectionAttrs[10].Replace("'", "");
                        leagueIco = sectionAttrs[6].Replace("'", "");
                    }
                    else if (competitions.Type == 2 && competitions.Unknown == 0)
                    {
                        leagueColor = sectionAttrs[9].Replace("'", "");
                        leagueSubTitle = sectionAttrs[4].Replace("'", "");
                        leagueSysnopsis = sectionAttrs[10].Replace("'", "");
                        leagueIco = sectionAttrs[8].Replace("'", "");
                    }
                    // The icon is uploaded under the tenant name, the date folders and a new Guid,
                    // as region images are.
                    string icoSaveDate = DateTime.Now.ToString("yyyy/MM/dd");
                    string icoFileName =
                        $"{_tenant.Name}/sports/image/section/{icoSaveDate}/{Guid.NewGuid().ToString()}";
                    string icoImg = "https://info.nowscore.com/Image/" + leagueIco;
                    var icoResponse = await _fileServersAdminAppService.DownloadRemoteFile(
                        new DownloadRemoteFileTenantRequestDto
                        {
                            RemoteFileUrl = icoImg,
                            FileName = icoFileName
                        });
                    if (icoResponse is not null)
                    {
                        sectionIco = icoResponse.FileServerUrl + "/" + icoResponse.FileName;
                    }
                }
            }

            // A new section gets the competition name as both titles, the region as owner, the
            // type mapped above and the parsed synopsis and colour.
            if (isNewSection)
            {
                _logger.LogInformation("season insert start:" + competitions.Name);
                section = await _sectionsManager.CreateAsync(region.Id, null, competitions.Name,
                    competitions.Name, sectionCode, sectionIco, sectionIco, sectionType,
                    leagueSysnopsis, Status.Yes, false, 0, 0, true, leagueColor);
                section = await _sectionsRepository.InsertAsync(section);
                _logger.LogInformation("season insert end:" + competitions.Name);
            }
            else
            {
                _logger.LogInformation("season update start:" + competitions.Name);
                // An existing section keeps its own title, type, synopsis, status and colour; only
                // both image fields are replaced with sectionIco, which is empty when no icon was
                // uploaded.
                section = await _sectionsManager.UpdateAsync(section, section.RegionId, section.ParentId, section.Title,
                    section.Title, section.Code, sectionIco, sectionIco, section.Type,
                    section.Synopsis, section.Status, false, 0, 0, true, section.Color);
                section = await _sectionsRepository.UpdateAsync(section);
                _logger.LogInformation("season update end:" + competitions.Name);
            }

            return section;
        }
        catch (Exception ex)
        {
            // Any exception, including a failed request or a short attribute list, is logged and
            // the competition is skipped by returning null.
            _logger.LogError(ex,"-----获取赛区信息异常！");
            return null;
        }
    }

    /// <summary>
    /// Reads the five leading elements of the converted array into a RegionData, e.g.
    /// ["InfoID_7","A","a.png","2",["36,B,1,0,2023"]] gives InfoId "7", Unknown 2 and one
    /// competition.
    /// </summary>
    public RegionData ConvertJsonToRegionData(string jsonContent)
    {
        using (JsonDocument document = JsonDocument.Parse(jsonContent))
        {
            JsonElement root = document.RootElement;
            // Anything other than an array, or an array with fewer than five elements, throws;
            // RegionsCollect catches it and moves on to the next statement.
            if (root.ValueKind != JsonValueKind.Array)
                throw new Exception("JSON格式错误，根元素不是数组");

            var elements = root.EnumerateArray().ToList();
            if (elements.Count < 5)
                throw new Exception("JSON格式错误，数组元素不足");

            // Non-string values for the first three elements become empty strings; the fourth
            // element may be a number or a numeric string, other kinds give 0, and a non-numeric
            // string throws.
            var result = new RegionData
            {
                InfoId = elements[0].ValueKind == JsonValueKind.String ? elements[0].GetString().Replace("InfoID_","") : string.Empty,
                Name = elements[1].ValueKind == JsonValueKind.String ? elements[1].GetString() : string.Empty,
                ImageUrl = elements[2].ValueKind == JsonValueKind.String ? elements[2].GetString() : string.Empty,
                Unknown = elements[3].ValueKind == JsonValueKind.String 
                    ? int.Parse(elements[3].GetString()) 
                    : (elements[3].ValueKind == JsonValueKind.Number ? elements[3].GetInt32() : 0),
                Competitions = new List<Competition>()
            };

            // Only string items of the fifth element are parsed; items of other kinds and items
            // that fail to parse are left out.
            if (elements[4].ValueKind == JsonValueKind.Array)
            {
                foreach (var item in elements[4].EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String)
                    {
                        string itemStr = item.GetString();
                        var competition = ParseCompetitionString(itemStr);
                        if (competition != null)
                        {
                            result.Competitions.Add(competition);
                        }
                    }
                }
            }
            return result;
        }
    }
    /// <summary>
    /// Splits "id,name,type,unknown,season,..." on commas, e.g. "36,B,1,0,2023,2022" gives Id 36,
    /// Type 1, Unknown 0 and Seasons ["2023","2022"]; fewer than five parts give null.
    /// </summary>
    private Competition ParseCompetitionString(string competitionStr)
    {
        try
        {
            var parts = competitionStr.Split(',');
            if (parts.Length < 5)
                return null;

            return new Competition
            {
                Id = int.Parse(parts[0]),
                Name = parts[1],
                Type = int.Parse(parts[2]),
                Unknown = int.Parse(parts[3]),
                Seasons = parts.Skip(4).ToList()
            };
        }
        catch (Exception ex)
        {
            // A non-numeric id, type or unknown field throws inside int.Parse and ends here,
            // writing to the console and returning null.
            Console.WriteLine("解析赛事字符串错误: " + ex.Message);
            return null;
        }
    }
}
