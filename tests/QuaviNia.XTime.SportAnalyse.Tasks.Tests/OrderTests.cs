/*
 * Exercises the order and refund jobs against a JobHost with seeded rows: each test builds
 * entities through the Order and Refund helpers, seeds them, runs one job and reads the rows back.
 * WeChat Pay calls go through WechatTenpayClient. Its static Answer decides the reply to a
 * request, and its LastRequest keeps the last request sent. WithAnswer sets Answer for one run and
 * clears it afterwards. Because Answer is static and shared, these tests rely on the assembly
 * attribute in StartTests.cs that turns off parallel test runs.
 */
using QuaviNia.XTime.SportAnalyse.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using QuaviNia.XTime.Site.Application;
using QuaviNia.XTime.Site.Enum.Pay;
using QuaviNia.XTime.Site.Enum.User;
using QuaviNia.XTime.Site.Payment;
using QuaviNia.XTime.Site.User;
using QuaviNia.XTime.SportAnalyse.Domain.Shared.Orders.Dtos;
using QuaviNia.XTime.SportAnalyse.Enum;
using QuaviNia.XTime.SportAnalyse.Order;
using QuaviNia.XTime.SportAnalyse.Sport.Admin;
using QuaviNia.XTime.SportAnalyse.Tasks.Job;
using SKIT.FlurlHttpClient.Wechat.TenpayV3;
using Xunit;

namespace QuaviNia.XTime.SportAnalyse.Tasks.Tests
{
    public class OrderTests
    {
        /// <summary>
        /// A channel that no job parameter names, so refund rows carrying it must stay as seeded.
        /// </summary>
        private static readonly Guid OtherChannel = Guid.NewGuid();
        private static readonly Guid User1 = Guid.NewGuid(), User2 = Guid.NewGuid();
        /// <summary>
        /// Job parameter JSON naming the tenant and the seeded channel; the refund jobs act only on
        /// rows of this channel, which is why r3 keeps its status.
        /// </summary>
        private static readonly string RefundParam = $"{{\"TenantId\":\"{JobHost.TenantId}\",\"ChannelId\":\"{Seed.ChannelId}\"}}";

        /// <summary>
        /// Both money arguments get the same amount. minutesAgo backdates CreationTime, so 31 puts
        /// o1 past the job's payment timeout while 5 keeps o2 waiting.
        /// </summary>
        private static Orders Order(string no, decimal money, OrderStatus status, int minutesAgo = 0, string inviter = null, string promotion = null, string matchId = null)
        {
            var order = new Orders(Guid.NewGuid(), no, Seed.ChannelId, Seed.SiteId, Guid.NewGuid(), "vip", 1, money, money, matchId, inviter, promotion);
            order.SetStatus(status);
            order.CreationTime = DateTime.Now.AddMinutes(-minutesAgo);
            return order;
        }

        /// <summary>
        /// Derives the trade and transaction numbers from no, so "r1" yields "Tr1" and "wxr1", the
        /// values the sent refund request is checked against.
        /// </summary>
        private static RefundOrders Refund(string no, Payments payment, RefundStatus status, Guid? channel = null)
        {
            var refund = new RefundOrders(Guid.NewGuid(), channel ?? Seed.ChannelId, payment.Id, Guid.NewGuid(), no, "T" + no, "退款", 1234, 1234, "wx" + no);
            refund.SetStatus(status);
            return refund;
        }

        /// <summary>
        /// The finally block clears Answer even when run throws, so no later test sees this test's
        /// reply.
        /// </summary>
        private static async Task<T> WithAnswer<T>(WechatTenpayAnswer answer, Func<Task<T>> run)
        {
            WechatTenpayClient.Answer = answer;
            try { return await run(); }
            finally { WechatTenpayClient.Answer = null; }
        }

        [Fact]
        public async Task OrderDealJob_times_out_old_unpaid_orders_and_pays_commissions_once()
        {
            // o3 paid 100 with two codes held by User1 and User2, so each earns a tenth, 10. o4 is
            // already distributed and must earn nothing.
            await using var host = await JobHost.CreateAsync();
            var old = Order("o1", 10, OrderStatus.NoPay, 31);
            var fresh = Order("o2", 10, OrderStatus.NoPay, 5);
            var done = Order("o3", 100, OrderStatus.Complete, 60, "INV1", "PRO2");
            var handled = Order("o4", 50, OrderStatus.Complete, 60, "INV1");
            // Without this mark User1 would also earn a tenth of o4's 50 and end with 15 instead
            // of 10.
            handled.SetDistributionStatus(OrderDistributionStatus.Distribution);
            await host.SeedAsync(old, fresh, done, handled, new UserPromotionCodes(Guid.NewGuid(), User1, "INV1"), new UserPromotionCodes(Guid.NewGuid(), User2, "PRO2"));

            await host.RunJobAsync<OrderDealJob>();

            var orders = (await host.ListAsync<Orders>()).ToDictionary(x => x.No);
            Assert.Equal((OrderStatus.PayTimeOut, OrderStatus.NoPay), (orders["o1"].Status, orders["o2"].Status));
            Assert.Equal(OrderDistributionStatus.Distribution, orders["o3"].DistributionStatus);
            // Ordering by a bool key puts User1 (false) before User2 (true), giving a fixed order
            // to compare against.
            var accounts = (await host.ListAsync<UserCapitalAccounts>()).OrderBy(x => x.UserId == User2).Select(x => (x.UserId, x.WithdrawalCapital));
            Assert.Equal(new[] { (User1, 10m), (User2, 10m) }, accounts);
            // Every capital record must belong to o3, so the skipped o4 wrote none.
            Assert.All(await host.ListAsync<UserCapitalAccountRecords>(), x => Assert.Equal(("o3", CapitalChanngeType.Commission), (x.No, x.Type)));
        }

