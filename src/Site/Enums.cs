namespace QuaviNia.XTime.Site.Enum.Pay
{
    /// <summary>
    /// 支付方式
    /// </summary>
    public enum PayType
    {
        WechatPay = 1,
        AlipayPay = 2
    }

    /// <summary>
    /// 退款状态
    /// </summary>
    public enum RefundStatus
    {
        /// <summary>未处理</summary>
        NoProcess = 0,
        /// <summary>退款中</summary>
        Refunding = 1,
        /// <summary>已退款</summary>
        AlreadyRefund = 2,
        /// <summary>退款关闭</summary>
        RefundClose = 3,
        /// <summary>退款异常</summary>
        ExceptionRefund = 4
    }
}

namespace QuaviNia.XTime.Site.Enum.User
{
    /// <summary>
    /// 资金变动类型
    /// </summary>
    public enum CapitalChanngeType
    {
        /// <summary>佣金</summary>
        Commission = 1
    }
}
