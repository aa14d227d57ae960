using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Payments.PayNLPayment;

/// <summary>
/// Represents the plugin settings
/// </summary>
public class PayNLPaymentSettings : ISettings
{
    public bool TestMode { get; set; }

    public string TokenCode { get; set; }

    public string ApiToken { get; set; }

    public string ServiceId { get; set; }

    public CreateOrderMode CreateOrderMode { get; set; }

    public bool SkipPaymentInfo { get; set; }

    public bool ShowPaymentMethods { get; set; }

    /// <summary>
    /// Comma-separated method tags; empty means all methods are enabled
    /// </summary>
    public string EnabledMethods { get; set; }

    public string RedirectionTip { get; set; }

    /// <summary>
    /// Transaction description template, may hold PayNLDefaults.OrderNumberToken
    /// </summary>
    public string Description { get; set; }

    public bool SendOrderLines { get; set; }

    public bool SupportMultiCurrency { get; set; }

    public bool AutoRefundUnusedPayments { get; set; }

    public decimal AdditionalFee { get; set; }

    public bool AdditionalFeePercentage { get; set; }

    public bool showDebugInfo { get; set; }

    public string SerialNumber { get; set; }
}
