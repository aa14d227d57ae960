/*
 * Drives the payment manager end to end through a ShopHost test host and checks how returns,
 * duplicate payments, refunds and transaction queries leave both the plugin's transaction records
 * and the shop order's payment status. Each test builds its own host, sets the order-creation
 * mode, starts checkouts and changes the fake PAY. side's state before following the return or
 * redirect. Order ids passed as 1, 2, 3 and 4 follow the order in which checkouts were started in
 * that fresh host.
 */
using MelveVo.Plugin.Payments.PayNLPayment;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;
using Xunit;

namespace PayNLPayment.Tests;

/// <summary>The manager's confirm and refund rules and the transaction queries the jobs rest on, through the host.</summary>
[Collection("Host")]
public class ManagerRuleTests
{
    /// <summary>
    /// Finds the plugin transaction whose TguOrderId matches the fake PAY. order behind payUrl,
    /// sends the browser back to the return handler with that transaction's order guid and TGU id,
    /// and returns the transaction's new status with the order's payment status as one tuple for a
    /// single assertion.
    /// </summary>
    private static async Task<(PayNLTransactionStatus, PaymentStatus)> Back(ShopHost host, string payUrl, int orderId)
    {
        var transaction = (await host.Transactions()).Single(t => t.TguOrderId == host.AtPayNL(payUrl).Id);
        await host.Follow(await host.Client.GetAsync($"{PayNLDefaults.ReturnHandlerUrl}?orderGuid={transaction.OrderGuid}&t={transaction.TguOrderId}"));
        // Transactions are read again here because the snapshot taken before the return still
        // holds the old status.
        return ((await host.Transactions()).Single(t => t.Id == transaction.Id).Status, (await host.Order(orderId)).PaymentStatus);
    }

    [Fact]
    public async Task ConfirmPayment_AmountMismatchIsAnError_VerifyIsPending_CancelAfterAuthorizeVoids_StampMismatchIsIgnored()
    {
        using var host = new ShopHost();
        // In BeforePayment mode the shop order exists as soon as checkout starts, so its payment
        // status can be read in every case.
        await host.Settings(CreateOrderMode.BeforePayment);

        var mismatch = await host.StartBeforePayment();
        // With follow: false the payment is made at the fake PAY. side but the return is not
        // processed yet, so PAY.'s data can still be changed first.
        await host.Pay(mismatch, "paid", follow: false);
        // PAY. now reports 100 minor units more than the order, so the manager marks the
        // transaction Error and leaves the order Pending.
        host.AtPayNL(mismatch).Amount += 100;
        Assert.Equal((PayNLTransactionStatus.Error, PaymentStatus.Pending), await Back(host, mismatch, 1));

        var verify = await host.StartBeforePayment();
        // A Verify status at PAY. keeps both the transaction and the order Pending.
        host.AtPayNL(verify).SetStatus(PayNLStatus.Verify, "VERIFY");
        Assert.Equal((PayNLTransactionStatus.Pending, PaymentStatus.Pending), await Back(host, verify, 2));

        var authorized = await host.StartBeforePayment();
        // The authorization is processed first; the later Cancel at PAY. then turns both the
        // transaction and the order to Voided.
        await host.Pay(authorized, "authorized");
        host.AtPayNL(authorized).SetStatus(PayNLStatus.Cancel, "CANCEL");
        Assert.Equal((PayNLTransactionStatus.Voided, PaymentStatus.Voided), await Back(host, authorized, 3));

        var restamped = await host.StartBeforePayment();
        await host.Pay(restamped, "paid", follow: false);
        // A changed extra1 value in PAY.'s stats does not stop confirmation: both still end Paid.
        host.AtPayNL(restamped).Stats!["extra1"] = "other";
        Assert.Equal((PayNLTransactionStatus.Paid, PaymentStatus.Paid), await Back(host, restamped, 4));
    }

