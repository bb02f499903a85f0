/*
 * Issues WeChat Pay domestic refunds and looks up a refund by its merchant refund number, using
 * the payment configuration named by PaymentId. Both methods first call GetClientAsync, which
 * loads that payment record through IPaymentsRepository and builds a WechatTenpayClient for its
 * MerchantId. They then copy the DTO fields into the matching SKIT request and return the
 * library's response unchanged.
 */
using System;
using System.Threading.Tasks;
using SKIT.FlurlHttpClient.Wechat.TenpayV3;
using Volo.Abp.Application.Services;
using QuaviNia.XTime.Site.Application;
using QuaviNia.XTime.Wechat.Tenpay.Tenpay.Admin.Dto;

namespace QuaviNia.XTime.Wechat.Tenpay.Tenpay.Admin.Dto
{
    /// <summary>
    /// 微信支付退款申请(金额单位：分)
    /// </summary>
    public class RefundOrderRequestDto
    {
        public Guid PaymentId { get; set; }
        /// <summary>
        /// GetRefundByRefundNo later takes this merchant refund number to look up the same refund.
        /// </summary>
        public string OutRefundNumber { get; set; }
        public string OutTradeNumber { get; set; }
        public string TransactionId { get; set; }
        public string Reason { get; set; }
        public string NotifyUrl { get; set; }
        /// <summary>
        /// Refund and Total are whole fen, so 12.50 yuan is sent as 1250.
        /// </summary>
        public int Refund { get; set; }
        public int Total { get; set; }
    }

    /// <summary>
    /// 按商户退款单号查询退款
    /// </summary>
    public class GetRefundOrderByRefundNoRequestDto
    {
        public Guid PaymentId { get; set; }
        public string OutRefundNumber { get; set; }
    }
}

namespace QuaviNia.XTime.Wechat.Tenpay
{
    public interface IPayAdminAppService : IApplicationService
    {
        Task<CreateRefundDomesticRefundResponse> CreateRefunds(RefundOrderRequestDto input);

        Task<GetRefundDomesticRefundByOutRefundNumberResponse> GetRefundByRefundNo(GetRefundOrderByRefundNoRequestDto input);
    }

    /// <summary>
    /// 微信支付：按支付配置(商户号)创建客户端并发送退款请求
    /// </summary>
    public class PayAdminAppService : ApplicationService, IPayAdminAppService
    {
        private readonly IPaymentsRepository _paymentsRepository;

        public PayAdminAppService(IPaymentsRepository paymentsRepository)
        {
            _paymentsRepository = paymentsRepository;
        }

        public async Task<CreateRefundDomesticRefundResponse> CreateRefunds(RefundOrderRequestDto input)
        {
            // A missing payment record produces a response carrying only an ErrorMessage, not an
            // exception, so callers must check ErrorMessage.
            var client = await GetClientAsync(input.PaymentId);
            if (client == null)
            {
                return new CreateRefundDomesticRefundResponse { ErrorMessage = $"支付配置:{input.PaymentId}不存在" };
            }

            return await client.ExecuteCreateRefundDomesticRefundAsync(new CreateRefundDomesticRefundRequest
            {
                OutTradeNumber = input.OutTradeNumber,
                TransactionId = input.TransactionId,
                OutRefundNumber = input.OutRefundNumber,
                Reason = input.Reason,
                NotifyUrl = input.NotifyUrl,
                Refund = input.Refund,
                Total = input.Total
            });
        }

        public async Task<GetRefundDomesticRefundByOutRefundNumberResponse> GetRefundByRefundNo(GetRefundOrderByRefundNoRequestDto input)
        {
            var client = await GetClientAsync(input.PaymentId);
            if (client == null)
            {
                return new GetRefundDomesticRefundByOutRefundNumberResponse { ErrorMessage = $"支付配置:{input.PaymentId}不存在" };
            }

            return await client.ExecuteGetRefundDomesticRefundByOutRefundNumberAsync(new GetRefundDomesticRefundByOutRefundNumberRequest
            {
                OutRefundNumber = input.OutRefundNumber
            });
        }

        private async Task<WechatTenpayClient> GetClientAsync(Guid paymentId)
        {
            var payment = await _paymentsRepository.FirstOrDefaultAsync(x => x.Id == paymentId);
            // A new client is built on every call from the record's MerchantId, and no client is
            // kept between calls.
            return payment == null ? null : new WechatTenpayClient(new WechatTenpayClientOptions { MerchantId = payment.MerchantId });
        }
    }
}