        /// <summary>
        /// Each code holder gets a tenth of the paid amount cut down to the cent: 99.99 gives 9.99,
        /// not 10.00. INV1 and INV1B both belong to User1, so only one distinct user is paid.
        /// </summary>
        [Theory]
        [InlineData("INV1", "PRO2", 99.99, 2, 9.99)] // each code's user, cut to the cent
        [InlineData("INV1", "INV1B", 100, 1, 10)]    // two codes of one user: one share
        [InlineData("NONE", null, 100, 0, 0)]        // a code nobody holds
        [InlineData("INV1", null, 0, 0, 0)]          // nothing paid
        public async Task Commission_goes_to_the_users_holding_the_order_codes(string inviter, string promotion, double paid, int users, double each)
        {
            await using var host = await JobHost.CreateAsync();
            await host.SeedAsync(new UserPromotionCodes(Guid.NewGuid(), User1, "INV1"), new UserPromotionCodes(Guid.NewGuid(), User1, "INV1B"), new UserPromotionCodes(Guid.NewGuid(), User2, "PRO2"));
            // The admin service is called directly in a scope, with no job run. paid arrives as
            // double because attribute arguments cannot be decimal constants.
            var result = await host.InScopeAsync(sp => sp.GetRequiredService<IOrdersAdminAppService>()
                .GetVipCardOrderDistributionAsync(new OrdersCommisionDto { InviterCode = inviter, PromotionCode = promotion, TotalPayMoney = (decimal)paid }));
            Assert.Equal(users, result.Select(x => x.UserId).Distinct().Count());
            Assert.All(result, x => Assert.Equal((decimal)each, x.Commission));
        }

        [Theory]
        [InlineData(true, RefundStatus.Refunding)]
        [InlineData(false, RefundStatus.NoProcess)] // a real run: the billing stand-in refuses
        public async Task RefundOrderDealJob_sends_the_channels_wechat_refunds(bool accepted, RefundStatus expected)
        {
            // Only r1 qualifies: r2 was paid by Alipay, r3 belongs to OtherChannel and r4 is
            // already Refunding. With no answer set, the request fails and r1 stays NoProcess.
            await using var host = await JobHost.CreateAsync();
            var wechat = new Payments(Guid.NewGuid(), PayType.WechatPay, "m1");
            var alipay = new Payments(Guid.NewGuid(), PayType.AlipayPay, "m2");
            await host.SeedAsync(wechat, alipay, Refund("r1", wechat, RefundStatus.NoProcess), Refund("r2", alipay, RefundStatus.NoProcess),
                Refund("r3", wechat, RefundStatus.NoProcess, OtherChannel), Refund("r4", wechat, RefundStatus.Refunding));

            var rows = await WithAnswer(accepted ? new WechatTenpayAnswer(true) : null, async () =>
            {
                await host.RunJobAsync<RefundOrderDealJob>(RefundParam);
                return await host.ListAsync<RefundOrders>();
            });

            // Ordering by OutRefundNumber lines the rows up as r1 to r4.
            Assert.Equal(new[] { expected, RefundStatus.NoProcess, RefundStatus.NoProcess, RefundStatus.Refunding },
                rows.OrderBy(x => x.OutRefundNumber).Select(x => x.Status));
            // The request is built and recorded in both cases, accepted or refused, and since r1
            // is the only candidate it must be r1's.
            var sent = Assert.IsType<CreateRefundDomesticRefundRequest>(WechatTenpayClient.LastRequest);
            Assert.Equal(("r1", "Tr1", "wxr1", 1234, 1234), (sent.OutRefundNumber, sent.OutTradeNumber, sent.TransactionId, sent.Refund, sent.Total));
        }