    [Fact]
    public async Task ConfirmPayment_LaterPaymentsOfAPaidOrderAreDuplicates_RefundedOrVoided() // by AutoRefundUnusedPayments
    {
        using var host = new ShopHost();
        await host.Settings(CreateOrderMode.BeforePayment, s => s.AutoRefundUnusedPayments = true);
        var first = await host.StartBeforePayment();
        // Each request to the redirect handler for order 1 starts a new PAY. order for the same
        // shop order, giving a second and a third payment URL.
        var (second, _) = await host.Follow(await host.Client.GetAsync($"{PayNLDefaults.RedirectHandlerUrl}?orderId=1"));
        var (third, _) = await host.Follow(await host.Client.GetAsync($"{PayNLDefaults.RedirectHandlerUrl}?orderId=1"));
        Assert.NotEqual(first, second);

        await host.Pay(first, "paid");
        await host.Pay(second, "paid");
        await host.Pay(third, "authorized");

        Assert.Equal(PaymentStatus.Paid, (await host.Order(1)).PaymentStatus);
        // Only the first payment counts for the order; both later ones are marked Refunded on the
        // transactions.
        Assert.Equal([PayNLTransactionStatus.Paid, PayNLTransactionStatus.Refunded, PayNLTransactionStatus.Refunded], (await host.Transactions()).Select(t => t.Status));
        // At PAY. the paid duplicate gets a refund of 1250 minor units, while the authorized one
        // is voided with nothing refunded.
        Assert.Equal((0L, 1250L, 0L, PayNLStatus.Voided), (host.AtPayNL(first).Refunded, host.AtPayNL(second).Refunded, host.AtPayNL(third).Refunded, host.AtPayNL(third).Code));
    }

    [Fact]
    public async Task Return_WhileTheOrderIsBeingConfirmed_ShowsThePendingPage()
    {
        using var host = new ShopHost();
        await host.Settings(CreateOrderMode.BeforePayment);
        // Only the return URL is kept; the return is followed later while the lock below is held.
        var (returnUrl, _) = await host.Pay(await host.StartBeforePayment(), "paid", follow: false);
        var held = new TaskCompletionSource();
        var locker = host.Services.GetRequiredService<Nop.Core.Caching.ILocker>();
        // Takes the same lock the order confirmation uses, keyed by CreateOrderLockKey and the
        // order guid, and keeps it until held completes.
        var holding = locker.PerformActionWithLockAsync($"{PayNLDefaults.CreateOrderLockKey}-{(await host.Order(1)).OrderGuid}", TimeSpan.FromMinutes(1), () => held.Task);

        // The return arrives while the lock is held, so the manager cannot confirm and serves the
        // pending page instead.
        var (_, html) = await host.Follow(await host.Client.GetAsync(returnUrl));
        held.SetResult();
        // Waiting for the lock action lets it finish before the host is disposed.
        await holding;

        Assert.Contains("Your payment is being processed.", html);
    }

    [Fact]
    public async Task Refund_DoubleClickIsOneRefund_MoreThanLeftRefused_UnknownOutcomeBlocks()
    {
        using var host = new ShopHost();
        await host.Settings(CreateOrderMode.BeforePayment);
        var payUrl = await host.StartBeforePayment(2);
        await host.Pay(payUrl, "paid");

        // The first 5.00 partial refund goes through.
        await host.OrderAction(1, "partialrefund", "5.00");
        // The same 5.00 refund again shows no error, and the next assertion proves PAY. refunded
        // only 500 minor units in total.
        Assert.DoesNotContain("Error:", await host.OrderAction(1, "partialrefund", "5.00"));
        Assert.Equal(500L, host.AtPayNL(payUrl).Refunded);

        // Calls RefundAsync directly in a service scope, so the result's Errors can be read
        // instead of the admin page.
        Task<RefundPaymentResult> Refund(decimal amount) => host.Scoped(async p => await p.GetRequiredService<IPayNLPaymentManager>()
            .RefundAsync(new RefundPaymentRequest { Order = await host.Order(1), AmountToRefund = amount, IsPartialRefund = true }));
        // 20.00 is more than the order has left after the 5.00 refund, so the refund is refused.
        Assert.Contains("exceeds the amount still refundable", Assert.Single((await Refund(20.00m)).Errors));

        // Stores a 1.00 refund (100 minor units) whose outcome is Unknown; while such a refund
        // exists, no new refund may be sent.
        await host.Scoped(async p =>
        {
            var transaction = (await host.Transactions()).Single();
            await p.GetRequiredService<IPayNLTransactionService>().InsertRefundAsync(new PayNLRefund
            {
                TransactionId = transaction.Id, OrderId = 1, PayOrderId = transaction.PayOrderId, Amount = 100, CurrencyCode = "EUR",
                AmountPrimary = 1.00m, Status = PayNLRefundStatus.Unknown
            });
            return true;
        });
        Assert.Contains("unknown outcome", Assert.Single((await Refund(2.00m)).Errors));
        // The blocked refund never reached PAY.: the total stays at 500 minor units.
        Assert.Equal(500L, host.AtPayNL(payUrl).Refunded);
    }

