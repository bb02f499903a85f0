/*
 * Fetches a page body as text over QSodaHttp, with a timeout and an optional cookie, and turns
 * every failure into an empty string, so callers test for "" instead of catching exceptions.
 */
using System.Text;
using Soda.Http.Core;

namespace QuaviNia.XTime.Common.Helper.Net
{
    /// <summary>
    /// 网页抓取：经 QSodaHttp 发送（REMOTE_SITES_BASE 同样生效），失败或非成功状态返回空字符串
    /// </summary>
    public class HtmlHelper
    {
        /// <summary>
        /// timeOut is in milliseconds, so the default 60000 waits one minute; a null or empty
        /// cookie sends no Cookie header.
        /// </summary>
        public string GetHtmlString(string url, Encoding encoding = null, int timeOut = 60000, string cookie = "")
        {
            try
            {
                var request = QSodaHttp.Url(url).Timeout(TimeSpan.FromMilliseconds(timeOut));
                if (!string.IsNullOrEmpty(cookie)) request.Header("Cookie", cookie);
                using var response = request.GetHttpResponseMessage();
                if (!response.IsSuccessStatusCode) return "";
                // With no encoding, the content's own charset decides the decoding; with one, the
                // raw bytes are decoded with it.
                return encoding == null
                    ? response.Content.ReadAsStringAsync().Result
                    : encoding.GetString(response.Content.ReadAsByteArrayAsync().Result);
            }
            catch (Exception)
            {
                return "";
            }
        }

        public string GetHtmlWithUtf(string url) => GetHtmlString(url, Encoding.UTF8);
    }
}
