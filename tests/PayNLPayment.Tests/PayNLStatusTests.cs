/*
 * Pins how PayNLStatus sorts numeric status codes into classes and how it matches refund and
 * chargeback action strings.
 */
using MelveVo.Plugin.Payments.PayNLPayment.Services;
using Xunit;

namespace PayNLPayment.Tests;

public class PayNLStatusTests
{
    [Fact]
    public void StatusCodes_FallIntoOneClassEach()
    {
        // Builds one letter for each predicate that holds. A code in two classes would show two
        // letters, and a code in none would leave an empty slot in the joined string.
        string Class(int c) => string.Concat(
            PayNLStatus.IsPaid(c) ? "P" : "", PayNLStatus.IsAuthorized(c) ? "A" : "", PayNLStatus.IsVerify(c) ? "V" : "",
            PayNLStatus.IsPendingConfirmed(c) ? "C" : "", PayNLStatus.IsAfterPaid(c) ? "R" : "", PayNLStatus.IsCheckAmount(c) ? "M" : "",
            PayNLStatus.IsCancelled(c) ? "X" : "", PayNLStatus.IsOpen(c) ? "O" : "");

        var codes = new[] { 100, 98, 97, 95, 85, 20, 0, -51, -60, -61, -63, -64, -70, -71, -72, -80, -81, -82, -90 };
        Assert.Equal("P C A A V O O M X X X X R R R X R R X", string.Join(" ", codes.Select(Class)));
        // Only the codes from 85 up are asserted to count as started.
        Assert.All(new[] { 100, 98, 97, 95, 85 }, c => Assert.True(PayNLStatus.IsStarted(c)));
    }

    [Fact]
    public void RefundActions_AreReceivedInProgressOrFailed()
    {
        Assert.True(PayNLStatus.IsRefundReceived("Refund:Received"));
        Assert.True(PayNLStatus.IsRefundInProgress("refund:add") && PayNLStatus.IsRefundInProgress("refund:send"));
        Assert.True(PayNLStatus.IsRefundFailed("refund:declined") && PayNLStatus.IsRefundFailed("refund:reversed") && PayNLStatus.IsRefundFailed("refund:storno"));
        // Matching ignores case, as Refund:Received above shows, and a null action matches
        // nothing.
        Assert.False(PayNLStatus.IsRefundReceived("refund:send") || PayNLStatus.IsRefundFailed("refund:received") || PayNLStatus.IsRefundInProgress(null));
        Assert.True(PayNLStatus.IsChargebackAction("chargeback:new"));
    }
}
