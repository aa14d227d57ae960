using System;
using System.Globalization;

namespace MelveVo.Plugin.Payments.PayNLPayment;

/// <summary>
/// Contains plugin defaults
/// </summary>
public static class PayNLDefaults
{
    /// <summary>
    /// URL used to read PAY. configuration
    /// </summary>
    public static string TguUrl => "https://tgu.pay.nl";

    /// <summary>
    /// Backup URL used to read PAY. configuration
    /// </summary>
    public static string TguBackupUrl => "https://tgu-fallback.paynl.nl";

    /// <summary>
    /// URL used to call PAY. REST API
    /// </summary>
    public static string RestUrl => "https://rest-api.pay.nl";

    /// <summary>
    /// Base URL used to load PAY. payment method images
    /// </summary>
    public static string ImageBaseUrl => "https://static.pay.nl/payment_methods/64";

    /// <summary>
    /// Hosts that are explicitly allowed for PAY. API calls
    /// </summary>
    public static string[] AllowedApiHosts => new[]
    {
        "www.pay.nl",
        "rest-api.pay.nl",
        "tgu.pay.nl",
        "tgu-fallback.paynl.nl"
    };

    private static string Version => Decimal.One.ToString("0.0", CultureInfo.InvariantCulture);

    /// <summary>
    /// User agent used for external PAY. calls
    /// </summary>
    public static string UserAgent => $"MelveVo.Plugin.Payments.PayNLPayment:{Version}(MelveVo:2026)";

    /// <summary>
    /// Stats object sent with PAY. API calls
    /// </summary>
    public static string StatsObject => $"MelveVo.Plugin.Payments.PayNLPayment.{Version}";

    /// <summary>
    /// Accept-Language header used for PAY. HTTP calls
    /// </summary>
    public static string AcceptLanguage => "en-US, en;q=0.8";

    /// <summary>
    /// Timeout in seconds used for HTTP requests
    /// </summary>
    public static int RequestTimeoutSeconds => 30;

    /// <summary>
    /// Timeout in seconds used for status checks
    /// </summary>
    public static int StatusTimeoutSeconds => 10;

    /// <summary>
    /// Maximum payment amount in minor units accepted by PAY.
    /// </summary>
    public static long MaxAmountMinor => int.MaxValue;

    /// <summary>
    /// Session value key used for the encoded PAY order id
    /// </summary>
    public static string SessionToken => "PayNLOrderId";

    /// <summary>
    /// Hidden field used to submit the PAY payment method on checkout
    /// </summary>
    public static string MethodFieldName => "MelveVoPayNLMethod";

    /// <summary>
    /// Payment method id used for custom payment methods
    /// </summary>
    public static string MethodCustomValue => "custom";

    /// <summary>
    /// Recent successful account, method, and status config cache key
    /// </summary>
    public static string ConfigCacheKey => "PayNLConfig";

    /// <summary>
    /// Recent failed account, method, and status config attempt cache key
    /// </summary>
    public static string ConfigFailedCacheKey => "PayNLConfigFailed";

    /// <summary>
    /// Cache key prefix shared by all PAY. account, method, and status config entries
    /// </summary>
    public static string ConfigCachePrefix => "PayNLConfig";

    /// <summary>
    /// Minutes to keep account, method, and status config in memory
    /// </summary>
    public static int ConfigCacheMinutes => 60;

    /// <summary>
    /// Minutes to avoid immediately retrying failed remote config refreshes
    /// </summary>
    public static int ConfigFailedCacheMinutes => 2;

    /// <summary>
    /// Public route used for PAY. status notifications
    /// </summary>
    public static string ExchangeRoute => "MelveVoPayNLExchange";

    /// <summary>
    /// URL path used for PAY. status notifications
    /// </summary>
    public static string ExchangeUrl => "/MelveVoPayNLExchange";

    /// <summary>
    /// Controller action route used for PAY. redirect page status updates.
    /// </summary>
    public static string RedirectHandlerRoute => "MelveVoPayNLRedirectHandler";

