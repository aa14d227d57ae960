/*
 * Implements the shop's payment-method contract for PAY., and its checkout behaviour depends on
 * the configured CreateOrderMode. With BeforePayment the shop places a pending order and
 * PostProcessPaymentAsync sends the customer on to pay it. With AfterPayment the shop's own
 * payment form and confirm are refused, and an order passes only when its guid matches the one the
 * plugin keeps in the session. Capture, refund and void go to the payment manager. Install and
 * uninstall add and remove the settings, the locale resources and the reconciliation schedule
 * task.
 */
using MelveVo.Plugin.Payments.PayNLPayment.Components;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using MelveVo.Plugin.Payments.PayNLPayment.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Http.Extensions;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Payments.PayNLPayment;

/// <summary>
/// PAY. payment method
/// </summary>
public class PayNLPaymentProcessor : BasePlugin, IPaymentMethod
{
    #region Fields

    /// <summary>
    /// Does the actual PAY. work for capture, refund, void and method checks; the processor only
    /// delegates to it.
    /// </summary>
    private readonly IPayNLPaymentManager _paymentManager;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly ISettingService _settingService;
    private readonly ILocalizationService _localizationService;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly LinkGenerator _linkGenerator;
    private readonly IWebHelper _webHelper;
    private readonly PayNLPaymentSettings _settings;

    #endregion

    #region Ctor

    public PayNLPaymentProcessor(IPayNLPaymentManager paymentManager,
        IOrderTotalCalculationService orderTotalCalculationService,
        ISettingService settingService,
        ILocalizationService localizationService,
        IScheduleTaskService scheduleTaskService,
        IHttpContextAccessor httpContextAccessor,
        LinkGenerator linkGenerator,
        IWebHelper webHelper,
        PayNLPaymentSettings settings)
    {
        _paymentManager = paymentManager;
        _orderTotalCalculationService = orderTotalCalculationService;
        _settingService = settingService;
        _localizationService = localizationService;
        _scheduleTaskService = scheduleTaskService;
        _httpContextAccessor = httpContextAccessor;
        _linkGenerator = linkGenerator;
        _webHelper = webHelper;
        _settings = settings;
    }

    #endregion

    #region Methods

