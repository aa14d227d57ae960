/*
 * Renders the PayNL payment-info panel at checkout by filling a PaymentInfoModel and handing it to
 * a view. InvokeAsync loads the per-store settings and sets the basic flags. It then stops early,
 * showing only warnings, when the licence has expired or credentials are missing. Otherwise, in
 * AfterPayment mode or when methods should be shown, it adds cart warnings, the cart total, the
 * billing country, selectable payment methods, the start-payment URL and terms-of-service links.
 * The manager supplies settings, service configuration and checkout options, while
 * AddMethodsToModelAsync turns the options into method entries and logs any failure instead of
 * throwing.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.PayNLPayment;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using MelveVo.Plugin.Payments.PayNLPayment.Models;
using MelveVo.Plugin.Payments.PayNLPayment.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Payments.PayNLPayment.Components
{
    /// <summary>
    /// View component for rendering PayNL payment information on the payment-method step.
    /// </summary>
    [ViewComponent(Name = "PayNLPayment")]
    public class PayNLPaymentViewComponent : NopViewComponent
    {
        /// <summary>
        /// The manager is the single source of settings, credential checks, service configuration,
        /// cart warnings, charge amounts, checkout options and image URLs for this component.
        /// </summary>
        private readonly IPayNLPaymentManager _manager;
        private readonly ICountryService _countryService;
        private readonly ICustomerService _customerService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly IShoppingCartService _shoppingCartService;
        private readonly ILocalizationService _localizationService;
        private readonly INopUrlHelper _nopUrlHelper;
        private readonly IWorkContext _workContext;
        private readonly IStoreContext _storeContext;
        private readonly IWebHelper _webHelper;
        private readonly ILogger _logger;
        private readonly CommonSettings _commonSettings;
        private readonly OrderSettings _orderSettings;
        /// <summary>
        /// Used only to read the licence status and the licence message shown when it has expired.
        /// </summary>
        private readonly TestDataPlugin _vsn;
        private readonly bool _debug;
        private readonly ZENDATRALogger _zendatraLogger;

        public PayNLPaymentViewComponent(IPayNLPaymentManager payNLPaymentManager,
            ICountryService countryService,
            ICustomerService customerService,
            IOrderTotalCalculationService orderTotalCalculationService,
            IShoppingCartService shoppingCartService,
            ILocalizationService localizationService,
            INopUrlHelper nopUrlHelper,
            IWorkContext workContext,
            IStoreContext storeContext,
            IWebHelper webHelper,
            ILogger logger,
            CommonSettings commonSettings,
            OrderSettings orderSettings,
            PayNLPaymentSettings payNLPaymentSettings,
            TestDataPlugin vsn,
            ZENDATRALogger zendatraLogger
            )
        {
            _manager = payNLPaymentManager;
            _countryService = countryService;
            _customerService = customerService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _shoppingCartService = shoppingCartService;
            _localizationService = localizationService;
            _nopUrlHelper = nopUrlHelper;
            _workContext = workContext;
            _storeContext = storeContext;
            _webHelper = webHelper;
            _logger = logger;
            _commonSettings = commonSettings;
            _orderSettings = orderSettings;
            _vsn = vsn;
            // The debug flag comes from the injected settings instance at construction. The
            // per-store settings loaded in InvokeAsync do not change it.
            _debug = payNLPaymentSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        /// <summary>
        /// Builds the payment info model and renders the payment info view.
        /// </summary>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public async Task<IViewComponentResult> InvokeAsync()
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            // Settings are loaded for the current store, so every later decision follows that
            // store's configuration.
            var settings = await _manager.LoadSettingsAsync(store.Id);

            // TestMode starts from the setting and can only be raised to true later, when the
            // service configuration reports test mode.
            var model = new PaymentInfoModel
            {
                CreateOrderMode = settings.CreateOrderMode,
                ShowPaymentMethods = settings.ShowPaymentMethods,
                TestMode = settings.TestMode,
                RedirectionTip = await GetRedirectionTipAsync(settings, store.Id)
            };

            var viewPath = await ResolveViewPathHelper.GetViewPathAsync("PaymentInfo.cshtml");

            // An expired licence blocks checkout and shows the licence message instead.
            LicenseStatus licenseStatus;
            try
            {
                // A throwing lookup is logged and the status is treated as Registered, so
                // rendering continues.
                licenseStatus = await _vsn.GetLicenseStatusAsync();
            }
            catch (Exception e)
            {
                try
                {
                    // Any failure while logging is swallowed so it cannot replace the original
                    // error path.
                    await _logger.ErrorAsync(e.Message, e, null);
                }
                catch
                {
                }

                licenseStatus = LicenseStatus.Registered;
            }

            // Both expired states return the view with only the licence message as a warning.
            if (licenseStatus == LicenseStatus.Expired || licenseStatus == LicenseStatus.TrialExpired)
            {
                model.Warnings.Add(await _vsn.GetMessageAboutLicenceAsync());
                return await ViewAsync(viewPath, model);
            }

            // Without credentials show a storefront message.
            if (!_manager.HasCredentials(settings))
            {
                model.Warnings.Add(
                    await _localizationService.GetResourceAsync("Plugins.Payments.PayNLPayment.WarningMissingCredentials"));
                return await ViewAsync(viewPath, model);
            }

            // The cart and method work below runs only when one of these holds. For example, with
            // CreateOrderMode not AfterPayment and ShowPaymentMethods false, the panel returns
            // here with just the base flags.
            var showMethodPicker = settings.CreateOrderMode == CreateOrderMode.AfterPayment
                                   || settings.ShowPaymentMethods;

            if (!showMethodPicker)
            {
                var serviceConfig = await _manager.GetCachedServiceConfigAsync(settings);
                // The OR keeps a configured TestMode of true; a null config leaves the flag as it
                // was.
                model.TestMode = model.TestMode || (serviceConfig?.TestMode == true);
                return await ViewAsync(viewPath, model);
            }

            var customer = await _workContext.GetCurrentCustomerAsync();

            var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);

            var afterPayment = settings.CreateOrderMode == CreateOrderMode.AfterPayment;
            // Cart warnings matter only in AfterPayment mode; any warning stops further model
            // building.
            if (afterPayment)
            {
                // AfterPayment mode shows the cart warnings and stops when there are any.
                foreach (var warning in await _manager.GetCartWarningsAsync(cart, customer, store, settings))
                {
                    model.Warnings.Add(warning);
                }

                if (model.Warnings.Any())
                {
                    return await ViewAsync(viewPath, model);
                }
            }

            decimal? orderTotal = null;
            // An empty cart leaves orderTotal null, which later skips method listing.
            if (cart.Any())
            {
                (orderTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
            }

            var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
            string billingCountry = null;
            // The pattern only matches when the address exists and has a CountryId. A code such as
            // " nl" becomes "NL"; an unknown country leaves billingCountry null.
            if (billingAddress?.CountryId is { } countryId)
            {
                var country = await _countryService.GetCountryByIdAsync(countryId);
                billingCountry = country?.TwoLetterIsoCode?.Trim().ToUpperInvariant();
            }

            // Methods are listed only for a positive total, so a zero or missing total takes the
            // else branch and only refreshes TestMode.
            if (settings.ShowPaymentMethods && orderTotal is { } total && total > 0)
            {

                    // This path uses the uncached service configuration call, unlike the other two
                    // branches.
                    await AddMethodsToModelAsync(model, settings, total, billingCountry, afterPayment);
                
            }
            else
            {
                var serviceConfig = await _manager.GetCachedServiceConfigAsync(settings);
                model.TestMode = model.TestMode || (serviceConfig?.TestMode == true);
            }

            if (afterPayment)
            {
                // Passing a protocol makes RouteUrl produce an absolute URL using the current
                // request's scheme. It is set only in AfterPayment mode.
                model.StartPaymentUrl = Url.RouteUrl(PayNLDefaults.StartPaymentRoute, null, _webHelper.GetCurrentRequestProtocol());
                // ToS section - links the visitor to the terms-of-service topic.
                model.TermsOfServiceRequired = _orderSettings.TermsOfServiceOnOrderConfirmPage;
                // The popup flag and both topic URLs are filled only when the order settings
                // require terms-of-service acceptance on the confirm page.
                if (model.TermsOfServiceRequired)
                {
                    model.TermsOfServicePopup = _commonSettings.PopupForTermsOfServiceLinks;
                    model.TermsOfServiceUrl = await _nopUrlHelper.RouteTopicUrlAsync(
                        NopTopicDefaults.Conditions, null, null, null);
                    model.TermsOfServicePopupUrl = Url.RouteUrl("TopicPopup", new { SystemName = NopTopicDefaults.Conditions });
                }
            }

            // Rendered outside the checkout controller - flag the model as used by an external checkout plugin.
            var controller = "";
            try
            {
                // A missing value gives "", and a non-string value throws and is also turned into
                // "".
                controller = (string)RouteData.Values["controller"] ?? "";
            }
            catch
            {
                controller = "";
            }

            // The comparison ignores case, so "Checkout" counts as the checkout controller. Any
            // other name, such as an empty one, marks the model as rendered by an external
            // checkout.
            if (!controller.Equals("checkout", StringComparison.InvariantCultureIgnoreCase))
            {
                model.ExternalCheckoutPlugin = true;
            }

            if (_debug)
            {
                // Lists the method tags joined by commas, so an empty method list logs "methods=".
                await logAsync($"paymentInfo routed by controller '{controller}' mode={settings.CreateOrderMode} startUrl={model.StartPaymentUrl} orderTotal={orderTotal} billingCountry={billingCountry} methods={string.Join(",", model.Methods.Select(m => m.Tag))} terms={model.TermsOfServiceRequired} testMode={model.TestMode}");
            }

            return await ViewAsync(viewPath, model);
        }

        /// <summary>
        /// Prefers the store- and language-specific RedirectionTip setting. Otherwise it wraps the
        /// HTML-encoded description resource in a span, and returns an empty string when both are
        /// blank.
        /// </summary>
        private async Task<string> GetRedirectionTipAsync(PayNLPaymentSettings settings, int storeId)
        {
            var language = await _workContext.GetWorkingLanguageAsync();
            var localized = await _localizationService.GetLocalizedSettingAsync(
                settings,
                s => s.RedirectionTip,
                language.Id,
                storeId);

            if (!string.IsNullOrWhiteSpace(localized))
            {
                return localized;
            }

            var fallbackLabel = await _localizationService.GetResourceAsync("Plugins.Payments.PayNLPayment.PaymentMethodDescription");
            return string.IsNullOrWhiteSpace(fallbackLabel)
                ? string.Empty
                : $"<span>{WebUtility.HtmlEncode(fallbackLabel)}</span>";
        }

        private async Task logAsync(string message)
        {
            // Both checks guard the call, so a null logger or a disabled debug flag makes this a
            // no-op.
            if (!_debug || _zendatraLogger == null)
            {
                return;
            }
            await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Fills model.Methods from the checkout options for the cart charge. It may also raise
        /// model.TestMode, and it never throws to the caller.
        /// </summary>
        private async Task AddMethodsToModelAsync(PaymentInfoModel model,
            PayNLPaymentSettings settings,
            decimal orderTotal,
            string billingCountry,
            bool afterPayment)
        {
            try
            {
                // The manager converts the decimal total into a minor-unit amount and a currency.
                // The third tuple element is not used here.
                var (amountMinor, currency, _) = await _manager.GetCartChargeAsync(orderTotal, settings);
                var config = await _manager.GetServiceConfigAsync(settings);

                // A null configuration adds no methods and raises no error, so the view renders
                // without a picker.
                if (config != null)
                {
                    if (config.TestMode)
                    {
                        model.TestMode = true;
                    }

                    var language = await _workContext.GetWorkingLanguageAsync();

                    // The manager filters options by amount, currency code, billing country and
                    // mode; a null currency passes a null code.
                    foreach (var option in _manager.GetCheckoutOptions(config, settings, amountMinor,
                                 currency?.CurrencyCode, billingCountry, afterPayment))
                    {
                        // The name uses the translation for the working language's culture first,
                        // then the trimmed option name, then the trimmed tag.
                        model.Methods.Add(new PayNLMethodModel
                        {
                            Tag = option.Tag.Trim(),
                            Name = PayNLLocaleHelper.Pick(option.Translations, "Name", language?.LanguageCulture)
                                   ?? option.Name?.Trim()
                                   ?? option.Tag.Trim(),
                            ImageUrls = _manager.GetImageUrls(option)
                        });
                    }
                }
            }
            catch (Exception e)
            {
                // Methods already added before a failure stay in the model, and the caller still
                // renders the view.
                await _logger.ErrorAsync($"PayNLPayment: error while listing payment methods: {e.Message}", e);
            }
        }
    }
}
