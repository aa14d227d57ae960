/*
 * Serves the admin configuration page for the PayNL payment plugin, in per-store scope: showing
 * stored settings, saving posted ones, testing credentials, and handling the log file and trial
 * actions. The GET Configure builds a ConfigurationModel from the settings loaded for the active
 * store scope, then asks the payment manager for an uncached service config to fill the payment
 * method list and raise warnings about mode, exchange URL and order-creation choices. The save and
 * test-connection posts both end by calling that GET action again, so the page is always rebuilt
 * from what is stored. The log file and trial actions redirect back to it.
 */
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Domain.Api;
using MelveVo.Plugin.Payments.PayNLPayment.Helpers;
using MelveVo.Plugin.Payments.PayNLPayment.Models;
using MelveVo.Plugin.Payments.PayNLPayment.Services;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services.Helpers;

namespace MelveVo.Plugin.Payments.PayNLPayment.Controllers
{
    /// <summary>
    /// Every action requires the manage-payment-methods permission, and every helper below routes
    /// user feedback through the notification service.
    /// </summary>
    public class PayNLPaymentSettingsController : BaseAdminController
    {
        #region Fields

        private readonly IPayNLPaymentManager _payNlPaymentManager;

        private readonly ISettingService _settingService;

        private readonly IStaticCacheManager _staticCacheManager;
        private readonly ILanguageService _languageService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IStoreContext _storeContext;
        private readonly IWorkContext _workContext;
        private readonly ILogger _logger;
        private readonly PaymentSettings _paymentSettings;

        /// <summary>
        /// Captured once in the constructor from the injected settings, so during a save it still
        /// holds the debug flag as it was before the posted values were stored.
        /// </summary>
        private bool _enableLog;
        private readonly TestDataPlugin _licence;
        private readonly ZENDATRALogger _zendatraLogger;

        #endregion

        #region Ctor

