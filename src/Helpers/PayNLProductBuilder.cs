using System.Globalization;
using MelveVo.Plugin.Payments.PayNLPayment.Domain;
using MelveVo.Plugin.Payments.PayNLPayment.Domain.Api;

namespace MelveVo.Plugin.Payments.PayNLPayment.Helpers;

/// <summary>
/// Builds the PAY. product list from a cart snapshot. All amounts are in minor units.
///
/// The buyer's actual prices are preserved (price/quantity lines), the lines are tagged with the paying
/// currency, and a final ROUNDING correction line is added whenever the product sum would not equal the
/// target charge, so the amount collected at PAY. is exactly the checkout total.
/// </summary>
public static class PayNLProductBuilder
{
    public const string TypeArticle = "ARTICLE";
    public const string TypeHandling = "HANDLING";
    public const string TypeDiscount = "DISCOUNT";
    public const string TypeShipping = "SHIPPING";
    public const string TypePayment = "PAYMENT";
    public const string TypeGiftCard = "GIFTCARD";
    public const string TypeRounding = "ROUNDING";
    public const string RoundingDescription = "Rounding";
    public const string AdjustmentDescription = "Other adjustments";

    private static string Id(long productId) => productId.ToString(CultureInfo.InvariantCulture);

    private static string Clip(string value, int max)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        value = value.Trim();
        return value.Length > max ? value[..max].TrimEnd() : value;
    }

    private static PayNLProduct Line(string id, string description, string type, long minorUnits, string currency, decimal quantity, long vat)
        => new()
        {
            Id = Clip(id, PayNLDefaults.ProductIdMaxLength) ?? "line",
            Description = Clip(description, PayNLDefaults.ProductDescriptionMaxLength) ?? "Item",
            Type = type,
            Price = new PayNLAmount { Value = minorUnits, Currency = currency },
            Quantity = quantity <= 0 ? 1m : quantity,
            VatPercentage = PayNLMoney.ToVatPercentage(vat)
        };

    /// <summary>
    /// Builds product rows whose total equals <paramref name="targetTotalMinor"/>. <paramref name="rate"/>
    /// converts primary-currency snapshot amounts into <paramref name="currency"/>. Any mismatch is added
    /// as a final ROUNDING line and reported in <paramref name="roundingMinor"/>.
    /// </summary>
    public static List<PayNLProduct> Build(PayNLCartSnapshot snapshot, decimal rate, string currency,
        long targetTotalMinor, out long roundingMinor)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        if (rate <= 0)
        {
            rate = 1m;
        }

        currency = string.IsNullOrWhiteSpace(currency) ? PayNLDefaults.CurrencyEuro : currency.Trim().ToUpperInvariant();

        var products = new List<PayNLProduct>();
        var taxRates = snapshot.TaxRatesMinor ?? new List<long>();

        long Minor(decimal value) => PayNLMoney.ToMinor(value * rate);
        long Vat(decimal incl, decimal excl) => PayNLMoney.VatPercentMinor(incl, excl, taxRates);

        // VAT for lines that have no real tax rate (adjustments, gift cards, rounding).
        const long noRateVat = 0L;

        var itemsInclTotal = 0m;
        var itemsExclTotal = 0m;

        foreach (var item in snapshot.Items ?? new List<PayNLSnapshotItem>())
        {
            if (item == null)
            {
                continue;
            }

            var quantity = item.Quantity < 1 ? 1 : item.Quantity;
            var id = string.IsNullOrWhiteSpace(item.Sku) ? "item-" + Id(item.ProductId) : item.Sku;
            var description = string.IsNullOrWhiteSpace(item.Name) ? "Product " + Id(item.ProductId) : item.Name.Trim();

            var unit = Minor(item.UnitPriceInclTax);
            var lineTotal = Minor(item.PriceInclTax);
            var vat = Vat(item.PriceInclTax, item.PriceExclTax);

            // Whole minor units: keep the real quantity, price and description. When rounding drifts by
            // more than a unit (tiny unit prices), emit one exact line instead.
            if (Math.Abs(unit * quantity - lineTotal) > quantity)
            {
                products.Add(Line(id, $"{quantity} x {description}", TypeArticle, lineTotal, currency, 1m, vat));
            }
            else
            {
                products.Add(Line(id, description, TypeArticle, unit, currency, quantity, vat));
            }

            itemsInclTotal += item.PriceInclTax;
            itemsExclTotal += item.PriceExclTax;
        }

        // If items were trimmed out of the snapshot, add the missing value back as a handling line.
        var missingIncl = snapshot.SubTotalInclTax - itemsInclTotal;

        if (missingIncl > 0.005m)
        {
            var missingExcl = Math.Max(0m, snapshot.SubTotalExclTax - itemsExclTotal);

            products.Add(Line("cart-handling", "Normal procedure - Default", TypeHandling,
                Minor(missingIncl), currency, 1m, Vat(missingIncl, missingExcl)));
        }

        if (snapshot.SubTotalDiscountInclTax > 0)
        {
            products.Add(Line("cart-discount", "Discount", TypeDiscount,
                -Minor(snapshot.SubTotalDiscountInclTax), currency, 1m,
                Vat(snapshot.SubTotalDiscountInclTax, snapshot.SubTotalDiscountExclTax)));
        }

        if (snapshot.ShippingInclTax > 0)
        {
            products.Add(Line("cart-shipping", string.IsNullOrWhiteSpace(snapshot.ShippingMethod) ? "Delivery" : snapshot.ShippingMethod, TypeShipping,
                Math.Max(0L, Minor(snapshot.ShippingInclTax)), currency, 1m,
                Vat(snapshot.ShippingInclTax, snapshot.ShippingExclTax)));
        }

        if (snapshot.PaymentFeeInclTax > 0)
        {
            products.Add(Line("payment-fee", "Payment method fee", TypePayment,
                Minor(snapshot.PaymentFeeInclTax), currency, 1m, Vat(snapshot.PaymentFeeInclTax, snapshot.PaymentFeeExclTax)));
        }

        if (snapshot.OrderDiscount > 0)
        {
            products.Add(Line("order-discount", AdjustmentDescription, TypeDiscount,
                -Minor(snapshot.OrderDiscount), currency, 1m, noRateVat));
        }

        foreach (var giftCard in snapshot.GiftCards ?? new List<decimal>())
        {
            if (giftCard > 0)
            {
                products.Add(Line("gift-card", "Gift card", TypeGiftCard,
                    -Minor(giftCard), currency, 1m, noRateVat));
            }
        }

        if (snapshot.RewardPointsAmount > 0)
        {
            products.Add(Line("reward-points", "Reward points", TypeDiscount,
                -Minor(snapshot.RewardPointsAmount), currency, 1m, noRateVat));
        }

        // Reconcile to the exact charge so the order is capturable and fully paid.
        roundingMinor = targetTotalMinor - products.Sum(p => p.TotalMinor());

        if (roundingMinor != 0)
        {
            var pieces = products.Sum(p => p.Quantity);
            var roundingDescription = Math.Abs(roundingMinor) <= Math.Max(pieces, 1m) ? RoundingDescription : AdjustmentDescription;

            products.Add(Line("rounding", roundingDescription, TypeRounding,
                roundingMinor, currency, 1m, noRateVat));
        }

        return products;
    }

    public static long Sum(IEnumerable<PayNLProduct> products)
        => (products ?? Enumerable.Empty<PayNLProduct>()).Where(p => p != null).Sum(p => p.TotalMinor());
}
