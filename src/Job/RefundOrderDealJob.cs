/*
 * Quartz job that submits pending refund orders for one channel to WeChat Pay. Execute reads the
 * JSON in the "JobParam" job data into a RefundOrderDealDto that carries TenantId and ChannelId,
 * and switches to that tenant. RefundOrderDeal then loads that channel's NoProcess refund orders.
 * It hands each one to SingalOrderDeal, which looks up the payment and, for WeChat payments, calls
 * TenPayRefund. A successful refund request moves the record to Refunding, which is the status
 * that RefundOrderResultRequestJob polls for its final result.
 */
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Quartz;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Uow;
using QuaviNia.XTime.Common.ComponentModel;
using QuaviNia.XTime.Helper;
using QuaviNia.XTime.Site.Application;
using QuaviNia.XTime.Site.Enum.Pay;
using QuaviNia.XTime.SportAnalyse.Domain.Shared.Orders.Dtos;
using QuaviNia.XTime.SportAnalyse.Tasks.Dtos;
using QuaviNia.XTime.Wechat.Tenpay;
using QuaviNia.XTime.Wechat.Tenpay.Tenpay.Admin.Dto;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Job
{
    /// <summary>
    /// Prevents overlapping runs of the same job key, so a refund order cannot be submitted twice
    /// by parallel runs.
    /// </summary>
    [DisallowConcurrentExecution]
    [Remark(Description = "支付-微信支付退款订单处理")]
    public class RefundOrderDealJob : IJob
    {
        #region constructor

        private readonly Microsoft.Extensions.Logging.ILogger<RefundOrderDealJob> _logger;
        private readonly ICurrentTenant _currentTenant;
        private readonly UnitOfWorkManager _unitOfWorkManager;
        private readonly Site.Payment.IRefundOrdersRepository _refundOrdersRepository;
        private readonly Site.Application.IPaymentsRepository _paymentsRepository;
        private readonly IPayAdminAppService _payAdminAppService;
        public RefundOrderDealJob(Microsoft.Extensions.Logging.ILogger<RefundOrderDealJob> logger, ICurrentTenant currentTenant,
            UnitOfWorkManager unitOfWorkManager,
            Site.Payment.IRefundOrdersRepository refundOrdersRepository,
            Site.Application.IPaymentsRepository paymentsRepository,
            QuaviNia.XTime.Wechat.Tenpay.IPayAdminAppService payAdminAppService)
        {
            _logger = logger;
            _currentTenant = currentTenant;
            _unitOfWorkManager = unitOfWorkManager;
            _refundOrdersRepository = refundOrdersRepository;
            _paymentsRepository = paymentsRepository;
            _payAdminAppService = payAdminAppService;
        }
        #endregion
        #region method



        private readonly XTime.Helper.RegexHelper _regexHelper = new XTime.Helper.RegexHelper();
        private readonly Common.Helper.Net.HtmlHelper _htmlHelper = new Common.Helper.Net.HtmlHelper();

        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                _logger.LogInformation("-----支付-退款订单处理开始！");

                var jobParam = context.JobDetail.JobDataMap["JobParam"].ToString();
                RefundOrderDealDto args = new RefundOrderDealDto();
                // An empty parameter keeps the default-constructed args and their default TenantId
                // and ChannelId.
                if (!string.IsNullOrEmpty(jobParam))
                {
                    args = JsonHelper.Deserialize<RefundOrderDealDto>(jobParam);
                }


                // The tenant must be switched before RefundOrderDeal so that its repository
                // queries see this tenant's records.
                _currentTenant.Change(args.TenantId);
                await RefundOrderDeal(args);

                _logger.LogInformation("-----支付-退款订单处理结束！");
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"-----支付-退款订单处理错误！");
            }

            await Task.CompletedTask;
        }


        public async Task RefundOrderDeal(RefundOrderDealDto args)
        {
            try
            {
                // The second argument asks for a new unit of work around the whole batch.
                using (var uow = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(), true))
                {

                    // Only unprocessed refunds for the channel given in the job parameter are
                    // selected.
                    var refundOrders = await _refundOrdersRepository.GetListAsync(x => x.Status == RefundStatus.NoProcess && x.ChannelId == args.ChannelId);
                    if (refundOrders.Any())
                    {
                        foreach (var order in refundOrders)
                        {
                            // Orders are handled one after another. An exception from one order
                            // goes to the catch below and skips the rest until the next run.
                            await SingalOrderDeal(order);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogError(e, "-----合单状态处理异常！");
            }
        }

        public async Task SingalOrderDeal(Site.Payment.RefundOrders order)
        {

            // With no matching payment the refund is skipped and stays NoProcess, so the next run
            // tries it again.
            var payment = await _paymentsRepository.FirstOrDefaultAsync(x => x.Id == order.PaymentId);
            if (payment == null)
            {
                return;
            }
            switch (payment.Type)
            {
                case PayType.WechatPay:
                    {
                        //微信支付
                        await TenPayRefund(order); break;
                    }
                // Alipay and any other payment type leave the record unchanged as NoProcess.
                case PayType.AlipayPay: { break; }
                default:
                    { break; }
            }
        }

        [UnitOfWork]
        public async Task TenPayRefund(Site.Payment.RefundOrders orders)
        {
            // Sends the refund order's numbers and amounts to the WeChat Pay admin service with
            // NotifyUrl empty. The outcome is read later by the result-query job.
            var result = await _payAdminAppService.CreateRefunds(new RefundOrderRequestDto()
            {
                NotifyUrl = string.Empty,
                OutRefundNumber = orders.OutRefundNumber,
                OutTradeNumber = orders.OutTradeNumber,
                PaymentId = orders.PaymentId,
                Reason = orders.Reason,
                Refund = orders.Refund,
                Total = orders.Total,
                TransactionId = orders.TransactionId
            });
            // Only a successful request moves the record to Refunding. On failure it stays
            // NoProcess and is submitted again on the next run.
            if (result.IsSuccessful())
            {
                orders.SetStatus(RefundStatus.Refunding);
                await _refundOrdersRepository.UpdateAsync(orders, true);


            }


        }
        #endregion
    }
}
