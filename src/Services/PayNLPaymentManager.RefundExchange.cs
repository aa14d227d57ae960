/*
 * Reconciles a PAY. status notification for a transaction with the plugin's stored refund records.
 * It works out the PAY order id and the order, then takes a per-order lock. It then reads the
 * transaction again from the PAY API, because that read gives the refunded total the decisions
 * rely on. It picks the oldest open refund and moves it to Completed or Rejected, depending on the
 * reported action. The result is Retry when the lock or the lookup fails, or when a received
 * refund is not yet covered by the refunded total; every other path returns Success. Order notes
 * record refunds and failures that match no stored request.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Domain.Api;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services
{
    public partial class PayNLPaymentManager : IPayNLPaymentManager
    {
        public async Task<PayNLExchangeResult> HandleExchangeAsync(PayNLTransaction transaction, PayNLExchange exchange)
        {
            // The id stored on the transaction wins, and the notification's id is the fallback.
            // Without a valid id there is nothing to look up, so the notification is answered with
            // success rather than retry.
            var payOrderId = !string.IsNullOrWhiteSpace(transaction.PayOrderId) ? transaction.PayOrderId : exchange.PayOrderId;
            if (!PayNLTextHelper.IsPayOrderId(payOrderId))
                return PayNLExchangeResult.Success("No PAY order id yet");

            var settings = await LoadSettingsAsync(transaction.StoreId);
            // An OrderId of zero or less means the transaction has no order id yet, so the order
            // is found by guid instead. The order can still be null, and the branches below check
            // for that before writing notes.
            var order = transaction.OrderId > 0
                ? await _orderService.GetOrderByIdAsync(transaction.OrderId)
                : await _orderService.GetOrderByGuidAsync(transaction.OrderGuid);

            // The lock is keyed on the order guid, the same key RefundAsync locks on. A new refund
            // and a notification for the same order therefore don't interleave. If the lock is not
            // entered within ExchangeLockWaitMs, the caller is told to retry.
            using var orderLock = await PayNLOrderLock.LockAsync(order?.OrderGuid ?? transaction.OrderGuid, PayNLDefaults.ExchangeLockWaitMs);
            if (!orderLock.Entered)
                return PayNLExchangeResult.Retry("Could not lock order for exchange processing");

            PayNLTransactionInfo info;
            try
            {
                // The refunded total used below comes from this API read, not from the
                // notification. A failed read is logged and answered with Retry, so nothing is
                // changed on stale data.
                info = await _apiClient.GetTransactionAsync(GetCredentials(settings), payOrderId);
            }
            catch (Exception ex)
            {
                await LogAsync(string.Concat("PAY.nl exchange lookup for ", payOrderId, " failed: ", ex.Message));
                return PayNLExchangeResult.Retry("PAY.nl transaction status is not available yet");
            }

            // A null response or missing refunded amount counts as zero refunded, so every refund
            // looks uncovered.
            var refundTotalMinor = info?.AmountRefunded?.Value ?? 0L;
            var statusAction = (exchange.Action ?? string.Empty).Trim();
            var refunds = await _transactionService.GetRefundsByPayOrderIdAsync(payOrderId);
            var exchangeAmount = exchange.AmountMinor is null
                ? string.Empty
                : PayNLMoney.Format(exchange.AmountMinor.Value, transaction.CurrencyCode);
            // Requested and Unknown both count as open. Refunds are taken oldest first by creation
            // time, with Id breaking ties, so several pending refunds are settled in the order
            // they were made.
            var oldestOpenRefund = refunds
                .Where(r => r.Status == PayNLRefundStatus.Requested ||
                            r.Status == PayNLRefundStatus.Unknown)
                .OrderBy(r => r.CreatedOnUtc)
                .ThenBy(r => r.Id)
                .FirstOrDefault();
            if (_showDebugInfo)
                await LogAsync($"PAY.nl transaction {payOrderId} exchange parsed: action={statusAction} amount={exchangeAmount} refundTotal={refundTotalMinor} refundId={oldestOpenRefund?.Id} ({oldestOpenRefund?.Status})");

            if (PayNLStatus.IsRefundReceived(statusAction) || PayNLStatus.IsRefundInProgress(statusAction))
            {
                if (oldestOpenRefund is not null)
                {
                    // The refund counts as covered when PAY.'s refunded total reaches this refund
                    // plus whatever SumOtherRefunds adds. Example: with 500 from other refunds and
                    // this refund at 300, a total of 700 is not covered but 800 is.
                    var refundTotalCovered = refundTotalMinor >= SumOtherRefunds(refunds, oldestOpenRefund) + oldestOpenRefund.Amount;
                    // Only a "received" action completes a Requested refund; an in-progress action
                    // leaves it Requested.
                    if (oldestOpenRefund.Status == PayNLRefundStatus.Requested && PayNLStatus.IsRefundReceived(statusAction))
                    {
                        if (!refundTotalCovered)
                            return PayNLExchangeResult.Retry("PAY.nl refunded total does not cover the refund yet");

                        oldestOpenRefund.Status = PayNLRefundStatus.Completed;
                        oldestOpenRefund.Message = "PAY.nl reported the refund as received.";
                        await _transactionService.UpdateRefundAsync(oldestOpenRefund);

                        // Automatic refunds go through FinishRefundAsync with success true. Manual
                        // refunds only get an order note, using the record Id when PAY. gave no
                        // refund code.
                        if (oldestOpenRefund.Automatic)
                            await FinishRefundAsync(oldestOpenRefund, transaction, order, true);
                        else if (order is not null)
                            await SaveOrderNoteAsync(order, $"PAY.nl received manual refund {oldestOpenRefund.RefundCode ?? oldestOpenRefund.Id.ToString()} ({PayNLMoney.Format(oldestOpenRefund.Amount, oldestOpenRefund.CurrencyCode)}).");
                    }
                    else if (oldestOpenRefund.Status == PayNLRefundStatus.Unknown && refundTotalCovered)
                    {
                        // An Unknown refund is one whose send outcome was lost. It is confirmed
                        // through CompleteRefundAsync for either a received or an in-progress
                        // action, once the total covers it.
                        await CompleteRefundAsync(oldestOpenRefund, statusAction);
                    }
                    return PayNLExchangeResult.Success($"Status {statusAction}");
                }

                // With no open refund, a received action while no Completed refund exists points
                // to a refund made outside the plugin. It is only noted on the order.
                if (PayNLStatus.IsRefundReceived(statusAction) && !refunds.Any(r => r.Status == PayNLRefundStatus.Completed) && order is not null)
                {
                    await SaveOrderNoteAsync(order, $"PAY.nl reported refund received for an additional amount of {exchangeAmount}, but no matching completed refund request was found in the plugin refund history.");
                }
                return PayNLExchangeResult.Success($"Status {statusAction}");
            }

            if (PayNLStatus.IsRefundFailed(statusAction))
            {
                // Only Requested refunds are matched to a failure; an Unknown refund is never
                // rejected by this path.
                var failedRefund = refunds
                    .Where(r => r.Status == PayNLRefundStatus.Requested)
                    .OrderBy(r => r.CreatedOnUtc)
                    .ThenBy(r => r.Id)
                    .FirstOrDefault();

                if (failedRefund is null)
                {
                    if (order is not null)
                        await SaveOrderNoteAsync(order, $"PAY.nl reported an unexpected refund failure of {exchangeAmount} (status {statusAction}).");
                    return PayNLExchangeResult.Success($"Status {statusAction}");
                }

                // If PAY.'s refunded total already covers this refund, the failure is not applied
                // to it. It is only logged, and the refund keeps its status.
                if (refundTotalMinor >= SumOtherRefunds(refunds, failedRefund) + failedRefund.Amount)
                {
                    await LogAsync($"PAY.nl transaction {payOrderId} reported refund failure (status {statusAction}), but the refunded total covers refund {failedRefund.Id}");
                    return PayNLExchangeResult.Success($"Status {statusAction}");
                }

                // Once Rejected, the refund drops out of the open set that later notifications
                // pick from.
                failedRefund.Status = PayNLRefundStatus.Rejected;
                failedRefund.Message = $"PAY.nl reported mutation failure (status {statusAction})";
                await _transactionService.UpdateRefundAsync(failedRefund);

                var failedAmount = PayNLMoney.Format(failedRefund.Amount, failedRefund.CurrencyCode);
                // An automatic refund is finished with success false. A booked manual refund gets
                // a note saying the booking was rolled back, passed with the extra true argument.
                // Other manual refunds get a plain failure note.
                if (failedRefund.Automatic)
                {
                    await FinishRefundAsync(failedRefund, transaction, order, false);
                }
                else if (failedRefund.Booked && order is not null)
                {
                    var refundLabel = failedRefund.RefundCode ?? failedRefund.Id.ToString();
                    await SaveOrderNoteAsync(order, $"PAY.nl manual refund failed: {refundLabel} ({failedAmount}). The store-credit booking was rolled back.", true);
                }
                else if (order is not null)
                {
                    var refundLabel = failedRefund.RefundCode ?? failedRefund.Id.ToString();
                    await SaveOrderNoteAsync(order, $"PAY.nl manual refund failed: {refundLabel} ({failedAmount}).");
                }

                return PayNLExchangeResult.Success($"Status {statusAction}");
            }

            // Any other action changes nothing and is only logged and acknowledged.
            await LogAsync($"PAY.nl transaction {payOrderId} status is {statusAction}");
            return PayNLExchangeResult.Success($"Status {statusAction}");
        }
    }
}
