/*
 * Creates refunds at PAY., either for a whole transaction automatically or from the shop's refund
 * request for a full or partial amount. Both paths first insert a PayNLRefund record as Unknown,
 * then call SendRefundAsync, which calls the API and sets the status to Requested with PAY.'s
 * refund code. The record is saved again after success or failure. A transport failure leaves the
 * record Unknown, and the exchange handler later confirms it when PAY.'s refunded total covers it.
 * Any other failure marks the record Rejected. AutoRefundPaymentAsync chooses between a full
 * refund and a void from the payment data.
 */
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Domain.Api;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services;

public partial class PayNLPaymentManager : IPayNLPaymentManager
{
    #region Refunds

    /// <summary>
    /// Requests a full refund of a transaction unless a non-rejected refund already exists.
    /// </summary>
    public async Task<bool> RequestFullRefundAsync(PayNLTransaction transaction, string? reason = null)
    {
        // With no PAY order id, or an amount of zero or less, there is nothing to refund and the
        // method returns false without writing a record.
        if (string.IsNullOrWhiteSpace(transaction.PayOrderId) || transaction.Amount <= 0)
            return false;

        PayNLPaymentSettings settings = await LoadSettingsAsync(transaction.StoreId);
        IList<PayNLRefund> refunds = await _transactionService.GetRefundsByTransactionIdAsync(transaction.Id);
        // Any refund that is not Rejected blocks another full refund. The return value is true
        // only when one of them is Completed or Requested, so an existing Unknown refund yields
        // false.
        if (refunds.Any(r => r.Status != PayNLRefundStatus.Rejected))
        {
            await LogAsync($"{GetOrderIdentity(transaction)} / Refund already exists: {string.Join(", ", refunds.Select(r => r.Id + ": " + r.Status))}");
            return refunds.Any(r => r.Status is PayNLRefundStatus.Completed or PayNLRefundStatus.Requested);
        }

        // The whole transaction amount is refunded in the transaction currency, and AmountPrimary
        // takes the order total. Automatic true makes the exchange handler finish this refund
        // through FinishRefundAsync.
        PayNLRefund refund = new()
        {
            TransactionId = transaction.Id,
            OrderId = transaction.OrderId,
            StoreId = transaction.StoreId,
            PayOrderId = transaction.PayOrderId,
            Amount = transaction.Amount,
            CurrencyCode = transaction.CurrencyCode,
            AmountPrimary = transaction.OrderTotal,
            Automatic = true,
            Booked = false,
            Status = PayNLRefundStatus.Unknown,
            Message = reason
        };
        // The record is inserted before PAY. is called, so a crash or lost answer still leaves an
        // Unknown refund that can be found and settled later.
        await _transactionService.InsertRefundAsync(refund);

        try
        {
            await SendRefundAsync(settings, transaction, refund);
            refund.Message = reason + "\n send refund";
            await _transactionService.UpdateRefundAsync(refund);

            // The transaction is marked Refunded as soon as PAY. accepts the request, before any
            // notification reports the refund as received.
            transaction.Status = PayNLTransactionStatus.Refunded;
            transaction.Note = reason + "\n refund: " + (refund.RefundCode ?? refund.Id.ToString()) + "\n o";
            await _transactionService.UpdateTransactionAsync(transaction);

            await _logger.WarningAsync($"{GetOrderIdentity(transaction)} / Refunded {PayNLMoney.Format(transaction.Amount, transaction.CurrencyCode)} reason: {reason} RefundCode: {refund.RefundCode}");
            return true;
        }
        catch (Exception ex)
        {
            // After a transport error PAY. may still have carried out the refund, so the record
            // stays Unknown. Any other error is treated as a definite rejection.
            refund.Status = ex is PayNLException { IsTransport: true } ? PayNLRefundStatus.Unknown : PayNLRefundStatus.Rejected;
            refund.Message = reason + " error:" + ex.Message;
            await _transactionService.UpdateRefundAsync(refund);

            await _logger.ErrorAsync($"{GetOrderIdentity(transaction)} / Refunded {PayNLMoney.Format(transaction.Amount, transaction.CurrencyCode)} reason: {reason} error: {ex.Message}", ex);

            return false;
        }
    }