        /// <summary>
        /// SUCCESS becomes AlreadyRefund, REFUNDCLOSE becomes RefundClose and CHANGE becomes
        /// ExceptionRefund, and the answer's remark is kept on r1. PROCESSING and a failed call
        /// leave r1 Refunding.
        /// </summary>
        [Theory]
        [InlineData(false, null, RefundStatus.Refunding, null)] // a real run: the billing stand-in refuses
        [InlineData(true, "SUCCESS", RefundStatus.AlreadyRefund, null)]
        [InlineData(true, "REFUNDCLOSE", RefundStatus.RefundClose, "closed")]
        [InlineData(true, "CHANGE", RefundStatus.ExceptionRefund, "abnormal")]
        [InlineData(true, "PROCESSING", RefundStatus.Refunding, null)]
        public async Task RefundOrderResultRequestJob_maps_the_wechat_refund_status(bool successful, string status, RefundStatus expected, string remark)
        {
            // Only Refunding rows of the parameter's channel are queried, so r2 (NoProcess) and r3
            // (other channel) keep their status and a null remark.
            await using var host = await JobHost.CreateAsync();
            var wechat = new Payments(Guid.NewGuid(), PayType.WechatPay, "m1");
            await host.SeedAsync(wechat, Refund("r1", wechat, RefundStatus.Refunding), Refund("r2", wechat, RefundStatus.NoProcess),
                Refund("r3", wechat, RefundStatus.Refunding, OtherChannel));

            var rows = await WithAnswer(new WechatTenpayAnswer(successful, status, remark), async () =>
            {
                await host.RunJobAsync<RefundOrderResultRequestJob>(RefundParam);
                return await host.ListAsync<RefundOrders>();
            });

            Assert.Equal(new[] { (expected, remark), (RefundStatus.NoProcess, null), (RefundStatus.Refunding, null) },
                rows.OrderBy(x => x.OutRefundNumber).Select(x => (x.Status, x.Remark)));
        }

        [Fact]
        public async Task RefundMultyDataMatchOrderDealJob_refunds_won_orders_of_the_days_wrong_picks()
        {
            // wrong ends 0-1 and right ends 2-0, both on the parameter's day. nextDay has the same
            // losing result one day later.
            await using var host = await JobHost.CreateAsync();
            var section = await Seed.SectionAsync(host);
            var wrong = await Seed.MatchAsync(host, section, "o7a", 202612101930, MatcheStatus.完场, 0, 1);
            var right = await Seed.MatchAsync(host, section, "o7b", 202612102000, MatcheStatus.完场, 2, 0);
            var nextDay = await Seed.MatchAsync(host, section, "o7c", 202612111930, MatcheStatus.完场, 0, 1);
            // EuropeOdds summary data choosing 胜 for the home side, stored on every match, so only
            // the 0-1 matches make it a wrong pick.
            const string pickHome = "[{\"CompanyId\":\"00000000-0000-0000-0000-000000000001\",\"R\":null,\"D\":[[\"胜\",\"1.80\",1,0,3],[\"平\",\"3.40\",0,0,0],[\"负\",\"4.20\",0,0,0]]}]";
            await host.InScopeAsync(async sp =>
            {
                foreach (var match in new[] { wrong, right, nextDay })
                    await sp.GetRequiredService<IMatchSummaryDataMultyAdminAppService>().UpdateAsync(match.Id, PlayType.EuropeOdds, pickHome);
            });
            var wechat = new Payments(Guid.NewGuid(), PayType.WechatPay, "m1");
            // Only a qualifies for a new refund. b is not a won order, c's pick was right, d is on
            // another day, and e already has a refund.
            var orders = new[] { ("a", wrong, OrderStatus.HaveWin), ("b", wrong, OrderStatus.Complete), ("c", right, OrderStatus.HaveWin), ("d", nextDay, OrderStatus.HaveWin), ("e", wrong, OrderStatus.HaveWin) }
                .Select(x => Order(x.Item1, 12.34m, x.Item3, matchId: x.Item2.Id.ToString())).ToList();
            // An existing refund for order e; the job must not add a second one.
            var handled = new RefundOrders(Guid.NewGuid(), Seed.ChannelId, wechat.Id, orders[4].Id, "e", null, "退款", 1234, 1234, "wxe");
            await host.InScopeAsync(async sp =>
            {
                var db = sp.GetRequiredService<SportAnalyseDbContext>();
                db.AddRange([wechat, handled, .. orders]);
                // paid through WeChat: the payment and transaction the refund copies
                orders.ForEach(x => (db.Entry(x).Property(nameof(Orders.PaymentId)).CurrentValue, db.Entry(x).Property(nameof(Orders.TransactionId)).CurrentValue) = (wechat.Id, "wx" + x.No));
                await db.SaveChangesAsync();
            });

            // The Date covers wrong and right only; nextDay falls on the following day.
            await host.RunJobAsync<RefundMultyDataMatchOrderDealJob>($"{{\"TenantId\":\"{JobHost.TenantId}\",\"SportId\":\"{Seed.FootballId}\",\"Date\":\"2026-12-10\"}}");

            var refunds = (await host.ListAsync<RefundOrders>()).OrderBy(x => x.OutRefundNumber).ToList();
            Assert.Equal(new[] { "a", "e" }, refunds.Select(x => x.OutRefundNumber));
            // The order paid 12.34, and the refund and total come out as 1234, the amount in
            // hundredths.
            Assert.Equal((RefundStatus.NoProcess, orders[0].Id, wechat.Id, 1234, 1234, "wxa"), (refunds[0].Status, refunds[0].OrderId, refunds[0].PaymentId, refunds[0].Refund, refunds[0].Total, refunds[0].TransactionId));
        }
    }
}
