using Nop.Core;

namespace MelveVo.Plugin.Payments.PayNLPayment.Domain;

/// <summary>
/// One refund attempt against PAY.nl, keyed by our refund code.
/// </summary>
public class PayNLRefund : BaseEntity
{
    /// <summary>Transaction row this refund belongs to.</summary>
    public int TransactionId { get; set; }

    public int OrderId { get; set; }

    public int StoreId { get; set; }

    /// <summary>Our PAY.nl order id the refund was filed against.</summary>
    public string PayOrderId { get; set; }

    /// <summary>Our refund code.</summary>
    public string RefundCode { get; set; }

    public long Amount { get; set; }

    public string CurrencyCode { get; set; }

    /// <summary>Amount in the store's primary currency.</summary>
    public decimal AmountPrimary { get; set; }

    /// <summary>True when issued automatically.</summary>
    public bool Automatic { get; set; }

    /// <summary>True once the refund's booking has been applied.</summary>
    public bool Booked { get; set; }

    public int StatusId { get; set; }

    /// <summary>Last PAY.nl message for display.</summary>
    public string Message { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    public PayNLRefundStatus Status
    {
        get => (PayNLRefundStatus)StatusId;
        set => StatusId = (int)value;
    }
}
