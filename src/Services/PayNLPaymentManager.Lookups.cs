/*
 * Lookup helpers used around a PayNL order. They find the authorized transaction of a store order,
 * fetch a remote PayNL status and check it against the local transaction, and resolve the billing
 * country code. They also convert an order total to minor units in the transaction currency, and
 * pick the request language and the store order behind a transaction. Most of them fall back in
 * steps, such as order id then GUID, or order rate then transaction rate, and return null when
 * nothing usable is found.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Domain.Api;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Payments;
using Nop.Services.Tax;

#nullable enable

namespace MelveVo.Plugin.Payments.PayNLPayment.Services;

public partial class PayNLPaymentManager : IPayNLPaymentManager
{
    /// <summary>
    /// Searches transactions by order id first and then by order GUID, and takes the first
    /// Authorized one that has a TguOrderId. If none is found, the order's
    /// AuthorizationTransactionId is used, trimmed, but only when PayNLTextHelper.IsTguOrderId
    /// accepts it. Otherwise all three values are null.
    /// </summary>
    private async Task<(PayNLTransaction? Transaction, string? ApiOrderId, string? StatusUrl)> ResolveTransactionAsync(Order order)
    {
        var transactions = await this._transactionService.GetTransactionsByOrderIdAsync(order.Id);

        var transaction = transactions
            .Concat(await this._transactionService.GetTransactionsByOrderGuidAsync(order.OrderGuid))
            .FirstOrDefault(t => t.Status == PayNLTransactionStatus.Authorized && !string.IsNullOrWhiteSpace(t.TguOrderId));

        if (transaction != null)
            return (transaction, transaction.TguOrderId, transaction.StatusUrl);

        if (PayNLTextHelper.IsTguOrderId(order.AuthorizationTransactionId))
            return (null, order.AuthorizationTransactionId.Trim(), null);

        return (null, null, null);
    }

    private async Task<PayNLPaymentData?> GetRemoteOrderAsync(PayNLTransaction transaction, string? tguOrderId)
    {
        ArgumentNullException.ThrowIfNull(transaction);

        // This flag is captured before the reference is chosen. It decides below whether the
        // response is matched by its ids or by its stamp.
        var hasLocalOrderReference = !string.IsNullOrWhiteSpace(transaction.TguOrderId) ||
            !string.IsNullOrWhiteSpace(transaction.PayOrderId);
        // The reference is chosen in this order: an explicit tguOrderId (trimmed), then the stored
        // TguOrderId, then the stored PayOrderId.
        var apiReference = !string.IsNullOrWhiteSpace(tguOrderId)
            ? tguOrderId.Trim()
            : !string.IsNullOrWhiteSpace(transaction.TguOrderId)
                ? transaction.TguOrderId
                : transaction.PayOrderId;

        if (string.IsNullOrWhiteSpace(apiReference))
            return null;

        var settings = await this.LoadSettingsAsync(transaction.StoreId);
        if (!this.HasCredentials(settings))
            return null;

        // The stored StatusUrl is only passed when no explicit tguOrderId was given, so an
        // explicit id is always looked up by reference alone.
        var remoteOrder = await this._apiClient.GetOrderStatusAsync(
            this.GetCredentials(settings),
            string.IsNullOrWhiteSpace(tguOrderId) ? transaction.StatusUrl : null,
            apiReference);

        var paymentData = PayNLPaymentData.FromOrder(remoteOrder, "PayNLStatus");
        if (paymentData == null)
            return null;

        var matchesTguOrderId = !string.IsNullOrWhiteSpace(transaction.TguOrderId) &&
                                string.Equals(paymentData.TguOrderId, transaction.TguOrderId, StringComparison.OrdinalIgnoreCase);
        var matchesPayOrderId = !string.IsNullOrWhiteSpace(transaction.PayOrderId) &&
                                string.Equals(paymentData.PayOrderId, transaction.PayOrderId, StringComparison.OrdinalIgnoreCase);
        var matchesStamp = !string.IsNullOrWhiteSpace(paymentData.Extra1) &&
                           string.Equals(paymentData.Extra1, transaction.Stamp, StringComparison.Ordinal);

        // When the transaction has a TguOrderId or a PayOrderId, the response must match one of
        // them, ignoring case. Only when neither is stored does the stamp in Extra1 decide, with
        // an exact comparison. A response that fails this check is logged and null is returned.
        if (hasLocalOrderReference
            ? !matchesTguOrderId && !matchesPayOrderId
            : !matchesStamp)
        {
            await this._logger.WarningAsync($"Rejected PayNL status response for order {apiReference}: TguOrderId={paymentData.TguOrderId}, PayOrderId={paymentData.PayOrderId}, Stamp={paymentData.Extra1}, Expected={GetOrderIdentity(transaction)}.");
            return null;
        }

        // An id match wins over a differing stamp. For example, a response with the right
        // TguOrderId but another Extra1 is still returned, and only a warning is logged.
        if (!string.IsNullOrWhiteSpace(paymentData.Extra1) && !matchesStamp)
        {
            await this._logger.WarningAsync($"Ignoring PayNL status stamp mismatch for order {apiReference}: Actual={paymentData.Extra1}, Expected={transaction.Stamp}.");
        }

        return paymentData;
    }

    /// <summary>
    /// Returns null when there is no address or country id, when the country is unknown, or when
    /// the trimmed code is not two characters long. Otherwise it returns the code in upper case.
    /// </summary>
    private async Task<string?> GetRequestCountryCodeAsync(Address? address)
    {
        if (address?.CountryId is not int countryId)
            return null;

        var country = await this._countryService.GetCountryByIdAsync(countryId);
        var countryCode = (country?.TwoLetterIsoCode ?? string.Empty).Trim().ToUpperInvariant();
        return countryCode.Length == 2 ? countryCode : null;
    }

    /// <summary>
    /// When the transaction currency differs from the primary currency, the order total is
    /// multiplied by a rate. The order's CurrencyRate is used if the customer currency equals the
    /// transaction currency and the rate is above 0. Otherwise the transaction's rate is used if it
    /// is above 0, and otherwise 1. For example, 100.00 at rate 1.1 becomes 110.00. The result is
    /// then rounded for the transaction currency, or for the primary currency when that code is
    /// unknown, before conversion to minor units.
    /// </summary>
    private async Task<long> GetShopOrderAmountInMinorAsync(Order order, PayNLTransaction transaction)
    {
        var primaryCurrency = await this.GetPrimaryCurrencyAsync();
        var amount = order.OrderTotal;

        if (!SameText(transaction.CurrencyCode, primaryCurrency?.CurrencyCode))
        {
            var currencyRate = SameText(order.CustomerCurrencyCode, transaction.CurrencyCode) &&
                               order.CurrencyRate > 0
                ? order.CurrencyRate
                : transaction.CurrencyRate > 0
                    ? transaction.CurrencyRate
                    : 1m;

            amount *= currencyRate;
        }

        var currency = await this._currencyService.GetCurrencyByCodeAsync(transaction.CurrencyCode) ?? primaryCurrency;
        amount = await this.RoundToCurrencyAsync(amount, currency);

        return PayNLMoney.ToMinor(amount);
    }

    /// <summary>
    /// Uses the given language only when the id is positive and the language exists. Otherwise it
    /// falls back to the current working language.
    /// </summary>
    private async Task<Language> GetRequestLanguageAsync(int languageId)
    {
        var language = languageId > 0
            ? await this._languageService.GetLanguageByIdAsync(languageId)
            : null;

        return language ?? await this._workContext.GetWorkingLanguageAsync();
    }

    /// <summary>
    /// Looks the order up by id when the id is positive and the order exists. Otherwise it looks
    /// the order up by its GUID.
    /// </summary>
    private async Task<Order?> GetOrderForTransactionAsync(PayNLTransaction transaction)
    {
        return (transaction.OrderId > 0
                   ? await this._orderService.GetOrderByIdAsync(transaction.OrderId)
                   : null)
               ?? await this._orderService.GetOrderByGuidAsync(transaction.OrderGuid);
    }
}