    /// <summary>
    /// Request path for redirect page status updates.
    /// </summary>
    public static string RedirectHandlerUrl => "/MelveVoPayNLRedirectHandler";

    /// <summary>
    /// Controller action route used for PAY. payment start.
    /// </summary>
    public static string StartPaymentRoute => "MelveVoPayNLStartPayment";

    /// <summary>
    /// Request path for PAY. payment start.
    /// </summary>
    public static string StartPaymentUrl => "/MelveVoPayNLStartPayment";

    /// <summary>
    /// Controller action route used for PAY. payment return.
    /// </summary>
    public static string ReturnHandlerRoute => "MelveVoPayNLReturnHandler";

    /// <summary>
    /// Request path for PAY. payment return.
    /// </summary>
    public static string ReturnHandlerUrl => "/MelveVoPayNLReturnHandler";

    /// <summary>
    /// Seconds between PAY. status checks on the return page
    /// </summary>
    public static int PendingRefreshSeconds => 3;

    /// <summary>
    /// Maximum return-page status checks before leaving processing state
    /// </summary>
    public static int PendingMaxAttempts => 10;

    /// <summary>
    /// Minutes until an unpaid local PAY. order GUID is replaced instead of reused
    /// </summary>
    public static int OrderGuidReuseMinutes => 120;

    /// <summary>
    /// Minimum minutes a PAY. checkout is reused.
    /// </summary>
    public static int OpenOrderReuseMinMinutes => 5;

    /// <summary>
    /// Cache key prefix used to lock local PAY. order ids while one is created remotely
    /// </summary>
    public static string CreateOrderLockKey => "PayNLCreateOrder";

    /// <summary>
    /// Seconds before an abandoned local create-order lock is ignored
    /// </summary>
    public static int CreateOrderLockSeconds => 60;

    /// <summary>
    /// Number of short waits before taking over an abandoned local create-order lock
    /// </summary>
    public static int CreateOrderWaitRetries => 20;

    /// <summary>
    /// Delay in milliseconds between local create-order lock checks.
    /// Total wait is CreateOrderWaitRetries * CreateOrderWaitDelayMs (10s).
    /// </summary>
    public static int CreateOrderWaitDelayMs => 500;

    /// <summary>
    /// Maximum milliseconds to wait for a per-order lock before treating it as contended
    /// </summary>
    public static int OrderLockWaitMs => 30_000;

    /// <summary>
    /// Maximum milliseconds to wait for the exchange handler's order lock.
    /// </summary>
    public static int ExchangeLockWaitMs => 3_500;

    /// <summary>
    /// Maximum remote PAY. orders tried for one local cart order
    /// </summary>
    public static int MaxOrderAttempts => 3;

    /// <summary>
    /// Retries for the local order GUID and number lookup after a create-order lock times out
    /// </summary>
    public static int OrderLookupRetries => 6;

    /// <summary>
    /// Delay in milliseconds between local order lookup retries
    /// </summary>
    public static int OrderLookupDelayMs => 500;

    /// <summary>
    /// Scheduled task type used for PAY. order reconciliation
    /// </summary>
    public static string TaskType => "MelveVo.Plugin.Payments.PayNLPayment.ReconcilePayNLOrdersTask";

    /// <summary>
    /// Scheduled task name used for PAY. order reconciliation
    /// </summary>
    public static string TaskName => "MelveVo.PayNL order reconciliation";

    /// <summary>
    /// Seconds between PAY. order reconciliation runs
    /// </summary>
    public static int TaskSeconds => 600;

    /// <summary>
    /// Minimum order age in minutes before missed PAY. notifications are reconciled
    /// </summary>
    public static int ReconcileMinAgeMinutes => 10;

    /// <summary>
    /// Maximum order age in days for normal reconciliation
    /// </summary>
    public static int ReconcileMaxAgeDays => 8;

