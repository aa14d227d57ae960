/*
 * Coordinates payments between the shop and PAY.: it loads per-store settings and credentials,
 * works out amounts in minor units, reads the service configuration, filters checkout options, and
 * creates PAY. orders for either an existing order or a cart quote. Results come in through
 * ProcessPaymentResultAsync, exchange requests and ReconcileAsync. Capture, void and refund take
 * nopCommerce's request types and return its result types.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Domain.Api;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services;

public interface IPayNLPaymentManager
{
    Task<PayNLPaymentSettings> LoadSettingsAsync(int storeId);

    bool HasCredentials(PayNLPaymentSettings settings);

    PayNLCredentials GetCredentials(PayNLPaymentSettings settings);

    /// <summary>De door ons aangeboden exchange-URL (noGenerate-aanroep).</summary>
    string GetExchangeUrl();

    bool IsPublicUrl(string url);

    /// <summary>
    /// Gives the charge as minor units, the currency entity and the rate from the primary store
    /// currency; for example, 12.34 in a two-decimal currency gives 1234.
    /// </summary>
    Task<(long AmountMinor, Currency Currency, decimal Rate)> GetCartChargeAsync(decimal orderTotalPrimary,
        PayNLPaymentSettings settings);

    /// <summary>
    /// Same triple for a placed order, except that the currency comes back as a string.
    /// </summary>
    Task<(long AmountMinor, string CurrencyCode, decimal Rate)> GetOrderAmountAsync(Order order, PayNLPaymentSettings settings);

    Task<PayNLServiceConfig> GetServiceConfigAsync(PayNLPaymentSettings settings);

    Task<PayNLServiceConfig> GetServiceConfigUncachedAsync(PayNLCredentials credentials);

    /// <summary>
    /// The result is nullable, so callers must handle the case where no configuration is returned.
    /// </summary>
    Task<PayNLServiceConfig?> GetCachedServiceConfigAsync(PayNLPaymentSettings settings);

    Task ClearServiceConfigCacheAsync();

    bool IsMethodEnabled(PayNLPaymentSettings settings, string tag);

    PayNLCheckoutOption? FindOption(PayNLServiceConfig config, string tag);

    int GetMethodId(PayNLCheckoutOption option);

    /// <summary>
    /// amountMinor and currencyCode take the same kind of values that the amount methods above
    /// return.
    /// </summary>
    IList<PayNLCheckoutOption> GetCheckoutOptions(PayNLServiceConfig config, PayNLPaymentSettings settings,
        long amountMinor, string currencyCode, string billingCountry, bool afterPayment);

    IList<string> GetImageUrls(PayNLCheckoutOption option);

    Task<string?> GetMethodNameAsync(int storeId, int methodId, int languageId);

    string? GetSelectionFromOrder(Order order);

    Task<IList<string>> GetCartWarningsAsync(IList<ShoppingCartItem> cart, Customer customer, Store store,
        PayNLPaymentSettings settings);

    /// <summary>
    /// The quote returned here is the input CreateOrderForCartAsync expects, so the cart-based flow
    /// builds it first.
    /// </summary>
    Task<PayNLCartQuote> BuildCartQuoteAsync(IList<ShoppingCartItem> cart, Customer customer, Store store,
        PayNLPaymentSettings settings);

    /// <summary>
    /// Starts from an order that already exists and returns the transaction together with an
    /// unnamed flag.
    /// </summary>
    Task<(PayNLTransaction, bool)> CreateOrderForOrderAsync(Order order, Customer customer, string? returnUrl);

    /// <summary>Verplaatsingsmodus: maak een order aan op basis van het winkelwagenvoorstel.</summary>
    Task<PayNLTransaction> CreateOrderForCartAsync(PayNLCartQuote quote, IList<ShoppingCartItem> cart, Customer customer,
        Store store, string? returnUrl, string? methodTag, string? ipAddress);

    /// <summary>
    /// quick is optional and false unless the caller passes it.
    /// </summary>
    Task<PayNLConfirmResult> ProcessPaymentResultAsync(PayNLTransaction transaction, PayNLPaymentData data, string source,
        bool quick = false);

    /// <summary>
    /// Returns null when no data is obtained; ProcessPaymentResultAsync needs non-null data, so
    /// check the result before passing it on.
    /// </summary>
    Task<PayNLPaymentData?> GetPaymentDataAsync(PayNLTransaction transaction);

    Task<PayNLExchangeResult> ProcessExchangeAsync(PayNLExchange exchange);

    Task ReconcileAsync();

    /// <summary>
    /// Returns null when no order matches the GUID.
    /// </summary>
    Task<Order?> GetNopCommerceOrderAsync(Guid orderGuid);

    Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);

    Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);

    Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);

    /// <summary>
    /// error and displayToCustomer both default to false, so a plain call writes a note that is
    /// neither marked as an error nor shown to the customer.
    /// </summary>
    Task SaveOrderNoteAsync(Order order, string note, bool error = false, bool displayToCustomer = false);
}
