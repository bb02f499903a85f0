/*
 * Wraps Newtonsoft.Json with one shared settings object that both directions use; ToJsonStr is
 * only another name for SerializeObject.
 */
using Newtonsoft.Json;

namespace QuaviNia.XTime.Helper
{
    /// <summary>
    /// JSON 帮助类（Newtonsoft.Json）：属性名不区分大小写，枚举接受数字或名称，忽略循环引用
    /// </summary>
    public static class JsonHelper
    {
        /// <summary>
        /// Ignore skips a property that points back to an object already being written, instead of
        /// throwing on the cycle.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new()
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        public static T Deserialize<T>(this string json) => JsonConvert.DeserializeObject<T>(json, Settings);

        public static string SerializeObject(this object obj) => JsonConvert.SerializeObject(obj, Settings);

        public static string ToJsonStr(this object obj) => SerializeObject(obj);
    }
}
