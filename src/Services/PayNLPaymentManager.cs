/*
 * Captures an authorized PAY.NL payment for a nopCommerce order and reports the outcome on a
 * CapturePaymentResult. CaptureAsync loads the order's store settings and credentials, then finds
 * the stored transaction, the gateway order id and the status URL. It then takes a lock keyed by
 * the order GUID. Inside the lock it re-reads the gateway status. An already paid order is
 * recorded as captured without a new request, only an order in the Authorize state gets a capture
 * call, and any other state fails. Failures inside the try block become errors on the result
 * instead of escaping.
 */
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using Nop.Services.Tax;
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Nop.Core.Domain.Catalog;
using Newtonsoft.Json;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace MelveVo.Plugin.Payments.PayNLPayment.Services;

public partial class PayNLPaymentManager : IPayNLPaymentManager
{
    private readonly IPayNLApiClient _apiClient;
    private readonly IPayNLTransactionService _transactionService;
    private readonly IAddressService _addressService;
    private readonly ICountryService _countryService;
    private readonly IStateProvinceService _stateProvinceService;
    private readonly ICustomerService _customerService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IProductService _productService;
    private readonly IOrderService _orderService;
    private readonly ICurrencyService _currencyService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IPriceCalculationService _priceCalculationService;
    private readonly IPriceFormatter _priceFormatter;
    private readonly ITaxService _taxService;
    private readonly IGiftCardService _giftCardService;
    private readonly IRewardPointService _rewardPointService;
    private readonly IPaymentService _paymentService;
    private readonly ISettingService _settingService;
    private readonly ILocalizationService _localizationService;
    private readonly ILanguageService _languageService;
    private readonly IStoreService _storeService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly ILocker _locker;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly CurrencySettings _currencySettings;
    private readonly OrderSettings _orderSettings;
    private readonly ShippingSettings _shippingSettings;
    private readonly ShoppingCartSettings _shoppingCartSettings;

    /// <summary>
    /// When false, failures still reach the result as errors but are not written to the log.
    /// </summary>
    private readonly bool _showDebugInfo;

    private readonly ZENDATRALogger _zendatraLogger;

    public virtual async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
    {
        CapturePaymentResult result = new CapturePaymentResult() { };
        Order order = capturePaymentRequest.Order;

        // Settings come from the order's own store, so each store uses its own credentials. This
        // call sits outside the try block, so an exception here propagates to the caller.
        PayNLPaymentSettings settings = await LoadSettingsAsync(order.StoreId);
        if (!HasCredentials(settings))
        {
            result.AddError("error");
            return result;
        }

        PayNLCredentials credentials = GetCredentials(settings);

        try
        {
            (PayNLTransaction transaction, string tguOrderId, string statusUrl) = await ResolveTransactionAsync(order);
            // Without a gateway order id there is nothing to query or capture.
            if (string.IsNullOrWhiteSpace(tguOrderId))
            {
                result.AddError("error");
                return result;
            }

            using PayNLOrderLock.Handle lockHandle = await PayNLOrderLock.LockAsync(order.OrderGuid, PayNLDefaults.OrderLockWaitMs);
            // If the lock is not acquired within PayNLDefaults.OrderLockWaitMs, the capture is
            // refused rather than run unlocked. The using declaration releases the handle on every
            // exit from the try block, including the early returns.
            if (!lockHandle.Entered)
            {
                result.AddError("error");
                return result;
            }

            // The status is read only after the lock is held, so the decision below reflects the
            // order's state at that point.
            PayNLPaymentData current = PayNLPaymentData.FromOrder(await _apiClient.GetOrderStatusAsync(credentials, statusUrl, tguOrderId), "error");
            if (current == null)
            {
                result.AddError($"PAY.NL GetStatus returned no payment details for order {tguOrderId}.");
                return result;
            }

            // When the order is already paid, it is recorded as captured and success is returned
            // without calling capture again, which avoids a second capture request.
            if (current.IsPaid)
            {
                await TransactionPaidAsync(transaction, current);
                ApplyCaptureResult(current, result, order, transaction);
                // The note prefers the captured amount and falls back to the order amount. For
                // example, CapturedMinor 0 and AmountMinor 1250 formats 1250 minor units in
                // current.Currency.
                await SaveOrderNoteAsync(order, $"PAY.NL: Payment captured for order {tguOrderId} - {PayNLMoney.Format(current.CapturedMinor > 0 ? current.CapturedMinor : current.AmountMinor, current.Currency)}.", false, false);
                return result;
            }

            // Only an authorized order can be captured; every other non-paid state ends here with
            // its action and code.
            if (current.StatusCode != PayNLStatus.Authorize)
            {
                result.AddError($"PAY.NL capture failed: order status is {current.StatusAction} ({current.StatusCode}).");
                return result;
            }

            PayNLPaymentData captured;
            try
            {
                // If the gateway rejects the capture with ERROR_STATUS or ERROR_PARAMETER, the
                // status is re-read instead. An order that became paid between the check and this
                // call then still counts as captured.
                captured = PayNLPaymentData.FromOrder(await _apiClient.CaptureOrderAsync(credentials, statusUrl, tguOrderId), "capture");
            }
            catch (PayNLException exc) when (exc.IsCode("ERROR_STATUS", "ERROR_PARAMETER"))
            {
                captured = PayNLPaymentData.FromOrder(await _apiClient.GetOrderStatusAsync(credentials, statusUrl, tguOrderId), "error");
            }

            // The null-conditional accesses keep the message valid when no payment details came
            // back.
            if (captured == null || !captured.IsPaid)
            {
                result.AddError($"PAY.NL capture failed: order status is {captured?.StatusAction} ({captured?.StatusCode}).");
                return result;
            }

            await TransactionPaidAsync(transaction, captured);
            ApplyCaptureResult(captured, result, order, transaction);
            await SaveOrderNoteAsync(order, $"PAY.NL: Payment captured for order {tguOrderId} - {PayNLMoney.Format(captured.CapturedMinor > 0 ? captured.CapturedMinor : captured.AmountMinor, captured.Currency)}.", false, false);

            // This diagnostic is written only after an actual capture call, not on the
            // already-paid path.
            if (_showDebugInfo)
            {
                await LogAsync($"PayNLPaymentManager.CaptureAsync: Captured order {order.Id}; tgu_orderid={tguOrderId}; status={captured.StatusAction}; code={captured.StatusCode}");
            }
        }
        catch (PayNLException exc)
        {
            if (this._showDebugInfo)
                await this.LogAsync($"PayNLPaymentManager.CaptureAsync: Failed for order {order.Id}: {exc.Status} {exc.Code} {exc.Message}");

            // Gateway exceptions keep their message, prefixed so the source of the error is clear.
            result.AddError("PAY.NL error " + exc.Message);
        }
        catch (Exception exc)
        {
            if (this._showDebugInfo)
                await this.LogAsync($"PayNLPaymentManager.CaptureAsync: Failed for order {order.Id}: {exc.Message}");

            // For other exceptions, the inner exception's message is preferred when one exists.
            result.AddError(exc.InnerException?.Message ?? exc.Message);
        }

        return result;
    }
}