    [Fact]
    public async Task TransactionQueries_ReconcileWindowAndReusableAfterPayment()
    {
        using var host = new ShopHost();
        // One fixed now serves both the inserted ages and the query cutoffs, so each window edge
        // is exact.
        var now = DateTime.UtcNow;
        var ids = await host.Scoped(async p =>
        {
            var service = p.GetRequiredService<IPayNLTransactionService>();
            // Inserts a transaction created age before now and returns its generated id; by
            // default it is BeforePayment mode with no order, method 0 and no order attempts.
            async Task<int> Add(PayNLTransactionStatus status, TimeSpan age, int methodId = 0, int attempts = 0,
                CreateOrderMode mode = CreateOrderMode.BeforePayment, int orderId = 0)
            {
                var transaction = new PayNLTransaction
                {
                    StoreId = 1, CustomerId = 1, OrderGuid = Guid.NewGuid(), OrderId = orderId, Mode = mode, Status = status, MethodId = methodId,
                    OrderAttempts = attempts, CartFingerprint = "fp", CurrencyCode = "EUR", CreatedOnUtc = now - age
                };
                await service.InsertTransactionAsync(transaction);
                return transaction.Id;
            }

            return new[]
            {
                await Add(PayNLTransactionStatus.Created, TimeSpan.FromHours(1)),                           // 0 in
                await Add(PayNLTransactionStatus.Created, TimeSpan.FromMinutes(1)),                         // 1 too young
                await Add(PayNLTransactionStatus.Pending, TimeSpan.FromDays(9)),                            // 2 too old
                await Add(PayNLTransactionStatus.Pending, TimeSpan.FromDays(9), PayNLDefaults.BankTransferMethodId), // 3 in: long window
                await Add(PayNLTransactionStatus.Paid, TimeSpan.FromHours(1)),                              // 4 closed
                await Add(PayNLTransactionStatus.OrderFailed, TimeSpan.FromHours(1), attempts: 1),          // 5 in: attempts left
                await Add(PayNLTransactionStatus.OrderFailed, TimeSpan.FromHours(1), attempts: PayNLDefaults.MaxOrderAttempts), // 6 given up
                await Add(PayNLTransactionStatus.Created, TimeSpan.FromMinutes(5), mode: CreateOrderMode.AfterPayment), // 7 reusable
                await Add(PayNLTransactionStatus.Created, TimeSpan.FromMinutes(2), mode: CreateOrderMode.AfterPayment, orderId: 9), // 8 has its order
            };
        });

        var (reconcile, reusable, tooOld) = await host.Scoped(async p =>
        {
            var service = p.GetRequiredService<IPayNLTransactionService>();
            // Reconcile window: normal transactions may be at most ReconcileMaxAgeDays old, bank
            // transfers ReconcileLongMaxAgeDays, and none younger than ReconcileMinAgeMinutes; at
            // most ReconcileBatchSize are returned.
            return (await service.GetTransactionsToReconcileAsync(now.AddDays(-PayNLDefaults.ReconcileMaxAgeDays), now.AddDays(-PayNLDefaults.ReconcileLongMaxAgeDays),
                    now.AddMinutes(-PayNLDefaults.ReconcileMinAgeMinutes), PayNLDefaults.ReconcileBatchSize),
                await service.GetReusableAfterPaymentTransactionAsync(1, 1, "fp", now.AddHours(-1)),
                await service.GetReusableAfterPaymentTransactionAsync(1, 1, "fp", now.AddMinutes(-4)));
        });

        // Ids are sorted before comparing, so the query's own order does not matter; Paid item 4
        // and item 6 at MaxOrderAttempts stay out.
        Assert.Equal(new[] { ids[0], ids[3], ids[5] }, reconcile.Select(t => t.Id).Order());
        Assert.Equal(ids[7], reusable?.Id);
        Assert.Null(tooOld);
    }
}
