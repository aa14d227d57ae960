namespace MelveVo.Plugin.Payments.PayNLPayment;

/// <summary>
/// Locale resource keys used as constants
/// </summary>
public static class PayNLLocaleStringResources
{
    public static class Error
    {
        public const string EmailRequired = "Plugins.Payments.PayNLPayment.Warnings.EmailMissing";
    }
}
