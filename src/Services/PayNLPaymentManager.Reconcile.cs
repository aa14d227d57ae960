/*
 * Core of the PayNL payment manager: dependency wiring, the periodic reconciliation pass, small
 * shared helpers, settings access and the cart-charge calculation. ReconcileAsync runs in three
 * stages. It checks a batch of due transactions against PayNL through GetPaymentDataAsync and
 * ProcessPaymentResultAsync, then expires old transactions, then closes stale ones with a note on
 * their order. It finishes by polling for unknown refunds. Settings are loaded per store and
 * cached only for one reconcile run. GetCartChargeAsync converts a primary-currency order total
 * into the charged currency, rate and minor-unit amount.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Http.Extensions;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Domain.Api;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Security;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using Nop.Services.Tax;
using NopCommonServices = Nop.Services.Common;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services
{
    /// <summary>
    /// PAY. payment logic: transactions, settings and order status reconciliation.
    /// </summary>
    public partial class PayNLPaymentManager : IPayNLPaymentManager
    {
        #region Ctor

        /// <summary>
        /// All services are stored as given. _showDebugInfo is copied once from the injected
        /// settings, so its value is fixed for this instance.
        /// </summary>
        public PayNLPaymentManager(IPayNLApiClient apiClient,
            IPayNLTransactionService transactionService,
            IAddressService addressService,
            ICountryService countryService,
            IStateProvinceService stateProvinceService,
            ICustomerService customerService,
            IGenericAttributeService genericAttributeService,
            IProductService productService,
            IOrderService orderService,
            ICurrencyService currencyService,
            IShoppingCartService shoppingCartService,
            IOrderTotalCalculationService orderTotalCalculationService,
            IOrderProcessingService orderProcessingService,
            IPriceCalculationService priceCalculationService,
            IPriceFormatter priceFormatter,
            ITaxService taxService,
            IGiftCardService giftCardService,
            IRewardPointService rewardPointService,
            IPaymentService paymentService,
            ISettingService settingService,
            ILocalizationService localizationService,
            ILanguageService languageService,
            IStoreService storeService,
            IStaticCacheManager staticCacheManager,
            ILocker locker,
            IHttpContextAccessor httpContextAccessor,
            IWorkContext workContext,
            IStoreContext storeContext,
            Nop.Services.Helpers.IWebHelper webHelper,
            ILogger logger,
            CurrencySettings currencySettings,
            OrderSettings orderSettings,
            ShippingSettings shippingSettings,
            ShoppingCartSettings shoppingCartSettings,
            PayNLPaymentSettings payNLPaymentSettings,
            ZENDATRALogger zendatraLogger)
        {
            _apiClient = apiClient;
            _transactionService = transactionService;
            _addressService = addressService;
            _countryService = countryService;
            _stateProvinceService = stateProvinceService;
            _customerService = customerService;
            _genericAttributeService = genericAttributeService;
            _productService = productService;
            _orderService = orderService;
            _currencyService = currencyService;
            _shoppingCartService = shoppingCartService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _orderProcessingService = orderProcessingService;
            _priceCalculationService = priceCalculationService;
            _priceFormatter = priceFormatter;
            _taxService = taxService;
            _giftCardService = giftCardService;
            _rewardPointService = rewardPointService;
            _paymentService = paymentService;
            _settingService = settingService;
            _localizationService = localizationService;
            _languageService = languageService;
            _storeService = storeService;
            _staticCacheManager = staticCacheManager;
            _locker = locker;
            _httpContextAccessor = httpContextAccessor;
            _workContext = workContext;
            _storeContext = storeContext;
            _webHelper = webHelper;
            _logger = logger;
            _currencySettings = currencySettings;
            _orderSettings = orderSettings;
            _shippingSettings = shippingSettings;
            _shoppingCartSettings = shoppingCartSettings;
            _showDebugInfo = payNLPaymentSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        #endregion

        #region Reconcile

        /// <summary>
        /// Reconciliation pass: checks open or unconfirmed transactions against PAY., processes the
        /// reported result, expires old transactions and flags transactions that were never confirmed.
        /// </summary>
        public virtual async Task ReconcileAsync()
        {
            // One timestamp is used for every cutoff in this run and for the staleness check after
            // processing.
            var now = DateTime.UtcNow;
            // The cache lives only for this call, so each run reads current settings at most once
            // per store.
            var settingsByStore = new Dictionary<int, PayNLPaymentSettings>();

            async Task<PayNLPaymentSettings> GetSettingsCachedAsync(int storeId)
            {
                if (!settingsByStore.TryGetValue(storeId, out var storeSettings))
                {
                    storeSettings = await LoadSettingsAsync(storeId);
                    settingsByStore[storeId] = storeSettings;
                }

                return storeSettings;
            }

            // Cutoffs are derived from now: the normal and long maximum age in days, a minimum age
            // in minutes that skips very recent transactions, and a cap on the batch size.
            var transactions = await _transactionService.GetTransactionsToReconcileAsync(
                now.AddDays(-PayNLDefaults.ReconcileMaxAgeDays),
                now.AddDays(-PayNLDefaults.ReconcileLongMaxAgeDays),
                now.AddMinutes(-PayNLDefaults.ReconcileMinAgeMinutes),
                PayNLDefaults.ReconcileBatchSize);
            foreach (var transaction in transactions)
            {
                try
                {
                    var settings = await GetSettingsCachedAsync(transaction.StoreId);
                    // Transactions of stores without credentials are skipped silently and left
                    // unchanged.
                    if (!HasCredentials(settings))
                        continue;

                    var data = await GetPaymentDataAsync(transaction);
                    if (data == null || data.IsOpen)
                    {
                        //no result, or the shopper can still complete the payment
                        await _transactionService.UpdateTransactionAsync(transaction);
                        continue;
                    }

                    // Runs in non-quick mode, so it may wait for the order lock and poll for the
                    // order.
                    var result = await ProcessPaymentResultAsync(transaction, data, "reconcile", false);
                    await LogAsync($"Reconcile: {GetOrderIdentity(transaction)} -> {GetStatusLog(data)} ({result.State}, order {result.Order?.Id})");

                    // Reloads the transaction, since processing may have saved it. It is updated
                    // again only if its UpdatedOnUtc is still earlier than this run's start.
                    var updated = await _transactionService.GetTransactionByIdAsync(transaction.Id);
                    if (updated != null && updated.UpdatedOnUtc < now)
                        await _transactionService.UpdateTransactionAsync(updated);
                }
                catch (NoFoundOrderException exception)
                {
                    // A missing order is logged as information. The per-item try blocks keep one
                    // failing transaction from stopping the batch.
                    await LogAsync("Reconcile: " + exception.Message);
                }
                catch (Exception exception)
                {
                    await _logger.ErrorAsync($"PayNL reconcile failed for {GetOrderIdentity(transaction)}: {exception.Message}", exception);
                }
            }

            // Uses the normal maximum age as the expiry cutoff and logs only when something was
            // expired.
            var expired = await _transactionService.ExpireTransactionsAsync(now.AddDays(-PayNLDefaults.ReconcileMaxAgeDays));
            if (expired > 0)
                await LogAsync($"Reconcile: {expired} transactions expired");

            //safety net for callbacks that never arrived: stop checking after a long while, mark the
            //transaction expired and note the last known status on the order
            var abandoned = await _transactionService.GetStaleTransactionsAsync(now.AddDays(-PayNLDefaults.ReconcileLongMaxAgeDays), PayNLDefaults.ReconcileBatchSize);
            foreach (var transaction in abandoned)
            {
                try
                {
                    var previousStatus = transaction.Status;
                    // The previous status is kept in the note before Status is overwritten with
                    // Expired.
                    transaction.Status = PayNLTransactionStatus.Expired;
                    transaction.Note = $"Stopped checking ({previousStatus}, {transaction.PayStatusAction} {transaction.PayStatusCode}) after {PayNLDefaults.ReconcileLongMaxAgeDays} days";
                    await _transactionService.UpdateTransactionAsync(transaction);

                    var message = $"Payment not confirmed: {GetOrderIdentity(transaction)}, {PayNLMoney.Format(transaction.Amount, transaction.CurrencyCode)} ({transaction.PayStatusAction}, {transaction.PayStatusCode}) after {PayNLDefaults.ReconcileLongMaxAgeDays} days, no further status changes received. Check the order manually.";
                    await _logger.WarningAsync($"PayNL {message}");

                    var order = await GetOrderForTransactionAsync(transaction);
                    // The order note is written only when an order exists for the transaction.
                    if (order != null)
                        await SaveOrderNoteAsync(order, message, false, false);
                }
                catch (Exception exception)
                {
                    await _logger.ErrorAsync($"PayNL stale cleanup failed for {GetOrderIdentity(transaction)}: {exception.Message}", exception);
                }
            }

            try
            {
                // Checks refunds between the long maximum age and UnknownRefundMinAgeMinutes ago.
                // Errors are logged so that reconciliation itself does not throw.
                await PollUnknownRefundsAsync(now.AddDays(-PayNLDefaults.ReconcileLongMaxAgeDays), now.AddMinutes(-PayNLDefaults.UnknownRefundMinAgeMinutes));
            }
            catch (Exception exception)
            {
                await _logger.ErrorAsync("PayNL unknown-refund check failed: " + exception.Message, exception);
            }
        }

        #endregion

        #region Service-task helpers

        private async Task<string> GetResourceAsync(string resource)
        {
            return await _localizationService.GetResourceAsync(resource);
        }

        /// <summary>
        /// Builds a cache key from the given parameters with the given cache time.
        /// </summary>
        private CacheKey GetCacheKey(string cacheKey, int cacheTime, params object[] parameters)
        {
            // PrepareKey fills the key template with the parameters, and then the given cache time
            // replaces the default on the prepared key.
            var key = _staticCacheManager.PrepareKey(new CacheKey(cacheKey), parameters);
            key.CacheTime = cacheTime;
            return key;
        }

        private string GetStoreLocation()
        {
            var location = _webHelper.GetStoreLocation();
            // Adds a missing trailing slash so GetExchangeUrl can append the exchange path after
            // trimming its leading slash.
            return location.EndsWith("/") ? location : location + "/";
        }

        private async Task<Currency> GetPrimaryCurrencyAsync()
        {
            return await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        }

        private static bool SameText(string? first, string? second)
        {
            // Treats null as empty, ignores surrounding whitespace and letter case, so null and "
            // " compare equal.
            return string.Equals((first ?? "").Trim(), (second ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Rounds an amount with the rounding the given currency uses.
        /// </summary>
        private async Task<decimal> RoundToCurrencyAsync(decimal amount, Currency? currency)
        {
            return await _priceCalculationService.RoundPriceAsync(amount, currency);
        }

        /// <summary>
        /// Creates a traceable PAY. order number: the order GUID followed by a random part,
        /// shortened to 41 characters.
        /// </summary>
        private static string GenerateOrderNumber(Guid orderGuid)
        {
            // Each "N" GUID is 32 characters, so the joined string is 65 characters long. Keeping
            // 41 keeps the full order GUID, the hyphen and the first 8 characters of the random
            // GUID.
            var number = $"{orderGuid:N}-{Guid.NewGuid():N}";
            return number.Substring(0, 41);
        }

        /// <summary>
        /// The first eight characters of the order GUID in upper case.
        /// </summary>
        private static string GetShortId(Guid orderGuid)
        {
            return orderGuid.ToString("N").Substring(0, 8).ToUpperInvariant();
        }

        private async Task<Language> GetConfirmLanguageAsync(int languageId)
        {
            // Never returns null. It falls back from the requested language to the first installed
            // language, and then to a new Language with default values.
            var language = languageId > 0 ? await _languageService.GetLanguageByIdAsync(languageId) : null;
            return language ?? (await _languageService.GetAllLanguagesAsync()).FirstOrDefault() ?? new Language();
        }

        private static string DescribeMethod(PayNLTransaction transaction)
        {
            // An empty MethodTag gives "unknown" even when MethodId is set.
            if (!string.IsNullOrEmpty(transaction.MethodTag))
                return $"{transaction.MethodTag} (id {transaction.MethodId})";

            return "unknown";
        }

        #endregion

        #region Settings

        public virtual async Task<PayNLPaymentSettings> LoadSettingsAsync(int storeId)
        {
            return await _settingService.LoadSettingAsync<PayNLPaymentSettings>(storeId);
        }

        public virtual bool HasCredentials(PayNLPaymentSettings settings)
        {
            // All three values must be non-blank. A null settings object counts as having no
            // credentials.
            return settings != null
                && !string.IsNullOrWhiteSpace(settings.TokenCode)
                && !string.IsNullOrWhiteSpace(settings.ApiToken)
                && !string.IsNullOrWhiteSpace(settings.ServiceId);
        }

        public virtual PayNLCredentials GetCredentials(PayNLPaymentSettings settings)
        {
            // Trims each value and turns null settings or values into empty strings, so this never
            // throws on missing settings.
            return new PayNLCredentials(
                (settings?.TokenCode ?? "").Trim(),
                (settings?.ApiToken ?? "").Trim(),
                (settings?.ServiceId ?? "").Trim());
        }

        public virtual string GetExchangeUrl()
        {
            return GetStoreLocation() + PayNLDefaults.ExchangeUrl.TrimStart('/');
        }

        public virtual bool IsPublicUrl(string url)
        {
            return PayNLTextHelper.IsPublicUrl(url);
        }

        #endregion

        #region Shared maths

        /// <summary>
        /// The PAY. cart charge for an order total: the amount in minor units, the currency it is in
        /// and at what rate the shop's primary store currency converts to it.
        /// </summary>
        public virtual async Task<(long AmountMinor, Currency Currency, decimal Rate)> GetCartChargeAsync(decimal orderTotalPrimary, PayNLPaymentSettings settings)
        {
            // Throws NopException when the primary currency cannot be loaded, because no amount
            // can be computed without it.
            var primary = await GetPrimaryCurrencyAsync() ?? throw new NopException("Primary store currency could not be loaded");

            var currency = primary;
            var rate = decimal.One;
            var amount = orderTotalPrimary;

            // Converts only when multi-currency support is on and the working currency differs
            // from the primary one. Otherwise the primary amount is charged at rate 1.
            if (settings?.SupportMultiCurrency ?? false)
            {
                var working = await _workContext.GetWorkingCurrencyAsync();
                if (working != null && working.Id != primary.Id)
                {
                    currency = working;
                    // The rate is working.Rate divided by primary.Rate. For example, 1.10 / 1.00
                    // gives 1.10. A primary rate of zero or less falls back to 1. The amount
                    // itself comes from the currency service conversion, not from this rate.
                    rate = primary.Rate > decimal.Zero ? working.Rate / primary.Rate : decimal.One;
                    amount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(orderTotalPrimary, working);
                }
            }

            //the total uses the currency's own rounding; per-line amounts round to whole minor units
            amount = await RoundToCurrencyAsync(amount, currency);
            // The rounded amount is turned into minor units for the PayNL charge.
            return (PayNLMoney.ToMinor(amount), currency, rate);
        }

        #endregion
    }
}
