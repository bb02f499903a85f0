using System.Collections.Generic;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Dtos
{
    /// <summary>
    /// Wraps a JSON object whose cornerEventDetail key holds the corner data. The lower-case
    /// property names match the JSON keys, so binding needs no attributes. Each entry in detail
    /// gives a minute text and whether the home side took the corner, next to the home and guest
    /// totals and their first-half counts.
    /// </summary>
    public class CornerKickDataSpiderDto
    {
        /// <summary>
        /// 角球详情
        /// </summary>
        public cornerEventDetailDto cornerEventDetail { get; set; }
    }


    /// <summary>
    ///  /角球详情
    /// </summary>
    public class cornerEventDetailDto
    {
        /// <summary>
        /// 主队ID
        /// </summary>
        public int homeId { get; set; }

        /// <summary>
        /// 客队ID
        /// </summary>
        public int guestId { get; set; }

        /// <summary>
        /// 主角球
        /// </summary>
        public int home { get; set; }

        /// <summary>
        /// 主角球上半场
        /// </summary>
        public int homeHalf { get; set; }

        /// <summary>
        /// 客队角球
        /// </summary>
        public int guest { get; set; }

        /// <summary>
        /// 客队角球上半场
        /// </summary>
        public int guestHalf { get; set; }

        /// <summary>
        /// 角球详情
        /// </summary>
        public List<cornerEventDetailDtoDetail> detail { get; set; }
    }

    /// <summary>
    ///  /角球详情
    /// </summary>
    public class cornerEventDetailDtoDetail
    {
        /// <summary>
        /// 时间
        /// </summary>
        public string min { get; set; }

        /// <summary>
        /// 是否主队
        /// </summary>
        public bool ifHome { get; set; }
    }
}
