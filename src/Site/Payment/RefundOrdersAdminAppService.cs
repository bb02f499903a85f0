/*
 * Records a refund request as a new unprocessed RefundOrders row, at most one per order. The input
 * carries everything except the out trade number, which is left null.
 */
using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using QuaviNia.XTime.Site.Payment.Admin.Dtos;

namespace QuaviNia.XTime.Site.Payment.Admin.Dtos
{
    public class RefundOrdersCreateDto
    {
        public Guid ChannelId { get; set; }
        public Guid OrderId { get; set; }
        public Guid PaymentId { get; set; }
        public string OutRefundNumber { get; set; }
        public string Reason { get; set; }
        public int Refund { get; set; }
        public int Total { get; set; }
        public string TransactionId { get; set; }
    }
}

namespace QuaviNia.XTime.Site.Payment
{
    public interface IRefundOrdersAdminAppService : IApplicationService
    {
        Task CreateAsync(RefundOrdersCreateDto input);
    }

    public class RefundOrdersAdminAppService : ApplicationService, IRefundOrdersAdminAppService
    {
        private readonly IRefundOrdersRepository _refundOrdersRepository;

        public RefundOrdersAdminAppService(IRefundOrdersRepository refundOrdersRepository)
        {
            _refundOrdersRepository = refundOrdersRepository;
        }

        /// <summary>
        /// 创建未处理的退款订单；同一订单只建一次退款
        /// </summary>
        public async Task CreateAsync(RefundOrdersCreateDto input)
        {
            // Any existing refund for the order blocks a new one whatever its status, and the call
            // returns without error. ABP's soft-delete filter hides deleted rows, so a deleted
            // refund no longer blocks a new one.
            if (await _refundOrdersRepository.FirstOrDefaultAsync(x => x.OrderId == input.OrderId) != null)
            {
                return;
            }

            // autoSave true writes the row at once, so a later duplicate check for the same order
            // finds it.
            await _refundOrdersRepository.InsertAsync(new RefundOrders(Guid.NewGuid(), input.ChannelId, input.PaymentId, input.OrderId,
                input.OutRefundNumber, null, input.Reason, input.Refund, input.Total, input.TransactionId), true);
        }
    }
}