    /// <summary>
    /// Refunds a paid order, in full or in part, at PAY. A repeat of the same request within
    /// RefundDoubleClickSeconds returns success without another PAY. call; when PAY.'s answer is lost,
    /// the refund stays Unknown and the reconcile pass confirms and books it.
    /// </summary>
    public virtual async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        // The target payment status is fixed up front, because both the repeat-click shortcut and
        // a successful send report it.
        RefundPaymentResult result = new();
        Order order = refundPaymentRequest.Order;
        PaymentStatus refundedStatus = refundPaymentRequest.IsPartialRefund ? PaymentStatus.PartiallyRefunded : PaymentStatus.Refunded;

        PayNLPaymentSettings settings = await LoadSettingsAsync(order.StoreId);
        if (!HasCredentials(settings))
        {
            result.AddError("PAY. is not configured for this store.");
            return result;
        }

        // Transactions found by order id and by order guid are joined. The first Paid one with a
        // valid PAY order id is used, so a transaction found both ways does no harm.
        PayNLTransaction? transaction = (await _transactionService.GetTransactionsByOrderIdAsync(order.Id))
            .Concat(await _transactionService.GetTransactionsByOrderGuidAsync(order.OrderGuid))
            .FirstOrDefault(t => t.Status == PayNLTransactionStatus.Paid && PayNLTextHelper.IsPayOrderId(t.PayOrderId));
        if (transaction == null)
        {
            result.AddError("No paid PAY. transaction found for this order.");
            return result;
        }

        using PayNLOrderLock.Handle orderLock = await PayNLOrderLock.LockAsync(order.OrderGuid, PayNLDefaults.OrderLockWaitMs);
        // This is the same order-guid lock the exchange handler takes, so a refund request and a
        // status notification for one order run one at a time.
        if (!orderLock.Entered)
        {
            result.AddError("Another operation on this order is in progress.");
            return result;
        }

        IList<PayNLRefund> refunds = await _transactionService.GetRefundsByTransactionIdAsync(transaction.Id);
        // Guards against a repeated click. A Completed or Requested refund with the same primary
        // amount, created less than RefundDoubleClickSeconds ago, makes the call report success
        // without contacting PAY. again. Example: a second click for 10.00 two seconds later
        // simply returns the refunded status.
        if (refunds.Any(r => r.Status is PayNLRefundStatus.Completed or PayNLRefundStatus.Requested && r.AmountPrimary == refundPaymentRequest.AmountToRefund
            && DateTime.UtcNow - r.CreatedOnUtc < TimeSpan.FromSeconds(PayNLDefaults.RefundDoubleClickSeconds)))
        {
            result.NewPaymentStatus = refundedStatus;
            return result;
        }

        // While an earlier refund has an unknown outcome, PAY. may already have paid it out.
        // Refusing here keeps the refundable amount from being overstated.
        if (refunds.Any(r => r.Status == PayNLRefundStatus.Unknown))
        {
            result.AddError("An earlier refund of this order has an unknown outcome at PAY.; it is checked first, try again later.");
            return result;
        }

        //the request is in the primary store currency; a full refund takes what is left, to avoid rounding drift
        long refundable = transaction.Amount - SumOtherRefunds(refunds, null);
        // The refundable amount is in minor units of the transaction currency, and a full refund
        // takes all of it.
        long amount = refundable;
        if (refundPaymentRequest.IsPartialRefund)
        {
            // For a partial refund, the primary-currency amount is multiplied by the rate, rounded
            // in the transaction currency, then converted to minor units. The primary currency is
            // used for rounding when the code is unknown. Example: 10.00 at rate 1.10 becomes
            // 11.00 before conversion.
            decimal rate = await GetCurrencyRateAsync(order, transaction.CurrencyCode, transaction.CurrencyRate);
            amount = PayNLMoney.ToMinor(await RoundToCurrencyAsync(refundPaymentRequest.AmountToRefund * rate,
                await _currencyService.GetCurrencyByCodeAsync(transaction.CurrencyCode) ?? await GetPrimaryCurrencyAsync()));
        }

