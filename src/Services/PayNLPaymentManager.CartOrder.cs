using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Orders;
using Nop.Services.Payments;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Domain.Api;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services;

/// <summary>
/// Drives the pay.nl payment method: cart quotes, orders, refunds and status exchanges.
/// </summary>
public partial class PayNLPaymentManager : IPayNLPaymentManager
{
    #region Cart quote

    /// <summary>
    /// Works out, for the current cart, the amount to charge (converted if multi-currency applies), a
    /// fingerprint of the checkout inputs and - when order lines are sent - a line snapshot.
    /// Must run in the working language/currency context of the store.
    /// </summary>
    public virtual async Task<PayNLCartQuote> BuildCartQuoteAsync(IList<ShoppingCartItem> cart, Customer customer,
        Store store, PayNLPaymentSettings? settings)
    {
        settings ??= await LoadSettingsAsync(store.Id);

        // Mark this payment method as the one the customer selected.
        await _genericAttributeService.SaveAttributeAsync(customer,
            NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

        //an order total is only present after all the totals calculation (discounts, shipping, reward points...)
        var (orderTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);

        if (!orderTotal.HasValue || orderTotal.Value <= decimal.Zero)
            throw new NopException(await GetResourceAsync("Plugins.Payments.PayNL.Order.EmptyCart"));

        //the language and currency the customer is paying in
        var language = await _workContext.GetWorkingLanguageAsync();
        var workingCurrency = await _workContext.GetWorkingCurrencyAsync();

        //the current customer carries their own language and currency: put them back if they no longer
        //match the working ones
        var currentCustomer = await _workContext.GetCurrentCustomerAsync();
        if (currentCustomer != null && currentCustomer.Id == customer.Id)
        {
            if (language != null && currentCustomer.LanguageId != language.Id)
                await _workContext.SetWorkingLanguageAsync(language);

            if (workingCurrency != null && currentCustomer.CurrencyId != workingCurrency.Id)
                await _workContext.SetWorkingCurrencyAsync(workingCurrency);
        }

        var (amountMinor, currency, rate) = await GetCartChargeAsync(orderTotal.Value, settings);

        //a message here means the amount cannot be charged
        var amountError = await GetAmountErrorAsync(amountMinor);
        if (amountError != null)
            throw new NopException(amountError);
        var currencyCode = (currency.CurrencyCode ?? "").Trim().ToUpperInvariant();

        var quote = new PayNLCartQuote
        {
            OrderTotal = orderTotal.Value,
            AmountMinor = amountMinor,
            Currency = currency,
            CurrencyCode = currencyCode,
            Rate = rate,
            Fingerprint = await GetCartFingerprintAsync(customer, cart, store.Id, orderTotal.Value, currencyCode),
            LanguageId = language?.Id ?? 0,
            CurrencyId = workingCurrency?.Id ?? 0,
            Locale = PayNLLocaleHelper.ToLocale(language?.LanguageCulture)
        };

        //the line snapshot is only built when order lines are sent; a failure building it is logged
        //rather than blocking the customer
        if (settings.SendOrderLines)
            try
            {
                quote.Snapshot = await GetCartSnapshotAsync(cart, customer, store, quote.LanguageId);
            }
            catch (Exception exception)
            {
                await _logger.WarningAsync($"Building the PAY. order lines for customer #{customer.Id} failed: " +
                    $"{exception.Message}. The order will carry no lines (evaluation degrades only).", exception);
                quote.Snapshot = null;
            }

        //a recent transaction of the same checkout is reused, so its order guid stays the same
        var reuse = await _transactionService.GetReusableAfterPaymentTransactionAsync(
            customer.Id, store.Id, quote.Fingerprint, DateTime.UtcNow.AddMinutes(-PayNLDefaults.OrderGuidReuseMinutes));
        //...but not when an order has already been placed under its guid
        if (reuse is not null && await _orderService.GetOrderByGuidAsync(reuse.OrderGuid) != null)
            reuse = null;

        quote.OrderGuid = reuse?.OrderGuid ?? Guid.NewGuid();
        quote.Reused = reuse != null;

        if (_showDebugInfo)
            await LogAsync($"PAY.: Cart quote for customer #{customer.Id} on store #{store.Id}: " +
                $"{orderTotal.Value} (base) -> {PayNLMoney.Format(quote.AmountMinor, quote.CurrencyCode)}, rate {rate}, " +
                $"multi-currency {settings.SupportMultiCurrency}, pay-in locale {quote.Locale}, fingerprint {quote.Fingerprint}, " +
                $"order guid {quote.OrderGuid} (reused: {quote.Reused}), line snapshot {quote.Snapshot != null}.");

        return quote;
    }

    #endregion

    #region Order creation

    /// <summary>
    /// Starts a PAY. order for a cart that has not become a nop order yet, using a quote made by
    /// <see cref="BuildCartQuoteAsync"/>.
    /// </summary>
    public virtual async Task<PayNLTransaction> CreateOrderForCartAsync(PayNLCartQuote quote, IList<ShoppingCartItem> cart,
        Customer customer, Store store, string returnUrl, string methodTag, string ipAddress)
    {
        ArgumentNullException.ThrowIfNull(quote);
        if (cart == null || !cart.Any())
            throw new NopException(await GetResourceAsync("Plugins.Payments.PayNL.Order.CartEmpty"));

        var settings = await LoadSettingsAsync(store.Id);
        if (!HasCredentials(settings))
            throw new NopException(await GetResourceAsync("Plugins.Payments.PayNL.Order.NotConfigured"));

        var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);

        //no shipping address is sent when the customer picks the order up
        Address? shippingAddress = null;
        if (await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart))
        {
            var pickupPoint = _shippingSettings.AllowPickupInStore
                ? await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, store.Id)
                : null;

