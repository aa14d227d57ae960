using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Payments.PayNLPayment.Helpers;

/// <summary>
/// Splits a free-format address line into street / number / extension.
/// </summary>
public static class PayNLAddressHelper
{
    private static readonly Regex StreetNumberAtEnd = new(
        @"^(?<Street>.+?)\s+(?<Number>\d+[a-zA-Z]?)(?:[-\s]?(?<Ext>[a-zA-Z]|bis|ter|[xX]|\d+))?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex NumberAndExtension = new(
        @"^(?<Number>\d+[a-zA-Z]?)(?:[-\s]?(?<Ext>[a-zA-Z]|bis|ter|[xX]|\d+))?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex NumberFirst = new(
        @"^(?<Number>\d+[a-zA-Z]?)(?:[-\s]?(?<Ext>[a-zA-Z]|bis|ter|[xX]|\d+))?\s+(?<Street>.+)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// A structured address.
    /// </summary>
    public sealed record StreetParts(string Street, string Number, string Extension);

    private static string Clip(string? value, int max)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";

        value = Regex.Replace(value.Trim(), @"\s+", " ");
        return value.Length > max ? value[..max].TrimEnd() : value;
    }

    private static StreetParts? BuildStreetParts(string? street, string? number, string? ext)
    {
        street = Clip(street, PayNLDefaults.StreetMaxLength);
        number = Clip(number, PayNLDefaults.StreetNumberMaxLength);
        ext = Clip(ext, PayNLDefaults.StreetNumberExtensionMaxLength);

        if (street.Length == 0 || number.Length == 0)
            return null;

        return new StreetParts(street, number, ext);
    }

    /// <summary>
    /// Splits an address into street / number / extension, or returns null when it cannot.
    /// </summary>
    public static StreetParts? Split(string? address1, string? address2 = null)
    {
        var line1 = (address1 ?? "").Trim();
        if (line1.Length > 0)
        {
            var m1 = StreetNumberAtEnd.Match(line1);
            if (m1.Success)
                return BuildStreetParts(m1.Groups["Street"].Value, m1.Groups["Number"].Value, m1.Groups["Ext"].Value);

            var m2 = NumberFirst.Match(line1);
            if (m2.Success)
                return BuildStreetParts(m2.Groups["Street"].Value, m2.Groups["Number"].Value, m2.Groups["Ext"].Value);
        }

        var line2 = (address2 ?? "").Trim();
        if (line1.Length > 0 && line2.Length > 0 && char.IsAsciiDigit(line2[0]))
        {
            var m4 = NumberAndExtension.Match(line2);
            if (m4.Success)
                return BuildStreetParts(line1, m4.Groups["Number"].Value, m4.Groups["Ext"].Value);
        }

        return null;
    }
}
