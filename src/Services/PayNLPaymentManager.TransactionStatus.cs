/*
 * Keeps stored payment transactions current. Each public handler reloads a transaction by its id,
 * sets its status, copies in any payment data and saves it back through the transaction service.
 * Private helpers pick an exchange rate for an order's currency and write log messages.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services;

public partial class PayNLPaymentManager : IPayNLPaymentManager
{
    #region Methods - Private

    /// <summary>
    /// Checks in order and returns the first match. If the code matches the primary store currency,
    /// the rate is 1. Otherwise, if the order was placed in that currency and has a positive rate,
    /// the order's rate is used. Otherwise the transaction rate is used, or 1 if it is not
    /// positive. For example, order rate 0 with transactionRate 0.9 gives 0.9.
    /// </summary>
    private async Task<decimal> GetCurrencyRateAsync(Order order, string? currencyCode, decimal transactionRate)
    {
        var primaryCurrency = await GetPrimaryCurrencyAsync();

        if (SameText(currencyCode, primaryCurrency?.CurrencyCode))
        {
            return 1;
        }

        if (SameText(order.CustomerCurrencyCode, currencyCode) && order.CurrencyRate > 0)
        {
            return order.CurrencyRate;
        }

        return transactionRate > 0 ? transactionRate : 1;
    }

    /// <summary>
    /// Writes only when logging is on and a logger is set; otherwise the message is dropped.
    /// </summary>
    private async Task LogAsync(string message)
    {
        if (_showDebugInfo && _zendatraLogger is not null)
        {
            await _zendatraLogger.LogMessageAsync(message);
        }
    }

    #endregion
    #region Methods

    public async Task TransactionPaidAsync(PayNLTransaction transaction, PayNLPaymentData data, bool updateOrder = true)
    {
        if (transaction is not null)
        {
            // Works on the stored copy when one exists, falling back to the caller's object if the
            // lookup returns null.
            transaction = await _transactionService.GetTransactionByIdAsync(transaction.Id) ?? transaction;

            transaction.Status = PayNLTransactionStatus.Paid;

            transaction.PaidOnUtc = DateTime.UtcNow;

            if (data is not null)
            {
                ApplyStatus(transaction, data);
            }

            // Clears any earlier note once paid; the void handler leaves the note as it is.
            transaction.Note = null;

            await _transactionService.UpdateTransactionAsync(transaction);
        }
    }

    public async Task TransactionVoidedAsync(PayNLTransaction transaction, PayNLPaymentData data, bool updateOrder = true)
    {
        if (transaction is not null)
        {
            // Same reload as the paid handler, but no paid time is recorded.
            transaction = await _transactionService.GetTransactionByIdAsync(transaction.Id) ?? transaction;

            transaction.Status = PayNLTransactionStatus.Voided;

            if (data is not null)
            {
                ApplyStatus(transaction, data);
            }

            await _transactionService.UpdateTransactionAsync(transaction);
        }
    }
    #endregion
}
