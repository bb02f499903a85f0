using System;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Dtos
{
    /// <summary>
    /// Names one tenant and one sport channel for refund order handling.
    /// </summary>
    public class RefundOrderDealDto
    {
        /// <summary>
        /// 租户ID
        /// </summary>
        public Guid TenantId { get; set; }
        /// <summary>
        /// 运动渠道ID
        /// </summary>
        public Guid ChannelId { get; set; }
    }
}
