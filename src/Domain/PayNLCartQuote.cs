using Nop.Core.Domain.Directory;

namespace MelveVo.Plugin.Payments.PayNLPayment.Domain;

/// <summary>
/// Result of one cart preparation: the order and the computed totals ready for the API call.
/// </summary>
public class PayNLCartQuote
{
    public Guid OrderGuid { get; set; }

    public bool Reused { get; set; }
    public decimal OrderTotal { get; set; }

    /// <summary>Amount in the paying currency, in minor units.</summary>
    public long AmountMinor { get; set; }
    public Currency Currency { get; set; }
    public string CurrencyCode { get; set; }
    public decimal Rate { get; set; }

    public string Fingerprint { get; set; }
    public int LanguageId { get; set; }
    public int CurrencyId { get; set; }
    public string Locale { get; set; }

    public PayNLCartSnapshot Snapshot { get; set; }
}
