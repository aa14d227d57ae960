using System;
using System.Collections.Generic;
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
        await wz.SaveAttributeAsync(customer,
            NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

        //an order total is only present after all the totals calculation (discounts, shipping, reward points...)
        var (orderTotal, _, _, _, _, _) = await xe.GetShoppingCartTotalAsync(cart);

        if (!orderTotal.HasValue || orderTotal.Value <= decimal.Zero)
            throw new NopException(await T("Plugins.Payments.PayNL.Order.EmptyCart"));

        //the language and currency the customer is paying in
        var language = await xt.GetWorkingLanguageAsync();
        var workingCurrency = await xt.GetWorkingCurrencyAsync();

        //the current customer carries their own language and currency: put them back if they no longer
        //match the working ones
        var currentCustomer = await xt.GetCurrentCustomerAsync();
        if (currentCustomer != null && currentCustomer.Id == customer.Id)
        {
            if (language != null && currentCustomer.LanguageId != language.Id)
                await xt.SetWorkingLanguageAsync(language);

            if (workingCurrency != null && currentCustomer.CurrencyId != workingCurrency.Id)
                await xt.SetWorkingCurrencyAsync(workingCurrency);
        }

        var (amountMinor, currency, rate) = await GetCartChargeAsync(orderTotal.Value, settings);

        //a message here means the amount cannot be charged
        var capReached = await GetCartAmountCapReachedAsync(amountMinor);
        if (capReached != null)
            throw new NopException(capReached);
        var currencyCode = (currency.CurrencyCode ?? "").Trim().ToUpperInvariant();

        var quote = new PayNLCartQuote
        {
            OrderTotal = orderTotal.Value,
            AmountMinor = amountMinor,
            Currency = currency,
            CurrencyCode = currencyCode,
            Rate = rate,
            Fingerprint = await ComputeCartFingerprintAsync(cart, customer, store.Id, orderTotal.Value, currencyCode),
            LanguageId = language?.Id ?? 0,
            CurrencyId = workingCurrency?.Id ?? 0,
            Locale = PayNLLocaleHelper.ToLocale(language?.LanguageCulture)
        };

        //the line snapshot is only built when order lines are sent; a failure building it is logged
        //rather than blocking the customer
        if (settings.SendOrderLines)
            try
            {
                quote.Snapshot = await BuildSnapshotFromCartAsync(cart, customer, store, quote.LanguageId);
            }
            catch (Exception exception)
            {
                await xw.WarningAsync($"Building the PAY. order lines for customer #{customer.Id} failed: " +
                    $"{exception.Message}. The order will carry no lines (evaluation degrades only).", exception);
                quote.Snapshot = null;
            }

        //a recent transaction of the same checkout is reused, so its order guid stays the same
        var reuse = await wu.GetReusableAfterPaymentTransactionAsync(
            customer.Id, store.Id, quote.Fingerprint, DateTime.UtcNow.AddMinutes(-PayNLDefaults.OrderGuidReuseMinutes));
        //...but not when an order has already been placed under its guid
        if (reuse is not null && await xb.GetOrderByGuidAsync(reuse.OrderGuid) != null)
            reuse = null;

        quote.OrderGuid = reuse?.OrderGuid ?? Guid.NewGuid();
        quote.Reused = reuse != null;

        if (yb)
            await LogInformationAsync($"PAY.: Cart quote for customer #{customer.Id} on store #{store.Id}: " +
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
            throw new NopException(await T("Plugins.Payments.PayNL.Order.CartEmpty"));

        var settings = await LoadSettingsAsync(store.Id);
        if (!HasCredentials(settings))
            throw new NopException(await T("Plugins.Payments.PayNL.Order.NotConfigured"));

        var billingAddress = await wy.GetCustomerBillingAddressAsync(customer);

        //no shipping address is sent when the customer picks the order up
        Address? shippingAddress = null;
        if (await xd.ShoppingCartRequiresShippingAsync(cart))
        {
            var pickupPoint = xz.AllowPickupInStore
                ? await wz.GetAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, store.Id)
                : null;

            if (pickupPoint == null)
                shippingAddress = await wy.GetCustomerShippingAddressAsync(customer);
        }

        var language = await GetQuoteLanguageAsync(quote.LanguageId);
        var countryCode = await GetCountryCodeAsync(billingAddress);
        var email = PayNLTextHelper.PickEmail(new[] { billingAddress?.Email, customer?.Email });

        var (paymentMethod, resolvedMethodTag) = await ResolvePaymentMethodAsync(settings, methodTag, quote.AmountMinor,
            quote.CurrencyCode, countryCode, email, true);

        var transaction = new PayNLTransaction
        {
            StoreId = store.Id,
            CustomerId = customer.Id,
            OrderGuid = quote.OrderGuid,
            OrderId = 0,
            Mode = CreateOrderMode.AfterPayment,
            Stamp = CreateStamp(quote.OrderGuid),
            Reference = CreateReference(quote.OrderGuid),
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

        await wu.InsertTransactionAsync(transaction);

        PayNLOrderCreateRequest request;
        try
        {
            request = await BuildOrderRequestAsync(settings, transaction, billingAddress, shippingAddress, customer,
                language, ipAddress, returnUrl, transaction.Reference, paymentMethod);
            await ApplyOrderProductsAsync(request, settings, quote.Snapshot, quote.Rate, transaction);

            await wu.UpdateTransactionAsync(transaction);
        }
        catch (Exception exception)
        {
            transaction.Status = PayNLTransactionStatus.Error;
            transaction.Note = exception.Message;
            await wu.UpdateTransactionAsync(transaction);

            throw;
        }

        if (yb)
            await LogInformationAsync($"PAY.: Order started for customer #{customer.Id}, order guid {quote.OrderGuid} " +
                $"(reused: {quote.Reused}), stamp {transaction.Stamp}: {PayNLMoney.Format(quote.AmountMinor, quote.CurrencyCode)} " +
                $"({FormatTransactionTotal(transaction)}). Order lines: {transaction.ProductsMode}, exchange URL configured: {request.ExchangeUrl != null}.");

        await RefreshPaymentStateAsync(settings, transaction, request);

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
            await xw.ErrorAsync(note);

        await xb.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = note,
            DisplayToCustomer = displayToCustomer,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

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
