using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Domain.Api;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services;

public partial class PayNLPaymentManager : IPayNLPaymentManager
{
    #region [ Methods #4 - Refunds ]

    /// <summary>
    /// Requests a full refund of a transaction unless a non-rejected refund already exists.
    /// </summary>
    public async Task<bool> BookedAsync(PayNLTransaction transaction, string? reason = null)
    {
        if (string.IsNullOrWhiteSpace(transaction.PayOrderId) || transaction.Amount <= 0)
            return false;

        PayNLPaymentSettings settings = await LoadSettingsAsync(transaction.StoreId);
        IList<PayNLRefund> refunds = await _repository.GetRefundsByTransactionIdAsync(transaction.Id);
        if (refunds.Any(r => r.Status != PayNLRefundStatus.Rejected))
        {
            await LogAsync($"{GetChannelDescription(transaction)} / Refund already exists: {string.Join(", ", refunds.Select(r => r.Id + ": " + r.Status))}");
            return refunds.Any(r => r.Status is PayNLRefundStatus.Completed or PayNLRefundStatus.Requested);
        }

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
        await _repository.InsertRefundAsync(refund);

        try
        {
            string? exchangeUrl = GetExchangeUrl();
            PayNLRefundResponse response = await _service.RefundAsync(
                GetCredentials(settings),
                transaction.PayOrderId,
                new PayNLRefundRequest
                {
                    Amount = new PayNLAmount { Value = refund.Amount, Currency = refund.CurrencyCode },
                    Description = PayNLTextHelper.Truncate($"refund {transaction.Reference}", PayNLDefaults.DescriptionMaxLength),
                    ExchangeUrl = IsPublicUrl(exchangeUrl) ? exchangeUrl : null
                });

            refund.Status = PayNLRefundStatus.Requested;
            refund.RefundCode = response.RefundedTransactions?.LastOrDefault(r => !string.IsNullOrWhiteSpace(r?.Refund?.Id))?.Refund?.Id;
            refund.Message = reason + "\n send refund";
            await _repository.UpdateRefundAsync(refund);

            transaction.Status = PayNLTransactionStatus.Refunded;
            transaction.Note = reason + "\n refund: " + (refund.RefundCode ?? refund.Id.ToString()) + "\n o";
            await _repository.UpdateTransactionAsync(transaction);

            await _logger.WarningAsync($"{GetChannelDescription(transaction)} / Refunded {PayNLMoney.Format(transaction.Amount, transaction.CurrencyCode)} reason: {reason} RefundCode: {refund.RefundCode}");
            return true;
        }
        catch (Exception ex)
        {
            refund.Status = ex is PayNLException { IsTransport: true } ? PayNLRefundStatus.GatewayFailure : PayNLRefundStatus.Failed;
            refund.Message = reason + " error:" + ex.Message;
            await _repository.UpdateRefundAsync(refund);

            await _logger.ErrorAsync($"{GetChannelDescription(transaction)} / Refunded {PayNLMoney.Format(transaction.Amount, transaction.CurrencyCode)} reason: {reason} error: {ex.Message}", ex);

            return false;
        }
    }

    #endregion

    #region [ Methods #6 - Status update logic ]

    /// <summary>
    /// Applies the payment data to the transaction: a paid payment first, otherwise an authorized one.
    /// </summary>
    private async Task<bool> UpdateTransactionStatusAsync(PayNLTransaction transaction, PayNLPaymentData data, string? reason)
    {
        if (data.IsPaid)
            return await PayAsync(transaction, reason);

        if (data.IsAuthorized)
            return await AuthorizeAsync(transaction, reason);

        return false;
    }

    #endregion
}
