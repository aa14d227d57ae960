using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Factories;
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
    private readonly IPayNLApiClient _api;
    private readonly IPayNLTransactionService _trx;
    private readonly IAddressService _addr;
    private readonly ICountryService _country;
    private readonly IStateProvinceService _state;
    private readonly ICustomerService _cust;
    private readonly IGenericAttributeService _gen;
    private readonly IProductService _prod;
    private readonly IOrderService _ords;
    private readonly ICurrencyService _currency;
    private readonly IShoppingCartService _cart;
    private readonly IOrderTotalCalculationService _totals;
    private readonly IOrderProcessingService _proc;
    private readonly IPriceCalculationService _price;
    private readonly IPriceFormatter _format;
    private readonly ITaxService _tax;
    private readonly IGiftCardService _gc;
    private readonly IRewardPointService _rws;
    private readonly IPaymentService _pay;
    private readonly ISettingService _set;
    private readonly ILocalizationService _loc;
    private readonly ILanguageService _lang;
    private readonly IStoreService _sto;
    private readonly IStaticCacheManager _cache;
    private readonly ILocker _locker;
    private readonly IHttpContextAccessor _http;
    private readonly IWorkContext _work;
    private readonly IStoreContext _store;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _log;
    private readonly CurrencySettings _moneySet;
    private readonly OrderSettings _orderSet;
    private readonly ShippingSettings _shipSet;
    private readonly ShoppingCartSettings _cartSet;

    private readonly bool _logRaw;

    private readonly ZENDATRALogger _zendatra;

    public virtual async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
    {
        CapturePaymentResult result = new CapturePaymentResult() { };
        Order order = capturePaymentRequest.Order;

        PayNLPaymentSettings settings = await LoadSettingsAsync(order.StoreId);
        if (!HasCredentials(settings))
        {
            result.AddError("error");
            return result;
        }

        PayNLCredentials c = GetCredentials(settings);

        try
        {
            (PayNLTransaction trx, string tguOrderId, string statusUrl) = await _EnsureOrderAsync(order);
            if (string.IsNullOrWhiteSpace(tguOrderId))
            {
                result.AddError("error");
                return result;
            }

            using PayNLOrderLock.Handle lockHandle = await PayNLOrderLock.LockAsync(order.OrderGuid, PayNLDefaults.OrderLockWaitMs);
            if (!lockHandle.Entered)
            {
                result.AddError("error");
                return result;
            }

            PayNLPaymentData current = PayNLPaymentData.FromOrder(await _api.GetOrderStatusAsync(c, statusUrl, tguOrderId), "error");
            if (current == null)
            {
                result.AddError($"PAY.NL GetStatus returned no payment details for order {tguOrderId}.");
                return result;
            }

            if (current.IsPaid)
            {
                await SaveTrxAsync(trx, current);
                _MarkPaid(current, ref result, ref trx);
                await SaveOrderNoteAsync(order, $"PAY.NL: Payment captured for order {tguOrderId} - {PayNLMoney.Format(current.CapturedMinor > 0 ? current.CapturedMinor : current.AmountMinor, current.Currency)}.", false, false);
                return result;
            }

            if (current.StatusCode != 95)
            {
                result.AddError($"PAY.NL capture failed: order status is {current.StatusAction} ({current.StatusCode}).");
                return result;
            }

            PayNLPaymentData captured;
            try
            {
                captured = PayNLPaymentData.FromOrder(await _api.CaptureOrderAsync(c, statusUrl, tguOrderId), "capture");
            }
            catch (PayNLException exc) when (exc.IsCode("ERROR_STATUS", "ERROR_PARAMETER"))
            {
                captured = PayNLPaymentData.FromOrder(await _api.GetOrderStatusAsync(c, statusUrl, tguOrderId), "error");
            }

            if (captured == null || !captured.IsPaid)
            {
                result.AddError($"PAY.NL capture failed: order status is {captured?.StatusAction} ({captured?.StatusCode}).");
                return result;
            }

            await SaveTrxAsync(trx, captured);
            _MarkPaid(captured, ref result, ref trx);
            await SaveOrderNoteAsync(order, $"PAY.NL: Payment captured for order {tguOrderId} - {PayNLMoney.Format(captured.CapturedMinor > 0 ? captured.CapturedMinor : captured.AmountMinor, captured.Currency)}.", false, false);

            if (_logRaw)
            {
                await _LogAsync($"PayNLPaymentManager.CaptureAsync: Captured order {order.Id}; tgu_orderid={tguOrderId}; status={captured.StatusAction}; code={captured.StatusCode}");
            }
        }
        catch (PayNLException exc)
        {
            if (this._logRaw)
                await this._LogAsync($"PayNLPaymentManager.CaptureAsync: Failed for order {order.Id}: {exc.Status} {exc.Code} {exc.Message}");

            result.AddError("PAY.NL error " + exc.Message);
        }
        catch (Exception exc)
        {
            if (this._logRaw)
                await this._LogAsync($"PayNLPaymentManager.CaptureAsync: Failed for order {order.Id}: {exc.Message}");

            result.AddError(exc.InnerException?.Message ?? exc.Message);
        }

        return result;
    }
}