    /// <summary>
    /// BeforePayment: the order waits for payment. AfterPayment: only the order the plugin places
    /// for a PAY. transaction (its order guid in the session) is accepted, never the shop's own confirm.
    /// </summary>
    public async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        // Starts as Pending with no errors, so in BeforePayment mode the order is created unpaid
        // and waits for the PAY. result.
        var result = new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Pending };

        if (_settings.CreateOrderMode == CreateOrderMode.AfterPayment)
        {
            // Outside an HTTP request there is no session, so the guid stays empty and the order
            // is rejected.
            var session = _httpContextAccessor.HttpContext?.Session;
            var orderGuid = session == null ? Guid.Empty : await session.GetAsync<Guid>(PayNLDefaults.SessionToken);

            // Example: the customer presses the shop's normal confirm button. The session holds no
            // guid, or one that differs from this request's OrderGuid, so the error makes the shop
            // refuse the order and show the pay-button text.
            if (orderGuid == Guid.Empty || orderGuid != processPaymentRequest.OrderGuid)
                result.AddError(await _localizationService.GetResourceAsync("Plugins.Payments.PayNLPayment.UsePayButton"));
        }

        return result;
    }

    /// <summary>
    /// BeforePayment: sends the customer to the redirect handler, which starts the PAY. payment
    /// </summary>
    public Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
    {
        // In AfterPayment mode the order exists only after payment, so nothing is redirected here.
        if (_settings.CreateOrderMode == CreateOrderMode.BeforePayment)
        {
            var httpContext = _httpContextAccessor.HttpContext;
            // Builds the path from the route name that RouteProvider registers, passing the new
            // order's id as orderId.
            var url = _linkGenerator.GetPathByRouteValues(httpContext, PayNLDefaults.RedirectHandlerRoute,
                new { orderId = postProcessPaymentRequest.Order.Id });
            httpContext.Response.Redirect(url);
        }

        return Task.CompletedTask;
    }

    public Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
    {
        return Task.FromResult(false);
    }

    /// <summary>
    /// AdditionalFee, or that percentage of the cart total without this fee
    /// </summary>
    public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
    {
        // Flat mode: AdditionalFee is returned unchanged.
        if (!_settings.AdditionalFeePercentage)
            return _settings.AdditionalFee;

        // usePaymentMethodAdditionalFee false leaves this fee out of the base total, so the
        // percentage is not charged on the fee itself.
        var (total, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, usePaymentMethodAdditionalFee: false);
        // Example: a total of 80.00 with AdditionalFee 2.5 gives 80.00 * 2.5 / 100 = 2.00. A null
        // total counts as zero, giving a zero fee. Math.Round rounds midpoints to even here, so
        // 0.125 becomes 0.12.
        return Math.Round((total ?? decimal.Zero) * _settings.AdditionalFee / 100, 2);
    }

    /// <summary>
    /// Capture, refund and void pass the request unchanged to the payment manager and return its
    /// result.
    /// </summary>
    public async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
    {
        return await _paymentManager.CaptureAsync(capturePaymentRequest);
    }

    public async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        return await _paymentManager.RefundAsync(refundPaymentRequest);
    }

    public async Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
    {
        return await _paymentManager.VoidAsync(voidPaymentRequest);
    }

    /// <summary>
    /// A pending order can be paid again through the redirect handler
    /// </summary>
    public Task<bool> CanRePostProcessPaymentAsync(Order order)
    {
        // Example: a pending order that is not cancelled can be paid again, but a paid order or a
        // cancelled pending one cannot.
        return Task.FromResult(order.PaymentStatus == PaymentStatus.Pending && order.OrderStatus != OrderStatus.Cancelled);
    }

    public async Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form)
    {
        var warnings = new List<string>();

        // In AfterPayment mode the shop's payment form step is always refused, so payment can
        // start only from the pay button.
        if (_settings.CreateOrderMode == CreateOrderMode.AfterPayment)
        {
            warnings.Add(await _localizationService.GetResourceAsync("Plugins.Payments.PayNLPayment.UsePayButton"));
            return warnings;
        }

        // An empty choice passes. A non-empty one must have the form of a method tag, checked
        // first, and be among the enabled methods.
        var method = form[PayNLDefaults.MethodFieldName].ToString().Trim();
        if (method.Length > 0 && (!PayNLTextHelper.IsMethodTag(method) || !_paymentManager.IsMethodEnabled(_settings, method)))
            warnings.Add(await _localizationService.GetResourceAsync("Plugins.MelveVo.PayNLPayment.MethodDisabled"));

        return warnings;
    }

    /// <summary>
    /// Keeps the chosen method in the order custom values (read back by GetSelectionFromOrder)
    /// </summary>
    public Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form)
    {
        var request = new ProcessPaymentRequest();

        // Uses the same field and trimming as the validation, so the stored value is the one that
        // was checked. When no method was chosen, nothing is stored.
        var method = form[PayNLDefaults.MethodFieldName].ToString().Trim();
        if (method.Length > 0)
            request.CustomValues[PayNLDefaults.MethodCustomValue] = method;

        return Task.FromResult(request);
    }

    public Type GetPublicViewComponent()
    {
        return typeof(PayNLPaymentViewComponent);
    }

    public async Task<string> GetPaymentMethodDescriptionAsync()
    {
        return await _localizationService.GetResourceAsync("Plugins.Payments.PayNLPayment.PaymentMethodDescription");
    }

    public override string GetConfigurationPageUrl()
    {
        return $"{_webHelper.GetStoreLocation()}Admin/PayNLPaymentSettings/Configure";
    }

    /// <summary>
    /// Saves the default settings, the locale resources and the reconciliation task
    /// </summary>
    public override async Task InstallAsync()
    {
        // Credentials and texts start as empty strings rather than null. Orders default to
        // BeforePayment, with the method list shown and order lines sent. Other settings keep
        // their type defaults, such as false and zero.
        await _settingService.SaveSettingAsync(new PayNLPaymentSettings
        {
            TokenCode = "",
            ApiToken = "",
            ServiceId = "",
            CreateOrderMode = CreateOrderMode.BeforePayment,
            ShowPaymentMethods = true,
            EnabledMethods = "",
            RedirectionTip = "",
            Description = "",
            SendOrderLines = true,
            SerialNumber = ""
        });

        await _localizationService.AddOrUpdateLocaleResourceAsync(InstallLocaleResources.Resources);

        // Inserted only when no task of this type exists, so a reinstall does not add a second
        // one.
        if (await _scheduleTaskService.GetTaskByTypeAsync(PayNLDefaults.TaskType) == null)
        {
            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Name = PayNLDefaults.TaskName,
                Seconds = PayNLDefaults.TaskSeconds,
                Type = PayNLDefaults.TaskType,
                Enabled = true,
                StopOnError = false,
                LastEnabledUtc = DateTime.UtcNow
            });
        }

        await base.InstallAsync();
    }

    public override async Task UninstallAsync()
    {
        await _settingService.DeleteSettingAsync<PayNLPaymentSettings>();

        // Deletes from the same key list the install used, so every key in Resources is removed.
        foreach (var key in InstallLocaleResources.Resources.Keys)
            await _localizationService.DeleteLocaleResourcesAsync(key);

        var task = await _scheduleTaskService.GetTaskByTypeAsync(PayNLDefaults.TaskType);
        if (task != null)
            await _scheduleTaskService.DeleteTaskAsync(task);

        await base.UninstallAsync();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Capture, void, and full and partial refunds are all offered to the shop; the payment manager
    /// does the work.
    /// </summary>
    public bool SupportCapture => true;

    public bool SupportPartiallyRefund => true;

    public bool SupportRefund => true;

    public bool SupportVoid => true;

    public bool SkipPaymentInfo => _settings.SkipPaymentInfo;

    #endregion
}
