/*
 * Works out the amount sent to PAY. for an order, and fetches and caches PAY.'s service
 * configuration. It also looks up and filters payment methods, and collects checkout warnings for
 * a cart. The service config lives in a static cache keyed by token code and service id. A cache
 * miss calls the API, and a failed call stores an empty config under a separate key, so further
 * requests skip the API until that entry expires. Method lookups read that config and hand
 * filtering, method ids and image URLs to PayNLMethodFilter. GetCartWarningsAsync runs the store's
 * own cart checks plus PAY.-specific ones and returns distinct, non-blank messages.
 */
using System.Text.Json;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Domain.Api;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services;

public partial class PayNLPaymentManager : IPayNLPaymentManager
{
    #region Amount and service config

    /// <summary>
    /// Returns the amount in minor units, the upper-cased currency code and the rate applied. It
    /// throws NopException when no primary currency is set or GetAmountErrorAsync rejects the
    /// amount.
    /// </summary>
    public virtual async Task<(long AmountMinor, string CurrencyCode, decimal Rate)> GetOrderAmountAsync(
        Order order, PayNLPaymentSettings settings)
    {
        ArgumentNullException.ThrowIfNull(order);

        var primary = await GetPrimaryCurrencyAsync() ?? throw new NopException("Primary store currency is not set.");

        var currency = primary;
        var currencyCode = primary.CurrencyCode;
        var rate = decimal.One;
        var amount = order.OrderTotal;

        // The customer's currency is used only when multi-currency support is on, the order has a
        // customer currency code, and that code differs from the primary one. In every other case
        // the primary currency at rate 1 is used.
        if ((settings?.SupportMultiCurrency ?? false) &&
            !string.IsNullOrWhiteSpace(order.CustomerCurrencyCode) &&
            !SameText(order.CustomerCurrencyCode, primary.CurrencyCode))
        {
            // If the customer currency code is not found, the code is still sent, but rounding
            // falls back to the primary currency.
            currency = await _currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode) ?? primary;
            currencyCode = order.CustomerCurrencyCode;
            // A rate of zero or less is treated as 1, so the amount is never zeroed. Example: an
            // order total of 100.00 at rate 1.20 becomes 120.00.
            rate = order.CurrencyRate > decimal.Zero ? order.CurrencyRate : decimal.One;
            amount = order.OrderTotal * rate;
        }

        // The amount is rounded to the currency's precision before the minor-unit conversion, so
        // the minor amount matches the rounded price.
        amount = await RoundToCurrencyAsync(amount, currency);

        var minor = PayNLMoney.ToMinor(amount);
        currencyCode = (currencyCode ?? string.Empty).Trim().ToUpperInvariant();

        if (_showDebugInfo)
        {
            await LogAsync($"Order amount: order #{order.Id}, order total {order.OrderTotal}, customer currency {order.CustomerCurrencyCode}, " +
                $"currency rate {order.CurrencyRate}, multi-currency {settings?.SupportMultiCurrency}, amount {PayNLMoney.Format(minor, currencyCode)}, rate {rate}");
        }

        // Any message from GetAmountErrorAsync is thrown, which stops the payment from being
        // created with that amount.
        var amountError = await GetAmountErrorAsync(minor);
        if (amountError is not null)
            throw new NopException(amountError);

