/*
 * Holds the English text of every locale resource key the plugin reads and pushes these texts into
 * the shop's localization tables. Resources is rebuilt as a new dictionary on each access. The
 * processor's install adds every entry and its uninstall deletes them key by key, so a key listed
 * here is both installed and later removed. UpdateAsync applies the same set through the service
 * locator, so it can run from static code that has no injected services.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.PayNLPayment;

/// <summary>
/// English texts of every locale resource the plugin asks for
/// </summary>
public static class InstallLocaleResources
{
    /// <summary>
    /// Prefix of the resources used while placing an order after payment
    /// </summary>
    public const string LocalePrefix = "Plugins.Payments.PayNLPayment.PlaceOrder";

    /// <summary>
    /// Expression-bodied, so every read builds a fresh dictionary and no caller can change a shared
    /// copy. The entries use indexer initializers, so a repeated key does not throw; the later text
    /// silently replaces the earlier one. Lookups use the full key, so each key must match exactly
    /// the string its caller passes to the localization service. Texts holding {0} or {1} need that
    /// many arguments when formatted. The two Enums keys follow the shop's naming of enum
    /// resources, the full type name of CreateOrderMode plus the member name, which gives those
    /// members their display text.
    /// </summary>
    public static Dictionary<string, string> Resources => new()
    {
        ["Admin.MelveVo.Plugin.Payments.PayNLPayment.TestMode"] = "Test mode",
        ["Admin.MelveVo.Plugin.Payments.PayNLPayment.TokenCode"] = "Token code (AT-####-####)",
        ["Admin.MelveVo.Plugin.Payments.PayNLPayment.ApiToken"] = "API token",
        ["Admin.MelveVo.Plugin.Payments.PayNLPayment.ServiceId"] = "Service ID (SL-####-####)",
        ["Admin.MelveVo.Plugin.Payments.PayNLPayment.ServiceInfo"] = "Service",
        ["Admin.MelveVo.Plugin.Payments.PayNLPayment.ExchangeUrl"] = "Exchange URL",
        ["Admin.MelveVo.Plugin.Payments.PayNLPayment.CreateOrderMode"] = "Create the order",
        ["Admin.MelveVo.Plugin.Payments.PayNLPayment.SkipPaymentInfo"] = "Skip the payment info step",
        ["Admin.MelveVo.Plugin.Payments.PayNLPayment.ShowPaymentMethods"] = "Show the payment methods",
        ["Admin.MelveVo.Plugin.Payments.PayNLPayment.EnabledMethods"] = "Enabled payment methods (none selected: all)",
        ["Admin.MelveVo.Plugin.Payments.PayNLPayment.RedirectionTip"] = "Redirection tip",
        ["Admin.MelveVo.Plugin.Payments.PayNLPayment.Description"] = "Transaction description ({ordernumber} is the order number)",
        ["Admin.MelveVo.Plugin.Payments.PayNLPayment.SendOrderLines"] = "Send order lines",
        ["Admin.MelveVo.Plugin.Payments.PayNLPayment.SupportMultiCurrency"] = "Charge in the customer's currency",
        ["Admin.MelveVo.Plugin.Payments.PayNLPayment.AutoRefundUnusedPayments"] = "Refund payments without an order automatically",
        ["Admin.MelveVo.Plugin.Payments.PayNLPayment.AdditionalFee"] = "Additional fee",
        ["Admin.MelveVo.Plugin.Payments.PayNLPayment.AdditionalFeePercentage"] = "Additional fee is a percentage",
        ["Admin.MelveVo.Plugin.Payments.PayNLPayment.showDebugInfo"] = "Write the debug log",
        ["Admin.MelveVo.Plugin.Payments.PayNLPayment.StoreUrl"] = "Store URL",
        ["Admin.MelveVo.Plugin.Payments.PayNLPayment.SerialNumber"] = "Serial number",

        ["Plugins.PayNL.RedirectTip"] = "Service {0} ({1}), {2}, {3} payment options",
        ["Plugins.PayNL.RedirectTipTest"] = "test mode",
        ["Plugins.PayNL.RedirectTipDefault"] = "live mode",
        ["Plugins.PayNL.Method.LimitsFormat"] = "Amount {0} to {1}",
        ["Plugins.PayNL.MethodList.NoApiToken"] = "Enter the token code, API token and service ID to load the payment methods.",
        ["Plugins.PayNL.MethodList.Error"] = "The payment methods could not be loaded: {0}",
        ["Plugins.PayNL.MethodList.Empty"] = "The service has no payment methods.",
        ["Plugins.PayNL.Config.ApiMode.Test"] = "Test",
        ["Plugins.PayNL.Config.ApiMode.Live"] = "Live",
        ["Plugins.PayNL.Config.TestModeEnabled"] = "Test mode is on: no real payments are made.",
        ["Plugins.PayNL.Config.TestModeTokenMismatch"] = "Service {0} is in test mode at PAY., but the plug-in's test mode is off.",
        ["Plugins.PayNL.Config.ExchangeUrlNotPublic"] = "The exchange URL is not public: PAY. cannot report payment results.",
        ["Plugins.PayNL.Config.ExchangeUrlNotHttps"] = "The exchange URL does not use https.",
        ["Plugins.PayNL.Config.SkipPaymentInfoStepIgnored"] = "The shop skips the payment info step for redirection methods, so the payment methods are not shown.",
        ["Plugins.PayNL.Config.BankTransferAfterPayment"] = "Bank transfer may take days; with the order created after payment the cart waits until then.",
        ["Plugins.PayNL.Save.Invalid.TokenCode"] = "The token code should look like AT-####-####.",
        ["Plugins.PayNL.Save.Invalid.ServiceId"] = "The service ID should look like SL-####-####.",
        ["Plugins.PayNL.Save.Invalid.ApiToken"] = "The API token does not have the expected form.",
        ["Plugins.PayNL.Config.ApiModeApiToken"] = "Enter the token code, API token and service ID to take payments.",
        ["Plugins.PayNL.TestConnection.Success"] = "Connected to service {0} ({1}).",
        ["Plugins.PayNL.TestConnection.Error"] = "The connection failed: {0}",

        ["Plugins.MelveVo.PayNLPayment.Return.Abandoned"] = "The payment could not be turned into an order and has been refunded. {0}",
        ["Plugins.MelveVo.PayNLPayment.Return.Failed"] = "The order could not be completed. {0}",
        ["Plugins.MelveVo.PayNLPayment.Return.BackOrder"] = "Back to the order",
        ["Plugins.MelveVo.PayNLPayment.Return.Home"] = "Back to the shop",
        ["Plugins.MelveVo.PayNLPayment.Return.Completed"] = "Order {0} has been paid.",
        ["Plugins.MelveVo.PayNLPayment.ErrorNoCurrency"] = "PAY. does not accept payments in {0}.",
        ["Plugins.MelveVo.PayNLPayment.Error"] = "An error occurred: {0}",
        ["Plugins.MelveVo.PayNLPayment.Return.Back"] = "Back to checkout",
        ["Plugins.MelveVo.PayNLPayment.Return.NotConfirmed"] = "Order {0} cannot be paid now; its payment status is {1}.",
        ["Plugins.MelveVo.PayNLPayment.MethodDisabled"] = "This payment method is not available.",
        ["Plugins.MelveVo.PayNLPayment.ErrorTermsOfService"] = "Please accept the terms of service.",
        ["Plugins.MelveVo.PayNLPayment.Return.OrderError"] = "No payment was found for this order.",
        ["Plugins.MelveVo.PayNLPayment.Return.NotPaid"] = "The payment was not completed.",
        ["Plugins.MelveVo.PayNLPayment.Return.NotPaidDetails"] = "The payment was cancelled or failed.",

        ["Plugins.Payments.PayNLPayment.WarningMissingCredentials"] = "This payment method is not configured.",
        ["Plugins.Payments.PayNLPayment.PaymentMethodDescription"] = "Pay with PAY.",
        ["Plugins.Payments.PayNLPayment.UsePayButton"] = "Please pay with the pay button of the payment step; the order is placed after payment.",
        ["Plugins.Payments.PayNLPayment.MethodCustomValueName"] = "PAY. payment method",
        ["Plugins.Payments.PayNLPayment.Licence.Status"] = "Licence status: {0}. {1}",
        ["Plugins.Payments.PayNLPayment.Licence.NoAnswer"] = "The licence server could not be reached: {0}",
        ["Plugins.Payments.PayNLPayment.Warnings.CartEmpty"] = "Your cart is empty.",
        ["Plugins.Payments.PayNLPayment.Warnings.CartTotalZero"] = "The cart total must be more than zero.",
        ["Plugins.Payments.PayNLPayment.Warnings.MinOrderSubtotalAmount"] = "The minimum order subtotal is {0}.",
        ["Plugins.Payments.PayNLPayment.Warnings.MinOrderTotalAmount"] = "The minimum order total is {0}.",
        ["Plugins.Payments.PayNLPayment.Warnings.BillingAddressMissing"] = "Please enter a billing address.",
        ["Plugins.Payments.PayNLPayment.Warnings.EmailMissing"] = "Please enter a valid e-mail address.",
        ["Plugins.Payments.PayNLPayment.Warnings.ShippingMissing"] = "Please choose a shipping address and method.",
        [LocalePrefix + ".CartEmpty"] = "The cart is empty; the order could not be placed.",
        [LocalePrefix + ".CartTotalUnavailable"] = "The cart total could not be calculated; the order could not be placed.",
        [LocalePrefix + ".SessionUnavailable"] = "The order could not be placed.",
        [LocalePrefix + ".CheckoutProcessingFailed"] = "The order could not be placed: {0}",

        ["Plugins.Payments.PayNL.Order.EmptyCart"] = "The order total must be more than zero.",
        ["Plugins.Payments.PayNL.Order.CartEmpty"] = "Your cart is empty.",
        ["Plugins.Payments.PayNL.Order.NotConfigured"] = "This payment method is not configured.",
        ["value_missing"] = "The amount to pay is missing.",
        ["value_is_too_big"] = "The amount to pay is too big for PAY.",

        ["MelveVo.Plugins.TrialPeriodExtended"] = "The trial period has been extended.",
        ["MelveVo.PayNLPayment.Configuration"] = "The PAY. payment method is not configured.",
        ["ShoppingCart.LiveValidation.CustomerNotFoundDuringPayNLCallback"] = "Customer {0} of this payment was not found.",
        ["Enums.MelveVo.Plugin.Payments.PayNLPayment.Domain.CreateOrderMode.BeforePayment"] = "Before payment",
        ["Enums.MelveVo.Plugin.Payments.PayNLPayment.Domain.CreateOrderMode.AfterPayment"] = "After payment"
    };

    /// <summary>
    /// Adds or updates all plugin resources, so new keys appear without a reinstall
    /// </summary>
    public static async Task UpdateAsync()
    {
        // The localization service is resolved from the engine's container at call time rather
        // than injected, because the class is static. The engine must therefore be started before
        // this runs. Each call reads Resources again and so sends a newly built dictionary.
        await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(Resources);
    }
}
