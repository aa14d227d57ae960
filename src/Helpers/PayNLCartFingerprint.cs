/*
 * Reduces a cart and its checkout choices to a short hash that changes when any of those inputs
 * change. Compute sorts the items so their input order does not matter. It serialises each item
 * and every other argument with invariant culture, using distinct control characters and newlines
 * as separators. It then hashes the UTF-8 text with SHA-256 and returns the first 8 bytes as 16
 * uppercase hex characters. Item is an immutable carrier for the per-item values.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.PayNLPayment.Helpers;

/// <summary>
/// SHA-256 based 8-byte hex fingerprint of the cart content.
/// </summary>
public static class PayNLCartFingerprint
{
    /// <param name="items">One entry per shopping-cart item (product, attributes, qty, entered price, rental period).</param>
    public static string Compute(
        IEnumerable<Item> items,
        string? checkoutAttributesXml,
        string? shippingKey,
        string? pickupKey,
        int? billingAddressId,
        int? shippingAddressId,
        string? couponCodes,
        bool useRewardPoints,
        decimal orderTotal,
        string? currencyCode)
    {
        // Invariant culture keeps number and date text identical regardless of the server's
        // regional settings.
        var culture = CultureInfo.InvariantCulture;

        // Ordinal ordering keeps the result deterministic.
        var itemParts = (items ?? [])
            .Where(i => i != null)
            .OrderBy(static i => i.ProductId)
            .ThenBy(static i => i.AttributesXml ?? "", StringComparer.Ordinal)
            .ThenBy(static i => i.Quantity)
            .ThenBy(static i => i.CustomerEnteredPrice)
            .ThenBy(static i => i.RentalStart ?? DateTime.MinValue)
            .ThenBy(static i => i.RentalEnd ?? DateTime.MinValue)
            .Select(i => string.Join("\u0001",
            [
                i.ProductId.ToString(culture),
                i.AttributesXml ?? "",
                i.Quantity.ToString(culture),
                i.CustomerEnteredPrice.ToString("0.############", culture),
                i.RentalStart?.ToString("o", culture) ?? "",
                i.RentalEnd?.ToString("o", culture) ?? ""
            ]));

        var sb = new StringBuilder();
        sb.Append(string.Join("\u0002", itemParts));
        // Null and empty strings serialise the same, so a null argument and an empty one give the
        // same fingerprint.
        sb.Append('\n').Append(checkoutAttributesXml ?? "");
        sb.Append('\n').Append(shippingKey ?? "");
        sb.Append('\n').Append(pickupKey ?? "");
        sb.Append('\n').Append(billingAddressId?.ToString(culture) ?? "");
        sb.Append('\n').Append(shippingAddressId?.ToString(culture) ?? "");
        sb.Append('\n').Append(couponCodes ?? "");
        sb.Append('\n').Append(useRewardPoints ? "1" : "0");
        // The format drops trailing zeros, so 10.50m and 10.5m, which differ only in decimal
        // scale, both produce "10.5".
        sb.Append('\n').Append(orderTotal.ToString("0.############", culture));
        // Trimming and upper-casing make " eur" and "EUR" hash alike.
        sb.Append('\n').Append((currencyCode ?? "").Trim().ToUpperInvariant());

        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
        // Keeps 8 of the 32 hash bytes, which gives 16 hex characters.
        return Convert.ToHexString(hash, 0, 8).ToUpperInvariant();
    }

    /// <summary>One cart item as the fingerprint consumes it.</summary>
    public sealed class Item(int productId, string? attributesXml, int quantity, decimal customerEnteredPrice, DateTime? rentalStart, DateTime? rentalEnd)
    {
        public int ProductId { get; } = productId;
        public string? AttributesXml { get; } = attributesXml;
        public int Quantity { get; } = quantity;
        public decimal CustomerEnteredPrice { get; } = customerEnteredPrice;
        public DateTime? RentalStart { get; } = rentalStart;
        public DateTime? RentalEnd { get; } = rentalEnd;
    }
}
