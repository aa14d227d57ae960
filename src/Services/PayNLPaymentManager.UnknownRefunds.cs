/*
 * Reconciles refunds still in the Unknown state within a time window, in batches of at most
 * PayNLDefaults.ReconcileBatchSize, oldest first as the service query orders them. For each refund
 * it loads the store settings, finds the related transaction and order, takes the per-order lock,
 * re-reads the refund and asks the PAY. API for the order's refunded total. A refund covered by
 * that total is completed. One past the allowed age is rejected and reported. Any other refund
 * stays Unknown for a later poll. A failure on one refund is logged, and the loop moves on.
 */
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Domain.Api;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using Nop.Core.Domain.Orders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services
{
    public partial class PayNLPaymentManager : IPayNLPaymentManager
    {
        private async Task PollUnknownRefundsAsync(DateTime fromUtc, DateTime toUtc)
        {
            IList<PayNLRefund> unknownRefunds = await _transactionService.GetUnknownRefundsAsync(fromUtc, toUtc, PayNLDefaults.ReconcileBatchSize);
            foreach (PayNLRefund unknownRefund in unknownRefunds)
            {
                // Each refund has its own try so that one failing store, lookup or save does not
                // stop the rest of the batch.
                try
                {
                    PayNLPaymentSettings settings = await LoadSettingsAsync(unknownRefund.StoreId);
                    // Refunds of stores without credentials, or whose pay order id fails the
                    // format check, are skipped and stay Unknown, and nothing is logged.
                    if (!HasCredentials(settings) || !PayNLTextHelper.IsPayOrderId(unknownRefund.PayOrderId))
                    {
                        continue;
                    }

                    PayNLTransaction transaction = unknownRefund.TransactionId > 0
                        ? await _transactionService.GetTransactionByIdAsync(unknownRefund.TransactionId)
                        : null;

                    Order order = unknownRefund.OrderId > 0
                        ? await _orderService.GetOrderByIdAsync(unknownRefund.OrderId)
                        : null;

                    // The lock key comes from the order, else from the transaction, else
                    // Guid.Empty, so refunds that have neither all share one key.
                    Guid orderGuid;
                    if (order == null)
                    {
                        orderGuid = transaction != null ? transaction.OrderGuid : Guid.Empty;
                    }
                    else
                    {
                        orderGuid = order.OrderGuid;
                    }

                    // If the lock is not obtained within PayNLDefaults.OrderLockWaitMs, the refund
                    // is skipped this round and left for the next poll.
                    using (var orderLock = await PayNLOrderLock.LockAsync(orderGuid, PayNLDefaults.OrderLockWaitMs))
                    {
                        if (!orderLock.Entered)
                        {
                            continue;
                        }

                        // The refund is read again under the lock because another operation may
                        // have settled it after the batch query; only a refund that is still
                        // Unknown goes on.
                        PayNLRefund refund = await _transactionService.GetRefundByIdAsync(unknownRefund.Id);
                        if (refund == null || refund.Status != PayNLRefundStatus.Unknown)
                        {
                            continue;
                        }

                        PayNLTransactionInfo transactionInfo;
                        try
                        {
                            transactionInfo = await _apiClient.GetTransactionAsync(GetCredentials(settings), refund.PayOrderId);
                        }
                        catch (Exception ex)
                        {
                            await _logger.WarningAsync($"Could not query PAY.nl order {refund.PayOrderId} for unknown refund #{refund.Id} from PAY.nl API: {ex.Message}");
                            // An API failure leaves the refund Unknown so the next poll retries
                            // it, and the age check below is not reached.
                            continue;
                        }

                        IList<PayNLRefund> payOrderRefunds = await _transactionService.GetRefundsByPayOrderIdAsync(refund.PayOrderId);
                        // A missing AmountRefunded counts as 0, so the refund can then only go the
                        // stale route.
                        long refundedAmount = transactionInfo?.AmountRefunded?.Value ?? 0;
                        // The PAY. total must cover this refund plus the other stored refunds of
                        // the same pay order, as summed by SumOtherRefunds. Example: refunded
                        // total 1500, other refunds 1000, this refund 500: 1500 >= 1500, so it
                        // completes; with this refund at 600 it does not.
                        if (transactionInfo != null && refundedAmount >= SumOtherRefunds(payOrderRefunds, refund) + refund.Amount)
                        {
                            await CompleteRefundAsync(refund, "PAY.nl polling");
                        }
                        else if (DateTime.UtcNow - refund.CreatedOnUtc > TimeSpan.FromHours(PayNLDefaults.UnknownRefundMaxAgeHours))
                        {
                            // A refund not confirmed and older than UnknownRefundMaxAgeHours since
                            // creation is marked Rejected and saved before the warning and note
                            // are written.
                            refund.Status = PayNLRefundStatus.Rejected;
                            refund.Message = "Unknown refund not confirmed by PAY.nl within the active reconciliation window.";
                            await _transactionService.UpdateRefundAsync(refund);
                            string note = $"PAY.nl refund #{refund.Id} stale (UNKNOWN). Amount {PayNLMoney.Format(refund.Amount, refund.CurrencyCode)}, PAY.nl order {refund.PayOrderId}. Check manually.";
                            await _logger.WarningAsync("PAY.nl unknown refund stale: " + note);
                            // Automatic refunds go on to FinishRefundAsync with false. Manual ones
                            // only get an order note, and only when the order was found.
                            if (refund.Automatic)
                            {
                                await FinishRefundAsync(refund, transaction, order, false);
                            }
                            else if (order != null)
                            {
                                await SaveOrderNoteAsync(order, note, false, false);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    await _logger.ErrorAsync($"PAY.nl unknown refund poll #{unknownRefund.Id} failed: {ex.Message}", ex);
                }
            }
        }
    }
}