        /// <summary>
        /// Only assigns dependencies; the plugin settings object is read for its debug flag and not
        /// kept.
        /// </summary>
        public PayNLPaymentSettingsController(IPayNLPaymentManager payNLPaymentManager,
            ISettingService settingService,
            IStaticCacheManager staticCacheManager,
            ILanguageService languageService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IStoreContext storeContext,
            IWorkContext workContext,
            Nop.Services.Logging.ILogger logger,
            Nop.Core.Domain.Payments.PaymentSettings paymentSettings,
            PayNLPaymentSettings payNLPaymentSettings,
            TestDataPlugin vsn,
            ZENDATRALogger zendatraLogger)
        {
            _payNlPaymentManager = payNLPaymentManager;
            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _languageService = languageService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _storeContext = storeContext;
            _workContext = workContext;
            _logger = logger;

            _paymentSettings = paymentSettings;
            _licence = vsn;

            _enableLog = payNLPaymentSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        #endregion

        #region Config

        /// <summary>
        /// Only used on logging
        /// </summary>
        private async Task LogMessageAsync(string message)
        {
            // When debug info is off, messages are dropped without reaching the file logger.
            if (!_enableLog)
                return;

            await _zendatraLogger.LogMessageAsync(message);
        }

        private string GetViewPath(string viewName)
        {
            // For "Configure" this yields PluginLog.Folder followed by "/Views/Configure.cshtml".
            return PluginLog.Folder + "/Views/" + viewName + ".cshtml";
        }

        private async Task HandleVersionAsync()
        {
            // A null or empty message means there is nothing to report, so no notification is
            // raised.
            string aMessage = await _licence.GetMessageAboutLicenceAsync();
            if (!string.IsNullOrEmpty(aMessage))
                ErrorNotification(aMessage);
        }

        /// <summary>
        /// Every call site in this controller uses the default of true, so the message is kept for
        /// the next request; this is what lets ExtendTrial show its outcome after redirecting.
        /// </summary>
        private void ErrorNotification(string message, bool persistForTheNextRequest = true)
        {
            _notificationService.ErrorNotification(message, persistForTheNextRequest);
        }

        private void WarningNotification(string message, bool persistForTheNextRequest = true)
        {
            _notificationService.WarningNotification(message, persistForTheNextRequest);
        }

        private void SuccessNotification(string message, bool persistForTheNextRequest = true)
        {
            _notificationService.SuccessNotification(message, persistForTheNextRequest);
        }

        private async Task<string> LocaleStringAsync(string resource)
        {
            return await _localizationService.GetResourceAsync(resource);
        }

        private async Task<string> GetServiceInfoAsync(PayNLServiceConfig config)
        {
            // The localized format receives the service code as {0}, the name as {1}, the test or
            // default mode text as {2}, and the number of checkout options as {3}, which is 0 when
            // the list is null.
            var format = await LocaleStringAsync("Plugins.PayNL.RedirectTip");
            var mode = config.TestMode ? await LocaleStringAsync("Plugins.PayNL.RedirectTipTest") : await LocaleStringAsync("Plugins.PayNL.RedirectTipDefault");

            return string.Format(format, config.Code, config.Name, mode, (config.CheckoutOptions ?? new()).Count);
        }

        private async Task<string> GetMethodLimitsAsync(PayNLCheckoutOption option)
        {
            // Null options and null methods are dropped first, so the min and max below never
            // touch a null entry.
            var methods = (option.PaymentMethods ?? new()).Where(m => m != null).ToList();

            // Zero or negative limits count as absent. For MinAmount values 0, 500 and 200 the
            // minimum is 200; if every MaxAmount is 0, DefaultIfEmpty makes max 0 and its slot
            // shows "-".
            long min = methods.Where(m => m.MinAmount > 0).Select(m => m.MinAmount).DefaultIfEmpty(0).Min();
            long max = methods.Where(m => m.MaxAmount > 0).Select(m => m.MaxAmount).DefaultIfEmpty(0).Max();

            // With no usable limit on either side the list shows nothing instead of a "- / -"
            // text.
            if (min <= 0 && max <= 0)
                return "";

            var template = await LocaleStringAsync("Plugins.PayNL.Method.LimitsFormat");
            return string.Format(template,
                min > 0 ? PayNLMoney.Format(min, "EUR") : "-",
                max > 0 ? PayNLMoney.Format(max, "EUR") : "-");
        }

        private async Task<PayNLServiceConfig> PopulateMethodListAsync(ConfigurationModel model, PayNLPaymentSettings settings)
        {
            // Reset first so every early return leaves the flag false; the posted value of this
            // flag later decides whether the save action overwrites EnabledMethods.
            model.MethodListLoaded = false;

            // Without credentials no request is made and the method list shows the no-token
            // message.
            if (!_payNlPaymentManager.HasCredentials(settings))
            {
                model.MethodListError = await LocaleStringAsync("Plugins.PayNL.MethodList.NoApiToken");
                return null;
            }

            PayNLServiceConfig config;
            try
            {
                // The uncached call means each page load contacts the payment service with the
                // stored credentials.
                config = await _payNlPaymentManager.GetServiceConfigUncachedAsync(_payNlPaymentManager.GetCredentials(settings));
            }
            catch (Exception ex)
            {
                // Any failure is logged as a warning and shown in the method list area; returning
                // null lets Configure go on without service data.
                await _logger.WarningAsync("PayNL GetServiceConfig for method list: " + ex.Message, ex);
                model.MethodListError = string.Format(await LocaleStringAsync("Plugins.PayNL.MethodList.Error"), ex.Message);
                return null;
            }

            model.ServiceInfo = await GetServiceInfoAsync(config);
            model.ServiceInfoIsTest = config.TestMode;

            var language = await _workContext.GetWorkingLanguageAsync();

            // Options whose trimmed tag fails the method-tag check are skipped, and tags differing
            // only in case or spaces collapse to the first one: "ideal" followed by " IDEAL "
            // gives one entry, taken from the first.
            var uniqueOptions = (config.CheckoutOptions ?? new())
                .Where(o => o != null && PayNLTextHelper.IsMethodTag(o.Tag?.Trim()))
                .GroupBy(o => o.Tag.Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            foreach (var option in uniqueOptions)
            {
                var tag = option.Tag.Trim();
                var item = new ConfigurationModel.MethodListModel
                {
                    Tag = tag,
                    Name = PayNLLocaleHelper.Pick(option.Translations, "Name", language?.LanguageCulture) ?? option.Name ?? tag,
                    ImageUrls = _payNlPaymentManager.GetImageUrls(option)
                };

                item.Limits = await GetMethodLimitsAsync(option);
                // Countries of all methods under the option are trimmed, upper-cased and
                // de-duplicated: "nl", " NL" and "be" become "NL, BE".
                item.Countries = string.Join(", ", (option.PaymentMethods ?? new())
                    .Where(m => m?.TargetCountries != null)
                    .SelectMany(m => m.TargetCountries)
                    .Where(c => !string.IsNullOrWhiteSpace(c))
                    .Select(c => c.Trim().ToUpperInvariant())
                    .Distinct());

                // An empty EnabledMethods setting shows no box as ticked, whatever IsMethodEnabled
                // would return for that tag.
                item.Selected = !string.IsNullOrWhiteSpace(settings.EnabledMethods) &&
                                _payNlPaymentManager.IsMethodEnabled(settings, tag);

                model.AvailableMethods.Add(item);
            }

            // Loaded is true only when at least one option passed the filters, so an empty service
            // list shows the empty message and a later save leaves EnabledMethods unchanged.
            model.MethodListLoaded = model.AvailableMethods.Any();
            if (!model.MethodListLoaded)
                model.MethodListError = await LocaleStringAsync("Plugins.PayNL.MethodList.Empty");

            // The config is returned even when the list ends up empty, so Configure can still use
            // its test mode and checkout options.
            return config;
        }

        #endregion

        #region Methods

        [CheckPermission(Nop.Services.Security.StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> Configure()
        {
            // Runs on every GET, before any localized text is read below.
            await InstallLocaleResources.UpdateAsync();

            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            // Store scope 0 loads the shared values; a positive scope loads values for that store
            // with shared ones as fallback.
            var settings = await _settingService.LoadSettingAsync<PayNLPaymentSettings>(storeScope);

            // The API token is only ever sent to the view masked; the save action keeps the stored
            // token when the field comes back blank.
            var model = new ConfigurationModel
            {
                TestMode = settings.TestMode,
                TokenCode = settings.TokenCode,
                ApiTokenMasked = PayNLTextHelper.Mask(settings.ApiToken),
                ServiceId = settings.ServiceId,
                ExchangeUrl = _payNlPaymentManager.GetExchangeUrl(),
                CreateOrderModeId = (int)settings.CreateOrderMode,
                SkipPaymentInfo = settings.SkipPaymentInfo,
                ShowPaymentMethods = settings.ShowPaymentMethods,
                RedirectionTip = settings.RedirectionTip,
                Description = settings.Description,
                SendOrderLines = settings.SendOrderLines,
                SupportMultiCurrency = settings.SupportMultiCurrency,
                AutoRefundUnusedPayments = settings.AutoRefundUnusedPayments,
                AdditionalFee = settings.AdditionalFee,
                AdditionalFeePercentage = settings.AdditionalFeePercentage,
                showDebugInfo = settings.showDebugInfo,
                SerialNumber = settings.SerialNumber,

                CreateOrderModeValues = await settings.CreateOrderMode.ToSelectListAsync(),

                ActiveStoreScopeConfiguration = storeScope
            };

            await AddLocalesAsync(_languageService, model.Locales, async (locale, languageId) =>
            {
                // Reads the stored translation for each language without falling back to the
                // default value, so untranslated languages show an empty field.
                locale.RedirectionTip = await _localizationService.GetLocalizedSettingAsync(settings, setting => setting.RedirectionTip, languageId, 0, false, false);
            });

            // Check the api service config and populate the payment method list in one call
            var config = await PopulateMethodListAsync(model, settings);

            // Test mode is reported when either the local flag is set or the service itself says
            // it is a test service; config is null when there are no credentials or the call
            // failed.
            model.ApiModeIsTest = settings.TestMode || config?.TestMode is true;

            // With no credentials and test mode off, ApiMode stays unset.
            if (_payNlPaymentManager.HasCredentials(settings) || settings.TestMode)
            {
                model.ApiMode = await LocaleStringAsync(model.ApiModeIsTest ? "Plugins.PayNL.Config.ApiMode.Test" : "Plugins.PayNL.Config.ApiMode.Live");
            }

            model.LicenseStatus = await _licence.GetLicenseStatusAsync();
            model.StoreUrl = await _licence.GetStoreUrlAsync();
            model.TrialPeriodEnd = _licence.GetTrialPeriodEnd();

            // Override checkboxes only matter when a single store is being edited; at scope 0 they
            // stay at their defaults.
            if (storeScope > 0)
            {
                model.TestMode_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.TestMode, storeScope);
                model.TokenCode_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.TokenCode, storeScope);
                model.ApiToken_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.ApiToken, storeScope);
                model.ServiceId_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.ServiceId, storeScope);
                model.CreateOrderModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.CreateOrderMode, storeScope);
                model.SkipPaymentInfo_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.SkipPaymentInfo, storeScope);
                model.ShowPaymentMethods_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.ShowPaymentMethods, storeScope);
                model.EnabledMethods_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.EnabledMethods, storeScope);
                model.RedirectionTip_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.RedirectionTip, storeScope);
                model.Description_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.Description, storeScope);
                model.SendOrderLines_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.SendOrderLines, storeScope);
                model.SupportMultiCurrency_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.SupportMultiCurrency, storeScope);
                model.AutoRefundUnusedPayments_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.AutoRefundUnusedPayments, storeScope);
                model.AdditionalFee_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.AdditionalFee, storeScope);
                model.AdditionalFeePercentage_OverrideForStore = await _settingService.SettingExistsAsync(settings, setting => setting.AdditionalFeePercentage, storeScope);
            }

            // Errors collected by the licence object are shown one notification each.
            if (_licence.HasErrors())
            {
                foreach (var error in _licence.GetErrors())
                    ErrorNotification(error);
            }

            await HandleVersionAsync();

            if (settings.TestMode)
                WarningNotification(await LocaleStringAsync("Plugins.PayNL.Config.TestModeEnabled"));

            // Warns when the service reports test mode while the local test mode flag is off.
            if (config?.TestMode == true && !settings.TestMode)
                WarningNotification(string.Format(await LocaleStringAsync("Plugins.PayNL.Config.TestModeTokenMismatch"), config.Code));

            var exchangeUrl = model.ExchangeUrl ?? "";
            // An empty or missing exchange URL is passed as "" to the public check; the else-if
            // means a non-public URL never also gets the HTTPS warning.
            if (!_payNlPaymentManager.IsPublicUrl(exchangeUrl))
                WarningNotification(await LocaleStringAsync("Plugins.PayNL.Config.ExchangeUrlNotPublic"));
            else if (!exchangeUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                WarningNotification(await LocaleStringAsync("Plugins.PayNL.Config.ExchangeUrlNotHttps"));

            // Raised only when orders are created before payment, methods are shown in checkout,
            // and the platform setting to skip the payment info step for redirection methods is
            // on.
            if (settings.CreateOrderMode == CreateOrderMode.BeforePayment && settings.ShowPaymentMethods && _paymentSettings.SkipPaymentInfoStepForRedirectionPaymentMethods)
                WarningNotification(await LocaleStringAsync("Plugins.PayNL.Config.SkipPaymentInfoStepIgnored"));

            // Matches a checkout option when its own method id or any nested payment method id
            // equals the bank transfer id, and only while orders are created after payment.
            if (settings.CreateOrderMode == CreateOrderMode.AfterPayment && config?.CheckoutOptions != null &&
                config.CheckoutOptions.Any(o => o != null &&
                    (_payNlPaymentManager.GetMethodId(o) == PayNLDefaults.BankTransferMethodId ||
                     (o.PaymentMethods ?? new()).Any(m => m?.Id == PayNLDefaults.BankTransferMethodId))))
                WarningNotification(await LocaleStringAsync("Plugins.PayNL.Config.BankTransferAfterPayment"));

            return View(GetViewPath("Configure"), model);
        }

        [HttpPost]
        [CheckPermission(Nop.Services.Security.StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        [FormValueRequired("save")]
        public async Task<IActionResult> Configure(ConfigurationModel model)
        {
            // An invalid model is not redisplayed; the GET action rebuilds the page from stored
            // settings, so posted values are discarded.
            if (!ModelState.IsValid)
                return await Configure();

            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var settings = await _settingService.LoadSettingAsync<PayNLPaymentSettings>(storeScope);

            settings.TestMode = model.TestMode;
            // Token code and service id are trimmed and upper-cased before the pattern checks, and
            // a failed check only warns: the value is still saved.
            settings.TokenCode = (model.TokenCode ?? "").Trim().ToUpperInvariant();
            settings.ServiceId = (model.ServiceId ?? "").Trim().ToUpperInvariant();
            // A blank token field keeps the stored token, since the view only ever received a
            // masked copy.
            if (!string.IsNullOrWhiteSpace(model.ApiToken))
                settings.ApiToken = model.ApiToken.Trim();
            if (!string.IsNullOrEmpty(settings.TokenCode) && !System.Text.RegularExpressions.Regex.IsMatch(settings.TokenCode, PayNLDefaults.TokenCodePattern))
                WarningNotification(await LocaleStringAsync("Plugins.PayNL.Save.Invalid.TokenCode"));
            if (!string.IsNullOrEmpty(settings.ServiceId) && !System.Text.RegularExpressions.Regex.IsMatch(settings.ServiceId, PayNLDefaults.ServiceIdPattern))
                WarningNotification(await LocaleStringAsync("Plugins.PayNL.Save.Invalid.ServiceId"));
            // Pattern checked only when a new token was posted, so the kept stored token is not
            // re-validated.
            if (!string.IsNullOrWhiteSpace(model.ApiToken) && !System.Text.RegularExpressions.Regex.IsMatch(settings.ApiToken, PayNLDefaults.ApiTokenPattern))
                WarningNotification(await LocaleStringAsync("Plugins.PayNL.Save.Invalid.ApiToken"));

            // An id outside the enum keeps the current mode instead of storing an undefined value.
            settings.CreateOrderMode = Enum.IsDefined(typeof(CreateOrderMode), model.CreateOrderModeId) ? (CreateOrderMode)model.CreateOrderModeId : settings.CreateOrderMode;
            settings.SkipPaymentInfo = model.SkipPaymentInfo;
            settings.ShowPaymentMethods = model.ShowPaymentMethods;
            // Only when the page had a loaded method list is the selection applied; otherwise
            // EnabledMethods keeps its stored value, because the form held no checkboxes to read.
            if (model.MethodListLoaded)
            {
                // Tags are trimmed, filtered by the method-tag check and de-duplicated ignoring
                // case, so "ideal", "IDEAL" and " " posted together store as "ideal".
                var selectedTags = (model.SelectedMethodTags ?? new List<string>())
                    .Select(t => (t ?? "").Trim())
                    .Where(PayNLTextHelper.IsMethodTag)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                settings.EnabledMethods = selectedTags.Any()
                    ? string.Join(",", selectedTags)
                    : "";
            }
            settings.RedirectionTip = (model.RedirectionTip ?? "").Trim();
            settings.Description = (model.Description ?? "").Trim();
            settings.SendOrderLines = model.SendOrderLines;
            settings.SupportMultiCurrency = model.SupportMultiCurrency;
            settings.AutoRefundUnusedPayments = model.AutoRefundUnusedPayments;
            settings.AdditionalFee = model.AdditionalFee;
            settings.AdditionalFeePercentage = model.AdditionalFeePercentage;
            settings.showDebugInfo = model.showDebugInfo;
            settings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();

            // These two are saved without a store id, so they apply to all stores whatever scope
            // is being edited.
            await _settingService.SaveSettingAsync(settings, setting => setting.showDebugInfo, clearCache: false);
            await _settingService.SaveSettingAsync(settings, setting => setting.SerialNumber, clearCache: false);
            // Each field is saved or removed for the store according to its override checkbox;
            // clearCache false defers cache clearing to the single call after the batch.
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.TestMode, model.TestMode_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.TokenCode, model.TokenCode_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.ApiToken, model.ApiToken_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.ServiceId, model.ServiceId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.CreateOrderMode, model.CreateOrderModeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.SkipPaymentInfo, model.SkipPaymentInfo_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.ShowPaymentMethods, model.ShowPaymentMethods_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.EnabledMethods, model.EnabledMethods_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.RedirectionTip, model.RedirectionTip_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.Description, model.Description_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.SendOrderLines, model.SendOrderLines_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.SupportMultiCurrency, model.SupportMultiCurrency_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.AutoRefundUnusedPayments, model.AutoRefundUnusedPayments_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.AdditionalFee, model.AdditionalFee_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, setting => setting.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, storeScope, false);

            await _settingService.ClearCacheAsync();

            // Makes sure a shared RedirectionTip row exists, clearing the cache this time, before
            // the localized values for it are saved.
            if (!await _settingService.SettingExistsAsync(settings, setting => setting.RedirectionTip, 0))
                await _settingService.SaveSettingAsync(settings, setting => setting.RedirectionTip, 0, true);

            // Dropping the settings dictionary and the cached service config stops later lookups
            // from serving values fetched under the old settings or credentials.
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);
            await _payNlPaymentManager.ClearServiceConfigCacheAsync();

            foreach (var locale in model.Locales)
            {
                // A null translation is stored as an empty string.
                await _localizationService.SaveLocalizedSettingAsync(settings, setting => setting.RedirectionTip, locale.LanguageId, (locale.RedirectionTip ?? "").Trim());
            }

            await _licence.RefreshRegisterAsync();

            // Runs after saving, so it reflects the credentials now stored.
            if (!_payNlPaymentManager.HasCredentials(settings))
                WarningNotification(await LocaleStringAsync("Plugins.PayNL.Config.ApiModeApiToken"));

            // Logs when debug was on before the save or is switched on by it; the token is masked
            // in the logged line.
            if (_enableLog || model.showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync($"ตa line:Setting for store{storeScope}:{settings.TestMode}; TokenCode: {settings.TokenCode}; ApiToken: {PayNLTextHelper.Mask(settings.ApiToken)};" +
                $" ServiceId: {settings.ServiceId}; CreateOrderMode: {settings.CreateOrderMode}; ShowPaymentMethods: {settings.ShowPaymentMethods}; EnabledMethods: {settings.EnabledMethods}; Description: {settings.Description}; SendOrderLines: {settings.SendOrderLines}; SupportMultiCurrency: {settings.SupportMultiCurrency}; AutoRefundUnusedPayments: {settings.AutoRefundUnusedPayments}");
            }

            SuccessNotification(await LocaleStringAsync("Admin.Plugins.Saved"));

            // Cleared so the rebuilt page shows the freshly loaded model instead of the posted
            // form values held in model state.
            ModelState.Clear();

            return await Configure();
        }

        /// <summary>
        /// Manually checks the PAY.-API service config with the entered credentials.
        /// </summary>
        [HttpPost]
        [ActionName("Configure")]
        [FormValueRequired("testconnection")]
        [CheckPermission(Nop.Services.Security.StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> TestConnection(ConfigurationModel model)
        {
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var settings = await _settingService.LoadSettingAsync<PayNLPaymentSettings>(storeScope);

            // The posted credentials are applied only to this in-memory settings object and never
            // saved, so the page rebuilt below shows the stored values again.
            settings.TestMode = model.TestMode;
            settings.TokenCode = (model.TokenCode ?? "").Trim().ToUpperInvariant();
            settings.ServiceId = (model.ServiceId ?? "").Trim().ToUpperInvariant();
            if (!string.IsNullOrWhiteSpace(model.ApiToken))
                settings.ApiToken = model.ApiToken.Trim();

            var credentials = _payNlPaymentManager.GetCredentials(settings);
            try
            {
                var config = await _payNlPaymentManager.GetServiceConfigUncachedAsync(credentials);
                SuccessNotification(string.Format(await LocaleStringAsync("Plugins.PayNL.TestConnection.Success"), config.Code, config.Name));
            }
            catch (PayNLException ex)
            {
                // Service errors show their message without being logged; any other exception is
                // also logged as a warning.
                ErrorNotification(string.Format(await LocaleStringAsync("Plugins.PayNL.TestConnection.Error"), ex.Message));
            }
            catch (Exception ex)
            {
                await _logger.WarningAsync("PayNL test connection: " + ex.Message, ex);
                ErrorNotification(string.Format(await LocaleStringAsync("Plugins.PayNL.TestConnection.Error"), ex.Message));
            }

            // The rebuilt page runs its own method list request with the stored credentials,
            // separate from the test just made.
            return await Configure();
        }

        [CheckPermission(Nop.Services.Security.StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public IActionResult ClearLogFile()
        {
            _zendatraLogger.ClearLogFile();

            return RedirectToAction(nameof(Configure), "PayNLPaymentSettings", new { area = "Admin" });
        }

        [CheckPermission(Nop.Services.Security.StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> GetLogFile()
        {
            // A null result means there is no log to send, so the admin is returned to the
            // configuration page.
            var content = await _zendatraLogger.ReadAllBytesAsync();
            if (content is null)
                return RedirectToAction(nameof(Configure), "PayNLPaymentSettings", new { area = "Admin" });

            // The download is named after the log file's path, without its folder.
            return File(content, "text/plain", Path.GetFileName(_zendatraLogger.GetLogFilePath()));
        }

        [CheckPermission(Nop.Services.Security.StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> ExtendTrial()
        {
            // On failure the debug text is written only when debug info is enabled, and each
            // licence error becomes a notification.
            if (!await _licence.RenewTrialPeriodAsync())
            {
                await LogMessageAsync(_licence.GetDebug());

                if (_licence.HasErrors())
                {
                    foreach (string aError in _licence.GetErrors())
                        ErrorNotification(aError);
                }
            }
            else
            {
                SuccessNotification(await LocaleStringAsync("MelveVo.Plugins.TrialPeriodExtended"));
            }

            // The outcome is shown on the configuration page after the redirect, because
            // notifications persist to the next request.
            return RedirectToAction(nameof(Configure), "PayNLPaymentSettings", new { area = "Admin" });
        }

        #endregion
    }
}