        return (minor, currencyCode, rate);
    }

    public virtual async Task<PayNLServiceConfig> GetServiceConfigUncachedAsync(PayNLCredentials credentials)
    {
        // API exceptions propagate to the caller; only caching errors are caught and logged here.
        var config = await _apiClient.GetServiceConfigAsync(credentials);

        try
        {
            // A successful fetch replaces the cached config and deletes the failure marker, so an
            // earlier failure can't hide a service that has recovered.
            await _staticCacheManager.SetAsync(GetCacheKey(PayNLDefaults.ConfigCacheKey, PayNLDefaults.ConfigCacheMinutes,
                credentials.TokenCode, credentials.ServiceId), config);
            await _staticCacheManager.RemoveAsync(GetCacheKey(PayNLDefaults.ConfigFailedCacheKey, PayNLDefaults.ConfigFailedCacheMinutes,
                credentials.TokenCode, credentials.ServiceId));
        }
        catch (Exception ex)
        {
            await LogAsync("Could not cache the service config: " + ex.Message);
        }

        return config;
    }

    public virtual async Task<PayNLServiceConfig> GetServiceConfigAsync(PayNLPaymentSettings settings)
    {
        // With no credentials the result is null, which differs from an empty config, the signal
        // for a failed fetch.
        if (!HasCredentials(settings))
            return null;

        var credentials = GetCredentials(settings);

        try
        {
            var cacheKey = GetCacheKey(PayNLDefaults.ConfigCacheKey, PayNLDefaults.ConfigCacheMinutes,
                credentials.TokenCode, credentials.ServiceId);

            // The real config is checked first, then the failure marker; either one returns
            // without calling PAY.
            var cached = await _staticCacheManager.GetAsync(cacheKey, (PayNLServiceConfig)null);
            if (cached is not null)
                return cached;

            var failedKey = GetCacheKey(PayNLDefaults.ConfigFailedCacheKey, PayNLDefaults.ConfigFailedCacheMinutes,
                credentials.TokenCode, credentials.ServiceId);

            var failed = await _staticCacheManager.GetAsync(failedKey, (PayNLServiceConfig)null);
            if (failed is not null)
                return failed;

            try
            {
                return await GetServiceConfigUncachedAsync(credentials);
            }
            catch (Exception ex)
            {
                await _logger.WarningAsync(
                    "Could not fetch the service config for service " + credentials.ServiceId + ": " + ex.Message,
                    ex);
                // The failed fetch is stored as an empty config carrying the error and no checkout
                // options. Cached under the failure key, it makes later calls return it until the
                // entry expires.
                var empty = new PayNLServiceConfig
                {
                    IsEmpty = true,
                    Error = ex.Message,
                    CheckoutOptions = []
                };

                await _staticCacheManager.SetAsync(failedKey, empty);
                return empty;
            }
        }
        catch (Exception ex)
        {
            // This outer catch covers errors from the cache itself. Its empty result is not
            // cached, so the next call tries again.
            await _logger.WarningAsync("Could not fetch the service config: " + ex.Message, ex);
            return new PayNLServiceConfig
            {
                IsEmpty = true,
                Error = ex.Message,
                CheckoutOptions = []
            };
        }
    }

    /// <summary>
    /// Never calls the API. It returns null when credentials are missing, on a cache miss, or when
    /// the cache throws.
    /// </summary>
    public virtual async Task<PayNLServiceConfig> GetCachedServiceConfigAsync(PayNLPaymentSettings settings)
    {
        if (!HasCredentials(settings))
            return null;

        try
        {
            var credentials = GetCredentials(settings);
            return await _staticCacheManager.GetAsync(
                GetCacheKey(PayNLDefaults.ConfigCacheKey, PayNLDefaults.ConfigCacheMinutes,
                    credentials.TokenCode, credentials.ServiceId),
                (PayNLServiceConfig)null);
        }
        catch
        {
            return null;
        }
    }

    public virtual async Task ClearServiceConfigCacheAsync()
    {
        // Removes every cache entry whose key starts with ConfigCachePrefix in one call, covering
        // all credential pairs.
        await _staticCacheManager.RemoveByPrefixAsync(PayNLDefaults.ConfigCachePrefix);
    }

    #endregion

    #region Methods

    public virtual bool IsMethodEnabled(PayNLPaymentSettings settings, string tag)
    {
        return PayNLMethodFilter.IsMethodEnabled(settings?.EnabledMethods, tag);
    }

    public virtual PayNLCheckoutOption FindOption(PayNLServiceConfig config, string tag)
    {
        // Tags are compared trimmed and case-insensitive, and the first matching option wins.
        if (config?.CheckoutOptions is null || string.IsNullOrWhiteSpace(tag))
            return null;

        return config.CheckoutOptions.FirstOrDefault(o => o is not null &&
            string.Equals(o.Tag?.Trim(), tag.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    public virtual int GetMethodId(PayNLCheckoutOption option)
    {
        return PayNLMethodFilter.GetMethodId(option);
    }

    public virtual IList<PayNLCheckoutOption> GetCheckoutOptions(
        PayNLServiceConfig config, PayNLPaymentSettings settings,
        long amountMinor, string currencyCode, string billingCountry, bool afterPayment)
    {
        return PayNLMethodFilter.Filter(
            config, settings?.EnabledMethods, amountMinor, currencyCode, billingCountry, afterPayment);
    }

    public virtual IList<string> GetImageUrls(PayNLCheckoutOption option)
    {
        return PayNLMethodFilter.ImageUrls(option);
    }

    public virtual async Task<string> GetMethodNameAsync(int storeId, int methodId, int languageId)
    {
        // A method id of zero or less has no name.
        if (methodId <= 0)
            return null;

        try
        {
            var settings = await LoadSettingsAsync(storeId);
            var config = await GetServiceConfigAsync(settings);
            if (config?.CheckoutOptions is null)
                return null;

            var language = await GetConfirmLanguageAsync(languageId);

            // Payment methods nested in each option are searched first; only then are options
            // matched on their own method id. The name comes from the translation for the language
            // culture, or the trimmed plain name. Any exception yields null, so the name lookup
            // never fails.
            foreach (var option in config.CheckoutOptions.Where(o => o is not null))
            {
                var method = option.PaymentMethods?.FirstOrDefault(m => m is not null && m.Id == methodId);
                if (method is not null)
                    return PayNLLocaleHelper.Pick(method.Translations, "Name", language?.LanguageCulture) ?? method.Name?.Trim();
            }

            var match = config.CheckoutOptions.FirstOrDefault(o => o is not null && GetMethodId(o) == methodId);
            if (match is null)
                return null;

            return PayNLLocaleHelper.Pick(match.Translations, "Name", language?.LanguageCulture) ?? match.Name?.Trim();
        }
        catch
        {
            return null;
        }
    }

    public virtual string GetSelectionFromOrder(Order order)
    {
        // The method tag is read from the order's custom values XML and returned only when it is a
        // valid tag. Missing or unparsable XML gives null.
        if (order is null || string.IsNullOrWhiteSpace(order.CustomValuesXml))
            return null;

        try
        {
            var values = new CustomValues();
            values.FillByXml(order.CustomValuesXml, false);

            var tag = values
                .FirstOrDefault(v => string.Equals(v.Name, PayNLDefaults.MethodCustomValue, StringComparison.OrdinalIgnoreCase))
                ?.Value?.ToString()?.Trim();

            return PayNLTextHelper.IsMethodTag(tag) ? tag : null;
        }
        catch
        {
            return null;
        }
    }

    #endregion

    #region Cart

    public virtual async Task<IList<string>> GetCartWarningsAsync(
        IList<ShoppingCartItem> cart, Customer customer, Store store, PayNLPaymentSettings settings)
    {
        var warnings = new List<string>();

        // An empty or null cart, or a total of zero or less, returns a single warning at once,
        // because the remaining checks need a priced cart.
        if (cart is null || !cart.Any())
        {
            warnings.Add(await GetResourceAsync("Plugins.Payments.PayNLPayment.Warnings.CartEmpty"));
            return warnings;
        }

        var cartTotal = (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, null, true)).Item1;
        if (!cartTotal.HasValue || cartTotal.Value <= decimal.Zero)
        {
            warnings.Add(await GetResourceAsync("Plugins.Payments.PayNLPayment.Warnings.CartTotalZero"));
            return warnings;
        }

        var checkoutAttributesXml = await _genericAttributeService.GetAttributeAsync<string>(customer,
            NopCustomerDefaults.CheckoutAttributes, store.Id);
        // The store's own cart checks and per-item checks run before the PAY.-specific ones, and
        // their warnings are merged into the same list.
        warnings.AddRange(await _shoppingCartService.GetShoppingCartWarningsAsync(cart, checkoutAttributesXml, true));

        foreach (var sci in cart)
        {
            var product = await _productService.GetProductByIdAsync(sci.ProductId);
            warnings.AddRange(await _shoppingCartService.GetShoppingCartItemWarningsAsync(customer, sci.ShoppingCartType, product,
                store.Id, sci.AttributesXml, sci.CustomerEnteredPrice, sci.RentalStartDateUtc, sci.RentalEndDateUtc,
                sci.Quantity, false, sci.Id, true, true, true, true, true));
        }

        var workingCurrency = await _workContext.GetWorkingCurrencyAsync();

        if (!await _orderProcessingService.ValidateMinOrderSubtotalAmountAsync(cart))
        {
            // Minimum order amounts are configured in the primary currency and converted into the
            // working currency for display.
            var minAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderSubtotalAmount, workingCurrency);
            warnings.Add(string.Format(await GetResourceAsync("Plugins.Payments.PayNLPayment.Warnings.MinOrderSubtotalAmount"),
                await _priceFormatter.FormatPriceAsync(minAmount, true, false)));
        }

        if (!await _orderProcessingService.ValidateMinOrderTotalAmountAsync(cart))
        {
            var minAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderTotalAmount, workingCurrency);
            warnings.Add(string.Format(await GetResourceAsync("Plugins.Payments.PayNLPayment.Warnings.MinOrderTotalAmount"),
                await _priceFormatter.FormatPriceAsync(minAmount, true, false)));
        }

        var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
        // An email counts if either the billing address or the customer has one that PickEmail
        // accepts.
        if (billingAddress is null)
            warnings.Add(await GetResourceAsync("Plugins.Payments.PayNLPayment.Warnings.BillingAddressMissing"));
        else if (PayNLTextHelper.PickEmail(new[] { billingAddress.Email, customer.Email }) is null)
            warnings.Add(await GetResourceAsync("Plugins.Payments.PayNLPayment.Warnings.EmailMissing"));

        if (await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart))
        {
            var pickupPoint = await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer,
                NopCustomerDefaults.SelectedPickupPointAttribute, store.Id);

            // A selected pickup point replaces the address and shipping option only when pickup in
            // store is allowed.
            if (!_shippingSettings.AllowPickupInStore || pickupPoint is null)
            {
                var shippingAddress = await _customerService.GetCustomerShippingAddressAsync(customer);
                var shippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer,
                    NopCustomerDefaults.SelectedShippingOptionAttribute, store.Id);

                if (shippingAddress is null || shippingOption is null)
                    warnings.Add(await GetResourceAsync("Plugins.Payments.PayNLPayment.Warnings.ShippingMissing"));
            }
        }

        // Blank messages are dropped and duplicates removed, because the store checks and item
        // checks can report the same warning.
        return warnings.Where(w => !string.IsNullOrWhiteSpace(w)).Distinct().ToList();
    }

    #endregion
}