    /// <summary>
    /// Maximum order age in days for payment-method-specific reconciliation
    /// </summary>
    public static int ReconcileLongMaxAgeDays => 30;

    /// <summary>
    /// Maximum orders checked during one scheduled task run
    /// </summary>
    public static int ReconcileBatchSize => 50;

    /// <summary>
    /// Seconds during which repeated refund requests return success without another provider call
    /// </summary>
    public static int RefundDoubleClickSeconds => 60;

    /// <summary>
    /// Maximum age in hours for retrying an unknown refund result
    /// </summary>
    public static int UnknownRefundMaxAgeHours => 48;

    /// <summary>
    /// Minimum age in minutes before retrying an unknown refund result
    /// </summary>
    public static int UnknownRefundMinAgeMinutes => 5;

    /// <summary>
    /// Maximum accepted PAY. exchange body size
    /// </summary>
    public static int ExchangeBodyMaxBytes => 1024 * 256;

    /// <summary>
    /// PAY. sandbox method that does not create test payments.
    /// </summary>
    public static int SandboxMethodId => 613;

    /// <summary>
    /// PAY. bank transfer method that must force-confirm unpaid order states.
    /// </summary>
    public static int BankTransferMethodId => 136;

    /// <summary>
    /// PAY. Klarna methods that can require payment orders.
    /// </summary>
    public static int[] KlarnaMethodIds => new[] { 1717, 4761 };

    /// <summary>
    /// PAY. Przelewy24 method that can require redirect to complete the payment.
    /// </summary>
    public static int Przelewy24MethodId => 2151;

    /// <summary>
    /// PAY. methods that only accept EUR.
    /// </summary>
    public static int[] EurOnlyMethodIds => new[] { 10, 436, 1813, 2062, 2379 };

    /// <summary>
    /// PAY. methods that only accept PLN.
    /// </summary>
    public static int[] PlnOnlyMethodIds => new[] { Przelewy24MethodId };

    /// <summary>
    /// Country codes for which PAY. requires additional Klarna order data.
    /// </summary>
    public static string[] KlarnaCountries =>
    [
        "AU",
        "AT",
        "BE",
        "CH",
        "CZ",
        "DE",
        "DK",
        "ES",
        "FI",
        "FR",
        "GB",
        "IE",
        "IT",
        "NL",
        "NO",
        "PL",
        "PT",
        "SE",
        "US"
    ];

    /// <summary>
    /// PAY. allows at most five product images per transaction line.
    /// </summary>
    public static int MaxTileImages => 5;

    /// <summary>
    /// PAY. accepts at most 32 characters in transaction descriptions.
    /// </summary>
    public static int DescriptionMaxLength => 32;

    /// <summary>
    /// PAY. accepts at most 128 characters in transaction references.
    /// </summary>
    public static int ReferenceMaxLength => 128;

    /// <summary>
    /// PAY. accepts only letters, digits, whitespace, minus and underscore in references.
    /// </summary>
    public static string ReferencePattern => @"^[0-9a-zA-Z\s\-_]+$";

    /// <summary>
    /// PAY. accepts at most 255 characters in shopper and line names.
    /// </summary>
    public static int NameMaxLength => 255;

    /// <summary>
    /// PAY. accepts at most 255 characters in email addresses.
    /// </summary>
    public static int EmailMaxLength => 255;

    /// <summary>
    /// PAY. accepts at most 30 characters in phone numbers.
    /// </summary>
    public static int PhoneMaxLength => 30;

    /// <summary>
    /// PAY. accepts at most 255 characters in addresses.
    /// </summary>
    public static int StreetMaxLength => 255;

    /// <summary>
    /// PAY. accepts at most 16 characters in street numbers.
    /// </summary>
    public static int StreetNumberMaxLength => 16;

    /// <summary>
    /// PAY. accepts at most 16 characters in street number extensions.
    /// </summary>
    public static int StreetNumberExtensionMaxLength => 16;

