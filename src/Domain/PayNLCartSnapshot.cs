/*
 * Plain data holders for a cart captured at payment start. PayNLCartSnapshot carries the
 * order-level totals as decimal amounts, plus its PayNLSnapshotItem lines.
 * PayNLProductBuilder.Build reads both, multiplies each amount by a rate and converts it to minor
 * units to form the PAY. product rows.
 */
using Nop.Core.Domain.Directory;

namespace MelveVo.Plugin.Payments.PayNLPayment.Domain;

/// <summary>
/// A cart line captured when the PAY. transaction is started.
/// </summary>
public class PayNLSnapshotItem
{
    public int Reference { get; set; }
    public int ProductId { get; set; }
    /// <summary>
    /// When blank, the builder uses "item-" plus ProductId as the row id.
    /// </summary>
    public string Sku { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// The builder treats values below 1 as 1.
    /// </summary>
    public int Quantity { get; set; }

    public decimal UnitPriceInclTax { get; set; }
    public decimal PriceInclTax { get; set; }
    public decimal PriceExclTax { get; set; }
}

public class PayNLCartSnapshot
{
    public bool IsCart { get; set; }
    public string Label { get; set; }

    /// <summary>Customer's language id.</summary>
    public int LanguageId { get; set; }
    /// <summary>
    /// The builder compares this with the sum of item PriceInclTax, and any shortfall over 0.005
    /// becomes a handling row.
    /// </summary>
    public decimal SubTotalInclTax { get; set; }
    public decimal SubTotalExclTax { get; set; }
    public decimal SubTotalDiscountInclTax { get; set; }
    public decimal SubTotalDiscountExclTax { get; set; }
    public decimal ShippingInclTax { get; set; }
    public decimal ShippingExclTax { get; set; }
    public string ShippingMethod { get; set; }

    /// <summary>True when the customer picked pickup-in-store.</summary>
    public bool PickupInStore { get; set; }
    public decimal PaymentFeeInclTax { get; set; }
    public decimal PaymentFeeExclTax { get; set; }
    public decimal OrderDiscount { get; set; }
    public List<decimal> GiftCards { get; set; } = new();
    public decimal RewardPointsAmount { get; set; }
    public decimal OrderTotal { get; set; }
    public List<PayNLSnapshotItem> Items { get; set; } = new();

    /// <summary>VAT rate values in minor units, for per-line classification.</summary>
    public IList<long> TaxRatesMinor { get; set; } = new List<long>();
}
