/*
 * Asks PAY. to void a stored transaction's order and records the outcome on that transaction. It
 * returns true only when the API answers with a negative status code. In that case it marks the
 * transaction Refunded, stores the code, action and a note, saves it and logs a warning. Any other
 * answer is logged as an error and returns false, and an exception is logged with its message and
 * also returns false.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Domain.Api;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services;

/// <summary>
/// Manager for Pay.nl payments
/// </summary>
public partial class PayNLPaymentManager : IPayNLPaymentManager
{
    #region Methods


    /// <summary>
    /// Void product payment
    /// </summary>
    /// <param name="transaction"></param>
    /// <param name="reason"></param>        
    /// <returns></returns>
    public virtual async Task<bool> VoidPaymentAsync(PayNLTransaction transaction, string reason)
    {
        // Without a TGU order id nothing is sent and the result is false.
        if (string.IsNullOrWhiteSpace(transaction.TguOrderId))
            return false;

        var settings = await LoadSettingsAsync(transaction.StoreId);

        try
        {
            var response = await _apiClient.VoidOrderAsync(GetCredentials(settings), transaction.StatusUrl, transaction.TguOrderId);            

            // A missing response or status gives code 0, which falls into the failure branch.
            var statusCode = response?.Status?.Code ?? 0;

            if (statusCode < 0)
            {
                transaction.Status = PayNLTransactionStatus.Refunded;
                transaction.PayStatusCode = statusCode;
                transaction.PayStatusAction = response!.Status?.Action;
                // The note is the reason followed by PayNLDefaults.RefundRequested, replacing any
                // earlier note.
                transaction.Note = reason + PayNLDefaults.RefundRequested;
                await _transactionService.UpdateTransactionAsync(transaction);

                await _logger.WarningAsync($"Pay.nl refund requested for transaction {GetOrderIdentity(transaction)} " +
                    $"(amount {PayNLMoney.Format(transaction.Amount, transaction.CurrencyCode)}) - reason: {reason}");
                return true;
            }

            await _logger.ErrorAsync($"Pay.nl refund requested for transaction {GetOrderIdentity(transaction)} " +
                $"(reason: {reason}) but API returned status {response?.Status?.Action} (code {statusCode})");
            return false;
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"Pay.nl refund failed for transaction {GetOrderIdentity(transaction)} " +
                $"(amount {PayNLMoney.Format(transaction.Amount, transaction.CurrencyCode)}, reason: {reason}): {ex.Message}", ex);
            return false;
        }
    }
    #endregion      
}
