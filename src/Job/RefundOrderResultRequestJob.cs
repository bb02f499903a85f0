/*
 * Quartz job that checks with WeChat Pay on refunds already submitted, meaning those in Refunding
 * status, and records how each one ended. It reads tenant and channel from the "JobParam" JSON and
 * switches tenant the same way RefundOrderDealJob does. RefundOrderDeal selects Refunding records
 * for that channel and sends each one through SingalOrderDeal. For WeChat payments, TenPayRefund
 * queries the refund by its number and maps the returned status string to a final RefundStatus
 * with a remark. Records left in Refunding are checked again on later runs.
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
    /// No two runs of this job key overlap, so a refund's status is never updated by two runs at
    /// the same time.
    /// </summary>
    [DisallowConcurrentExecution]
    [Remark(Description = "支付-微信支付退款订单结果查询")]
    public class RefundOrderResultRequestJob : IJob
    {
        #region constructor

        private readonly Microsoft.Extensions.Logging.ILogger<RefundOrderResultRequestJob> _logger;
        private readonly ICurrentTenant _currentTenant;
        private readonly UnitOfWorkManager _unitOfWorkManager;
        private readonly Site.Payment.IRefundOrdersRepository _refundOrdersRepository;
        private readonly Site.Application.IPaymentsRepository _paymentsRepository;
        private readonly IPayAdminAppService _payAdminAppService;
        public RefundOrderResultRequestJob(Microsoft.Extensions.Logging.ILogger<RefundOrderResultRequestJob> logger, ICurrentTenant currentTenant,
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
        private readonly  Common.Helper.Net.HtmlHelper _htmlHelper = new Common.Helper.Net.HtmlHelper();
        public async Task Execute(IJobExecutionContext context)
        {
            try
            {
                _logger.LogInformation("-----支付-微信支付退款订单结果查询开始！");
                var jobParam = context.JobDetail.JobDataMap["JobParam"].ToString();
                RefundOrderDealDto args = new RefundOrderDealDto();
                // When the parameter is empty the default args are used, including a default
                // TenantId and ChannelId.
                if (!string.IsNullOrEmpty(jobParam))
                {
                    args = JsonHelper.Deserialize<RefundOrderDealDto>(jobParam);
                }

                // Sets the tenant before the queries so that they read this tenant's refund and
                // payment records.
                _currentTenant.Change(args.TenantId);
                await RefundOrderDeal(args);

                _logger.LogInformation("-----支付-微信支付退款订单结果查询结束！");
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"-----支付-微信支付退款订单结果查询错误！");
            }

            await Task.CompletedTask;
        }


        public async Task RefundOrderDeal(RefundOrderDealDto args)
        {
            try
            {
                using (var uow = _unitOfWorkManager.Begin(new AbpUnitOfWorkOptions(), true))
                {

                    // Picks only refunds that RefundOrderDealJob has already submitted, meaning
                    // status Refunding, for this channel.
                    var refundOrders = await _refundOrdersRepository.GetListAsync(x => x.Status == RefundStatus.Refunding&&x.ChannelId==args.ChannelId);
                    if (refundOrders.Any())
                    {
                        foreach (var order in refundOrders)
                        {
                            // Processed in sequence. An exception ends the batch in the catch
                            // below, and the remaining orders wait for the next run.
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

            // A refund without a matching payment is skipped and stays Refunding.
            var payment = await _paymentsRepository.FirstOrDefaultAsync(x => x.Id == order.PaymentId);
            if (payment==null) 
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
                // Non-WeChat payment types are not queried and keep their current status.
                case PayType.AlipayPay: { break; }
                default:
                    { break; }
            }
        }

        [UnitOfWork]
        public async Task TenPayRefund(Site.Payment.RefundOrders orders)
        {
            // The refund is looked up by the merchant refund number together with the payment it
            // belongs to.
            var result=await _payAdminAppService.GetRefundByRefundNo(new GetRefundOrderByRefundNoRequestDto() 
            {
                 OutRefundNumber=orders.OutRefundNumber,
                 PaymentId=orders.PaymentId
            });
            // If the query itself fails, nothing is changed and the refund is checked again next
            // run.
            if (result.IsSuccessful())
            {
                //退款正常返回： PROCESYSSING | SUCCESS  | REFUNDCLOSE
                //退款异常返回：CHANGE：退款异常退款，原因详见[退款状态说明]
                switch (result.Status)
                {
                    // SUCCESS is final. Moving to AlreadyRefund takes the record out of the
                    // Refunding set, so it is not polled again.
                    case "SUCCESS":
                        {
                            orders.SetStatus(RefundStatus.AlreadyRefund);
                            await _refundOrdersRepository.UpdateAsync(orders, true);break;
                        }
                    case "REFUNDCLOSE":
                        {
                            orders.SetStatus(RefundStatus.RefundClose);
                            // The service's ErrorMessage is saved as the remark, so the reason for
                            // the closed refund stays with the record.
                            orders.SetRemark(result.ErrorMessage);
                            await _refundOrdersRepository.UpdateAsync(orders, true); break;
                        }
                    // CHANGE marks the refund as ExceptionRefund and also keeps the returned
                    // message as its remark.
                    case "CHANGE":
                        {
                            orders.SetStatus(RefundStatus.ExceptionRefund);
                            orders.SetRemark(result.ErrorMessage);
                            await _refundOrdersRepository.UpdateAsync(orders, true); break;
                        }

                    // Matched exactly as written. This case, like any status string not listed
                    // here, leaves the record in Refunding so later runs query it again.
                    case "PROCESYSSING":
                        {break; }

                }
               

            }
           
          
        }
        #endregion
    }
}
