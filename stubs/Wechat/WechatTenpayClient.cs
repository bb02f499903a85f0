// Stand-in for SKIT.FlurlHttpClient.Wechat.TenpayV3 (the WeChat Pay API v3 client; no registry serves it here).
// WeChat Pay is a billing service: it is not rebuilt and there is no server. Every call answers "not successful"
// unless a test has set WechatTenpayClient.Answer; the last request sent is kept in WechatTenpayClient.LastRequest.
namespace SKIT.FlurlHttpClient.Wechat.TenpayV3
{
    public class WechatTenpayClientOptions
    {
        public string MerchantId { get; set; }
    }

    /// <summary>The answer a test sets for the calls that follow (null: WeChat Pay is not available).</summary>
    public record WechatTenpayAnswer(bool Successful, string Status = null, string ErrorMessage = null);

    public abstract class WechatTenpayResponse
    {
        public int RawStatus { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsSuccessful() => RawStatus >= 200 && RawStatus < 300;
    }

    public class CreateRefundDomesticRefundRequest
    {
        public string OutTradeNumber { get; set; }
        public string TransactionId { get; set; }
        public string OutRefundNumber { get; set; }
        public string Reason { get; set; }
        public string NotifyUrl { get; set; }
        public int Refund { get; set; }
        public int Total { get; set; }
    }

    public class CreateRefundDomesticRefundResponse : WechatTenpayResponse
    {
        public string OutRefundNumber { get; set; }
        public string Status { get; set; }
    }

    public class GetRefundDomesticRefundByOutRefundNumberRequest
    {
        public string OutRefundNumber { get; set; }
    }

    public class GetRefundDomesticRefundByOutRefundNumberResponse : WechatTenpayResponse
    {
        public string OutRefundNumber { get; set; }
        public string Status { get; set; }
    }

    public class WechatTenpayClient(WechatTenpayClientOptions options)
    {
        public static WechatTenpayAnswer Answer { get; set; }
        public static object LastRequest { get; private set; }

        public WechatTenpayClientOptions Options { get; } = options;

        public Task<CreateRefundDomesticRefundResponse> ExecuteCreateRefundDomesticRefundAsync(CreateRefundDomesticRefundRequest request, CancellationToken cancellationToken = default)
            => Task.FromResult(Reply(request, new CreateRefundDomesticRefundResponse { OutRefundNumber = request.OutRefundNumber }, (r, s) => r.Status = s));

        public Task<GetRefundDomesticRefundByOutRefundNumberResponse> ExecuteGetRefundDomesticRefundByOutRefundNumberAsync(GetRefundDomesticRefundByOutRefundNumberRequest request, CancellationToken cancellationToken = default)
            => Task.FromResult(Reply(request, new GetRefundDomesticRefundByOutRefundNumberResponse { OutRefundNumber = request.OutRefundNumber }, (r, s) => r.Status = s));

        private static T Reply<T>(object request, T response, Action<T, string> setStatus) where T : WechatTenpayResponse
        {
            LastRequest = request;
            var answer = Answer ?? new WechatTenpayAnswer(false, null, "stand-in: WeChat Pay is not available");
            response.RawStatus = answer.Successful ? 200 : 503;
            response.ErrorMessage = answer.ErrorMessage;
            setStatus(response, answer.Status);
            return response;
        }
    }
}