            if (pickupPoint == null)
                shippingAddress = await _customerService.GetCustomerShippingAddressAsync(customer);
        }

        var language = await GetRequestLanguageAsync(quote.LanguageId);
        var countryCode = await GetRequestCountryCodeAsync(billingAddress);
        var email = PayNLTextHelper.PickEmail(new[] { billingAddress?.Email, customer?.Email });

        var (paymentMethod, resolvedMethodTag) = await ResolveInputAsync(methodTag, settings, quote.AmountMinor,
            quote.CurrencyCode, countryCode, true, email);

        var transaction = new PayNLTransaction
        {
            StoreId = store.Id,
            CustomerId = customer.Id,
            OrderGuid = quote.OrderGuid,
            OrderId = 0,
            Mode = CreateOrderMode.AfterPayment,
            Stamp = GenerateOrderNumber(quote.OrderGuid),
            Reference = GetShortId(quote.OrderGuid),
            Amount = quote.AmountMinor,
            CurrencyCode = quote.CurrencyCode,
            CurrencyRate = quote.Rate,
            OrderTotal = quote.OrderTotal,
            MethodTag = resolvedMethodTag ?? "",
            MethodId = paymentMethod?.Id ?? 0,
            Status = PayNLTransactionStatus.Created,
            CartFingerprint = quote.Fingerprint,
            LanguageId = quote.LanguageId,
            CurrencyId = quote.CurrencyId
        };

        await _transactionService.InsertTransactionAsync(transaction);

        PayNLOrderCreateRequest request;
        try
        {
            request = await CreateOrderRequestAsync(settings, transaction.Reference, transaction, returnUrl, paymentMethod,
                billingAddress, shippingAddress, customer, language, ipAddress);
            await ConfigurePaymentRequestAsync(transaction, settings, quote.Snapshot, quote.Rate, request);

            await _transactionService.UpdateTransactionAsync(transaction);
        }
        catch (Exception exception)
        {
            transaction.Status = PayNLTransactionStatus.Error;
            transaction.Note = exception.Message;
            await _transactionService.UpdateTransactionAsync(transaction);

            throw;
        }

        if (_showDebugInfo)
            await LogAsync($"PAY.: Order started for customer #{customer.Id}, order guid {quote.OrderGuid} " +
                $"(reused: {quote.Reused}), stamp {transaction.Stamp}: {PayNLMoney.Format(quote.AmountMinor, quote.CurrencyCode)} " +
                $"({FormatTransactionTotal(transaction)}). Order lines: {transaction.ProductsMode}, exchange URL configured: {request.ExchangeUrl != null}.");

        await CreatePayNLOrderAsync(settings, transaction, request);

        return transaction;
    }

    /// <summary>
    /// Records a note on an order for store administrators, and mirrors errors to the system log. A missing
    /// order is ignored.
    /// <para/>
    /// <paramref name="displayToCustomer"/> puts the note on the customer's order page as well.
    /// </summary>
    public virtual async Task SaveOrderNoteAsync(Order order, string note, bool error = false,
        bool displayToCustomer = false)
    {
        if (order is null)
            return;

        if (error)
            await _logger.ErrorAsync(note);

        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = note,
            DisplayToCustomer = displayToCustomer,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Sends the order create request to PAY. and stores on the transaction what PAY. returns: the TGU
    /// and PAY order ids, the status URL, the payment URL the customer is sent to and the expiry.
    /// </summary>
    private async Task<PayNLOrder> CreatePayNLOrderAsync(PayNLPaymentSettings settings, PayNLTransaction transaction,
        PayNLOrderCreateRequest request)
    {
        PayNLOrder remoteOrder;
        try
        {
            remoteOrder = await _apiClient.CreateOrderAsync(GetCredentials(settings), request);
        }
        catch (Exception exception)
        {
            transaction.Status = PayNLTransactionStatus.Error;
            transaction.Note = exception.Message;
            await _transactionService.UpdateTransactionAsync(transaction);

            throw;
        }

        var data = PayNLPaymentData.FromOrder(remoteOrder, "create");
        transaction.TguOrderId = data.TguOrderId;
        transaction.PayOrderId = data.PayOrderId;
        ApplyStatus(transaction, data);
        transaction.RedirectUrl = remoteOrder.Links["payment"];
        if (DateTimeOffset.TryParse(data.ExpiresAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiresAt))
            transaction.ExpiresOnUtc = expiresAt.UtcDateTime;
        await _transactionService.UpdateTransactionAsync(transaction);

        return remoteOrder;
    }

    /// <summary>The order total in the primary store currency and the rate the transaction converts it at.</summary>
    private static string FormatTransactionTotal(PayNLTransaction transaction) =>
        $"order total {transaction.OrderTotal:0.00} at rate {transaction.CurrencyRate}";

    #endregion

    #region Refund calculation

    /// <summary>Sums the amounts of the completed and requested refunds, leaving out the given one.</summary>
    private static long SumOtherRefunds(IEnumerable<PayNLRefund> refunds, PayNLRefund? except) =>
        refunds
            .Where(refund => refund.Id != (except?.Id ?? 0) &&
                (refund.Status == PayNLRefundStatus.Completed || refund.Status == PayNLRefundStatus.Requested))
            .Sum(refund => refund.Amount);

    #endregion
}
