using Nop.Core;

namespace MelveVo.Plugin.Payments.PayNLPayment.Domain;

/// <summary>
/// Tracking row for one PAY.nl payment cycle on a nop order.
/// </summary>
public class PayNLTransaction : BaseEntity
{
    public int StoreId { get; set; }

    /// <summary>
    /// Customer of the cart behind the transaction.
    /// </summary>
    public int CustomerId { get; set; }

    /// <summary>nop order guid: the join key for exchange notifications.</summary>
    public Guid OrderGuid { get; set; }

    public int OrderId { get; set; }

    public int ModeId { get; set; }

    /// <summary>
    /// Per-cycle marker folded into PAY.nl's reference.
    /// </summary>
    public string Stamp { get; set; }

    /// <summary>What was sent to PAY.nl (its response reference may be regenerated).</summary>
    public string Reference { get; set; }

    /// <summary>NTU/TGU id.</summary>
    public string TguOrderId { get; set; }

    /// <summary>OAO/PAY id.</summary>
    public string PayOrderId { get; set; }

    /// <summary>PAY.nl status URL (links.status).</summary>
    public string StatusUrl { get; set; }

    /// <summary>Customer redirect URL.</summary>
    public string RedirectUrl { get; set; }

    /// <summary>Amount in minor units of the payment currency.</summary>
    public long Amount { get; set; }

    public string CurrencyCode { get; set; }

    /// <summary>Rate primary-currency-unit * CurrencyRate = payment currency.</summary>
    public decimal CurrencyRate { get; set; }

    public decimal OrderTotal { get; set; }

    /// <summary>PAY.nl method tag the order was created with.</summary>
    public string MethodTag { get; set; }

    /// <summary>Method the order was created with.</summary>
    public int MethodId { get; set; }

    /// <summary>Method actually paid / currently chosen by the customer.</summary>
    public int PaidMethodId { get; set; }

    public int StatusId { get; set; }

    /// <summary>Last known PAY.nl status code.</summary>
    public int PayStatusCode { get; set; }

    public string PayStatusAction { get; set; }

    public int ProductsModeId { get; set; }

    /// <summary>Fingerprint of the product snapshot.</summary>
    public string CartFingerprint { get; set; }

    /// <summary>Language id sent to PAY.nl (needed again at redirect time).</summary>
    public int LanguageId { get; set; }

    public int CurrencyId { get; set; }

    /// <summary>Number of attempts on this cycle.</summary>
    public int OrderAttempts { get; set; }

    /// <summary>True when created in test mode.</summary>
    public bool IsTest { get; set; }

    public DateTime? ExpiresOnUtc { get; set; }

    public string Note { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    public DateTime? PaidOnUtc { get; set; }

    public PayNLTransactionStatus Status
    {
        get => (PayNLTransactionStatus)StatusId;
        set => StatusId = (int)value;
    }

    public CreateOrderMode Mode
    {
        get => (CreateOrderMode)ModeId;
        set => ModeId = (int)value;
    }

    public PayNLProductsMode ProductsMode
    {
        get => (PayNLProductsMode)ProductsModeId;
        set => ProductsModeId = (int)value;
    }
}