        // An amount that rounds to zero or less, or that exceeds what remains refundable, is
        // refused before any record is written.
        if (amount <= 0 || amount > refundable)
        {
            result.AddError($"The refund exceeds the amount still refundable at PAY. ({PayNLMoney.Format(refundable, transaction.CurrencyCode)}).");
            return result;
        }

        // Automatic false means the exchange handler only adds order notes for this refund.
        // AmountPrimary keeps the requested amount so the repeat-click check can compare it.
        PayNLRefund refund = new()
        {
            TransactionId = transaction.Id,
            OrderId = order.Id,
            StoreId = transaction.StoreId,
            PayOrderId = transaction.PayOrderId,
            Amount = amount,
            CurrencyCode = transaction.CurrencyCode,
            AmountPrimary = refundPaymentRequest.AmountToRefund,
            Automatic = false,
            Booked = false,
            Status = PayNLRefundStatus.Unknown
        };
        await _transactionService.InsertRefundAsync(refund);

        try
        {
            //the shop books this refund itself from the result
            await SendRefundAsync(settings, transaction, refund);
            // Booked is set only after PAY. accepts the request. The exchange failure path uses it
            // to choose the note saying the booking was rolled back.
            refund.Booked = true;
            await _transactionService.UpdateRefundAsync(refund);

            await SaveOrderNoteAsync(order, $"PAY.nl refund {refund.RefundCode ?? refund.Id.ToString()} of {PayNLMoney.Format(refund.Amount, refund.CurrencyCode)} requested.");
            result.NewPaymentStatus = refundedStatus;
        }
        catch (PayNLException ex) when (ex.IsTransport)
        {
            // SendRefundAsync sets Requested only after the API returns, so the record is still
            // Unknown here. It then blocks new refunds for the order until it is settled.
            refund.Message = "error:" + ex.Message;
            await _transactionService.UpdateRefundAsync(refund);

            result.AddError($"PAY. did not confirm the refund, its outcome is checked later: {ex.Message}");
        }
        catch (Exception ex)
        {
            refund.Status = PayNLRefundStatus.Rejected;
            refund.Message = "error:" + ex.Message;
            await _transactionService.UpdateRefundAsync(refund);

            result.AddError("PAY. refund failed: " + ex.Message);
        }

        return result;
    }

    /// <summary>
    /// Sends a refund to PAY. and marks it requested with the refund code PAY. gives it.
    /// </summary>
    private async Task SendRefundAsync(PayNLPaymentSettings settings, PayNLTransaction transaction, PayNLRefund refund)
    {
        // An exchange URL is passed only when it is public, because PAY. can't reach any other;
        // otherwise the request carries null.
        string? exchangeUrl = GetExchangeUrl();
        PayNLRefundResponse response = await _apiClient.RefundAsync(
            GetCredentials(settings),
            transaction.PayOrderId,
            new PayNLRefundRequest
            {
                Amount = new PayNLAmount { Value = refund.Amount, Currency = refund.CurrencyCode },
                Description = PayNLTextHelper.Truncate($"refund {transaction.Reference}", PayNLDefaults.DescriptionMaxLength),
                ExchangeUrl = IsPublicUrl(exchangeUrl) ? exchangeUrl : null
            });

        refund.Status = PayNLRefundStatus.Requested;
        // The refund code is the id of the last returned refund entry whose id is not blank. It is
        // null if no entry has one, and messages then fall back to the record Id.
        refund.RefundCode = response.RefundedTransactions?.LastOrDefault(r => !string.IsNullOrWhiteSpace(r?.Refund?.Id))?.Refund?.Id;
    }

    #endregion

    #region Automatic refund

    /// <summary>
    /// Refunds a paid payment, or voids an authorized one.
    /// </summary>
    private async Task<bool> AutoRefundPaymentAsync(PayNLTransaction transaction, PayNLPaymentData data, string? reason)
    {
        // A paid payment is refunded in full and an authorized one is voided. Any other state
        // returns false without doing anything.
        if (data.IsPaid)
            return await RequestFullRefundAsync(transaction, reason);

        if (data.IsAuthorized)
            return await VoidPaymentAsync(transaction, reason);

        return false;
    }

    #endregion
}
