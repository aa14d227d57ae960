namespace MelveVo.Plugin.Payments.PayNLPayment.Domain;

/// <summary>
/// Normalized description of an incoming notification (either dialect).
/// </summary>
public class PayNLExchange
{
    /// <summary>API exchange or legacy IPN ping, as far as payload can tell.</summary>
    public PayNLExchangeFormat Format { get; set; }

    /// <summary>API exchange type (new/pending/paid/...), legacy event, or ping action.</summary>
    public string Event { get; set; }

    public string Type { get; set; }

    public string TguOrderId { get; set; }

    public string PayOrderId { get; set; }

    public string Reference { get; set; }

    /// <summary>Legacy API ping: extra1 (our order guid).</summary>
    public string Extra1 { get; set; }

    /// <summary>The ping action (new/pending/paid) or the storno/chargeback action.</summary>
    public string Action { get; set; }

    /// <summary>PAY.nl status code, when the notification carries one.</summary>
    public int? StatusCode { get; set; }

    public long? AmountMinor { get; set; }

    public string EvCode { get; set; }

    public bool IsRefund { get; set; }

    public bool IsChargeback { get; set; }

    public bool Signed { get; set; }

    public string SignatureAlgorithm { get; set; }

    public string SignatureKeyId { get; set; }

    public string Signature { get; set; }

    public byte[] RawBody { get; set; }
}
