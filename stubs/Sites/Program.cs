// Stand-in for the remote data sites (info./live./m.nowscore.com, www.310win.com, nba.titan007.com): a small web server on
// 127.0.0.1 that serves sample pages. The product reaches it through REMOTE_SITES_BASE (see stubs/Soda/QSodaHttp.cs).
//
// Page-naming rule: a request for /HOST/PATH?QUERY is answered with the file pages/HOST/PATH[@QUERY], where
//   - PATH empty or ending in "/" means PATH + "index.html";
//   - QUERY keeps the pairs that identify a page, sorted by name (ordinal, ignoring case) and joined with '&' as name=value,
//     dropping cache-busters: a bare value without '=' (bf.js?1712345678) and the names _, t, v, r, ts, version, timestamp,
//     rnd, random, date (any case; a dated listing such as JingCaiHunhe.aspx?date=… is one sample page); the characters
//     \ / : * ? " < > | in a value become '_';
//   - no pair left means no '@' part.
// e.g. https://info.nowscore.com/jsData/infoHeader.js         -> pages/info.nowscore.com/jsData/infoHeader.js
//      https://m.nowscore.com/info/SclassList.aspx?sid=1      -> pages/m.nowscore.com/info/SclassList.aspx@sid=1
//      https://live.nowscore.com/odds/3in1Odds.aspx?id=9&companyid=3 -> pages/live.nowscore.com/odds/3in1Odds.aspx@companyid=3&id=9
// Content type comes from PATH's extension (.aspx/.htm/.html text/html, .js application/javascript, .png image/png, ...);
// text is sent as UTF-8, with each {{day+N}} / {{day-N}} in it served as today plus N days (yyyy-MM-dd, or the format after a colon: {{day+0:MM-dd}}), so that sample
// fixtures stay inside the jobs' date windows. A page that does not exist is a 404.
using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Sites
{
    public static class SitesServer
    {
        private static readonly HashSet<string> CacheBusters = new(StringComparer.OrdinalIgnoreCase)
            { "_", "t", "v", "r", "ts", "version", "timestamp", "rnd", "random", "date" };

        private static readonly Dictionary<string, string> Types = new(StringComparer.OrdinalIgnoreCase)
        {
            [".aspx"] = "text/html", [".htm"] = "text/html", [".html"] = "text/html", [".js"] = "application/javascript",
            [".json"] = "application/json", [".txt"] = "text/plain", [".css"] = "text/css", [".xml"] = "text/xml",
            [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".gif"] = "image/gif", [".ico"] = "image/x-icon"
        };

        /// <summary>Starts the server on <paramref name="url"/> (port 0 picks a free port; read it from app.Urls).</summary>
        public static async Task<WebApplication> StartAsync(string url = "http://127.0.0.1:5088", string pagesRoot = null)
        {
            var root = pagesRoot ?? DefaultPagesRoot();
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.UseUrls(url);
            var app = builder.Build();
            app.Run(context => Serve(context, root));
            await app.StartAsync();
            return app;
        }

        /// <summary>The file (relative to the pages folder) that answers HOST/PATH?QUERY.</summary>
        public static string PageName(string hostAndPath, string query)
        {
            var path = hostAndPath.TrimStart('/');
            if (path.Length == 0 || path.EndsWith('/')) path += "index.html";
            var pairs = (query ?? "").TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
                .Where(p => p.Contains('=') && !CacheBusters.Contains(Uri.UnescapeDataString(p[..p.IndexOf('=')])))
                .Select(p => Uri.UnescapeDataString(p[..p.IndexOf('=')]) + "=" + Clean(Uri.UnescapeDataString(p[(p.IndexOf('=') + 1)..])))
                .OrderBy(p => p[..p.IndexOf('=')], StringComparer.OrdinalIgnoreCase).ToList();
            return pairs.Count == 0 ? path : path + "@" + string.Join("&", pairs);
        }

        private static string Clean(string value) =>
            string.Concat(value.Select(c => "\\/:*?\"<>|".Contains(c) ? '_' : c));

        private static async Task Serve(HttpContext context, string root)
        {
            var hostAndPath = Uri.UnescapeDataString(context.Request.Path.Value ?? "");
            var file = Path.GetFullPath(Path.Combine(root, PageName(hostAndPath, context.Request.QueryString.Value)));
            if (!file.StartsWith(Path.GetFullPath(root)) || !File.Exists(file))
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            var type = Types.GetValueOrDefault(Path.GetExtension(hostAndPath), "text/plain");
            context.Response.ContentType = type.StartsWith("image/") ? type : type + "; charset=utf-8";
            if (type.StartsWith("image/")) await context.Response.SendFileAsync(file);
            else await context.Response.WriteAsync(System.Text.RegularExpressions.Regex.Replace(await File.ReadAllTextAsync(file), @"\{\{day([+-]\d+)(?::([^}]+))?\}\}",
                m => DateTime.Today.AddDays(int.Parse(m.Groups[1].Value)).ToString(m.Groups[2].Success ? m.Groups[2].Value : "yyyy-MM-dd")));
        }

        private static string DefaultPagesRoot()
        {
            var output = Path.Combine(AppContext.BaseDirectory, "pages");
            return Directory.Exists(output) ? output : Path.Combine(SourceFolder(), "pages");
        }

        private static string SourceFolder([CallerFilePath] string file = "") => Path.GetDirectoryName(file);
    }

    public static class Program
    {
        /// <summary>Usage: Sites [--urls http://127.0.0.1:5088] (or the url as the only argument).</summary>
        public static async Task Main(string[] args)
        {
            var i = Array.IndexOf(args, "--urls");
            var url = i >= 0 && i + 1 < args.Length ? args[i + 1]
                : args.FirstOrDefault(a => a.StartsWith("http")) ?? "http://127.0.0.1:5088";
            var app = await SitesServer.StartAsync(url);
            Console.WriteLine($"Sites stand-in serving {app.Urls.FirstOrDefault()}");
            await app.WaitForShutdownAsync();
        }
    }
}
