using System;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services;

/// <summary>
/// Status codes for PayNL
/// 
/// HTTP Kick status codes (TransactionFinalState)
/// 100    Approved(Successful)
/// 98    Pending(Succesfull - Confirmed)
/// 97    Partial Capture
/// 95    Pending(Authorized)
/// 85    Pending(To be verified)
/// -51    Payment Steal
/// -60    Denied(TechnicalError)
/// -61    Denied(Cancellation by merchant)
/// -63    Denied(Payment denied by risk assessment)
/// -64    Denied(Payment denied by user)
/// -70    Chargeback(other)
/// -71    Chargeback(Fraud)
/// -72    Refunding
/// -80    Cancelled(Expired)
/// -81    Refund
/// -82    Partial Refund
/// -90    Cancelled (By user) 
/// 
/// API odd codes
/// -61    Voided - Can also mean that the paymentmethod doesn't support a feature.
/// 
/// Full overview click http://www.pay.nl/index.php/documentation/view_list/16
/// </summary>
public static class PayNLStatus
{
    public const int Paid = 100;
    public const int PartlyCaptured = 97;
    public const int Authorize = 95;
    public const int PendingConfirmed = 98;
    public const int Verify = 85;
    public const int Cancel = -90;
    public const int Expired = -80;
    public const int DeniedUser = -64;
    public const int Denied = -63;
    public const int Voided = -61;
    public const int Failure = -60;
    public const int PaidCheckAmount = -51;
    public const int Chargeback = -71;
    public const int ChargebackOther = -70;
    public const int Refunding = -72; // not-yet-confirmed refund (pending)
    public const int Refund = -81;
    public const int PartialRefund = -82;

    // PPT refund-Action strings.
    public const string ActionRefundAdd = "refund:add";
    public const string ActionRefundSend = "refund:send";
    public const string ActionRefundReceived = "refund:received";
    public const string ActionRefundStorno = "refund:storno";
    public const string ActionRefundDeclined = "refund:declined";
    public const string ActionRefundReversed = "refund:reversed";

    public const string ActionNewPpt = "new_ppt";

    // whether a payment occurred
    public static bool IsPaid(int code) { return code == Paid; }

    // this payment is authorized
    public static bool IsAuthorized(int code) { return code == Authorize || code == PartlyCaptured; }

    // this payment has to be checked manually
    public static bool IsVerify(int code) { return code == Verify; }

    public static bool IsPendingConfirmed(int code) { return code == PendingConfirmed; }

    public static bool IsStarted(int code) { return IsPaid(code) || IsAuthorized(code) || IsVerify(code) || IsPendingConfirmed(code); }

    // refund
    public static bool IsAfterPaid(int code) { return code == PartialRefund || code == Refund || (code >= Refunding && code <= ChargebackOther); }

    public static bool IsCheckAmount(int code) { return code == PaidCheckAmount; }

    // this payment was cancelled by the user or because of an error, but paid before this
    public static bool IsCancelled(int code) { return code < 0 && !IsAfterPaid(code) && !IsCheckAmount(code); }

    // has the process for creating this transaction even started
    public static bool IsOpen(int code) { return code >= 0 && !IsStarted(code); }

    private static bool StartsWithAction(string? action, string prefix) => !string.IsNullOrWhiteSpace(action) && action!.Trim().StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

    // whether a refund was received
    public static bool IsRefundReceived(string? action) { return StartsWithAction(action, ActionRefundReceived); }

    // a pending refund still resolving (request in flight or accepted-but-not-confirmed)
    public static bool IsRefundInProgress(string? action) { return StartsWithAction(action, ActionRefundSend) || StartsWithAction(action, ActionRefundAdd); }

    // a refund that failed / was withdrawn
    public static bool IsRefundFailed(string? action) { return StartsWithAction(action, ActionRefundDeclined) || StartsWithAction(action, ActionRefundReversed) || StartsWithAction(action, ActionRefundStorno); }

    public static bool IsChargebackAction(string? action) { return StartsWithAction(action, "charge"); }
}
