namespace QuaviNia.XTime.SportAnalyse.Enum
{
    /// <summary>
    /// 订单状态
    /// </summary>
    public enum OrderStatus
    {
        /// <summary>未支付</summary>
        NoPay = 0,
        /// <summary>支付超时</summary>
        PayTimeOut = 1,
        /// <summary>已完成</summary>
        Complete = 2,
        /// <summary>已中奖</summary>
        HaveWin = 3
    }

    /// <summary>
    /// 订单分销状态
    /// </summary>
    public enum OrderDistributionStatus
    {
        /// <summary>未分销</summary>
        NoDistribution = 0,
        /// <summary>已分销</summary>
        Distribution = 1
    }
}
