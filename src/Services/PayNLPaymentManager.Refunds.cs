using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services
{
    /// <summary>
    /// Partial of <see cref="PayNLPaymentManager"/> that applies the outcome of
    /// pay.nl refunds to the transaction record, the order and the log.
    /// </summary>
    public partial class PayNLPaymentManager : IPayNLPaymentManager
    {
        #region Methods

        /// <summary>
        /// Applies the outcome of an issued (or failed) refund: moves the
        /// transaction along, writes a log entry and adds an order note.
        /// </summary>
        /// <param name="refund">Refund record whose outcome is applied.</param>
        /// <param name="transaction">Transaction being refunded (may be null).</param>
        /// <param name="order">Order being refunded (may be null).</param>
        /// <param name="completed">True when pay.nl confirmed the refund.</param>
        /// <returns>A task that does the work.</returns>
        private async Task FinishRefundAsync(PayNLRefund refund, PayNLTransaction transaction, Order order, bool completed)
        {
            var amount = PayNLMoney.Format(refund.Amount, refund.CurrencyCode);
            var refundRef = refund.RefundCode ?? refund.Id.ToString();

            transaction = transaction != null
                ? await _transactionService.GetTransactionByIdAsync(transaction.Id)
                : null;

            if (completed)
            {
                if (transaction != null && transaction.Status != PayNLTransactionStatus.Refunded)
                {
                    transaction.Status = PayNLTransactionStatus.Refunded;
                    transaction.Note = "Refund " + refundRef + " completed with pay.nl.";
                    await _transactionService.UpdateTransactionAsync(transaction);
                }

                await LogAsync($"pay.nl refund {refundRef} of {amount} completed for já{refund.PayOrderId}.");

                if (order != null)
                {
                    await SaveOrderNoteAsync(order, $"pay.nl refund {refundRef} of {amount} was confirmed (já{refund.PayOrderId}).");
                }
            }
            else
            {
                if (transaction != null && transaction.Status == PayNLTransactionStatus.Refunded)
                {
                    transaction.Status = transaction.OrderId > 0
                        ? PayNLTransactionStatus.Duplicate
                        : PayNLTransactionStatus.OrderFailed;
                    if (transaction.Status == PayNLTransactionStatus.OrderFailed)
                        transaction.OrderAttempts = Math.Max(transaction.OrderAttempts, PayNLDefaults.MaxOrderAttempts);
                    transaction.Note = "Refund " + refundRef + " failed with pay.nl – payment status restored.";
                    await _transactionService.UpdateTransactionAsync(transaction);
                }

                var message = $"pay.nl refund {refundRef} of {amount} failed (já{refund.PayOrderId}). The payment status of the transaction was restored.";
                await _logger.ErrorAsync(message);
                if (order != null)
                {
                    await SaveOrderNoteAsync(order, message);
                }
            }
        }

        /// <summary>
        /// Marks a refund as completed, then either defers the order sync
        /// (automatic refunds), books the refund onto its order or adds an
        /// order note.
        /// </summary>
        /// <param name="refund">Refund record to finish.</param>
        /// <param name="how">Which pay.nl endpoint confirmed it (e.g. exchange/refund).</param>
        /// <returns>A task that does the work.</returns>
        private async Task CompleteRefundAsync(PayNLRefund refund, string how)
        {
            refund.Status = PayNLRefundStatus.Completed;
            refund.Message = "Refund verified via " + how + ".";
            await _transactionService.UpdateRefundAsync(refund);

            var transaction = refund.TransactionId > 0
                ? await _transactionService.GetTransactionByIdAsync(refund.TransactionId)
                : null;
            var order = refund.OrderId > 0
                ? await _orderService.GetOrderByIdAsync(refund.OrderId)
                : null;

            if (refund.Automatic)
            {
                await FinishRefundAsync(refund, transaction, order, true);
            }
            else if (!refund.Booked && refund.OrderId > 0)
            {
                await BookRefundAsync(refund);
            }
            else if (order != null)
            {
                await SaveOrderNoteAsync(order, $"pay.nl refund {refund.RefundCode ?? refund.Id.ToString()} of {PayNLMoney.Format(refund.Amount, refund.CurrencyCode)} was confirmed.");
            }
        }
        #endregion
    }
}