    /// <summary>
    /// PAY. accepts at most 100 characters in zip codes.
    /// </summary>
    public static int ZipCodeMaxLength => 100;

    /// <summary>
    /// PAY. accepts at most 255 characters in cities.
    /// </summary>
    public static int CityMaxLength => 255;

    /// <summary>
    /// PAY. accepts at most 50 characters in regions.
    /// </summary>
    public static int RegionMaxLength => 50;

    /// <summary>
    /// PAY. accepts at most 255 characters in company names.
    /// </summary>
    public static int CompanyNameMaxLength => 255;

    /// <summary>
    /// PAY. accepts at most 50 characters in VAT numbers.
    /// </summary>
    public static int VatNumberMaxLength => 50;

    /// <summary>
    /// PAY. accepts at most 64 characters in product ids.
    /// </summary>
    public static int ProductIdMaxLength => 64;

    /// <summary>
    /// PAY. accepts at most 255 characters in product descriptions.
    /// </summary>
    public static int ProductDescriptionMaxLength => 255;

    /// <summary>
    /// PAY. accepts at most 50 characters in stamps and statistics fields.
    /// </summary>
    public static int StampMaxLength => 50;

    /// <summary>
    /// PAY. requires AT-1234-5678 token codes.
    /// </summary>
    public static string TokenCodePattern => @"^AT-\d{4}-\d{4}$";

    /// <summary>
    /// PAY. requires SL-1234-5678 service ids.
    /// </summary>
    public static string ServiceIdPattern => @"^SL-\d{4}-\d{4}$";

    /// <summary>
    /// PAY. requires AP-1234-5678-9ABC API tokens.
    /// </summary>
    public static string ApiTokenPattern => @"^AP-\d{4}-\d{4}-[A-Z0-9]{4}$";

    /// <summary>
    /// PAY. requires uppercase order ids.
    /// </summary>
    public static string PayOrderIdPattern => @"^[A-Z0-9]+$";

    /// <summary>
    /// PAY. requires six-digit method ids.
    /// </summary>
    public static string MethodTagPattern => @"^\d{6}$";

    /// <summary>
    /// Licence server used by the licence check
    /// </summary>
    public static string LicenceUrl => "https://licence.melvevo.nl/api/licence";

    /// <summary>
    /// Default line currency
    /// </summary>
    public static string CurrencyEuro => "EUR";

    /// <summary>
    /// Signature algorithms of signed PAY. status notifications
    /// </summary>
    public static string SignatureAlgorithmSha256 => "hmac-sha256-v1";

    public static string SignatureAlgorithmSha512 => "hmac-sha512-v1";

    /// <summary>
    /// Placeholder in the transaction description replaced by the order number
    /// </summary>
    public static string OrderNumberToken => "{ordernumber}";

    /// <summary>
    /// Transaction description used when none is configured
    /// </summary>
    public static string DefaultTransactionDescription => "Order " + OrderNumberToken;

    /// <summary>
    /// Prefix of a six-digit method tag in front of the method id
    /// </summary>
    public static string PaymentMethodTagPrefix => "000";

    /// <summary>
    /// PAY. error code for a currency the service does not support
    /// </summary>
    public static string ErrorUnsupportedCurrencyExceptionCode => "ERROR_CURRENCY";

    /// <summary>
    /// Date format sent to PAY. (birth date)
    /// </summary>
    public static string DateFormat => "yyyy-MM-dd";

    /// <summary>
    /// Capture result when PAY. gives no action
    /// </summary>
    public static string ReturnCompletedAction => "PAID";

    /// <summary>
    /// Appended to the transaction note after a successful void or refund
    /// </summary>
    public static string RefundRequested => " (refund requested at PAY.)";

    /// <summary>
    /// Order custom value that holds the PAY. method name
    /// </summary>
    public static class MethodResource
    {
        public const string CustomName = "Plugins.Payments.PayNLPayment.MethodCustomValueName";

        public const string CustomNameFallback = "PAY. method";
    }
}
