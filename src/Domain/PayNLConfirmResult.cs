using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.PayNLPayment.Domain;

/// <summary>
/// Result of a synchronous order confirmation attempt.
/// </summary>
public class PayNLConfirmResult
{
    public PayNLConfirmState State { get; set; }

    /// <summary>The nopCommerce order that was resolved (null when the platform order is missing).</summary>
    public Order Order { get; set; }

    /// <summary>User-facing warnings describing why a failure happened.</summary>
    public IList<string> Warnings { get; set; } = [];

    /// <summary>True when the failed order was automatically refunded at PAY.</summary>
    public bool Refunded { get; set; }

    /// <summary>True when the result is a busy deferral (not a failure).</summary>
    public bool IsBusy { get; set; }

    public bool InProgress => State == PayNLConfirmState.InProgress;

    public static PayNLConfirmResult Paid(Order order)
        => new() { State = PayNLConfirmState.Paid, Order = order };

    public static PayNLConfirmResult Authorized(Order order)
        => new() { State = PayNLConfirmState.Authorized, Order = order };

    public static PayNLConfirmResult Pending(Order order)
        => new() { State = PayNLConfirmState.Pending, Order = order };

    public static PayNLConfirmResult Busy(Order order)
        => new() { State = order != null ? PayNLConfirmState.InProgress : PayNLConfirmState.Final, Order = order, IsBusy = true };

    public static PayNLConfirmResult NotPaid(Order order)
        => new() { State = PayNLConfirmState.NotPaid, Order = order };

    public static PayNLConfirmResult Failed(IList<string> warnings, bool refunded = false)
        => new() { State = PayNLConfirmState.Failed, Warnings = warnings ?? [], Refunded = refunded };

    public static PayNLConfirmResult Final(string message, Order order = null)
    {
        var result = new PayNLConfirmResult { State = PayNLConfirmState.Final, Order = order };
        if (!string.IsNullOrWhiteSpace(message))
            result.Warnings.Add(message);

        return result;
    }
}
